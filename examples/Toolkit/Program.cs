// Creates each toolkit control as a view would, applies its template, drives it once as a user
// would (typing, clicking) and prints what changed. Runs on the application's dispatcher.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Jalvelin.VALRETEC.Toolkit.Silverlight.Controls;

static class Program
{
    /// <summary>
    /// The named element below the root, walking the visual tree.
    /// </summary>
    static T Part<T>(DependencyObject root, string name) where T : DependencyObject
    {
        // A node counts only if it is a FrameworkElement with this Name and also a T. A node with
        // the right name but the wrong type is passed over, and the search goes on into its
        // children.
        if (root is FrameworkElement element && element.Name == name && root is T found)
        {
            return found;
        }
        // The search is depth-first over the children in order, so the first match in that order
        // wins. It gives null when nothing matches, so a part missing from a template shows up as
        // a NullReferenceException where the result is used.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            T part = Part<T>(VisualTreeHelper.GetChild(root, i), name);
            if (part != null)
            {
                return part;
            }
        }
        return null;
    }

    /// <summary>
    /// A user's click: a button's OnClick, or the mouse button released over an element.
    /// </summary>
    static void Click(UIElement element)
    {
        if (element is ButtonBase)
        {
            // The protected OnClick is called through reflection, which raises the button's Click
            // as a user's click would.
            typeof(ButtonBase).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(element, null);
        }
        else
        {
            // Any other element gets the protected OnMouseLeftButtonUp with fresh event args,
            // which reaches overrides such as CcsEditControl's.
            typeof(UIElement).GetMethod("OnMouseLeftButtonUp", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(element, new object[] { new MouseButtonEventArgs() });
        }
    }

    static void Main()
    {
        Application app = new Application();
        // done is set by a second BeginInvoke, queued at the end of the first one, so Main waits
        // until the dispatcher has run the whole scenario.
        ManualResetEventSlim done = new ManualResetEventSlim();
        app.Dispatcher.BeginInvoke(() =>
        {
            CcsEditListControl edit = new CcsEditListControl { ItemsSource = new[] { "Alpha", "Beta", "Gamma" } };
            edit.ApplyTemplate();
            edit.Populated += (s, e) => Console.WriteLine("edit list: typed '{0}', items {1}", edit.Text, string.Join(", ", e.Data.Cast<object>()));
            edit.ValueChanged += (s, e) => Console.WriteLine("edit list: ValueChanged '{0}'", e.Value);
            TextBox text = Part<TextBox>(edit, "Text");
            text.Text = "ET";
            edit.SelectedItem = "Gamma";
            edit.IsDropDownOpen = false;
            Console.WriteLine("edit list: drop-down closed, Value '{0}'", edit.Value);
            Click(text);
            Console.WriteLine("edit list: clicked the text, drop-down open {0}", edit.IsDropDownOpen);

            CcsDynamicStringListControl list = new CcsDynamicStringListControl { Value = "two" };
            list.ApplyTemplate();
            int queries = 0;
            // The take count alternates because queries++ yields the old value: the first run
            // gives 2+0, so one and two; the second gives 2+1, so all three; the third gives two
            // items again.
            list.QueryValueListCommand = new Command(() => list.ItemsSource = new[] { "one", "two", "three" }.Take(2 + queries++ % 2).ToList());
            list.ValueChanged += (s, e) => Console.WriteLine("string list: ValueChanged '{0}'", e.Value);
            Click(Part<Button>(list, "Button"));
            // Single throws unless exactly one open popup holds a CcsItemsSelectionDialog.
            CcsItemsSelectionDialog dialog = VisualTreeHelper.GetOpenPopups().Select(p => p.Child).OfType<CcsItemsSelectionDialog>().Single();
            ListBox values = Part<ListBox>(dialog, "ValuesListBox");
            Console.WriteLine("string list: dialog shows {0}, selected '{1}'", string.Join(", ", values.ItemsSource.Cast<object>()), values.SelectedItem);
            Click(Part<Button>(dialog, "RefreshBtn"));
            Console.WriteLine("string list: refreshed, dialog shows {0}", string.Join(", ", values.ItemsSource.Cast<object>()));
            // "three" exists only in the command's second result, so this selection depends on the
            // refresh having run the command again.
            values.SelectedItem = "three";
            Click(Part<Button>(dialog, "OkBtn"));
            Console.WriteLine("string list: OK, Value '{0}', dialog open {1}", list.Value, VisualTreeHelper.GetOpenPopups().Any(p => p.Child == dialog));

            CcsListItemSource items = new CcsListItemSource();
            items.Add("7", "seven");
            items.Add("true", "yes");
            items.Add("x", "ex");
            Console.WriteLine("list items: keys {0}", string.Join(", ", items.Select(i => i.Key + " (" + i.Key.GetType().Name + ")")));
            // The indexer gets the int 7, while Add was given the string "7".
            Console.WriteLine("list items: item 7 is '{0}'", items[7].Value);
            app.Dispatcher.BeginInvoke(done.Set);
        });
        done.Wait();
    }

    /// <summary>
    /// The command can always execute and never raises CanExecuteChanged, because its accessors are
    /// empty. Execute ignores its parameter.
    /// </summary>
    class Command : System.Windows.Input.ICommand
    {
        private readonly Action _execute;
        public Command(Action execute) { _execute = execute; }
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter) { _execute(); }
    }
}
