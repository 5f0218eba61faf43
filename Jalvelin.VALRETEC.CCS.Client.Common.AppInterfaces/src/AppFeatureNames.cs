/*
 * Holds the shared feature-name string for the offline-mode feature.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public static class AppFeatureNames
    {
        public static string OFFLINE_MODE = "OfflineMode";
    }
}
