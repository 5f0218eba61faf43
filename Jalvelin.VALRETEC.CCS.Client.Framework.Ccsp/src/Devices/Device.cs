/*
 * Keeps the client-side cached state of one device, a frame or a module, and applies property
 * updates pushed to it. Every getter and mutator takes the lock on the shared Access object.
 * Notify is the entry point for updates: when HasBinding() is true it queues Update on the WPF
 * dispatcher, otherwise it runs Update inline. Update merges the incoming PropertyDictionary into
 * PropertyMap and refreshes each known field, raising a change notification only for values that
 * are present and different. The display name is derived from object id, custom name and server
 * name, and is copied into the root folder of the parameter tree whenever any of those three
 * changes. Clear drops the device back to FailSafe and empties every cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Alarms;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Enums;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System.Windows;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices
{
    public class Device : NotifyPropertyChangedBase, IDevice
    {
        /// <summary>
        /// The single monitor object for this instance; it is exposed through Access so outside
        /// code can hold the same lock while it reads or changes several members together.
        /// </summary>
        protected object _access = new Object();
        public object Access
        {
            get
            {
                return _access;
            }
        }

        /// <summary>
        /// Returns the instance itself; Update raises a change for this property whenever State
        /// changes, so bindings that use the whole device object are re-evaluated.
        /// </summary>
        public IDevice SelfReference
        {
            get
            {
                lock (Access)
                {
                    return this;
                }
            }
        }

        protected string _name;
        public string Name
        {
            get
            {
                lock (Access)
                {
                    return _name;
                }
            }
        }

        protected string _customName;
        public string CustomName
        {
            get
            {
                lock (Access)
                {
                    return _customName;
                }
            }
        }

        protected string _displayName;
        public string DisplayName
        {
            get
            {
                lock (Access)
                {
                    return _displayName;
                }
            }
        }

        protected string _uri;
        public string Uri
        {
            get
            {
                lock (Access)
                {
                    return _uri;
                }
            }
        }

        protected int _objectId;
        public int ObjectId
        {
            get
            {
                lock (Access)
                {
                    return _objectId;
                }
            }
        }

        protected string _version;
        public string Version
        {
            get
            {
                lock (Access)
                {
                    return _version;
                }
            }
        }

        protected string _swVersion;
        public string SWVersion
        {
            get
            {
                lock (Access)
                {
                    return _swVersion;
                }
            }
        }

        protected int _productFamily;
        public int ProductFamily
        {
            get
            {
                lock (Access)
                {
                    return _productFamily;
                }
            }
        }

        protected int _productId;
        public int ProductId
        {
            get
            {
                lock (Access)
                {
                    return _productId;
                }
            }
        }

        protected DeviceState _state;
        public DeviceState State
        {
            get
            {
                lock (Access)
                {
                    return _state;
                }
            }
        }

        protected string _licenseKey;
        /// <summary>
        /// Gives the license key, which is a set of options
        /// for a given module. The format of this string
        /// is OptA:OptB:OptC:OptD.
        /// </summary>
        public string LicenseKey
        {
            get
            {
                lock (Access)
                {
                    return _licenseKey;
                }
            }
        }

        protected string[] _options;
        /// <summary>
        /// The list of license options for a device. Options
        /// are listed in a Base32 string. For example, if options 3
        /// and 5 are specified in a license string, the string will be
        /// --AAEA==.
        /// </summary>
        public string[] Options
        {
            get
            {
                lock (Access)
                {
                    return _options;
                }
            }
        }

        protected string _latestEvent;
        public string LatestEvent
        {
            get
            {
                lock (Access)
                {
                    return _latestEvent;
                }
            }
        }

        /// <summary>
        /// Returns the internal array itself, already sorted ascending by Update, or null before
        /// the first channel list arrives.
        /// </summary>
        protected int[] _activeChannels;
        public IEnumerable<int> ActiveChannels
        {
            get
            {
                lock (Access)
                {
                    return _activeChannels;
                }
            }
        }

        /// <summary>
        /// Null until the first Update, which adopts the dictionary returned by properties.Get() as
        /// the cache instead of copying its entries.
        /// </summary>
        protected IDictionary<string, object> _propertyMap;
        public IDictionary<String, object> PropertyMap
        {
            get
            {
                lock (Access)
                {
                    return _propertyMap;
                }
            }
        }

        /// <summary>
        /// Root of the parameter folder tree; UpdateParameterTreeRootFolderName keeps the root
        /// folder's Name equal to DisplayName.
        /// </summary>
        TreeNode<DeviceManagement.ParameterFolder> _parameterFolderTree;
        internal TreeNode<DeviceManagement.ParameterFolder> ParameterFolderTree
        {
            get
            {
                lock (_access)
                {
                    return _parameterFolderTree;
                }
            }
            // Assigns only when the reference differs and raises no change notification, so
            // bindings on the tree are not told about a new value.
            set
            {
                lock (_access)
                {
                    // Work around for CCS-3173
                    if (!Object.ReferenceEquals(value, _parameterFolderTree))
                    {
                        _parameterFolderTree = value;
                    }
                }
            }
        }

        /// <summary>
        /// Per-device caches keyed by string; Clear empties all five, and ResetParameters walks
        /// ParameterMap.
        /// </summary>
        internal Dictionary<string, EnumItems> EnumListMap = new Dictionary<string, EnumItems>();
        internal Dictionary<string, Alarms.Alarm> AlarmMap = new Dictionary<string, Alarms.Alarm>();
        internal Dictionary<string, Parameters.Parameter> ParameterMap = new Dictionary<string, Parameters.Parameter>();
        internal Dictionary<string, Resource> ResourceMap = new Dictionary<string, Resource>();
        internal Dictionary<string, DeviceManagement.PresetList> PresetMap = new Dictionary<string, DeviceManagement.PresetList>();

        protected bool _queryCompleted = false;
        public bool QueryCompleted
        {
            get
            {
                lock (Access)
                {
                    return _queryCompleted;
                }
            }
            // Assigns only on a real change and raises no change notification; the constructor and
            // Clear rely on it only to reset the flag.
            set
            {
                lock (Access)
                {
                    if (_queryCompleted != value)
                    {
                        _queryCompleted = value;
                    }
                }
            }
        }

        protected bool _queryAlarmTopologyCompleted = false;
        public bool QueryAlarmTopologyCompleted
        {
            get
            {
                lock (Access)
                {
                    return _queryAlarmTopologyCompleted;
                }
            }
            set
            {
                lock (Access)
                {
                    if (_queryAlarmTopologyCompleted != value)
                    {
                        _queryAlarmTopologyCompleted = value;
                    }
                }
            }
        }

        /// <summary>
        /// Object id -1 marks a device whose slot is not known yet: GetDeviceDisplayName then
        /// returns the server name unchanged and Type() reports Module.
        /// </summary>
        internal Device()
            : base()
        {
            _objectId = -1;
            _state = DeviceState.FailSafe;
            QueryCompleted = false;
        }

        /// <summary>
        /// Object id 0 is the frame; every other value, including the initial -1, is reported as a
        /// module.
        /// </summary>
        public DeviceType Type()
        {
            lock (Access)
            {
                return (_objectId == 0) ? DeviceType.Frame : DeviceType.Module;
            }
        }

        /// <summary>
        /// Does nothing when the name is unchanged; otherwise it recomputes the display name and
        /// the tree root name before announcing CustomName and DisplayName, queued on the
        /// dispatcher when HasBinding() is true.
        /// </summary>
        public void UpdateCustomName(String customName)
        {
            lock (Access)
            {
                if (customName != _customName)
                {
                    _customName = customName;
                    _displayName = GetDeviceDisplayName(_objectId, _customName, _name);
                    UpdateParameterTreeRootFolderName();
                    if (HasBinding())
                    {
                        BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.CustomName);
                        BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.DisplayName);
                    }
                    else
                    {
                        NotifyPropertyChanged(BindingDictionary.Device.CustomName);
                        NotifyPropertyChanged(BindingDictionary.Device.DisplayName);
                    }
                }
            }
        }

        /// <summary>
        /// Queues the action on the WPF application dispatcher when one exists; without a WPF
        /// Application it runs the action synchronously on the calling thread, still inside any
        /// lock the caller holds.
        /// </summary>
        internal static void BeginInvoke(Action a)
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(a);
            }
            else
            {
                a.DynamicInvoke(null);
            }
        }

        /// <summary>
        /// Same choice as the overload above, but forwards args to the delegate; on the dispatcher
        /// path the call runs later, after the caller has released its lock.
        /// </summary>
        internal static void BeginInvoke(Delegate d, params object[] args)
        {
            if (Application.Current != null && Application.Current.Dispatcher != null)
            {
                Application.Current.Dispatcher.BeginInvoke(d, args);
            }
            else
            {
                d.DynamicInvoke(args);
            }
        }

        /// <summary>
        /// Casts data with as, so anything that is not a PropertyDictionary arrives in Update as
        /// null.
        /// </summary>
        internal void Notify(String uri, object data)
        {
            var properties = data as PropertyDictionary;

            if (HasBinding())
            {
                BeginInvoke(new Action<String, PropertyDictionary>(this.Update), uri, properties);
            }
            else
            {
                this.Update(uri, properties);
            }
        }

        /// <summary>
        /// Holds the lock for the whole update and handles each key on its own, so a partial
        /// dictionary changes only the fields it carries. Notifications raised here run on whatever
        /// thread runs Update: the dispatcher when HasBinding() is true, otherwise the caller's.
        /// </summary>
        private void Update(String uri, PropertyDictionary properties)
        {
            lock (Access)
            {
                if (PropertyMap == null)
                {
                    _propertyMap = properties.Get();
                }
                else
                {
                    // Update the locally cached Property Map
                    foreach (var item in properties.Get())
                    {
                        // Remove the item from the cached Property Map if it already exists
                        foreach (var cachedItem in PropertyMap)
                        {
                            // Incoming values overwrite cached ones: a matching key is removed
                            // first, so the Add below never meets a duplicate key.
                            if (item.Key == cachedItem.Key)
                            {
                                PropertyMap.Remove(cachedItem.Key);
                                // Leaving the inner loop right after Remove keeps the enumerator
                                // from advancing over the collection it has just changed.
                                break;
                            }
                        }

                        PropertyMap.Add(item);
                    }
                }

                // The uri argument is applied on every call, even when the dictionary holds no
                // other changes.
                if (uri != _uri)
                {
                    _uri = uri;
                    NotifyPropertyChanged(BindingDictionary.Device.Uri);
                }

                DeviceState stateProperty;
                // Entering FailSafe clears the sync-in-progress flag of every cached parameter;
                // changes to any other state leave the parameters untouched.
                if (properties.TryGetValue<DeviceState>(BindingDictionary.Device.State, out stateProperty) && stateProperty != _state)
                {
                    _state = stateProperty;
                    NotifyPropertyChanged(BindingDictionary.Device.State);
                    NotifyPropertyChanged(BindingDictionary.Device.SelfReference);
                    if (_state == DeviceState.FailSafe)
                    {
                        ResetParameters();
                    }
                }

                string nameProperty;
                // A new server name also changes the derived display name and the tree root folder
                // name.
                if (properties.TryGetValue<string>(BindingDictionary.Device.Name, out nameProperty) && nameProperty != _name)
                {
                    _name = nameProperty;
                    NotifyPropertyChanged(BindingDictionary.Device.Name);
                    _displayName = GetDeviceDisplayName(_objectId, _customName, _name);
                    NotifyPropertyChanged(BindingDictionary.Device.DisplayName);
                    UpdateParameterTreeRootFolderName();
                }

                string versionProperty;
                if (properties.TryGetValue<string>(BindingDictionary.Device.Version, out versionProperty) && versionProperty != _version)
                {
                    _version = versionProperty;
                    NotifyPropertyChanged(BindingDictionary.Device.Version);
                }

                string licenseKeyProperty;
                if (properties.TryGetValue<string>(BindingDictionary.Device.LicenseKey, out licenseKeyProperty) && licenseKeyProperty != LicenseKey)
                {
                    _licenseKey = licenseKeyProperty;
                    NotifyPropertyChanged(BindingDictionary.Device.LicenseKey);
                }

                string[] optionsProperty;
                // The != test compares array references, so a new array with the same contents
                // still counts as a change and is announced.
                if (properties.TryGetValue<string[]>(BindingDictionary.Device.Options, out optionsProperty) && optionsProperty != Options)
                {
                    _options = optionsProperty;
                    NotifyPropertyChanged(BindingDictionary.Device.Options);
                }

                int productFamilyProperty = 0;
                if (properties.TryGetValue<int>(BindingDictionary.Device.ProductFamily, out productFamilyProperty) && productFamilyProperty != _productFamily)
                {
                    _productFamily = productFamilyProperty;
                    NotifyPropertyChanged(BindingDictionary.Device.ProductFamily);
                }

                int productIdProperty = 0;
                // The product id from the dictionary is applied here, and ProductId is announced
                // again further down whenever a non-empty object id path arrives.
                if (properties.TryGetValue<int>(BindingDictionary.Device.ProductId, out productIdProperty))
                {                    
                    if (productIdProperty != _productId)
                    {
                        _productId = productIdProperty;

                        NotifyPropertyChanged(BindingDictionary.Device.ProductId);
                    }
                }
                // The custom name can also arrive from the server; this keeps DisplayName and the
                // tree root in step with it, just as UpdateCustomName does.
                string customNameProperty;
                if (properties.TryGetValue<string>(BindingDictionary.Device.CustomName, out customNameProperty) && customNameProperty != CustomName)
                {
                    _customName = customNameProperty;
                    NotifyPropertyChanged(BindingDictionary.Device.CustomName);
                    // The display name depends on the custom name too.
                    _displayName = GetDeviceDisplayName(_objectId, _customName, _name);
                    NotifyPropertyChanged(BindingDictionary.Device.DisplayName);
                    UpdateParameterTreeRootFolderName();
                }

                string[] firmwareVersionProperty;
                // Takes the text after the first '=' of the first entry that contains "S/W", e.g.
                // "S/W=1.2.3" gives "1.2.3" and "S/W=a=b" gives only "a". If no entry matches, or
                // the first match has no '=', the search stops and the version becomes the empty
                // string.
                if (properties.TryGetValue<string[]>(BindingDictionary.Device.FirmwareVersion, out firmwareVersionProperty))
                {
                    string latestSwVersion = String.Empty;

                    if (firmwareVersionProperty.Length > 0)
                    {
                        for (int i = 0; i < firmwareVersionProperty.Count(); ++i)
                        {
                            string firmwareVersionName = firmwareVersionProperty[i];

                            if (firmwareVersionName.Contains("S/W"))
                            {
                                string[] splitSwString = firmwareVersionName.Split('=');
                                if (splitSwString.Length < 2)
                                {
                                    break;
                                }

                                latestSwVersion = splitSwString[1];

                                break;
                            }
                        }
                    }

                    // _swVersion starts null, so a first firmware list without a usable entry
                    // still sets it to empty and announces SWVersion.
                    if (latestSwVersion != _swVersion)
                    {
                        _swVersion = latestSwVersion;
                        NotifyPropertyChanged(BindingDictionary.Device.SWVersion);
                    }
                }

                int[] objectIdProperty;
                // The device's own id is the last element of the absolute id path, e.g. [2, 7]
                // gives 7; an empty array is ignored.
                if (properties.TryGetValue<int[]>(BindingDictionary.General.AbsoluteObjectId, out objectIdProperty))
                {
                    if (objectIdProperty.Count() > 0)
                    {
                        int newObjectId = objectIdProperty[objectIdProperty.Count() - 1];
                        if (_objectId != newObjectId)
                        {
                            _objectId = newObjectId;
                            _displayName = GetDeviceDisplayName(_objectId, _customName, _name);
                            UpdateParameterTreeRootFolderName();
                            if (HasBinding())
                            {
                                BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.ObjectId);
                                BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.DisplayName);
                            }
                            else
                            {
                                NotifyPropertyChanged(BindingDictionary.Device.ObjectId);
                                NotifyPropertyChanged(BindingDictionary.Device.DisplayName);
                            }
                        }
                        // Raised for every non-empty id path, even when neither the object id nor
                        // the product id changed.
                        NotifyPropertyChanged(BindingDictionary.Device.ProductId);
                    }

                }

                string latestEventProperty;
                // Assigned and announced on every arrival without comparing, so a repeated
                // identical event still produces a notification.
                if (properties.TryGetValue<string>(BindingDictionary.Device.EventNotify, out latestEventProperty))
                {
                    _latestEvent = latestEventProperty;
                    NotifyPropertyChanged(BindingDictionary.Device.EventNotify);
                }

                int[] activeChannelsProperty;
                // A null channel list is stored and announced as null; a non-null array is sorted
                // in place, so the caller's array is reordered too.
                if (properties.TryGetValue<int[]>(BindingDictionary.Device.ActiveChannels, out activeChannelsProperty))
                {
                    _activeChannels = activeChannelsProperty;
                    if (_activeChannels != null)
                    {
                        // Sort the array in case it wasn't sent to us in a sorted order
                        Array.Sort(_activeChannels);
                    }
                    NotifyPropertyChanged(BindingDictionary.Device.ActiveChannels);
                }
            }
        }

        /// <summary>
        /// Unlike Update, these Set methods assign and announce unconditionally, even when the
        /// value is unchanged; notifications are queued on the dispatcher when HasBinding() is
        /// true.
        /// </summary>
        internal void SetUri(string uri)
        {
            lock (Access)
            {
                _uri = uri;
                if (HasBinding())
                {
                    BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.Uri);
                }
                else
                {
                    NotifyPropertyChanged(BindingDictionary.Device.Uri);
                }
            }
        }

        internal void SetName(string name)
        {
            lock (Access)
            {
                _name = name;
                _displayName = GetDeviceDisplayName(_objectId, _customName, _name);
                UpdateParameterTreeRootFolderName();
                if (HasBinding())
                {
                    BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.Name);
                    BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.DisplayName);
                }
                else
                {
                    NotifyPropertyChanged(BindingDictionary.Device.Name);
                    NotifyPropertyChanged(BindingDictionary.Device.DisplayName);
                }
            }
        }

        internal void SetVersion(string version)
        {
            lock (Access)
            {
                _version = version;
                if (HasBinding())
                {
                    BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.Version);
                }
                else
                {
                    NotifyPropertyChanged(BindingDictionary.Device.Version);
                }
            }
        }

        internal void SetProductFamily(int productFamily)
        {
            lock (Access)
            {
                _productFamily = productFamily;
                if (HasBinding())
                {
                    BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.ProductFamily);
                }
                else
                {
                    NotifyPropertyChanged(BindingDictionary.Device.ProductFamily);
                }
            }
        }

        internal void SetProductId(int productId)
        {
            lock (Access)
            {
                _productId = productId;
                if (HasBinding())
                {
                    BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.ProductId);
                }
                else
                {
                    NotifyPropertyChanged(BindingDictionary.Device.ProductId);
                }
            }
        }

        /// <summary>
        /// Changing the object id moves the device between the display name forms, e.g. from the
        /// raw server name at -1 to "Slot 03 - ..." at 3.
        /// </summary>
        internal void SetObjectId(int objectId)
        {
            lock (Access)
            {
                _objectId = objectId;
                _displayName = GetDeviceDisplayName(_objectId, _customName, _name);
                UpdateParameterTreeRootFolderName();
                if (HasBinding())
                {
                    BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.ObjectId);
                    BeginInvoke(new Action<String>(NotifyPropertyChanged), BindingDictionary.Device.DisplayName);
                }
                else
                {
                    NotifyPropertyChanged(BindingDictionary.Device.ObjectId);
                    NotifyPropertyChanged(BindingDictionary.Device.DisplayName);
                }
            }
        }

        /// <summary>
        /// Keeps identity data (name, custom name, uri, object id, versions, product ids) and
        /// resets only state, licensing, the latest event and the cached content. ResetParameters
        /// runs before ParameterMap.Clear so that parameter objects still held elsewhere have their
        /// sync flag cleared; only State, LicenseKey and Options are announced, directly and not
        /// through the dispatcher.
        /// </summary>
        internal void Clear()
        {
            lock (Access)
            {
                _state = DeviceState.FailSafe;
                _licenseKey = null;
                _options = null;
                _latestEvent = null;
                ParameterFolderTree = null;
                QueryAlarmTopologyCompleted = false;
                if (PropertyMap != null)
                {
                    PropertyMap.Clear();
                }
                ResetParameters();
                ParameterMap.Clear();
                ResourceMap.Clear();
                AlarmMap.Clear();
                EnumListMap.Clear();
                PresetMap.Clear();
                NotifyPropertyChanged(BindingDictionary.Device.State);
                NotifyPropertyChanged(BindingDictionary.Device.LicenseKey);
                NotifyPropertyChanged(BindingDictionary.Device.Options);
            }
        }

        /// <summary>
        /// Callers hold the lock; the tree may be null before a folder tree is set, in which case
        /// nothing is renamed.
        /// </summary>
        void UpdateParameterTreeRootFolderName()
        {
            if (_parameterFolderTree != null)
            {
                _parameterFolderTree.Value.Name = _displayName;
            }
        }

        /// <summary>
        /// Clears IsSyncSetInProgress on every cached parameter; called when the state turns
        /// FailSafe and from Clear.
        /// </summary>
        private void ResetParameters()
        {
            foreach (KeyValuePair<string, Parameter> kvp in ParameterMap)
            {
                kvp.Value.IsSyncSetInProgress = false;
            }
        }

        /// <summary>
        /// For -1 it returns the server name as is, possibly null. Otherwise a null server name
        /// becomes empty and a custom name is placed first with the server name in parentheses: 0
        /// with "Main" and "X" gives "Frame - Main (X)", 3 with no custom name gives "Slot 03 - X",
        /// 12 gives "Slot 12 - X". Ids 1 to 9 get a literal leading zero; any other value,
        /// including negatives other than -1, falls through to the plain "Slot" form.
        /// </summary>
        private static string GetDeviceDisplayName(int objectId, string customName, string nameFromServer)
        {
            if (objectId == -1)
            {
                return nameFromServer;
            }
            string displayName = "";
            if (objectId == 0)
            {
                displayName = (String.IsNullOrEmpty(customName)
                    ? String.Format("Frame - {0}",
                        (nameFromServer == null ? String.Empty : nameFromServer))
                    : String.Format("Frame - {0} ({1})",
                        customName,
                        (nameFromServer == null ? String.Empty : nameFromServer)));
            }
            else if (objectId > 0 && objectId <= 9)
            {
                displayName = (String.IsNullOrEmpty(customName)
                    ? String.Format("Slot 0{0} - {1}",
                        objectId,
                        (nameFromServer == null ? String.Empty : nameFromServer))
                    : String.Format("Slot 0{0} - {1} ({2})",
                        objectId,
                        customName,
                        (nameFromServer == null ? String.Empty : nameFromServer)));
            }
            else
            {
                displayName = (String.IsNullOrEmpty(customName)
                    ? String.Format("Slot {0} - {1}",
                        objectId,
                        (nameFromServer == null ? String.Empty : nameFromServer))
                    : String.Format("Slot {0} - {1} ({2})",
                        objectId,
                        customName,
                        (nameFromServer == null ? String.Empty : nameFromServer)));
            }
            return displayName;
        }

        /// <summary>
        /// Searches depth first for the folder that owns the parameter uri and posts the visibility
        /// change for that folder to the application dispatcher. It posts through
        /// Application.Current.Dispatcher directly, not through the BeginInvoke helper, so it
        /// expects a running WPF application.
        /// </summary>
        void UpdateParameterFolderVisibility(TreeNode<DeviceManagement.ParameterFolder> parameterFolder, string uri, bool visible)
        {
            if (parameterFolder == null)
            {
                return;
            }

            if (parameterFolder.Value.HasParameterUri(uri))
            {
                Application.Current.Dispatcher.BeginInvoke(() => { parameterFolder.Value.UpdateVisibility(uri, visible, parameterFolder); });
                return;
            }
            else
            {
                foreach (TreeNode<DeviceManagement.ParameterFolder> child in parameterFolder.Children)
                {
                    if (child.Value.HasParameterUri(uri))
                    {
                        Application.Current.Dispatcher.BeginInvoke(() => { child.Value.UpdateVisibility(uri, visible, child); });
                        return;
                    }
                    else if (child.Children.Count > 0)
                    {
                        // A return inside the recursive call ends only that call, so the search
                        // goes on through the remaining siblings and can post more than one
                        // update.
                        UpdateParameterFolderVisibility(child, uri, visible);
                    }
                }
            }
        }

        /// <summary>
        /// The lock covers only the walk over the tree; the visibility updates themselves run later
        /// on the dispatcher.
        /// </summary>
        internal void UpdateParameterTreeVisibility(string uri, bool visible)
        {
            lock (_access)
            {
                UpdateParameterFolderVisibility(_parameterFolderTree, uri, visible);
            }
        }

        /// <summary>
        /// Returns Name, which is null until a name has been set by Update or SetName.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
