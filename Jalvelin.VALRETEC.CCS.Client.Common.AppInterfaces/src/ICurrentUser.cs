/*
 * Holds the current user's profile; because it extends INotifyPropertyChanged, bound views can
 * observe it, for example when Profile is replaced.
 */
using System.ComponentModel;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface ICurrentUser : INotifyPropertyChanged
    {
        IUserProfile Profile
        {
            get;
            set;
        }
    }
}
