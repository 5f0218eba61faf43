/*
 * Serves protocol requests from data sources: each RequestContext is routed by its request type
 * and answered from the cached data model when possible, or otherwise queued and sent to a
 * discovery helper. Queued requests share one entry in _requestMap, keyed by uri, request type and
 * command, so identical requests cause only one helper execution. When a helper or service reports
 * back, SendResponse answers every waiting context on the application dispatcher and clears the
 * entry. Property notifications from CcspClient flow into UpdatePropertyInformation, which updates
 * devices, parameters, table rows, alarms and the system tree, and tears down subtrees whose
 * devices turn inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    public class CcspAdapter : IProtocalAdapter, IProbe
    {
        /// <summary>
        /// The data model is dumped inside the same lock on _requestMap, so no request can be
        /// queued or answered between the two parts of the dump. Each key is printed in the order
        /// Key2, Key1, Key3, and a missing request list prints as "null".
        /// </summary>
        public void DumpData()
        {
            StringBuilder sb = new StringBuilder(2048);
            sb.Append( "Dumping CcspAdapter");
            lock (_requestMap)
            {
                sb.AppendFormat("\n\tRequest map: {0}", _requestMap.Count());
                foreach (KeyValuePair<MultiKey<string,RequestType,string>, List<RequestContext>> kvp in _requestMap)
                {
                    sb.AppendFormat("\n\t\t Key: {0} {1} {2}. Request-count: {3}", kvp.Key.Key2, kvp.Key.Key1, kvp.Key.Key3, kvp.Value == null ? "null" : kvp.Value.Count().ToString());
                }
                _dataModel.DumpData(sb);
            }
            Log.Write(LogDictionary.Category.CcspAdapter, sb.ToString());
        }

        /// <summary>
        /// Writes the adapter's own state first, then the client dump, then asks every helper to
        /// dump itself.
        /// </summary>
        public void Dump()
        {
            DumpData();
            Log.Write(LogDictionary.Category.CcspAdapter, _ccspClient.Dump());
            _systemDiscoveryHelper.Dump();
            _deviceDiscoveryHelper.Dump();
            _parameterTreeBuildHelper.Dump();
            _parameterDiscoveryHelper.Dump();
            _presetDiscoveryHelper.Dump();
            _alarmDiscoveryHelper.Dump();
            _methodCallHelper.Dump();
            _alarmTopologyDiscoveryHelper.Dump();
            _parameterSyncSetHelper.Dump();
        }

        //indicate Client port number 
        public CcspAdapter(int port)
        {
            // Events are hooked before the helpers are built, so notifications from the client and
            // the services reach this adapter from the first request onward.
            _ccspClient = new CcspClient(port);
            _ccspClient.ConnectionStatusChanged += this.OnConnectionStatusChanged;
            _ccspClient.PropertyChanged += OnPropertyChanged;

            _httpRequestService.OnHttpGetResourceResponsed += OnHttpGetResourceRequestResponsed;
            _httpRequestService.OnHttpPostResourceResponsed += OnHttpPostResourceRequestResponsed;

            _dynamicXapLoader.OnLoadXapCompleted += OnLoadXapRequestResponsed;

            // Every helper shares the same data model and client, and reports back through one of
            // the On...Completed methods below. The system discovery and method call helpers get
            // no error callback; all the others report failures through OnQueryError.
            _systemDiscoveryHelper = new CcspSystemDiscoveryHelper(_dataModel, _ccspClient, OnSystemDiscoveryCompleted);
            _deviceDiscoveryHelper = new CcspDeviceDiscoveryHelper(_dataModel, _ccspClient, OnDeviceQueryCompleted, OnQueryError);
            _parameterTreeBuildHelper = new CcspParameterTreeBuildHelper(_dataModel, _ccspClient, OnParameterTreeQueryCompleted, OnQueryError);
            _parameterDiscoveryHelper = new CcspParameterDiscoveryHelper(_dataModel, _ccspClient, OnParameterQueryCompleted, OnQueryError);
            _parameterSyncSetHelper = new CcspParameterSyncSetHelper(_dataModel, _ccspClient, OnParameterSyncSetCompleted, OnQueryError);
            _alarmTopologyDiscoveryHelper = new CcspAlarmTopologyDiscoveryHelper(_dataModel, _ccspClient, OnAlarmTopologyQueryCompleted, OnQueryError);
            _alarmDiscoveryHelper = new CcspAlarmDiscoveryHelper(_dataModel, _ccspClient, OnAlarmQueryCompleted, OnQueryError);
            _presetDiscoveryHelper = new CcspPresetDiscoveryHelper(_dataModel, _ccspClient, OnPresetQueryCompleted, OnQueryError);
            _methodCallHelper = new CcspMethodCallHelper(_dataModel, _ccspClient, OnMethodCallCompleted);

            //register probe to allow runtime check of some information
            Log.AddProbe(LogDictionary.Category.CcspAdapter.ToString(), this);
        }

        /// <summary>
        /// The session only holds the callbacks; SendResponse later calls them through rc.Rs for
        /// contexts that have no V1 Callback, tagging each result with this session id.
        /// </summary>
        public IRequestSession CreateRequestSession(ResponseCallback2 callback, ResponseErrorCallback onError)
        {
            // The counter is static, so session ids are unique across all adapter instances. The
            // zero check keeps 0 out after int wraparound; it reads the increment's own result.
            int sessionId = Interlocked.Increment(ref _sessionIdCounter);
            if (sessionId == 0)
            {
                sessionId = Interlocked.Increment(ref _sessionIdCounter);
            }
            return new RequestSession(sessionId, callback, onError);
        }

        // indicates the data source is requesting a list of request actions.
        public void Request(List<RequestContext> rcList)
        {
            // Each context is handled on its own, so duplicates inside one list simply join the
            // same queue entry.
            foreach(RequestContext rc in rcList)
            {
                Request(rc);
            }
        }

        // indicates the data source is requesting a new action
        public void Request(RequestContext rc)
        {
            // Null contexts and contexts without arguments are dropped without a reply, and
            // request types missing from the switch also get no reply.
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            switch (rc.Argument.RequestType)
            {
                case RequestType.Connect:
                    HandleRequestTypeConnect(rc); break;
                case RequestType.Device:
                    HandleRequestTypeDevice(rc); break;
                case RequestType.Parameter:
                    HandleRequestTypeParameter(rc); break;
                case RequestType.ParameterSyncSet:
                    HandleRequestParameterSyncSet(rc); break;
                case RequestType.ParameterTree:
                    HandleRequestTypeParameterTree(rc); break;
                case RequestType.MonitorObject:
                    HandleRequestMonitorObject(rc); break;
                case RequestType.SystemTopology:
                    HandleRequestTypeSystemDiscovery(rc); break;
                case RequestType.AlarmTopology:
                    HandleRequestTypeAlarmTopologyDiscovery(rc); break;
                case RequestType.Alarm:
                    HandleRequestTypeAlarmDiscovery(rc); break;
                case RequestType.HttpGetResource:
                    HandleRequestTypeHttpGetResource(rc); break;
                case RequestType.HttpPostResource:
                    HandleRequestTypeHttpPostResource(rc); break;
                case RequestType.Preset:
                    HandleRequestTypePreset(rc); break;
                case RequestType.Method:
                    HandleRequestTypeMethod(rc); break;
                case RequestType.LoadXap:
                    HandleRequestTypeLoadXap(rc); break;
            }
        }

        /// <summary>
        /// Handle Connect request to connect to CCS-P server
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeConnect(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            // When already connected, the shared _connection object is returned at once. Otherwise
            // the return value of QueueRequest is not checked, so every waiting connect request
            // calls Connect again; OnConnectionStatusChanged later answers all queued contexts for
            // the uri it reports.
            if (_connection.IsConnected)   // connection has been established
            {
                SendResponse(rc, _connection, rc.UserToken);
            }
            else
            {
                QueueRequest(rc);                   // queue connect request (so multiple clients requesting connection will be get response)
                _uri = rc.Argument.Uri;             // record uri for the connect request
                _ccspClient.Connect(rc.Argument.Uri);
            }
        }

        /// <summary>
        /// Handle System Discovery request to query elements of the system tree.
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeSystemDiscovery(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            // Return the pre-built system tree directly if it is available.   
            ObjectIdTree sysTree = _dataModel.Retrieve<ObjectIdTree>(string.Empty); 
            // A null tree means no full discovery has finished. Only the first such request starts
            // the helper, and OnSystemDiscoveryCompleted answers all of them once a tree with a
            // one-level root arrives.
            if (sysTree == null)
            {
                if (QueueRequest(rc))
                {
                    _systemDiscoveryHelper.Execute(rc.Argument.Uri);
                }
            }
            else
            {
                SendResponse(rc, sysTree, rc.UserToken);
            }
        }

        /// <summary>
        /// Handle Device discovery request to query information about a specific device. 
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeDevice(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            Ccsp.Devices.Device device = _dataModel.Retrieve<Ccsp.Devices.Device>(rc.Argument.Uri);
            // A device that exists but has not finished its query is treated like a missing one,
            // so the request waits for the running or a new discovery.
            if (device != null && device.QueryCompleted)   // return the existing device model if available
            {
                // An inactive device is answered with a null result rather than an error, so V2
                // sessions see it through OnResponseCompleted, not OnResponseError.
                SendResponse(rc, device.State == DeviceState.InActive ? null : device, rc.UserToken);
            }
            else if (QueueRequest(rc))     // deferr the processing of request if its response not ready yet.
            {
                _deviceDiscoveryHelper.Execute(rc.Argument.Uri);
            }
        }

        /// <summary>
        /// Handle Parameter tree request to query the parameter folder tree of a specific device. 
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeParameterTree(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            Ccsp.Devices.Device device = _dataModel.Retrieve<Ccsp.Devices.Device>(rc.Argument.Uri);
            if (device == null)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
            }
            else if (device.State == DeviceState.InActive)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
            }
            else
            {
                // The folder tree is kept on the device once built, so only the first request for
                // a device reaches the build helper.
                if (device.ParameterFolderTree != null)   // return the previously built parameter tree
                {
                    SendResponse(rc, device.ParameterFolderTree, rc.UserToken);
                }
                else if (QueueRequest(rc))     // deferr the processing of request if its response not ready yet.
                {
                    // Arg1 is passed on only when it is a string; any other value reaches the
                    // helper as null.
                    _parameterTreeBuildHelper.Execute(rc.Argument.Uri, rc.Argument.Arg1 as string );
                }
            }
        }

        /// <summary>
        /// Handle Parameter discovery request to query information about a specific parameter in the system. 
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeParameter(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }

            object parentObject = null;
            Ccsp.Parameters.Parameter prm = _dataModel.Retrieve<Ccsp.Parameters.Parameter>(rc.Argument.Uri, out parentObject);   // get parameter and parent device
            Ccsp.Devices.Device device = parentObject as Ccsp.Devices.Device;
            if (device == null)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
            }
            else if (device.State == DeviceState.InActive)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
            }
            else
            {
                // The Arg1 test reads as "Arg1 is not a bool, or is false", so only Arg1 == true
                // forces a fresh query. For cached tables, one still being queried is only queued,
                // and one marked Complete falls through, is removed, and is queried again.
                if (prm != null)    // if it is or has been discovered or discovering
                {
                    object param = rc.Argument.Arg1; //Optional bool value to force issuing query again and return newly retrieved info.
                    if (param is bool == false || (param is bool && (bool)param == false))
                    {
                        if (!(prm is Ccsp.Parameters.ParameterTable))  // do not use existing table data as table may keep growing
                        {
                            SendResponse(rc, prm, rc.UserToken);
                            return;
                        }
                        else if ((prm as Ccsp.Parameters.ParameterTable).TableQueryStatus != Ccsp.Parameters.ParameterTable.QueryStatus.Complete)
                        {
                            QueueRequest(rc); // cache the request until the table is complete or exception happens
                            return;
                        }
                    }
                    // Removing the cached parameter makes the helper rebuild it and makes later
                    // lookups miss until the new result is stored.
                    _dataModel.Remove<Ccsp.Parameters.Parameter>(rc.Argument.Uri); // invalidate
                }
                //Either prm == null or the parameter already discovered/discovering to the model
                //Execute a new request.
                if (QueueRequest(rc))     // defer the processing of request if its response is not ready yet.
                {
                    // The parent device uri comes from the model lookup above, so the helper knows
                    // which device the parameter belongs to.
                    _parameterDiscoveryHelper.Execute(rc.Argument.Uri, device.Uri );
                }
            }
        }

        /// <summary>
        /// Handle Parameter sync set request to apply a name/value pair to server side synchronously. 
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestParameterSyncSet(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }

            object parentObject = null;
            Ccsp.Parameters.Parameter prm = _dataModel.Retrieve<Ccsp.Parameters.Parameter>(rc.Argument.Uri, out parentObject);   // get parameter and parent device
            Ccsp.Devices.Device device = parentObject as Ccsp.Devices.Device;
            if (device == null)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
            }
            else if (device.State == DeviceState.InActive)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
            }
            else
            {
                // The value to apply travels in Arg1. The reply from OnParameterSyncSetCompleted
                // carries a null result, so callers learn only that the set finished.
                if (QueueRequest(rc))     // defer the processing of request if its response is not ready yet.
                {
                    _parameterSyncSetHelper.Execute(rc.Argument.Uri, rc.Argument.Arg1);
                }
            }
        }

        /// <summary>
        /// Handle Preset request to get Preset list or Apply a Preset Item.
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypePreset(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(rc.Argument.Command))
            {
                SendResponse(rc, new CcspError(ErrorMessage.PresetCmdNotFound), rc.UserToken);
            }
            else
            {
                Ccsp.Devices.Device device = _dataModel.Retrieve<Ccsp.Devices.Device>(rc.Argument.Uri);
                if (device == null)
                {
                    SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
                }
                else if (device.State == DeviceState.InActive)
                {
                    SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
                }
                else
                {
                    // Only a List command with no Arg1 can be answered from cache; a List with an
                    // argument and every other command always go to the helper.
                    if (rc.Argument.Command == PresetCommand.List && rc.Argument.Arg1 == null)  // return info from cache i.e. preset only query
                    {
                        PresetList presetList = _dataModel.Retrieve<PresetList>(rc.Argument.Uri);
                        if (presetList != null)
                        {
                            SendResponse(rc, presetList, rc.UserToken);
                            return;
                        }
                    }
                    
                    // The queue key includes the command, so a List and an apply on the same uri
                    // are tracked and answered separately.
                    if (QueueRequest(rc))     // defer processing
                    {
                        _presetDiscoveryHelper.Execute(device.Uri, rc.Argument.Uri, rc.Argument.Command, rc.Argument.Arg1);
                    }
                }
            }
        }

        /// <summary>
        /// Handle Method Call request to execute a method
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeMethod(RequestContext rc)
        {
            // A missing command is reported as MethodNameNotFound; the same check also covers a
            // missing context or argument.
            if (rc == null || rc.Argument == null ||
                string.IsNullOrEmpty(rc.Argument.Command))
            {
                SendResponse(rc, new CcspError(ErrorMessage.MethodNameNotFound), rc.UserToken);
            }
            else
            {
                Ccsp.Devices.Device device = _dataModel.Retrieve<Ccsp.Devices.Device>(rc.Argument.Uri);
                if (device == null)
                {
                    SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
                }
                else if (device.State == DeviceState.InActive)
                {
                    SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
                }
                else
                {
                    if (QueueRequest(rc))     // defer processing
                    {
                        _methodCallHelper.Execute(rc.Argument.Uri, rc.Argument.Command, rc.Argument.Arg1);
                    }
                }
            }
        }

        private void HandleRequestMonitorObject(RequestContext rc)
        {
            // Arg1 is cast to NotificationType, and only the Alarm type is answered, with the
            // single shared _alarmMonitor. Other types get no reply.
            if (rc.Argument.Arg1 == null) return;

            if((NotificationType)rc.Argument.Arg1 == NotificationType.Alarm)
            {
                SendResponse(rc, _alarmMonitor, rc.UserToken);
            }
        }

        /// <summary>
        /// Handle Alarm Topo discovery request to query information on what alarms are defined on a device
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeAlarmTopologyDiscovery(RequestContext rc)
        {
            Ccsp.Devices.Device device = _dataModel.Retrieve<Ccsp.Devices.Device>(rc.Argument.Uri);
            if (device == null)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
            }
            else if (device.State == DeviceState.InActive)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
            }
            else
            {
                // The alarms are copied out of AlarmMap into a new list, so the caller gets its
                // own list and not the device's map.
                if (device.QueryAlarmTopologyCompleted) // return existing info
                {
                    List<IAlarm> alarmList = new List<IAlarm>();
                    for(int i = 0; i < device.AlarmMap.Count(); ++i)
                    {
                        alarmList.Add(device.AlarmMap.ElementAt(i).Value);
                    }
                    SendResponse(rc, alarmList, rc.UserToken);
                }
                else if (QueueRequest(rc))     // defer the processing of request if its response is not ready yet.
                {
                    _alarmTopologyDiscoveryHelper.Execute(device.Uri);
                }
            }
        }

        /// <summary>
        /// Handle Alarm discovery request to query individual alarm on a device
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeAlarmDiscovery(RequestContext rc)
        {
            object parentObject = null;
            Ccsp.Alarms.Alarm alarm = _dataModel.Retrieve<Ccsp.Alarms.Alarm>(rc.Argument.Uri, out parentObject);
            Ccsp.Devices.Device device = parentObject as Ccsp.Devices.Device;
            if (device == null)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
            }
            else if (device.State == DeviceState.InActive)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
            }
            else if (!device.QueryAlarmTopologyCompleted)
            {
                // Alarm discovery depends on the alarm topology, so it is refused until that
                // topology has been queried for the device.
                SendResponse(rc, new CcspError(ErrorMessage.AlarmTopologyNotAvailable), rc.UserToken);
            }
            else
            {
                // A cached alarm is answered here; any other is queried.
                if (alarm != null && alarm.QueryCompleted)
                {
                    SendResponse(rc, alarm, rc.UserToken);
                }
                else if (QueueRequest(rc))     // defer the processing of request if its response is not ready yet.
                {
                    _alarmDiscoveryHelper.Execute(device.Uri, rc.Argument.Uri);
                }
            }
        }

        private void HandleRequestTypeHttpGetResource(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            // Arg1 must carry the device whose resource is wanted. Without it the request is
            // dropped with no reply.
            Ccsp.Devices.Device device = rc.Argument.Arg1 as Ccsp.Devices.Device;
            if (device == null)
            {
                return;
            }
            Ccsp.Devices.Device deviceModel = _dataModel.Retrieve<Ccsp.Devices.Device>(device.Uri);
            if (deviceModel == null)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
            }
            else if (deviceModel.State == DeviceState.InActive)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
            }
            else
            {
                // The model key joins the device uri and the requested path. For a device uri D
                // and a path res it is "D/res". The queue key is still rc.Argument.Uri alone.
                string resourceKey = device.Uri + '/' + rc.Argument.Uri;
                Resource resource = _dataModel.Retrieve<Resource>(resourceKey);
                // A stored HttpError counts as no data, so a failed download is retried on the
                // next request.
                if (resource != null && resource.Data != null && !(resource.Data is HttpError))  // return from existing resource 
                {
                    SendResponse(rc, resource.Data, rc.UserToken);
                }
                else if (QueueRequest(rc))     // deferr the processing of request if its response not ready yet.
                {
                    // An empty Resource is stored before the download starts, so
                    // OnHttpGetResourceRequestResponsed has an entry to update with the response.
                    _dataModel.Add(resourceKey, new Resource());  // initialize a new resource
                    _httpRequestService.DownloadResource(resourceKey);
                }
            }

        }

        /// <summary>
        /// Handle Http post request to upload a resource
        /// </summary>
        /// <param name="rc"></param>
        private void HandleRequestTypeHttpPostResource(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            if (QueueRequest(rc))
            {
                // Arg1 is passed as the upload content only when it is a string. The reply comes
                // through OnHttpPostResourceRequestResponsed, matched by this same uri.
                _httpRequestService.UploadResource(rc.Argument.Uri, rc.Argument.Arg1 as string, null);
            }
        }

        private void HandleRequestTypeLoadXap(RequestContext rc)
        {
            if (rc == null || rc.Argument == null)
            {
                return;
            }
            Ccsp.Devices.Device device = rc.Argument.Arg1 as Ccsp.Devices.Device;
            if (device == null)
            {
                return;
            }
            Ccsp.Devices.Device deviceModel = _dataModel.Retrieve<Ccsp.Devices.Device>(device.Uri);
            if (deviceModel == null)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceNotFound), rc.UserToken);
            }
            else if (deviceModel.State == DeviceState.InActive)
            {
                SendResponse(rc, new CcspError(ErrorMessage.DeviceInactive), rc.UserToken);
            }
            else
            {
                string resourceKey = device.Uri + '/' + rc.Argument.Uri;
                Resource resource = _dataModel.Retrieve<Resource>(resourceKey);
                // Here any stored Exception counts as a failed load and triggers a new load, where
                // the GET path tests only for HttpError.
                if (resource != null && resource.Data != null && !(resource.Data is Exception))  // return from existing resource 
                {
                    SendResponse(rc, resource.Data, rc.UserToken);
                }
                else if (QueueRequest(rc))     // deferr the processing of request if its response not ready yet.
                {
                    _dataModel.Add(resourceKey, new Resource());  // initialize a new resource
                    _dynamicXapLoader.Execute(resourceKey);
                }
            }
        }

        /// <summary>
        /// Queue the request to a queue. Avoid duplicate requests
        /// </summary>
        /// <param name="rc"></param>
        /// <returns>True if it is a new request</returns>
        private bool QueueRequest(RequestContext rc)
        {
            // A key already in the map, even one with a null list, makes this return false. The
            // caller then skips starting the helper, and the context waits for the answer of the
            // request already in flight.
            lock (_requestMap)
            {
                MultiKey<string, RequestType, string> key = new MultiKey<string, RequestType, string>(rc.Argument.Uri, rc.Argument.RequestType, rc.Argument.Command);
                List<RequestContext> rcList = null ;
                if (_requestMap.TryGetValue(key, out rcList))
                {
                    if (rcList != null)
                    {
                        rcList.Add(rc);  
                    }
                    return false;
                }
                rcList = new List<RequestContext>();
                _requestMap.Add(key, rcList);
                rcList.Add(rc);
                return true;
            }
        }

        /// <summary>
        /// Remove the request when it is cacelled by its client.
        /// </summary>
        /// <param name="userToken"></param>
        public void CancelRequest(object userToken)
        {
            // Tokens are compared by reference. Lists that end up empty stay in the map, so a new
            // request for the same key still waits for the pending reply, which then removes the
            // key.
            lock (_requestMap)
            {
                foreach(KeyValuePair<MultiKey<string,RequestType,string>, List<RequestContext>> kvp in _requestMap)
                {
                    kvp.Value.RemoveAll(p => p.UserToken == userToken);
                }
            }
        }

        /// <summary>
        /// Sends response corresponding request
        /// </summary>
        /// <param name="rt">Request Type</param>
        /// <param name="uri">Request URI</param>
        /// <param name="response">Response Object</param>
        /// <returns></returns>
        private void SendResponse(RequestType rt, string uri, object response)
        {
            SendResponse(rt, uri, null, response);
        }

        /// <summary>
        /// Answers every context queued under the key and then removes the key, because every
        /// context in the list is added to the completed list. A reply for a key that is not in the
        /// map is ignored.
        /// </summary>
        private void SendResponse(RequestType rt, string uri, string command, object result)
        {
            List<RequestContext> completedRequestList = null;
            lock (_requestMap)
            {
                MultiKey<string,RequestType,string> key = new MultiKey<string, RequestType, string>(uri, rt, command);
                List<RequestContext> rcList = null;
                if (_requestMap.TryGetValue(key, out rcList) == false)
                {
                    return; // connect response
                }
                if (rcList == null)
                {
                    _requestMap.Remove(key);
                    return;
                }
                foreach (RequestContext rc in rcList)
                {
                    if (rc.Callback != null)   // V1 callback
                    {
                        // Copies are taken so the delegate, which runs later on the dispatcher,
                        // uses this context's values.
                        RequestContext currentContext = rc;
                        RequestArguments currentArguments = rc.Argument;
                        object currentResponse = result;

                        Application.Current.Dispatcher.BeginInvoke(delegate
                        {
                            currentContext.Callback(currentArguments, currentResponse, currentContext.UserToken);
                        });
                    }
                    else if (rc.Rs != null)
                    {
                        // Exceptions go to OnResponseError and every other result, null included,
                        // goes to OnResponseCompleted. V1 callbacks get either kind as a plain
                        // object.
                        if (result is Exception)
                        {
                            if (rc.Rs.OnResponseError != null)
                            {
                                Application.Current.Dispatcher.BeginInvoke(delegate
                                {
                                    rc.Rs.OnResponseError(rc.Argument, result as Exception);
                                });
                            }
                        }
                        else    // result is good 
                        {
                            if (rc.Rs.OnResponseCompleted != null)
                            {
                                Application.Current.Dispatcher.BeginInvoke(delegate
                                {
                                    rc.Rs.OnResponseCompleted(rc.Argument, new Response(rc.Rs.SessionId, result));
                                });
                            }
                        }
                    }

                    // Completed contexts are collected first and removed after the loop, because
                    // rcList cannot change while it is being enumerated.
                    if (completedRequestList == null)
                    {
                        completedRequestList = new List<RequestContext>();
                    }
                    completedRequestList.Add(rc);
                }

                // Remove response-ed requests
                if (completedRequestList != null)
                {
                    foreach(RequestContext rc in completedRequestList)
                    {
                        rcList.Remove(rc);
                    }
                }
                // Removing the emptied key lets the next identical request start a fresh query
                // instead of waiting on this one.
                if (rcList.Count == 0)
                {
                    _requestMap.Remove(key);
                }
            }
        }

        private void SendResponse( RequestContext rc, object result, object token)
        {
            // Replies to a single context without touching _requestMap. It is used when the answer
            // is already known while the request is being handled, and uses the same dispatcher
            // and V1/V2 routing as the queued path.
            if (rc.Callback != null)   // V1 callback
            {
                Application.Current.Dispatcher.BeginInvoke(delegate
                {
                    rc.Callback(rc.Argument, result, token);
                });
            }
            else if (rc.Rs != null)
            {
                if (result is Exception)
                {
                    if (rc.Rs.OnResponseError != null)
                    {
                        Application.Current.Dispatcher.BeginInvoke(delegate
                        {
                            rc.Rs.OnResponseError(rc.Argument, result as Exception);
                        });
                    }
                }
                else    // result is good 
                {
                    if (rc.Rs.OnResponseCompleted != null)
                    {
                        Application.Current.Dispatcher.BeginInvoke(delegate
                        {
                            rc.Rs.OnResponseCompleted(rc.Argument, new Response(rc.Rs.SessionId, result));
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Assigns a value (or adjusts it relatively) to the property of an object.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="value"></param>
        /// <param name="isRelativeValueChange"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public bool Assign(string uri, object value, bool isRelativeValueChange, string propertyName = null)
        {
            // Without a property name, the property type comes from the value's runtime type. With
            // a name, CcspDictionary maps it and the value type is not checked here.
            if (value == null)
            {
                throw new ArgumentException("value cannot be null", "value");
            }
            PropType propType;
            if (propertyName == null)
            {
                if (isRelativeValueChange)
                {
                    // Relative changes accept only short or int, so an adjust by a bool or string
                    // throws before anything is sent.
                    if (value is short || value is int)
                    {
                        propType = PropType.INTVALUE;
                    }
                    else
                    {
                        throw new ArgumentException("Type of value not supported", "value");
                    }
                }
                else if (value is bool || value is short || value is int)
                {
                    propType = PropType.INTVALUE;
                }
                else if (value is string || value is byte[])
                {
                    propType = PropType.STRVALUE;
                }
                else if (value is Ccsp.Parameters.KeyedString)
                {
                    // A KeyedString is sent as its integer key. For example, a KeyedString with
                    // Key 3 is sent as INTVALUE 3.
                    value = (value as Ccsp.Parameters.KeyedString).Key;
                    propType = PropType.INTVALUE;
                }
                else
                {
                    throw new ArgumentException("Type of value not supported", "value");
                }
            }
            else
            {
                propType = CcspDictionary.StrToProp(propertyName);
            }

            if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
            {
                Log.Write(LogDictionary.Category.CcspAdapter, string.Format("Assign()-> Uri = [{0}], Value = [{1}]", uri, value.ToString()));
            }
            string[] uriArray = CcspUriParser.ToArray(uri);
            // Each send gets a new transaction id from the client. The result is whether Send
            // accepted the command; the server's reply arrives later through OnAssignCompleted.
            CmdType cmdType = isRelativeValueChange ? CmdType.Adjust : CmdType.Assign;
            int transactionId = _ccspClient.NewTransactionId();
            return _ccspClient.Send(transactionId, uriArray, cmdType, propType, value, OnAssignCompleted);
        }

        /// <summary>
        /// Queries a property of an object.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public bool Poll(string uri, string propertyName)
        {
            // Sends a Query with no value. The reply goes through OnPollCompleted into
            // UpdatePropertyInformation with forced update.
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentException("Missing propery to poll at {0}", uri);
            }
            PropType propType = CcspDictionary.StrToProp(propertyName);
            string[] uriArray = CcspUriParser.ToArray(uri);
            int transactionId = _ccspClient.NewTransactionId();
            return _ccspClient.Send(transactionId, uriArray, CmdType.Query, propType, null, OnPollCompleted);
        }

        public void Terminate()
        {
            // Marks the shared connection as down, so a later Connect request is queued and calls
            // Connect instead of being answered as already connected.
            _ccspClient.Terminate();
            _connection.SetConnection(false);
        }

        /// <summary>
        /// Discovers the part of the system tree below the closest known node of the object id.
        /// </summary>
        /// <param name="oidArray"></param>
        /// <returns>True if a discovery was issued</returns>
        private bool QuerySubtreeTopology(int[] oidArray)
        {
            // Discovers exactly one level below the closest known node. Example: oidArray
            // {1,2,3,4} with a closest node at {1,2} builds "1.2.3" and discovers _uri + ":1.2.3".
            // The result is merged in OnSystemDiscoveryCompleted.
            ObjectIdTree sysTree = _dataModel.Retrieve<ObjectIdTree>(string.Empty);
            if (sysTree == null)
            {
                Log.Write(LogDictionary.Category.CcspAdapter, "QuerySubtreeTopology()-> : 1 System tree is null");
                return false;
            }

            ObjectIdTreeNode closestNode = sysTree.FindClosestNode(oidArray);
            if (oidArray.Length - closestNode.AbsoluteObjectId.Length >= 1)
            {
                // The first part comes from the closest node, and the rest are taken from oidArray
                // up to one position past the node's depth.
                string objectId = closestNode.AbsoluteObjectId[0].ToString();
                for (int i = 1; i < closestNode.AbsoluteObjectId.Length + 1; i++)
                {
                    objectId = objectId + "." + oidArray[i].ToString();
                }
                string subtreeUri = _uri + ":" + objectId;
                _systemDiscoveryHelper.Execute(subtreeUri);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Updates the system tree node of a device, or discovers the missing part of the tree.
        /// </summary>
        /// <param name="device"></param>
        private void UpdateOrDiscoverSystemTreeNode(IDevice device)
        {
            // Without a system tree there is nothing to attach to, so the device is left out of
            // the tree until a full discovery stores one.
            ObjectIdTree sysTree = _dataModel.Retrieve<ObjectIdTree>(string.Empty);
            if (sysTree == null)
            {
                return;
            }

            // The second part of the parsed device uri holds the dotted object id. Each part must
            // parse as an int, or int.Parse throws.
            string[] oidStringArray = CcspUriParser.ToArray(device.Uri)[1].Split('.');
            int[] oidArray = new int[oidStringArray.Length];
            for (int i = 0; i < oidStringArray.Length; i++)
            {
                oidArray[i] = int.Parse(oidStringArray[i]);
            }

            Action updateAction = delegate
            {
                // Runs on the dispatcher. If more than one level is missing, the device cannot be
                // attached yet and the gap is discovered instead. Example: oid {1,0,5,2} with a
                // closest node of length 2 queries the subtree, while a closest node of length 3
                // adds or updates the device node directly.
                ObjectIdTreeNode closestNode = sysTree.FindClosestNode(oidArray);
                if (oidArray.Length - closestNode.AbsoluteObjectId.Length > 1)
                {
                    QuerySubtreeTopology(oidArray);
                    return;
                }
                sysTree.AddOrUpdate(oidArray, ObjectType.Device, device.Name, device);
            };
            Application.Current.Dispatcher.BeginInvoke(updateAction);
        }

        /// <summary>
        /// Gets called when a query fails. Dispatch to proper request based on uri.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="error"></param>
        private void OnQueryError(string uri, RequestType rt, string command, Exception error)
        {
            // The error goes through the queued path, so every context waiting on that uri, type
            // and command gets it through its error callback.
            SendResponse(rt, uri, command, error);
        }

        #region Event from CcspClient

        /// <summary>
        /// Handle connection status change
        /// </summary>
        /// <param name="isConnected"></param>
        private void OnConnectionStatusChanged(string uri, bool isConnected, string message)
        {
            // The connection object is shared, so every queued requester and every later caller
            // sees the same updated status and message.
            _connection.SetConnection(isConnected);
            _connection.SetMessage(message);
            SendResponse(RequestType.Connect, uri, _connection);
        }

        /// <summary>
        /// Handle the completion of system discovery
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="discoveryResult"></param>
        private void OnSystemDiscoveryCompleted(string uri, SystemDiscoveryResult discoveryResult)
        {
            // Known devices are placed into the new tree directly. Unknown ones are collected and
            // discovered after the loop, so the tree is complete for known devices before any new
            // query starts.
            if (discoveryResult == null)
            {
                return;
            }
            ObjectIdTree tree = discoveryResult.Tree;
            List<string> queryUriList = null;
            foreach(DeviceQuery deviceQuery in discoveryResult.QueryList)
            {
                Ccsp.Devices.Device device = _dataModel.Retrieve<Ccsp.Devices.Device>(deviceQuery.Uri);
                if (device == null)
                {
                    if (queryUriList == null)
                    {
                        queryUriList = new List<string>(discoveryResult.QueryList.Count());
                    }
                    queryUriList.Add(deviceQuery.Uri);
                }
                else
                {
                    if (device.State == DeviceState.InActive)
                    {
                        // A known inactive device is cut from the tree instead of being shown.
                        tree.Remove(deviceQuery.AbsoluteObjectId);
                    }
                    else
                    {
                        tree.Find(deviceQuery.AbsoluteObjectId).Value = device;
                    }
                }
            }
            if (queryUriList != null)
            {
                foreach (string deviceUri in queryUriList)
                {
                    _deviceDiscoveryHelper.Execute(deviceUri);
                }
            }
            // A root id of length one marks a full system discovery. Only that case is stored and
            // answered; subtree results from QuerySubtreeTopology have no queued request.
            if (tree.Root.AbsoluteObjectId.Length == 1)
            {
                _dataModel.Update<ObjectIdTree>(uri, tree);
                IObjectIdTree sysTree = _dataModel.Retrieve<ObjectIdTree>(string.Empty);
                SendResponse(RequestType.SystemTopology, uri, sysTree);
            }
            else
            {
                ObjectIdTree sysTree = _dataModel.Retrieve<ObjectIdTree>(string.Empty);
                ObjectIdTree subTree = tree;    // Make the variable local for captureing.
                // Subtree results are merged into the stored tree on the dispatcher, where the
                // other tree updates run.
                Action updateAction = delegate
                {
                    sysTree.Add(subTree.Root as ObjectIdTreeNode);
                };
                Application.Current.Dispatcher.BeginInvoke(updateAction);
            }
        }

        /// <summary>
        /// Handle the completion of device discovery
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="device"></param>
        private void OnDeviceQueryCompleted(string uri, IDevice device)
        {
            // Waiting requesters are answered first; then the device's place in the system tree is
            // updated or discovered on the dispatcher.
            SendResponse(RequestType.Device, uri, device);
            UpdateOrDiscoverSystemTreeNode(device);     // Update or Discover System Tree node of the device added/updated
        }
        /// <summary>
        /// Handle the completion of param tree building
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="treeNode"></param>
        private void OnParameterTreeQueryCompleted(string uri, TreeNode<ParameterFolder> treeNode)
        {
            SendResponse(RequestType.ParameterTree, uri, treeNode);
        }

        /// <summary>
        /// Handle the completion of parameter discovery
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="parameter"></param>
        private void OnParameterQueryCompleted(string uri, IParameter parameter)
        {
            SendResponse(RequestType.Parameter, uri, parameter);
        }

        /// <summary>
        /// Handle the completion of alarm topology discovery
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="alarmList"></param>
        private void OnAlarmTopologyQueryCompleted(string uri, RequestType rt, List<IAlarm> alarmList)
        {
            SendResponse(rt, uri, alarmList);
        }

        /// <summary>
        /// Handle the completion of alarm discovery
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="alarm"></param>
        private void OnAlarmQueryCompleted(string uri, RequestType rt, IAlarm alarm)
        {
            SendResponse(rt, uri, alarm);
        }

        /// <summary>
        /// Handle the completion of preset query
        /// </summary>
        /// <param name="presetUri"></param>
        /// <param name="presetResponse"></param>
        private void OnPresetQueryCompleted(string presetUri, string command, object presetResponse)
        {
            SendResponse(RequestType.Preset, presetUri, command, presetResponse);
        }

        /// <summary>
        /// Handle the completion of method call
        /// </summary>
        /// <param name="deviceUri"></param>
        /// <param name="command"></param>
        private void OnMethodCallCompleted(string deviceUri, string command, object methodCallResponse)
        {
            SendResponse(RequestType.Method, deviceUri, command, methodCallResponse);
        }

        /// <summary>
        /// Handle the completion of ParameterSyncSet
        /// </summary>
        /// <param name="paramUri"></param>
        private void OnParameterSyncSetCompleted(string paramUri)
        {
            // Sync sets carry no command in their key, so the null command here matches the queued
            // request.
            SendResponse(RequestType.ParameterSyncSet, paramUri, null);
        }

        private void OnPropertyChanged(string uri, PropertyDictionary properties, int transactionId)
        {
            // Unsolicited changes are not forced, so the Xc Status handling in
            // UpdatePropertyInformation may apply.
            UpdatePropertyInformation(uri, properties, false);
        }

        private void UpdatePropertyInformation(string uri, PropertyDictionary properties, bool bForceUpdate = false)
        {
            // Both values are read with TryGetValue, so missing keys leave oidArr null and intVal
            // at 0. The object type is narrowed to a byte before the cast to ObjType.
            int[] oidArr;
            properties.TryGetValue<int[]>(BindingDictionary.General.AbsoluteObjectId, out oidArr);
            int intVal;
            properties.TryGetValue<int>(PropType.OBJTYPE.ToString(), out intVal);
            ObjType objType = (ObjType)(byte)intVal;
            // Frames are not stored as devices. A frame notification only checks that its node
            // exists in the tree and discovers the subtree if it does not.
            if (objType == ObjType.Frame)
            {
                ObjectIdTree sysTree = _dataModel.Retrieve<ObjectIdTree>(string.Empty);
                if (sysTree == null)
                {
                    Log.Write(LogDictionary.Category.CcspAdapter, "UpdatePropertyInformation()-> : 1 System tree is null");
                    return;
                }

                Action refreshAction = delegate
                {
                    IObjectIdTreeNode node = sysTree.Find(oidArr);
                    if (node == null)
                    {
                        QuerySubtreeTopology(oidArr);
                    }
                };

                // If a delete is still pending for this oid, the check is queued on the dispatcher
                // behind that delete, so it does not see the node that is about to be removed.
                if (_pendingDeleteObjectIdTreeNode.Contains(oidArr))
                {
                    Application.Current.Dispatcher.BeginInvoke(refreshAction);
                    return;
                }

                refreshAction();
            }
            else
            {
                DeviceState deviceState;
                // An inactive state removes the node and its subtree on the dispatcher. This
                // method then goes on to the device update below with the same notification.
                if (properties.TryGetValue<DeviceState>(BindingDictionary.Device.State, out deviceState) && deviceState == DeviceState.InActive)
                {
                    // The top level object (1.0.0) becoming inactive means the server is inactive.
                    if (oidArr.Length == 3 && oidArr[0] == 1 && oidArr[1] == 0 && oidArr[2] == 0)
                    {
                        throw new LocalSocketException("CCS-P Server is inactive.");
                    }

                    ObjectIdTree sysTree = _dataModel.Retrieve<ObjectIdTree>(string.Empty);
                    if (sysTree == null)
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter, "UpdatePropertyInformation()-> : 2 System tree is null");
                        return;
                    }

                    Action deleteAction = delegate
                    {
                        IObjectIdTreeNode deviceTreeNode = sysTree.Find(oidArr);
                        if (deviceTreeNode != null)
                        {
                            sysTree.Remove(oidArr);
                            PropertyDictionary prop = new PropertyDictionary();
                            prop.Add(BindingDictionary.Device.State, DeviceState.InActive);
                            ProcessInactiveTree(deviceTreeNode, prop);
                        }
                        _pendingDeleteObjectIdTreeNode.Remove(oidArr);
                    };

                    // The oid is marked as pending before the delete is dispatched. That way a
                    // later notification for the same object can see that removal is still in
                    // progress. The mark is cleared inside deleteAction, whether or not the node was
                    // found.
                    _pendingDeleteObjectIdTreeNode.Add(oidArr);
                    Application.Current.Dispatcher.BeginInvoke(deleteAction);
                }

                // Update device, alarm, parameter or present.
                Ccsp.Devices.Device device = _dataModel.Retrieve<Ccsp.Devices.Device>(uri);
                // A device not yet in the model is discovered only when the notification reports
                // an active state; all other notifications for it are dropped.
                if (device == null) // discover the object for the 1st time
                {
                    if (IsActiveState(deviceState))
                    {
                        if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                        {
                            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspAdapter:UpdatePropertyInformation()-> Detect device uri = <{0}> becomes active", uri));
                        }
                        _deviceDiscoveryHelper.Execute(uri);
                    }
                    return;
                }
                // A device that goes from inactive back to active while its delete is still queued
                // is rediscovered on the dispatcher, after that delete has removed it.
                if (!IsActiveState(device.State) && IsActiveState(deviceState) && _pendingDeleteObjectIdTreeNode.Contains(oidArr))
                {
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter)) 
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspAdapter:UpdatePropertyInformation()-> Detect device uri = <{0}> becomes active from inactive and deleting is still in progress.", uri));
                    }
                    Action discoverAction = delegate
                    {
                        _deviceDiscoveryHelper.Execute(uri);
                    };
                    Application.Current.Dispatcher.BeginInvoke(discoverAction);
                }

                // Updating Device object
                if (uri == device.Uri)
                {
                    // A notification for the device itself updates both the helper and the model,
                    // then stops.
                    _deviceDiscoveryHelper.Update(uri, properties);
                    _dataModel.Update<Ccsp.Devices.Device>(uri, properties);
                    return;
                }

                // Lengths are compared on the dotted object ids. With device id 1.0.5 (3 parts),
                // 1.0.5.0.7 has 5 parts and is a parameter, table or row. 1.0.5.0.7.2.9 has 7
                // parts and is the cell in column 2, row 9. Shorter ids are ignored.
                if (uri.Contains(device.Uri + ".0"))      // Parameter
                {
                    string[] deviceUriArr = CcspUriParser.ToArray(device.Uri)[1].Split('.');
                    string[] propertyUriArr = CcspUriParser.ToArray(uri)[1].Split('.');
                    if (propertyUriArr.Count() < deviceUriArr.Count() + 2)
                    {
                        return;
                    }

                    if (propertyUriArr.Count() == deviceUriArr.Count() + 2)   // param or table or row
                    {
                        Ccsp.Parameters.Parameter parameter = _dataModel.Retrieve<Ccsp.Parameters.Parameter>(uri);
                        if (parameter != null)
                        {
                            bool fuctionaleip = true;
                            // The Xc Status handling runs only for unforced updates of range
                            // parameters on a device whose ObjectId is 0. When it returns true,
                            // the model is already updated, so the normal Notify is skipped.
                            if (!bForceUpdate && device.ObjectId == 0 && parameter is Ccsp.Parameters.ParameterRange)
                            {
                                fuctionaleip = !ProcessControllerXcStatusValueChange(ref uri, properties, parameter);
                            }
                            if (fuctionaleip)
                            {
                                Ccsp.Parameters.Parameter prm = parameter as Ccsp.Parameters.Parameter;
                                if ((prm != null))
                                {
                                    // The 'N' item of the GUI hint, when present, is passed on as
                                    // the function name together with the other properties.
                                    String s = CcspGuiHintPropertyParser.GetSpecificGuiHintItem(CcspGuiHintPropertyParser.GetGuiHintString(properties), 'N');
                                    if (String.IsNullOrEmpty(s) == false)
                                    {
                                        properties.Add(BindingDictionary.ParameterTable.FunctionName, s);
                                    }
                                    prm.Notify(uri, properties, bForceUpdate);
                                }
                            }
                        }

                        bool isVisible;
                        // Visibility is applied to the device's parameter tree even when the
                        // parameter itself has not been loaded.
                        if (properties.TryGetValue<bool>(BindingDictionary.Parameter.IsVisible, out isVisible))
                        {
                            device.UpdateParameterTreeVisibility(uri, isVisible);
                        }
                        return;
                    }
                    // Key column cells control whether a row exists. Enabling and showing an
                    // unknown row loads it. Hiding or disabling a row deletes it, or defers the
                    // delete while the table is still being queried.
                    if (propertyUriArr.Count() == deviceUriArr.Count() + 4 && objType == ObjType.KeyColumnElem)
                    {
                        //If a table row is disabled or hidden, delete it from the model
                        int rowId = Convert.ToInt32(propertyUriArr[propertyUriArr.Length - 1]);
                        int columnVal = Convert.ToInt32(propertyUriArr[propertyUriArr.Length - 2]);

                        // The table uri is the cell uri with its last two parts (column and row)
                        // cut off. For ...0.7.2.9 it is ...0.7.
                        string tableUri = uri.Substring(0, uri.LastIndexOf('.', uri.LastIndexOf('.') - 1));
                        Ccsp.Parameters.Parameter parameter = _dataModel.Retrieve<Ccsp.Parameters.Parameter>(tableUri);
                        if (parameter != null)
                        {
                            Ccsp.Parameters.ParameterTable table = parameter as Ccsp.Parameters.ParameterTable;
                            if (table != null)
                            {
                                //If a multi-key table row becomes hidden or inactive, delete it.
                                bool isVisible, isEnabled;
                                // Row add or delete is decided only when both flags are present.
                                // Otherwise the notification is a plain cell change and goes to
                                // the else branch.
                                if (properties.TryGetValue<bool>(BindingDictionary.Parameter.IsEnabled, out isEnabled)
                                    && properties.TryGetValue<bool>(BindingDictionary.Parameter.IsVisible, out isVisible))
                                {
                                    if (isEnabled && isVisible)
                                    {
                                        if (!table.HasRowId(rowId))
                                        {
                                            _parameterDiscoveryHelper.ExecuteParameterTableRow(tableUri, rowId, table);
                                        }
                                    }
                                    else
                                    {
                                        // A complete table deletes the row now; a table still
                                        // loading records the id, so the row is dropped after
                                        // loading.
                                        switch (table.TableQueryStatus)
                                        {
                                            case Ccsp.Parameters.ParameterTable.QueryStatus.Complete:
                                                table.DispatchDeleteRow(rowId);
                                                break;
                                            case Ccsp.Parameters.ParameterTable.QueryStatus.QueryingRowTopology:
                                            case Ccsp.Parameters.ParameterTable.QueryStatus.QueryingRow:
                                                table.AddPendingDeleteRowIdList(rowId);
                                                break;
                                            default:
                                                if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                                                {
                                                    Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspAdapter:UpdatePropertyInformation()-> Error: wrong table state<{0}> while deleting rowid<{1}> from uri<{2}>.", table.TableQueryStatus, rowId, uri));
                                                }
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    _parameterDiscoveryHelper.UpdateParameterTableRowCellProperties(uri, properties, bForceUpdate);
                                    table.NotifyCellProperty(columnVal, rowId, properties, bForceUpdate);
                                }
                            }
                        }
                    }
                    else if (propertyUriArr.Count() == deviceUriArr.Count() + 4) // table
                    {
                        // Ordinary cells update the helper's cached row first and then notify the
                        // table, if it is loaded.
                        int rowId = Convert.ToInt32(propertyUriArr[propertyUriArr.Length - 1]);
                        int columnVal = Convert.ToInt32(propertyUriArr[propertyUriArr.Length - 2]);

                        string tableUri = uri.Substring(0, uri.LastIndexOf('.', uri.LastIndexOf('.') - 1));
                        _parameterDiscoveryHelper.UpdateParameterTableRowCellProperties(uri, properties, bForceUpdate);
                        Ccsp.Parameters.Parameter parameter = _dataModel.Retrieve<Ccsp.Parameters.Parameter>(tableUri);
                        if (parameter != null)
                        {
                            Ccsp.Parameters.ParameterTable table = parameter as Ccsp.Parameters.ParameterTable;
                            if (table != null)
                            {
                                table.NotifyCellProperty(columnVal, rowId, properties, bForceUpdate);
                            }
                        }
                    }
                }
                else if (uri.Contains(device.Uri + ".1"))       // Alarm
                {
                    // Alarm notifications for alarms not in the model are logged and dropped;
                    // alarms are created only through discovery.
                    Ccsp.Alarms.Alarm alarm = _dataModel.Retrieve<Ccsp.Alarms.Alarm>(uri);
                    if (alarm == null)
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter, string.Format("UpdatePropertyInformation() -> Error: Didn't find alarm-object {0}", uri));
                        return;
                    }

                    // Alarm active attribute updated to current time if its active, "" if its clear 
                    int newActive = 0;
                    // The issue time is taken locally when the notification arrives, not from the
                    // server. For example, Active 1 stamps the current local time and Active 0
                    // clears it.
                    if (properties.TryGetValue<int>(BindingDictionary.Alarm.Active, out newActive ))
                    {
                        if (newActive == 0) // Alarm cleared
                        {
                            properties.Add(BindingDictionary.Alarm.TimeIssued, string.Empty);
                        }
                        else    // alarm active
                        {
                            properties.Add(BindingDictionary.Alarm.TimeIssued, DateTime.Now.ToString());
                        }
                    }

                    // Alarm hide attribute updated
                    int newFlags = 0;
                    // Bit 0 of Flags sets Hidden. For example, Flags 3 gives Hidden true and Flags
                    // 2 gives false.
                    if (properties.TryGetValue<int>(BindingDictionary.Alarm.Flags, out newFlags))
                    {
                        properties.Add(BindingDictionary.Alarm.Hidden, (newFlags & 0x01)!=0 );
                    }

                    // Alarm reference parameter from the GUI hint field 'R'
                    string guiHintString = CcspGuiHintPropertyParser.GetGuiHintString(properties);
                    // The 'R' item of the GUI hint names the alarm's reference parameter. It is
                    // added whenever any GUI hint string exists, even if the item lookup comes
                    // back empty.
                    if (!string.IsNullOrEmpty(guiHintString))
                    {
                        string refParamName;
                        refParamName = CcspGuiHintPropertyParser.GetAlarmSpecificGuiHintItem(guiHintString, 'R');
                        properties.Add(BindingDictionary.Alarm.ReferenceParamUri, refParamName);
                    }

                    // The model is updated before the monitor is told, so the alarm the monitor
                    // receives already holds the new values.
                    _dataModel.Update<Ccsp.Alarms.Alarm>(uri, properties);
                    if (alarm != null && _alarmMonitor.OnObjectChanged != null)
                    {
                        ObjectIdTree sysTree = _dataModel.Retrieve<ObjectIdTree>(string.Empty);
                        if (sysTree == null)
                        {
                            Log.Write(LogDictionary.Category.CcspAdapter, "UpdatePropertyInformation()-> : 3 System tree is null");
                            return;
                        }

                        // The closest node is used, so the monitor gets the device node holding
                        // the alarm even though the alarm itself has no tree node.
                        IObjectIdTreeNode deviceTreeNode = sysTree.FindClosestNode(oidArr);
                        if (deviceTreeNode != null && deviceTreeNode.Value != null)
                        {
                            Application.Current.Dispatcher.BeginInvoke(delegate
                            {
                            _alarmMonitor.OnObjectChanged(deviceTreeNode, alarm as Ccsp.Alarms.Alarm);
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Six states count as active. Anything else, InActive included, is treated as not active
        /// by discovery and reactivation checks.
        /// </summary>
        private bool IsActiveState(DeviceState state)
        {
            if ((state == DeviceState.Active) ||
                (state == DeviceState.LocalActive) ||
                (state == DeviceState.FailSafe) ||
                (state == DeviceState.Activating) ||
                (state == DeviceState.FailoverRequired) ||
                (state == DeviceState.LoadingPreset))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Depth first: each device in the subtree has its pending helper work dropped and is
        /// removed from the model, then its children are processed the same way.
        /// </summary>
        private void ProcessInactiveTree(IObjectIdTreeNode node, PropertyDictionary properties)
        {
            Ccsp.Devices.Device device = node.Value as Ccsp.Devices.Device;
            if (device != null)
            {
                _deviceDiscoveryHelper.HandleDeviceInactive(device.Uri);
                _parameterTreeBuildHelper.HandleDeviceInactive(device.Uri);
                _alarmDiscoveryHelper.HandleDeviceInactive(device.Uri);
                _parameterDiscoveryHelper.HandleDeviceInactive(device.Uri);
                _alarmTopologyDiscoveryHelper.HandleDeviceInactive(device.Uri);
                // The InActive state is written to the stored device before removal, so objects
                // still holding the device see it as inactive.
                _dataModel.Update<Ccsp.Devices.Device>(device.Uri, properties);
                _dataModel.Remove<Ccsp.Devices.Device>(device.Uri);
            }

            foreach (IObjectIdTreeNode child in node.Children)
            {
                ProcessInactiveTree(child, properties);
            }
        }

        /// <summary>
        /// Returns true only when it has already written the update itself. This happens when the
        /// parameter is named "Xc Status", its old value is not 0 (a non-int old value counts as
        /// -1) and the new Value is present and not 0.
        /// </summary>
        private bool ProcessControllerXcStatusValueChange(ref string uri, PropertyDictionary properties, IParameter parameter)
        {
            Ccsp.Parameters.ParameterRange range = parameter as Ccsp.Parameters.ParameterRange;
            if (range == null)
            {
                return false;
            }
            //If XcTo goes to Mute from anything other than Ready, then just update the range 
            //Avoid ripple of XcTo. Should come back with a more elegant solution that equates XcStatus Mute to XcTo. 
            if (parameter.Name == "Xc Status")
            {
                // Example: old 2, new 3 stores 0, waits 250 ms on the calling thread, stores 3 and
                // returns true. Old 0, new 0 or no Value in the notification returns false.
                int oldValue = range.Value is int ? (int)range.Value : -1;
                if (oldValue == 0)
                {
                    return false;
                }

                int newValue = -1;
                if (properties.TryGetValue<int>(BindingDictionary.Parameter.Value, out newValue))
                {
                    if (oldValue !=0 && newValue == 0)
                    {
                        return false;
                    }
                    else if (oldValue != 0 && newValue != 0)
                    {
                        // The two updates go through the model one after another, so bound views
                        // see the value pass through 0 before the new value.
                        PropertyDictionary p = new PropertyDictionary();
                        p.Add(BindingDictionary.Parameter.Value, 0);
                        _dataModel.Update<Ccsp.Parameters.Parameter>(uri, p);
                        System.Threading.Thread.Sleep(250);
                        _dataModel.Update<Ccsp.Parameters.Parameter>(uri, properties);

                        if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                        {
                            string msg = string.Format("Simulated XcStatus from Mute to Ready. Old-value: {0}, New-value: {1}.", oldValue, newValue);
                            Log.Write(LogDictionary.Category.CcspAdapter, msg);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        private void OnAssignCompleted(string uri, PropertyDictionary properties, int transactionId)
        {
            // Replies to this adapter's own Assign and Poll are forced, which skips the Xc Status
            // handling and passes the force flag to parameters and tables.
            UpdatePropertyInformation(uri, properties, true);
        }

        private void OnPollCompleted(string uri, PropertyDictionary properties, int transactionId)
        {
            UpdatePropertyInformation(uri, properties, true);
        }

        private void OnHttpGetResourceRequestResponsed(string resourceKey, object response)
        {
            // The response, including an HttpError, is stored on the resource. Everything up to
            // the first '/' is then stripped from the key to get the queue uri: "D/res" gives
            // "res".
            _dataModel.Update<Resource>(resourceKey, response);

            string uri = resourceKey.Remove(0, resourceKey.IndexOf('/') + 1);
            SendResponse(RequestType.HttpGetResource, uri, response);
        }

        private void OnHttpPostResourceRequestResponsed(string resourcePath, object response)
        {
            // Uploads are not cached, so the response only answers the contexts queued under the
            // same path.
            SendResponse(RequestType.HttpPostResource, resourcePath, response);
        }

        private void OnLoadXapRequestResponsed(string resourceKey, object response)
        {
            // Same as the GET path: the stored response decides in HandleRequestTypeLoadXap
            // whether a later request is served from cache or loaded again.
            _dataModel.Update<Resource>(resourceKey, response);

            string uri = resourceKey.Remove(0, resourceKey.IndexOf('/') + 1);
            SendResponse(RequestType.LoadXap, uri, response);
        }
        #endregion

        #region Private Members
        /// <summary>
        /// One connection object is shared by all connect replies and updated in place by
        /// OnConnectionStatusChanged and Terminate.
        /// </summary>
        private CcspConnection _connection = new CcspConnection();
        private CcspClient _ccspClient;

        // For applying connect action to client ccsp object
        private string _uri;

        /// <summary>
        /// All helpers are built once in the constructor and live as long as the adapter; Dump and
        /// ProcessInactiveTree reach them through these fields.
        /// </summary>
        private CcspSystemDiscoveryHelper _systemDiscoveryHelper;
        private CcspDeviceDiscoveryHelper _deviceDiscoveryHelper;
        private CcspParameterTreeBuildHelper _parameterTreeBuildHelper;
        private CcspParameterDiscoveryHelper _parameterDiscoveryHelper;
        private CcspParameterSyncSetHelper _parameterSyncSetHelper;
        private CcspPresetDiscoveryHelper _presetDiscoveryHelper;
        private CcspAlarmDiscoveryHelper _alarmDiscoveryHelper;
        private CcspAlarmTopologyDiscoveryHelper _alarmTopologyDiscoveryHelper;
        private CcspMethodCallHelper _methodCallHelper;

        // Data model implementation
        private Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.AppModel.Model _dataModel = new Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.AppModel.Model();

        // serves http get/post resource requests
        private HttpRequestService _httpRequestService = new HttpRequestService();

        // manages loading of mxap dynamically
        private DynamicXapLoader _dynamicXapLoader = new DynamicXapLoader();

        // key=uri multikey:objectId + parameterId value= point to first request
        private Dictionary<MultiKey<string, RequestType, string>, List<RequestContext>> _requestMap = new Dictionary<MultiKey<string, RequestType, string>, List<RequestContext>>();

        // instance for Alarm Monitor
        private AlarmMonitor _alarmMonitor = new AlarmMonitor();
        /// <summary>
        /// Static, so all adapters share it. It starts at 1 and Interlocked.Increment returns the
        /// new value, so the first session id is 2.
        /// </summary>
        private static int _sessionIdCounter = 1;

        /// <summary>
        /// Tracks oids whose tree delete is queued but not yet run. It is written from the
        /// notification path and from dispatcher actions, so every member locks.
        /// </summary>
        private PendingDeleteObjectIdTreeNodes _pendingDeleteObjectIdTreeNode = new PendingDeleteObjectIdTreeNodes();
        /// <summary>
        /// A set of object id arrays compared by content rather than by reference, guarded by a
        /// lock on the instance.
        /// </summary>
        public class PendingDeleteObjectIdTreeNodes
        {
            private List<int[]> _oidArrayList = new List<int[]>();
            /// <summary>
            /// Compares element by element. A null array never matches, so Contains(null) is false
            /// and Remove(null) removes nothing.
            /// </summary>
            private bool Equal(int[] a1, int[] a2)
            {
                if (a1 == null || a2 == null || a1.Length != a2.Length)
                {
                    return false;
                }
                for(int i=0; i < a1.Length; i++)
                {
                    if(a1[i] != a2[i])
                    {
                        return false;
                    }
                }
                return true;
            }
            /// <summary>
            /// An array equal in content to one already stored is not added again, so each oid
            /// appears at most once.
            /// </summary>
            public void Add(int[] oidArray)
            {
                lock (this)
                {
                    foreach(int[] a in _oidArrayList)
                    {
                        if (Equal(a, oidArray))
                        {
                            return;
                        }
                    }
                    _oidArrayList.Add(oidArray);
                }
            }

            /// <summary>
            /// Matches are collected first and removed afterward, because _oidArrayList cannot
            /// change while it is being enumerated.
            /// </summary>
            public void Remove(int[] oidArray)
            {
                lock (this)
                {
                    List<int[]> removeList = new List<int[]>();
                    foreach (int[] a in _oidArrayList)
                    {
                        if (Equal(a, oidArray))
                        {
                            removeList.Add(a);
                        }
                    }
                    foreach (int[] a in removeList)
                    {
                        _oidArrayList.Remove(a);
                    }
                }
            }

            /// <summary>
            /// Returns true if any stored array has the same length and the same values in every
            /// position.
            /// </summary>
            public bool Contains(int[] oidArray)
            {
                lock (this)
                {
                    foreach (int[] a in _oidArrayList)
                    {
                        if (Equal(a, oidArray))
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        #endregion
    }
}
