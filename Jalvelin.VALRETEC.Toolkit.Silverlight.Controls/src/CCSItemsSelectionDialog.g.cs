// The part of CcsItemsSelectionDialog that the XAML compiler generates from
// CCSItemsSelectionDialog.xaml, written by hand: no XAML compiler runs here.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Jalvelin.VALRETEC.Toolkit.Silverlight.Controls
{
	public partial class CcsItemsSelectionDialog
	{
		internal Grid LayoutRoot;
		internal Button RefreshBtn;
		internal ListBox ValuesListBox;
		internal AutoCompleteBox SelectedValueBox;
		internal Button OkBtn;
		internal Button CancelBtn;
		private bool _contentLoaded;

		public void InitializeComponent()
		{
			if (_contentLoaded)
			{
				return;
			}
			_contentLoaded = true;
			Application.LoadComponent(this, new Uri("/Jalvelin.VALRETEC.Toolkit.Silverlight.Controls;component/CCSItemsSelectionDialog.xaml", UriKind.Relative));
			LayoutRoot = (Grid)FindName("LayoutRoot");
			RefreshBtn = (Button)FindName("RefreshBtn");
			ValuesListBox = (ListBox)FindName("ValuesListBox");
			SelectedValueBox = (AutoCompleteBox)FindName("SelectedValueBox");
			OkBtn = (Button)FindName("OkBtn");
			CancelBtn = (Button)FindName("CancelBtn");
		}
	}
}
