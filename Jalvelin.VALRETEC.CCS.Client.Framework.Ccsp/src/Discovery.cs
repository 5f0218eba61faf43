using System.Collections.Generic;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Alarms;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    /// <summary>
    /// What a node of the system tree stands for.
    /// </summary>
    public enum ObjectType
    {
        Undefined,
        Unit,
        Device,
        DeviceBranch,
        AlarmBranch,
        AttributeBranch
    }

    /// <summary>
    /// What a system discovery found: the tree, and the devices in it to query.
    /// </summary>
    internal class SystemDiscoveryResult
    {
        public ObjectIdTree Tree { get; private set; }
        public List<DeviceQuery> QueryList { get; private set; }

        public SystemDiscoveryResult(ObjectIdTree tree)
        {
            Tree = tree;
            QueryList = new List<DeviceQuery>();
        }
    }

    /// <summary>
    /// A device found by system discovery.
    /// </summary>
    internal class DeviceQuery
    {
        public string Uri { get; set; }
        public int[] AbsoluteObjectId { get; set; }
        public bool NotPresentInCache { get; set; }
    }

    /// <summary>
    /// What a MonitorObject request for alarms answers: the subscriber sets OnObjectChanged, which
    /// is called on the dispatcher with the device's tree node and the alarm when a notification
    /// changes an alarm.
    /// </summary>
    public class AlarmMonitor
    {
        public System.Action<IObjectIdTreeNode, Alarm> OnObjectChanged { get; set; }
    }

    /// <summary>
    /// The texts of the errors the adapter answers.
    /// </summary>
    internal static class ErrorMessage
    {
        public const string DeviceNotFound = "The device was not found.";
        public const string DeviceInactive = "The device is inactive.";
        public const string PresetCmdNotFound = "The preset command is missing.";
        public const string MethodNameNotFound = "The method name is missing.";
        public const string AlarmNull = "The alarm was not found.";
        public const string AlarmTopologyNotAvailable = "The alarm topology of the device has not been queried.";
        public const string AlarmTopologyWrong = "The alarm topology reply is not valid.";
        public const string ParamNull = "The parameter was not found.";
        public const string NullParameterTable = "The parameter table was not found.";
        public const string NullQueryContext = "No query waits for this reply.";
        public const string QueryNoObjectType = "The reply has no object type.";
        public const string QueryNoProperties = "The reply has no properties.";
        public const string QueryUriMismatch = "The reply is for another object than the query.";
        public const string QueryUriWrongFormat = "The uri is not in the form host:object.id.";
        public const string QueryWrongObjectType = "The reply has an unexpected object type.";
        public const string FailToReadClientPreset = "Failed to read the client preset of {0} (error {1}).";
        public const string FailToWriteClientPreset = "Failed to write the client preset of {0} (error {1}).";
        public const string FailToDownloadXap = "Failed to download the package: {0}";
        public const string FailToGetAppManifest = "The package has no application manifest.";
        public const string FailToGetEntryPoint = "The application manifest names no entry point assembly.";
        public const string FailToLoadAssembly = "Failed to load the assembly {0}.";
    }
}
