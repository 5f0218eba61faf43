/*
 * Defines eight single-bit byte flags, 0x1 through 0x80, one per bit, so alarm property masks can
 * be combined and tested with bitwise operators.
 */
using System;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Alarms
{
    class AlarmProperty
    {
        public static Byte Assert = 0x1;
        public static Byte Disable = 0x2;
        public static Byte Acknowledge = 0x4;
        public static Byte Priority = 0x8;
        public static Byte Mute = 0x10;
        public static Byte Trigger = 0x20;
        public static Byte Clear = 0x40;
        public static Byte Count = 0x80;
    }
}
