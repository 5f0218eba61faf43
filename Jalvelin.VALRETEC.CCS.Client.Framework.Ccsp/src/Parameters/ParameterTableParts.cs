using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters
{
    /// @file ParameterTable.cs

    /// @brief Represents a parameter when the parameter is configured to be a table key item.
    /// This object can be bound in the WPF manner.
    public class ParameterTableKeyItem : Parameter, IParameterTableKeyItem
    {
        /// <summary>
        /// Flag to identify that this parameter is configured to be a key in the Ccsp Parameter Table
        /// </summary>
        protected bool _isKey;

        /// <summary>
        /// Flag to identify that the value of this parameter is linked to the value of another key in the Ccsp Parameter Table
        /// </summary>
        protected bool _isLinkedKey;

        /// <summary>
        /// Gets a flag, set at object creation time, indicating that this parameter is configured to be a key in the Ccsp Parameter Table.
        /// </summary>
        public bool IsKey
        {
            // Reads and writes of the flag take the same Access lock as the other setters, so a
            // reader never sees it mid-update from another thread.
            get { lock (Access) { return this._isKey; } }
            internal set
            {
                lock (Access)
                {
                    // The compare only skips a redundant store; no change notification is raised
                    // for this flag, so a binding will not see later changes.
                    if (_isKey != value)
                    {
                        _isKey = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets a flag, set at object creation time, indicating that the value of this parameter is linked to the value of another key in the Ccsp Parameter Table.
        /// </summary>
        public bool IsLinkedKey
        {
            get { lock (Access) { return this._isLinkedKey; } }
            internal set
            {
                lock (Access)
                {
                    if (_isLinkedKey != value)
                    {
                        _isLinkedKey = value;
                    }
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterTableKeyItem"/> class.
        /// </summary>
        internal ParameterTableKeyItem()
            : base()
        {
            // A new item is neither a key nor a linked key until the table builder sets the flags
            // through the internal setters.
            _isKey = false;
            _isLinkedKey = false;
        }

        /// <summary>
        /// Compares the specified obj.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">Not Type ParameterTableKeyItem</exception>
        public int CompareTo(object obj)
        {
            // Any object that is not a ParameterTableKeyItem, including null, is rejected with an
            // ArgumentException rather than ordered.
            ParameterTableKeyItem item = obj as ParameterTableKeyItem;
            if (item == null)
            {
                throw new ArgumentException("Not Type ParameterTableKeyItem");
            }

            // Both values are unboxed as int, so the order is numeric, e.g. a key of 2 sorts
            // before 10. A Value holding any other type, or null, throws an InvalidCastException
            // or a NullReferenceException here.
            return ((int)this.Value).CompareTo((int)item.Value);
        }

        internal void SetName(string name)
        {
            lock (Access)
            {
                if (_name != name)
                {
                    // When something is bound, the field is written on the UI thread inside the
                    // posted action. This keeps the store and its PropertyChanged on one thread,
                    // so the view does not read a half-updated value.
                    if (HasBinding())
                    {
                        // The posted action runs later and outside this lock, so a caller can read
                        // the old name for a while after SetName returns.
                        BeginInvoke(new Action(() =>
                        {
                            _name = name;
                            NotifyPropertyChanged(BindingDictionary.Parameter.Name);
                        }
                        ));
                    }
                    else
                    {
                        // With no binding there is no one to notify, so the field is written at
                        // once under the lock.
                        _name = name;
                    }
                }
            }
        }

        internal void SetValue(object value)
        {
            lock (Access)
            {
                // This is a reference compare on object. Boxed value types, such as two boxed ints
                // of 5, never compare equal, so every set of a boxed value still posts an update
                // and a notification.
                if (_value != value) 
                {
                    if (HasBinding())
                    {
                        // The value is stored on the dispatcher, not under the lock. Two quick
                        // sets are applied in the order they were posted, so the last call wins.
                        BeginInvoke(new Action(() =>
                        {
                            _value = value;
                            NotifyPropertyChanged(BindingDictionary.Parameter.Value);
                        }
                        ));
                    }
                    else
                    {
                        _value = value;
                    }
                }
            }
        }

        internal void SetDisplayValue(object value)
        {
            lock (Access)
            {
                // This uses the same reference compare as SetValue, so equal boxed values are not
                // treated as a change.
                if (_displayValue != value)
                {
                    if (HasBinding())
                    {
                        BeginInvoke(new Action(() =>
                        {
                            _displayValue = value;
                            NotifyPropertyChanged(BindingDictionary.Parameter.DisplayValue);
                        }
                        ));
                    }
                    else
                    {
                        _displayValue = value;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Encapsulates meta-data about a table that belongs to a Ccsp Parameter Table
    /// </summary>
    public class ParameterTableChildTableInfo : NotifyPropertyChangedBase, IParameterTableChildTableInfo
    {
        /// <summary>
        /// These fields are read under Access and written only through the internal setters below.
        /// </summary>
        protected string _uri;          /// <summary> Uri of the table </summary>
        protected string _name;         /// <summary> Name of the table </summary>
        protected string _group;        /// <summary> Group property (context menu) </summary>

        /// <summary>
        /// Gets the access object for threading
        /// </summary>
        public object Access
        {
            get { return this._access; }
        }

        /// <summary>
        /// Gets the table uri
        /// </summary>
        public string Uri
        {
            get
            {
                lock (Access)
                {
                    return this._uri;
                }
            }
        }

        /// <summary>
        /// Gets the table name
        /// </summary>
        public string Name
        {
            get
            {
                lock (Access)
                {
                    return this._name;
                }
            }
        }

        /// <summary>
        /// Gets the group name for showing a group in the context menu
        /// </summary>
        public string Group
        {
            get
            {
                lock (Access)
                {
                    return this._group;
                }
            }
        }

        /// <summary>
        /// This is a private lock object per instance, so locking one table info never blocks
        /// another.
        /// </summary>
        protected object _access = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterTableChildTableInfo"/> class.
        /// </summary>
        public ParameterTableChildTableInfo()
        {
            /// No code
        }

        /// <summary>
        /// Enables this class to invoke the base class (use from delegate functions and lambda expressions)
        /// </summary>
        /// <param name="propertyName"></param>
        internal void NotifyPropertyChanged(string propertyName)
        {
            base.NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Runs a method call on the UI thread, and forget about handling the results
        /// </summary>
        /// <param name="d"></param>
        /// <param name="args"></param>
        internal void BeginInvoke(Delegate d, params Object[] args)
        {
            // Without a WPF application, for example in a service or a test host, the delegate
            // runs at once on the calling thread instead of being queued.
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.Dispatcher != null)
            {
                // The call is fire-and-forget. Any exception inside the delegate surfaces on the
                // UI thread, not to the caller.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(d, args);
            }
            else
            {
                // DynamicInvoke wraps any exception thrown by the delegate in a
                // TargetInvocationException.
                d.DynamicInvoke(args);
            }
        }

        internal void SetName(string name)
        {
            lock (Access)
            {
                // The action takes the instance as an argument so BeginInvoke can pass it through
                // args; the same delegate works on the dispatcher and in the direct-call path.
                Action<ParameterTableChildTableInfo> act = p =>
                {
                    p._name = name;
                    p.NotifyPropertyChanged(BindingDictionary.Parameter.Name);
                };

                // Unlike the parameter setters, there is no equality check, so setting the same
                // name still raises a notification when bound.
                if (HasBinding())
                {
                    BeginInvoke(act, this);
                }
                else
                {
                    _name = name;
                }
            }
        }

        internal void SetUri(string uri)
        {
            lock (Access)
            {
                // The uri is never bound, so it is stored directly with no notification.
                _uri = uri;
            }
        }

        internal void SetGroup(string group)
        {
            lock (Access)
            {
                Action<ParameterTableChildTableInfo> act = p =>
                {
                    p._group = group;
                    p.NotifyPropertyChanged(BindingDictionary.ParameterTableChildTableInfo.Group);
                };

                if (HasBinding())
                {
                    BeginInvoke(act, this);
                }
                else
                {
                    _group = group;
                }
            }
        }
    }

    /// @brief Parameter table Column, named so it doesn't conflict with System.Windows.Controls.DataGridColumn. 
    /// The column may represent a group of columns for navigation to child tables
    public class ParameterTableColumn : IParameterTableColumn
    {
        /// <summary>
        /// Column fields are set only through the internal setters and raise no change
        /// notification. Columns are meant to be configured before the table is shown.
        /// </summary>
        protected ControlType _preferControlType;        /// <brief Suggested type of control to use in editor
        protected string _id;                            /// <brief The numeric index of the column
        protected string _name;                          /// <brief The display title of the column
        protected string _description;                   /// <brief The description of the column
        protected string _groupName;                     /// <brief For Ccsp, group name is the header for a column of child tables.
        protected bool _isVisible;                       /// <brief Flag to send notification

        /// <summary>
        /// Gets the access object for threading
        /// </summary>
        public object Access
        {
            get { return this._access; }
        }

        /// <summary>
        /// Gets the prefered type of control.
        /// </summary>
        /// <value>The type of the prefered control.</value>
        public ControlType PreferControlType
        {
            get { lock (Access) { return this._preferControlType; } }
        }

        /// <summary>
        /// Gets the id of the column ("ParameterValuePair.Index").
        /// </summary>
        /// <value>The id of the parameter.</value>
        public string Id
        {
            get { lock (Access) { return this._id; } }
        }

        /// <summary>
        /// Gets the name of the column.
        /// </summary>
        /// <value>The name of the parameter table column.</value>
        public string Name
        {
            get { lock (Access) { return this._name; } }
        }

        /// <summary>
        /// Gets the column description.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get { lock (Access) { return this._description; } }
        }

        /// <summary>
        /// Gets the name of the column group.
        /// </summary>
        /// <value>The name of the group.</value>
        public string GroupName
        {
            get { lock (Access) { return this._groupName; } }
        }

        /// <summary>
        /// Gets a value indicating whether this column is visibile. If so, only then it
        /// would be displayed in the table editor.
        /// </summary>
        /// <value>Flag that indicates visibility of this column.</value>
        /// <remarks>NOTE: This flag is used to filter out internal columns of the table (such as "Enable" and "Mirror") that
        /// shouldn't be offered for editing.</remarks>
        public bool IsVisible
        {
            get { lock (Access) { return this._isVisible; } }
        }

        /// <summary>
        /// The access object to lock get/sets to properties
        /// </summary>
        protected object _access = new object();                         

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterTableColumn"/> class.
        /// </summary>
        /// <remarks>This constructor should not be called by the developer, it is 
        /// internal to the library
        /// </remarks>
        public ParameterTableColumn()
        {
            // Name and group default to empty strings rather than null, so bindings show blank
            // text. The description stays null until it is set.
            this._name = string.Empty;
            this._groupName = string.Empty;
            // Columns are visible unless they are hidden explicitly with SetIsVisible(false).
            this._isVisible = true;
            this._description = null; 
        }

        /// <summary>
        /// Sets the type of the preferred control.
        /// </summary>
        /// <param name="type">The type.</param>
        internal void SetPreferredControlType(ControlType type)
        {
            lock (Access)
            {
                this._preferControlType = type;
            }
        }

        /// <summary>
        /// Sets the id.
        /// </summary>
        /// <param name="id">The id of the parameter table column.</param>
        internal void SetId(string id)
        {
            lock (Access)
            {
                this._id = id;
            }
        }

        /// <summary>
        /// Sets the name.
        /// </summary>
        /// <param name="name">The name of the parameter table column.</param>
        internal void SetName(string name)
        {
            lock (Access)
            {
                this._name = name;
            }
        }

        /// <summary>
        /// Sets the description.
        /// </summary>
        /// <param name="description">The description.</param>
        internal void SetDescription(string description)
        {
            lock (Access)
            {
                this._description = description;
            }
        }

        /// <summary>
        /// Sets the name of the group.
        /// </summary>
        /// <param name="name">The name.</param>
        internal void SetGroupName(string name)
        {
            lock (Access)
            {
                this._groupName = name;
            }
        }

        /// <summary>
        /// Sets the isVisible flag.
        /// </summary>
        /// <param name="isVisible">if set to <c>true</c> [is visible].</param>
        internal void SetIsVisible(bool isVisible)
        {
            lock (Access)
            {
                this._isVisible = isVisible;
            }
        }
    }

    /// @brief Parameter table Generic Column, named so it doesn't conflict with System.Windows.Controls.DataGridColumn. 
    /// The column may represent a group of columns for navigation to child tables
    public class ParameterTableEnumColumn : ParameterTableColumn, IParameterTableEnumColumn
    {
        /// <summary>
        /// An array of enumations as strings
        /// </summary>
        private string[] _labels;

        /// <summary>
        /// Gets an array of enumation strings.
        /// </summary>
        /// <value>The labels.</value>
        public string[] Labels
        {
            // This returns the stored array itself, so a caller that changes an element changes
            // the column's labels without taking the lock.
            get { lock (Access) { return this._labels; } }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterTableEnumColumn"/> class.
        /// </summary>
        public ParameterTableEnumColumn()
            : base()
        {

        }

        /// <summary>
        /// Sets the labels.
        /// </summary>
        /// <param name="labels">The labels.</param>
        internal void SetLabels(string[] labels)
        {
            lock (Access)
            {
                this._labels = labels;
            }
        }
    }

    /// @brief Parameter table Key Column, named so it doesn't conflict with System.Windows.Controls.DataGridColumn. 
    /// The column may represent a group of columns for navigation to child tables
    public class ParameterTableKeyColumn : ParameterTableColumn, IParameterTableKeyColumn
    {
        public ParameterTableKeyColumn()
            : base()
        {

        }
    }

    /// @brief Ccsp's Parameter Table row object 
    /// <remarks><para>Maps the Id field of each column to a IParameter object. 
    /// 
    /// <para>This design removes the dependency of the UI model on a specific
    /// ParameterValuePairType by having the ParameterTableRow maintain its list of IParameter 
    /// references indexed by column id, rather than pointed to by a specific  
    /// ParameterValuePairType.</para> 
    /// 
    /// <para>By providing a list of IParameter references, the DataGridColumn_Offset is ParameterTable column index - 1 always.  
    /// This simplifies the DoubleClick/Selected/LostFocus event handling code.
    /// For more discussion about this design, see the Parameter Library Design document.</para></para>
    /// </remarks>
    public class ParameterTableRow : IParameterTableRow
    {
        protected int _rowId;           /// <brief Id of Table Row
        /// <summary>
        /// The key is the column Id formatted as a string, for example column 3 becomes "3". This
        /// lets a lookup by column find the parameter without rebuilding the row.
        /// </summary>
        protected Dictionary<string, IParameter> _parameters; // where the Key == the deviceId string. So it doesn't need to be rebuilt every time a DataGridRow is displayed to show the parameters it contains.
        
        /// <summary>
        /// These public counters are never updated by the code shown here.
        /// </summary>
        public int _dbg_ValidParameterCount;
        public int _dbg_InvalidParameterCount;

        /// <summary>
        /// Gets the access object for threading
        /// </summary>
        public object Access
        {
            get { return this._access; }
        }

        /// <summary>
        /// Gets the id of the table row.
        /// </summary>
        /// <value>The id of the row.</value>
        public int RowId
        {
            get { lock (Access) { return this._rowId; } }
        }

        /// <summary>
        /// Gets a dictionary of parameters. The parameter dictionary Key is the table column index string. 
        /// </summary>
        /// <value>The parameters that match the table row id.</value>
        public IDictionary<string, IParameter> Parameters
        {
            // This hands out the live dictionary. The lock covers only the getter, so enumerating
            // it while UpdateRowValue runs can throw.
            get { lock (Access) { return this._parameters; } }
        }

        /// <summary>
        /// Gets the access object to be used for locking the thread.
        /// </summary>
        protected object _access = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterTableRow"/> class.
        /// </summary>
        /// <param name="rowId">The row id.</param>
        /// <param name="columns">The columns.</param>
        public ParameterTableRow(int rowId, ObservableCollection<IParameterTableColumn> columns)
        {
            this._rowId = rowId;

            this._parameters = new Dictionary<string, IParameter>();
            // Every column gets a slot holding null, so each column key exists before any value
            // arrives. Two columns with the same Id make Add throw an ArgumentException.
            foreach (IParameterTableColumn column in columns)
            {
                this._parameters.Add(String.Format("{0}", column.Id), null);
            }
        }

        /// <summary>
        /// Updates the row value with matching paramater column id .
        /// </summary>
        /// <param name="columnId">The column id.</param>
        /// <param name="value">The column value.</param>
        internal void UpdateRowValue(int columnId, IParameter value)
        {
            lock (Access)
            {
                // The indexer adds the key if it is missing, so an id that matches no column still
                // creates an extra entry instead of failing.
                this._parameters[String.Format("{0}", columnId)] = value;
            }
        }
    }

    /// @brief Parameter Table String Column, named so it doesn't conflict with System.Windows.Controls.DataGridColumn. 
    /// The column may be editable using an implementation of StringConverter, or it may represent a group of columns for navigation to child tables with a 'LinkButton'
    public class ParameterTableStringColumn : ParameterTableColumn, IParameterTableStringColumn
    {
        protected string _webLinkInfo;  /// <brief WebUrl to display when HasWebLink is true

        /// <summary>
        /// Gets the URL to a help file. Used only if the ControlType.HasWebLink is enabled.
        /// Data format: URL;Title
        /// </summary>
        /// <value>The web URL.</value>
        public string WebLinkInfo
        {
            get { lock (Access) { return this._webLinkInfo; } }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ParameterTableStringColumn"/> class.
        /// </summary>
        public ParameterTableStringColumn()
            : base()
        {
            /// No code
        }


        /// <summary>
        /// Sets the web link info.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <remarks>
        /// Data format: URL;Title
        /// </remarks>
        internal void SetWebLinkInfo(string info)
        {
            lock (Access)
            {
                this._webLinkInfo = info;
            }
        }
    }
}
