using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System.IO;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using System.Net.Sockets;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.CcsFtp
{
    /// <summary>
    /// The Begin methods overwrite the type, id, request and callback fields, so one instance
    /// serves one request at a time.
    /// </summary>
    public class CcsFtpRequest
    {
        #region Data Structure, Constants
        /// <summary>
        /// Largest value carried by one Data frame; PutFile splits a file into frames of this many
        /// bytes with a shorter last one, so 100000 bytes become 65536 and 34464.
        /// </summary>
        static private int MaxBlockSize = 65536;

        /// <summary>
        /// Every frame starts with a KeySize-byte key and a LengthSize-byte big-endian length, so a
        /// header is 8 bytes; LengthSize also sizes the Size value and is the minimum length of
        /// Size and Opts replies.
        /// </summary>
        static private int KeySize = 4;
        static private int LengthSize = 4;

        /// <summary>
        /// Delay in milliseconds before each reconnect attempt; with ConnectRetries at 2 a server
        /// that keeps refusing gets three attempts, the first plus two retries, before ConnectFail
        /// reports failure.
        /// </summary>
        static private int ConnectRetryTime = 3 * 1000;     // 3 seconds
        static private int ConnectRetries = 2;

        // -- Key Value, Used for data transfer
        private class KeyLengthValue
        {
            /// <summary>
            /// Key is written as at most four UTF-8 bytes; Send copies Length bytes out of Value,
            /// so Length must match Value, and a zero Length allows a null Value as in the Rst
            /// frame.
            /// </summary>
            public string Key { get; set; }
            public int Length { get; set; }
            public byte[] Value { get; set; }
            public KeyLengthValue() { }
        }
        #endregion

        #region Event Data
        /// <summary>
        /// Length of the response message, read from the response header
        /// </summary>
        private int _msgRspSize { set; get; }

        /// <summary>
        /// Key of the response message, the first 4 bytes of the response header
        /// Ack or Nack is recognized in this operation
        /// </summary>
        private string _msgRspKey { set; get; }
        #endregion

        #region Private Fields
        /// <summary>
        /// Frames still to send; the head is the frame on the wire, and ProcessSend removes it only
        /// after it is fully written, so the Ack handling can tell by the count whether more
        /// remain.
        /// </summary>
        private List<KeyLengthValue> _sendData = new List<KeyLengthValue>();
        private string _uri;
        private int _port;
        private TransferType _type;
        /// <summary>
        /// _id is handed back with each callback so callers can tell requests apart;
        /// _connectRetryNum counts retries since the last Begin call and is compared with
        /// ConnectRetries.
        /// </summary>
        private int _id;
        private int _connectRetryNum;

        /// <summary>
        /// Either created by Connect or taken from the request's Connection; most completion and
        /// error paths close it only when the request has no Connection.
        /// </summary>
        private System.Net.Sockets.Socket _Socket;

        // Send Async
        private System.Net.Sockets.SocketAsyncEventArgs _SocketSendAsync;

        // Receive Async
        private System.Net.Sockets.SocketAsyncEventArgs _SocketReceiveAsync;
        /// <summary>
        /// Phase of reading one reply frame: None before a frame, ReceivingHeader while the 8-byte
        /// header is read, ReceivingMessage while the body of _msgRspSize bytes is read; each
        /// Receive call moves it one step.
        /// </summary>
        enum ReceiveState
        {
            None = 0,
            ReceivingHeader = 1,
            ReceivingMessage = 2
        };
        private ReceiveState _ReceiveState;

        /// <summary>
        /// _bytesReceived counts bytes of the current phase only and is reset by Receive;
        /// _ResponseBuffer is the array that phase reads into.
        /// </summary>
        private int _bytesReceived;
        private byte[] _ResponseBuffer;
        #endregion

        #region Request Fields
        /// <summary>
        /// Request object shared with the caller: state, messages, progress and downloaded data are
        /// written into it under a lock on it, and it is then passed to _callback.
        /// </summary>
        private FileTransferObject _transferRequestArgs;
        /// <summary>
        /// _cmdRequest is the text of a Cmd request; _callback receives request progress, while
        /// _connectCallback receives connection objects when Connect is used without a request.
        /// </summary>
        private string _cmdRequest;
        private OnCcsFtpUpdate _callback;
        private OnCcsFtpConnectUpdate _connectCallback;
        #endregion

        #region Constructor
        /// <summary>
        /// Both async argument objects share one Completed handler, which tells connect, send and
        /// receive completions apart by LastOperation; the send arguments are also used for
        /// connecting.
        /// </summary>
        public CcsFtpRequest(string uri)
        {
            _uri = uri;
            _type = TransferType.None;
            _id = 0;
            _connectRetryNum = 0;
            _msgRspSize = 0;
            _msgRspKey = string.Empty;
            _cmdRequest = string.Empty;

            _SocketSendAsync = new System.Net.Sockets.SocketAsyncEventArgs();
            _SocketSendAsync.Completed += new System.EventHandler<System.Net.Sockets.SocketAsyncEventArgs>(SocketTransferAsync_Completed);
            _SocketReceiveAsync = new System.Net.Sockets.SocketAsyncEventArgs();
            _SocketReceiveAsync.Completed += new System.EventHandler<System.Net.Sockets.SocketAsyncEventArgs>(SocketTransferAsync_Completed);
        }
        #endregion

        #region Request Handler
        /// <summary>
        /// Builds the whole upload as frames before sending any: Rst, Name with the UTF-8 file
        /// name, Size with the 4-byte file size, then Data frames of at most MaxBlockSize bytes.
        /// </summary>
        private void PutFile()
        {
            if (_transferRequestArgs == null)
                return;

            // May be not necessary to check file existence because ordinal file picker check it.
            if (_transferRequestArgs.FileData == null || string.IsNullOrEmpty(_transferRequestArgs.Filename) || _transferRequestArgs.FileSize <= 0)
            {
                // A null data array, empty file name or non-positive size fails the request before
                // anything is queued, and the caller hears of it through the callback with state
                // Error.
                lock (_transferRequestArgs)
                {
                    _transferRequestArgs.State = TransferState.Error;
                    _transferRequestArgs.TransferMessage = "Empty file name or data.";
                    if (_callback != null)
                        _callback(_id, _transferRequestArgs);
                }
                // A socket taken from the request's Connection is left open for its owner; only a
                // socket opened for this request is closed.
                if (_transferRequestArgs.Connection == null)
                    _Socket.Close();
                return;
            }

            // Clearing drops frames left over from an earlier request on this instance, so the
            // queue holds only this upload.
            _sendData.Clear();

            lock (_transferRequestArgs)
            {
                //Send file will allway to command :Rst+Data to reset file
                //Send file will allway from start point
                int buffSize = 0;
                KeyLengthValue kvData = new KeyLengthValue();
                kvData.Key = "Rst";
                kvData.Length = 0;
                kvData.Value = null;
                _sendData.Add(kvData);

                // A string is sent as its UTF-8 bytes, and its length is their count
                KeyLengthValue kvFile = new KeyLengthValue();
                kvFile.Key = "Name";
                kvFile.Value = System.Text.Encoding.UTF8.GetBytes(_transferRequestArgs.Filename);
                kvFile.Length = kvFile.Value.Length;
                _sendData.Add(kvFile);

                // buffSize tallies wire bytes, 8 header bytes plus the value for each frame except
                // Rst; a 5-byte name adds 13.
                buffSize += KeySize;
                buffSize += LengthSize;
                buffSize += kvFile.Length;

                // Size 4 =length size 
                KeyLengthValue kvSize = new KeyLengthValue();
                kvSize.Key = "Size";
                kvSize.Length = LengthSize;
                kvSize.Value = new byte[LengthSize];
                // Written big-endian, most significant byte first: 100000, which is 0x000186A0,
                // becomes 00 01 86 A0.
                kvSize.Value[0] = (byte)((_transferRequestArgs.FileSize & 0xFF000000) >> 24);
                kvSize.Value[1] = (byte)((_transferRequestArgs.FileSize & 0x00FF0000) >> 16);
                kvSize.Value[2] = (byte)((_transferRequestArgs.FileSize & 0x0000FF00) >> 8);
                kvSize.Value[3] = (byte)(_transferRequestArgs.FileSize & 0x000000FF);
                _sendData.Add(kvSize);

                buffSize += KeySize;
                buffSize += LengthSize;
                buffSize += LengthSize;

                // MaxBlockSize= length size
                int remainSize = _transferRequestArgs.FileSize;
                while (remainSize > 0)
                {
                    KeyLengthValue kv = new KeyLengthValue();
                    kv.Key = "Data";
                    int currSize = (remainSize < MaxBlockSize) ? remainSize : MaxBlockSize; // MaxBlockSize= length size
                    byte[] bytesData = new byte[currSize];
                    // The source offset is the number of bytes already queued: for 100000 bytes
                    // the first block copies 65536 bytes from 0, the second 34464 bytes from
                    // 65536.
                    Array.Copy(_transferRequestArgs.FileData, _transferRequestArgs.FileSize - remainSize, bytesData, 0, currSize);
                    kv.Length = currSize;
                    kv.Value = bytesData;
                    _sendData.Add(kv);

                    buffSize += KeySize;
                    buffSize += LengthSize;
                    buffSize += currSize;

                    remainSize -= currSize;
                }

                // Progress restarts at 0 and ProcessSend adds each frame's bytes as it completes;
                // TransferMessage carries the total as decimal text, e.g. 100041 for a 5-byte name
                // and 100000 bytes of data.
                _transferRequestArgs.State = TransferState.Starting;
                _transferRequestArgs.Progress = 0;
                _transferRequestArgs.TransferMessage = string.Format("{0}", buffSize);
                if (_callback != null)
                    _callback(_id, _transferRequestArgs);
            }

            // Only the head frame, Rst, goes out now; each later frame is sent when the previous
            // one is acknowledged.
            Send();
        }

        /// <summary>
        /// Queues Rst then FGet with the UTF-8 file name; the file's size and contents come back as
        /// Size and Data reply frames, which ReceiveComplete stores in the request.
        /// </summary>
        private void GetFile()
        {
            if (_transferRequestArgs == null)
                return;

            if (string.IsNullOrEmpty(_transferRequestArgs.Filename))
            {
                lock (_transferRequestArgs)
                {
                    _transferRequestArgs.State = TransferState.Error;
                    _transferRequestArgs.TransferMessage = "Empty file name.";
                    if (_callback != null)
                        _callback(_id, _transferRequestArgs);
                }
                if (_transferRequestArgs.Connection == null)
                    _Socket.Close();
                return;
            }

            _sendData.Clear();

            lock (_transferRequestArgs)
            {
                KeyLengthValue kvData = new KeyLengthValue();
                kvData.Key = "Rst";
                kvData.Length = 0;
                kvData.Value = null;
                _sendData.Add(kvData);

                KeyLengthValue kvFile = new KeyLengthValue();
                kvFile.Key = "FGet";
                kvFile.Value = System.Text.Encoding.UTF8.GetBytes(_transferRequestArgs.Filename);
                kvFile.Length = kvFile.Value.Length;
                _sendData.Add(kvFile);
            }

            Send();
        }

        /// <summary>
        /// Queues Rst then a Cmd frame carrying the command text as UTF-8; an empty command is
        /// reported as Error and nothing is sent.
        /// </summary>
        private void SendCmd()
        {
            if (_transferRequestArgs == null)
                return;

            if (string.IsNullOrEmpty(_cmdRequest))
            {
                lock (_transferRequestArgs)
                {
                    _transferRequestArgs.State = TransferState.Error;
                    _transferRequestArgs.TransferMessage = "No command sent";
                    if (_callback != null)
                        _callback(_id, _transferRequestArgs);
                }
                if (_transferRequestArgs.Connection == null)
                    _Socket.Close();
                return;
            }

            _sendData.Clear();

            lock (_transferRequestArgs)
            {
                KeyLengthValue kvData = new KeyLengthValue();
                kvData.Key = "Rst";
                kvData.Length = 0;
                kvData.Value = null;
                _sendData.Add(kvData);

                KeyLengthValue kvCmd = new KeyLengthValue();
                kvCmd.Key = "Cmd";
                kvCmd.Value = System.Text.Encoding.UTF8.GetBytes(_cmdRequest);
                kvCmd.Length = kvCmd.Value.Length;
                _sendData.Add(kvCmd);
            }

            Send();
        }

        /// <summary>
        /// Queues Rst then List with the path; each Dir or File reply before the closing Ack adds a
        /// RemoteItem to the request.
        /// </summary>
        private void ListCmd()
        {
            if (_transferRequestArgs == null)
                return;

            if (string.IsNullOrEmpty(_transferRequestArgs.Filename))
            {
                lock (_transferRequestArgs)
                {
                    _transferRequestArgs.State = TransferState.Error;
                    _transferRequestArgs.TransferMessage = "Empty file path.";
                    if (_callback != null)
                        _callback(_id, _transferRequestArgs);
                }
                _Socket.Close();
                return;
            }

            _sendData.Clear();

            lock (_transferRequestArgs)
            {
                KeyLengthValue kvData = new KeyLengthValue();
                kvData.Key = "Rst";
                kvData.Length = 0;
                kvData.Value = null;
                _sendData.Add(kvData);

                KeyLengthValue kvCmd = new KeyLengthValue();
                kvCmd.Key = "List";
                kvCmd.Value = System.Text.Encoding.UTF8.GetBytes(_transferRequestArgs.Filename);
                kvCmd.Length = kvCmd.Value.Length;
                _sendData.Add(kvCmd);
            }

            Send();
        }

        /// <summary>
        /// Same frame pair as ListCmd with the key Dele and the path as value.
        /// </summary>
        private void DeleteCmd()
        {
            if (_transferRequestArgs == null)
                return;

            if (string.IsNullOrEmpty(_transferRequestArgs.Filename))
            {
                lock (_transferRequestArgs)
                {
                    _transferRequestArgs.State = TransferState.Error;
                    _transferRequestArgs.TransferMessage = "Empty file path.";
                    if (_callback != null)
                        _callback(_id, _transferRequestArgs);
                }
                _Socket.Close();
                return;
            }

            _sendData.Clear();

            lock (_transferRequestArgs)
            {
                KeyLengthValue kvData = new KeyLengthValue();
                kvData.Key = "Rst";
                kvData.Length = 0;
                kvData.Value = null;
                _sendData.Add(kvData);

                KeyLengthValue kvCmd = new KeyLengthValue();
                kvCmd.Key = "Dele";
                kvCmd.Value = System.Text.Encoding.UTF8.GetBytes(_transferRequestArgs.Filename);
                kvCmd.Length = kvCmd.Value.Length;
                _sendData.Add(kvCmd);
            }

            Send();
        }

        /// <summary>
        /// Same frame pair as ListCmd with the key MDir and the path as value.
        /// </summary>
        private void MDirCmd()
        {
            if (_transferRequestArgs == null)
                return;

            if (string.IsNullOrEmpty(_transferRequestArgs.Filename))
            {
                lock (_transferRequestArgs)
                {
                    _transferRequestArgs.State = TransferState.Error;
                    _transferRequestArgs.TransferMessage = "Empty file path.";
                    if (_callback != null)
                        _callback(_id, _transferRequestArgs);
                }
                _Socket.Close();
                return;
            }

            _sendData.Clear();

            lock (_transferRequestArgs)
            {
                KeyLengthValue kvData = new KeyLengthValue();
                kvData.Key = "Rst";
                kvData.Length = 0;
                kvData.Value = null;
                _sendData.Add(kvData);

                KeyLengthValue kvCmd = new KeyLengthValue();
                kvCmd.Key = "MDir";
                kvCmd.Value = System.Text.Encoding.UTF8.GetBytes(_transferRequestArgs.Filename);
                kvCmd.Length = kvCmd.Value.Length;
                _sendData.Add(kvCmd);
            }

            Send();
        }

        /// <summary>
        /// Replaces whatever is queued with a lone Rst frame; when that Rst is acknowledged the
        /// queue is empty, so the Ack branch of ReceiveComplete ends the request through SendFailed
        /// with state Error.
        /// </summary>
        private void ResetTransferData()
        {
            _sendData.Clear();

            KeyLengthValue kvData = new KeyLengthValue();
            kvData.Key = "Rst";
            kvData.Length = 0;
            kvData.Value = null;
            _sendData.Add(kvData);

            Send();
        }
        #endregion

        #region Interface
        /// <summary>
        /// Creates its own request object; with a CommandObject the command goes out at once on
        /// that connection's socket and port is ignored, otherwise request is sent once a new
        /// connection to port completes.
        /// </summary>
        public void BeginCmd(int id, int port, string request, CommandObject command, OnCcsFtpUpdate callback)
        {
            _type = TransferType.Cmd;
            _id = id;
            _transferRequestArgs = new FileTransferObject();

            if (command != null)
            {
                _cmdRequest = command.Command;
                _transferRequestArgs.Connection = command.Connection;
                _Socket = command.Connection.Socket;
            }
            else
            {
                _port = port;
                _cmdRequest = request;
                _connectRetryNum = 0;
            }

            _callback = callback;

            if (_transferRequestArgs.Connection != null)
            {
                this.SendCmd();
            }
            else
            {
                // Connect returns null only when no server address was given, so the failure is
                // reported at once instead of waiting for a completion that will never come.
                if (this.Connect(_id, _port, null) == null)
                    ConnectFail();
            }
        }

        /// <summary>
        /// A null request returns without any callback; a request carrying a Connection reuses its
        /// socket and skips connecting.
        /// </summary>
        public void BeginGetFile(int id, int port, FileTransferObject request, OnCcsFtpUpdate callback)
        {
            _type = TransferType.Get;
            _id = id;
            _port = port;
            _transferRequestArgs = request;
            _callback = callback;
            _connectRetryNum = 0;

            if (_transferRequestArgs == null)
                return;

            if (_transferRequestArgs.Connection != null)
            {
                this._Socket = _transferRequestArgs.Connection.Socket;
                this.GetFile();
            }
            else
            {
                if (this.Connect(_id, _port, null) == null)
                    ConnectFail();
            }
        }

        public void BeginPutFile(int id, int port, FileTransferObject request, OnCcsFtpUpdate callback)
        {
            _type = TransferType.Put;
            _id = id;
            _port = port;
            _transferRequestArgs = request;
            _callback = callback;
            _connectRetryNum = 0; 

            if (_transferRequestArgs == null)
                return;

            if (_transferRequestArgs.Connection != null)
            {
                this._Socket = _transferRequestArgs.Connection.Socket;
                this.PutFile();
            }
            else
            {
                if (this.Connect(_id, _port, null) == null)
                    ConnectFail();
            }
        }

        /// <summary>
        /// List, make-directory and delete always open a new connection, even when the request
        /// carries a Connection.
        /// </summary>
        public void BeginList(int id, int port, FileTransferObject request, OnCcsFtpUpdate callback)
        {
            _type = TransferType.List;
            _id = id;
            _port = port;
            _transferRequestArgs = request;
            _callback = callback;
            _connectRetryNum = 0;

            if (_transferRequestArgs == null)
                return;

            if (this.Connect(_id, _port, null) == null)
                ConnectFail();
        }

        public void BeginMDir(int id, int port, FileTransferObject request, OnCcsFtpUpdate callback)
        {
            _type = TransferType.MDir;
            _id = id;
            _port = port;
            _transferRequestArgs = request;
            _callback = callback;
            _connectRetryNum = 0;

            if (_transferRequestArgs == null)
                return;

            if (this.Connect(_id, _port, null) == null)
                ConnectFail();
        }

        public void BeginDelete(int id, int port, FileTransferObject request, OnCcsFtpUpdate callback)
        {
            _type = TransferType.Delete;
            _id = id;
            _port = port;
            _transferRequestArgs = request;
            _callback = callback;
            _connectRetryNum = 0;

            if (_transferRequestArgs == null)
                return;

            if (this.Connect(_id, _port, null) == null)
                ConnectFail();
        }
        #endregion

        #region Background
        /// <summary>
        /// Moves each completion onto the application dispatcher so state changes and callbacks run
        /// there; Send and Receive route synchronous completions through here as well, so those are
        /// queued too rather than handled inline.
        /// </summary>
        private void SocketTransferAsync_Completed(object sender, System.Net.Sockets.SocketAsyncEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                switch(e.LastOperation)
                {
                    case System.Net.Sockets.SocketAsyncOperation.Connect:
                        ConnectCompleted(e);
                        break;

                    case SocketAsyncOperation.Send:
                        ProcessSend(e);
                        break;

                    case SocketAsyncOperation.Receive:
                        ProcessReceive(e);
                        break;
                }
            });
        }

        /// <summary>
        /// Also usable for a bare connection: with no request set, ConnectCompleted hands the
        /// socket to callback as a Completed ConnectionObject. An IPv6 literal gets an IPv6 socket;
        /// anything else, an IPv4 literal or a host name, is connected over IPv4 through a
        /// DnsEndPoint.
        /// </summary>
        public Socket Connect(int id, int port, OnCcsFtpConnectUpdate callback = null)
        {
            if (_uri == null || string.IsNullOrEmpty(_uri))
                return null;

            _id = id;
            _port = port;
            _connectCallback = callback;

            System.Net.IPAddress ip;
            if (System.Net.IPAddress.TryParse(_uri, out ip) && ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                _Socket = new System.Net.Sockets.Socket(AddressFamily.InterNetworkV6, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                System.Net.DnsEndPoint ipEnd = new System.Net.DnsEndPoint(_uri, port, System.Net.Sockets.AddressFamily.InterNetworkV6);
                _SocketSendAsync.RemoteEndPoint = ipEnd;
            }
            else
            {
                _Socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                System.Net.DnsEndPoint ipEnd = new System.Net.DnsEndPoint(_uri, port, System.Net.Sockets.AddressFamily.InterNetwork);
                _SocketSendAsync.RemoteEndPoint = ipEnd;
            }

            // ConnectAsync returns false when it finished synchronously and no Completed event
            // will fire, so the completion is handled here directly.
            if (!_Socket.ConnectAsync(_SocketSendAsync))
                ConnectCompleted(_SocketSendAsync);
            
            return _Socket;
        }

        /// <summary>
        /// The increment runs later on the dispatcher, after the calling ConnectCompleted has
        /// already compared the count; once the count has reached ConnectRetries the queued work
        /// does nothing.
        /// </summary>
        private void RetryConnect()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                if (_connectRetryNum < ConnectRetries)
                {
                    _connectRetryNum++;
                    if (_transferRequestArgs != null)
                    {
                        lock (_transferRequestArgs)
                        {
                            _transferRequestArgs.State = TransferState.Connecting;
                            _transferRequestArgs.TransferMessage = string.Format("Connecting to server (Retry {0}) ...", _connectRetryNum);
                            if (_callback != null)
                                _callback(_id, _transferRequestArgs);
                        }
                    }
                    // Waits off the dispatcher, so the application stays responsive meanwhile
                    System.Threading.Tasks.Task.Delay(ConnectRetryTime).ContinueWith(t => System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // The failed socket is closed before Connect replaces it with a fresh one.
                        if (_Socket != null)
                        {
                            _Socket.Close();
                            _Socket = null;
                        }

                        Connect(_id, _port, _connectCallback);
                    }));
                }
            });
        }

        private void ConnectCompleted(System.Net.Sockets.SocketAsyncEventArgs e)
        {
            if (e.SocketError != SocketError.Success)
            {
                RetryConnect();
                // With ConnectRetries 2: the first failure queues retry 1 and sees 0, the second
                // queues retry 2 and sees 1, the third sees 2 and calls ConnectFail while its
                // queued retry finds the limit reached.
                if (_connectRetryNum == ConnectRetries)
                {
                    ConnectFail();
                }
                return;
            }

            // With no request, Connect was called for a bare connection, and the socket is handed
            // to the caller instead of sending anything.
            if (_transferRequestArgs == null)
            {
                if (_connectCallback != null)
                {
                    ConnectionObject connection = new ConnectionObject();
                    connection.State = TransferState.Completed;
                    connection.Socket = _Socket;
                    _connectCallback(_id, connection);

                }
                return;
            }

            // Dispatches on the type stored by the Begin call to the builder that queues and sends
            // that request's frames.
            lock (_transferRequestArgs)
            {
                switch (_type)
                {
                    case TransferType.Put:
                        this.PutFile();
                        break;

                    case TransferType.Get:
                        this.GetFile();
                        break;

                    case TransferType.Cmd:
                        this.SendCmd();
                        break;

                    case TransferType.List:
                        this.ListCmd();
                        break;

                    case TransferType.Delete:
                        this.DeleteCmd();
                        break;

                    case TransferType.MDir:
                        this.MDirCmd();
                        break;
                }
            }
        }

        /// <summary>
        /// Closes the socket and reports Failed, either as a ConnectionObject for a bare connect or
        /// on the request, which is also logged with address and port.
        /// </summary>
        private void ConnectFail()
        {
            if (_Socket != null)
            {
                _Socket.Close();
                _Socket = null;
            }

            if (_transferRequestArgs == null)
            {
                if (_connectCallback != null)
                {
                    ConnectionObject connection = new ConnectionObject();
                    connection.State = TransferState.Failed;
                    connection.Socket = null;
                    _connectCallback(_id, connection);
                }
                return;
            }

            lock (_transferRequestArgs)
            {
                _transferRequestArgs.State = TransferState.Failed;
                _transferRequestArgs.TransferMessage = "Failed to connect to server.";

                // Send log to server 
                if (Log.CanWrite(LogDictionary.Category.CcsFtpAdapter))
                    Log.Write(LogDictionary.Category.CcsFtpAdapter, string.Format("Failed to connect to server: {0}:{1}", _uri, _port));

                if (_callback != null)
                    _callback(_id, _transferRequestArgs);
            }
        }

        /// <summary>
        /// Closes and clears the socket of the given connection without touching this instance's
        /// own socket; the callback receives a new ConnectionObject in state Disconnected, not co.
        /// </summary>
        public void Disconnect(int id, ConnectionObject co, OnCcsFtpConnectUpdate callback)
        {
            _id = id;

            if (co != null && co.Socket != null)
            {
                co.Socket.Close();
                co.Socket = null;
            }

            if (callback != null)
            {
                ConnectionObject connection = new ConnectionObject();
                connection.State =TransferState.Disconnected;
                connection.Socket = null;
                callback(_id, connection);
            }
        }

        /// <summary>
        /// Serialises the head frame: key bytes up to KeySize with unused bytes left zero, then the
        /// length big-endian, then Length bytes of Value; the Rst frame is 52 73 74 00 followed by
        /// four zero length bytes.
        /// </summary>
        private void Send()
        {
            if (_sendData == null || _sendData.Count <= 0)
                return;

            KeyLengthValue pkv = _sendData[0];
            int size = KeySize + LengthSize + pkv.Length;
            byte[] bytes = new byte[size];

            // Key
            byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(pkv.Key);
            int bytesIndex = 0;
            for (; bytesIndex < keyBytes.Length; bytesIndex++)
            {
                if (bytesIndex == KeySize)
                    break;
                bytes[bytesIndex] = keyBytes[bytesIndex];
            }

            // Length
            bytesIndex = KeySize;
            bytes[bytesIndex++] = (byte)((pkv.Length & 0xFF000000) >> 24);
            bytes[bytesIndex++] = (byte)((pkv.Length & 0x00FF0000) >> 16);
            bytes[bytesIndex++] = (byte)((pkv.Length & 0x0000FF00) >> 8);
            bytes[bytesIndex++] = (byte)(pkv.Length & 0x000000FF);

            // Value
            for (int i = 0; i < pkv.Length; i++)
            {
                bytes[bytesIndex] = pkv.Value[i];
                bytesIndex++;
            }

            _SocketSendAsync.SetBuffer(bytes, 0, size);
            // The key travels in UserToken so ProcessSend can pass it to Receive and the failure
            // handlers can tell whether the Rst frame was the one in flight.
            _SocketSendAsync.UserToken = pkv.Key;

            // A false return means the send finished synchronously; the handler is called by hand
            // so the result is still processed on the dispatcher.
            if (!_Socket.SendAsync(_SocketSendAsync))
                SocketTransferAsync_Completed(null, _SocketSendAsync);
        }

        /// <summary>
        /// Cancellation is polled without blocking and only for uploads; a set event stops the
        /// upload after the current frame instead of queueing the next.
        /// </summary>
        private void ProcessSend(System.Net.Sockets.SocketAsyncEventArgs e)
        {
            if (e.SocketError != System.Net.Sockets.SocketError.Success)
            {
                SendFailed(e);
                return;
            }

            if (_type == TransferType.Put && _transferRequestArgs.CancelManualEvent != null && _transferRequestArgs.CancelManualEvent.WaitOne(0))
            {
                SendCancelled(e);
                return;
            }

            // finish to send
            if (e.BytesTransferred < e.Count)
            {
                // A partial write sends the rest from the same array: after 3000 of 65544 bytes,
                // the next send starts at offset 3000 for 62544 bytes.
                int offset = e.Offset;
                e.SetBuffer(offset + e.BytesTransferred, e.Count - e.BytesTransferred);
                if (!_Socket.SendAsync(e))
                    ProcessSend(e);
                return;
            }

            lock (_transferRequestArgs)
            {
                _transferRequestArgs.State = TransferState.Sent;
                // The block was set from offset 0, so a block sent in pieces counts them all
                _transferRequestArgs.Progress += e.Offset + e.BytesTransferred;
                if (_callback != null)
                    _callback(_id, _transferRequestArgs);
            }

            // Removed only after the whole frame is on the wire, so the next Ack releases the
            // following frame.
            _sendData.RemoveAt(0);

            //Next step here. Sended data to Led. Expect to getting output
            Receive((string)e.UserToken);

            // Receive has already taken the key from UserToken, so buffer and token can be cleared
            // now.
            e.SetBuffer(null, 0, 0);
            e.UserToken = null;
        }

        /// <summary>
        /// Failed marks a Rst frame that fails while other frames are still queued; any other
        /// failure, including the Ack path in ReceiveComplete when nothing is queued, is reported
        /// as Error.
        /// </summary>
        private void SendFailed(System.Net.Sockets.SocketAsyncEventArgs e)
        {
            lock (_transferRequestArgs)
            {
                if ((string)e.UserToken == "Rst" && _sendData.Count > 0)
                    _transferRequestArgs.State = TransferState.Failed;
                else
                    _transferRequestArgs.State = TransferState.Error;

                _transferRequestArgs.TransferMessage = "Failed to send request.";
                // Send log to server 
                if (Log.CanWrite(LogDictionary.Category.CcsFtpAdapter))
                    Log.Write(LogDictionary.Category.CcsFtpAdapter, string.Format("Failed to send request to server: {0}:{1}", _uri, _port));

                if (_callback != null)
                    _callback(_id, _transferRequestArgs);
            }

            if (_transferRequestArgs.Connection == null)
                _Socket.Close();

            e.SetBuffer(null, 0, 0);
            e.UserToken = null;
        }

        private void SendCancelled(System.Net.Sockets.SocketAsyncEventArgs e)
        {
            lock (_transferRequestArgs)
            {
                _transferRequestArgs.State = TransferState.Cancelled;
                _transferRequestArgs.TransferMessage = "Send request cancelled";
                if (Log.CanWrite(LogDictionary.Category.CcsFtpAdapter))
                    Log.Write(LogDictionary.Category.CcsFtpAdapter, string.Format("send request to server: {0}:{1} cancelled", _uri, _port));

                if (_callback != null)
                    _callback(_id, _transferRequestArgs);
            }

            _Socket.Close();

            e.SetBuffer(null, 0, 0);
            e.UserToken = null;
        }

        /// <summary>
        /// Each call advances one phase: from None it asks for the 8-byte header, from
        /// ReceivingHeader for a body of _msgRspSize bytes.
        /// </summary>
        private void Receive(string key)
        {
            _bytesReceived = 0;                     // reset
            _SocketReceiveAsync.UserToken = key;    // add key to distinguish reply response, and will receive more response

            if (_ReceiveState == ReceiveState.None)
            {
                _ReceiveState = ReceiveState.ReceivingHeader;
                _ResponseBuffer = new byte[KeySize + LengthSize];
                _SocketReceiveAsync.SetBuffer(_ResponseBuffer, 0, KeySize + LengthSize);
            }
            else if (_ReceiveState == ReceiveState.ReceivingHeader)
            {
                _ReceiveState = ReceiveState.ReceivingMessage;
                _ResponseBuffer = new byte[_msgRspSize];
                _SocketReceiveAsync.SetBuffer(_ResponseBuffer, 0, _msgRspSize);
            }

            // As with sends, a synchronous finish is routed through the handler so it is handled
            // on the dispatcher.
            if (!_Socket.ReceiveAsync(_SocketReceiveAsync))
                SocketTransferAsync_Completed(null, _SocketReceiveAsync);
        }

        /// <summary>
        /// Downloads poll the cancel event the same non-blocking way uploads do; other request
        /// types are not checked here.
        /// </summary>
        private void ProcessReceive(System.Net.Sockets.SocketAsyncEventArgs e)
        {
            if (e.SocketError != System.Net.Sockets.SocketError.Success)
            {
                ReceiveFailed(e);
                return;
            }

            if (_type == TransferType.Get && _transferRequestArgs.CancelManualEvent != null && _transferRequestArgs.CancelManualEvent.WaitOne(0))
            {
                ReceivedCancelled(e);
                return;
            }
            
            // segment receiving
            // 1st) response state
            // 2nd) receive the response
            _bytesReceived += e.BytesTransferred;
            if (_ReceiveState == ReceiveState.ReceivingHeader)
            {
                if (_bytesReceived == KeySize + LengthSize)
                {
                    // The key keeps all four decoded characters, so three-letter keys are compared
                    // with their trailing zero, as in "Ack\0" and "Dir\0".
                    _msgRspKey = System.Text.Encoding.UTF8.GetString(e.Buffer, 0, KeySize);
                    _msgRspKey.Trim('\0');

                    byte[] buff = new byte[LengthSize];
                    Array.Copy(e.Buffer, KeySize, buff, 0, LengthSize);

                    // Reads the four length bytes as big-endian, matching Send: bytes 00 00 01 00
                    // give 256.
                    _msgRspSize= System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buff, 0));
                    // An empty key, a zero length or a length IsResponseSizeValid rejects ends the
                    // request before any body is read, so every accepted reply frame carries at
                    // least one value byte.
                    if (string.IsNullOrEmpty(_msgRspKey) || _msgRspSize == 0 || !IsResponseSizeValid())
                    {
                        ReceiveFailed(e);
                        return;
                    }

                    // go to recive the rest of message
                    Receive((string)e.UserToken);
                }
                else
                {
                    // Reads the rest of the header into the same array: after 3 bytes arrive, the
                    // next read targets offset 3 for 5 bytes.
                    e.SetBuffer(_bytesReceived, KeySize + LengthSize - _bytesReceived);
                    if (!_Socket.ReceiveAsync(e))
                        ProcessReceive(e);
                }
            }
            else if (_ReceiveState == ReceiveState.ReceivingMessage)
            {
                if (_bytesReceived == _msgRspSize)
                {    
                    // For a file Size reply, a negative size is rejected before ReceiveComplete
                    // would allocate a buffer of that size.
                    if (_msgRspKey == "Size" && _type != TransferType.List &&
                        System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt32(e.Buffer, 0)) < 0)
                    {
                        ReceiveFailed(e);
                        return;
                    }

                    // get transfer message
                    ReceiveComplete(e);

                    // Reset before the next Receive so it starts with a header; a send started by
                    // an Ack in ReceiveComplete completes later on the dispatcher, when the state
                    // is already None.
                    _ReceiveState = ReceiveState.None;
                    // Nack and Ack end the current exchange; any other key, such as Size, Data,
                    // Opts, Dir or File, is followed by another frame.
                    if (_msgRspKey != "Nack" && _msgRspKey != "Ack\0")
                        Receive((string)e.UserToken);
                    else
                    {
                        _msgRspKey = "";
                        _msgRspSize = 0;
                        e.SetBuffer(null, 0, 0);
                        e.UserToken = null;
                    }
                }
                else
                {
                    e.SetBuffer(_bytesReceived, _msgRspSize - _bytesReceived);
                    if (!_Socket.ReceiveAsync(e))
                        ProcessReceive(e);
                }
            }
        }

        /// <summary>
        /// Checks the announced body length against its key: Size needs at least LengthSize bytes
        /// unless listing, Opts needs at least LengthSize, and Data must fit the space left in
        /// FileData, so a 1000-byte buffer with Progress 900 accepts at most 100. Other keys pass.
        /// </summary>
        private bool IsResponseSizeValid()
        {
            if (_msgRspSize <= 0)
                return false;

            switch (_msgRspKey)
            {
                case "Size":
                    return _type == TransferType.List || _msgRspSize >= LengthSize;
                case "Opts":
                    return _msgRspSize >= LengthSize;
                case "Data":
                    return _transferRequestArgs.FileData == null ||
                        _msgRspSize <= _transferRequestArgs.FileData.Length - _transferRequestArgs.Progress;
            }
            return true;
        }

        /// <summary>
        /// Shuts down, closes and disposes the socket even when it came from the request's
        /// Connection, then clears the receive state.
        /// </summary>
        private void ReceivedCancelled(System.Net.Sockets.SocketAsyncEventArgs e)
        {
            lock (_transferRequestArgs)
            {
                _transferRequestArgs.State = TransferState.Cancelled;
                _transferRequestArgs.TransferMessage = "Data transfer cancelled";
                if (Log.CanWrite(LogDictionary.Category.CcsFtpAdapter))
                    Log.Write(LogDictionary.Category.CcsFtpAdapter, string.Format("Data transfer from server: {0}:{1} cancelled", _uri, _port));

                if (_callback != null)
                    _callback(_id, _transferRequestArgs);
            }

            _Socket.Shutdown(System.Net.Sockets.SocketShutdown.Both);
            _Socket.Close();
            _Socket.Dispose();

            _ReceiveState = ReceiveState.None;
            _msgRspKey = "";
            _msgRspSize = 0;
            e.SetBuffer(null, 0, 0);
            e.UserToken = null;
        }

        /// <summary>
        /// Uses the same Failed or Error rule as SendFailed and resets the receive state so a later
        /// Receive starts with a header.
        /// </summary>
        private void ReceiveFailed(System.Net.Sockets.SocketAsyncEventArgs e)
        {
            lock (_transferRequestArgs)
            {
                if ((string)e.UserToken == "Rst" && _sendData.Count > 0)
                    _transferRequestArgs.State = TransferState.Failed;
                else
                    _transferRequestArgs.State = TransferState.Error;

                _transferRequestArgs.TransferMessage = "Failed to receive response.";

                // Send log to server 
                if (Log.CanWrite(LogDictionary.Category.CcsFtpAdapter))
                    Log.Write(LogDictionary.Category.CcsFtpAdapter, string.Format("Failed to receive response from server: {0}:{1}", _uri, _port));

                if (_callback != null)
                    _callback(_id, _transferRequestArgs);
            }

            if (_transferRequestArgs.Connection == null)
                _Socket.Close();

            _ReceiveState = ReceiveState.None;
            _msgRspKey = "";
            _msgRspSize = 0;
            e.SetBuffer(null, 0, 0);
            e.UserToken = null;
        }

        /// <summary>
        /// Acts on a fully read frame according to its key; a null UserToken means the exchange has
        /// already been wound down, so nothing is done.
        /// </summary>
        private void ReceiveComplete(System.Net.Sockets.SocketAsyncEventArgs e)
        {
            if (e.UserToken == null)
                return;

            switch (_msgRspKey)
            {
                case "Nack":
                    {
                        // A Nack restarts with a lone Rst frame; ResetTransferData shows how that
                        // exchange ends.
                        this.ResetTransferData();
                        break;
                    }
                case "Size":
                    {
                        // During a list a Size frame is read in full but its value is ignored.
                        if (_type == TransferType.List)
                        {
                            break;
                        }
                        lock (_transferRequestArgs)
                        {
                            byte[] buff = new byte[_msgRspSize];
                            Array.Copy(e.Buffer, 0, buff, 0, _msgRspSize);
                            // Allocates the download buffer from the announced size and resets
                            // Progress so Data frames fill it from the start.
                            _transferRequestArgs.FileSize = System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buff, 0));
                            _transferRequestArgs.FileData = new byte[_transferRequestArgs.FileSize];

                            _transferRequestArgs.State = TransferState.Starting;
                            _transferRequestArgs.Progress = 0;
                            _transferRequestArgs.TransferMessage = string.Format("{0}", _transferRequestArgs.FileSize);
                            if (_callback != null)
                                _callback(_id, _transferRequestArgs);
                        }
                        break;
                    }
                case "Data":
                    {
                        lock (_transferRequestArgs)
                        {
                            // The callback runs before the copy, so listeners still see Progress
                            // without this frame's bytes.
                            _transferRequestArgs.State = TransferState.Received;
                            _transferRequestArgs.TransferMessage = string.Format("{0}", e.BytesTransferred);
                            if (_callback != null)
                                _callback(_id, _transferRequestArgs);

                            if (_transferRequestArgs.FileData != null)
                            {
                                // Each Data body is appended at Progress; IsResponseSizeValid has
                                // already checked that it fits.
                                Array.Copy(e.Buffer, 0, _transferRequestArgs.FileData, _transferRequestArgs.Progress, _msgRspSize);
                                _transferRequestArgs.Progress += _msgRspSize;
                            }
                        }
                        break;
                    }
                case "Opts": // Get option
                    {
                        lock (_transferRequestArgs)
                        {
                            byte[] buff =  new byte[_msgRspSize];
                            Array.Copy(e.Buffer, 0, buff, 0, _msgRspSize);
                            // -- access right
                            int val = System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt32(buff, 0));
                            // Values above 7 mark the file read-only; lower values leave
                            // AccessRight as it was.
                            if (val > 7)
                                _transferRequestArgs.AccessRight = FileAccessRight.ReadOnly;
                        }
                        break;
                    }
                case "Dir\0": // List file in directory
                    {
                        lock (_transferRequestArgs)
                        {
                            RemoteItem item = new RemoteItem();
                            item.RemoteFileName = System.Text.Encoding.UTF8.GetString(e.Buffer, 0, _msgRspSize);
                            item.RemoteFileType = FileType.dir;
                            _transferRequestArgs.RemoteItems.Add(item);
                        }
                        break;
                    }
                case "File": // List File
                    {
                        lock (_transferRequestArgs)
                        {
                            RemoteItem item = new RemoteItem();
                            item.RemoteFileName = System.Text.Encoding.UTF8.GetString(e.Buffer, 0, _msgRspSize);
                            item.RemoteFileType = FileType.file;
                            _transferRequestArgs.RemoteItems.Add(item);
                        }
                        break;
                    }
                case "Ack\0":  // Ack to Reset data transfer
                    {
                        //if more data need send
                        if (_sendData.Count > 0)
                        {
                            // More frames queued means this Ack releases the next one; the
                            // exchange continues with its reply.
                            Send();
                            break;
                        }

                        // if Rst data was sent but user still go to next step, kill communication
                        if ((string)e.UserToken == "Rst")
                        {
                            // An Ack to a Rst frame with nothing queued after it, as after a Nack,
                            // ends the request through SendFailed with state Error.
                            SendFailed(e);
                            break;
                        }

                        lock (_transferRequestArgs)
                        {
                            // Ended is reported only when the last queued frame was acknowledged;
                            // a socket opened for this request is then closed.
                            _transferRequestArgs.State = TransferState.Ended;
                            _transferRequestArgs.TransferMessage = "Transfer completed.";

                            if (_callback != null)
                                _callback(_id, _transferRequestArgs);
                        }

                        if (_transferRequestArgs.Connection == null)
                            _Socket.Close();
                        break;
                    }
            }
        }
        #endregion
    }
}
