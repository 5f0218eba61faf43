using System;
using System.Threading;
using System.Windows.Messaging;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    /// <summary>
    /// Sends app messages to the peer's receiver of the given name. In retry mode a message that
    /// finds no receiver is sent again every RETRY_INTERVAL ms until it arrives or the sender is
    /// disposed. A response of the peer is raised as a message from it.
    /// </summary>
    public class AppSender : SenderBase
    {
        #region Fields
        private const int RETRY_INTERVAL = 500;

        private LocalMessageSender _localSender;
        private bool _retry;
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
                localSender.SendAsync(message);
            }
        }

        private void OnSendCompleted(object sender, SendCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                if (_retry && _localSender == sender)
                {
                    Thread.Sleep(RETRY_INTERVAL);
                    SendAppMessage(e.Message);
                }
                return;
            }
            if (!String.IsNullOrEmpty(e.Response) && OnReceiveSenderMessage != null)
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
