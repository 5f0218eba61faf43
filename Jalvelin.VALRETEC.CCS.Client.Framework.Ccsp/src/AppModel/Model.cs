using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Alarms;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters;
using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Enums;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.AppModel
{

    /// @brief Caches responses from CCSP system to be used by levels above the Ccsp DLL. This class acts as conduit between 'outside' application software using CCSP,
    /// and the physical responses received on the network by the MCX framework code.
    internal class Model
    {
        ObjectIdTree _systemTree = null;
        /// <summary>
        /// This one lock guards only the device map and the system tree. Per-device maps are
        /// guarded by each Device.Access instead.
        /// </summary>
        internal object Access { get { return _access; } }                                                  /// Lock this to avoid thread collision.
        private object _access = new object();

        /// @brief Map of Device object tokens by string queru Uri. Before using this, lock the 'Access' object.
        Dictionary<string, Device> _deviceMap = new Dictionary<string, Device>();                           

        /// @brief The Constructor. Only affects private member initialization.
        internal Model()
        {
        }

        /// @brief Caches an item in the specified Map
        internal bool Add<TItem>(string uri, TItem item)
        {
            Object owner = null;
            // An existing entry of the same type at this uri makes Add return false instead of
            // replacing it. For a Device, this is also found by prefix, so "h:a.b" is refused once
            // "h:a" is cached.
            if (Find<TItem>(uri, out owner) != null)
            {
                return false;
            }

            Type type = typeof(TItem);

            // Dispatch uses the exact static type argument. A derived type passed as TItem is not
            // matched and falls through to NotSupportedException.
            if (type == typeof(Device))
            {
                return AddDevice(uri, item as Device);
            }

            if (type == typeof(Parameter))
            {
                return AddParameter(uri, item as Parameter);
            }

            if (type == typeof(Alarm))
            {
                return AddAlarm(uri, item as Alarm);
            }

            if (type == typeof(PresetList))
            {
                return AddPresetList(uri, item as PresetList);
            }

            if (type == typeof(EnumItems))
            {
                return AddEnumItems(uri, item as EnumItems);
            }

            if (type == typeof(Resource))
            {
                return AddResource(uri, item as Resource);
            }

            throw new NotSupportedException();
        }

        /// @brief Removes an item from the cache mapped to the specified aUri, which was stored in this map.

        internal bool Remove<TItem>(string uri)
        {
            Object owner = null;
            // A missing item returns false, while each Remove helper returns true whenever the
            // owning device or uri is valid.
            if (Find<TItem>(uri, out owner) == null)
            {
                return false;
            }

            Type type = typeof(TItem);

            if (type == typeof(Device))
            {
                return RemoveDevice(uri);
            }

            if (type == typeof(Parameter))
            {
                return RemoveParameter(uri);
            }

            if (type == typeof(Alarm))
            {
                return RemoveAlarm(uri);
            }

            if (type == typeof(PresetList))
            {
                return RemovePresetList(uri);
            }

            if (type == typeof(EnumItems))
            {
                return RemoveEnumItems(uri);
            }

            if (type == typeof(Resource))
            {
                return RemoveResource(uri);
            }

            throw new NotSupportedException();
        }

        /// @brief Updates an item in the cache with the specified data
        internal bool Update<TItem>(string uri, Object newData)
        {
            Object owner = null;
            Type type = typeof(TItem);
            // Resource and tree updates skip the cache lookup. They report true even when the
            // resource or its device is not present.
            if (type == typeof(Resource))
            {
                UpdateResource(uri, newData);
                return true;
            }

            if (type == typeof(ObjectIdTree))
            {
                lock (_access)
                {
                    // A non-tree value is stored as null through the 'as' cast, which clears the
                    // cached tree.
                    _systemTree = newData as ObjectIdTree;
                }
                return true;
            }

            TItem item = Find<TItem>(uri, out owner);
            // Because TItem is unconstrained, this comparison is always false for a value-type
            // TItem. In practice every supported TItem is a class.
            if (item == null)
            {
                return false;
            }

            if (type == typeof(Device))
            {
                (item as Device).Notify(uri, newData);
                return true;
            }

            if (type == typeof(Parameter))
            {
                (item as Parameter).Notify(uri, newData, false);
                return true;
            }

            if (type == typeof(Alarm))
            {
                (item as Alarm).Notify(uri, newData);
                return true;
            }

            throw new NotSupportedException();
        }

        /// @brief Gets an item from the cache for reading. Aquires a lock during the pointer copy
        /// operation only.
        internal TItem Retrieve<TItem>(string uri)
        {
            Object owner = null;
            return Find<TItem>(uri, out owner);
        }

        /// @brief Gets an item from the cache for reading.  Aquires a lock and returns
        /// both the map item requrested, and the owner of that map item.
        internal TItem Retrieve<TItem>(string uri, out Object owner)
        {
            return Find<TItem>(uri, out owner);
        }

        /// @brief The method that gets all Cached items. Wraps the specialized lookup functions with 
        /// thread-locking code.
        private TItem Find<TItem>(string uri, out Object owner)
        {
            owner = null;

            Type type = typeof(TItem);
            if (type == typeof(ObjectIdTree))
            {
                return (TItem)(object)FindSystem();
            }

            if (type == typeof(Device))
            {
                return (TItem)(object)FindDevice(uri);
            }

            if (type == typeof(Parameter))
            {
                return (TItem)(object)FindParameter(uri, out owner);
            }

            if (type == typeof(Alarm))
            {
                return (TItem)(object)FindAlarm(uri, out owner);
            }

            if (type == typeof(PresetList))
            {
                return (TItem)(object)FindPresetList(uri, out owner);
            }

            if (type == typeof(EnumItems))
            {
                return (TItem)(object)FindEnumItems(uri, out owner);
            }

            if (type == typeof(Resource))
            {
                return (TItem)(object)FindResource(uri, out owner);
            }

            throw new NotSupportedException();
        }

        /// @brief Method aquires lock and returns cached System Model object.
        private ObjectIdTree FindSystem()
        {
            lock (_access)
            {
                return _systemTree;
            }
        }

        /// Method aquires lock and returns cached Device object.
        /// @brief Looks up the full uri first. If no device is found, the last segment (separated by '.')
        /// is stripped at each pass and the shortened uri is looked up again, until only the host prefix remains.
        private Device FindDevice(string uri)
        {
            // Find the object from cache
            Device device = null;
            
            // Return null if uri is null or empty
            if (string.IsNullOrEmpty(uri))
            {
                return device;
            }

            // Try first if device exists thinking hash map search, else no Uri string manipulation required
            lock (_access)
            {
                // A direct hit avoids any string work. Only misses go on to the prefix search
                // below.
                _deviceMap.TryGetValue(uri, out device);
                if (device != null)
                {
                    return device;
                }

                string devUri = uri;

                // Start validation
                Tuple<string, string> pair = CcspUriParser.ToElements(uri);

                // Hostname = pair.Item1, Uri == pair.Item2
                string dotPeripheral = pair.Item2;
                string host = pair.Item1;

                // A uri with nothing after the host cannot belong to a deeper device, so the
                // search stops early.
                if (string.IsNullOrEmpty(dotPeripheral))
                {
                    return device;
                }

                // Stop when only the host prefix remains
                string deviceString = host + ":";
                // Segments are stripped from the right, for example "h:a.b.c" becomes "h:a.b" and
                // then "h:a". The search stops once the uri is no longer longer than "h:". The
                // first, and longest, registered prefix wins.
                while (devUri.Length > deviceString.Length)
                {
                    int level = devUri.LastIndexOf('.');
                    if (level >= 0)
                    {
                        devUri = devUri.Substring(0, level);
                    }
                    else
                    {
                        if (Log.CanWrite(LogDictionary.Category.CcspAdapter))
                        {
                            Log.Write(LogDictionary.Category.CcspAdapter, String.Format("FindDevice()-> Error: uri = {0} uri in loop = {1} ", uri, devUri));
                        }
                        // A uri with no '.' left cannot be shortened, so the search gives up
                        // instead of looping forever.
                        break; // > error
                    }
                    _deviceMap.TryGetValue(devUri, out device);
                    if (device != null)
                    {
                        return device;
                    }
                }
            }

            return device;
        }

        /// The following methods aquire a lock and return items from the cache.
        /// <see cref="FindDevice"/>
        /// @brief First finds the device containing the parameter, then looks in the device for it.
        private Parameter FindParameter(string uri, out Object owner)
        {
            Parameter ret = null;
            owner = null;

            if (string.IsNullOrEmpty(uri))
            {
                return ret;
            }

            // Sub-items share a uri space with their device. The owning device is found by prefix,
            // and the full uri is the key in its map.
            Device device = FindDevice(uri);
            // The owner is reported even when the item itself is missing, so callers can tell "no
            // device" from "no item".
            owner = device;
            if (device != null)
            {
                // FindDevice has already released the model lock. Only the device's own lock is
                // held here, and the model lock is never held at the same time.
                lock (device.Access)
                {
                    if (device.ParameterMap.Count > 0)
                    {
                        device.ParameterMap.TryGetValue(uri, out ret);
                    }
                }
            }

            return ret;
        }
        
        /// @brief First finds the device containing the alarm, then looks in the device for it.
        /// <see cref="FindDevice"/>
        private Alarm FindAlarm(string uri, out Object owner)
        {
            Alarm ret = null;
            owner = null;

            if (string.IsNullOrEmpty(uri))
            {
                return ret;
            }

            Device device = FindDevice(uri);
            owner = device;
            if (device != null)
            {
                lock (device.Access)
                {
                    if (device.AlarmMap.Count > 0)
                    {
                        device.AlarmMap.TryGetValue(uri, out ret);
                    }
                }
            }

            return ret;
        }

        /// @brief First finds the device containing the PresetList, then looks in the device for it.
        /// <see cref="FindDevice"/>
        private PresetList FindPresetList(string uri, out Object owner)
        {
            PresetList ret = null;
            owner = null;

            if (string.IsNullOrEmpty(uri))
            {
                return ret;
            }

            Device device = FindDevice(uri);
            owner = device;
            if (device != null)
            {
                lock (device.Access)
                {
                    if (device.PresetMap.Count > 0)
                    {
                        device.PresetMap.TryGetValue(uri, out ret);
                    }
                }
            }

            return ret;
        }

        /// @brief First finds the device containing the enums, then looks in the device for them.
        /// <see cref="FindDevice"/>
        private EnumItems FindEnumItems(string uri, out Object owner)
        {
            EnumItems ret = null;
            owner = null;

            if (string.IsNullOrEmpty(uri))
            {
                return ret;
            }

            Device device = FindDevice(uri);
            owner = device;
            if (device != null)
            {
                lock (device.Access)
                {
                    if (device.EnumListMap.Count > 0)
                    {
                        device.EnumListMap.TryGetValue(uri, out ret);
                    }
                }
            }

            return ret;
        }
        
        /// @brief First finds the device containing the resource, then looks in the device for it.
        /// <see cref="FindDevice"/>
        private Resource FindResource(string uri, out Object owner)
        {
            Resource ret = null;
            owner = null;

            if (string.IsNullOrEmpty(uri))
            {
                return ret;
            }

            // Get device by removing uri starting at index of "/"
            string devUri = uri.Remove(uri.IndexOf('/'));
            Device device = FindDevice(devUri);
            owner = device;

            if (device != null)
            {
                lock (device.Access)
                {
                    // Get Resource local uri by removing device portion of uri
                    string localUri = uri.Substring(device.Uri.Length + 1);
                    if (device.ResourceMap.Count > 0 && device.ResourceMap.ContainsKey(localUri))
                    {
                        device.ResourceMap.TryGetValue(localUri, out ret);
                    }
                }
            }
            return ret;
        }

        /// The Add methods below find the parent Device object with FindDevice(uri), and if it is not found, return false.
        /// @brief Adds a Device Item to the cache.
        /// <see cref="FindDevice"/>
        private bool AddDevice(string uri, Device device)
        {
            if (string.IsNullOrEmpty(uri) || device == null)
            {
                return false;
            }

            lock (_access)
            {
                // Add<Device> checks Find first, and another thread can add the same uri in
                // between: a duplicate returns false here.
                if (!_deviceMap.TryAdd(uri, device))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// @brief Adds a Parameter Item to the cache.
        /// <see cref="FindDevice"/>
        private bool AddParameter(string uri, Parameter parameter)
        {
            if (string.IsNullOrEmpty(uri) || parameter == null)
            {
                return false;
            }

            // A parameter can only be cached once its device is cached. Otherwise the call returns
            // false.
            Device device = FindDevice(uri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                // A duplicate, added by another thread since the check, returns false.
                if (!device.ParameterMap.TryAdd(uri, parameter))
                {
                    return false;
                }
            }

            return true;
        }

        /// @brief Adds an Alarm Item to the cache.
        /// <see cref="FindDevice"/>
        private bool AddAlarm(string uri, Alarm alarm)
        {
            if (string.IsNullOrEmpty(uri) || alarm == null)
            {
                return false;
            }

            Device device = FindDevice(uri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                if (!device.AlarmMap.TryAdd(uri, alarm))
                {
                    return false;
                }
            }

            return true;
        }

        /// @brief Adds a PresetList Item to the cache.
        /// <see cref="FindDevice"/>
        private bool AddPresetList(string uri, PresetList presets)
        {
            if (string.IsNullOrEmpty(uri) || presets == null)
            {
                return false;
            }

            Device device = FindDevice(uri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                PresetList list = null;
                
                // Presets, enums and resources check again under the device lock. Add returns
                // false on a duplicate instead of letting Dictionary.Add throw.
                device.PresetMap.TryGetValue(uri, out list);
                
                if (list != null)
                {
                    return false;
                }

                device.PresetMap.Add(uri, presets);
            }

            return true;
        }

        /// @brief Adds a EnumItems Item to the cache.
        /// <see cref="FindDevice"/>
        private bool AddEnumItems(string uri, EnumItems newEnumItems)
        {
            if (string.IsNullOrEmpty(uri) || newEnumItems == null)
            {
                return false;
            }

            Device device = FindDevice(uri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                EnumItems existingEnumItems = null;
                
                device.EnumListMap.TryGetValue(uri, out existingEnumItems);
                
                if (existingEnumItems != null)
                {
                    return false;
                }

                device.EnumListMap.Add(uri, newEnumItems);
            }

            return true;
        }

        /// @brief Adds a Resource Item to the cache.
        /// <see cref="FindDevice"/>
        private bool AddResource(string aUri, Resource aResource)
        {
            // The resource itself is not checked for null, so a null resource can be stored under
            // its key.
            if (String.IsNullOrEmpty(aUri))
            {
                return false;
            }

            // Get device by removing uri starting at index of "/"
            String deviceUri = aUri.Remove(aUri.IndexOf('/'));
            Device device = FindDevice(deviceUri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                Resource existingResource = null;
                
                // Get Resource local uri by removing device portion of uri
                String resourceUri = aUri.Substring(device.Uri.Length + 1);
                
                device.ResourceMap.TryGetValue(resourceUri, out existingResource);
                
                if (existingResource != null)
                {
                    return false;
                }

                device.ResourceMap.Add(resourceUri, aResource);
            }

            return true;
        }

        /// These methods get a lock to remove items from the cache.
        /// The parent device is first found by method 'findDevice'
        /// @brief Removes a device item from the cache.
        private bool RemoveDevice(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            lock (_access)
            {
                // Only the device entry is removed. Its parameters, alarms and other items go with
                // it because they live in the device's own maps.
                _deviceMap.Remove(uri);
            }

            return true;
        }

        /// @brief Removes a parameter item from the cache.
        private bool RemoveParameter(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            Device device = FindDevice(uri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                if (device.ParameterMap.ContainsKey(uri))
                {
                    device.ParameterMap.Remove(uri);
                }
            }

            return true;
        }

        /// @brief Removes an alarm item from the cache.
        private bool RemoveAlarm(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            Device device = FindDevice(uri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                if (device.AlarmMap.ContainsKey(uri))
                {
                    device.AlarmMap.Remove(uri);
                }
            }

            return true;
        }

        /// @brief Removes a PresetList item from the cache.
        private bool RemovePresetList(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            Device device = FindDevice(uri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                if (device.PresetMap.ContainsKey(uri))
                {
                    device.PresetMap.Remove(uri);
                }
            }

            return true;
        }

        /// @brief Removes an enum item from the cache.
        private bool RemoveEnumItems(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            Device device = FindDevice(uri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                if (device.EnumListMap.ContainsKey(uri))
                {
                    device.EnumListMap.Remove(uri);
                }
            }

            return true;
        }

        /// @brief Removes a resource item from the cache.
        private bool RemoveResource(string uri)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            // Get device by removing uri starting at index of "/"
            string devUri = uri.Remove(uri.IndexOf('/'));
            Device device = FindDevice(devUri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                Resource resource = null;

                // Get Resource local uri by removing device portion of uri
                string resourceUri = uri.Substring(device.Uri.Length + 1);
                if (device.ResourceMap.TryGetValue(resourceUri, out resource))
                {
                    device.ResourceMap.Remove(resourceUri);
                }
            }

            return true;
        }

        /// @brief Updates a resource item in the cache.
        private bool UpdateResource(string uri, Object newData)
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }

            // Get device by removing uri starting at index of "/"
            string devUri = uri.Remove(uri.IndexOf('/'));
            Device device = FindDevice(devUri);

            if (device == null)
            {
                return false;
            }

            lock (device.Access)
            {
                // Get Resource local uri by removing device portion of uri
                string resourceUri = uri.Substring(device.Uri.Length + 1);
                if (device.ResourceMap.ContainsKey(resourceUri))
                {
                    // Data is replaced in the existing Resource object, so any holder of that
                    // object sees the new data.
                    device.ResourceMap[resourceUri].Data = newData;
                }
            }

            return true;
        }

        internal void DumpData(StringBuilder sb)
        {
            // Each device's maps are enumerated under that device's lock.
            lock (_access)
            {
                sb.AppendFormat("\n\tDevice map: {0}", _deviceMap.Count);
                foreach (KeyValuePair<string, Device> kv in _deviceMap)
                {
                    Device dev = kv.Value;
                    if (dev == null)
                    {
                        sb.AppendFormat("\n\t\t Key: {0}, Map-item: null", kv.Key);
                        continue;
                    }

                    sb.AppendFormat("\n\t\t Uri: {0}, Name({1}), State({2}), QueryCompleted({3})", dev.Uri, dev.Name, dev.State
                        , dev.QueryCompleted);

                    lock (dev.Access)
                    {
                        foreach (KeyValuePair<string,Parameter > p in dev.ParameterMap)
                        {
                            if (p.Value is IParameterTable) 
                            {
                                sb.AppendFormat("{0}", (p.Value as IParameterTable).Dump());
                            }
                        }

                        foreach (KeyValuePair<string, Resource> r in dev.ResourceMap)
                        {
                            Resource res = r.Value;
                            if (res != null && res.Data != null)
                            {
                                sb.AppendFormat("\n\t\t Resource Uri: ({0})", r.Key);
                                continue;
                            }
                            sb.AppendFormat("\n\t\t Resource Uri: ({0})\tData: NULL", r.Key);
                        }
                    }
                }

            }
        }
    }
}
