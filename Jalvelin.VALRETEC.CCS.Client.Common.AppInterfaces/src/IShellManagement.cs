/*
 * Holds the name of the next shell content, a LoadNextShellContent call that returns a bool, and
 * an OnLoadNextShellContent callback that receives a UserControl.
 */
using System.Windows.Controls;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IShellManagement
    {
        string NextShellContent
        {
            get;
            set;
        }

        bool LoadNextShellContent();

        OnLoadShellContent OnLoadNextShellContent { get; set; }

    }

	public delegate void OnLoadShellContent(UserControl shellContent);    
}
