/*
 * Holds the string keys that models, replies and notifications share, grouped by kind of object.
 * Every value is its member's own name except the four Xap constants of Device, which hold a
 * manifest file name and XML attribute names instead. Because keys are compared as plain strings,
 * changing a value changes which entries every lookup or binding that uses it matches.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// The binding (property) names of the model objects; replies and notifications key their
    /// properties by these names. Device.Name and Alarm.Name are Parameter.Name.
    /// </summary>
    public static class BindingDictionary
    {
        /// <summary>
        /// AbsoluteObjectId is the one key here that is not tied to a single kind of object.
        /// </summary>
        public static class General
        {
            public const string AbsoluteObjectId = "AbsoluteObjectId";
        }

        /// <summary>
        /// These match the IConnection members IsConnected and Message that the startup code reads
        /// after a connect.
        /// </summary>
        public static class Connection
        {
            public const string IsConnected = "IsConnected";
            public const string Message = "Message";
        }

        public static class Device
        {
            public const string ActiveChannels = "ActiveChannels";
            public const string BackModulePath = "BackModulePath";
            public const string BlockDiagramPath = "BlockDiagramPath";
            public const string CustomGuiPath = "CustomGuiPath";
            public const string CustomName = "CustomName";
            public const string DeviceInfo = "DeviceInfo";
            public const string DisplayName = "DisplayName";
            public const string EventNotify = "EventNotify";
            public const string FactoryRecall = "FactoryRecall";
            /// <summary>
            /// FavariteDownloadPath and FavariteUploadPath keep this spelling in their values too,
            /// so a key spelled any other way will not match them.
            /// </summary>
            public const string FavariteDownloadPath = "FavariteDownloadPath";
            public const string FavariteUploadPath = "FavariteUploadPath";
            public const string FirmwareVersion = "FirmwareVersion";
            public const string HelpPath = "HelpPath";
            public const string HighEndStreamPath = "HighEndStreamPath";
            public const string LicenseKey = "LicenseKey";
            /// <summary>
            /// Since these are consts that refer to Parameter.Name, they are compiled in as its
            /// value and change along with it.
            /// </summary>
            public const string Name = Parameter.Name;
            public const string ObjectId = "ObjectId";
            public const string Options = "Options";
            public const string ParameterFolderNameDictionary = "ParameterFolderNameDictionary";
            public const string ProductFamily = "ProductFamily";
            public const string ProductId = "ProductId";
            public const string SWVersion = "SWVersion";
            public const string SelfReference = "SelfReference";
            public const string SerialNumber = "SerialNumber";
            public const string State = "State";
            public const string ThumbnailPath = "ThumbnailPath";
            /// <summary>
            /// Device.Uri and Parameter.Uri are both "Uri", so in one PropertyDictionary they are
            /// the same key.
            /// </summary>
            public const string Uri = "Uri";
            public const string Version = "Version";
            /// <summary>
            /// From here on the values are not binding names but one file name and three XML
            /// attribute names, so they need not follow their member names.
            /// </summary>
            public const string XapAppManifestFileName = "AppManifest.xaml";
            /// <summary>
            /// Its value "Name" equals Parameter.Name, although it names an attribute rather than a
            /// property.
            /// </summary>
            public const string XapAssemblyPartNameAttribute = "Name";
            public const string XapAssemblyPartSourceAttribute = "Source";
            public const string XapEntryPointAssemblyAttribute = "EntryPointAssembly";
        }

        public static class Parameter
        {
            public const string Description = "Description";
            public const string DisplayValue = "DisplayValue";
            public const string ErrorData = "ErrorData";
            public const string IsEnabled = "IsEnabled";
            public const string IsNoisy = "IsNoisy";
            public const string IsReadOnly = "IsReadOnly";
            public const string IsSyncSetInProgress = "IsSyncSetInProgress";
            public const string IsVisible = "IsVisible";
            /// <summary>
            /// Shared by Device.Name and Alarm.Name, so a change here renames the key for all
            /// three.
            /// </summary>
            public const string Name = "Name";
            public const string PreferControlType = "PreferControlType";
            public const string RequiresSyncSet = "RequiresSyncSet";
            public const string Uri = "Uri";
            public const string Value = "Value";
        }

        /// <summary>
        /// Decimal, Maximum, Minimum, Units and RangeChanged appear only in this group, so they are
        /// unique keys across all groups.
        /// </summary>
        public static class ParameterRange
        {
            public const string Decimal = "Decimal";
            public const string Maximum = "Maximum";
            public const string Minimum = "Minimum";
            public const string RangeChanged = "RangeChanged";
            public const string Units = "Units";
        }

        public static class ParameterEnum
        {
            public const string EnumEnable = "EnumEnable";
            public const string EnumLabels = "EnumLabels";
            public const string IntValue = "IntValue";
            /// <summary>
            /// Items here and ParameterDynamicStringList.Items are the same string, so a lookup by
            /// either finds the same entry.
            /// </summary>
            public const string Items = "Items";
        }

        public static class ParameterString
        {
            public const string WebLinkInfo = "WebLinkInfo";
        }

        public static class ParameterDynamicStringList
        {
            public const string Items = "Items";
            public const string ItemsUpdateCounter = "ItemsUpdateCounter";
        }

        public static class ParameterTable
        {
            public const string ChildTableIds = "ChildTableIds";
            public const string FunctionName = "FunctionName";
            public const string KeyNames = "KeyNames";
            public const string KeyValues = "KeyValues";
            public const string MaxTableEntries = "MaxTableEntries";
            public const string ParentTableId = "ParentTableId";
        }

        public static class ParameterTableChildTableInfo
        {
            public const string Group = "Group";
        }

        /// <summary>
        /// Seven keys have a twin ending in Visible (Acknowledge, Clear, Count, Disable, Mute,
        /// Priority, Trigger); AssertVisible has no Assert key beside it.
        /// </summary>
        public static class Alarm
        {
            public const string Acknowledge = "Acknowledge";
            public const string AcknowledgeVisible = "AcknowledgeVisible";
            public const string Active = "Active";
            public const string AlarmRowColor = "AlarmRowColor";
            public const string AssertVisible = "AssertVisible";
            public const string Clear = "Clear";
            public const string ClearVisible = "ClearVisible";
            public const string Count = "Count";
            public const string CountVisible = "CountVisible";
            public const string Data = "Data";
            /// <summary>
            /// Alarm.Device is the plain string "Device", distinct from every key of the Device
            /// group.
            /// </summary>
            public const string Device = "Device";
            public const string Disable = "Disable";
            public const string DisableVisible = "DisableVisible";
            public const string ErrorLevel = "ErrorLevel";
            public const string Flags = "Flags";
            public const string Hidden = "Hidden";
            /// <summary>
            /// Id is a different key from ObjectId and AbsoluteObjectId.
            /// </summary>
            public const string Id = "Id";
            public const string Mute = "Mute";
            public const string MuteVisible = "MuteVisible";
            public const string Name = Parameter.Name;
            public const string Priority = "Priority";
            public const string PriorityVisible = "PriorityVisible";
            public const string PropertyVisibilities = "PropertyVisibilities";
            public const string ReferenceParamUri = "ReferenceParamUri";
            public const string TimeIssued = "TimeIssued";
            public const string Trigger = "Trigger";
            public const string TriggerVisible = "TriggerVisible";
        }
    }
}
