namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    public class Receiver : ReceiverBase
    {
        #region Fields
        private int MAX_RECEIVER_COUNT = 10;      // max instance count of Receiver per section
        #endregion

        #region Constructor/Destructor
        public Receiver(string webUri) : base(webUri)
        {
        }
        #endregion

        #region Log Command
        /// <summary>
        /// Public delegate field, which Log subscribes to with +=. It is not an event, so any
        /// caller can replace or invoke it.
        /// </summary>
        public LogCommandCallback ProcessLogCommand;
        #endregion

        #region ReceiveTask
        /// <summary>
        /// Start Listen task
        /// </summary>
        public bool Start()
        {
            // Listens as the first free name of LogClient_1 .. LogClient_<MAX_RECEIVER_COUNT>; its
            // number becomes the instance id, which the log server sends its commands back to.
            for (int instanceId = 1; instanceId <= MAX_RECEIVER_COUNT; instanceId++)
            {
                if (Listen(LogDictionary.ClientName + instanceId, OnMessageReceived))
                {
                    InstanceId = instanceId;
                    return true;
                }
            }
            return false;
        }

        private void OnMessageReceived(object sender, System.Windows.Messaging.MessageReceivedEventArgs e)
        {
            if (ProcessLogCommand != null)
            {
                ProcessLogCommand(e.Message);
            }
        }
        #endregion
    }
}
