using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	/// <summary>
	/// Represents the control "CcsEditListTextArea"
	/// </summary>
	// start of CcsEditListTextArea
	public class CcsEditListTextArea : CcsEditControl
	{
		// constructor
		public CcsEditListTextArea()
		{
		}

		// OnCancelButtonClick
		protected override void OnCancelButtonClick(object sender, RoutedEventArgs e)
		{
			// Reports the cancel click to listeners, with this control as sender.
			base.NotifyClickEvent(this, e);
		}

		// end of CcsEditListTextArea
	}
}
