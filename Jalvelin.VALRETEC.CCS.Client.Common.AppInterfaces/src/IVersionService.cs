/*
 * Manages version data through Initialize with the local UI version, DownloadRemoteVersion and
 * Terminate. The completion event delivers the local and remote versions together as one
 * ICurrentUiVersion.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
  public interface IVersionService
    {
        ICurrentUiVersion CurrentVersion { get; }
        void Initialize(IUiVersion uiVersion);
        void Terminate();
        void DownloadRemoteVersion();
        event OnDownloadVersionCompleted OnDownloadRemoteVersionCompleted;
    }

    public delegate void OnDownloadVersionCompleted(ICurrentUiVersion currentVersion);
}
