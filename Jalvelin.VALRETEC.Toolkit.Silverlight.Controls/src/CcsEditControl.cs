using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	/// <summary>
	/// An item of a list: a key and the value shown for it.
	/// </summary>
	public interface ICcsListItem<TKey, TValue>
	{
		TKey Key { get; set; }
		TValue Value { get; set; }
	}

	/// <summary>
	/// A text box that reports a click on it: a click calls OnCancelButtonClick, whose derived
	/// controls raise Click through NotifyClickEvent.
	/// </summary>
	public class CcsEditControl : TextBox
	{
		public event RoutedEventHandler Click;

		protected void NotifyClickEvent(object sender, RoutedEventArgs e)
		{
			if (Click != null)
			{
				Click(sender, e);
			}
		}

		protected virtual void OnCancelButtonClick(object sender, RoutedEventArgs e)
		{
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			OnCancelButtonClick(this, e);
		}
	}

	/// <summary>
	/// The child window of the toolkit's dialogs.
	/// </summary>
	public class HSTChildWindow : ChildWindow
	{
	}
}
