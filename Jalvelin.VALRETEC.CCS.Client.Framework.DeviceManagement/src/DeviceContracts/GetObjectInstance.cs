/*
 * Delegate that returns a T, given an optional argument list defaulting to null.
 */
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts
{
    public delegate T GetObjectInstance<T>(List<object> instanceArgs = null);
}
