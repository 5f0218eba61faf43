/*
 * Sends the application's log lines to the log server through a LocalMessageSender named
 * LogDictionary.ServerName, and hands the server's answers to ProcessLogCommand. Start must run
 * first: until it has created the sender, SendLogMessage drops messages without an error, and
 * after Dispose it drops them again. Each log line takes its id from Interlocked.Increment on the
 * shared counter, so concurrent callers get distinct ids, while the introduction always carries 0.
 */
using System;
using System.Threading;
using System.Windows.Messaging;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    /// <summary>
    /// Sends log messages to the log server. A message is
    /// "instanceId|messageId|frameUri|category|text"; message id 0 (sent by Start, with no category)
    /// introduces the instance. A response of the server is a log command.
    /// </summary>
    public class Sender : SenderBase
    {
        #region Fields
        private LocalMessageSender _localSender;
        #endregion

        #region Log Command
        /// <summary>
        /// Called with the server's text only when a send completed without an error and the
        /// response is not empty.
        /// </summary>
        public LogCommandCallback ProcessLogCommand;
        #endregion

        #region Constructor/Destructor
        public Sender(string webUri, string frameUri) : base(webUri, frameUri)
        {
        }
        #endregion

        #region SendTask
        public void Start()
        {
            _localSender = new LocalMessageSender(LogDictionary.ServerName);
            _localSender.SendCompleted += OnSendCompleted;
            // The handler is attached before this send, so an answer to the introduction also
            // reaches ProcessLogCommand.
            _localSender.SendAsync(String.Format("{0}|0|{1}||", InstanceId, _frameUri));
        }

        public void SendLogMessage(LogDictionary.Category category, string message)
        {
            if (_localSender != null)
            {
                _localSender.SendAsync(String.Format("{0}|{1}|{2}|{3}|{4}", InstanceId, Interlocked.Increment(ref _msgIdCounter), _frameUri, category, message));
            }
        }

        private void OnSendCompleted(object sender, SendCompletedEventArgs e)
        {
            if (e.Error == null && !String.IsNullOrEmpty(e.Response) && ProcessLogCommand != null)
            {
                ProcessLogCommand(e.Response);
            }
        }
        #endregion

        #region Dispose
        public override void Dispose()
        {
            // Only the reference is dropped, and the old sender keeps its SendCompleted handler,
            // so a send still in flight can still reach ProcessLogCommand.
            _localSender = null;
        }
        #endregion
    }
}
