/*
 * Declares callback signatures for completed alarm, device, parameter, preset and discovery
 * queries, and for method calls, property changes, connection status, HTTP responses and errors.
 * Most take the URI or path of the object concerned first; only the HTTP, timeout and XAP
 * callbacks are public.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    internal delegate void OnAlarmQueryComplete(string deviceUri, RequestType rt, IAlarm alarm);

    internal delegate void OnAlarmTopologyQueryComplete(string deviceUri, RequestType rt, List<IAlarm> alarm);

    internal delegate void OnConnectionStatusChanged(string uri, bool isConnected, string message);

    internal delegate void OnDeviceQueryComplete(string uri, IDevice device);

    /// <summary>
    /// Reports a failure with the request type and command text alongside the exception.
    /// </summary>
    internal delegate void OnError(string uri, RequestType rt, string command, Exception error);

    public delegate void OnHttpGetResourceRequestResponse(string resourcePath, object response);

    public delegate void OnHttpPostResourceRequestResponse(string resourcePath, object response);

    /// <summary>
    /// Same parameter list as System.Threading.WaitOrTimerCallback.
    /// </summary>
    public delegate void OnHttpRequestTimeout(object state, bool timedOut);

    public delegate void OnLoadXapComplete(string resourcePath, object response);

    internal delegate void OnMethodCallComplete(string presetUri, string command, object methodResponse);

    internal delegate void OnParameterQueryComplete(string uri, IParameter parameter);

    internal delegate void OnParameterSyncSetComplete(string parameterUri);

    internal delegate void OnParameterTreeQueryComplete(string uri, TreeNode<ParameterFolder> treeNode);

    internal delegate void OnPresetQueryComplete(string presetUri, string command, object presetResponse);

    /// <summary>
    /// Carries the same PropertyDictionary type that Alarm.Notify unpacks, plus a transaction id.
    /// </summary>
    internal delegate void OnPropertyChange(string uri, PropertyDictionary properties, int transactionId);

    internal delegate void OnSystemDiscoveryComplete(string uri, SystemDiscoveryResult discoveryResult);
}
