namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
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
