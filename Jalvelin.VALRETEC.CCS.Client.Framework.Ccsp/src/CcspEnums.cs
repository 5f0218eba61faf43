using System;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    /// <summary>Parameter flags.</summary>
    public enum ParamMask
    {
        /// <summary>
        /// Bit flags carried by the PARAMFLAGS property and combined with OR.
        /// </summary>
        HIDDEN = 0x1,
        ENABLE = 0x2,
        WACCESS = 0x4,
        ISMUTE = 0x8,
        ERRRESP = 0x10,
        ISNOISY = 0x20
    }

    /// <summary>Command message types</summary>
    public enum MsgType : byte
    {
        Address = 0x01,
        Object = 0x02,
        Command = 0x03,
        Payload = 0x04,
        Transaction = 0x07,
        Authorization = 0x08,
        SequenceRequest = 0x0F,
        Asynchronous = 0xFE,
        Error = 0xFF,
    }

    /// <summary>Object types</summary>
    public enum ObjType : byte
    {
        Null = 0x00,

        System = 0x01,
        /// <summary>Frame object type obsolete but still defined</summary>
        /// <value>0x02</value>
        Frame = 0x02,

        /// <summary>
        /// Shares the value 0x02 with Frame, so converting 0x02 to a name gives either one, and
        /// both compare equal.
        /// </summary>
        Container = 0x02,
        Branch = 0x03,
        Device = 0x04,
        Integer = 0x05,
        Enum = 0x06,
        String = 0x07,
        EnumType = 0x08,
        Alarm = 0x09,
        ParamTable = 0x0A,

        IntColumn = 0x0B,
        EnumColumn = 0x0C,
        StrColumn = 0x0D,

        IntColumnElem = 0x0E,
        EnumColumnElem = 0x0F,
        StrColumnElem = 0x10,

        AlarmTable = 0x11,
        AlarmTableElem = 0x12,
        KeyColumn = 0x13,
        KeyColumnElem = 0x14,
        /// <summary>
        /// One past the last defined code. It is usable as a bound for range checks.
        /// </summary>
        MAX,
    }

    /// <summary>
    /// Values count up from 0 in the order listed. Reordering the names changes the numbers used by
    /// any stored or transmitted state.
    /// </summary>
    public enum DeviceStates
    {
        /// <summary>in Active State = Redundancy Running
        Active,

        /// <summary>in Local State = Local editor mode
        Local,

        /// <summary>in Inactive State = Inactive State
        Inactive,

        /// <summary>in Muted State = Muted State
        Muted,

        /// <summary>in Initialized State = Redundancy Loading
        /// <summary>in Initialized State = Device has been activated
        Initialized,

        /// <summary>in Discovering State = is trying to find the system to determine whether it is local or in use
        Discovering,

        /// <summary>in Disabled State = Running but the UI is disabled for all changes
        Disabled,

        /// <summary>in Failsafe State = Redundancy is in failsafe
        Failsafe,

        /// <summary>in LoadingPreset State = in the Process of loading preset
        LoadingPreset = 9,

        /// <summary>in Activating State = Redundancy Activating
        Activating,

        /// <summary>in FailoverRequired State = Redundancy in transmission
        FailoverRequired,
    }

    /// <summary>Property types.</summary>
    public enum PropType : byte
    {
        NULL = 0x00,

        OBJTYPE = 0x01,
        NAME = 0x02,
        NUMOBJ = 0x03,
        DESCRIPTION = 0x04,
        PRODUCTID = 0x05,
        PRODUCTFAMILY = 0x06,
        IFVERSION = 0x07,
        VERSION = 0x08,
        SYSTEMTYPE = 0x09,
        OPTIONS = 0x0A,
        MUTEKEEPALIVE = 0x0B, ///< Seconds between device keep alive responses while device is muted.
        CUSTOMNAME = 0x0C,
        MUTEDEVICE = 0x0D,
        GLOBALPRIORITY = 0x0E, ///< Global priority guard state. Forces all devices in the controlled system into inactive state if any device in the system enters failsafe.
        DEVSTATE = 0x0F,
        ALTNAME = 0x10,
        DEVFEATURES = 0x11,
        DYNAMICNAMES = 0x12, ///< True if device has dynamic/generated display names. False if device has static/built-in names. Generated names exist if the device uses value methods to generate its display names.
        BOOTPROGRESS = 0x13,
        EVENT_NOTIFY = 0x14,
        SERIALNUM = 0x15,
        LICENSEKEY = 0x16,
        FWIMAGE = 0x17,
        ACTIVECHANNELS = 0x18,

        PARAMOBSOLETE = 0x1F,

        GUIHINT1 = 0x20,
        GUIHINT2 = 0x21,
        PARAMFLAGS = 0x22, ///< Bitfield defined by ParamMask. Describes how to display/use the parameter.
        SHORTNAME = 0x23, ///< UI short name for display in small contexts.
        INTVALUE = 0x24,
        INTDEFAULT = 0x25,
        STRVALUE = 0x26,
        STRDEFAULT = 0x27,
        /// <summary>
        /// Listed out of numeric order between 0x27 and 0x28. Codes are matched by value, not by
        /// position.
        /// </summary>
        STRMAXLEN = 0x2C,
        PRECISION = 0x28,
        UNITS = 0x29,
        RANGELOW = 0x2A,
        RANGEHIGH = 0x2B,
        ENUMREF = 0x2D,
        ENUMENABLELIST = 0x2E,
        ENUMLABELS = 0x2F,
        /// <summary>
        /// Alarm.Update divides this value by 10 to get Trigger.
        /// </summary>
        HYSTRIGGER = 0x30, ///< Trigger threshold in tenths of the parameter's native units or unitless if percentage-based.
        HYSCLEAR = 0x31, ///< Clear threshold in tenths of the parameter's native units or unitless if percentage-based.
        EVENTPRIORITY = 0x32,
        ALARMACK = 0x33,
        DISABLEALARM = 0x34,
        MUTEOBJECT = 0x35, ///< UI code sets to true to mute alarms coming from this parameter.
        ALARMFLAGS = 0x37,
        ALARMACTIVE = 0x38,
        ALARMCOUNT = 0x39,
        ALARMCATEGORY = 0x3A,
        ALARMDATA = 0x3B, ///< Empty string when not alarming.
        ALARMPARAM_OBSOLETE = 0x3F, ///< Obsolete?

        OBJSUBTYPE = 0x40, ///< CCS-4118
        VALUECHANGE_DELAY = 0x41, ///< value change optimization data (first method added: power meter)
        LEASETIME = 0x42,
        VALUE_METHODUPDATE = 0x43, ///< Informs devices that obj_type ==OBJ_TYPE.VALUE or OBJ_TYPE.ALARM needs a new value/state.

        //table introspection properties
        KEY_NAMES = 0x50,
        /// <summary>
        /// 0x51 and 0x52 have no name here, so a received code in that range will not match any
        /// member.
        /// </summary>
        MAX_TABLE_ENTRIES = 0x53,
        CHILD_TABLE_IDS = 0x54,
        PARENT_TABLE_ID = 0x55,
        KEY_VALUES = 0x56,

        SYSTEM_TOPOLOGY = 0x60,
        FRAME_TOPOLOGY = 0x61,
        DEV_L2DICT = 0x62,
        DEV_UI_TOPOLOGY = 0x63,
        PARAM_TOPOLOGY = 0x65,
        ALARM_TOPOLOGY = 0x66,
        PRESET_READ = 0x6A,
        PRESET_WRITE = 0x6B,
        VALUE_METHOD = 0x6C,
        DEVICE_INFO = 0x6D,
        DEVFEATURE_INFO = 0x6E,
        DYN_DEVICENAME = 0x6F,
        CHILDPROPERTY_QUERY = 0x70,
        ALARMSTATE_SET = 0x71,
        PREVIEW_METHOD = 0x72,
        FACTORYRECALL_METHOD = 0x73,
        SERVER_PRESET_SAVE = 0x74,
        SERVER_PRESET_LOAD = 0x75,
        SERVER_PRESET_DELETE = 0x76,
        SERVER_PRESET_LIST = 0x77,
        SERVER_PRESET_METADATA = 0x78,
        SERVER_PRESET_RENAME = 0x79,
        TABLE_ROW_TOPOLOGY = 0x7A,
        TABLE_GET_CHILD_NAME = 0x7B,

        ERROR = 0xFF,
        ERRORDATA = 0xFE
    }

    /// <summary>
    /// Wire type codes. The list forms are the scalar code with bit 0x80 set, for example 0x84 is a
    /// list of Int32.
    /// </summary>
    public enum DataType : byte
    {
        Null = 0x00,
        Int16 = 0x02,
        Int32 = 0x04,
        String = 0x10,
        Int16List = 0x82,
        Int32List = 0x84,
        StringList = 0x90,
    }

    public enum AlarmMask {
        HIDDEN = 0x1,
        ISTRIGGER = 0x2,
        ACKNOWLEDGE = 0x4,
        /// <summary>
        /// 0x9 overlaps the HIDDEN bit, so testing a value with "&amp; NOTAVAIL" is also true for
        /// hidden alarms.
        /// </summary>
        NOTAVAIL = 0x9,

        DISABLE = 0x10,
        MUTE = 0x20,
    }
    public enum CmdType : byte
    {
        Invalid = 0x00,
        Query = 0x04,
        QueryStatic = 0x05,
        QueryDynamic = 0x06,
        QueryMethod = 0x07,
        Invoke = 0x08,
        InvokeResponse = 0x09,
        Status = 0x12,
        Response = 0x13,
        QueryId = 0x18,
        QueryIdResponse = 0x19,
        ChangeQuery = 0x27,

        Assign = 0x40,
        Adjust = 0x41,
        AdjustCoarse = 0x42,
        Default = 0x43,
    }
}
