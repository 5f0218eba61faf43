/*
 * Sends IShellMessage objects, with callbacks added through Register and removed through
 * Unregister.
 */
using System;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
  public interface IShellMessenger
    {
        void Send(IShellMessage msg);
        void Register(Action<IShellMessage> callback);
        void Unregister(Action<IShellMessage> callback);
    }
}
