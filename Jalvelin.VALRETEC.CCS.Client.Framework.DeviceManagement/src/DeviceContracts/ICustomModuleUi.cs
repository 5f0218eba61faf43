/*
 * Contract for a custom module view. View and Name describe it, and its events ask for parameters
 * and alarms or request changes to them. The On methods hand back received items, registration
 * completion and errors.
 */
using System;
using System.Windows.Controls;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts
{
    /// <summary>
    /// Theme handed to ICustomModuleUiFactory.CreateView when a view is created.
    /// </summary>
    public enum HostAppTheme
    {
        Dark,
        White
    }

    public interface ICustomModuleUi : IDisposable
    {
        UserControl View { get; }
        string Name { get; }
        event EventHandler<QueryParametersArgs> QueryParameters;
        void OnParameterReceived(IParameter parameter);
        event EventHandler<SetParameterValueArgs> SetParameterValue;
        event EventHandler<QueryAlarmsArgs> QueryAlarms;
        void OnAlarmReceived(IAlarm alarm);
        event EventHandler<SetAlarmPropertyArgs> SetAlarmProperty;
        void OnRegisterCompleted();
        void OnError(string error);
    }
}
