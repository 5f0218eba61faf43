/*
 * Defines favorites handling for device parameters. A single parameter URI is checked with
 * IsFavorite or changed with UpdateFavorite, while favorites for one slot or for all slots are
 * requested and saved through separate calls. Each request and save takes a caller object and an
 * optional user, and its completion delegate hands back the user, the slot id where relevant, a
 * result object and that same caller, so a listener can tell its own requests apart. Other events
 * report user-settings downloads and uploads as FileTransferObject responses, and any change to
 * the favorites.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IFavoritesService
    {
        bool IsFavorite(string parameterUri);
        void UpdateFavorite(string parameterUri, bool? add);
		void RequestDeviceFavorites(object caller, int slotId, string user = null, bool resync = false);
		void SaveDeviceFavorites(object caller, int slotId, string user = null);
		void RequestAllFavorites(object caller, string user = null, bool resync = false);
		void SaveAllFavorites(object caller, string user = null);

        event OnRequestDeviceFavoritesComplete OnRequestDeviceFavoritesCompleted;
        event OnSaveDeviceFavoritesComplete OnSaveDeviceFavoritesCompleted;

        event OnRequestAllFavoritesComplete OnRequestAllFavoritesCompleted;
        event OnSaveAllFavoritesComplete OnSaveAllFavoritesCompleted;

        event NotifyDownloadUserSettingsState OnDownloadUserSettings;
        event NotifyUploadUserSettingsState OnUploadUserSettings;
        event NotifyFavoritesChanged OnFavoritesChanged;
        bool IsSaveFavoritesEnabled { get; }
    }

    public delegate void OnRequestDeviceFavoritesComplete(string user, int slotId, object obj, object caller);
    public delegate void OnSaveDeviceFavoritesComplete(string user, int slotId, object obj, object caller);

    public delegate void OnRequestAllFavoritesComplete(string user, object obj, object caller);
    public delegate void OnSaveAllFavoritesComplete(string user, object obj, object caller);

    public delegate void NotifyDownloadUserSettingsState(FileTransferObject response);
    public delegate void NotifyUploadUserSettingsState(FileTransferObject response);
    public delegate void NotifyFavoritesChanged();
}
