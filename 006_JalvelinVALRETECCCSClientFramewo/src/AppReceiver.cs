using System;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    public class AppReceiver : ReceiverBase
    {
        public event EventHandler<AppCommunicator.AppCommunicationEventArgs> OnReceiveReceiverMessage;
        #region Fields
        private int MAX_RECEIVER_COUNT = 5;      // max instance count of Receiver per section
        #endregion

        #region Constructor/Destructor
        /// <summary>
        /// The maximum sender count passed in by AppCommunicator replaces the default of 5.
        /// </summary>
        public AppReceiver(string webUri, int maxReceiverCount) : base(webUri)
        {
            MAX_RECEIVER_COUNT = maxReceiverCount;
        }
        #endregion

        #region ReceiveTask
        /// <summary>
        /// Start Listen task
        /// </summary>
        public bool Start(bool retry, string name)
        {
            // Always returns false, so AppCommunicator.Initialize returns false before any sender
            // is created.
            return false;
        }
        #endregion
    }
}
