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
}
