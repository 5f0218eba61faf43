/*
 * Holds one user's login state: name, password, user group, whether the user is authenticated, and
 * the access and application modes. Group takes operators or administrators, AccessMode takes
 * read-only or editing, and ApplicationMode takes standalone, configuration or control. Every
 * property can be read and set, and because the interface extends INotifyPropertyChanged, views
 * can observe changes.
 */
using System.ComponentModel;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IUserProfile : INotifyPropertyChanged
    {
        string Name
        {
            get;
            set;
        }

        string Password
        {
            get;
            set;
        }

        UserGroup Group
        {
            get;
            set;
        }

        bool IsAuthenticated
        {
            get;
            set;
        }

        AccessMode AccessMode
        {
            get;
            set;
        }

        ApplicationMode ApplicationMode
        {
            get;
            set;
        }

    }
}
