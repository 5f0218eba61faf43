/*
 * Edits one string through a template text box that is two-way bound to Value, plus a button that
 * opens a CcsItemsSelectionDialog for picking from ItemsSource. A button click runs
 * QueryValueListCommand when it can execute and copies Value into SelectedValue. It then creates
 * the dialog if none exists, binds the dialog's auto-complete box and list box to SelectedValue,
 * and shows it. OK writes SelectedValue back into Value, and closing drops the dialog so the next
 * click builds a new one. Changes to Value raise ValueChanged later on the dispatcher, except
 * while FeedbackValue is being copied into Value, which m_bFireValueChanged suppresses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Jalvelin.VALRETEC.Toolkit.Silverlight.Controls.Utilities;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	[TemplatePart(Name = ElementUiText, Type = typeof(TextBox))]
	[TemplatePart(Name = ElementUiButton, Type = typeof(Button))]
	public class CcsDynamicStringListControl : Control, INotifyPropertyChanged
	{
		#region declare fields
		/// <summary>
		/// Cleared only around the FeedbackValue-to-Value copy, so that copy updates Value without
		/// raising ValueChanged; it is read synchronously in OnValueChange, before anything is
		/// queued.
		/// </summary>
		protected bool				m_bFireValueChanged		= true;
		/// <summary>
		/// Null until the select button is first clicked and again after the dialog closes;
		/// ItemsSource changes and BindSelectedValue act on the dialog only while this is set.
		/// </summary>
		private CcsItemsSelectionDialog	m_itemsSelectDialog		= null;
		#endregion

		#region declare const
		private const string		ElementUiText			= "Text";
		private const string		ElementUiButton			= "Button";
		#endregion

		#region declare dependency properties
		/// <summary>
		/// Identifies the Value dependency property
		/// </summary>
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register("Value",
				typeof(string), typeof(CcsDynamicStringListControl),
				new PropertyMetadata(string.Empty, OnValuePropertyChanged));

		/// <summary>
		/// Identifies the ItemsSource dependency property
		/// </summary>
		public static readonly DependencyProperty ItemsSourceProperty =
			DependencyProperty.Register("ItemsSource",
				typeof(IEnumerable<string>), typeof(CcsDynamicStringListControl),
				new PropertyMetadata(null, OnItemsSourcePropertyChanged));

		/// <summary>
		/// Identifies the FeedbackValue dependency property
		/// </summary>
		public static readonly DependencyProperty FeedbackValueProperty =
			DependencyProperty.Register("FeedbackValue",
				typeof(string), typeof(CcsDynamicStringListControl),
				new PropertyMetadata(string.Empty, OnFeedbackValuePropertyChanged));


		/// <summary>
		/// Identifies the QueryValueListCommand dependency property
		/// </summary>
		public static readonly DependencyProperty QueryValueListCommandProperty =
			DependencyProperty.Register("QueryValueListCommand",
				typeof(ICommand), typeof(CcsDynamicStringListControl), null);

		
		/// <summary>
		/// Selection shared between the control and the open dialog: both dialog controls bind
		/// two-way to it, and OK copies it into Value.
		/// </summary>
		internal static readonly DependencyProperty SelectedValueProperty =
			DependencyProperty.Register("SelectedValue",
				typeof(string), typeof(CcsDynamicStringListControl),
				new PropertyMetadata(string.Empty, OnSelectedValuePropertyChanged));

		#endregion

		#region declare event, delegate
		[ControlEventsEvent()]
		public event GenericEventHandler<string> ValueChanged;
		#endregion

		#region declare public events

		/// <summary>
		/// Setting this overwrites Value without raising ValueChanged; setting it to the value it
		/// already holds triggers no callback, since the dependency property system skips unchanged
		/// values.
		/// </summary>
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

		public ICommand QueryValueListCommand
		{
			get { return this.GetValue(QueryValueListCommandProperty) as ICommand; }
			set { this.SetValue(QueryValueListCommandProperty, value); }
		}

		/// <summary>
		/// The item underlying the control
		/// </summary>
		[ControlEventsAction()]
		public IEnumerable<string> ItemsSource
		{
			get { return (IEnumerable<string>)this.GetValue(ItemsSourceProperty); }
			set { this.SetValue(ItemsSourceProperty, value); }
		}

		public string SelectedValue
		{
			get { return (string)GetValue(SelectedValueProperty); }
			set { SetValue(SelectedValueProperty, value); }
		}
		#endregion

		#region Init
		public CcsDynamicStringListControl()
		{
			DefaultStyleKey = typeof(CcsDynamicStringListControl);
		}
		#endregion

		#region Overrides
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			Button lBtn = GetTemplateChild(ElementUiButton) as Button;
			if (lBtn != null)
			{
				lBtn.Click += new RoutedEventHandler(OnSelectButtonClicked);
			}

			TextBox lTextBox = GetTemplateChild(ElementUiText) as TextBox;
			if (lTextBox != null)
			{
				// Two-way binding lets typing in the text box update Value, which in turn raises
				// ValueChanged.
				Binding lValueBinding	= new Binding("Value");
				lValueBinding.Source	= this;
				lValueBinding.Mode		= BindingMode.TwoWay;
				lTextBox.SetBinding(TextBox.TextProperty, lValueBinding);
			}

			// Has an effect only when a dialog already exists, for example if the template is
			// reapplied while the dialog is open.
			BindSelectedValue();
		}

		/// <summary>
		/// Bind the selected Value in the items select dialog
		/// </summary>
		public void BindSelectedValue()
		{			
			if (m_itemsSelectDialog != null)
			{
				Binding lValueBinding	= new Binding("SelectedValue");
				lValueBinding.Source	= this;
				lValueBinding.Mode		= BindingMode.TwoWay;
				// Both dialog controls bind to the same SelectedValue, so picking in either moves
				// the selection in the other.
				m_itemsSelectDialog.SelectedValueBox.SetBinding(AutoCompleteBox.SelectedItemProperty, lValueBinding);
				m_itemsSelectDialog.ValuesListBox.SetBinding(ListBox.SelectedItemProperty, lValueBinding);
			}
		}
		#endregion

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

		#region handle dependency properties

		protected void OnFeedbackValueChange(DependencyPropertyChangedEventArgs e)
		{
			NotifyPropertyChanged("FeedbackValue");

			// The flag must be cleared before assigning Value, because OnValueChange runs inside
			// that assignment.
			m_bFireValueChanged = false;
			this.Value = this.FeedbackValue;
			m_bFireValueChanged = true;
		}

		protected void OnValueChange(DependencyPropertyChangedEventArgs e)
		{
			NotifyPropertyChanged("Value");

			if (ValueChanged != null && m_bFireValueChanged)
			{
				// The event is queued rather than raised inline, and the handler receives Value as
				// it is when the queued call runs, so several quick changes can report the latest
				// value more than once.
				this.Dispatcher.BeginInvoke(() =>
				{
					ValueChanged(this, new ValueChangedEventArgs<string>(this.Value));
				});
			}
		}

		protected void OnItemsSourceChange(DependencyPropertyChangedEventArgs e)
		{
			// Without an open dialog nothing is pushed here; the click handler copies ItemsSource
			// into the dialog each time it opens.
			if (m_itemsSelectDialog != null)
			{
				NotifyPropertyChanged("ItemsSource");

				m_itemsSelectDialog.ValuesListBox.ItemsSource	 = ItemsSource;
				m_itemsSelectDialog.SelectedValueBox.ItemsSource = ItemsSource;
			}
		}

		protected void OnSelectedValueChange(DependencyPropertyChangedEventArgs e)
		{
			NotifyPropertyChanged("SelectedValue");
		}

		#endregion

		#region private methods

		private void OnSelectButtonClicked(object sender, RoutedEventArgs e)
		{
			// Runs before the list is copied into the dialog, so any ItemsSource change the
			// command makes synchronously shows up when the dialog opens.
			if (this.QueryValueListCommand != null && this.QueryValueListCommand.CanExecute(null))
			{
				this.QueryValueListCommand.Execute(null);
			}			

			// Seeds the dialog's selection with the current value; for example, Value "B"
			// preselects "B" if ItemsSource contains it.
			this.SelectedValue = Value;			

			if (m_itemsSelectDialog == null)
			{
				m_itemsSelectDialog = new CcsItemsSelectionDialog();
				BindSelectedValue();
			}

			m_itemsSelectDialog.ValuesListBox.ItemsSource	 = ItemsSource;
			m_itemsSelectDialog.SelectedValueBox.ItemsSource = ItemsSource;
			m_itemsSelectDialog.RefreshBtn.Click	+= RefreshButtonClicked;
			m_itemsSelectDialog.OkBtn.Click			+= OkButtonClicked;
			m_itemsSelectDialog.CancelBtn.Click		+= CancelButtonClicked;
			m_itemsSelectDialog.Closed				+= OnWindowClosed;
			m_itemsSelectDialog.Show();
		}

		private void OkButtonClicked(object sender, RoutedEventArgs e)
		{
			// Commits the choice; this raises ValueChanged because the flag is set at this point.
			Value = this.SelectedValue;
			m_itemsSelectDialog.Close();
		}

		private void CancelButtonClicked(object sender, RoutedEventArgs e)
		{
			// Cancel leaves Value untouched; any SelectedValue change made in the dialog remains
			// but is overwritten from Value on the next open.
			m_itemsSelectDialog.Close();
		}

		private void RefreshButtonClicked(object sender, RoutedEventArgs e)
		{
			if (this.QueryValueListCommand != null && this.QueryValueListCommand.CanExecute(null))
			{
				this.QueryValueListCommand.Execute(null);
			}
		}


		private void OnWindowClosed(object sender, System.EventArgs e)
		{
			// Dropping the reference makes the next button click build and bind a fresh dialog.
			m_itemsSelectDialog = null;
		}
		#endregion

		#region static implement

		/// <summary>
		/// Routes the static property callback to the instance that changed; the three callbacks
		/// below follow the same pattern.
		/// </summary>
		private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CcsDynamicStringListControl lObject = d as CcsDynamicStringListControl;

			if (d == null)
			{
				return;
			}

			lObject.OnValueChange(e);				
		}

		private static void OnFeedbackValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CcsDynamicStringListControl lObject = d as CcsDynamicStringListControl;

			if (d == null)
			{
				return;
			}

			lObject.OnFeedbackValueChange(e);
		}

		private static void OnItemsSourcePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CcsDynamicStringListControl lObject = d as CcsDynamicStringListControl;

			if (d == null)
			{
				return;
			}

			lObject.OnItemsSourceChange(e);
		}

		private static void OnSelectedValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			CcsDynamicStringListControl lObject = d as CcsDynamicStringListControl;

			if (d == null)
			{
				return;
			}

			lObject.OnSelectedValueChange(e);
		}
		#endregion
	}
}
