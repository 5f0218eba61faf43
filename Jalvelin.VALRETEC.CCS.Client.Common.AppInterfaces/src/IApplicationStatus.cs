/*
 * Lets callers start a connection to a URI, read an abort flag and subscribe to connection status
 * changes.
 */
using System;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IApplicationStatus
    {
        bool Abort { get;  }
        void ConnectTo(string uri);
        event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;
    }
}
