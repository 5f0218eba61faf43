using System;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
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
}
