using System;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    public abstract class ReceiverBase : IDisposable
    {
        #region Fields
        //--------------------------------------------------------------
        protected string _webUri = "";
        #endregion

        #region Properties
        /// <summary>
        /// Public field that Log and AppCommunicator copy to the sender so that both sides share
        /// one id.
        /// </summary>
        public int InstanceId;
        #endregion

        #region Constructor/Destructor
        protected ReceiverBase(string webUri)
        {
            _webUri = webUri;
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
        /// Performs no work at present. Derived classes that override Dispose can call it.
        /// </summary>
        protected void DisposeReceiver()
        {
        }
        #endregion
    }
}
