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
            // Always returns false, so Log.Initialize stops right after this call and no sender is
            // created.
            return false;
        }
        #endregion
    }
}
