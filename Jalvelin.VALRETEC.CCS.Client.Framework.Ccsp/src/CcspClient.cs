/*
 * Keeps one TCP connection to a CCS-P host, turning each outgoing request into a sequence of
 * encoded packets and each parsed incoming frame into either a PropertyChanged notification or a
 * per-request callback. Connect starts an asynchronous connect, OnConnected starts the receive
 * loop and a keep-alive timer, and OnReceived feeds socket bytes to the parser, whose Update event
 * lands in OnUpdate. Send queues a TransactionData before writing its packets, and OnUpdate
 * dequeues these in FIFO order, so replies must come back in the order the requests were sent.
 * Every failure path ends in CloseAndNotify, which tears the connection down once and reports it,
 * while Terminate shuts down silently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.IO;
using System.Diagnostics;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
	/// <summary>
	/// Three locks guard separate state: lock(this) guards the connection fields, _sendLock keeps
	/// one request's packets contiguous on the wire, and _transactionLock guards the pending-reply
	/// queue.
	/// </summary>
	class CcspClient
	{
		public event OnConnectionStatusChanged ConnectionStatusChanged = null;
		public event OnPropertyChange PropertyChanged = null;
		
		#region Private class - TransactionData
		/// <summary>
		/// Remembers one outstanding request until its reply arrives. Id must equal the reply's
		/// transaction id, and a null OnComplete sends the reply to PropertyChanged instead.
		/// </summary>
		private class TransactionData
		{
			public int Id { get; set; }
			public string ObjectIdentifier { get; set; }
			public OnPropertyChange OnComplete { get; set; }
		}
		#endregion

		#region Variables

		/// <summary>
		/// The parser owns the 64 KiB receive buffer. Reset and Parse hand out the window that each
		/// ReceiveAsync fills.
		/// </summary>
		private CcspParser _parser = new CcspParser(1024 * 64);
		/// <summary>
		/// Reused for every receive on the current socket. Terminate swaps it for a fresh instance.
		/// </summary>
		private SocketAsyncEventArgs _receiveEventArgs = new SocketAsyncEventArgs();

		/// <summary>
		/// True from Connect until a failure or Terminate, so that a second Connect is ignored
		/// while a connection exists.
		/// </summary>
		private bool _initialized = false;
		private bool _canCloseAndNotify = true;
		private string _host;
		private int _port;
		private Socket _socket;

		private object _sendLock = new object();
		/// <summary>
		/// The identifier packet sets the object context on the stream, so Send skips it while
		/// consecutive requests target the same object. Connect resets this to null so the first
		/// request on a new socket always sends it.
		/// </summary>
		private string _lastSentObjIdentifier;

		/// <summary>
		/// Only used to enrich the exception messages that OnUpdate raises for unmatched replies.
		/// </summary>
		private string _lastProcessedObjIdentifier = string.Empty;
		private int _lastProcessedTxnId = 0;

		private object _txnIdLock = new object();
		private int _txnIdCounter = 0;

		private object _transactionLock = new object();
		/// <summary>
		/// Pending requests in send order. The head entry must match the next reply that has a
		/// nonzero transaction id.
		/// </summary>
		private Queue<TransactionData> _transactionQueue = new Queue<TransactionData>();

		private Timer _keepAliveTimer = null;

        #region Debug variables
        /// <summary>
        /// A shared running id orders entries across both debug queues, so Dump can interleave them
        /// in arrival order. Each queue keeps only the last 25 entries.
        /// </summary>
        private int _dbgCcspClientInternalQueueId = 0;
        private static int _dbgCcspClientQueueSize = 25;
        private Queue<Tuple<int /*QueueId*/, int /* TxnId */, string /* Uri */, PropertyDictionary>> _ccspNotificationQueue = new Queue<Tuple<int, int, string, PropertyDictionary>>(_dbgCcspClientQueueSize);
        private Queue<Tuple<int /*QueueId*/, int /* TxnId */, string /* Uri */, PropertyDictionary>> _ccspQueryResponseQueue = new Queue<Tuple<int, int, string, PropertyDictionary>>(_dbgCcspClientQueueSize);//DBG FIFO of responses received
        #endregion
        #endregion	/// Variables


        #region Constructor

        /// <summary>
        /// Only stores the port and wires the parser and receive handlers. _socket stays null until
        /// Connect, so Send must not be called before it.
        /// </summary>
        public CcspClient(int port)
		{
			_port = port;

			_parser.Update += OnUpdate;
			_receiveEventArgs.Completed += OnReceived;
		}
		#endregion


		#region PUBLIC Methods

		/// <summary>
		/// The host is fixed per connection, and Send rejects URIs whose first element differs from
		/// it.
		/// </summary>
		public void Connect(string uri)
		{
			bool fPending = true;
			SocketAsyncEventArgs socketEventArg = null;

			lock (this)
			{
				// Only one connect attempt is allowed at a time
				if (_initialized == true)
					return;

				_initialized = true;
				_host = uri;

				// A new connection starts afresh: the frame has no object context and no
				// transaction of the previous one, and a later loss is reported again.
				_canCloseAndNotify = true;
				_lastSentObjIdentifier = null;
				lock (_transactionLock)
					_transactionQueue.Clear();


				socketEventArg = new SocketAsyncEventArgs();
				socketEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnConnected);

				IPAddress ipAddress;
				// An IPv6 literal gets an IPv6 socket. Anything else, including host names, gets
				// an IPv4 socket, and the DnsEndPoint is restricted to IPv4.
				if (IPAddress.TryParse(_host, out ipAddress) && ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
				{
					_socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
					socketEventArg.RemoteEndPoint = new DnsEndPoint(_host, _port, AddressFamily.InterNetworkV6);
				}
				else
				{
					_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					socketEventArg.RemoteEndPoint = new DnsEndPoint(_host, _port, AddressFamily.InterNetwork);
				}

				// ConnectAsync returns false when it completed synchronously, and then Completed
				// is not raised. In that case OnConnected is called directly below, outside the
				// lock.
				fPending = _socket.ConnectAsync(socketEventArg);
			}

			if (fPending == false)
				OnConnected(null, socketEventArg);
		}

		/// <summary>
		/// Zero is skipped because OnUpdate treats transaction id 0 as an unsolicited notification.
		/// In the default unchecked context the counter wraps from int.MaxValue to int.MinValue, so
		/// ids can be negative; counting up from -1 then gives 1, not 0.
		/// </summary>
		public int NewTransactionId()
		{
			lock (_txnIdLock)
			{
				_txnIdCounter++;
				if (_txnIdCounter == 0)
					_txnIdCounter = 1;

				return _txnIdCounter;
			}
		}

		/// <summary>
		/// Returns false without queuing anything when the socket is not connected or the URI
		/// targets another host. uri[1] is a dotted number list, so "1.0.0" becomes {1, 0, 0}. A
		/// non-numeric part makes Int32.Parse throw to the caller, because this parsing happens
		/// before the try.
		/// </summary>
		public bool Send(int txnId, string[] uri, CmdType command, PropType property, object payload, OnPropertyChange callback)
		{
			if (_socket.Connected == false)
				return false;

			if (uri.Length < 2 || uri[0] != _host)
				return false;

			// Extract the CCS-P object identifier
			string[] parts = uri[1].Split('.');
			if (parts.Length == 0)
			{
				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
					Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspClient:Send()-> Invalide Uri = {0}", uri));

				return false;
			}

			int[] identifier = new int[parts.Length];
			for(int i = 0; i < identifier.Length; i++)
				identifier[i] = Int32.Parse(parts[i]);

			// Enqueuing before writing means a fast reply always finds its entry. Holding
			// _sendLock across both steps keeps queue order equal to wire order when several
			// threads send.
			lock (_sendLock)
			{
				// Queue a data-relevant state object that can be extracted upon response
				lock(_transactionLock)
				{
					TransactionData td = new TransactionData()
					{
						Id = txnId,
						ObjectIdentifier = uri[1],
						OnComplete = callback
					};

					_transactionQueue.Enqueue(td);
				}


				// Send the transaction id
				try
				{
					// The wire order per request is: transaction packet, identifier packet only if
					// the object changed, command packet, then payload packet.
					byte[] buffer = CcspEncoder.TransactionPacket(txnId);
					SocketAsyncEventArgs sendEventArgs = new SocketAsyncEventArgs();
					sendEventArgs.SetBuffer(buffer, 0, buffer.Length);
					_socket.SendAsync(sendEventArgs);

					// Send the object identifier, if needed
					if (_lastSentObjIdentifier != uri[1])
					{
						buffer = CcspEncoder.IdentifierPacket(identifier);
						sendEventArgs = new SocketAsyncEventArgs();
						sendEventArgs.SetBuffer(buffer, 0, buffer.Length);
						_socket.SendAsync(sendEventArgs);

						_lastSentObjIdentifier = uri[1];
					}

					// Send the command
					buffer = CcspEncoder.CommandPacket(command);
					sendEventArgs = new SocketAsyncEventArgs();
					sendEventArgs.SetBuffer(buffer, 0, buffer.Length);
					_socket.SendAsync(sendEventArgs);

					// Send the data payload
					buffer = CcspEncoder.PayloadPacket(property, payload);
					sendEventArgs = new SocketAsyncEventArgs();
					sendEventArgs.SetBuffer(buffer, 0, buffer.Length);
					_socket.SendAsync(sendEventArgs);
				}
				catch(Exception ex)
				{
					// A synchronous send failure tears the connection down and notifies listeners,
					// as a receive error does.
					CloseAndNotify(ex);
				}
			}

			return true;
		}

		/// <summary>
		/// Clearing _canCloseAndNotify first makes errors raised by closing this socket report
		/// nothing. Resetting _initialized allows a later Connect.
		/// </summary>
		public void Terminate()
		{
			lock (this)
			{
				_canCloseAndNotify = false;
				_initialized = false;

				// The pending receive of the socket closed here completes on its own event args,
				// which no longer reach OnReceived, so it cannot close the next connection.
				_receiveEventArgs.Completed -= OnReceived;
				_receiveEventArgs = new SocketAsyncEventArgs();
				_receiveEventArgs.Completed += OnReceived;

				try { _socket.Close(); }
				catch { }

				if(_keepAliveTimer != null)
				{
					_keepAliveTimer.Dispose();
					_keepAliveTimer = null;
				}
			}
		}
		#endregion	/// Methods


		#region PRIVATE Methods
		/// <summary>
		/// Runs for socket errors, parser errors and unmatched replies alike, from the receive
		/// path, the connect path or Send.
		/// </summary>
		private void CloseAndNotify(Exception ex)
		{
			lock (this)
			{
				// Already called
				if (_canCloseAndNotify == false)
					return;
				// Close and notify run at most once per connection. Terminate clears this flag
				// first, so a deliberate shutdown raises no status change. A later Connect may
				// open a new connection.
				_canCloseAndNotify = false;
				_initialized = false;

				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
				{
					// Quotes become single quotes and CRLF becomes a literal \n, so the whole
					// trace stays on one log line.
					string message = ex.Message + ex.StackTrace;
					message = message.Replace('"', '\'').Replace("\r\n", "\\n");
					Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspClient:CloseAndNotify()-> Error: {0}", message));
				}

				try { _socket.Close(); }
				catch { }

				if (_keepAliveTimer != null)
				{
					_keepAliveTimer.Dispose();
					_keepAliveTimer = null;
				}

                // LocalSocketException covers a socket error or a remote close seen in OnReceived.
                // It is rethrown on the UI dispatcher carrying only its message, and only when a
                // status listener is attached.
                if (ex is LocalSocketException && ConnectionStatusChanged != null)
                {
                    ConnectionStatusChanged(_host, false, ex.Message);

                    Application.Current.Dispatcher.BeginInvoke(() => { throw new LocalSocketException(ex.Message); });
                }
                else
                {
                    // Any other error (a parser error, a reply out of order) is reported and
                    // surfaces on the UI dispatcher too, with the trace, not on the socket thread.
                    if (ConnectionStatusChanged != null)
                        ConnectionStatusChanged(_host, false, ex.Message);
                    // The recent debug history from Dump becomes the message, and the original
                    // error is kept as the inner exception.
                    Exception error = new Exception(Dump(), ex);
                    Application.Current.Dispatcher.BeginInvoke(() => { throw error; });
                }
			}
		}


		/// <summary>
		/// Runs on a timer thread, first at once and then every 15 seconds, querying DEVSTATE of
		/// object 1.0.0 on the host the timer was started with. If Send declines, nothing is logged
		/// and the next tick simply tries again.
		/// </summary>
		private void OnKeepAliveTimerTick(object host)
		{
			string hostname = (string)host;
			if (hostname == null || string.IsNullOrEmpty(hostname))
				return;

			if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
				Log.Write(LogDictionary.Category.CcspAdapter, "Keep-alive check");

			string uri = hostname + ":1.0.0";
			int txnId = NewTransactionId();
			string[] uriArray = CcspUriParser.ToArray(uri);

			if (Send(txnId, uriArray, CmdType.Query, PropType.DEVSTATE, null, OnKeepAliveResponseCallback))
			{
				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
					Log.Write(LogDictionary.Category.CcspAdapter, string.Format("Keep-alive check sent. TxnId: {0}", txnId));
			}
		}
		/// <summary>
		/// Given as the callback so that keep-alive replies are consumed here and never raise
		/// PropertyChanged.
		/// </summary>
		private void OnKeepAliveResponseCallback(string uri, PropertyDictionary properties, int transactionId)
		{
			if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
				Log.Write(LogDictionary.Category.CcspAdapter, string.Format("Keep-alive reponse. TxnId: {0}", transactionId));
		}

		/// <summary>
		/// Also called directly by Connect when the connect completed synchronously, with a null
		/// sender.
		/// </summary>
		private void OnConnected(object sender, SocketAsyncEventArgs e)
		{
			try
			{
				bool fPending = true;

				lock (this)
				{
					// A failed connect reports false and clears _initialized so Connect can be
					// retried. The socket is left as it is, and no timer has been started yet.
					if (e.SocketError != SocketError.Success)
					{
						if (ConnectionStatusChanged != null)
							ConnectionStatusChanged(_host, false, e.SocketError.ToString());

						_initialized = false;
						return;
					}

					// Start receiving socket events
					int bufferOffset, bufferSize;
					byte[] buffer = _parser.Reset(out bufferOffset, out bufferSize);

					_receiveEventArgs.SetBuffer(buffer, bufferOffset, bufferSize);
					fPending = _socket.ReceiveAsync(_receiveEventArgs);

					TimerCallback timerDelegate = new TimerCallback(OnKeepAliveTimerTick);
					TimeSpan keepAliveCustomFreq = new TimeSpan(0, 0, 15);
					TimeSpan startDueTime = new TimeSpan(0);
					// A due time of zero sends the first keep-alive query right after connecting.
					_keepAliveTimer = new Timer(timerDelegate, _host, startDueTime, keepAliveCustomFreq);
				}

				// Raised outside the lock so that handlers can call back into this client without
				// blocking on it.
				if (ConnectionStatusChanged != null)
					ConnectionStatusChanged(_host, true, null);

				if (fPending == false)
					OnReceived(null, _receiveEventArgs);
			}
			catch (Exception ex)
			{
				CloseAndNotify(ex);
			}
		}

		/// <summary>
		/// Both the first receive and every later one end here, whether they complete
		/// asynchronously or are re-dispatched on the thread pool.
		/// </summary>
		void OnReceived(object sender, SocketAsyncEventArgs e)
		{
			try
			{
				if (e.SocketError != SocketError.Success)
					throw new LocalSocketException(e.SocketError.ToString());

				// Zero bytes normally means the peer closed the socket. The exception is a
				// deliberate zero-length read, which is marked through UserToken.
				if (e.BytesTransferred == 0 && e.UserToken == null)
					throw new LocalSocketException("CCS-P remote host has closed socket connection");

				int bufferStart = 0;
				int bufferEnd = e.BytesTransferred + e.Offset;
				// bufferEnd starts as the end of valid data in the buffer (offset plus bytes
				// read). A result of 0 is an error. A negative result asks for that many more
				// bytes after the current data: offset 0 with 100 bytes read and a result of -20
				// gives a next receive into 100..119. Otherwise the parser has rewritten both
				// values by reference as the next offset and count.
				int result = _parser.Parse(ref bufferStart, ref bufferEnd);

				if (result == 0)
					throw new Exception("CCSP parser error");
				else if (result < 0)
				{
					bufferStart = bufferEnd;
					bufferEnd = -result;
				}

				// When the parser asks for a count of 0, the token marks this read so that its
				// zero-length completion is not taken as a remote close.
				_receiveEventArgs.UserToken = bufferEnd == 0 ? "ReadZeroByte" : null;
				_receiveEventArgs.SetBuffer(bufferStart, bufferEnd);

				// The same rule applies here: a synchronous completion does not raise Completed. It
				// is handled on the thread pool, so a run of them does not deepen the stack, unless
				// a Terminate has replaced the event args meanwhile.
				if (_socket.ReceiveAsync(_receiveEventArgs) == false)
					ThreadPool.QueueUserWorkItem(args => { if (args == _receiveEventArgs) OnReceived(null, (SocketAsyncEventArgs)args); }, _receiveEventArgs);
			}
			catch (Exception ex)
			{
				CloseAndNotify(ex);
			}
		}

		/// <summary>
		/// Receives each decoded frame from the parser. Identifier {1, 0, 0} on host "h" gives the
		/// uri "h:1.0.0".
		/// </summary>
		private void OnUpdate(int transactionId, int[] identifier, Dictionary<PropType, object> properties)
		{
			if (identifier.Length == 0)
				return;

			// Get the object identifier
			string objId = identifier[0].ToString();
			for (int i = 1; i < identifier.Length; i++)
				objId = objId + "." + identifier[i].ToString();

			// Get the object uri
			string uri = _host + ":" + objId;

			// Get the first queued task if response
			TransactionData td = null;

			int error;

			// If transactionId is > 0 then it is a response
			if (transactionId != 0)
			{
                lock (_transactionLock)
                {
                    
                    if (_transactionQueue.Count > 0)
						td = _transactionQueue.Dequeue();

					if (td == null)
						throw new Exception(string.Format("Unhandled CCSP transaction. Received TxnId({0})-ObjectId({1}). Last processed: TxnId({2})-ObjectId({3}).", transactionId, objId, _lastProcessedTxnId, _lastProcessedObjIdentifier));

					if (td.Id != transactionId)
						throw new Exception(string.Format("CCSP transaction out of order. Expected: TxnId({0})-ObjectId({1}). Received: TxnId({2})-ObjectId({3}). Last processed: TxnId({4})-ObjectId({5}).", td.Id, td.ObjectIdentifier, transactionId, objId, _lastProcessedTxnId, _lastProcessedObjIdentifier));

					_lastProcessedTxnId = transactionId;
					_lastProcessedObjIdentifier = objId;

					// A reply without a callback goes on as a notification: it raises
					// PropertyChanged.
					if(td.OnComplete == null)
						td = null;
				}
			}

			Dictionary<string, object> dynamicProperties = new Dictionary<string, object>(properties.Count);

			// Handle UIM (convert bitmap to flags)
			object uimoutput;
			// Flag bits are turned into binding booleans. HIDDEN clear means visible, ENABLE set
			// means enabled, WACCESS clear means read-only, and bit 0x10 maps to RequiresSyncSet.
			// Only one of PARAMFLAGS or DEVSTATE is converted per frame; when both are present,
			// DEVSTATE passes through under its plain name.
			if (properties.TryGetValue(PropType.PARAMFLAGS, out uimoutput) && uimoutput is int)
			{
				int uim = (int)uimoutput;
				dynamicProperties.Add(BindingDictionary.Parameter.IsVisible, (uim & (int)ParamMask.HIDDEN) == 0);
				dynamicProperties.Add(BindingDictionary.Parameter.IsEnabled, (uim & (int)ParamMask.ENABLE) != 0);
				dynamicProperties.Add(BindingDictionary.Parameter.IsReadOnly, (uim & (int)ParamMask.WACCESS) == 0);
				dynamicProperties.Add(BindingDictionary.Parameter.RequiresSyncSet, (uim & 0x10) != 0);
				dynamicProperties.Add(BindingDictionary.Parameter.IsNoisy, (uim & (int)ParamMask.ISNOISY) != 0);

				properties.Remove(PropType.PARAMFLAGS);
			}

			// Handle device state (convert state values to device states)
			else if (properties.TryGetValue(PropType.DEVSTATE, out uimoutput) && uimoutput is int)
			{
				// States 2 to 6 all collapse to Active. Values not listed, such as 8, add no State
				// entry, but the raw DEVSTATE is still removed.
				int state = (int)uimoutput;
				if (state == 0)
					dynamicProperties.Add(BindingDictionary.Device.State, DeviceState.InActive);
				else if (state == 9)
					dynamicProperties.Add(BindingDictionary.Device.State, DeviceState.LoadingPreset);
				else if (state == 11)
					dynamicProperties.Add(BindingDictionary.Device.State, DeviceState.FailoverRequired);
				else if (state == 10)
					dynamicProperties.Add(BindingDictionary.Device.State, DeviceState.Activating);
				else if (state == 1)
					dynamicProperties.Add(BindingDictionary.Device.State, DeviceState.LocalActive);
				else if(state == 2 || state == 3 || state == 4 ||
						state == 5 || state == 6)
					dynamicProperties.Add(BindingDictionary.Device.State, DeviceState.Active);
				else if(state == 7)
					dynamicProperties.Add(BindingDictionary.Device.State, DeviceState.FailSafe);

				properties.Remove(PropType.DEVSTATE);
			}

            // Handle device state incase of CCSP state == 0
            else if (properties.TryGetValue(PropType.DEVSTATE, out uimoutput) && uimoutput is int && ((int?)uimoutput).GetValueOrDefault() == 0)
            {
                dynamicProperties.Add(BindingDictionary.Device.State, DeviceState.Active);
            }

			// Any properties not converted above pass through under their string names, and the
			// raw identifier array is always added too.
			foreach(var dictProps in properties)
				dynamicProperties.Add(CcspDictionary.PropToStr(dictProps.Key), dictProps.Value);

			dynamicProperties.Add(BindingDictionary.General.AbsoluteObjectId, identifier);

			PropertyDictionary responseProperties = new PropertyDictionary(dynamicProperties);


            #region DBG_EMBED_TRACE_ROUTE_QUEUES
            _dbgCcspClientInternalQueueId++;

            if (td == null)
            {
                lock (_ccspNotificationQueue)
                {
                    if (_ccspNotificationQueue.Count == _dbgCcspClientQueueSize)
                        _ccspNotificationQueue.Dequeue();

                    _ccspNotificationQueue.Enqueue(new Tuple<int, int, string, PropertyDictionary>(_dbgCcspClientInternalQueueId, -1 /* Txn-Id */, uri, responseProperties));
                }
            }
            else
            {
                // An error code in a reply is logged, but the reply is still delivered to its
                // callback.
                if ((error = Utility.CheckForError(responseProperties)) != 0)
                {
                    string temp = string.Format("TxnId({0}), Uri({1}), Received error({2})", td.Id, uri, error);
                    Log.Write(LogDictionary.Category.CcspAdapter, temp);
                }

                lock (_ccspQueryResponseQueue)
                {
                    if (_ccspQueryResponseQueue.Count == _dbgCcspClientQueueSize)
                        _ccspQueryResponseQueue.Dequeue();

                    _ccspQueryResponseQueue.Enqueue(new Tuple<int, int, string, PropertyDictionary>(_dbgCcspClientInternalQueueId, transactionId, uri, responseProperties));
                }
            }
            #endregion


            // Notifications and replies without a callback both raise PropertyChanged; the
            // transaction id is 0 for a notification. Handlers and callbacks run on the receiving
            // thread with no lock held.
            if (td == null)
			{
				if (PropertyChanged != null)
					PropertyChanged(uri, responseProperties, transactionId);
			}
			else
			{
                td.OnComplete(uri, responseProperties, transactionId);
			}

		}

        #region DEBUGGING
        /// <summary>
        /// Merges both debug queues by running id, which gives roughly the arrival order of the
        /// last frames. Notifications appear with a Txn-Id of -1. The response queue is always
        /// locked before the notification queue.
        /// </summary>
        public string Dump()
		{
			StringBuilder finalReport = new StringBuilder(1024 * 10);
			
			lock (_ccspQueryResponseQueue)
			{
				lock (_ccspNotificationQueue)
				{
					var allResponseQueue = _ccspQueryResponseQueue.Concat(_ccspNotificationQueue);

                    foreach (var kvData in allResponseQueue.OrderBy(p => p.Item1))
					{
						if (kvData.Item2 == -1)//No Txn-Id
							finalReport.AppendFormat("\n\nCCSP notifications: Queue-Id ({0}):", kvData.Item1);
						else 
							finalReport.AppendFormat("\n\nCCSP transactions: Queue-Id ({0}) Txn-Id ({1}):", kvData.Item1, kvData.Item2);

						finalReport.AppendFormat("\n\t\t\tUri:\t{0}", kvData.Item3);
						finalReport.AppendFormat("\n\t\t{0}", kvData.Item4.ToString());
					}
				}
			}

			return finalReport.ToString();
		}
		#endregion
		#endregion	/// Methods
	}
}
