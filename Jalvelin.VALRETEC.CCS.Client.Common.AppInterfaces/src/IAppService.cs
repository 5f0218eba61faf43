/*
 * Defines the central application service that hands out shared infrastructure: the Unity
 * container, the MVVM Light messenger, version information, the current user, the shell manager
 * and application status. It also holds a string-to-string parameter dictionary, a needs-save flag
 * and the installation type, all of which can be read and replaced.
 */
using System.Collections.Generic;

using Unity;
using GalaSoft.MvvmLight.Messaging;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IAppService
    {
        IDictionary<string, string> ApplicationParameters
        {
            get;
            set;
        }

		IUnityContainer GetUnityContainer();
        IMessenger GetMessenger();
        IVersionInformation GetCurrentVersionInformation();
        ICurrentUser GetCurrentUser();
        IShellManager GetShellManager();
        IApplicationStatus GetApplicationStatus();

        bool AppNeedsToSave { get; set; }

        InstallationType InstallType
        {
            get;
            set;
        }
    }
}
