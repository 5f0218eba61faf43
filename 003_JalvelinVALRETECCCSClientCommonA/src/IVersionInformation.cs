using System;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    /// <summary>
    /// Check IsReady before relying on the four versions; Ready signals once DownloadVersion has
    /// results.
    /// </summary>
    public interface IVersionInformation
    {
        IVersion UiVersion { get; }
        IVersion RemoteUiVersion { get; }
        IVersion ControllerVersion { get; }
        IVersion DbVersion { get; }

        bool ShowBuild { get; }
        bool IsReady { get; }
        event EventHandler<EventArgs> Ready;

        void DownloadVersion();
    }
}
