/*
 * Holds two fixed message strings, one to start and one to stop the app communicator.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    public static class AppCommunicatorDictionary
    {
        // Parameter values
        public static readonly string Start = "Start App Communicator";
        public static readonly string Stop = "Stop App Communicator"; 
    }
}
