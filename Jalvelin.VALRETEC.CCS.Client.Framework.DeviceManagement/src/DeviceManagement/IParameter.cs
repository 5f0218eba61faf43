using System.ComponentModel;
using System.Windows.Input;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// Also implements INotifyDataErrorInfo, so WPF bindings can pick up validation errors through
    /// GetErrors and ErrorsChanged. Value has only a getter, so changes go through
    /// ChangeValueCommand. Value and DisplayValue can differ.
    /// </summary>
    public interface IParameter : INotifyPropertyChanged, INotifyDataErrorInfo
    {
        /// <summary>
        /// Gets the universal resource indicator.
        /// </summary>
        string Uri { get; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets a value indicating whether [is visible].
        /// </summary>
        bool IsVisible { get; }

        /// <summary>
        /// Gets a value indicating whether [is enabled].
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether [is read only].
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// Gets the type of the prefer control.
        /// </summary>
        ControlType PreferControlType { get; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        object Value { get; }

        /// <summary>
        /// Gets the value displayed in the UI.
        /// </summary>
        object DisplayValue { get; }

        /// <summary>
        /// Gets the change value command. 
        /// Used by custom composition UI to control or monitor value changes of parameter.
        /// </summary>
        ICommand ChangeValueCommand { get; }

        /// <summary>
        /// Gets a value indicating whether [requires synchronize set].
        /// </summary>
        bool RequiresSyncSet { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is sync set in progress.
        /// </summary>
        bool IsSyncSetInProgress { get; }

        /// <summary>
        /// Gets the error data.
        /// </summary>
        string ErrorData { get; }

        /// <summary>
        /// IParameterTable declares its own Description. A table reached through IParameter uses
        /// this member instead.
        /// </summary>
        string Description { get; }

        bool IsNoisy { get; }

        /// <summary>
        /// Gets the poll value command.
        /// </summary>
        ICommand PollValueCommand { get; }
    }
}
