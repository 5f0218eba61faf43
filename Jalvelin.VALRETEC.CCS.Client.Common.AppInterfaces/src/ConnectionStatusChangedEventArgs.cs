/*
 * Carries the connection whose status changed as the payload of
 * IApplicationStatus.ConnectionStatusChanged; the constructor sets it once, and the private setter
 * keeps outside code from replacing it.
 */
using System;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public IConnection Connection { get; private set; }
        public ConnectionStatusChangedEventArgs(IConnection connection)
        {
            Connection = connection;
        }
    }
}
