/*
 * Discovers a device's properties over CCSP for a uri and stores them as a Device in the data
 * model. Execute starts at most one query per uri and sends a Query command. ResponseHandler runs
 * for each reply: it checks that the object is an active device, then sends a DEVICE_INFO invoke
 * and, when features are advertised, a DEVFEATURE_INFO invoke, merging their results into the
 * query's property set. When no transaction is left pending, the device is stored and the
 * completion callback fires. A reply showing no object type, a non-device or an inactive device
 * drops the query and reports through the error callback.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.AppModel;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
	/// <summary>
	/// Helper class that queries a device its property information
	/// </summary>
	internal class CcspDeviceDiscoveryHelper
	{
		/// <summary>
		/// Binds one sent transaction id to its query and to the command/property pair that
		/// ResponseHandler uses to pick how to read the reply.
		/// </summary>
		private class TransactionContext
		{
			public QueryContext QueryCtx { get; private set; }
			public int TransactionId { get; private set; }
			public CmdType Command { get; private set; }
			public PropType Property { get; private set; }
			
			public TransactionContext(QueryContext qc, int txnId, CmdType cmd, PropType prop)
			{
				QueryCtx = qc;
				TransactionId = txnId;
				Command = cmd;
				Property = prop;
			}
		}
		/// <summary>
		/// State of one in-flight query for a uri; it lives in _deviceUriToQueryContextMap until
		/// the query completes or is dropped.
		/// </summary>
		private class QueryContext
		{
			public string Uri { get; private set; }
			public List<int> PendingTransactionsIds { get; private set; }
			/// <summary>
			/// Stays null until the first reply shows an active device; the follow-up replies then
			/// add their entries to this same dictionary.
			/// </summary>
			public PropertyDictionary DeviceProperties { get; set; }
			
			public QueryContext(string uri)
			{
				this.Uri = uri;
				this.PendingTransactionsIds = new List<int>(2);
			}
			/// <summary>
			/// True while the pending id list is non-empty, meaning some reply for this query has
			/// not yet been handled.
			/// </summary>
			public bool IsTransactionsPending()
			{
				lock (PendingTransactionsIds)
					return PendingTransactionsIds.Count() == 0 ? false : true;
			}
			
		}
		private Model _dataModel;
		private CcspClient _ccspClient;
		private OnDeviceQueryComplete OnDeviceQueryCompleted;
		private OnError OnDeviceQueryError;
		/// <summary>
		/// Holds at most one query per uri. It rejects duplicate Execute calls, and a reply whose
		/// query is no longer the one stored here is ignored.
		/// </summary>
		private Dictionary<string, QueryContext> _deviceUriToQueryContextMap = new Dictionary<string, QueryContext>();
		private Dictionary<int, QueryContext> _txnIdToQueryContextMap = new Dictionary<int, QueryContext>();
		/// <summary>
		/// Entries are added before their request is sent so that ResponseHandler can find them
		/// however soon it is called.
		/// </summary>
		private Dictionary<int, TransactionContext> _txnContextMap = new Dictionary<int, TransactionContext>();
		
		public CcspDeviceDiscoveryHelper(Model dataModel,CcspClient ccspClient, OnDeviceQueryComplete callback, OnError error)
		{
			_ccspClient = ccspClient;
			OnDeviceQueryCompleted = callback;
			OnDeviceQueryError = error;
			_dataModel = dataModel;
		}
		/// <summary>
		/// Drops the uri's query without touching its transactions, so replies still in flight fail
		/// the current-query check and are ignored. The error is reported even when no query
		/// existed.
		/// </summary>
		public void HandleDeviceInactive(string deviceUri)
		{
			lock (_deviceUriToQueryContextMap)
				_deviceUriToQueryContextMap.Remove(deviceUri);
			NotifyError(deviceUri, new CcspError(ErrorMessage.DeviceInactive));
		}
		/// <summary>
		/// Logs the uri of each query still in flight.
		/// </summary>
		public void Dump()
		{
			var str = new StringBuilder(1024);
			str.Append("Dumping CcspDeviceDiscoveryHelper");
			lock (_deviceUriToQueryContextMap)
			{
				foreach (var item in _deviceUriToQueryContextMap)
				{
					str.AppendFormat("\n\tDevice-Uri: {0}", item.Key);
				}
			}
			Log.Write(LogDictionary.Category.CcspAdapter, str.ToString());
		}
		/// <summary>
		/// Removing the entry from the uri map is what makes later replies for this query be
		/// ignored. Locks are taken in the order uri map, id map, pending list.
		/// </summary>
		private void RemoveQueryContext(string uri)
		{
			lock (_deviceUriToQueryContextMap)
			{
				QueryContext qd = null;
				_deviceUriToQueryContextMap.TryGetValue(uri, out qd);
				if (qd != null)
				{
					_deviceUriToQueryContextMap.Remove(uri);
					lock (_txnIdToQueryContextMap)
					{
						lock (qd.PendingTransactionsIds)
						{
							foreach (var id in qd.PendingTransactionsIds)
							{
								_txnIdToQueryContextMap.Remove(id);
							}
						}
					}
				}
			}
		}
		private int NewTransactionId()
		{
			return _ccspClient.NewTransactionId();
		}
		/// <summary>
		/// Registers the transaction both globally and in its query's pending list; the pending
		/// list is what keeps the query from completing early.
		/// </summary>
		private void AddTransaction(TransactionContext tc)
		{
			lock (_txnContextMap)
			{
				_txnContextMap.Add(tc.TransactionId, tc);
			}
			var qc = tc.QueryCtx;
			lock (qc.PendingTransactionsIds)
			{
				qc.PendingTransactionsIds.Add(tc.TransactionId);
			}
		}
		/// <summary>
		/// Returns null for an unknown id. Otherwise it also clears the id from the query's pending
		/// list, so the caller's later pending check sees the updated count.
		/// </summary>
		private TransactionContext RemoveTransaction(int txnId)
		{
			TransactionContext tc = null;
			lock (_txnContextMap)
			{
				_txnContextMap.TryGetValue(txnId, out tc);
				_txnContextMap.Remove(txnId);
			}
			if (tc != null)
			{
				var qc = tc.QueryCtx;
				lock (qc.PendingTransactionsIds)
				{
					qc.PendingTransactionsIds.Remove(txnId);
				}
			}
			return tc;
		}
		/// <summary>
		/// Reports a failure as a Device request; nothing happens when no error callback was given.
		/// </summary>
		private void NotifyError(string uri, Exception error)
		{
			if (OnDeviceQueryError != null)
				OnDeviceQueryError(uri, RequestType.Device, null, error);
		}
		/// <summary>
		/// Returns false for a uri already being queried or when the first send fails. In both
		/// cases no query for that call stays registered.
		/// </summary>
		public bool Execute(string uri)
		{
			QueryContext qc = null;
			lock (_deviceUriToQueryContextMap)
			{
				//Check for duplicate execute call
				if (_deviceUriToQueryContextMap.ContainsKey(uri))
				{
					if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
						Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspDeviceDiscoveryHelper:Execute()-> Duplicate execute on Uri = [{0}]", uri));

					return false;
				}

				qc = new QueryContext(uri);
				_deviceUriToQueryContextMap.Add(uri, qc);
			}

			var ccspRoute = CcspUriParser.ToArray(uri);

			// The first request carries PropType.NULL; ResponseHandler uses the Query/NULL pair to
			// recognise the reply that carries the object type and state.
			TransactionContext tc = new TransactionContext(qc, NewTransactionId(), CmdType.Query, PropType.NULL);
			AddTransaction(tc);
			// On send failure the whole query context is removed, which also frees the uri for a
			// later Execute.
			if (!_ccspClient.Send(tc.TransactionId, ccspRoute, tc.Command, tc.Property, null,this.ResponseHandler))
			{
				RemoveQueryContext(uri);
				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
					Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspDeviceDiscoveryHelper:ResponseHandler()-> Fail to send device properties query [{0}]", uri));
				return false;
			}
			return true;
		}
		/// <summary>
		/// Runs once per reply. It routes on the command/property pair of the matching transaction,
		/// and once no transaction is pending it builds or refreshes the Device in the model.
		/// </summary>
		private void ResponseHandler(string uri,PropertyDictionary properties, int transactionId)
		{

			Func<QueryContext, bool> ValidateProperties = (ctx) =>
			{
				if (ctx.DeviceProperties == null)
				{
					NotifyError(uri, new CcspError(ErrorMessage.QueryNoProperties));
					return false;
				}
				return true;
			};
			
			// The transaction is removed before any check so the pending count falls even when the
			// reply is rejected below.
			var tc = RemoveTransaction(transactionId);
			if (tc == null)
			{
				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
					Log.Write(LogDictionary.Category.CcspAdapter, string.Format("Error, transaction context not found. TxnId: {0}, Uri:{1}", transactionId, uri));
				NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
				return;
			}

			var qc = tc.QueryCtx;
			// A response to a query dropped since (its device went inactive, or a new query for
			// the uri started) is ignored, so it neither completes nor removes the newer query.
			lock (_deviceUriToQueryContextMap)
			{
				QueryContext current;
				if (!_deviceUriToQueryContextMap.TryGetValue(qc.Uri, out current) || current != qc)
					return;
			}
			// A reply whose uri differs from the query's uri is reported but leaves the query
			// registered.
			if (qc.Uri != uri)
			{
				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
					Log.Write(LogDictionary.Category.CcspAdapter, string.Format("Error, query transaction and uri mismatch. TxnId: {0}, Received Uri:{1}, Expected Uri: {2}", transactionId, uri, qc.Uri));
				NotifyError(uri, new CcspError(ErrorMessage.QueryUriMismatch));
				return;
			}

			// First reply. The Query transaction is already removed, so the sends below become the
			// only pending entries; if both sends fail, nothing is pending and the code falls
			// through to completion at once.
			if (tc.Command == CmdType.Query && tc.Property == PropType.NULL)
			{
				int oType = 0;
				if (properties.TryGetValue<int>(PropType.OBJTYPE.ToString(), out oType))
				{
					//NOT A DEVICE
					if (oType != (int)ObjType.Device)
					{
						//Remove query context
						RemoveQueryContext(uri);
						NotifyError(uri, new CcspError(ErrorMessage.QueryWrongObjectType));
						return;
					}
					else
					{
						//IS a DEVICE
						// check if OK to discover
						DeviceState state = DeviceState.InActive;
						// The state starts as InActive, so a reply with no state entry is treated
						// as an inactive device and dropped.
						properties.TryGetValue<DeviceState>(BindingDictionary.Device.State, out state);
						if(state == DeviceState.InActive)
						{
							//Remove query context
							RemoveQueryContext(uri);
							NotifyError(uri, new CcspError(ErrorMessage.DeviceInactive));
							return;
						}
						
						// Later invoke replies merge into this dictionary, which finally becomes
						// the device's properties.
						qc.DeviceProperties = properties;
						var ccspRoute = CcspUriParser.ToArray(uri);
						
						//check for device features, download if available
						int devFeatures = 0;
						// A missing entry or zero skips the feature invoke; any non-zero value
						// triggers it.
						if (properties.TryGetValue<int>(PropType.DEVFEATURES.ToString(), out devFeatures))
						{
							if (devFeatures != 0)
							{
								var tcFeatures = new TransactionContext(qc, NewTransactionId(), CmdType.Invoke, PropType.DEVFEATURE_INFO);
								AddTransaction(tcFeatures);
								// A failed feature send is taken off the pending list and
								// discovery continues with the properties gathered so far.
								if (!_ccspClient.Send(tcFeatures.TransactionId, ccspRoute, tcFeatures.Command, tcFeatures.Property, null,this.ResponseHandler))
								{
									//Something went wrong, continue gracefully
									RemoveTransaction(tcFeatures.TransactionId);
									if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
										Log.Write(LogDictionary.Category.CcspAdapter,string.Format("CcspDeviceDiscoveryHelper:ResponseHandler()-> Fail to send query device feature [{0}]", uri));
								}
							}
						}
						// Device info is requested for every active device, whether or not
						// features were requested.
						TransactionContext tcInfo = new TransactionContext(qc, NewTransactionId(), CmdType.Invoke, PropType.DEVICE_INFO);
						AddTransaction(tcInfo);
						if (!_ccspClient.Send(tcInfo.TransactionId, ccspRoute, tcInfo.Command, tcInfo.Property,null, this.ResponseHandler))
						{
							//Something went wrong, continue gracefully
							RemoveTransaction(tcInfo.TransactionId);
							if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
								Log.Write(LogDictionary.Category.CcspAdapter,string.Format("CcspDeviceDiscoveryHelper:ResponseHandler()-> Fail to send query device info [{0}]", uri));
						}
					}
				}
				else
				{
					//Remove query context
					RemoveQueryContext(uri);
					NotifyError(uri, new CcspError(ErrorMessage.QueryNoObjectType));
					return;
				}
			}
			else if (tc.Command == CmdType.Invoke && tc.Property == PropType.DEVFEATURE_INFO)
			{
				//return if no properties found
				if (!ValidateProperties(qc))
					return;

				byte[][] devFeatures = null;
				if (properties.TryGetValue<byte[][]>(PropType.DEVFEATURE_INFO.ToString(), out devFeatures))
				{
					if (devFeatures != null)
					{
						for (int j = 0; j < devFeatures.Length; j++)
						{

							// Each feature is UTF-8 text split on ':'. Entries with fewer than
							// three fields are skipped; the third field holds the host part.
							var arrFeatures = System.Text.Encoding.UTF8.GetString(devFeatures[j], 0, devFeatures[j].Length).Split(':');
							if (arrFeatures.Count() >= 3)
							{
								// When the third field contains "(localhost)", that text is
								// replaced by the first element of the route parsed from the
								// reply's uri.
								var ipAddress = CcspUriParser.ToArray(uri);

								//Replace ip address for local host string 
								if (ipAddress.Count() > 0 && arrFeatures[2].Contains("(localhost)"))
									arrFeatures[2] = arrFeatures[2].Replace("(localhost)", ipAddress[0]);

								if ("LESTREAM" == arrFeatures[0].ToUpperInvariant() && "HTTP" == arrFeatures[1].ToUpperInvariant() && arrFeatures.Count() > 2)
								{
									string thumb = "http://" + arrFeatures[2];
									if (arrFeatures.Count() > 3)
										thumb = thumb + ":" + arrFeatures[3];
									qc.DeviceProperties.Add(BindingDictionary.Device.ThumbnailPath, thumb);
								}
								else if ("HESTREAM" == arrFeatures[0].ToUpperInvariant() && "RTSP" == arrFeatures[1].ToUpperInvariant() && arrFeatures.Count() > 4)
								{
									qc.DeviceProperties.Add(BindingDictionary.Device.HighEndStreamPath, "rtsp://" + arrFeatures[2] + ":" + arrFeatures[3] + arrFeatures[4]);
								}
								else if ("BKMOD" == arrFeatures[0].ToUpperInvariant() && "HTTP" == arrFeatures[1].ToUpperInvariant())
								{
									qc.DeviceProperties.Add(BindingDictionary.Device.BackModulePath, "http://" + arrFeatures[2]);
								}
								else if ("HELP" == arrFeatures[0].ToUpperInvariant() && "HTTP" == arrFeatures[1].ToUpperInvariant())
								{
									qc.DeviceProperties.Add(BindingDictionary.Device.HelpPath, "http://" + arrFeatures[2]);
								}
								else if ("BLOCKGUI" == arrFeatures[0].ToUpperInvariant() && "HTTP" == arrFeatures[1].ToUpperInvariant())
								{
									// The first BLOCKGUI entry stores either a page-name-to-url
									// dictionary, when a fourth field names a page, or a plain
									// url. Later entries only add new page names to an existing
									// dictionary and are ignored when a plain url was stored
									// first.
									object blockDiagramObject = null;
									if (!qc.DeviceProperties.TryGetValue<object>(BindingDictionary.Device.BlockDiagramPath, out blockDiagramObject) || blockDiagramObject == null)
									{
										if (arrFeatures.Count() > 3 && !string.IsNullOrEmpty(arrFeatures[3]))
										{
											var pageDict = new Dictionary<string, string>();
											pageDict.Add(arrFeatures[3], "http://" + arrFeatures[2]);
											qc.DeviceProperties.Add(BindingDictionary.Device.BlockDiagramPath, pageDict);
										}
										else
											qc.DeviceProperties.Add(BindingDictionary.Device.BlockDiagramPath, "http://" + arrFeatures[2]);
									}
									else
									{
										if (arrFeatures.Count() > 3 && !string.IsNullOrEmpty(arrFeatures[3]))
										{
											var pageDict = blockDiagramObject as Dictionary<string, string>;
											if (pageDict != null && !pageDict.ContainsKey(arrFeatures[3]))
												pageDict.Add(arrFeatures[3], "http://" + arrFeatures[2]);
										}
									}
								}
								else if ("FAV" == arrFeatures[0].ToUpperInvariant() && "HTTP" == arrFeatures[1].ToUpperInvariant())
								{
									qc.DeviceProperties.Add(BindingDictionary.Device.FavariteDownloadPath, "http://" + arrFeatures[2]);
								}
								else if ("FAV" == arrFeatures[0].ToUpperInvariant() && "UP" == arrFeatures[1].ToUpperInvariant() && "HTTP" == arrFeatures[2].ToUpperInvariant() && arrFeatures.Count() > 3)
								{
									// Matches "FAV:UP:HTTP:host" and uses the fourth field. It is
									// tested after the FAV/HTTP branch and is reached only when
									// the second field is not HTTP.
									qc.DeviceProperties.Add(BindingDictionary.Device.FavariteUploadPath, "http://" + arrFeatures[3]);
								}
								else if ("GUI" == arrFeatures[0].ToUpperInvariant() && "HTTP" == arrFeatures[1].ToUpperInvariant())
								{
									qc.DeviceProperties.Add(BindingDictionary.Device.CustomGuiPath, "http://" + arrFeatures[2]);
								}
							}
						}
					}

				}
			}
			else if (tc.Command == CmdType.Invoke && tc.Property == PropType.DEVICE_INFO)
			{
				//return if no properties found
				if (!ValidateProperties(qc))
					return;

				byte[][] deviceInfo = null;
				// The raw device-info byte arrays are copied into the query's properties under the
				// same key they arrived with.
				if (properties.TryGetValue<byte[][]>(BindingDictionary.Device.DeviceInfo, out deviceInfo))
				{
					if (deviceInfo != null)
						qc.DeviceProperties.Add(BindingDictionary.Device.DeviceInfo, deviceInfo);
				}
			}

			//Check if no more transactions pending to discover the device
			if (qc.IsTransactionsPending())
				return;

			// Runs only once the last pending reply is handled. An existing device is cleared and
			// refilled; otherwise a new one is added to the model first so that Update can find
			// it.
			Device device = _dataModel.Retrieve<Device>(uri);
			if (device != null)
				device.Clear();
			else
			{
				device = new Device();
				_dataModel.Add(uri, device);
			}
			
			// The model is given the merged properties from all replies, including the feature
			// paths and device info added above.
			_dataModel.Update<Device>(uri, qc.DeviceProperties);

			device.QueryCompleted = true;

			// The context is removed before the callback, so a new Execute for this uri started
			// from the callback is not treated as a duplicate.
			RemoveQueryContext(uri);
			
			//Notify Ccsp handler that query is done
			if (OnDeviceQueryCompleted != null)
				OnDeviceQueryCompleted(uri, device);
		}

		/// <summary>
		///Returns nothing , Updates the device property using Update Method
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="properties"></param>
		public void Update(string uri, PropertyDictionary properties)
		{
			
			// Applies live property changes to a query still in flight, so that the stored device
			// gets them at completion. Does nothing when no query exists or the first reply has
			// not yet been stored.
			QueryContext qc = null;
			lock (_deviceUriToQueryContextMap)
			{
				if (!_deviceUriToQueryContextMap.TryGetValue(uri, out qc) || qc == null)
					return;
			}

			//if device properties have not been received yet just return.
			if (qc.DeviceProperties == null)
				return;

			//Update existing properties
			for (int i = 0; i < properties.Get().Count; i++)
			{
				object property;
				// Only keys already present in the query's properties are updated; keys new to the
				// query are ignored.
				if (qc.DeviceProperties.TryGetValue<object>(properties.Get().ElementAt(i).Key, out property))
				{
					qc.DeviceProperties.Update(properties.Get().ElementAt(i).Key, properties.Get().ElementAt(i).Value);
				}
			}
		}
	}
}
