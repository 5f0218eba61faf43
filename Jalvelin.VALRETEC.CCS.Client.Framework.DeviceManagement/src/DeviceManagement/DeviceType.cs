/*
 * Device kind returned by IDevice.Type: none, frame or module.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    public enum DeviceType
    {
        None = 0,
        Frame = 1,
        Module = 2
    }
}
