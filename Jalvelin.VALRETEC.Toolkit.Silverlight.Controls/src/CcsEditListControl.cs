/*
 * Extends AutoCompleteBox into a drop-down string picker whose committed value is Value. Clicking
 * the template's text area toggles the drop-down. When the drop-down closes with a selected item
 * different from Value, that item becomes Value and ValueChanged is queued on the dispatcher. Each
 * time the list is populated, the current Value is selected and scrolled into view, and
 * CustomFilter decides which items appear. FeedbackValue pushes an external value into Value, Text
 * and the text area without raising ValueChanged.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.ComponentModel;
using Jalvelin.VALRETEC.Toolkit.Silverlight.Controls.Utilities;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	[TemplatePart(Name = ElementUiText, Type = typeof(CcsEditControl))]
	[TemplatePart(Name = ElementUiPopup, Type = typeof(Popup))]
	[TemplatePart(Name = ElementUiSelector, Type = typeof(ItemsControl))]
	[ImplementsControlEvents]
	[InheiritedControlEventsAction(typeof(AutoCompleteBox), "ItemsSource")]	
	public class CcsEditListControl : AutoCompleteBox, INotifyPropertyChanged
	{
		#region declare fields
		/// <summary>
		/// Cleared only while FeedbackValue is copied into Value, so that copy raises no
		/// ValueChanged.
		/// </summary>
		protected bool			m_bFireValueChanged = true;
		#endregion

		#region declare const
		private const string	ElementUiText		= "Text";
		private const string	ElementUiPopup		= "Popup";
		private const string	ElementUiSelector	= "Selector";
		#endregion

		#region declare dependency properties

		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register("Value",
				typeof(string), typeof(CcsEditListControl),
				new PropertyMetadata(string.Empty, OnValuePropertyChanged));
		
		public static readonly DependencyProperty FeedbackValueProperty =
			DependencyProperty.Register("FeedbackValue",
				typeof(string), typeof(CcsEditListControl),
				new PropertyMetadata(string.Empty, OnFeedbackValuePropertyChanged));
	
		#endregion

		#region declare event, delegate
		[ControlEventsEventAttribute]
		public event GenericEventHandler<string> ValueChanged;
		#endregion

		#region declare public events
		[ControlEventsAction()]
		public string FeedbackValue
		{
			get { return (string)GetValue(FeedbackValueProperty); }
			set { SetValue(FeedbackValueProperty, value); }
		}

		public string Value
		{
			get { return (string)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		#endregion

		#region Init
		public CcsEditListControl()
		{
			// Replaces the AutoCompleteBox default filtering with CustomFilter for every search.
			ItemFilter      = CustomFilter;
			DefaultStyleKey = typeof(CcsEditListControl);
		}
		#endregion

		#region Overrides
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			CcsEditListTextArea lTextArea = GetTemplateChild(ElementUiText) as CcsEditListTextArea;
			if (lTextArea != null)
			{
				// Feeds ItemsSource straight into the selection adapter, and does so only when the
				// text area part is present.
				GetSelectionAdapterPart().ItemsSource = this.ItemsSource;
				lTextArea.Click += TextArea_Click; 
			}
		}

		protected override void OnDropDownClosing(RoutedPropertyChangingEventArgs<bool> e)
		{
			base.OnDropDownClosing(e);
			// Items are cast to string, so ItemsSource is expected to hold strings; no selection,
			// or one equal to Value, leaves Value and ValueChanged alone.
			if (SelectedItem != null && (string)SelectedItem != Value)
			{
				Value = (string)SelectedItem;
			}
		}

		protected override void OnSelectionChanged(System.Windows.Controls.SelectionChangedEventArgs e)
		{
			base.OnSelectionChanged(e);
		}

		#endregion

		private void TextArea_Click(object sender, RoutedEventArgs e)
		{
			// Each click opens a closed drop-down or closes an open one, and closing commits the
			// selection in OnDropDownClosing.
			IsDropDownOpen = !IsDropDownOpen;
		}

		#region implement PropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}
		#endregion

		protected override void OnPopulated(PopulatedEventArgs e)
		{
			base.OnPopulated(e);

			ListBox selector = GetTemplateChild(ElementUiSelector) as ListBox;
			if (selector != null && this.ItemsSource != null && this.Value != null)
			{
				// set item in the viewable area
				selector.SelectedItem = this.Value;
				// Keeps the current value visible even when the populated list is longer than the
				// drop-down.
				selector.ScrollIntoView(selector.SelectedItem);
				selector.UpdateLayout();
			}
		}

		#region Dependency Properties Handling Methods

		protected void OnFeedbackValueChange(DependencyPropertyChangedEventArgs e)
		{
			NotifyPropertyChanged("FeedbackValue");

			// Cleared before any assignment because OnValueChange runs inside the Value setter.
			m_bFireValueChanged = false;
			this.Value = this.FeedbackValue;
			// Text and the text area are set as well, so the box displays the new value and not
			// only stores it.
			this.Text = this.FeedbackValue;

			CcsEditListTextArea lTextArea = this.GetTemplateChild(CcsEditListControl.ElementUiText) as CcsEditListTextArea;
			if (lTextArea != null)
			{
				lTextArea.Text = this.FeedbackValue;
			}
			m_bFireValueChanged = true;
		}

		protected void OnValueChange(DependencyPropertyChangedEventArgs e)
		{
			NotifyPropertyChanged("Value");		

			// Queued on the dispatcher; the handler reads Value when it runs, not the value at the
			// time of this change.
			if (ValueChanged != null && m_bFireValueChanged)
			{
				this.Dispatcher.BeginInvoke(() =>
				{
					ValueChanged(this, new ValueChangedEventArgs<string>(this.Value));
				});
			}
		}

		#endregion

		#region AutoCompleteBox replace

		/// <summary>
		/// Default filter.
		/// </summary>
		/// <param name="search">The search term.</param>
		/// <param name="item">The item to test.</param>
		/// <returns>A value indicating whether the item is a match.</returns>
		bool CustomFilter(string search, object item)
		{
			// An empty search shows every item.
			if (string.IsNullOrEmpty(search))
			{
				return true;
			}
			else if (this.Value != null)
			{
				// When the typed text equals the current Value, every item matches, so reopening
				// the drop-down over a committed value shows the full list; for example, Value
				// "Red" with search "Red" shows all items.
				if (Value.ToString() == search)
				{
					return true;
				}
			}

			// Otherwise a case-insensitive substring test applies: search "re" matches "Red" and
			// "Green" but not "Blue".
			return item.ToString().ToLower().Contains(search.ToLower());
		}
		#endregion

		#region static implement

		/// <summary>
		/// Forwards the static callback to the changed instance; the FeedbackValue callback below
		/// does the same.
		/// </summary>
		private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CcsEditListControl lObject = d as CcsEditListControl;

			if (d == null)
			{
				return;
			}

			lObject.OnValueChange(e);				
		}

		private static void OnFeedbackValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CcsEditListControl lObject = d as CcsEditListControl;

			if (d == null)
			{
				return;
			}

			lObject.OnFeedbackValueChange(e);
		}
		#endregion
	}
}
