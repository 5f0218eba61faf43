/*
 * Exposes only the shell-content load call, to callers of IAppService.GetShellManager.
 */
using Unity;
using GalaSoft.MvvmLight.Messaging;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IShellManager
    {
        bool LoadNextShellContent();
    }
}
