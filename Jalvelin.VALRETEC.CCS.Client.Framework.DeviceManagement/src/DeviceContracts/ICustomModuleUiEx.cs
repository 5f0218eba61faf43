/*
 * Module view contract that can also accept a GetObjectInstance callback for obtaining objects.
 */
using System;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts
{
    public interface ICustomModuleUiEx : ICustomModuleUi, IDisposable
    {
        void SetGetObjectInstanceCallback<T>(GetObjectInstance<T> callback);
    }
}
