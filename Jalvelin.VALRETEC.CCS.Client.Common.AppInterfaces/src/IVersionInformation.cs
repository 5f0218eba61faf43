/*
 * Gathers the local and remote UI versions plus the controller and database versions.
 * DownloadVersion starts loading them, and IsReady or the Ready event tells when they can be read;
 * ShowBuild is a flag for the build string.
 */
using System;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IVersionInformation
    {
        IUiVersion UiVersion { get; }
        IUiVersion RemoteUiVersion { get; }
        IUiVersion ControllerVersion { get; }
        IUiVersion DbVersion { get; }

        bool ShowBuild { get; }
        bool IsReady { get; }
        event EventHandler<EventArgs> Ready;

        void DownloadVersion();
    }
}
