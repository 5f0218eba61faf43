// Stand-in for the Silverlight controls the toolkit and the contracts use (System.Windows.Controls
// and .Primitives): plain behaviour, nothing is drawn. A control's template is read from the
// Themes/Generic.xaml of its assembly; a dialog's XAML through Application.LoadComponent.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace System.Windows
{
    public class UIElement : DependencyObject
    {
        /// <summary>
        /// Does nothing in this stub; in Silverlight it runs any pending measure and arrange pass
        /// on the element.
        /// </summary>
        public void UpdateLayout()
        {
        }

        protected virtual void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
        }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }

        /// <summary>
        /// An element named in the XAML this element was loaded from.
        /// </summary>
        public object FindName(string name)
        {
            object element = null;
            if (NameScope != null)
            {
                NameScope.TryGetValue(name, out element);
            }
            return element;
        }

        /// <summary>
        /// Binds a property of this element to a property of the binding's source (a dependency
        /// object): the source's value flows here, and back in two-way mode.
        /// </summary>
        public void SetBinding(DependencyProperty dp, Binding binding)
        {
            // Unlike Silverlight, which binds to any object and falls back to the DataContext when
            // Source is null, the source here must be a DependencyObject: another type fails this
            // cast, and a null source throws on GetType below.
            DependencyObject source = (DependencyObject)binding.Source;
            // as in Silverlight, a path that names no public property of the source binds nothing
            if (source.GetType().GetProperty(binding.PathName) == null)
            {
                return;
            }
            DependencyProperty sourceProperty = source.FindProperty(binding.PathName);
            SetValue(dp, source.GetValue(sourceProperty));
            // OneTime is handled here like OneWay, so later changes of the source still flow in,
            // whereas Silverlight copies the value only once for OneTime.
            source.PropertyValueChanged += p =>
            {
                if (p == sourceProperty)
                {
                    SetValue(dp, source.GetValue(sourceProperty));
                }
            };
            if (binding.Mode == BindingMode.TwoWay)
            {
                PropertyValueChanged += p =>
                {
                    if (p == dp)
                    {
                        source.SetValue(sourceProperty, GetValue(dp));
                    }
                };
            }
        }
    }
}

namespace System.Windows.Input
{
    public class MouseButtonEventArgs : RoutedEventArgs
    {
    }
}

namespace System.Windows.Data
{
    public enum BindingMode
    {
        OneWay,
        OneTime,
        TwoWay
    }

    public class Binding
    {
        internal string PathName { get; private set; }
        public object Source { get; set; }
        public BindingMode Mode { get; set; }

        public Binding(string path)
        {
            PathName = path;
        }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        private Dictionary<string, object> _templateParts;

        internal object TemplateRoot { get; private set; }

        public object DefaultStyleKey { get; set; }

        /// <summary>
        /// Builds the template of the control's default style once and calls OnApplyTemplate.
        /// </summary>
        public bool ApplyTemplate()
        {
            if (_templateParts != null)
            {
                return false;
            }
            _templateParts = new Dictionary<string, object>();
            TemplateRoot = XamlLoader.BuildTemplate((Type)DefaultStyleKey, _templateParts);
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate()
        {
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            object part = null;
            if (_templateParts != null)
            {
                _templateParts.TryGetValue(childName, out part);
            }
            return part as DependencyObject;
        }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl
    {
    }

    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class Button : ButtonBase
    {
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(TextBox),
            new PropertyMetadata(string.Empty, (d, e) => ((TextBox)d).TextChanged?.Invoke(d, new TextChangedEventArgs())));

        public event TextChangedEventHandler TextChanged;

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
    }

    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), null);

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
    }

    public class ListBox : Selector
    {
        /// <summary>
        /// Does nothing in this stub; Silverlight's ListBox scrolls so that the item is shown.
        /// </summary>
        public void ScrollIntoView(object item)
        {
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public IList RemovedItems { get; private set; }
        public IList AddedItems { get; private set; }

        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }
    }

    public class PopulatedEventArgs : RoutedEventArgs
    {
        public IEnumerable Data { get; private set; }

        public PopulatedEventArgs(IEnumerable data)
        {
            Data = data;
        }
    }

    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);

    public interface ISelectionAdapter
    {
        IEnumerable ItemsSource { get; set; }
        object SelectedItem { get; set; }
    }

    /// <summary>
    /// A text box with a drop-down of the items that match its text. Typing in the "Text" part
    /// filters ItemsSource through ItemFilter, raises Populated and opens the drop-down ("Popup"
    /// part), whose "Selector" part lists the matches.
    /// </summary>
    public class AutoCompleteBox : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(AutoCompleteBox), null);
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(AutoCompleteBox),
            new PropertyMetadata(null, (d, e) => ((AutoCompleteBox)d).OnSelectedItemChanged(e)));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(AutoCompleteBox),
            new PropertyMetadata(string.Empty, (d, e) => ((AutoCompleteBox)d).OnTextChanged()));
        public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register("IsDropDownOpen", typeof(bool), typeof(AutoCompleteBox),
            new PropertyMetadata(false, (d, e) => ((AutoCompleteBox)d).OnIsDropDownOpenChanged((bool)e.OldValue, (bool)e.NewValue)));

        private TextBox _textBox;
        private Popup _popup;
        private ISelectionAdapter _adapter;
        private readonly List<object> _view = new List<object>();

        public event EventHandler<PopulatedEventArgs> Populated;

        public AutoCompleteFilterPredicate<object> ItemFilter { get; set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool IsDropDownOpen
        {
            get { return (bool)GetValue(IsDropDownOpenProperty); }
            set { SetValue(IsDropDownOpenProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _textBox = GetTemplateChild("Text") as TextBox;
            if (_textBox != null)
            {
                _textBox.TextChanged += (s, e) => OnUserTyped(_textBox.Text);
            }
            _popup = GetTemplateChild("Popup") as Popup;
            Selector selector = GetTemplateChild("Selector") as Selector;
            if (selector != null)
            {
                _adapter = new SelectorSelectionAdapter(selector);
                _adapter.ItemsSource = _view;
            }
        }

        protected ISelectionAdapter GetSelectionAdapterPart()
        {
            return _adapter;
        }

        private void OnUserTyped(string text)
        {
            if (Text == text)
            {
                return;
            }
            Text = text;
            _view.Clear();
            if (ItemsSource != null)
            {
                // With no ItemFilter every item matches here, whereas the toolkit's
                // AutoCompleteBox then filters by its FilterMode, which is StartsWith by default.
                _view.AddRange(ItemsSource.Cast<object>().Where(item => ItemFilter == null || ItemFilter(text, item)));
            }
            OnPopulated(new PopulatedEventArgs(_view.ToList()));
            IsDropDownOpen = _view.Count > 0;
        }

        private void OnTextChanged()
        {
            if (_textBox != null && _textBox.Text != Text)
            {
                _textBox.Text = Text;
            }
        }

        private void OnSelectedItemChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                Text = e.NewValue.ToString();
            }
            OnSelectionChanged(new SelectionChangedEventArgs(new[] { e.OldValue }, new[] { e.NewValue }));
        }

        private void OnIsDropDownOpenChanged(bool oldValue, bool newValue)
        {
            if (!newValue)
            {
                // A Cancel set on these arguments is ignored here and the drop-down still closes;
                // the toolkit's AutoCompleteBox keeps it open when DropDownClosing is cancelled.
                OnDropDownClosing(new RoutedPropertyChangingEventArgs<bool>(oldValue, newValue));
            }
            if (_popup != null)
            {
                _popup.IsOpen = newValue;
            }
        }

        protected virtual void OnPopulated(PopulatedEventArgs e)
        {
            Populated?.Invoke(this, e);
        }

        protected virtual void OnDropDownClosing(RoutedPropertyChangingEventArgs<bool> e)
        {
        }

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
        }

        private class SelectorSelectionAdapter : ISelectionAdapter
        {
            private readonly Selector _selector;

            public SelectorSelectionAdapter(Selector selector)
            {
                _selector = selector;
            }

            public IEnumerable ItemsSource
            {
                get { return _selector.ItemsSource; }
                set { _selector.ItemsSource = value; }
            }

            public object SelectedItem
            {
                get { return _selector.SelectedItem; }
                set { _selector.SelectedItem = value; }
            }
        }
    }

    /// <summary>
    /// A window over the page: Show opens it in a popup, Close closes it and raises Closed.
    /// </summary>
    public class ChildWindow : ContentControl
    {
        private readonly Popup _popup = new Popup();

        public event EventHandler Closed;

        public void Show()
        {
            _popup.Child = this;
            _popup.IsOpen = true;
        }

        public void Close()
        {
            // Closes at once and raises only Closed; Silverlight's ChildWindow raises a
            // cancellable Closing first.
            _popup.IsOpen = false;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), null);

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }
    }

    public class Popup : FrameworkElement
    {
        internal static readonly List<Popup> Open = new List<Popup>();
        private bool _isOpen;

        public UIElement Child { get; set; }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                _isOpen = value;
                lock (Open)
                {
                    Open.Remove(this);
                    if (value)
                    {
                        Open.Add(this);
                    }
                }
            }
        }
    }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            return Children(reference).Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return Children(reference)[childIndex];
        }

        /// <summary>
        /// A control's template root, a panel's children, a content control's or a popup's
        /// content.
        /// </summary>
        private static List<DependencyObject> Children(DependencyObject reference)
        {
            // A content control's child here is its Content even once templated, whereas in
            // Silverlight the visual child of a templated control is its template root.
            object child = reference is Controls.Panel ? null
                : reference is Controls.ContentControl ? ((Controls.ContentControl)reference).Content
                : reference is Popup ? ((Popup)reference).Child
                : reference is Controls.Control ? ((Controls.Control)reference).TemplateRoot : null;
            return reference is Controls.Panel ? ((Controls.Panel)reference).Children.Cast<DependencyObject>().ToList()
                : child is DependencyObject ? new List<DependencyObject> { (DependencyObject)child } : new List<DependencyObject>();
        }

        public static IEnumerable<Popup> GetOpenPopups()
        {
            lock (Popup.Open)
            {
                return Popup.Open.ToList();
            }
        }
    }
}
