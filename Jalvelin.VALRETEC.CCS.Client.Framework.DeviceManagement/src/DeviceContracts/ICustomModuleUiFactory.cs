using System.Collections.Generic;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts
{
    /// <summary>
    /// A view gets its theme only at creation. ICustomModuleUi has no member to change it later.
    /// </summary>
    public interface ICustomModuleUiFactory
    {
        /// <summary>
        /// Gets the supported views for the factory..
        /// </summary>
        IEnumerable<string> SupportedViews { get; }
        /// <summary>
        /// Creates the custom UI control with name of view.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="viewName">Name of the view.</param>
        /// <param name="theme">The theme.</param>
        /// <returns></returns>
        ICustomModuleUi CreateView(IDevice device, string viewName, HostAppTheme theme);
    }
}
