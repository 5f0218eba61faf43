using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Messaging;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    /// <summary>
    /// Sends app messages to the peer's receiver of the given name. In retry mode a message that
    /// finds no receiver is sent again every RETRY_INTERVAL ms until it arrives or the sender is
    /// disposed. A response of the peer is raised as a message from it. One message is on its
    /// way at a time, so that messages arrive in the order they were sent.
    /// </summary>
    public class AppSender : SenderBase
    {
        #region Fields
        private const int RETRY_INTERVAL = 500;

        private LocalMessageSender _localSender;
        private bool _retry;
        private readonly Queue<string> _waiting = new Queue<string>();   // the first is on its way
        #endregion

        #region Events
        public event EventHandler<AppCommunicator.AppCommunicationEventArgs> OnReceiveSenderMessage;
        #endregion

        #region Constructor/Destructor
        public AppSender(string webUri, string frameUri) : base(webUri, frameUri)
        {
        }
        #endregion

        #region SendTask
        public void Start(string name, bool retry)
        {
            _retry = retry;
            _localSender = new LocalMessageSender(name);
            _localSender.SendCompleted += OnSendCompleted;
        }

        public void SendAppMessage(string message)
        {
            LocalMessageSender localSender = _localSender;
            if (localSender != null)
            {
                lock (_waiting)
                {
                    _waiting.Enqueue(message);
                    if (_waiting.Count > 1)
                    {
                        return;
                    }
                }
                localSender.SendAsync(message);
            }
        }

        private void OnSendCompleted(object sender, SendCompletedEventArgs e)
        {
            if (e.Error != null && _retry && _localSender == sender)
            {
                Thread.Sleep(RETRY_INTERVAL);
                ((LocalMessageSender)sender).SendAsync(e.Message);
                return;
            }
            lock (_waiting)
            {
                _waiting.Dequeue();
                if (_waiting.Count > 0 && _localSender == sender)
                {
                    ((LocalMessageSender)sender).SendAsync(_waiting.Peek());
                }
            }
            if (e.Error == null && !String.IsNullOrEmpty(e.Response) && OnReceiveSenderMessage != null)
            {
                OnReceiveSenderMessage(this, new AppCommunicator.AppCommunicationEventArgs(e.Response));
            }
        }
        #endregion

        #region Dispose
        public override void Dispose()
        {
            _localSender = null;
        }
        #endregion
    }
}
