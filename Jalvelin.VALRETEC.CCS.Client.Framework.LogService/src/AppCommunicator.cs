using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    /// <summary>
    /// Exchanges messages between desktop apps. In retry mode it uses a single sender; otherwise it
    /// uses a pool of senders from which one is chosen through SetCurrentSender.
    /// </summary>
    public class AppCommunicator : IDisposable
    {
        #region Fields
        private AppSender _sender;
        private AppReceiver _receiver;

        private List<AppSender> _senderList;
        /// <summary>
        /// Also passed to AppReceiver as its maximum receiver count.
        /// </summary>
        private int MAX_SENDER_COUNT = 50; // Maximum sender count that is used for handshake
        #endregion

        #region Events
        public class AppCommunicationEventArgs : EventArgs
        {
            public string Message { get; private set; }

            public AppCommunicationEventArgs(string msg)
            {
                Message = msg;
            }
        }

        // Event to be raised when remote app sends a message. We've to use general message instead of specific object, since communication 
        // between applications are SEND/RECEIVE. Which means both apps could be sender and receiver in turn.
        public event EventHandler<AppCommunicationEventArgs> OnReceiveAppMessage;
        #endregion

        #region Interface Methods
        /// <summary>
        /// Initialize communicator
        /// </summary>
        public bool Initialize(string webUri, string frameUri, string receiverName, string senderName, bool retry, int maxSenderCount = 50)
        {
            MAX_SENDER_COUNT = maxSenderCount;

            // Create Receiver
            _receiver = new AppReceiver(webUri, MAX_SENDER_COUNT);
            _receiver.OnReceiveReceiverMessage += OnReceivePeerMessage;

            // Start Receiver. If receiver could not start, stop here.
            if (!_receiver.Start(retry, receiverName))
            {
                return false;
            }

            if (retry)
            {
                // In this case, sender must be existed or have to be created later.
                // Create Sender
                _sender = new AppSender(webUri, frameUri);
                _sender.OnReceiveSenderMessage += OnReceivePeerMessage;

                // Set instance id of Sender as Receiver instance id
                _sender.InstanceId = _receiver.InstanceId;

                // Start Sender
                _sender.Start(senderName, retry);
            }
            else
            {
                // Init Sender List
                _senderList = new List<AppSender>();

                // Create Senders
                for (int instanceId = 1; instanceId <= MAX_SENDER_COUNT; instanceId++)
                {
                    // Create Sender
                    AppSender sender = new AppSender(webUri, frameUri);
                    sender.OnReceiveSenderMessage += OnReceivePeerMessage;

                    // Set instance id of Sender
                    sender.InstanceId = instanceId;

                    // Start Sender
                    sender.Start(String.Format("{0}_{1}", senderName, instanceId), retry);

                    // Add as pool
                    _senderList.Add(sender);
                }
            }

            return true;
        }

        //------------------------------------------
        /// <summary>
        /// Select current sender that sender instead of receivers. 
        /// </summary>
        public bool SetCurrentSender(int instanceId)
        {
            // If only one sender system, return false due to invalid method call
            if ((_senderList == null) || (_sender != null))
            {
                return false;
            }

            // Make a pair for handshake
            foreach (AppSender sender in _senderList)
            {
                if (sender.InstanceId == instanceId)
                {
                    _sender = sender;
                    return true;
                }
            }

            return false;
        }

        //------------------------------------------
        /// <summary>
        /// Send message to app
        /// </summary>
        public void Send(string message)
        {
            // Messages are dropped when no sender exists, which happens in pool mode until
            // SetCurrentSender succeeds.
            if (_sender == null)
            {
                return;
            }

            _sender.SendAppMessage(message);
        }

        #endregion

        #region PrivateMethods
        /// <summary>
        /// Relay event to clients
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnReceivePeerMessage(object sender, AppCommunicationEventArgs args)
        {
            // Receiver and sender messages both come through here and are raised with this
            // communicator as the sender.
            if (OnReceiveAppMessage != null)
            {
                OnReceiveAppMessage(this, args);
            }
        }
        #endregion

        #region Dispose

        public void Dispose()
        {
            // Sender
            if (_sender != null)
            {
                // The handler is detached before disposing so that no message reaches subscribers
                // after Dispose.
                _sender.OnReceiveSenderMessage -= OnReceivePeerMessage;
                _sender.Dispose();
                _sender = null;
            }

            // Sender List
            if (_senderList != null)
            {
                foreach (AppSender sender in _senderList)
                {
                    sender.OnReceiveSenderMessage -= OnReceivePeerMessage;
                    sender.Dispose();
                }
                _senderList = null;
            }

            // Receiver
            if (_receiver != null)
            {
                _receiver.OnReceiveReceiverMessage -= OnReceivePeerMessage;
                _receiver.Dispose();
                _receiver = null;
            }
        }
        #endregion
    }
}
