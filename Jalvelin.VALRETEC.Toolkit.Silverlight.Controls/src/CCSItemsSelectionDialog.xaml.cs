/*
 * Code-behind whose constructor loads the dialog's XAML layout and its named controls.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	public partial class CcsItemsSelectionDialog : HSTChildWindow
	{
		public CcsItemsSelectionDialog()
		{
			this.InitializeComponent();
		}
	}
}
