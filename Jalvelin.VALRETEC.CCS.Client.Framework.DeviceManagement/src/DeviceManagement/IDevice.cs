using System.Collections.Generic;
using System.ComponentModel;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// ObjectId is unique only within one agent environment, so on its own it does not identify a
    /// device across agents. Everything except UpdateCustomName is read-only here.
    /// </summary>
    public interface IDevice : INotifyPropertyChanged
    {
        /// <summary>
        /// ObjectId specifies a unique device object within a agent environment.
        /// </summary>
        int ObjectId { get; }

        /// <summary>
        /// Product Family id..
        /// </summary>
        int ProductFamily { get; }

        /// <summary>
        /// Product Id
        /// </summary>
        int ProductId { get; }

        /// <summary>
        /// Version string of device firmware.
        /// </summary>
        string Version { get;}

        /// <summary>
        /// Gets the uri.
        /// </summary>
        string Uri { get; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the custom name, device can be native name or user defined name.
        /// </summary>
        string CustomName { get; }

        /// <summary>
        /// Separate from Name and CustomName. UpdateCustomName is the only member here that changes
        /// a name.
        /// </summary>
        string DisplayName { get; }

        /// <summary>
        /// Gets the state.
        /// </summary>
        DeviceState State { get; }

        /// <summary>
        /// Gets the property map.
        /// </summary>
        IDictionary<string, object> PropertyMap { get; }

        /// <summary>
        /// Gets the self reference.
        /// </summary>
        IDevice SelfReference { get; }

        /// <summary>
        /// Determines the type of device such as frame, module etc.
        /// </summary>
        /// <returns></returns>
        DeviceType Type();

        /// <summary>
        /// Display a certain active event for this device (such as low or valid input signal)
        /// For example, "Profile(1) / Active video / No audio"
        /// </summary>
        string LatestEvent { get; }

        /// <summary>
        /// Updates device custom name.
        /// </summary>
        /// <param name="customName">The custom name to be updated.</param>
        void UpdateCustomName(string customName);

        /// <summary>
        /// Channel numbers are plain ints. Nothing here fixes their range or order.
        /// </summary>
        IEnumerable<int> ActiveChannels { get; }
    }
}
