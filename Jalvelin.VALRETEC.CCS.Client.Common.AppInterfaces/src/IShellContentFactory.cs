/*
 * Builds one WPF UserControl to place in the application shell.
 */
using System.Windows.Controls;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IShellContentFactory
    {
        UserControl Create();
    }
}
