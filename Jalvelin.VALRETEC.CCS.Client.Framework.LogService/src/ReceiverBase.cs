/*
 * Base for receivers that listen under a local messaging name. A derived Start method calls Listen
 * with candidate names until one succeeds, because Listen returns false when another receiver
 * already holds that name. The derived class then sets InstanceId to the number of the name that
 * worked. The listening receiver is kept until Dispose or DisposeReceiver closes it.
 */
using System;
using System.Windows.Messaging;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    public abstract class ReceiverBase : IDisposable
    {
        #region Fields
        //--------------------------------------------------------------
        protected string _webUri = "";

        private LocalMessageReceiver _localReceiver;
        #endregion

        #region Properties
        public int InstanceId;
        #endregion

        #region Constructor/Destructor
        protected ReceiverBase(string webUri)
        {
            _webUri = webUri;
        }
        #endregion

        #region Listen
        /// <summary>
        /// Listens for messages under the given name; false when another receiver holds it.
        /// </summary>
        protected bool Listen(string receiverName, EventHandler<MessageReceivedEventArgs> onMessage)
        {
            LocalMessageReceiver receiver = new LocalMessageReceiver(receiverName);
            // The handler is attached before Listen starts, so messages that arrive right after
            // listening begins are still delivered.
            receiver.MessageReceived += onMessage;
            try
            {
                receiver.Listen();
            }
            catch (ListenFailedException)
            {
                return false;
            }
            // Only a receiver whose Listen succeeded is stored, so DisposeReceiver closes the one
            // that is actually listening.
            _localReceiver = receiver;
            return true;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Close connection
        /// </summary>
        public virtual void Dispose()
        {
            DisposeReceiver();
        }

        /// <summary>
        /// Stops listening. Derived classes that override Dispose can call it.
        /// </summary>
        protected void DisposeReceiver()
        {
            if (_localReceiver != null)
            {
                _localReceiver.Dispose();
                // Cleared so that a second Dispose call does nothing.
                _localReceiver = null;
            }
        }
        #endregion
    }
}
