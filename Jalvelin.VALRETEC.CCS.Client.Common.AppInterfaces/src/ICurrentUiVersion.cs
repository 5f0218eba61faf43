/*
 * Pairs a local UI version with a remote one, and signals through IsReady and the Ready event when
 * they can be read.
 */
using System;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
  public interface ICurrentUiVersion
    {
        IUiVersion Version { get; }
        IUiVersion RemoteVersion { get; }
        bool IsReady { get; }
        event EventHandler<EventArgs> Ready;
    }
}
