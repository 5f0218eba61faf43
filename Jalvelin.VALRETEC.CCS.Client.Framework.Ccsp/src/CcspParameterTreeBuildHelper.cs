using System;
using System.Collections.Generic;
using System.Text;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.AppModel;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
	/// <summary>
	/// Helper class to make the process of retrieving a parameter tree.
	/// This object instance is per parameter tree build request.
	/// </summary>
	class CcspParameterTreeBuildHelper
	{
		private CcspClient _ccspClient;
		private OnParameterTreeQueryComplete _OnParameterTreeQueryCompleted;
		private OnError _OnParameterTreeQueryError;
		private AppModel.Model _dataModel;

		private Dictionary<string, QueryContext> _queryContextMap =
			new Dictionary<string, QueryContext>();

		private Dictionary<int, string> _txnIdUriMap = new Dictionary<int, string>();

		/// <summary>
		/// Collects the three device answers for one uri. A null field means that answer has not
		/// arrived yet.
		/// </summary>
		private class QueryContext
		{
			public string RootFolderName { get; set; }
			public string[] FolderNames { get; set; }
			public byte[] ParameterFlags { get; set; }
			public byte[] ParameterTopology { get; set; }
			public string Uri { get; set; }

			public QueryContext(string uri, string deviceName)
			{
				this.RootFolderName = deviceName;
				this.Uri = uri;
			}
		}

		public CcspParameterTreeBuildHelper(AppModel.Model dataModel, CcspClient ccspClient,
			OnParameterTreeQueryComplete callback, OnError error)
		{
			_ccspClient = ccspClient;
			_OnParameterTreeQueryCompleted = callback;
			_OnParameterTreeQueryError = error;
			_dataModel = dataModel;
		}

		/// <summary>
		/// Clean up on device inactive
		/// </summary>
		public void HandleDeviceInactive(string deviceUri)
		{
			lock (_queryContextMap)
			{
				_queryContextMap.Remove(deviceUri);
			}

			// since we're notifying of cancelation, just call the completion handler with null tree
			if (_OnParameterTreeQueryCompleted != null)
			{
				// A null tree tells the caller the build was cancelled rather than completed.
				_OnParameterTreeQueryCompleted(deviceUri, null);
			}
		}

		public void Dump()
		{
			StringBuilder sb = new StringBuilder(1024);
			sb.Append("Dumping CcspParameterTreeBuildHelper");
			lock (_queryContextMap)
			{
				foreach (KeyValuePair<string, QueryContext> kvp in _queryContextMap)
				{
					sb.AppendFormat("\n\tDevice-Uri: {0}", kvp.Key);
				}
			}
			Log.Write(LogDictionary.Category.CcspAdapter, sb.ToString());
		}

		/// <summary>
		/// The transaction id is registered before the send, so a fast response can already be
		/// matched in ResponseHandler.
		/// </summary>
		private int NewTransactionId(string uri)
		{
			int txnId = _ccspClient.NewTransactionId();
			lock (_txnIdUriMap)
			{
				_txnIdUriMap.Add(txnId, uri);
			}
			return txnId;
		}

		private void RemoveFromQueryContextTxnIdMap(string uri, int txnId)
		{
			RemoveFromQueryContextMap(uri);
			RemoveFromTxnIdUriMap(txnId);
			// The uri's context is gone, so the transactions sent for it before go too
			lock (_txnIdUriMap)
			{
				foreach (int sentId in new List<int>(_txnIdUriMap.Keys))
				{
					if (_txnIdUriMap[sentId] == uri)
						_txnIdUriMap.Remove(sentId);
				}
			}
		}

		private void RemoveFromQueryContextMap(string uri)
		{
			lock (_queryContextMap)
			{
				_queryContextMap.Remove(uri);
			}
		}

		private void RemoveFromTxnIdUriMap(int txnId)
		{
			lock (_txnIdUriMap)
			{
				_txnIdUriMap.Remove(txnId);
			}
		}

		private void NotifyError(string uri, Exception error)
		{
			if (_OnParameterTreeQueryError != null)
			{
				_OnParameterTreeQueryError(uri, RequestType.ParameterTree, null, error);
			}
		}

		/// <summary>
		/// Cleans up queryContextMap and txnIdUriMap and sends error
		/// if a failure occurs while issuing any of the requests
		/// </summary>
		/// <returns>true if all BeginReadPropertyValue send successfully</returns>
		public bool Execute(string uri, string deviceName)
		{
			// Argument check
			if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(deviceName))
			{
				if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
					Log.Write(LogDictionary.Category.CcspAdapter,
						string.Format("CcspParameterTreeBuildHelper:Execute()-> " +
						"Bad arguments Uri = [{0}] DeviceName = [{1}]", uri, deviceName));
				return false;
			}

			lock (_queryContextMap)
			{
				// Only one build per uri may be in progress. A second Execute is refused until the
				// first completes or the device goes inactive.
				if (_queryContextMap.ContainsKey(uri))
				{
					if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
						Log.Write(LogDictionary.Category.CcspAdapter,
							string.Format("CcspParameterTreeBuildHelper:Execute()-> " +
							"Duplicate execute on Uri = [{0}] DeviceName = [{1}]", uri, deviceName));
					return false;
				}
			}

			QueryContext qc = new QueryContext(uri, deviceName);
			lock (_queryContextMap)
			{
				_queryContextMap.Add(uri, qc);
			}

			string[] pathElements = CcspUriParser.ToArray(uri);
			bool b = true;
			int transactionId = NewTransactionId(uri);

			// Store the parameter folders
			b = _ccspClient.Send(transactionId, pathElements, CmdType.Invoke,
				PropType.DEV_L2DICT, null, ResponseHandler);

			if (b)
			{
				// Store UI-specific Topology
				transactionId = NewTransactionId(uri);
				b = _ccspClient.Send(transactionId, pathElements, CmdType.Invoke,
					PropType.DEV_UI_TOPOLOGY, null, ResponseHandler);
			}
			else
			{
				RemoveFromQueryContextTxnIdMap(uri, transactionId);
				return false;
			}

			if (b)
			{
				// Store the parameter flags
				transactionId = NewTransactionId(uri);
				b = _ccspClient.Send(transactionId, pathElements, CmdType.Invoke,
					PropType.PARAM_TOPOLOGY, null, ResponseHandler);
			}
			else
			{
				RemoveFromQueryContextTxnIdMap(uri, transactionId);
				return false;
			}

			if (!b)
			{
				RemoveFromQueryContextTxnIdMap(uri, transactionId);
				return false;
			}

			return true;
		}

		// Parameter Tree Response Handler
		private void ResponseHandler(string uri,
			PropertyDictionary properties, int transactionId)
		{
			string cachedUri;
			bool known;
			lock (_txnIdUriMap)
			{
				known = _txnIdUriMap.TryGetValue(transactionId, out cachedUri);
			}
			// The response must come from a transaction this helper issued, for the same uri. When
			// the id is unknown, cachedUri is null and the error is reported with that null uri.
			if (!known || cachedUri != uri)
			{
				RemoveFromTxnIdUriMap(transactionId);
				this.NotifyError(cachedUri, new CcspError(ErrorMessage.QueryUriMismatch));
				return;
			}

			// We don't need to cache the transactionId Uris anymore, so remove
			RemoveFromTxnIdUriMap(transactionId);

			// Find the user's request in the requestMap
			QueryContext qc = null;
			lock (_queryContextMap)
			{
				_queryContextMap.TryGetValue(uri, out qc);
			}

			if (qc == null)
			{
				// We just received a device response for a request we did not make (or cleaned.)
				this.NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
				return;
			}

			byte[][] value;
			// Bind RETURNED properties to QueryContext
			if (properties.TryGetValue(PropType.DEV_L2DICT.ToString(), out value))
			{
				qc.FolderNames = new string[value.Length];
				for (int i = 0; i < value.Length; i++)
				{
					// Each folder name arrives as a separate UTF-8 byte array, and the array
					// position is the index that topology records refer to.
					qc.FolderNames[i] = System.Text.Encoding.UTF8.GetString(value[i], 0, value[i].Length);
				}

				Device device = _dataModel.Retrieve<Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices.Device>(qc.Uri);
				if (device != null)
				{
					if (device.PropertyMap.ContainsKey(BindingDictionary.Device.ParameterFolderNameDictionary))
					{
						device.PropertyMap[BindingDictionary.Device.ParameterFolderNameDictionary] = qc.FolderNames;
					}
					else
					{
						device.PropertyMap.Add(BindingDictionary.Device.ParameterFolderNameDictionary, qc.FolderNames);
					}
				}
			}
			else if (properties.TryGetValue(PropType.DEV_UI_TOPOLOGY.ToString(), out value) && value.Length > 0)
			{
				qc.ParameterTopology = value[0];
			}
			else if (properties.TryGetValue(PropType.PARAM_TOPOLOGY.ToString(), out value) && value.Length > 0)
			{
				qc.ParameterFlags = value[0];
			}

			// The tree is built only once all three answers are present. They may arrive in any
			// order, so each response just stores its part and returns until then.
			if (qc.ParameterFlags == null
				|| qc.ParameterTopology == null || qc.FolderNames == null)
			{
				return;
			}
			// As long as we have received all the pertinent device responses, we can build a tree
			if (_OnParameterTreeQueryCompleted != null)
			{
				TreeNode<ParameterFolder> paramTree = GenerateTree(qc);

				Device device = _dataModel.Retrieve<Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices.Device>(qc.Uri);
				if (device != null)
				{
					device.ParameterFolderTree = paramTree;
				}
				_OnParameterTreeQueryCompleted(qc.Uri, paramTree);
			}

			// Remove the request from the request map
			RemoveFromQueryContextMap(qc.Uri);
		}

		/// <summary>
		/// Walks the topology records and builds a folder tree under a root named after the device.
		/// The tree's shape depends on the hint nibble and on ldifLayout.
		/// </summary>
		private static TreeNode<ParameterFolder> GenerateTree(QueryContext qc)
		{
			String rootName = qc.RootFolderName;
			String[] folderNames = qc.FolderNames;
			byte[] flags = qc.ParameterFlags;
			byte[] topology = qc.ParameterTopology;

			TreeNode<ParameterFolder> result = new TreeNode<ParameterFolder>();
			result.Value = new ParameterFolder(rootName, qc.Uri + "\\" + rootName);
			TreeNode<ParameterFolder> currentNode = result;

			// all the below magic numbers are needed because of the device is a C program.
			int ldifLayout = 0;

			// Records are five bytes long, and a trailing partial record is ignored. For example,
			// a 12-byte topology is read as records at offsets 0 and 5, and the last 2 bytes are
			// skipped.
			for (int i = 0; i + 5 <= topology.Length; i += 5)
			{
				// Bytes 1 to 4 hold the index as a big-endian 32-bit value. For example, 00 00 01
				// 02 gives 258. The low nibble of byte 0 selects start, end or parameter, and the
				// high nibble selects the hint.
				int index = (topology[i + 1] << 24) + (topology[i + 2] << 16) + (topology[i + 3] << 8) + topology[i + 4];
				switch (topology[i + 0] & 0x0f)
				{
					// Beginning of a folder
					case (byte)TopologyStart.Folder:
					case (byte)TopologyStart.FolderNoName:
						switch (topology[i + 0] & 0xf0)
						{
							case (byte)TopologyHint.ChildUp:
								// move up one more child, since we want a child of the parent not the parent itself
								if (ldifLayout > 1)
								{
									ldifLayout = 1;
								}
								else
								{
									// At the root there is no parent to climb to, so the record is
									// skipped and the cursor stays at the root.
									if (currentNode.Parent == null)
										continue;
									// transition from parameter to folder.
									currentNode = currentNode.Parent;
									if (ldifLayout == 0)
									{
										if (currentNode.Parent == null)
											continue;
										currentNode = currentNode.Parent;
										ldifLayout = 1; // need ldifLayout, because LDIF did not send Start/End correctly
									}
								}
								break;
							case (byte)TopologyHint.First:
								if (ldifLayout > 0)
									continue;

								ldifLayout = 1;
								break;

							// a new lineage...  just stash it.. it's loose business
							case (byte)TopologyHint.Loose:
								if (ldifLayout > 0)
								{
									ldifLayout = 1;
								}
								else
								{
									// At the root there is no parent, and the cursor stays there.
									if (currentNode.Parent != null)
										currentNode = currentNode.Parent;
									ldifLayout = 1;
								}
								break;


							default:
								continue;
						}

						// handle folder visible problem
						if (0 <= index && index < flags.Length)
						{
							// The visibility lookup uses the form "<uri>.0.<index>". An index
							// outside flags leaves visibility unset.
							string paramUri = qc.Uri + ".0." + index;
							currentNode.Value.SetInitialVisibility(paramUri, (flags[index] & (byte)FlagType.Hidden) == 0, currentNode);

						}
						continue;
					case (byte)TopologyEnd.Folder:

						switch (topology[i + 0] & 0xf0)
						{
							case (byte)TopologyHint.ChildUp:
								// move up one more child, since we want a child of the parent not the parent itself
								if (ldifLayout > 1)
								{
									ldifLayout--;
								}
								else if (ldifLayout > 0)
								{
									// If the end index matches the current folder, the layout is
									// only reset and the cursor does not move.
									if (currentNode.Value.Index == index)
									{
										ldifLayout = 0;
										continue;
									}
									if (currentNode.Parent == null)
										continue;
									// transition from folder to parameter
									currentNode = currentNode.Parent;
									ldifLayout = 0;
								}
								else
								{
									if (currentNode.Parent == null)
										continue;
									// If the parent's index matches, the climb stops at that
									// parent instead of going up two levels.
									if (currentNode.Parent.Value.Index == index)
									{
										currentNode = currentNode.Parent;
										continue;
									}
									currentNode = currentNode.Parent;
									if (currentNode.Parent == null)
										continue;
									currentNode = currentNode.Parent;
								}
								break;

							// belonged to previous
							case (byte)TopologyHint.Last:
								if (ldifLayout > 0)
									continue;
								break;

							// done with this lineage, walk back 
							case (byte)TopologyHint.Loose:
								if (ldifLayout > 0)
								{
									ldifLayout = 0;
								}
								else
								{
									if (currentNode.Parent == null)
										continue;
									currentNode = currentNode.Parent;
								}
								break;


							default:
								continue;
						}
						if (currentNode == null)
							continue;

						// A folder that gains a child is marked visible, whatever flag its start
						// record set.
						currentNode.Value.IsVisible = true;
						if (0 <= index && index < folderNames.Length)
						{
							String childPath = currentNode.Value.Uri + "\\" + folderNames[index];
							// The new folder becomes the current node, so the records that follow
							// nest under it until an end or ChildUp moves back up.
							currentNode = currentNode.Children.Add(new ParameterFolder(index, folderNames[index], childPath));
						}
						else
						{
							// An index outside folderNames still adds a node, with a placeholder
							// name and an empty Uri.
							currentNode = currentNode.Children.Add(new ParameterFolder(index, "[Error: Name not found]", ""));
						}
						continue;

					default:

						// check if it's an end
						switch (topology[i + 0] & 0xf0)
						{
							case (byte)TopologyHint.Loose:
								continue;
							// past sibling
							case (byte)TopologyHint.ChildUp:
								if (ldifLayout > 0)
								{
									ldifLayout--;
									continue;
								}
								if (currentNode.Parent != null)
								{
									currentNode = currentNode.Parent;
								}
								continue;
							// parameter first
							case (byte)TopologyHint.First:
								break;
							default:
								continue;
						}

						// A parameter with a First hint deepens the layout by one. A later ChildUp
						// with ldifLayout above zero undoes it.
						ldifLayout++;
						continue;
				}
			}
			return result;
		}
	}
}
