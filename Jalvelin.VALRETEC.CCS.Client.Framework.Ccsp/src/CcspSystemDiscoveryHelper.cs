/*
 * Runs discovery of a system's object hierarchy one URI at a time, so that only one walk is in
 * flight at once. Execute queues a request per URI, refuses a URI that is already queued, and
 * starts a walk only when the queue was empty. Each SystemDiscoveryTask sends name and topology
 * requests through the CcspClient and parses the binary topology replies into an object-id tree.
 * For every unit it finds, it sends follow-up requests. It counts its unanswered requests and
 * reports its result when a topology reply brings that count to zero. The helper's completion
 * handler then forwards the result, removes the finished head of the queue and starts the next
 * task.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{    
    internal class CcspSystemDiscoveryHelper
    {
        /// <summary>
        /// Pairs a URI with its task so Execute can refuse a duplicate. The entry at the head of
        /// the queue is the task currently running.
        /// </summary>
        private class QueryContext
        {
            public string Uri { get; set; }
            public SystemDiscoveryTask Task { get; set; }
        }

        /// <summary>
        /// Performs a single discovery walk for one URI. The walk finishes when a topology handler
        /// sees that no sent request is still waiting for a reply.
        /// </summary>
        internal class SystemDiscoveryTask
        {
            private string _uri = null;
            private SystemDiscoveryResult _discoveryResult = null;
            /// <summary>
            /// Incremented only after Send returns true and decremented once as each reply is
            /// handled, always through Interlocked.
            /// </summary>
            private int _queryCount = 0;

            private CcspClient _ccspClient = null;

            private AppModel.Model _dataModel = null;            
            private OnSystemDiscoveryComplete OnSystemDiscoveryCompleted = null;

            public SystemDiscoveryTask(string uri, AppModel.Model dataModel, CcspClient ccspClient, OnSystemDiscoveryComplete callback)
            {
                _uri = uri;
                _dataModel = dataModel;
                _ccspClient = ccspClient;
                OnSystemDiscoveryCompleted = callback;
            }

            /// <summary>
            /// Returns true once the system topology request has been sent. False means no reply
            /// will arrive, so the caller has to complete the task itself.
            /// </summary>
            public bool Run()
            {
                SystemTree.ObjectIdTree tree = null;

                var uriArray = CcspUriParser.ToArray(_uri);
                // The URI must yield at least two parts. The second part is a dotted object id,
                // for example "1.4.2" becomes [1, 4, 2]. A single part gives an empty tree, and a
                // non-numeric part fails the run.
                if (uriArray.Count() < 2) return false;

                var array = uriArray[1].Split('.');
                if (array.Length == 1)
                {
                    tree = new SystemTree.ObjectIdTree();
                }
                else
                {
                    int[] oidArray = new int[array.Length];
                    for (int i = 0; i < array.Length; i++)
                    {
                        if (!int.TryParse(array[i], out oidArray[i])) return false;
                    }

                    tree = new SystemTree.ObjectIdTree(oidArray, string.Empty);
                }
                _discoveryResult = new SystemDiscoveryResult(tree);

                var cmdUriArray = CcspUriParser.ToArray(_uri);

                // Send name request
                if (string.IsNullOrEmpty(_discoveryResult.Tree.Root.Name))
                {
                    // The name query is sent only when the root has no name yet, and its reply
                    // goes to ProcessName.
                    if (_ccspClient.Send(_ccspClient.NewTransactionId(), cmdUriArray, CmdType.Query, PropType.NAME, null, ProcessName))
                        Interlocked.Increment(ref _queryCount);
                }

                // Send frame topology request
                if (_discoveryResult.Tree.Root.AbsoluteObjectId.Length > 1)
                {
                    // Only a multi-part object id such as [1, 4] gets a frame topology query here.
                    // A one-part id does not.
                    if (_ccspClient.Send(_ccspClient.NewTransactionId(), cmdUriArray, CmdType.Invoke, PropType.FRAME_TOPOLOGY, null, ProcessTopologyResponse))
                        Interlocked.Increment(ref _queryCount);
                }

                // Send system topology request; when it cannot be sent, nothing answers the run
                if (_ccspClient.Send(_ccspClient.NewTransactionId(), cmdUriArray, CmdType.Invoke, PropType.SYSTEM_TOPOLOGY, null, ProcessTopologyResponse))
                    Interlocked.Increment(ref _queryCount);
                else
                    return false;

                return true;
            }

            /// <summary>
            /// Stores the reported name on the root node. It lowers the counter but does not check
            /// it, so completion is reported by a later topology reply.
            /// </summary>
            private void ProcessName(string uri, PropertyDictionary properties, int txnId)
            {
                Interlocked.Decrement(ref _queryCount);

                string value = string.Empty;

                properties.TryGetValue(BindingDictionary.Device.Name, out value);
                (_discoveryResult.Tree.Root as SystemTree.ObjectIdTreeNode).Name = value;
            }

            /// <summary>
            /// Topology replies are handled here, both for the first requests and for the follow-up
            /// ones. Only the first byte array of a property is parsed, and system topology is
            /// checked before frame topology.
            /// </summary>
            private void ProcessTopologyResponse(string uri, PropertyDictionary properties, int txnId)
            {
                int[] absoluteOidArray = null;
                // The replying object's absolute id becomes the prefix of every child id built
                // from this reply.
                properties.TryGetValue(BindingDictionary.General.AbsoluteObjectId, out absoluteOidArray);

                byte[][] topologyArray = null;
                if (properties.TryGetValue(PropType.SYSTEM_TOPOLOGY.ToString(), out topologyArray) && topologyArray.Length > 0)
                {
                    ProcessSystemTopology(uri, absoluteOidArray, topologyArray[0]);
                }
                else if (properties.TryGetValue(PropType.FRAME_TOPOLOGY.ToString(), out topologyArray) && topologyArray.Length > 0)
                {
                    ProcessFrameTopology(uri, absoluteOidArray, topologyArray[0]);
                }
                else
                {
                    // Command Failed. Happens when -
                    // FRAME or SERIAL device is not attached, 
                    // Sequoia is not running, and so on ...

                    // Counted back like any reply, without further processing.
                    Interlocked.Decrement(ref _queryCount);
                    if (_queryCount == 0 && OnSystemDiscoveryCompleted != null)
                        OnSystemDiscoveryCompleted(_uri, _discoveryResult);
                }
            }

            /// <summary>
            /// Parses records of a 4-byte big-endian id, 6 reserved bytes, a 2-byte length and that
            /// many UTF-8 name bytes. Each record adds a Unit node and starts queries on that unit.
            /// </summary>
            private void ProcessSystemTopology(string uri, int[] oidArray, byte[] value)
            {
                Interlocked.Decrement(ref _queryCount);

                int id, len;
                string name;

                int index = 0;
                // 12 bytes is the fixed part of a record (4 + 6 + 2). A shorter tail is ignored.
                while (index + 12 <= value.Length)
                {
                    // Big-endian, so the bytes 00 00 01 02 give 258.
                    id = (value[index] << 24) + (value[index + 1] << 16) + (value[index + 2] << 8) + value[index + 3];
                    index += 4;

                    index += 6; // skip reserved bytes

                    len = (value[index] << 8) + value[index + 1];
                    index += 2;
                    // A name length that runs past the buffer ends parsing and keeps the units
                    // already added.
                    if (len > value.Length - index) break;

                    name = Encoding.UTF8.GetString(value, index, len);
                    index += len;

                    // The child URI is the reply URI with "." and the id appended, for example
                    // ".258".
                    string uriEx = uri + "." + id;

                    // Update result hierarchy
                    var tempArray = new int[oidArray.Length + 1];
                    oidArray.CopyTo(tempArray, 0);
                    tempArray[tempArray.Length - 1] = id;
                    // The parent id [1, 4] with unit 258 gives the child id [1, 4, 258].
                    _discoveryResult.Tree.Add(tempArray, ObjectType.Unit).Name = name;

                    var cmdUriArray = CcspUriParser.ToArray(uriEx);

                    // Send system topology request
                    if (_ccspClient.Send(_ccspClient.NewTransactionId(), cmdUriArray, CmdType.Invoke, PropType.SYSTEM_TOPOLOGY, null, ProcessTopologyResponse))
                        Interlocked.Increment(ref _queryCount);

                    // Send frame topology request
                    if (_ccspClient.Send(_ccspClient.NewTransactionId(), cmdUriArray, CmdType.Invoke, PropType.FRAME_TOPOLOGY, null, ProcessTopologyResponse))
                        Interlocked.Increment(ref _queryCount);
                }

                if (_queryCount == 0 && OnSystemDiscoveryCompleted != null)
                    OnSystemDiscoveryCompleted(_uri, _discoveryResult);
            }

            /// <summary>
            /// Parses frame records: a 4-byte frame id, a 4-byte device id, a 4-byte property mask,
            /// a 4-byte capability mask, a 2-byte length with that many property bytes, and a
            /// 2-byte length with that many meta text bytes. Each record adds a Device node and a
            /// DeviceQuery. No further requests are sent.
            /// </summary>
            private void ProcessFrameTopology(string uri, int[] oidArray, byte[] value)
            {
                Interlocked.Decrement(ref _queryCount);

                int id;
                string meta;
                int len;

                int index = 0;
                // 18 bytes covers the 16 fixed bytes plus the first length field. The second
                // length field is checked separately below.
                while (index + 18 <= value.Length)
                {
                    index += 4; // skip frame ID

                    id = (value[index] << 24) + (value[index + 1] << 16) + (value[index + 2] << 8) + value[index + 3];
                    index += 4;

                    index += 4; // skip property mask

                    index += 4; // skip capability mask

                    len = (value[index] << 8) + value[index + 1];
                    index += 2;
                    if (len > value.Length - index) break;

                    index += len; // skip properties

                    // The properties may end the buffer, so the meta length field needs its own
                    // bounds check.
                    if (value.Length - index < 2) break;
                    len = (value[index] << 8) + value[index + 1];
                    index += 2;
                    if (len > value.Length - index) break;

                    meta = Encoding.UTF8.GetString(value, index, len);
                    index += len;

                    string uriEx = uri + "." + id;
                    // A device already held in the data model is attached to the node. A null
                    // result marks the device as not cached.
                    var device = _dataModel.Retrieve<Devices.Device>(uriEx);

                    // Get the full hierarchy
                    var tempArray = new int[oidArray.Length + 1];
                    oidArray.CopyTo(tempArray, 0);
                    tempArray[tempArray.Length - 1] = id;

                    var node = _discoveryResult.Tree.Add(tempArray, ObjectType.Device);
                    node.Name = meta;
                    node.Value = device;

                    DeviceQuery deviceQuery = new DeviceQuery();
                    deviceQuery.Uri = uriEx;
                    deviceQuery.AbsoluteObjectId = tempArray;
                    deviceQuery.NotPresentInCache = (device == null);

                    // QueryList gathers every device found, for the receiver of the result to
                    // query further.
                    _discoveryResult.QueryList.Add(deviceQuery);
                }

                if (_queryCount == 0 && OnSystemDiscoveryCompleted != null)
                    OnSystemDiscoveryCompleted(_uri, _discoveryResult);
            }
        }

        #region [ Implementation ]
        private CcspClient _ccspClient = null;
        private OnSystemDiscoveryComplete OnSystemDiscoveryCompleted = null;
        private AppModel.Model _dataModel = null;
        /// <summary>
        /// The head of the queue is the task currently running. All access to the queue happens
        /// under a lock on the queue itself.
        /// </summary>
        private Queue<QueryContext> _requestQueue = new Queue<QueryContext>();

        public CcspSystemDiscoveryHelper(AppModel.Model dataModel, CcspClient ccspClient, OnSystemDiscoveryComplete callback)
        {
            _dataModel = dataModel;
            _ccspClient = ccspClient;
            OnSystemDiscoveryCompleted = callback;
        }

        /// <summary>
        /// Returns false when the same URI is already queued or running, and true once the request
        /// is queued.
        /// </summary>
        public bool Execute(string uri)
        {
            int queueSize = 0;
            QueryContext context = null;

            lock (_requestQueue)
            {
                // Check if this uri properties is already being queried
                var item = _requestQueue.FirstOrDefault(n => n.Uri == uri);
                if (item != null) return false;

                context = new QueryContext() { Uri = uri, Task = new SystemDiscoveryTask(uri, _dataModel, _ccspClient, OnSystemDiscoveryTaskCompleted) };
                _requestQueue.Enqueue(context);

                queueSize = _requestQueue.Count;
            }

            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspSystemDiscoveryHelper::Execute() -> Queue size {0}", queueSize));

            // Only the caller whose item made the queue non-empty starts it. Later items are
            // started from the completion handler.
            // A task that cannot run is completed at once, so the queue moves on.
            if (queueSize == 1 && context != null)
            {
                if (!context.Task.Run()) OnSystemDiscoveryTaskCompleted(uri, null);
            }

            return true;
        }

        /// <summary>
        /// Forwards the result to the owner's callback, then removes the head of the queue, taking
        /// it to be the task that just finished. A null result means that task could not run.
        /// </summary>
        private void OnSystemDiscoveryTaskCompleted(string uri, SystemDiscoveryResult discoveryResult)
        {
            OnSystemDiscoveryCompleted(uri, discoveryResult);

            int queueSize = 0;
            QueryContext context = null;
            lock (_requestQueue)
            {
                try
                {
                    _requestQueue.Dequeue();

                    if (_requestQueue.Count != 0) context = _requestQueue.Peek();
                }
                catch { }

                queueSize = _requestQueue.Count;
            }

            // The next task runs outside the lock. If it cannot run, this handler recurses and
            // moves on to the item after it.
            if (context != null && !context.Task.Run()) OnSystemDiscoveryTaskCompleted(context.Uri, null);

            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspSystemDiscoveryHelper::OnSystemDiscoveryTaskCompleted() -> Queue size {0}", queueSize));
        }

        /// <summary>
        /// Logs only the queue length, which is read under the lock.
        /// </summary>
        public void Dump()
        {
            StringBuilder buffer = new StringBuilder(1024);
            buffer.Append("Dumping CcspSystemDiscoveryHelper");

            lock (_requestQueue)
            {
                buffer.AppendFormat("\n\tQueue size {0}", _requestQueue.Count);
            }

            Log.Write(LogDictionary.Category.CcspAdapter, buffer.ToString());
        }
        #endregion
    }
}
