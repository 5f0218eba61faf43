using System;
using System.Windows.Input;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters
{
    /// The abstract base class for all parameters types. 
    // Provides the common interface 
    abstract public class Parameter : NotifyPropertyChangedBase, IParameter,
                                    INotifyPropertyChanged, INotifyDataErrorInfo
    {
        protected string _uri;
        protected string _name;
        protected string _description;
        protected bool _isVisible;
        protected bool _isEnabled;
        protected bool _isReadOnly;
        protected ControlType _preferControlType;
        protected object _value;
        protected object _displayValue;
        private string _errorData;
        private bool _isSyncSetInProgress;
        protected DelegateCommand<Object> _changeValueCommand;
        protected DelegateCommand<Object> _pollValueCommand;
        protected bool _requiresSyncSet;
        protected bool _isNoisy;
        protected long _timeOfLastPoll;

        /// <summary>
        /// An object to ensure thread-safe access to all members as needed
        /// </summary>
        public object Access { get { return _access; } }

        /// <summary>
        /// Get the IConnection Uri of the adapter that this parameter belongs to
        /// </summary>
        public string Uri
        {
            get
            {
                lock (Access) { return _uri; }
            }
        }

        /// <summary>
        /// Get the parameter name
        /// </summary>
        public string Name
        {
            get
            {
                lock (Access) { return _name; }
            }
        }

        /// <summary>
        /// Get the parameter description
        /// </summary>
        public string Description
        {
            get
            {
                lock (Access) { return _description; }
            }
        }

        /// <summary>
        /// Get the visibility status
        /// </summary>
        public bool IsVisible
        {
            get
            {
                lock (Access) { return _isVisible; }
            }
        }

        /// <summary>
        /// Get the enabled status
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                lock (Access) { return _isEnabled; }
            }
        }

        /// <summary>
        /// Get the read-only status
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                lock (Access) { return _isReadOnly; }
            }
        }

        /// <summary>
        /// Get the preferred control type for display
        /// </summary>
        public ControlType PreferControlType
        {
            get
            {
                lock (Access) { return _preferControlType; }
            }
        }

        /// <summary>
        /// Get the value of the parameter
        /// </summary>
        public object Value
        {
            get
            {
                lock (Access) { return _value; }
            }
        }

        /// <summary>
        /// Get the value of the displayed parameter, such as after applying mapping
        /// </summary>
        public object DisplayValue
        {
            get
            {
                lock (Access) { return _displayValue; }
            }
        }

        /// <summary>
        /// Get if there is error
        /// </summary>
        public string ErrorData
        {
            get
            {
                lock (Access)
                { return _errorData; }
            }
        }

        /// <summary>
        /// Get or set whether a synchronous set of the parameter is in progress
        /// </summary>
        public bool IsSyncSetInProgress
        {
            get
            {
                lock (Access) { return _isSyncSetInProgress; }
            }
            set
            {
                lock (Access)
                {
                    if (_isSyncSetInProgress != value)
                    {
                        _isSyncSetInProgress = value;
                        NotifyPropertyChanged(BindingDictionary.Parameter.IsSyncSetInProgress);
                    }
                }
            }
        }

        /// <summary>
        /// Get the command for changing the parameter value
        /// </summary>
        public ICommand ChangeValueCommand
        {
            get
            {
                return _changeValueCommand;
            }
        }

        /// <summary>
        /// Get the command for request poll to get the parameter value
        /// </summary>
        public ICommand PollValueCommand
        {
            get
            {
                return _pollValueCommand;
            }
        }

        /// <summary>
        /// Get the requires wait for a sync set
        /// </summary>
        public bool RequiresSyncSet
        {
            get
            {
                return _requiresSyncSet;
            }
        }

        /// <summary>
        /// Get the "noisy" status, i.e. the value might change quickly and often over a short period of time
        /// </summary>
        public bool IsNoisy
        {
            get
            {
                lock (Access) { return _isNoisy; }
            }
        }

        // An object to ensure thread-safe access to all members as needed
        protected object _access = new object();

        /// <summary>
        /// For Notification that Error Data Changed
        /// </summary>
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged = delegate { };

        /// <summary>
        /// Default constructor for the parameter base class
        /// </summary>
        internal Parameter()
        {
            _uri = String.Empty;
            _name = String.Empty;
            _description = null;
            _isEnabled = false;
            _isVisible = false;
            _isReadOnly = false;
            _preferControlType = ControlType.None;
            _value = null;
            _displayValue = null;
            _requiresSyncSet = false;
            _errorData = null;
            _isNoisy = false;
            // The poll timestamp starts at construction time, in DateTime ticks of local time.
            _timeOfLastPoll = DateTime.Now.Ticks;

            // create commands
            _changeValueCommand = new DelegateCommand<object>(OnChangeValueCommand);
            _pollValueCommand = new DelegateCommand<object>(OnPollValueCommand);
        }
        /// <summary>
        /// Method to handle change value command - non-UI thread
        /// The derived class must override this to handle the request of parameter change
        /// </summary>
        /// <param name="parameter"></param>
        internal virtual void OnChangeValueCommand(object parameter)
        {
        }

        /// <summary>
        /// Method to handle request poll parameter value command - non-UI thread
        /// The derived class must override this to handle the request of parameter change
        /// </summary>
        /// <param name="parameter"></param>
        internal virtual void OnPollValueCommand(object parameter)
        {
        }

        /// <summary>
        /// Helper method for derived class to notify PropertyChanged, which will trigger WPF binding to refresh the display
        /// </summary>
        /// <param name="propertyName">The key of the parameter property bag</param>
        internal void NotifyPropertyChanged(string propertyName)
        {
            base.NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Method to update cached parameter values. Called from UI thread
        /// </summary>
        /// <param name="uri">The IConnection of the adapter that this parameter belongs to</param>
        /// <param name="properties">The new parameter values</param>
        /// /// <param name="bForceUpdate">forces an update regardless of the lastEventTimestamp in properties</param>
        /// <remarks>The derived class must call base.Update() to have the cached values updated</remarks>
        internal virtual void Update(string uri, PropertyDictionary properties, bool bForceUpdate = false)
        {
            lock (Access)
            {
                if (uri != _uri)
                {
                    _uri = uri;
                    NotifyPropertyChanged(BindingDictionary.Parameter.Uri);
                }

                string name;
                if (properties.TryGetValue<string>(BindingDictionary.Parameter.Name, out name) && name != _name)
                {
                    var elements = CcspUriParser.ToElements(_uri);
                    string additionalInfo = elements.Item2;
                    // With debug probing on, the name gets the second URI element appended, for
                    // example "Gain extra" for name "Gain". The appended name never equals the
                    // incoming name, so the check above passes and PropertyChanged is raised on
                    // every Update.
                    if ((Log.DebugProbe) && !string.IsNullOrEmpty(_uri))
                    {
                        _name = $"{name} {additionalInfo}";
                    }
                    else
                    {
                        _name = name;
                    }
                    NotifyPropertyChanged(BindingDictionary.Parameter.Name);
                }

                string description;
                if (properties.TryGetValue<string>(BindingDictionary.Parameter.Description, out description) && description != _description)
                {
                    _description = description;
                    NotifyPropertyChanged(BindingDictionary.Parameter.Description);
                }

                bool visible;
                if (properties.TryGetValue<bool>(BindingDictionary.Parameter.IsVisible, out visible) && visible != _isVisible)
                {
                    _isVisible = visible;
                    NotifyPropertyChanged(BindingDictionary.Parameter.IsVisible);
                }

                bool enabled;
                if (properties.TryGetValue<bool>(BindingDictionary.Parameter.IsEnabled, out enabled) && enabled != _isEnabled)
                {
                    _isEnabled = enabled;
                    NotifyPropertyChanged(BindingDictionary.Parameter.IsEnabled);
                }

                bool readOnly;
                if (properties.TryGetValue<bool>(BindingDictionary.Parameter.IsReadOnly, out readOnly) && readOnly != _isReadOnly)
                {
                    _isReadOnly = readOnly;
                    NotifyPropertyChanged(BindingDictionary.Parameter.IsReadOnly);
                }

                bool requireSyncSet;
                if (properties.TryGetValue<bool>(BindingDictionary.Parameter.RequiresSyncSet, out requireSyncSet) && requireSyncSet != _requiresSyncSet)
                {
                    _requiresSyncSet = requireSyncSet;
                    NotifyPropertyChanged(BindingDictionary.Parameter.RequiresSyncSet);
                }

                bool isNoisy;
                if (properties.TryGetValue<bool>(BindingDictionary.Parameter.IsNoisy, out isNoisy) && isNoisy != _isNoisy)
                {
                    _isNoisy = isNoisy;
                    NotifyPropertyChanged(BindingDictionary.Parameter.IsNoisy);
                }

                ControlType controlType;
                if (properties.TryGetValue<ControlType>(BindingDictionary.Parameter.PreferControlType, out controlType) && controlType != _preferControlType)
                {
                    _preferControlType = controlType;
                    NotifyPropertyChanged(BindingDictionary.Parameter.PreferControlType);
                }

                object errorData;
                if (properties.TryGetValue<object>(BindingDictionary.Parameter.ErrorData, out errorData))
                {
                    // Any ErrorData entry, even an unchanged one, raises both PropertyChanged and
                    // ErrorsChanged. A null stored value makes ToString throw here.
                    SetErrorData(errorData.ToString());
                }
            }
        }

        /// <summary>
        /// Marshal some code to be executed in the dispatcher thread.
        /// </summary>
        /// <param name="a">The action</param>
        internal static void BeginInvoke(Action a)
        {
            // Without a WPF application, as in tests or services, the action runs synchronously on
            // the calling thread instead of being queued.
            if ((Application.Current != null) &&
                (Application.Current.Dispatcher != null))
            {
                Application.Current.Dispatcher.BeginInvoke(a);
            }
            else
            {
                a.DynamicInvoke(null);
            }
        }

        /// <summary>
        /// Marshal some code to be executed in the dispatcher thread.
        /// </summary>
        /// <param name="d">The delegate</param>
        /// <param name="args">Arguments to be passed to the delegate</param>
        internal static void BeginInvoke(Delegate d, params object[] args)
        {
            if ((Application.Current != null) &&
                (Application.Current.Dispatcher != null))
            {
                Application.Current.Dispatcher.BeginInvoke(d, args);
            }
            else
            {
                d.DynamicInvoke(args);
            }
        }

        /// <summary>
        /// Inspect newData and update if necessary, called from non-UI thread, it needs to do 
        /// Invoke() to update in the main (UI) thread. If bForceUpdate = true, do not check sender ID or age
        /// for update
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="newData"></param>
        /// <param name="bForceUpdate">forces an update regardless of the lastEventTimestamp in properties</param>
        /// <remarks>The derived class must call base.Notify() to have the cached values updated</remarks>
        internal virtual void Notify(string uri, object newData, bool bForceUpdate = false)
        {
            PropertyDictionary properties = newData as PropertyDictionary;
            if (properties == null)
            {
                return;
            }

            // A bound instance must change on the dispatcher thread, because WPF bindings read
            // these properties there. Unbound instances skip the dispatcher round-trip.
            if (this.HasBinding())
            {
                // Need the object to be update in the UI thread
                BeginInvoke(new Action<string, PropertyDictionary, bool>(Update), uri, properties, bForceUpdate);
            }
            else
            {
                // This instance is not bound to UI, allow to be updated in non-UI thread
                Update(uri, properties, bForceUpdate);
            }
        }

        /// <summary>
        /// Helper method to set the error data - will raise appropriate PropertonChanged and ErrorsChanged events
        /// should only be called by Update()
        /// </summary>
        /// <param name="errorData"></param>
        internal void SetErrorData(string errorData)
        {
            lock (Access)
            {
                _errorData = errorData;
                NotifyPropertyChanged(BindingDictionary.Parameter.ErrorData); // property changed
                // ErrorsChanged starts with an empty delegate, so it can be raised without a null
                // check even when nothing has subscribed.
                ErrorsChanged(this, new DataErrorsChangedEventArgs(BindingDictionary.Parameter.ErrorData)); // errors changed
            }
        }

        /// <summary>
        /// Prepares the async request to ccsp to for a sync set param
        /// </summary>
        /// <param name="userValue">the user value to set the param to</param>
        protected void StartParameterSyncSet(Object userValue)
        {
            // The flag is raised before the request is sent, so the UI can block further edits. It
            // is cleared only by a ParameterSyncSet callback, so a request that never calls back
            // leaves it set.
            IsSyncSetInProgress = true;
            // START TO WAIT FROM AN ASYNCHRONOUS MESSAGE to set parameter.
            var rqType = RequestType.ParameterSyncSet;
            RequestContext context = new RequestContext(new RequestArguments(Uri,
                                                                                rqType,
                                                                                userValue,
                                                                                null),
                                                            OnParameterSyncSetCallback,
                                                            this);

            DeviceManager.Instance.Request(context);
        }

        private void OnParameterSyncSetCallback(RequestArguments ra, Object obj, Object token)
        {
            if (ra.RequestType == RequestType.ParameterSyncSet)
            {
                IsSyncSetInProgress = false;
            }
        }

        #region IDataError implementation

        /// <summary>
        /// Method required for IDataError interface implementation
        /// </summary>
        /// <param name="propertyName">The name of the parameter property</param>
        /// <returns>A non-empty collection if there is error</returns>
        public IEnumerable GetErrors(string propertyName)
        {
            if (propertyName == BindingDictionary.Parameter.ErrorData && !string.IsNullOrEmpty(this.ErrorData))
            {
                // Only the ErrorData property reports errors, and only when it is non-empty. Every
                // other property name gets an empty sequence, never null.
                return new List<string> { this.ErrorData };
            }

            return new string[] { };
        }

        /// <summary>
        /// Method required for IDataError interface implementation
        /// </summary>
        public bool HasErrors
        {
            get
            {
                return !string.IsNullOrEmpty(this.ErrorData);
            }
        }
        #endregion
    }

    /// </summary>
    /// Represents a parameter of the string type that could have its list of choices updated at runtime
    /// 
    public class ParameterDynamicStringList : ParameterString, IParameterDynamicStringList
    {
        /// <summary>
        /// The array of acceptable string for the parameter
        /// </summary>
        protected string[] _items;

        protected DelegateCommand< Object > _queryItemsCommand;    // request to query items can continue independently of _isRequestInProgress for _changeValueCommand

        /// <summary>
        /// Get the acceptable choices for the parameter
        /// </summary>
        public IEnumerable<string> Items
        {
            get
            {
                lock (Access) { return _items; }
            }
        }

        /// <summary>
        /// Get the command for requesting to refresh the Items list
        /// </summary>
        public ICommand QueryItemsCommand
        {
            get
            {
                return _queryItemsCommand;
            }
        }

        // Internal instance tracker of how many times Items change
        private int _itemsUpdateCounter = -1;

        /// <summary>
        /// Constructor for ParameterDynamicString
        /// </summary>
        internal ParameterDynamicStringList() : base()
        {
            _queryItemsCommand = new DelegateCommand<object>(OnQueryItemsCommand); 
        }

        /// <summary>
        /// Method to update cached parameter values. Called from non-ui thread, must do Invoke() for UI
        /// updates
        /// </summary>
        /// <param name="properties">The new parameter values</param>
        /// <param name="bForceUpdate">forces an update regardless of the lastEventTimestamp in properties</param>
        /// <remarks>The derived class must call base.Update(d,e,f) to 
        /// have the cached values updated</remarks>
        internal override void Update(string uri, PropertyDictionary properties, bool bForceUpdate = false)
        {
            lock (Access)
            {
                base.Update(uri, properties, bForceUpdate);

                byte[][] items;
                if (properties.TryGetValue<byte[][]>(BindingDictionary.ParameterDynamicStringList.Items, out items))
                {
                    // A fresh array replaces the old one on every update, so callers already
                    // holding Items keep their previous list.
                    _items = new string[items.Count()];

                    for (int i = 0; i < items.Count(); i++)
                    {
                        string str = Encoding.UTF8.GetString(items[i], 0, items[i].Length);
                        if (!string.IsNullOrEmpty(str))
                        {
                            _items[i] = str;
                        }
                    }

                    if (_items != null)
                    {
                        // Null slots from empty or undecodable entries stay in the array.
                        // StringIndexComparer and string.Compare order null before any string, so
                        // those slots sort to the front.
                        Array.Sort<string>(_items, new StringIndexComparer());
                    }

                    NotifyPropertyChanged(BindingDictionary.ParameterDynamicStringList.Items);
                }

                int itemsUpdateCounter;
                // The counter starts at -1, so the first counter the device reports always differs
                // and triggers a query. Later queries happen only when the device changes the
                // counter.
                if (properties.TryGetValue<int>(BindingDictionary.ParameterDynamicStringList.ItemsUpdateCounter, out itemsUpdateCounter) &&
                    itemsUpdateCounter != _itemsUpdateCounter)
                {
                    // Write to log the app detected an item count change
                    Log.Write(LogDictionary.Category.DeviceManagement, $"Query items list for dynamic string parameter: {uri}. Items count changed from {_itemsUpdateCounter} to {itemsUpdateCounter}");
                    _itemsUpdateCounter = itemsUpdateCounter;

                    // Issue a request to update the list only
                    OnQueryItemsCommand(null);
                }
            }
        }

        /// <summary>
        /// Method to handle request query items list command - non-UI thread
        /// </summary>
        internal void OnQueryItemsCommand(object parameter)
        {
            lock (Access)
            {
                RequestContext context = new RequestContext(new RequestArguments(Uri,
                                                                                RequestType.Method,
                                                                                BindingDictionary.ParameterDynamicStringList.Items,
                                                                                null,
                                                                                null),
                                                            OnQueryItemsCallback,
                                                            this);
                DeviceManager.Instance.Request(context);
            }
        }

        private void OnQueryItemsCallback(RequestArguments ra, Object obj, Object token)
        {
            if (ra.RequestType != RequestType.Method ||
                ra.Command != BindingDictionary.ParameterDynamicStringList.Items)
            {
                return;
            }

            // A string reply is treated as an error text and dropped, leaving the cached Items
            // unchanged.
            if (obj != null && obj is string)
            {
                // Error
                return;
            }

            PropertyDictionary newProperties = obj as PropertyDictionary;
            // A reply for a different Uri is ignored, in case this parameter was rebound to
            // another connection while the query was outstanding.
            if (newProperties == null || ra.Uri != Uri)
            {
                return;
            }

            Update(ra.Uri, newProperties, true); // notify the update function there is something to process
        }
    }


    /// <summary>
    /// Comparer for sorting KeyedString DDL items.
    /// 1. First string and everything up to last space is compared, if different choose sort accordingly
    /// 2. If a match (on 1.) then try to sort by the number at after last space in the string, if different chose sort accordingly
    /// 3. If exceptions thrown in 2. then default to standard string compare
    /// This Comparer was setup to sort incorrect number ordering in the DDL (items & items2 which return strings = "Receiver", "Receiver 10","Receiver 2").
    /// </summary>
    public class StringIndexComparer : IComparer<string>
    {


        public int Compare(string x, string y)
        {
            if (x != null && y != null)
            {
                int lastSpaceX = x.LastIndexOf(' ');
                int lastSpaceY = y.LastIndexOf(' ');

                if (lastSpaceX != -1 &&
                    lastSpaceY != -1)
                {
                    // these strings contain spaces

                    // create comparitive strings
                    string sCompareX = x.Substring(0, lastSpaceX);
                    string sCompareY = y.Substring(0, lastSpaceY);

                    // Only strings with the same text before the last space are ordered by
                    // trailing number. With this ordering "Receiver 2" comes before "Receiver 10",
                    // and "Receiver" (no space) falls back to plain string order.
                    if (sCompareX.CompareTo(sCompareY) == 0)
                    {
                        // the comparison substring preceding the last space is identical (e.g. "Receiver")
                        // compare using number associated with string

                        try
                        {
                            // Convert.ToInt32 throws on non-numeric or out-of-range text, as in
                            // "Receiver A". The catch then falls through to the plain string
                            // compare.
                            int numberX = Convert.ToInt32(x.Substring(lastSpaceX + 1, x.Length - lastSpaceX - 1));
                            int numberY = Convert.ToInt32(y.Substring(lastSpaceY + 1, y.Length - lastSpaceY - 1));

                            return numberX == numberY ? 0 : (numberX > numberY ? 1 : -1);
                        }
                        catch (Exception)
                        {
                            // any bad conversion - default to standard string compare
                        }
                    }
                }
            }

            // string.Compare is culture-sensitive, and orders null before any non-null string.
            return string.Compare(x, y);
        }
    }

    /// <summary>
    /// KeyedString objects are set/get from a ParameterChoiceText for more sensible UI behaviour
    /// </summary>
    public class KeyedString : IParameterKeyedString, IComparable, IComparable<KeyedString>, IEquatable<KeyedString>
    {
        public int Key { get; private set;}
        public string Str { get; private set;}

        public KeyedString(int key, string str)
        {
            Key = key;
            Str = str;
        }

        public override string ToString()
        {
            return Str;
        }

        public int CompareTo(object obj)
        {
            KeyedString other = obj as KeyedString;
            if (other == null) throw new ArgumentException("Invalid Type");

            return this.CompareTo(other);
        }

        public int CompareTo(KeyedString other)
        {
            // Ordering and equality use Str only, so two KeyedStrings with different Keys but the
            // same text compare as equal. A null other compares as 0, not as greater.
            if (other != null) return this.Str.CompareTo(other.Str);

            return 0;
        }

        public bool Equals(KeyedString other)
        {
            if (other == this) return true;

            return other.Str.Equals(this.Str);
        }

        /// <summary>
        /// A non-KeyedString argument falls back to reference equality. The hash follows Str, as
        /// equality does.
        /// </summary>
        public override bool Equals(object obj)
        {
            KeyedString other = obj as KeyedString;
            if (other == null) return base.Equals(obj);
            return this.Equals(other);
        }

        public override int GetHashCode()
        {
            return Str == null ? 0 : Str.GetHashCode();
        }
    }
}
