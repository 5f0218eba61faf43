using System;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.LogService
{
    //******************************************************************
    public abstract class SenderBase : IDisposable
    {
        #region Fields
        //--------------------------------------------------------------
        protected string _frameUri = "";
        protected string _webUri = "";

        /// <summary>
        /// Index for message id counter
        /// </summary>
        protected int _msgIdCounter = 0;
        #endregion
        #region Properties
        /// <summary>
        /// Unique instance id of Sender. This should be matched to Receiver.
        /// </summary>
        public int InstanceId;
        #endregion

        #region Constructor/Destructor
        protected SenderBase(string webUri, string frameUri)
        {
            _webUri = webUri;
            _frameUri = frameUri;
        }
        #endregion

        #region Dispose

        /// <summary>
        /// Close connection
        /// </summary>
        public virtual void Dispose()
        {
        }

        #endregion
    }
}
