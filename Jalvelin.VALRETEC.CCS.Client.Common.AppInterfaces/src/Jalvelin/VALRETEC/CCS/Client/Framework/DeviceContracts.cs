/*
 * Declares an internal class with no members in the framework namespace.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Framework
{
    class DeviceContracts
    {
    }
}
