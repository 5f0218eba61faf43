using System.Windows.Input;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Base for IParameterDynamicStringList, so dynamic string lists carry the hyperlink command
    /// too.
    /// </summary>
    public interface IParameterString : IParameter
    {
        /// <summary>
        /// Gets the command to execute when hyperlink button is clicked.
        /// Used to customize behavior when the hyperlink is clicked, by default, it will open a browser with url.
        /// </summary>
        ICommand ClickHyperlinkButtonCommand { get; }
    }

}
