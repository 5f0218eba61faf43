/*
 * Defines a polling service with Start and Terminate, registration of WeakTimeUpDelegate
 * time-to-poll callbacks, and a Poll call that returns a bool for a parameter object.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IParameterPollingService
    {
        void Start();
        void Terminate();
        void RegisterForTimeToPollNotifications(WeakTimeUpDelegate callback);
        bool Poll(object parameter);
    }
}
