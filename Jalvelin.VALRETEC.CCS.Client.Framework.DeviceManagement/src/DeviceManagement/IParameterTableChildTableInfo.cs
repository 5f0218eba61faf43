using System.ComponentModel;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Implements INotifyPropertyChanged, so Name and Group can be bound in WPF and track changes.
    /// </summary>
    public interface IParameterTableChildTableInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// name of child table parameter.
        /// </summary>
        string Uri { get; }
        /// <summary>
        /// display name of child table parameter.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// group name of child table parameter.
        /// </summary>
        string Group { get; }
    }
}
