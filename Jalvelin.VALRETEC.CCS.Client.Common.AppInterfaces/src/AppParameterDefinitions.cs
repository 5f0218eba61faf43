/*
 * Collects shared string constants for the application's string parameters. Each field ending in
 * Key names an entry, and the fields after it hold values that entry can take. For example, the
 * user-group key takes one identifier string for administrators and one for operators, the mode
 * key takes control or configuration, and the frame mode key takes Standalone or System.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    /// <summary>
    /// Every member is an assignable public static string field, so any code can reassign one at
    /// run time and every later reader sees the new value; the class has no instance members, so no
    /// instance is needed to use it.
    /// </summary>
    public class AppParameterDefinitions
    {
        // Application Level
        #region Application Level

        // UserGroupKey (use as key to ApplicationParameters)
        public static string UserGroupKey = "6A1B0E42-60B4-4261-AA2D-66EC2840133C";

        // UserGroupAdministrators
        public static string UserGroupAdministrators = "D5DFAEFC-FC9C-4821-BC16-BC4D12A197BF";

        // UserGroupOperators
        public static string UserGroupOperators = "57FCA097-85BF-4970-AB36-EAF70C2E0A38";


        // NavRSPathKey
        public static string NavRSPathKey = "NavRSPath";

        // NavMaxNameLength
        public static string NavMaxNameLength = "MaxNameLength";


        // ModeKey 
        public static string ModeKey = "Mode";

        // ModeControl
        public static string ModeControl = "control";

        // ModeConfiguration
        public static string ModeConfiguration = "configuration";


        // ModuleKey
        public static string ModuleKey = "Module";

        // ModuleController
        public static string ModuleController = "1.0.0:23.190";
        #endregion


        // ControllerIPKey
        public static string ControllerIPKey = "ControllerIP";

        // UIViewModeKey
        public static string UIViewModeKey = "UIViewMode";

        // UIViewModeAdvanced
        public static string UIViewModeAdvanced = "Advanced";


        // PVXFrameModeKey
        public static string PVXFrameModeKey = "PVXFrameMode";

        // PVXFrameModeStandalone
        public static string PVXFrameModeStandalone = "Standalone";

        // PVXFrameModeSystem
        public static string PVXFrameModeSystem = "System";

    }
}
