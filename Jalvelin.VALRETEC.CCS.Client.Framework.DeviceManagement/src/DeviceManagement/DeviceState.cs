/*
 * Device states with fixed values 0 to 7. Each member's Description attribute holds the text shown
 * for it, such as "Activating Firmware" for Activating.
 */
using System.ComponentModel;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    public enum DeviceState
    {
        [Description("Not Queried")]
        NotQueried = 0,
        [Description("Inactive")]
        InActive = 1,
        [Description("Active")]
        Active = 2,
        [Description("Local Active")]
        LocalActive = 3,
        [Description("FailSafe")]
        FailSafe = 4,
        [Description("Activating Firmware")]
        Activating = 5,
        [Description("Failover Required")]
        FailoverRequired = 6,
        [Description("Loading Preset")]
        LoadingPreset = 7
    }
}
