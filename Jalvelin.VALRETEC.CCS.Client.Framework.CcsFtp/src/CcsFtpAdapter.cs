using System.Collections.Generic;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using System.Threading;
using System.Windows;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.CcsFtp
{
    /// <summary>
    /// Runs queued requests one at a time. _requestMap holds every pending or running request,
    /// _executingRequest marks that one has been started and not yet finished, and
    /// _executingRequestId is the id of the one started last. All access goes through a lock on
    /// _requestMap.
    /// </summary>
    public class CcsFtpAdapter : IProtocalAdapter
    {
        #region Public Methods

        /// <summary>
        /// Pairs the caller's request with the transfer object that runs it, so a callback's
        /// request id can be traced back to the caller's callback and user token.
        /// </summary>
        private class CcsFtpRequestContext
        {
            public RequestContext RequestContext { get; set; }
            public CcsFtpRequest FtpRequest { get; set; }

            public CcsFtpRequestContext(RequestContext rc, CcsFtpRequest ftpReq)
            {
                RequestContext = rc;
                FtpRequest = ftpReq;
            }
        }

        /// <summary>
        /// Upgrade uploads go to this port. Every other file operation uses FILE_FTP_PORT.
        /// </summary>
        private static int UPGRADE_FTP_PORT = 4519;
        private static int FILE_FTP_PORT = 4518;
        private static int _sessionIdCounter = 1;

        private Dictionary<int, CcsFtpRequestContext> _requestMap;
        /// <summary>
        /// Static, so request ids are unique across every adapter in the process, not just within
        /// one instance.
        /// </summary>
        private static int _requestCounter;
        private bool _executingRequest;
        private int _executingRequestId;

        public CcsFtpAdapter()
        {
            _requestMap = new Dictionary<int, CcsFtpRequestContext>();
        }
        

        /// <summary>
        /// Creates a request session.
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="onError"></param>
        /// <returns></returns>
        public IRequestSession CreateRequestSession(ResponseCallback2 callback, ResponseErrorCallback onError)
        {
            // Zero is skipped as a session id. Interlocked.Increment wraps from int.MaxValue to
            // int.MinValue, and the count reaches 0 only after passing -1.
            int sessionId = Interlocked.Increment(ref _sessionIdCounter);
            if (sessionId == 0)
            {
                sessionId = Interlocked.Increment(ref _sessionIdCounter);
            }

            return new RequestSession(sessionId, callback, onError);
        }

        public void Request(List<RequestContext> rcList)
        {
            foreach(RequestContext rc in rcList)
            {
                Request(rc);
            }
        }

        public void Request(RequestContext rc)
        {
            // Requests with no argument or no Uri are dropped without any callback, so the caller
            // is never told about them.
            if (rc == null || rc.Argument == null)
            {
                return;
            }

            if (Log.CanWrite(LogDictionary.Category.CcsFtpAdapter))
            {
                Log.Write(LogDictionary.Category.CcsFtpAdapter, string.Format("CcsFtpAdapter:Request()-> Type [{0}] Uri [{1}]", rc.Argument.RequestType.ToString(), rc.Argument.Uri));
            }

            if (string.IsNullOrEmpty(rc.Argument.Uri))
            {
                return;
            }

            lock (_requestMap)
            {
                int reqId = Interlocked.Increment( ref _requestCounter );
                CcsFtpRequest ftpReq = new CcsFtpRequest(rc.Argument.Uri);

                _requestMap.Add(reqId, new CcsFtpRequestContext(rc, ftpReq));
            }

            // Starts the new request straight away if nothing is running. Otherwise it waits until
            // the running request finishes.
            ExecuteNextRequest();
        }

        /// <summary>
        /// Execute Next Request
        /// </summary>
        public void ExecuteNextRequest()
        {
            lock (_requestMap)
            {
                // An empty queue also clears the busy flag, so the next request added can start.
                if (_requestMap.Count == 0)
                {
                    _executingRequest = false;
                    return;
                }

                // Only one request is in flight at a time. A later call does nothing until a
                // callback clears this flag.
                if (_executingRequest)
                    return;


                // Only the first entry in enumeration order is looked at, because the break after
                // the switch ends the loop after one pass.
                foreach (KeyValuePair<int, CcsFtpRequestContext> keyPair in _requestMap)
                {
                    RequestContext rc = keyPair.Value.RequestContext;
                    CcsFtpRequest ftpRequest = keyPair.Value.FtpRequest;
                    _executingRequestId = keyPair.Key;

                    switch (rc.Argument.RequestType)
                    {
                        case RequestType.REQUESTTYPE_NONE:
                            //Should not be here
                            goto default;
                        case RequestType.REQUESTTYPE_FILE_GET:
                            _executingRequest = true;
                            ftpRequest.BeginGetFile(keyPair.Key,
                                FILE_FTP_PORT,
                                (FileTransferObject)rc.Argument.Arg1,
                                OnCcsFtpUpdate);
                            break;
                        case RequestType.REQUESTTYPE_FILE_PUT:
                            _executingRequest = true;
                            ftpRequest.BeginPutFile(keyPair.Key,
                                FILE_FTP_PORT,
                                (FileTransferObject)rc.Argument.Arg1,
                                OnCcsFtpUpdate);
                            break;
                        case RequestType.REQUESTTYPE_UPGRADE_PUT:
                            _executingRequest = true;
                            ftpRequest.BeginPutFile(keyPair.Key,
                                UPGRADE_FTP_PORT,
                                (FileTransferObject)rc.Argument.Arg1,
                                OnCcsFtpUpdate);
                            break;
                        case RequestType.REQUESTTYPE_FILE_COMMAND:
                            _executingRequest = true;
                            ftpRequest.BeginCmd(keyPair.Key,
                                FILE_FTP_PORT,
                                rc.Argument.Command,
                                rc.Argument.Arg1 as CommandObject,
                                OnCcsFtpUpdate);
                            break;
                        case RequestType.REQUESTTYPE_FILE_LIST:
                            _executingRequest = true;
                            ftpRequest.BeginList(keyPair.Key,
                                FILE_FTP_PORT,
                                (FileTransferObject)rc.Argument.Arg1,
                                OnCcsFtpUpdate);
                            break;
                        case RequestType.REQUESTTYPE_FILE_MDIR:
                            _executingRequest = true;
                            ftpRequest.BeginMDir(keyPair.Key,
                                FILE_FTP_PORT,
                                (FileTransferObject)rc.Argument.Arg1,
                                OnCcsFtpUpdate);
                            break;
                        case RequestType.REQUESTTYPE_FILE_DEL:
                            _executingRequest = true;
                            ftpRequest.BeginDelete(keyPair.Key,
                                FILE_FTP_PORT,
                                (FileTransferObject)rc.Argument.Arg1,
                                OnCcsFtpUpdate);
                            break;
                        case RequestType.REQUESTTYPE_FTP_CONNECT:
                            _executingRequest = true;
                            // For a connect request, Arg1 must be a boxed int holding the port.
                            // Any other type makes this cast throw.
                            ftpRequest.Connect(keyPair.Key,
                                (int)rc.Argument.Arg1, // port
                                OnCcsFtpConnectUpdate);
                            break;
                        case RequestType.REQUESTTYPE_FTP_DISCONNECT:
                            _executingRequest = true;
                            ftpRequest.Disconnect(keyPair.Key,
                                (ConnectionObject)rc.Argument.Arg1, // connection object
                                OnCcsFtpConnectUpdate);
                            break;
                        default:
                            //Unrecognized Type? Dropped, so the requests behind it can run.
                            _requestMap.Remove(keyPair.Key);
                            ExecuteNextRequest();
                            break;
                    }

                    // Leaves the loop after the first entry, whether it was started or dropped.
                    break;
                }
            }
        }
        /// <summary>
        /// OnUpdate
        /// </summary>
        /// <param name="requestId"></param>
        /// <param name="response"></param>
        void OnCcsFtpConnectUpdate(int requestId, ConnectionObject response)
        {
            RequestContext rc = null;
            lock (_requestMap)
            {
                if (_requestMap.ContainsKey(requestId))
                {
                    CcsFtpRequestContext item = _requestMap[requestId];

                    if (item != null)
                    {
                        rc = item.RequestContext;
                        SendResponse(rc, response, rc.UserToken);
                    }
                }
                // For connect and disconnect, only these states end the request, cancelled by its
                // caller or not. Any other state is passed to the caller while the request stays
                // queued. The slot is freed only by the request started last: one cancelled while
                // it ran may end after the next one has started.
                if (response.State == TransferState.Error ||
                    response.State == TransferState.Failed ||
                    response.State == TransferState.Completed ||
                    response.State == TransferState.Disconnected)
                {
                    _requestMap.Remove(requestId);
                    if (requestId == _executingRequestId)
                        _executingRequest = false;
                }
            }

            // Runs after the lock is released so the finished request's slot can go to the next
            // one. ExecuteNextRequest takes the lock again itself.
            ExecuteNextRequest();
        }
        /// <summary>
        /// OnUpdate
        /// </summary>
        /// <param name="requestId"></param>
        /// <param name="reqArg"></param>
        void OnCcsFtpUpdate(int requestId, FileTransferObject reqArg)
        {
            RequestContext rc = null;
            lock (_requestMap)
            {
                CcsFtpRequestContext item = _requestMap.ContainsKey(requestId) ? _requestMap[requestId] : null;

                if (item != null)
                {
                    rc = item.RequestContext;
                    SendResponse(rc, reqArg, rc.UserToken);
                }
                // These states are final, so the entry is removed (unless the caller cancelled it
                // already) and, if it is the request started last, the next request can run. Any
                // other state is a progress report, and the entry stays.
                if (reqArg.State == TransferState.Ended ||
                    reqArg.State == TransferState.NotRead ||
                    reqArg.State == TransferState.Error ||
                    reqArg.State == TransferState.Failed ||
                    reqArg.State == TransferState.Cancelled)
                {
                    _requestMap.Remove(requestId);
                    if (requestId == _executingRequestId)
                        _executingRequest = false;
                }
            }

            ExecuteNextRequest();
        }

        private void SendResponse(RequestContext rc, object reqArg, object userToken)
        {
            //Calls back asynchronously on the UI dispatcher.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (rc.Callback != null)
                {
                    rc.Callback(rc.Argument, reqArg, userToken);
                }
            });
        }

        /// <summary>
        /// CancelRequest.
        /// </summary>
        /// <param name="userToken"></param>
        public void CancelRequest(object userToken)
        {
            lock (_requestMap)
            {
                foreach (KeyValuePair<int, CcsFtpRequestContext> keyPair in _requestMap)
                {
                    // Tokens are compared as object references, so the caller has to pass the same
                    // instance it gave with the request.
                    if (keyPair.Value.RequestContext.UserToken == userToken)
                    {
                        // Breaking straight after Remove means the enumerator is never advanced
                        // over the changed dictionary. Only one matching entry is removed.
                        _requestMap.Remove(keyPair.Key);
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Assign a value to the given uri.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="value"></param>
        /// <param name="isRelativeValueChange"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public bool Assign(string uri, object value, bool isRelativeValueChange, string propertyName)
        {
            throw new System.NotImplementedException();
        }

        public bool Poll(string uri, string propertyName)
        {
            throw new System.NotImplementedException();
        }
        /// <summary>
        /// Terminate Ftp Adapter agent.
        /// </summary>
        public void Terminate()
        {
        }
        #endregion


    }
}
