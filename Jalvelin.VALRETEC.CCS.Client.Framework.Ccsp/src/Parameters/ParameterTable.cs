using System;
using System.Collections.Generic;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using System.Collections.ObjectModel;
using System.Text;
using System.Linq;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters
{
    /// <summary>
    /// Contains the backend management and data handling for the DeviceEngine (DEAF) table objects.
    /// This class is not usually accessed by clients directly. Client uses the
    /// Jalvelin.VALRETEC.CCS.Client.Framework. IParameterTable type
    /// </summary>
    public class ParameterTable : Parameter, IParameterTable
    {
        #region Enumerations
        /// <summary>
        /// Table query status.
        /// </summary>
        public enum QueryStatus
        {
            /// <summary>
            /// Stages of fetching a table from the device, in the order they are expected to run.
            /// </summary>
            NotStarted = 0,         // Initial state, table query not yet started
            QueryingHeader,         // Currently quering the table header
            QueryingRowTopology,    // Currently quering the table row topology
            QueryingRow,            // Currently quering the table row parameters
            Complete,               // The table query is complete
        }
        #endregion Enumerations
        #region Events
        new public event EventHandler<EventArgs> CollectionChangeBegin;     // Event of beginning of collection changes
        new public event EventHandler<EventArgs> CollectionChangeEnd;       // Event of end of collection changes
        public event EventHandler<ParameterTableKeyColumnValueChangedEventArgs> KeyColumnValueChanged;      // Event of key column value changed
        #endregion Events
        #region Properties
        /// <summary>
        /// This is a separate lock object from Access, used to serialise cell property updates.
        /// </summary>
        new public object RowAccess { get { return _rowAccess; } }
        /// <summary>
        /// Gets the maximum allowed number of rows in the table
        /// </summary>
        public int MaxSize { get { lock (Access) { return _maxSize; } } }
        /// <summary>
        /// Gets the key names of the key columns
        /// </summary>
        public string[] KeyNames { get { lock (Access) { return _keyNames; } } }
        /// <summary>
        /// Gets the table description.
        /// </summary>
        public string Description { get { lock (Access) { return _description; } } }
        /// <summary>
        /// Gets the table function name
        /// </summary>
        public string FunctionName { get { lock (Access) { return _functionName; } } }
        /// <summary>
        /// Gets the parameter table columns collection
        /// </summary>   
        public IEnumerable<IParameterTableColumn> Columns { get { lock (Access) { return _columns; } } }
        /// <summary>
        /// Gets the parameter table rows collection
        /// </summary>      
        public IEnumerable<IParameterTableRow> Rows { get { lock (Access) { return _rows; } } }
        /// <summary>
        /// Gets this table's immediate child tables' information
        /// </summary>
        public IEnumerable<IParameterTableChildTableInfo> ChildTableInfoList { get { lock (Access) { return _childTableInfoList; } } }
        /// <summary>
        /// Gets the group names of this table
        /// </summary>
        public IEnumerable<string> GroupNameList { get { lock (Access) { return _groupNameList; } } }
        /// <summary>
        /// Gets the column id to group name map of this table
        /// </summary>
        public IDictionary<string, string> ColumnIdGroupNameMap { get { lock (Access) { return _columnIdGroupNameMap; } } }
        #endregion Properties
        #region Package Level Properties
        /// <summary>
        /// Gets or Sets the parent table uri
        /// </summary>
        internal string ParentTableUri { get { lock (Access) { return _parentTableUri; } } set { lock (Access) { if (_parentTableUri != value) { _parentTableUri = value; } } } }
        /// <summary>
        /// Gets or Sets the table query status
        /// </summary>
        internal QueryStatus TableQueryStatus { get { lock (Access) { return _tableQueryStatus; } } set { lock (Access) { if (_tableQueryStatus != value) { _tableQueryStatus = value; } } } }
        /// <summary>
        /// Gets or Sets whether this table has child tables indicator
        /// </summary>
        internal bool HasChildTables { get { lock (Access) { return _hasChildTables; } } set { lock (Access) { if (_hasChildTables != value) { _hasChildTables = value; } } } }
        /// <summary>
        /// Gets or Sets this table's column count
        /// </summary>
        internal int TableColumnCount { get { lock (Access) { return _tableColumnCount; } } set { lock (Access) { if (_tableColumnCount != value) { _tableColumnCount = value; } } } }
        /// <summary>
        /// Gets the column id to column instance map
        /// </summary>
        internal Dictionary<int, ParameterTableColumn> ColumnIdInstanceMap { get { lock (Access) { return _columnIdInstanceMap; } } }
        /// <summary>
        /// Gets the row id to row instance map
        /// </summary>
        internal Dictionary<int, ParameterTableRow> RowIdInstanceMap { get { lock (Access) { return _rowIdInstanceMap; } } }
        /// <summary>
        /// Gets the Enum column's enum uri to column id list map
        /// </summary>
        internal Dictionary<string, List<int>> EnumUriColumnIdListMap { get { lock (Access) { return _enumUriColumnIdListMap; } } }
        /// <summary>
        /// Gets the Pending Delete Row Id List
        /// </summary>
        internal IEnumerable<int> PendingDeleteRowIdList { get { lock (Access) { return _pendingDeleteRowIdList; } } }
        #endregion Package Level Properties
        #region Package Level Methods
        /// <summary>
        /// If the ParameterTable object is bound to a target, raise the CollectionBeginChange
        /// event to inform the target.
        /// </summary>
        internal void RaiseEventCollectionChangeBegin()
        {
            if (CollectionChangeBegin is not null)
            {
                CollectionChangeBegin(this, null);
            }
        }
        /// <summary>
        /// If the ParameterTable object is bound to a target, raise the CollectionChangeEnd
        /// event to inform the target.
        /// </summary>
        internal void RaiseEventCollectionChangeEnd()
        {
            if (CollectionChangeEnd is not null)
            {
                CollectionChangeEnd(this, null);
            }
        }
        /// <summary>
        /// Method for raise the table KeyColumnValueChanged event
        /// </summary>
        /// <param name="e">ParameterTableKeyColumnValueChangedEventArgs object, which contains the old key column values and the new key column values</param>
        internal void RaiseEventKeyColumnValueChanged(ParameterTableKeyColumnValueChangedEventArgs e)
        {
            if (KeyColumnValueChanged is not null)
            {
                KeyColumnValueChanged(this, e);
            }
        }
        /// <summary>
        /// Method for raise the table AddRow event
        /// </summary>
        /// <param name="rowId">The row id to be added</param>
        /// <param name="ptr">The row instance to be added</param>
        /// <param name="reorderRows">Flag for whether reorder the table rows</param>
        internal void DispatchAddRow(int rowId, ParameterTableRow ptr, bool reorderRows)
        {
            bool isAddSuccess = false;
            lock (Access)
            {
                // Check duplicate row id entry
                if (_rowIdInstanceMap.ContainsKey(rowId))
                {
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        Log.Write(LogDictionary.Category.CcspAdapter, string.Format("ParameterTable::DispatchAddRow()-> ParameterTable [{0}] contains duplicated row id = [{1}]", _uri, rowId));
                    }
                }
                else
                {
                    _rowIdInstanceMap.Add(rowId, ptr);
                    isAddSuccess = true;
                }
            }
            if (isAddSuccess)
            {
                // The id map is updated at once under the lock, while the visible row collection
                // changes later on the UI thread. Between the two steps HasRowId and GetRow
                // already see the new row, but Rows does not list it yet.
                BeginInvoke(delegate ()
                {
                    // The begin and end events surround the collection change, so a bound target
                    // sees each add as one bracketed change. They are raised outside the lock so
                    // that handlers do not run while Access is held.
                    RaiseEventCollectionChangeBegin();         // Raise the CollectionChangeBegin event to Notify UI update begin
                    lock (Access)
                    {
                        if (!reorderRows)
                            _rows.Add(ptr);
                        else
                        {
                            // With no row holding a larger id the new row is appended, so the
                            // ascending order by RowId that earlier reordered inserts built is
                            // kept. For example, rows with ids 1, 3 and 7 plus a new row 5 gives
                            // index 2 and the result 1, 3, 5, 7.
                            int index = _rows.Count;
                            if (_rows.Count > 0)
                            {
                                var row = _rows.FirstOrDefault(r => r.RowId > ptr.RowId);
                                if (row is not null)
                                    index = _rows.IndexOf(row);
                            }
                            _rows.Insert(index, ptr);
                        }
                    }
                    RaiseEventCollectionChangeEnd();           // Raise the CollectionChangeEnd event to Notify UI update end
                });
            }
        }
        /// <summary>
        /// Method for raise the table DeleteRow event
        /// </summary>
        /// <param name="rowId">The row id to be deleted</param>
        internal void DispatchDeleteRow(int rowId)
        {
            // Removal runs inside the UI-thread callback and takes the row collection and row as
            // arguments. That way the row captured now is what gets removed, whatever the map
            // holds later.
            Action<ObservableCollection<IParameterTableRow>, IParameterTableRow> fnRemove = (rowCollection, rowItem) =>
            {
                // A failed removal is logged and swallowed, so one bad row cannot abort the queued
                // UI work. The id map entry is already gone either way.
                try
                {
                    rowCollection.Remove(rowItem);
                }
                catch (Exception e)
                {
                    if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                    {
                        string logText = string.Format("ParameterTable.DispatchDeleteRow() -> Row{0}, Error: {1}", rowItem.RowId, e.Message);
                        Log.Write(LogDictionary.Category.CcspAdapter, logText);
                    }
                }
            };

            ParameterTableRow row = null;
            lock (Access)
            {
                // The row leaves the id map at once, so cell notifications for this id find no row
                // and are ignored from here on. That happens even before the UI removal has run.
                if (_rowIdInstanceMap.TryGetValue(rowId, out row))
                {
                    _rowIdInstanceMap.Remove(rowId);
                }
            }


            if (row != null)
            {
                BeginInvoke(() =>
                    {
                        RaiseEventCollectionChangeBegin();          // Raise the CollectionChangeBegin event to Notify UI update begin
                        lock (Access)
                            fnRemove(_rows, row);
                        RaiseEventCollectionChangeEnd();            // Raise the CollectionChangeEnd event to Notify UI update end
                    });
            }
        }
        /// <summary>
        /// Method for getting the parameter table column instance
        /// </summary>
        /// <param name="columnId">The column id</param>
        /// <returns>ParameterTableColumn object instance</returns>
        internal ParameterTableColumn GetColumn(int columnId)
        {
            ParameterTableColumn c = null;
            lock (Access)
            {
                _columnIdInstanceMap.TryGetValue(columnId, out c);
            }
            return c;
        }
        /// <summary>
        /// Method for notifying the cell property
        /// </summary>
        /// <param name="columnId">The column id which will be notified</param>
        /// <param name="rowId">The row id which will be notified</param>
        /// <param name="properties">The properties passed in for notifying the cell</param>
        /// <param name="bForceUpdate">Flag for whether force to update the cell property</param>
        internal void NotifyCellProperty(int columnId, int rowId, PropertyDictionary properties, bool bForceUpdate = false)
        {
            ParameterTableRow r = GetRow(rowId);
            if (r != null)
            {
                try
                {
                    // Cell updates are serialised on RowAccess rather than on Access. Row adds and
                    // deletes use Access, so the two locks do not exclude each other.
                    lock (RowAccess)
                    {
                        // Row parameters are keyed by the column id written as a decimal string.
                        // For example, column 12 becomes "12".
                        string id = string.Format("{0}", columnId);
                        Parameter parameter = r.Parameters[id] as Parameter;
                        if (parameter is not null)
                        {
                            // A key column's values before the update, for the change event
                            List<object> oldKeyValues = (parameter.Value as ParameterTableKeyItemList)?.Select(k => k.Value).ToList();
                            parameter.Notify(r.Parameters[id].Uri, properties, bForceUpdate);
                            int[] values;
                            //Check if this column is key column
                            if (properties.TryGetValue<int[]>(BindingDictionary.ParameterTable.KeyValues, out values))
                            {
                                if (HasBinding())
                                {
                                    BeginInvoke(() =>
                                        {
                                            RaiseEventKeyColumnValueChanged(new ParameterTableKeyColumnValueChangedEventArgs(oldKeyValues, values.Cast<object>()));                  // To Notify UI that the key column value changed
                                        });
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    throw new Exception($"Index out of range error. Table Name: {Name}, Row-Column: ({rowId},{columnId}), Parameter-Count:{r.Parameters.Count}, Valid-Cell-Count:{r._dbg_ValidParameterCount}, Invalid-Cell-Count:{r._dbg_InvalidParameterCount}, {_dbg_CompleteSentContext}, QueryStatus:{TableQueryStatus}\n{properties}\n" + Dump());
                }
            }
        }
        /// <summary>
        /// Method for adding Column Id Instance Map
        /// </summary>
        /// <param name="id">The column id</param>
        /// <param name="column">The ParameterTableColumn instance corresponds to this id.</param>
        internal void AddColumnIdInstanceMap(int id, ParameterTableColumn column)
        {
            lock (Access)
            {
                _columnIdInstanceMap.Add(id, column);
            }
        }
        /// <summary>
        /// Method for verifying if there is a specified row id.
        /// </summary>
        /// <param name="rowId">The row id</param>
        /// <returns>If the row exist, return true. Otherwise, returnfalse.</returns>
        internal bool HasRowId(int rowId)
        {
            lock (Access)
            {
                return _rowIdInstanceMap.ContainsKey(rowId);
            }
        }
        /// <summary>
        /// Method for verifying if this table's column enum labels all initiated.
        /// </summary>
        /// <returns>If everything is ready, return true. Otherwise, return false.</returns>
        internal bool IsSetAllEnumColumnLabels()
        {
            lock (Access)
            {
                // GetColumn also locks Access, which is re-entrant here. Columns that are missing
                // or are not enum columns are skipped, so only enum columns whose labels are still
                // null make this return false. An empty map returns true.
                foreach (KeyValuePair<string, List<int>> uriColumnsPair in EnumUriColumnIdListMap)
                {
                    foreach (int id in uriColumnsPair.Value)
                    {
                        ParameterTableColumn column = GetColumn(id);
                        if (column is ParameterTableEnumColumn)
                        {
                            if ((column as ParameterTableEnumColumn).Labels == null)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Method for adding pending delete row
        /// </summary>
        /// <param name="rowId">The row id</param>
        internal void AddPendingDeleteRowIdList(int rowId)
        {
            lock (Access)
            {
                _pendingDeleteRowIdList.Add(rowId);
            }
        }
        /// <summary>
        /// Method for deleting pending delete row id list
        /// </summary>
        internal void DeleteRowsFromPendingRowIdList()
        {
            lock (Access)
            {
                // DispatchDeleteRow takes Access again while Access is already held here. This
                // only works because a C# lock is re-entrant on the same thread, and every delete
                // is merely queued before the list is cleared.
                foreach (int rowId in _pendingDeleteRowIdList)
                {
                    DispatchDeleteRow(rowId);
                }
                _pendingDeleteRowIdList.Clear();
            }
        }
        #endregion Package Level Methods
        #region Protected and Private
        protected int _maxSize;                                                                                                                 // Maximum number of table rows
        protected string[] _keyNames;                                                                                                           // Key column names
        protected string _functionName;                                                                                                         // Table function name
        protected ObservableCollection<IParameterTableColumn> _columns;                                                                         // Table columns
        protected ObservableCollection<IParameterTableRow> _rows;                                                                               // Table rows
        protected ObservableCollection<IParameterTableChildTableInfo> _childTableInfoList;                                                      // Child table information
        protected List<string> _groupNameList;                                                                                                  // Group names
        protected Dictionary<string, string> _columnIdGroupNameMap;                                                                             // Column id to group name map
        protected string _parentTableUri;                                                                                                       // Parent table uri
        protected QueryStatus _tableQueryStatus;                                                                                                // Table query status
        protected bool _hasChildTables;                                                                                                         // Whether this table has child tables
        protected int _tableColumnCount;                                                                                                        // Table column count
        /// <summary>
        /// This is public and read only when building the exception text in NotifyCellProperty.
        /// </summary>
        public string _dbg_CompleteSentContext;
        protected object _rowAccess = new object();
        protected Dictionary<int, ParameterTableColumn> _columnIdInstanceMap = new Dictionary<int, ParameterTableColumn>();                    // Column id and column instance map
        protected Dictionary<int, ParameterTableRow> _rowIdInstanceMap = new Dictionary<int, ParameterTableRow>();                              // Row id and row instance map
        protected Dictionary<string, List<int>> _enumUriColumnIdListMap = new Dictionary<string, List<int>>();                                // the enum uri to column id list map
        protected List<int> _pendingDeleteRowIdList = new List<int>();                                                                        // pending delete row id list
        /// <summary>
        /// Constructor for class ParameterTable
        /// </summary>
        internal ParameterTable()
        {
            _columns = new ObservableCollection<IParameterTableColumn>();
            _rows = new ObservableCollection<IParameterTableRow>();
            _childTableInfoList = new ObservableCollection<IParameterTableChildTableInfo>();

            _tableQueryStatus = QueryStatus.NotStarted;
            _hasChildTables = false;
            _tableColumnCount = 0;
            _parentTableUri = null;

            _columnIdGroupNameMap = new Dictionary<string, string>();
            _groupNameList = new List<string>();
        }
        /// <summary>
        /// Method for getting the ParameterTableRow object instance
        /// </summary>
        /// <param name="rowId">The row id</param>
        /// <returns>ParameterTableRow object instance</returns>
        private ParameterTableRow GetRow(int rowId)
        {
            ParameterTableRow r = null;
            lock (Access)
            {
                _rowIdInstanceMap.TryGetValue(rowId, out r);
            }
            return r;
        }
        /// <summary>
        /// Method for updating the table properties from the passed in properties.
        /// </summary>
        /// <param name="uri">The table uri</param>
        /// <param name="properties">The table properties</param>
        /// <param name="bForceUpdate">Flag for whether force to update</param>
        override internal void Update(string uri, PropertyDictionary properties, bool bForceUpdate = false)
        {
            lock (Access)
            {
                // The base update is always called without force, whatever bForceUpdate says. Each
                // property below raises a change notification only when its value differs.
                base.Update(uri, properties, false);
                string[] keyNames = null;
                if (properties.TryGetValue<string[]>(BindingDictionary.ParameterTable.KeyNames, out keyNames)
                    && (keyNames != _keyNames))
                {
                    _keyNames = keyNames;
                    NotifyPropertyChanged(BindingDictionary.ParameterTable.KeyNames);
                }
                string functionName = null;
                if (properties.TryGetValue<string>(BindingDictionary.ParameterTable.FunctionName, out functionName)
                    && (functionName != _functionName))
                {
                    _functionName = functionName;
                    NotifyPropertyChanged(BindingDictionary.ParameterTable.FunctionName);
                }
                int maxTableEntries;
                if (properties.TryGetValue<int>(BindingDictionary.ParameterTable.MaxTableEntries, out maxTableEntries)
                    && (maxTableEntries != _maxSize))
                {
                    _maxSize = maxTableEntries;
                    NotifyPropertyChanged(BindingDictionary.ParameterTable.MaxTableEntries);
                }
                int parentTableId = 0;
                if (properties.TryGetValue<int>(BindingDictionary.ParameterTable.ParentTableId, out parentTableId))
                {
                    // The parent URI is this table's URI up to and including the last dot,
                    // followed by the parent id. For example, "a.b.7" with parent 3 gives "a.b.3".
                    // If the URI has no dot, LastIndexOf returns -1 and the result is just the id.
                    ParentTableUri = uri.Substring(0, uri.LastIndexOf('.') + 1) + parentTableId;
                }
                int numobj;
                if (properties.TryGetValue<int>(PropType.NUMOBJ.ToString(), out numobj))
                {
                    TableColumnCount = numobj;
                }
                int[] childTableIds;
                if (properties.TryGetValue<int[]>(BindingDictionary.ParameterTable.ChildTableIds, out childTableIds))   // set this table have child tables
                {
                    if (childTableIds is not null && childTableIds.Length > 0)
                    {
                        HasChildTables = true;
                        // The base is taken from the Uri property but cut at a position found in
                        // the uri argument, so the two must agree for the substring to be right.
                        // Child URIs come out as base + "." + id, for example "a.b" + ".9".
                        string baseUri = Uri.Substring(0, uri.LastIndexOf('.'));
                        // Each update that carries a non-empty id list replaces the entries.
                        // Children are named by their 1-based position in this update, not by
                        // their id.
                        _childTableInfoList.Clear();
                        for (int i = 0; i < childTableIds.Length; i++)
                        {
                            ParameterTableChildTableInfo pctti = new ParameterTableChildTableInfo();
                            pctti.SetUri(baseUri + "." + childTableIds[i]);
                            pctti.SetName("Child Table " + (i + 1));
                            _childTableInfoList.Add(pctti);
                        }
                    }
                }
            }

        }
        public string Dump()
        {
            StringBuilder strb = new StringBuilder();

            try
            {
                // Basic table info
                strb.AppendFormat("\nTable: {0}\n\tQueryStatus: {1}\n\tUri: {2}\n\tColumnCount: {3}\n\tRowCount: {4}", this.Name, this.TableQueryStatus, this.Uri, _columns.Count, _rows.Count);
                // columns
                strb.Append("\n\tColumns:\n\t\tName\tId\tPreferControl\tGroupName");
                // The dump locks on the collection objects themselves, not on Access. Any
                // exception is swallowed, so the text built up to the failure point is returned.
                // Null parameter values would make the enable section stop the dump early.
                lock (Columns)
                {
                    foreach (IParameterTableColumn column in this.Columns)
                    {
                        strb.AppendFormat("\n\t\t{0}\t{1}\t{2}\t{3}", column.Name, column.Id, column.PreferControlType, column.GroupName);
                    }
                }

                // rows
                strb.Append("\n\tRows:\n\t\tId\tValidCount\tInvalidCount");
                lock (Rows)
                {
                    foreach (IParameterTableRow row in this.Rows)
                    {
                        strb.AppendFormat("\n\t\t{0}\t{1}\t{2}", row.RowId, row.Parameters.Count(p => p.Value != null), row.Parameters.Count(p => p.Value == null));
                    }
                }

                // values
                strb.Append("\n\tParameterValues:\n\t\tRowId\t");
                lock (Columns)
                {
                    foreach (IParameterTableColumn column in this.Columns)
                    {
                        strb.AppendFormat("{0}({1})", column.Name, column.Id);
                        if (column is ParameterTableEnumColumn)
                        {
                            strb.Append(" (Labels: ");
                            string[] list = (column as ParameterTableEnumColumn).Labels;
                            if (list != null)
                            {
                                foreach (string s in list)
                                {
                                    strb.AppendFormat("{0},", s);
                                }
                            }
                            strb.Append(")");
                        }
                        strb.Append("\t");
                    }
                }
                lock (Rows)
                {
                    foreach (IParameterTableRow row in this.Rows)
                    {
                        strb.AppendFormat("\n\t\t{0}\t", row.RowId);
                        foreach (KeyValuePair<string, IParameter> p in row.Parameters)
                        {
                            strb.AppendFormat("{0}", p.Value is null ? "NULL" : p.Value.Value);
                            if (p.Value is ParameterEnum)
                            {
                                strb.AppendFormat(" (IntValue: {0})", (p.Value as ParameterEnum).IntValue);
                                strb.Append("(EnableList: ");
                                IEnumerable<int> list = (p.Value as ParameterEnum).EnumEnable;
                                if (list != null)
                                {
                                    foreach (int i in list)
                                    {
                                        strb.AppendFormat("{0},", i);
                                    }
                                }
                                strb.Append(")");
                            }
                            strb.Append("\t");
                        }
                    }
                }

                strb.Append("\n\tParameterEnabelDisable:\n\t\tRowId\t");
                lock (Columns)
                {
                    foreach (IParameterTableColumn column in this.Columns)
                    {
                        strb.AppendFormat("{0}\t", column.Name);
                    }
                }
                lock (Rows)
                {
                    foreach (IParameterTableRow row in this.Rows)
                    {
                        strb.AppendFormat("\n\t\t{0}\t", row.RowId);
                        foreach (KeyValuePair<string, IParameter> p in row.Parameters)
                        {
                            strb.AppendFormat("{0}\t", p.Value.IsEnabled ? "1" : "0");
                        }
                    }
                }

                // key names
                strb.Append("\n\tKey Names: ");
                foreach (string key in KeyNames)
                {
                    strb.AppendFormat("<{0}>", key);
                }


                //child table info
                if (HasChildTables)
                {
                    strb.Append("\n\tChild Table Information:\n\t\t");
                    foreach (IParameterTableChildTableInfo childTableInfo in ChildTableInfoList)
                    {
                        strb.AppendFormat("Name: {0}\tUri {1}\t", childTableInfo.Name, childTableInfo.Uri);
                    }
                }

                // Table Pending Delete RowIds
                if (_pendingDeleteRowIdList.Count > 0)
                {
                    strb.Append("\n\tPending Delete Row Id: ");
                    foreach (int rowId in _pendingDeleteRowIdList)
                    {
                        strb.AppendFormat("<{0}>", rowId);
                    }
                }
            }
            catch { }
            return strb.ToString();
        }
        #endregion Protected and Private
    }
}
