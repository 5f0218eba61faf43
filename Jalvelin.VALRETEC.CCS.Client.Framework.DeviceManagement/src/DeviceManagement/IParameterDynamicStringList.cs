using System.Collections.Generic;
using System.Windows.Input;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// A string parameter whose choices come from Items rather than a fixed list.
    /// </summary>
    public interface IParameterDynamicStringList : IParameterString
    {
        /// <summary>
        /// Gets the items.
        /// </summary>
        IEnumerable<string> Items { get; }

        /// <summary>
        /// Gets the query items command.
        /// </summary>
        ICommand QueryItemsCommand { get; }
    }
}
