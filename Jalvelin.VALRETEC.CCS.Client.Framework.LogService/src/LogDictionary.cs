namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    public static class LogDictionary
    {
        /// <summary>
        /// Single-bit flags that are combined into the filter bitmask. Bit 0x1 is left unassigned.
        /// </summary>
        public enum Category : uint
        {
            All             = 0xffffffff,
            None            = 0x00000000,
            // Framework
            CcspAdapter     = 0x00000002,
            CcsFtpAdapter   = 0x00000004,
            DeviceManagement= 0x00000008,
            // XTalk
            FlexShell       = 0x00000010,
            LogonShell      = 0x00000020,
            Modules         = 0x00000040,
            Views           = 0x00000080,
            // MATT
            IPXShell        = 0x00000100,
            NGXShell        = 0x00000200
        }

        // Local messaging names: the log server listens as ServerName, a client's command receiver
        // as ClientName followed by its instance id.
        public static readonly string ServerName = "LogServer";
        public static readonly string ClientName = "LogClient_";

        // Parameter Keys
        public static class Command
        {
            // Parameter values
            public static readonly string Start = "Start";
            public static readonly string Stop = "Stop";
            public static readonly string Filter = "Filter";
            public static readonly string Dump = "Dump";

            // DebugProbe settings
            public static readonly string ProbeOn = "Turn Probe On";
            public static readonly string ProbeOff = "Turn Probe Off";
        }
    }
}
