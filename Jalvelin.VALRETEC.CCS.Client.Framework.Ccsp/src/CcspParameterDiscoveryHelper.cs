/*
 * Discovers device parameters over the CCSP client and turns each reply into a model parameter.
 * Execute registers a QueryContext under the parameter uri and sends a query whose transaction id
 * is recorded against that uri. ResponseHandler builds a range, enum, string or table parameter
 * from the object type, then either stores and reports it or waits for a follow-up reply. Enums
 * wait in _enumQueryContextMap for EnumResponseHandler. Tables go through header queries counted
 * down in TableQueryMap, then a row topology, then one query per cell. Where both maps are locked,
 * _queryContextMap is taken before _enumQueryContextMap.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Enums;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Windows;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    /// <summary>
    /// Callbacks from the client can run while other calls are in progress, so every shared map is
    /// locked on itself before it is read or changed.
    /// </summary>
    internal class CcspParameterDiscoveryHelper
    {
        private CcspClient _ccspClient;
        /// <summary>
        /// Raised with the finished parameter, or with a null parameter when HandleDeviceInactive
        /// drops a pending query.
        /// </summary>
        private OnParameterQueryComplete _OnParameterQueryCompleted; 
        private OnError _OnParameterQueryError;

        /// <summary>
        /// Maps each outstanding transaction id to the uri it was sent for. Every response handler
        /// checks that the reply's uri matches this entry before acting on it. The entry is removed
        /// after a matching reply, or right after a failed send.
        /// </summary>
        private Dictionary<int, string> _txnIdUriMap = new Dictionary<int, string>();

        /// <summary>
        /// QueryContext Dictionary
        /// </summary>
        private Dictionary<string, QueryContext> _queryContextMap = new Dictionary<string, QueryContext>();
        
        /// <summary>
        /// This Dictionary contains mapping from enum Uri contexts to the list of QueryContext that are depending on the enum Uri
        /// This is for usage when the same enum Uri is being requested from different devices
        /// </summary>
        private Dictionary<string, List<QueryContext>> _enumQueryContextMap = new Dictionary<string,List<QueryContext>>();
        
        /// <summary>
        /// This dictionary is for the parameter table's child tables.
        /// </summary>
        private Dictionary<string, TableQueryContext> _childTableQueryContextMap = new Dictionary<string,TableQueryContext>();

        /// <summary>
        /// Pending state for one parameter query: the device it belongs to and, once the first
        /// reply has been parsed, the parameter object being built.
        /// </summary>
        private class QueryContext
        {
            public Parameter Parameter { get; set; }
            public Device ModelDevice { get; set; }

            public QueryContext(Device device)
            {
                ModelDevice = device;
            }
        }

        /// <summary>
        /// Context used for table parameters. It replaces the plain QueryContext in
        /// _queryContextMap once the first reply reports a table, and it collects columns and rows
        /// until the table is complete.
        /// </summary>
        private class TableQueryContext : QueryContext
        {
            /// <summary>
            /// Set to true only when ExecuteParameterTableRow creates a context for a table passed
            /// in as ptFromCache. DispatchAddRow receives it for each completed row.
            /// </summary>
            public bool ReorderRows;
            /// <summary>
            /// This is the Dictionary which records the Uri and property notification received.
            /// This is for the indicator that the row query has been done.
            /// Once all the response is received, it will remove this QueryContext from the cache dictionary _queryContextMap.
            /// </summary>
            public Dictionary<string, bool> TableQueryMap = new Dictionary<string, bool>();

            /// <summary>
            /// This is the Dictionary for the table rows. This will help us to add the cells to the associated rows.
            /// </summary>
            public Dictionary<int, ParameterTableRow> TableRowQueryMap = new Dictionary<int, ParameterTableRow>();

            /// <summary>
            /// Columns in the order their replies arrive. TableQueryHeaderComplete sorts them by Z
            /// number, moves them into the table and then clears the list.
            /// </summary>
            public List<ParameterTableColumnZNumber> TableColumnOrderList = new List<ParameterTableColumnZNumber>();

            /// <summary>
            /// Column ids taken from the table's 'H' gui hint in ResponseHandler. A column with one
            /// of these ids is set invisible, whatever its own visibility property says.
            /// </summary>
            public List<int> TableHiddenColumnIdList = new List<int>();

            public TableQueryContext(Device device) : base(device)
            {
            }

        }

        /// <summary>
        /// Pairs a column with its numeric id and its 'Z' ordering hint so the columns can be
        /// sorted before they are added to the table.
        /// </summary>
        private class ParameterTableColumnZNumber
        {
            public int ZNumber { get; set; }
            public int ColumnId { get; set; }
            public ParameterTableColumn Column { get; set; }
        }

        /// <summary>
        /// Orders nulls first, then by ascending ZNumber. Columns without a 'Z' hint carry -1, so
        /// they come before hinted columns; for example, Z values -1, 2, 0 sort as -1, 0, 2.
        /// List.Sort is not stable, so columns with equal Z numbers may not keep their arrival
        /// order.
        /// </summary>
        private static int CompareParameterTableColumnZNumber(ParameterTableColumnZNumber x, ParameterTableColumnZNumber y)
        {
            if (x == null)
            {
                if (y == null)
                {
                    return 0;
                }
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            return x.ZNumber.CompareTo(y.ZNumber);
        }

        /// <summary>
        /// All four arguments are kept as given. The data model is used to look up devices and enum
        /// items and to store finished parameters.
        /// </summary>
        public CcspParameterDiscoveryHelper(AppModel.Model dataModel, CcspClient ccspClient, OnParameterQueryComplete callback, OnError error)
        {
            _ccspClient = ccspClient;
            _OnParameterQueryCompleted = callback;
            _OnParameterQueryError = error;
            _dataModel = dataModel;
        }

        /// <summary>
        /// Drops all pending work for a device that went inactive. Both locks are held for the
        /// whole pass, in the same order as in Dump and EnumResponseHandler, so the enum waiters
        /// and the parameter contexts are cleared together.
        /// </summary>
        public void HandleDeviceInactive(string deviceUri)
        {
            lock (_queryContextMap)
            {
                lock (_enumQueryContextMap)
                {
                    List<string> parameterUriList = new List<string>();
                    List<string> enumRemoveList = new List<string>();

                    foreach (KeyValuePair<string, List<QueryContext>> enumQueryContextPair in _enumQueryContextMap)
                    {
                        // The key is matched by substring, so any enum uri that contains
                        // "<deviceUri>.2." is dropped. This is the form ResponseHandler uses to
                        // build enum uris.
                        if (enumQueryContextPair.Key.Contains(deviceUri + ".2."))
                        {
                            enumRemoveList.Add(enumQueryContextPair.Key);
                        }
                    }

                    foreach (string uri in enumRemoveList)
                    {
                        _enumQueryContextMap.Remove(uri);
                    }

                    // Keys are collected first and removed afterwards, because removing entries
                    // from a Dictionary while enumerating it throws.
                    foreach (KeyValuePair<string, QueryContext> pair in _queryContextMap)
                    {
                        if (pair.Value.ModelDevice.Uri == deviceUri)
                        {
                            parameterUriList.Add(pair.Key);
                        }
                    }

                    // Contexts are removed only when a completion callback is set. Each removal is
                    // reported with a null parameter so the listener can stop waiting for that
                    // uri.
                    if (_OnParameterQueryCompleted != null)
                    {
                        foreach (string uri in parameterUriList)
                        {
                            _queryContextMap.Remove(uri);
                            _OnParameterQueryCompleted(uri, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the pending contexts, their table bookkeeping and the enum waiters to the
        /// CcspAdapter log, for diagnostics only.
        /// </summary>
        public void Dump()
        {
            StringBuilder sb = new StringBuilder();
            List<string> dbgList = new List<string>();

            sb.Append(@"Dumping CcspParameterDiscoveryHelper");
            lock (_queryContextMap)
            {
                lock (_enumQueryContextMap)
                {
                    sb.AppendFormat("\n\tQuery context map: {0}", _queryContextMap.Count);
                    foreach (KeyValuePair<string, QueryContext> pair in _queryContextMap)
                    {
                        QueryContext qc = pair.Value;
                        if (qc.Parameter == null)
                        {
                            sb.AppendFormat("\n\t\tParameter-Uri: {0}", pair.Key);
                        }
                        else
                        {
                            sb.AppendFormat("\n\t\t\tParameter-Uri: {0} Type: {1}", pair.Key, qc.Parameter.GetType().ToString());
                        }
                        TableQueryContext tableQC = qc as TableQueryContext;
                        if (tableQC != null)
                        {
                            // The table maps are read without their own locks, so an exception
                            // while listing them is swallowed and the rest of the dump is still
                            // written.
                            try
                            {
                                if (tableQC.TableQueryMap.Count != 0)
                                {
                                    sb.AppendFormat("\n\t\t\t\tTable query map: {0}", tableQC.TableQueryMap.Count);
                                    foreach (KeyValuePair<string, bool> entry in tableQC.TableQueryMap)
                                    {
                                        sb.AppendFormat("\n\t\t\t\t\tUri: {0} Value: {1}", entry.Key, entry.Value);
                                    }
                                }
                            }
                            catch { }

                            try
                            {
                                if (tableQC.TableRowQueryMap.Count != 0)
                                {
                                    sb.AppendFormat("\n\t\t\t\tTable row query map: {0}", tableQC.TableRowQueryMap.Count);
                                    foreach (KeyValuePair<int, ParameterTableRow> entry in tableQC.TableRowQueryMap)
                                    {
                                        sb.AppendFormat("\n\t\t\t\t\tRowId: {0}", entry.Key);
                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    sb.AppendFormat("\n\tEnumeration query map: {0}", _enumQueryContextMap.Count);
                    foreach (KeyValuePair<string, List<QueryContext>> pair in _enumQueryContextMap)
                    {
                        sb.AppendFormat("\n\t\tEnum-Uri: {0}", pair.Key);
                        List<QueryContext> qcl = pair.Value;
                        if (qcl != null)
                        {
                            foreach (QueryContext qc in qcl)
                            {
                                if (qc.Parameter != null)
                                {
                                    sb.AppendFormat("\n\t\t\tParameter-Uri: {0}", qc.Parameter.Uri);
                                }
                            }
                        }
                    }
                }

                // Each pending table's own dump text is gathered while _queryContextMap is still
                // locked. The log writes happen only after all locks are released.
                foreach (KeyValuePair<string, QueryContext> pair in _queryContextMap)
                {
                    ParameterTable table = pair.Value.Parameter as ParameterTable;
                    if (table != null)
                    {
                        dbgList.Add(table.Dump());
                    }
                }
            }

            Log.Write(LogDictionary.Category.CcspAdapter, sb.ToString());
            foreach (string str in dbgList)
            {
                Log.Write(LogDictionary.Category.CcspAdapter, str);
            }
        }

        /// <summary>
        /// Takes a fresh id from the client and records the uri against it before the request is
        /// sent, so a fast reply can already be matched. Dictionary.Add throws if the client hands
        /// out an id that is still outstanding.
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

        /// <summary>
        /// Undoes both registrations made for a request whose send failed: the query context under
        /// its uri and the transaction id.
        /// </summary>
        private void RemoveFromQueryContextTxnIdMap(string uri, int txnId)
        {
            RemoveFromQueryContextMap(uri);
            RemoveFromTxnIdUriMap(txnId);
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

        /// <summary>
        /// Looks up the uri recorded for a transaction id. When the id is unknown, it returns false
        /// and the uri comes back null.
        /// </summary>
        private bool TryGetSentUri(int txnId, out string uri)
        {
            lock (_txnIdUriMap)
            {
                return _txnIdUriMap.TryGetValue(txnId, out uri);
            }
        }

        /// <summary>
        /// Starts discovery of one parameter. It returns false on an empty uri, on a query already
        /// pending for the same uri, on a device missing from the model, or on a failed send. In
        /// every one of these cases no context is left behind.
        /// </summary>
        public bool Execute(string parameterUri, string deviceUri)
        {
            if (String.IsNullOrEmpty(parameterUri))
            {
                if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                {
                    Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:Execute()-> Bad arguments Uri = [{0}]", parameterUri));
                }
                return false;
            }

            lock (_queryContextMap)
            {
                // Only one query per parameter uri can be pending, because the context map is
                // keyed by uri.
                if (_queryContextMap.ContainsKey(parameterUri))
                {
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:Execute()-> Duplicate execute on Uri = [{0}]", parameterUri));
                    }
                    return false; 
                }

                Device modelDevice = _dataModel.Retrieve<Device>(deviceUri);
                if (modelDevice == null)
                    return false;
                
                QueryContext qc = new QueryContext(modelDevice);
                
                // The context is added before the send so that ResponseHandler, which can run as
                // soon as the reply arrives, finds it.
                _queryContextMap.Add(parameterUri, qc);
            }

            int transactionId = NewTransactionId(parameterUri);
            // The reply is routed to ResponseHandler, which decides from the object type what to
            // build.
            if (!_ccspClient.Send(transactionId, CcspUriParser.ToArray(parameterUri), CmdType.Query, PropType.NULL, null, ResponseHandler))
            {
                RemoveFromQueryContextTxnIdMap(parameterUri, transactionId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts the header stage of a table: child table names and hints, plus one query per
        /// column. The table must already be in _queryContextMap with a ParameterTable, which
        /// ResponseHandler sets up before it calls this method.
        /// </summary>
        public bool ExecuteParameterTable(string parameterTableUri, string deviceUri)
        {
            if (String.IsNullOrEmpty(parameterTableUri))
            {
                if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                {
                    Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:Execute()-> Bad arguments Uri = [{0}]", parameterTableUri));
                }
                return false;
            }

            QueryContext qc = null;
            lock (_queryContextMap)
            {
                if (_queryContextMap.TryGetValue(parameterTableUri, out qc))
                {
                    if (qc == null || !(qc.Parameter is ParameterTable))
                    {
                        if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                        {
                            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:ExecuteParameterTable()-> Invalid query context for Uri = [{0}]", parameterTableUri));
                        }
                        return false;
                    }
                }
                else
                {
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:ExecuteParameterTable()-> Invalid parameter table = [{0}]", parameterTableUri));
                    }
                    return false;
                }
            }
            
            // The cast to TableQueryContext holds because the only contexts holding a
            // ParameterTable are the TableQueryContexts created in ResponseHandler and
            // ExecuteParameterTableRow.
            TableQueryContext tableContext = qc as TableQueryContext;
            ParameterTable pt = tableContext.Parameter as ParameterTable;
            //update pt query status
            pt.TableQueryStatus = ParameterTable.QueryStatus.QueryingHeader;
            //1. check for table childs
            lock (tableContext.TableQueryMap)
            {
                // All header requests are registered while TableQueryMap is locked. A handler that
                // replies early blocks on its Remove until every pending uri is in the map, so the
                // count cannot reach zero before the last request is queued.
                if (pt.HasChildTables)
                {
                    // The table's own uri stands for the pending child-name reply.
                    // TableChildTableNamesResponseHandler removes it.
                    tableContext.TableQueryMap.Add(parameterTableUri, false);

                    //query table childs and add them to child context map
                    int childNamesTransactionId = NewTransactionId(parameterTableUri);
                    if (!_ccspClient.Send(childNamesTransactionId, CcspUriParser.ToArray(parameterTableUri), CmdType.Invoke, PropType.TABLE_GET_CHILD_NAME, null, TableChildTableNamesResponseHandler))
                    {
                        RemoveFromQueryContextTxnIdMap(parameterTableUri, childNamesTransactionId);
                        return false;
                    }
                    
                    // Each child table gets its own gui-hint query. The child uri is mapped back
                    // to this table's context so that TableChildTableGuihintResponseHandler can
                    // find it.
                    foreach (IParameterTableChildTableInfo child in pt.ChildTableInfoList)
                    {
                        tableContext.TableQueryMap.Add(child.Uri, false);

                        int transactionId = NewTransactionId(child.Uri);
                        if (!_ccspClient.Send(transactionId, CcspUriParser.ToArray(child.Uri), CmdType.Query, PropType.GUIHINT2, null, TableChildTableGuihintResponseHandler))
                        {
                            RemoveFromQueryContextTxnIdMap(child.Uri, transactionId);
                            return false;
                        }

                        _childTableQueryContextMap.Add(child.Uri, tableContext);
                     }
                }

                //2. check for table columns
                if (pt.TableColumnCount > 0)
                {
                    // Columns are numbered from 0 to TableColumnCount - 1. For example, a table
                    // "D.1.7" with three columns queries "D.1.7.0", "D.1.7.1" and "D.1.7.2".
                    for(int i = 0; i < pt.TableColumnCount; i++)
                    {
                        string columnTableUri = string.Format("{0}.{1}", parameterTableUri, i);
                        tableContext.TableQueryMap.Add(columnTableUri, false);

                        int transactionId = NewTransactionId(columnTableUri);
                        if (!_ccspClient.Send(transactionId, CcspUriParser.ToArray(columnTableUri), CmdType.Query, PropType.NULL, null, TableColumnResponseHandler))
                        {
                            // On a failed column send, only the transaction id is released. The
                            // column's TableQueryMap entry is left in place.
                            RemoveFromTxnIdUriMap(transactionId);
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Queues the cell queries for one row. When the table has no pending context, a cached
        /// table passed as ptFromCache gets a new context with ReorderRows set. It returns false
        /// when there is no usable table, when the table was not started, or when the row is
        /// already pending.
        /// </summary>
        public bool ExecuteParameterTableRow(string parameterTableUri, int rowId, ParameterTable ptFromCache = null)
        {
            QueryContext qc = null;
            lock (_queryContextMap)
            {
                if (_queryContextMap.TryGetValue(parameterTableUri, out qc))
                {
                    if (qc == null || !(qc.Parameter is ParameterTable))
                    {
                        return false;
                    }
                }
                else
                {
                    if (ptFromCache == null)
                    {
                        return false;
                    }

                    // Cuts off the last two dot segments to find the device uri. For example,
                    // "D.1.7" gives idx at the dot before "1", so deviceUri is "D".
                    int idx = parameterTableUri.LastIndexOf('.', parameterTableUri.LastIndexOf('.') - 1);
                    string deviceUri = parameterTableUri.Substring(0, idx);
                    Device modelDevice = _dataModel.Retrieve<Device>(deviceUri);
                    if (modelDevice == null)
                    {
                        return false;
                    }

                    qc = new TableQueryContext(modelDevice);
                    _queryContextMap.Add(parameterTableUri, qc);
                    qc.Parameter = ptFromCache;
                    (qc as TableQueryContext).ReorderRows = true;
                }
            }

            TableQueryContext tqc = qc as TableQueryContext;
            ParameterTable pt = tqc.Parameter as ParameterTable;

            // Rows are only fetched once the table's header stage has begun, which
            // ExecuteParameterTable marks by setting the status to QueryingHeader.
            if (pt.TableQueryStatus <= ParameterTable.QueryStatus.NotStarted)
            {
                return false;
            }

            pt.TableQueryStatus = ParameterTable.QueryStatus.QueryingRow;

            lock (tqc.TableRowQueryMap)
            {
                // A second request for a row that is still pending is refused, and the table is
                // marked Complete.
                if (tqc.TableRowQueryMap.ContainsKey(rowId))
                {
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:ExecuteParameterTableRow()-> ParameterTable [{0}] Row Query [{1}] exists", parameterTableUri, rowId));
                    }
                    pt.TableQueryStatus = ParameterTable.QueryStatus.Complete;
                    return false;
                }

                ObservableCollection<IParameterTableColumn> columns = pt.Columns as ObservableCollection<IParameterTableColumn>;
                // The new row starts from the table's current columns.
                // TableRowCellsResponseHandler fills in its cells and dispatches the row once none
                // of them is null.
                tqc.TableRowQueryMap.Add(rowId, new ParameterTableRow(rowId, columns));

                // One query is sent per known column id. For example, table "D.1.7", column 3 and
                // row 5 give the cell uri "D.1.7.3.5".
                foreach (KeyValuePair<int, ParameterTableColumn> pair in (qc.Parameter as ParameterTable).ColumnIdInstanceMap)
                {
                    string cellUri = parameterTableUri + '.' + pair.Key + '.' + rowId;
                    lock (tqc.TableQueryMap)
                    {
                        // A cell uri already pending in TableQueryMap is not queried again. On a
                        // failed send, only its transaction id is dropped, so the cell stays
                        // counted as pending.
                        if (!tqc.TableQueryMap.ContainsKey(cellUri))
                        {
                            tqc.TableQueryMap.Add(cellUri, false);
                            int transactionId = NewTransactionId(cellUri);
                            if (!_ccspClient.Send(transactionId, CcspUriParser.ToArray(cellUri), CmdType.Query, PropType.NULL, null, TableRowCellsResponseHandler))
                            {
                                RemoveFromTxnIdUriMap(transactionId);
                            }
                        }
                    }

                }
            }
            return true;
        }

        /// <summary>
        /// Applies a property update to a cell of a row that is still being assembled. Updates for
        /// tables with no pending context, for rows already dispatched, or for cells without a
        /// parameter are ignored, and the last two cases are logged.
        /// </summary>
        public void UpdateParameterTableRowCellProperties(string uri, PropertyDictionary properties, bool bForceUpdate)
        {
            // For example, "D.1.7.3.5" gives row 5, column "3" and table uri "D.1.7". The column
            // id stays a string because Parameters is keyed by string.
            string[] s = uri.Split('.');
            int rowId = int.Parse(s[s.Length - 1]);
            string colId = s[s.Length - 2];
            string parameterUri = uri.Substring(0, uri.LastIndexOf('.', uri.LastIndexOf('.') - 1));

            QueryContext qc = null;
            TableQueryContext tqc = null;
            lock (_queryContextMap)
            {
                _queryContextMap.TryGetValue(parameterUri, out qc);
                tqc = qc as TableQueryContext;
                if (tqc == null)
                {
                    return;
                }
            }

            ParameterTableRow ptr = null;
            lock (tqc.TableRowQueryMap)
            {
                if (!tqc.TableRowQueryMap.TryGetValue(rowId, out ptr) || ptr == null)
                {
                    return;
                }

                if (ptr.Parameters.ContainsKey(colId))
                {
                    Parameter pp = ptr.Parameters[colId] as Parameter;
                    if (pp != null)
                    {
                        int objectType;
                        // Key cells also receive the table's KeyNames, as they do when the row is
                        // first built in TableRowCellsResponseHandler.
                        if (properties.TryGetValue(PropType.OBJTYPE.ToString(), out objectType) && objectType == (int)ObjType.KeyColumnElem)
                        {
                            ParameterTable table = tqc.Parameter as ParameterTable;
                            if (table.GetColumn(int.Parse(colId)) != null)
                            {
                                properties.Add(BindingDictionary.ParameterTable.KeyNames, (tqc.Parameter as ParameterTable).KeyNames);
                            }
                        }

                        pp.Notify(uri, properties, bForceUpdate);
                        
                        // The row is updated after Notify so that it takes in the cell's new
                        // values.
                        ptr.UpdateRowValue(int.Parse(colId), pp);
                        return;
                    }

                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter,
                                string.Format("CcspParameterDiscoveryHelper:Update()-> Receive property update notification while the parameter in the cell is not being queried yet. Uri = [{0}], Properties = [{1}]",
                                    uri, properties.ToString()));
                    }
                }
                else
                {
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter,
                                string.Format("CcspParameterDiscoveryHelper:Update()-> Fail to find the cell. Uri = [{0}], Properties = [{1}]",
                                    uri, properties.ToString()));
                    }
                }
            }
        }
        /// <summary>
        /// Shared model: devices and enum items are read from it, and finished parameters and enum
        /// items are stored in it.
        /// </summary>
        private AppModel.Model _dataModel;

        /// <summary>
        /// Errors are always reported with RequestType.Parameter, whatever kind of request failed.
        /// </summary>
        private void NotifyError(string uri, Exception err)
        {
            if (_OnParameterQueryError != null)
            {
                _OnParameterQueryError(uri, RequestType.Parameter, null, err);
            }
        }

        private void NotifyParameter(string uri, IParameter parameter)
        {
            if (_OnParameterQueryCompleted != null)
            {
                _OnParameterQueryCompleted(uri, parameter);
            }
        }

        /// <summary>
        /// ResponseHandler. This method is executed when the discovery response finds a Parameter
        /// </summary>
        private void ResponseHandler(string uri, PropertyDictionary properties, int transactionId)
        {
                //check whether received uri is same as what's in the map
                string uriInSentMap;
                // A reply whose transaction id is unknown, or whose uri differs from the one sent,
                // is reported under the recorded uri, which is null when the id is unknown. Its
                // transaction entry is not removed.
                if (!TryGetSentUri(transactionId, out uriInSentMap) || uriInSentMap != uri)
                {
                    NotifyError(uriInSentMap, new CcspError(ErrorMessage.QueryUriMismatch));
                    return;
                }
                RemoveFromTxnIdUriMap(transactionId);

                int objectType;
                // The object type decides which parameter class is built. A reply without one is
                // an error, and its context stays in the map.
                if (!properties.TryGetValue(PropType.OBJTYPE.ToString(), out objectType))
                {
                    NotifyError(uri, new CcspError(ErrorMessage.QueryNoObjectType));
                    return;
                }

                bool bPutInCache = false;
                Parameter cp = null;

                // The 'C' item of the gui hint selects the preferred control. It also decides
                // between the dynamic-list and plain string parameters and whether web link info
                // is added.
                string guiHintString = CcspGuiHintPropertyParser.GetGuiHintString(properties);
                string hintCtrl = CcspGuiHintPropertyParser.GetSpecificGuiHintItem(guiHintString, 'C');
                ControlType prefCtrlType = GetPreferControlType(hintCtrl);

                // bPutInCache marks parameters that are complete after this reply. They are stored
                // in the model and reported at once. The others only get attached to their context
                // and are finished by a later reply.
                switch (objectType)
                {
                    case (int)ObjType.Integer:
                        cp = new ParameterRange();
                        bPutInCache = true;
                        break;
                    case (int)ObjType.Enum:
                        cp = new ParameterEnum();
                        // An enum without a control hint is chosen from a combo box.
                        if (prefCtrlType == ControlType.None)
                            prefCtrlType = ControlType.ComboBox;
                        // The enum's items live at "<device uri>.2.<ENUMREF>". For example,
                        // ENUMREF 4 on device "D" gives "D.2.4". Without ENUMREF, the parameter is
                        // only attached to its context and stays pending.
                        Int32 enmRef = -1;
                        if (properties.TryGetValue(PropType.ENUMREF.ToString(), out enmRef))
                        {
                            lock (_queryContextMap)
                            {
                                QueryContext qc = null;
                                _queryContextMap.TryGetValue(uri, out qc);
                                if (qc == null)
                                    return;

                                string enumUri = qc.ModelDevice.Uri + ".2." + enmRef;

                                EnumItems enums = _dataModel.Retrieve<EnumItems>(enumUri);
                                // Items already in the model are applied directly and the
                                // parameter completes now. Otherwise the context joins the waiters
                                // for that enum uri, so several parameters that use the same enum
                                // share one reply.
                                if (enums == null)
                                {
                                    lock (_enumQueryContextMap)
                                    {
                                        List<QueryContext> qcList = null;
                                        _enumQueryContextMap.TryGetValue(enumUri, out qcList);
                                        if (qcList == null)
                                        {
                                            qcList = new List<QueryContext>();
                                            _enumQueryContextMap.Add(enumUri, qcList);
                                        }
                                        qcList.Add(_queryContextMap[uri]);
                                    }

                                    // The enum reply goes to EnumResponseHandler, which notifies
                                    // every waiting context. The parameter itself is attached to
                                    // the context after this switch, because bPutInCache stays
                                    // false.
                                    int enumTransactionId = NewTransactionId(enumUri);
                                    if (!_ccspClient.Send(enumTransactionId, CcspUriParser.ToArray(enumUri), CmdType.Query, PropType.NULL, null, EnumResponseHandler))
                                    {
                                        RemoveFromTxnIdUriMap(enumTransactionId);
                                    }
                                }
                                else
                                {
                                    PropertyDictionary pd2 = enums;
                                    cp.Notify(uri, pd2, false);
                                    bPutInCache = true;
                                }
                            }
                        }
                        break;
                    case (int)ObjType.String:
                        // Strings whose control hint asks for a dynamic list or dynamic combo box
                        // become ParameterDynamicStringList, and all others become
                        // ParameterString.
                        if (prefCtrlType == ControlType.DynamicStringListControl || prefCtrlType == ControlType.DynamicStringComboBox)
                        {
                            cp = new ParameterDynamicStringList();
                        }
                        else
                        {
                            cp = new ParameterString();
                        }
                        bPutInCache = true;
                        break;
                    // A table swaps its plain context for a TableQueryContext on the same device.
                    // It keeps the same uri key, so later handlers find the table-specific state.
                    case (int)ObjType.ParamTable:
                        cp = new ParameterTable();

                        QueryContext qcptx = null;
                        TableQueryContext tqctx = null;

                        lock (_queryContextMap)
                        {
                            _queryContextMap.TryGetValue(uri, out qcptx);
                            tqctx = new TableQueryContext(qcptx.ModelDevice);

                            _queryContextMap.Remove(uri);
                            _queryContextMap.Add(uri, tqctx);
                        }

                        string descCol = CcspGuiHintPropertyParser.GetSpecificGuiHintItem(guiHintString, 'N');
                        if (!string.IsNullOrEmpty(descCol))
                        {
                            properties.Add(BindingDictionary.ParameterTable.FunctionName, descCol);
                        }

                        // The 'H' item lists hidden column ids in hex, separated by ':'. For
                        // example, "H3:A" gives the ids 3 and 10. Empty parts are skipped, and
                        // unparsable parts are logged and skipped.
                        string hiddenColumns = CcspGuiHintPropertyParser.GetSpecificGuiHintItem(guiHintString, 'H');
                        if(!string.IsNullOrEmpty(hiddenColumns))
                        {
                            hiddenColumns = hiddenColumns.TrimStart('H');
                            string[] hiddenColArray = hiddenColumns.Split(':');
                            foreach (string s in hiddenColArray)
                            {
                                if (s.Length > 0)
                                {
                                    try
                                    {
                                        int val = int.Parse(s, NumberStyles.HexNumber);
                                        tqctx.TableHiddenColumnIdList.Add(val);
                                    }
                                    catch
                                    {
                                        Log.Write(LogDictionary.Category.CcspAdapter, "Wrong format for L2Gui hints - hidden columns");
                                    }
                                }
                            }
                        }

                        // The table is notified and attached before ExecuteParameterTable runs,
                        // because that method requires a ParameterTable on the context. The table
                        // is reported later, from the topology or cell handlers.
                        cp.Notify(uri, properties, false);
                        tqctx.Parameter = cp;
                        this.ExecuteParameterTable(uri, qcptx.ModelDevice.Uri);
                        return;
                    default:
                        // An unknown object type is reported and its context is dropped, so the
                        // uri can be queried again.
                        NotifyError(uri, new CcspError(ErrorMessage.QueryWrongObjectType));
                        RemoveFromQueryContextMap(uri);
                        return;
                }

                // Only the non-table parameters reach this point. All of them carry their
                // preferred control type, and hyperlink controls also carry the link info from
                // GetWebLinkInfo.
                properties.Add(BindingDictionary.Parameter.PreferControlType, prefCtrlType);

                if (prefCtrlType == ControlType.HyperlinkButton)
                {
                    string webLinkInfo = GetWebLinkInfo(hintCtrl, uri);
                    properties.Add(BindingDictionary.ParameterString.WebLinkInfo, webLinkInfo);
                }

                cp.Notify(uri, properties, false);
                QueryContext queryContext;
                lock (_queryContextMap)
                {
                    _queryContextMap.TryGetValue(uri, out queryContext);
                }

                // The context can be gone by now, for example after HandleDeviceInactive removed
                // it while this reply was in flight.
                if (queryContext == null)
                {
                    NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
                    return;
                }

                if (!bPutInCache)
                {
                    queryContext.Parameter = cp;
                }
                else
                {
                    try
                    {
                        // A uri already present in the model makes Add throw ArgumentException.
                        // This is logged, and the parameter is still reported as complete.
                        _dataModel.Add(uri, cp);
                    }
                    catch (ArgumentException)
                    {
                        if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                        {
                            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:ResponseHandler()-> IParameter Uri [{0}] exists", uri));
                        }
                    }
                    RemoveFromQueryContextMap(uri);

                    NotifyParameter(uri, cp);
                }
        }

        /// <summary>
        /// Completes every parameter that waited for this enum. It stores the items in the model
        /// unless they are already there, notifies and stores each waiting non-table parameter, and
        /// clears the waiter list. A null property set is ignored, and its transaction entry stays.
        /// </summary>
        private void EnumResponseHandler(string enumUri, PropertyDictionary properties, int transactionId)
        {
            if (properties == null)
            {
                return;
            }

            //check whether received uri is same as what's in the map
            string uriInSentMap;
            if (!TryGetSentUri(transactionId, out uriInSentMap) || uriInSentMap != enumUri)
            {
                NotifyError(uriInSentMap, new CcspError(ErrorMessage.QueryUriMismatch));
                return;
            }
            RemoveFromTxnIdUriMap(transactionId);

            List<QueryContext> cqcList = null;
            
            // The same lock order as in HandleDeviceInactive is used, because this handler removes
            // entries from both maps.
            lock (_queryContextMap)
            {
                lock (_enumQueryContextMap)
                {
                    List<QueryContext> qcList;
                    _enumQueryContextMap.TryGetValue(enumUri, out qcList);
                    if (qcList == null)
                    {
                        NotifyError(enumUri, new CcspError(ErrorMessage.NullQueryContext));
                        return;
                    }

                    if (qcList.First() == null)
                    {
                        NotifyError(enumUri, new CcspError(ErrorMessage.NullQueryContext));
                        return;
                    }

                    // A cached copy wins over the new reply: if the items are already in the
                    // model, the new properties are not stored, but the waiting parameters are
                    // still notified with them.
                    EnumItems enums = _dataModel.Retrieve<EnumItems>(enumUri);
                    if (enums != null)
                    {
                        if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                        {
                            Log.Write(LogDictionary.Category.CcspAdapter, string.Format("EnumResponseHandler: Enum is already cached in the device {0}", enumUri));
                        }
                    }
                    else
                    {
                        enums = new EnumItems(properties);
                        _dataModel.Add(enumUri, enums);
                    }

                    foreach (QueryContext qc in qcList)
                    {
                        // Table contexts joined the waiters in TableColumnResponseHandler only to
                        // get the items into the model. Their labels are applied to enum columns
                        // later, in TableRowCollectionTopologyResponseHandler.
                        if (!(qc.Parameter is ParameterTable))
                        {
                            qc.Parameter.Notify(enumUri, properties, false);

                            try
                            {
                                _dataModel.Add(qc.Parameter.Uri, qc.Parameter);
                            }
                            catch (ArgumentException)
                            {
                                if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                                {
                                    Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:ResponseHandler()-> Parameter Uri [{0}] exists", qc.Parameter.Uri));
                                }
                            }
                           
                            // The parameter's own uri is the key the context was registered under
                            // in Execute, so removing it ends that query.
                            _queryContextMap.Remove(qc.Parameter.Uri);

                            if (cqcList == null)
                            {
                                cqcList = new List<QueryContext>();
                            }
                            cqcList.Add(qc);
                        }
                    }

                    _enumQueryContextMap.Remove(enumUri);
                }
            }

            // Completion callbacks run after both locks are released.
            if (cqcList != null)
            {
                foreach (QueryContext qc in cqcList)
                {
                    NotifyParameter(qc.Parameter.Uri, qc.Parameter);
                }
            }
        }

        /// <summary>
        /// Finishes a parameter whose context already holds its parameter object. It notifies the
        /// parameter with the list items, stores it in the model, drops its context and reports it,
        /// much like the direct path in ResponseHandler.
        /// </summary>
        private void DynamicStringListItemsResponseHandler(string paramUri, PropertyDictionary properties, int transactionId)
        {
            if (properties == null)
            {
                return;
            }

            //check whether received uri is same as what's in the map
            string uriInSentMap;
            if (!TryGetSentUri(transactionId, out uriInSentMap) || uriInSentMap != paramUri)
            {
                NotifyError(uriInSentMap, new CcspError(ErrorMessage.QueryUriMismatch));
                return;
            }
            RemoveFromTxnIdUriMap(transactionId);

            QueryContext qc;
            lock (_queryContextMap)
            {
                _queryContextMap.TryGetValue(paramUri, out qc);
            }

            if (qc == null)
            {
                NotifyError(paramUri, new CcspError(ErrorMessage.NullQueryContext));
                return;
            }

            Parameter cp = qc.Parameter;
            if (cp == null)
            {
                NotifyError(paramUri, new CcspError(ErrorMessage.ParamNull));
                return;
            }
            cp.Notify(paramUri, properties, false);        //this will set the property to _DataSourceHelper

            try
            {
                _dataModel.Add(paramUri, cp);
            }
            catch (ArgumentException)
            {
                if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                {
                    Log.Write(LogDictionary.Category.CcspAdapter, string.Format("CcspParameterDiscoveryHelper:ResponseHandler()-> IParameter Uri [{0}] exists", paramUri));
                }
            }
            
            RemoveFromQueryContextMap(paramUri);

            NotifyParameter(paramUri, cp);
        }

        /// <summary>
        /// Handles the reply to the TABLE_GET_CHILD_NAME invoke. The replied uri is the table's own
        /// uri, which is how the table context is found.
        /// </summary>
        private void TableChildTableNamesResponseHandler(string uri, PropertyDictionary properties, int transactionId)
        {
                        //check whether received uri is same as what's in the map
            string uriInSentMap;
            if (!TryGetSentUri(transactionId, out uriInSentMap) || uriInSentMap != uri)
            {
                NotifyError(uriInSentMap, new CcspError(ErrorMessage.QueryUriMismatch));
                return;
            }
            RemoveFromTxnIdUriMap(transactionId);

            QueryContext qc = null;
            TableQueryContext tqc = null;

            lock (_queryContextMap)
            {
                _queryContextMap.TryGetValue(uri, out qc);
                if (qc == null)
                {
                    NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
                    return;
                }
            }

            tqc = qc as TableQueryContext;
            ParameterTable pt = tqc.Parameter as ParameterTable;

            if (pt == null)
            {
                NotifyError(uri, new CcspError(ErrorMessage.NullParameterTable));
                return;
            }

            ObservableCollection<IParameterTableChildTableInfo> childCollection = pt.ChildTableInfoList as ObservableCollection<IParameterTableChildTableInfo>;
            byte[][] childTableNameBytes;
            // Names arrive as UTF-8 byte arrays, one per child, in the order of
            // ChildTableInfoList. They are applied only when the counts match; otherwise the
            // children keep no name from here.
            if (properties.TryGetValue(PropType.TABLE_GET_CHILD_NAME.ToString(), out childTableNameBytes) && childTableNameBytes != null && childTableNameBytes.Length == childCollection.Count)
            {
                for (int i = 0; i < childTableNameBytes.Length; i++)
                {
                    (childCollection[i] as ParameterTableChildTableInfo).SetName(System.Text.Encoding.UTF8.GetString(childTableNameBytes[i], 0, childTableNameBytes[i].Length));
                }
            }

            lock (tqc.TableQueryMap)
            {
                tqc.TableQueryMap.Remove(uri);
            }

            // The count is read outside the lock. The handler that empties the map starts the row
            // topology stage.
            if (tqc.TableQueryMap.Count == 0)
            {
                TableQueryHeaderComplete(tqc, pt);
            }
        }

        /// <summary>
        /// Handles the gui-hint reply for a child table. The 'L' item, without its leading 'L', is
        /// resolved to a group name through GetTableColumnGroupName. The child then leaves both the
        /// child map and the parent's pending set.
        /// </summary>
        private void TableChildTableGuihintResponseHandler(string uri, PropertyDictionary properties, int transactionId)
        {
            //check whether received uri is same as what's in the map
            string uriInSentMap;
            if (!TryGetSentUri(transactionId, out uriInSentMap) || uriInSentMap != uri)
            {
                // On a mismatch, the child mapping is dropped but its TableQueryMap entry stays.
                _childTableQueryContextMap.Remove(uri);
                NotifyError(uriInSentMap, new CcspError(ErrorMessage.QueryUriMismatch));
                return;
            }
            RemoveFromTxnIdUriMap(transactionId);

            TableQueryContext tableContext = null;

            lock (_childTableQueryContextMap)
            {
                _childTableQueryContextMap.TryGetValue(uri, out tableContext);
                if (tableContext == null)
                {
                    _childTableQueryContextMap.Remove(uri);
                    NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
                    return;
                }
            }

            ParameterTable pt = tableContext.Parameter as ParameterTable;
            if (pt == null)
            {
                _childTableQueryContextMap.Remove(uri);
                NotifyError(uri, new CcspError(ErrorMessage.NullParameterTable));
                return;
            }

            // The child is found by uri. When none matches, no group is set, but the reply still
            // counts toward the header.
            IParameterTableChildTableInfo child = 
                (pt.ChildTableInfoList as ObservableCollection<IParameterTableChildTableInfo>).Where(p => { return p.Uri == uri; }).FirstOrDefault();

            if (child != null)
            {
                string guiHintString = CcspGuiHintPropertyParser.GetGuiHintString(properties);

                string tableHint = CcspGuiHintPropertyParser.GetSpecificGuiHintItem(guiHintString, 'L');

                string chidTableColumnGroupName = GetTableColumnGroupName(tableHint == null ? null : tableHint.TrimStart('L'), tableContext);

                (child as ParameterTableChildTableInfo).SetGroup(chidTableColumnGroupName);
            }

            _childTableQueryContextMap.Remove(uri);

            lock (tableContext.TableQueryMap)
            {
                tableContext.TableQueryMap.Remove(uri);
            }

            if (tableContext.TableQueryMap.Count == 0)
            {
                TableQueryHeaderComplete(tableContext, pt);
            }
        }

        /// <summary>
        /// Turns one column reply into a column object, applies visibility and group, and queues it
        /// for ordering. Enum columns also register their enum uri and, when needed, query the
        /// items. Every reply, even one that builds no column, removes its uri from the pending
        /// header set.
        /// </summary>
        private void TableColumnResponseHandler(string uri, PropertyDictionary properties, int transactionId)
        {
            string uriInSentMap;
            if (!TryGetSentUri(transactionId, out uriInSentMap) || uriInSentMap != uri)
            {
                NotifyError(uriInSentMap, new CcspError(ErrorMessage.QueryUriMismatch));
                return;
            }
            RemoveFromTxnIdUriMap(transactionId);

            int objectType;
            if (!properties.TryGetValue(PropType.OBJTYPE.ToString(), out objectType))
            {
                NotifyError(uri, new CcspError(ErrorMessage.QueryNoObjectType));
                return; 
            }

            // For example, "D.1.7.3" gives column id 3 and table uri "D.1.7".
            int end = uri.LastIndexOf('.') + 1;
            int colId = int.Parse(uri.Substring(end, uri.Length - end));

            string parameterUri = uri.Substring(0, uri.LastIndexOf('.'));

            QueryContext qc = null;
            TableQueryContext tqc = null;

            lock (_queryContextMap)
            {
                _queryContextMap.TryGetValue(parameterUri, out qc);
                tqc = qc as TableQueryContext;
                if (tqc == null)
                {
                    NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
                    return;
                }
            }

            string guiHintString = CcspGuiHintPropertyParser.GetGuiHintString(properties);
            string hintCtrl = CcspGuiHintPropertyParser.GetSpecificGuiHintItem(guiHintString, 'C');
            ControlType prefCtrlType = GetPreferControlType(hintCtrl);

            string webLinkInfo = null;

            if (prefCtrlType == ControlType.HyperlinkButton)
            {
                webLinkInfo = GetWebLinkInfo(hintCtrl, uri);
            }

            string orderHint = CcspGuiHintPropertyParser.GetSpecificGuiHintItem(guiHintString, 'Z');
            // The 'Z' item is read as hex. For example, "A" orders at 10. Without it, -1 is used,
            // which sorts first.
            int zOrderingNum = orderHint == null ? -1 : System.Convert.ToInt32(orderHint, 16);

            // Columns pass the whole gui hint string, while child tables pass only their trimmed
            // 'L' item.
            string groupOrder = GetTableColumnGroupName(guiHintString, tqc);

            ParameterTable parentTable = tqc.Parameter as ParameterTable;
            string columnDesc = null;
            properties.TryGetValue(BindingDictionary.Parameter.Description, out columnDesc);

            bool columnIsVisible = true;

            switch (objectType)
            {
                // Key columns take the table's last key name. Their visibility comes from the
                // IsVisible property and is then overridden by the 'H' hidden list.
                case (int)ObjType.KeyColumn:
                    ParameterTableKeyColumn keyCol = new ParameterTableKeyColumn();
                    if (parentTable.KeyNames.Length != 0)
                    {
                        keyCol.SetName(parentTable.KeyNames[parentTable.KeyNames.Count() - 1]);
                    }
                    keyCol.SetGroupName(groupOrder);
                    if (properties.TryGetValue(BindingDictionary.Parameter.IsVisible, out columnIsVisible))
                    {
                        keyCol.SetIsVisible(columnIsVisible);
                    }
                    if (tqc.TableHiddenColumnIdList.Contains(colId))
                    {
                        keyCol.SetIsVisible(false);
                    }
                    tqc.TableColumnOrderList.Add(new ParameterTableColumnZNumber {ZNumber = zOrderingNum, ColumnId = colId, Column = keyCol});
                    break;
                // Int and string columns without a Name property are skipped. No column is added
                // for them, but the reply still counts as received.
                case (int)ObjType.IntColumn:
                    string colName = "";
                    if (!properties.TryGetValue(BindingDictionary.Parameter.Name, out colName))
                    {
                        break;
                    }
                    ParameterTableColumn stringCol = new ParameterTableColumn();
                    stringCol.SetName(colName);
                    stringCol.SetDescription(columnDesc);
                    stringCol.SetGroupName(groupOrder);
                    stringCol.SetPreferredControlType(prefCtrlType);
                    if (properties.TryGetValue(BindingDictionary.Parameter.IsVisible, out columnIsVisible))
                    {
                        stringCol.SetIsVisible(columnIsVisible);
                    }
                    if (tqc.TableHiddenColumnIdList.Contains(colId))
                    {
                        stringCol.SetIsVisible(false);
                    }
                    tqc.TableColumnOrderList.Add(new ParameterTableColumnZNumber { ZNumber = zOrderingNum, ColumnId = colId, Column = stringCol });
                    break;
                case (int)ObjType.StrColumn:
                    string colNameStr = "";
                    if (!properties.TryGetValue(BindingDictionary.Parameter.Name, out colNameStr))
                    {
                        break;
                    }
                    ParameterTableStringColumn tableStringCol = new ParameterTableStringColumn();
                    tableStringCol.SetName(colNameStr);
                    tableStringCol.SetDescription(columnDesc);
                    tableStringCol.SetGroupName(groupOrder);
                    tableStringCol.SetPreferredControlType(prefCtrlType);
                    tableStringCol.SetWebLinkInfo(webLinkInfo);
                    if (properties.TryGetValue(BindingDictionary.Parameter.IsVisible, out columnIsVisible))
                    {
                        tableStringCol.SetIsVisible(columnIsVisible);
                    }
                    if (tqc.TableHiddenColumnIdList.Contains(colId))
                    {
                        tableStringCol.SetIsVisible(false);
                    }
                    tqc.TableColumnOrderList.Add(new ParameterTableColumnZNumber { ZNumber = zOrderingNum, ColumnId = colId, Column = tableStringCol });
                    break;
                // The column object needs a Name, but the enum reference is handled either way, so
                // the items still get fetched for an enum column without a name.
                case (int)ObjType.EnumColumn:
                    ParameterTableEnumColumn enumCol = null;
                    string colNameEnm = "";
                    if (properties.TryGetValue(BindingDictionary.Parameter.Name, out colNameEnm))
                    {
                        enumCol = new ParameterTableEnumColumn();
                        enumCol.SetName(colNameEnm);
                        enumCol.SetDescription(columnDesc);
                        enumCol.SetGroupName(groupOrder);
                        enumCol.SetPreferredControlType(prefCtrlType);
                        if (properties.TryGetValue(BindingDictionary.Parameter.IsVisible, out columnIsVisible))
                        {
                            enumCol.SetIsVisible(columnIsVisible);
                        }
                        if (tqc.TableHiddenColumnIdList.Contains(colId))
                        {
                            enumCol.SetIsVisible(false);
                        }
                        tqc.TableColumnOrderList.Add(new ParameterTableColumnZNumber { ZNumber = zOrderingNum, ColumnId = colId, Column = enumCol });
                    }

                    int enmRef = -1;
                    if (!properties.TryGetValue(PropType.ENUMREF.ToString(), out enmRef))
                    {
                        break;
                    }

                    // The last three segments are cut off and the dot before them is kept. For
                    // example, "D.1.7.3" gives "D.", so the enum uri becomes "D.2.<ENUMREF>", the
                    // same form ResponseHandler builds.
                    string deviceUri = uri.Substring(0, uri.LastIndexOf('.', uri.LastIndexOf('.', uri.LastIndexOf('.') - 1) - 1) + 1);
                    string enumUri = deviceUri + "2." + enmRef;

                    bool doQuery = false;
                    EnumItems enums = _dataModel.Retrieve<EnumItems>(enumUri);
                    if (enums == null)
                    {
                        lock (_enumQueryContextMap)
                        {
                            List<QueryContext> cqcList = null;
                            _enumQueryContextMap.TryGetValue(enumUri, out cqcList);
                            if (cqcList == null)
                            {
                                cqcList = new List<QueryContext>();
                                _enumQueryContextMap.Add(enumUri, cqcList);
                            }
                            // The table context waits on the enum only so that EnumResponseHandler
                            // stores the items in the model. That handler notifies no table
                            // contexts.
                            cqcList.Add(tqc);
                        }
                        doQuery = true;
                    }
                    else
                    {
                        PropertyDictionary pd2 = enums;
                        string[] enumLabels = null;
                        if (enumCol != null && pd2.TryGetValue(BindingDictionary.ParameterEnum.EnumLabels, out enumLabels))
                        {
                            enumCol.SetLabels(enumLabels);
                        }
                    }

                    List<int> refCols;
                    // The column id is recorded under its enum uri so the topology handler can
                    // later apply the labels to every column that uses that enum.
                    lock (parentTable.EnumUriColumnIdListMap)
                    {
                        if (parentTable.EnumUriColumnIdListMap.TryGetValue(enumUri, out refCols))
                        {
                            if (refCols == null)
                            {
                                refCols = new List<int>();
                                refCols.Add(colId);
                            }
                            refCols.Add(colId);
                        }
                        else
                        {
                            refCols = new List<int>();
                            refCols.Add(colId);
                            parentTable.EnumUriColumnIdListMap.Add(enumUri, refCols);
                        }
                    }

                    // The enum query is sent after the table's lock is released. A failed send
                    // only releases its transaction id.
                    if (doQuery)
                    {
                        int enumTransactionId = NewTransactionId(enumUri);
                        if (!_ccspClient.Send(enumTransactionId, CcspUriParser.ToArray(enumUri), CmdType.Query, PropType.NULL, null, EnumResponseHandler))
                        {
                            RemoveFromTxnIdUriMap(enumTransactionId);
                        }
                    }
                    break;
                default:
                    String dbgStr;
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        dbgStr = string.Format("TableColumnResponseHandler() -> Unprocessed Column: {0}, Object-Type: {1}", uri, objectType);
                        Log.Write(LogDictionary.Category.CcspAdapter, dbgStr);
                    }
                    break;
            }

            lock (tqc.TableQueryMap)
            {
                tqc.TableQueryMap.Remove(uri);
            }

            if (tqc.TableQueryMap.Count == 0)
            {
                TableQueryHeaderComplete(tqc, parentTable);
            }
        }

        /// <summary>
        /// Runs once all header replies are in. It adds the columns sorted by Z number, rebuilds
        /// the group maps and asks for the row topology. The table only moves to
        /// QueryingRowTopology when that send succeeds.
        /// </summary>
        private void TableQueryHeaderComplete(TableQueryContext tqc, ParameterTable pt)
        {
            tqc.TableColumnOrderList.Sort(CompareParameterTableColumnZNumber);

            ObservableCollection<IParameterTableColumn> columns = pt.Columns as ObservableCollection<IParameterTableColumn>;
            foreach (ParameterTableColumnZNumber p in tqc.TableColumnOrderList)
            {
                // The numeric column id becomes the column's string Id, and it is also the key in
                // ColumnIdInstanceMap used for the per-row cell queries.
                p.Column.SetId(string.Format("{0}", p.ColumnId));
                columns.Add(p.Column);

                pt.AddColumnIdInstanceMap(p.ColumnId, p.Column);
            }
            tqc.TableColumnOrderList.Clear();

            // Groups are rebuilt from scratch, with visible non-key columns only. A column without
            // a group goes under "General". GroupNameList keeps the order in which groups first
            // appear among the sorted columns.
            pt.ColumnIdGroupNameMap.Clear();
            List<string> groupList = pt.GroupNameList as List<string>;
            groupList.Clear();
            
            foreach (IParameterTableColumn column in columns)
            {
                if (!(column is ParameterTableKeyColumn) && column.IsVisible)
                {
                    if (column.GroupName == null)
                    {
                        pt.ColumnIdGroupNameMap.Add(column.Id, "General");

                        if (!groupList.Contains("General"))
                        {
                            groupList.Add("General");
                        }
                    }
                    else
                    {
                        pt.ColumnIdGroupNameMap.Add(column.Id, column.GroupName);

                        if (!groupList.Contains(column.GroupName))
                        {
                            groupList.Add(column.GroupName);
                        }
                    }
                }
            }

            //query for row topology
            int transactionId = NewTransactionId(pt.Uri);
            if (!_ccspClient.Send(transactionId, CcspUriParser.ToArray(pt.Uri), CmdType.Invoke, PropType.TABLE_ROW_TOPOLOGY, null, TableRowCollectionTopologyResponseHandler))
            {
                RemoveFromTxnIdUriMap(transactionId);
                return;
            }
            pt.TableQueryStatus = ParameterTable.QueryStatus.QueryingRowTopology;
        }

        /// <summary>
        /// Handles the reply to the TABLE_ROW_TOPOLOGY invoke. It first applies enum labels to enum
        /// columns from items already in the model, then starts a row query for each row marked
        /// present. A table with no present rows is completed here.
        /// </summary>
        private void TableRowCollectionTopologyResponseHandler(string uri, PropertyDictionary properties, int transactionId)
        {
            //check whether received uri is same as what's in the map
            string uriInSentMap;
            if (!TryGetSentUri(transactionId, out uriInSentMap) || uriInSentMap != uri)
            {
                NotifyError(uriInSentMap, new CcspError(ErrorMessage.QueryUriMismatch));
                return;
            }
            RemoveFromTxnIdUriMap(transactionId);

            QueryContext qc = null;

            lock (_queryContextMap)
            {
                _queryContextMap.TryGetValue(uri, out qc);
                if (qc == null)
                {
                    NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
                    return;
                }
            }

            ParameterTable pt = qc.Parameter as ParameterTable;

            // Labels are applied only if the enum items reached the model before this reply.
            // Missing enums are logged and skipped.
            foreach (KeyValuePair<string, List<int>> enumRefColPair in pt.EnumUriColumnIdListMap)
            {
                EnumItems enums = _dataModel.Retrieve<EnumItems>(enumRefColPair.Key);
                if (enums == null)
                {
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        string s = string.Format("TableRowCollectionTopologyResponseHandler() -> Error: can't find enum {0}", enumRefColPair.Key);
                        Log.Write(LogDictionary.Category.CcspAdapter, s);
                    }
                    continue;
                }

                PropertyDictionary pdEnums = enums;
                string[] enumLabels = null;
                pdEnums.TryGetValue(BindingDictionary.ParameterEnum.EnumLabels, out enumLabels);
                if (enumLabels != null)
                {
                    foreach (int colId in enumRefColPair.Value)
                    {
                        ParameterTableColumn c = pt.GetColumn(colId);
                        if (c != null && c is ParameterTableEnumColumn)
                        {
                            ((ParameterTableEnumColumn)c).SetLabels(enumLabels);
                        }
                    }
                }
            }

            byte[][] tableRowTopology;
            // The topology must be a single byte array with one byte per row index. Anything else
            // ends the handler without completing the table.
            if (!properties.TryGetValue(PropType.TABLE_ROW_TOPOLOGY.ToString(), out tableRowTopology) || tableRowTopology.Length != 1)
            {
                return;
            }

            int count = 0;
            for (int i = 0; i < tableRowTopology[0].Length; i++)
            {
                // A row is queried when bit 0 is clear and bit 1 is set. For example, 0x02 at
                // index 4 queries row 4, while 0x03 and 0x00 are skipped.
                if ((tableRowTopology[0][i] & 0x01) == 0x00 &&
                    (tableRowTopology[0][i] & 0x02) != 0x00)
                {
                    count++;
                    ExecuteParameterTableRow(uri, i, null);
                }
            }

            // With no rows to fetch, the table finishes here: it is stored if absent, its context
            // is dropped and it is reported.
            if (count == 0)
            {
                pt.TableQueryStatus = ParameterTable.QueryStatus.Complete;

                if (_dataModel.Retrieve<Parameter>(pt.Uri) == null)
                {
                    _dataModel.Add<Parameter>(pt.Uri, pt);
                }
                pt._dbg_CompleteSentContext = "Discovery completed in TableRowCollectionTopologyResponseHandler";
                RemoveFromQueryContextMap(pt.Uri);
                NotifyParameter(pt.Uri, pt);
            }
        }

        /// <summary>
        /// Builds one cell parameter from a cell reply and adds it to its pending row. A row is
        /// dispatched once none of its cells is null. The table completes when its last pending uri
        /// is removed.
        /// </summary>
        private void TableRowCellsResponseHandler(string uri, PropertyDictionary properties, int transactionId)
        {
            //check whether received uri is same as what's in the map
            string uriInSentMap;
            if (!TryGetSentUri(transactionId, out uriInSentMap) || uriInSentMap != uri)
            {
                NotifyError(uriInSentMap, new CcspError(ErrorMessage.QueryUriMismatch));
                return;
            }
            RemoveFromTxnIdUriMap(transactionId);

            int objectType = 0;
            // Null properties pass the object-type check and are then reported as
            // QueryNoProperties.
            if (properties != null && !properties.TryGetValue(PropType.OBJTYPE.ToString(), out objectType))
            {
                NotifyError(uri, new CcspError(ErrorMessage.QueryNoObjectType));
                return;
            }

            if (properties == null)
            {
                NotifyError(uri, new CcspError(ErrorMessage.QueryNoProperties));
                return;
            }

            string[] split = uri.Split('.');
            if (split.Count() <= 1)
            {
                NotifyError(uri, new CcspError(ErrorMessage.QueryUriWrongFormat));
                return;
            }

            // For example, "D.1.7.3.5" gives row 5, column 3 and table uri "D.1.7".
            int rowId = int.Parse(split[split.Length - 1]);
            int colId = int.Parse(split[split.Length - 2]);

            string parameterUri = uri.Substring(0, uri.LastIndexOf('.', uri.LastIndexOf('.') - 1));

            QueryContext qc = null;
            TableQueryContext tqc = null;

            lock (_queryContextMap)
            {
                _queryContextMap.TryGetValue(parameterUri, out qc);
                tqc = qc as TableQueryContext;
                if (tqc == null)
                {
                    NotifyError(uri, new CcspError(ErrorMessage.NullQueryContext));
                    return;
                }
            }

            // A context without a table returns silently, and the cell stays in TableQueryMap.
            if (qc.Parameter == null || !(qc.Parameter is ParameterTable))
            {
                return;
            }
            ParameterTable pt = tqc.Parameter as ParameterTable;

            ParameterTableRow tableRow = null;
            lock (tqc.TableRowQueryMap)
            {
                tqc.TableRowQueryMap.TryGetValue(rowId, out tableRow);
                if (tableRow != null)
                {

                    Parameter param = null;
                    ParameterTableColumn col = null;
                    // Each cell type gets its column's name, description and preferred control
                    // added to the reply before it is notified, so cells carry the column
                    // metadata.
                    switch (objectType)
                    {
                        case (int)ObjType.IntColumnElem:
                            param = new ParameterRange();
                            col = pt.GetColumn(colId);
                            if (col != null)
                            {
                                properties.Add(BindingDictionary.Parameter.Name, col.Name);
                                properties.Add(BindingDictionary.Parameter.Description, col.Description);
                                properties.Add(BindingDictionary.Parameter.PreferControlType, col.PreferControlType);
                            }
                            param.Notify(uri, properties, false);


                            tableRow.UpdateRowValue(colId, param);
                            tableRow._dbg_ValidParameterCount++;

                            break;
                        case (int)ObjType.EnumColumnElem:
                            param = new ParameterEnum();
                            col = pt.GetColumn(colId);
                            if (col != null)
                            {
                                if (col is ParameterTableEnumColumn && (col as ParameterTableEnumColumn).Labels != null)
                                {
                                    properties.Add(BindingDictionary.ParameterEnum.EnumLabels, (col as ParameterTableEnumColumn).Labels);
                                }
                                properties.Add(BindingDictionary.Parameter.Name, col.Name);
                                properties.Add(BindingDictionary.Parameter.Description, col.Description);
                                properties.Add(BindingDictionary.Parameter.PreferControlType, col.PreferControlType);             
                            }
                            param.Notify(uri, properties, false);

                            
                            tableRow.UpdateRowValue(colId, param);
                            tableRow._dbg_ValidParameterCount++;
                            break;
                        case (int)ObjType.StrColumnElem:
                            col = pt.GetColumn(colId);
                            // String cells use the dynamic-list parameter when their column
                            // prefers a dynamic list or dynamic combo box.
                            if (col != null && (col.PreferControlType == ControlType.DynamicStringListControl || col.PreferControlType == ControlType.DynamicStringComboBox))
                            {
                                param = new ParameterDynamicStringList();
                            }
                            else
                            {
                                param = new ParameterString();
                            }

                            if (col != null)
                            {
                                properties.Add(BindingDictionary.Parameter.Name, col.Name);
                                properties.Add(BindingDictionary.Parameter.Description, col.Description);
                                properties.Add(BindingDictionary.Parameter.PreferControlType, col.PreferControlType);
                                // Only string columns have link info; for other column types the
                                // value added is null.
                                properties.Add(BindingDictionary.ParameterString.WebLinkInfo, (col as ParameterTableStringColumn)?.WebLinkInfo);
                            }
                            param.Notify(uri, properties, false);

                            tableRow.UpdateRowValue(colId, param);
                            tableRow._dbg_ValidParameterCount++;
                            break;
                        // Key cells receive the table's KeyNames, but only when their column
                        // exists.
                        case (int)ObjType.KeyColumnElem:
                            param = new ParameterTableKey();
                            col = pt.GetColumn(colId);
                            if (col != null)
                            {
                                properties.Add(BindingDictionary.ParameterTable.KeyNames, pt.KeyNames);
                            }
                            param.Notify(uri, properties, false);
                            
                            tableRow.UpdateRowValue(colId, param);
                            tableRow._dbg_ValidParameterCount++;
                            break;
                        default:
                            String dbgStr;
                            if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                            {
                                dbgStr = string.Format("TableRowCellsResponseHandler() -> Unprocessed Column: {0}, Object-Type: {1}", uri, objectType);
                                Log.Write(LogDictionary.Category.CcspAdapter, dbgStr);
                            }
                            // Unknown cell types leave the cell unset, so the row is not
                            // dispatched by this reply.
                            tableRow._dbg_InvalidParameterCount++;
                            break;
                    }

                    // The row is ready only when none of its cells is null. It is then passed to
                    // the table and removed from the pending rows, so a later request for the same
                    // row id is accepted again.
                    if (tableRow.Parameters.Count(p => { return p.Value == null; }) == 0)
                    {
                        pt.DispatchAddRow(rowId, tableRow, (qc as TableQueryContext).ReorderRows);

                        tqc.TableRowQueryMap.Remove(rowId);
                    }
                }
            }

            lock (tqc.TableQueryMap)
            {
                tqc.TableQueryMap.Remove(uri);
            }

            // Once every pending cell uri is removed, the table is marked Complete, pending row
            // ids are cleared, and the table is stored if absent, dropped from the context map and
            // reported.
            if (tqc.TableQueryMap.Count == 0)
            {
                pt.TableQueryStatus = ParameterTable.QueryStatus.Complete;
                pt.DeleteRowsFromPendingRowIdList();

                if (_dataModel.Retrieve<Parameter>(pt.Uri) == null)
                {
                    _dataModel.Add<Parameter>(pt.Uri, pt);
                }

                RemoveFromQueryContextMap(parameterUri);
                pt._dbg_CompleteSentContext = "Discovery completed in TableRowCellsResponseHandler";
                NotifyParameter(pt.Uri, pt);
            }
        }

        /// <summary>
        /// Maps the 'C' gui hint item to a control type, ignoring case. EB, BT, IP and PW must
        /// match exactly. LNK, SA and SD only need to appear in the string and are tested in that
        /// order, so "CLNK" gives HyperlinkButton. A null item or no match gives None.
        /// </summary>
        private ControlType GetPreferControlType(string ctrlStr)
        {
            if (ctrlStr == null)
            {
                return ControlType.None;
            }

            string upperStr = ctrlStr.ToUpperInvariant();

            if (string.Equals(upperStr, "EB"))
            {
                return ControlType.EditBox;
            }

            if (string.Equals(upperStr, "BT"))
            {
                return ControlType.Button;
            }

            if (string.Equals(upperStr, "IP"))
            {
                return ControlType.IpEditBox;
            }

            if (string.Equals(upperStr, "PW"))
            {
                return ControlType.PasswordBox;
            }

            if (upperStr.Contains("LNK"))
            {
                return ControlType.HyperlinkButton;
            }

            if (upperStr.Contains("SA"))
            {
                return ControlType.DynamicStringListControl;
            }
            
            if (upperStr.Contains("SD"))
            {
                return ControlType.DynamicStringComboBox;
            }    

            return ControlType.None;
        }

        private string GetWebLinkInfo(string ctrlStr, string uri)
        {
            string upperStr = ctrlStr.ToUpperInvariant();

            if (upperStr.Contains("CLNK"))
            {
                // The hint was upper-cased, so the scheme part comes back upper-case.
                string[] carray = upperStr.Substring(upperStr.IndexOf('-') + 1).Split('-');
                
                if (carray.Length >= 1)
                {
                    string linkKind = carray[0].ToUpperInvariant();
                    if (linkKind.Equals("A"))
                    {
                        return "";
                    }
                    else if (linkKind.Equals("R") && carray.Length >= 2)
                    {
                        string[] ss = CcspUriParser.ToArray(uri);
                        string RemoteIp = ss[0];
                        
                        return carray[1] + "://" + RemoteIp;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves a group path from the first ';'-separated part of the hint. That part must
        /// contain '/' and hold hex folder indexes separated by '/'. Each index is looked up in the
        /// device's folder name array, and the names are joined with '.'. For example, "/1/3" gives
        /// "&lt;name 1&gt;.&lt;name 3&gt;".
        /// </summary>
        private string GetTableColumnGroupName(string guiHint, QueryContext qc)
        {
            if (guiHint == null || qc == null)
            {
                return null; //General
            }

            string groupName = null;
            int index = -1;
            object oNameDictionary = null;
            

            string[] ctrl = guiHint.Split(';');
            if (!ctrl[0].Contains('/'))
            {
                return null;  //no group applies to this column
            }
            guiHint = ctrl[0].TrimStart('/');
            if (guiHint != "")
            {
                string[] groupInfo = guiHint.Split('/');
                if (groupInfo != null)
                {
                    foreach (string oneGroup in groupInfo)
                    {
                        // An index of 0, or one outside the name array, is skipped. With no folder
                        // name array on the device, the result stays null, and callers treat null
                        // as the "General" group.
                        index = System.Convert.ToInt32(oneGroup, 16);
                        if (qc.ModelDevice.PropertyMap != null)
                        {
                            if (qc.ModelDevice.PropertyMap.TryGetValue(BindingDictionary.Device.ParameterFolderNameDictionary, out oNameDictionary))
                            {
                                if (oNameDictionary is String[])
                                {
                                    if (oNameDictionary != null)
                                    {
                                        if (index > 0 && index < (oNameDictionary as String[]).Length)
                                        {
                                            if (groupName == null)
                                            {
                                                groupName = (oNameDictionary as String[])[index];
                                            }
                                            else
                                            {
                                                groupName = groupName + '.' + (oNameDictionary as String[])[index];
                                            }   
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // A hint made only of '/' characters gives "General" directly.
                groupName = "General";
            }
            return groupName;
        }
    }
}
