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
            // In retry mode the receiver listens under the name itself. Otherwise it listens as the
            // first free of name_1 .. name_<MAX_RECEIVER_COUNT>, the names of the peer's sender pool,
            // and its number becomes the instance id.
            if (retry)
            {
                return Listen(name, OnMessageReceived);
            }
            for (int instanceId = 1; instanceId <= MAX_RECEIVER_COUNT; instanceId++)
            {
                if (Listen(String.Format("{0}_{1}", name, instanceId), OnMessageReceived))
                {
                    InstanceId = instanceId;
                    return true;
                }
            }
            return false;
        }

        private void OnMessageReceived(object sender, System.Windows.Messaging.MessageReceivedEventArgs e)
        {
            if (OnReceiveReceiverMessage != null)
            {
                OnReceiveReceiverMessage(this, new AppCommunicator.AppCommunicationEventArgs(e.Message));
            }
        }
        #endregion
    }
}
