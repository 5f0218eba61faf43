using System;
using System.Linq;

using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Parameters
{
    /// <summary>
    /// Class for summerizing the key infomation in a particular row of a particular table.
    /// </summary>
    public class ParameterTableKey : Parameter, IParameterTableKey
    {
        internal ParameterTableKey(): base()
        {
        }
        /// <summary>
        /// Updates the key items and the display value from the passed in key values and key names.
        /// </summary>
        /// <param name="uri">The parameter uri</param>
        /// <param name="properties">The properties contains the parameter table key</param>
        /// <param name="bForceUpdate">Flag for whether force to update</param>
        override internal void Update(string uri, PropertyDictionary properties, bool bForceUpdate = false)
        {            
            lock (Access)
            {
                base.Update(uri, properties, false);

                int[] keyValues = null;
                properties.TryGetValue<int[]>(BindingDictionary.ParameterTable.KeyValues, out keyValues);
                if (null == keyValues)
                    return;
                string[] keyNames = null;
                properties.TryGetValue<string[]>(BindingDictionary.ParameterTable.KeyNames, out keyNames);
                ParameterTableKeyItemList keyList = null;
                bool bUpdate = false;
                if (null == Value)
                {
                    keyList = new ParameterTableKeyItemList();
                    bUpdate = false;
                }
                else
                {
                    // An existing value is updated in place, and the key count must match both the
                    // new values and, if given, the new names. Any mismatch drops the whole
                    // update, after the base update has already run.
                    keyList = Value as ParameterTableKeyItemList;
                    bUpdate = true;
                    if ((keyValues.Count() != keyList.Count() ) || (keyNames is not null && keyNames.Count() != keyList.Count()))
                    {
                        // keys between old value and new value are not match. drop it.
                        Log.Write(LogDictionary.Category.CcspAdapter, $"UpdateParameterTableKeyProperties() -> key update not match");
                        return;
                    }
                }
                string keyDisplayValue = null;
                for (int count = keyValues.Length, i = 0; i < count; ++i)
                {
                    ParameterTableKeyItem key;
                    if (bUpdate)
                        key = keyList.ElementAt(i) as ParameterTableKeyItem;
                    else
                    {
                        key = new ParameterTableKeyItem();
                        // Only a newly built list gets its roles assigned. Every key except the
                        // last is linked, and the last one is the key whose text becomes the
                        // display value. For example, three values give linked, linked, key.
                        if (count > i + 1)
                            key.IsLinkedKey = true;
                        else if (count == i + 1)
                            key.IsKey = true;
                        keyList.Add(key);
                    }
                    key.SetValue(keyValues[i]);
                    string kv = null;
                    if (keyNames != null)
                    {
                        // When names are given there must be at least as many names as values, or
                        // indexing past the end throws. Without names a name set by an earlier
                        // update is reused in the text.
                        key.SetName(keyNames[i]);
                        kv = $"{keyNames[i]} {keyValues[i]} ";
                    }
                    else
                    {
                        if (key.Name == null)
                            kv = $"{keyValues[i]} ";
                        else
                            kv = $"{key.Name} {keyValues[i]} ";
                    }
                    key.SetDisplayValue(kv);
                    if (key.IsKey)
                        keyDisplayValue = kv;
                }
                SetValue(keyList);
                SetDisplayValue(keyDisplayValue);
            } // lock
        }
        private void SetValue(object value)
        {
            lock (Access)
            {
                if (_value != value)
                {
                    if (HasBinding())
                    {
                        // When a binding exists the field changes later on the UI thread, so reads
                        // straight after Update can still see the old value. Without a binding the
                        // field is set at once.
                        BeginInvoke(() =>
                        {
                            _value = value;
                            NotifyPropertyChanged(BindingDictionary.Parameter.Value);
                        });
                    }
                    else
                    {
                        _value = value;
                    }
                }
            }
        }
        private void SetDisplayValue(object value)
        {
            lock (Access)
            {
                if (_displayValue != value)
                {
                    if (HasBinding())
                    {
                        BeginInvoke(() =>
                        {
                            _displayValue = value;
                            NotifyPropertyChanged(BindingDictionary.Parameter.DisplayValue);
                        });
                    }
                    else
                    {
                        _displayValue = value;
                    }
                }
            }
        }

        /// <summary>
        /// Compare method
        /// </summary>
        /// <param name="obj">the compare by object</param>
        /// <returns>If equal to return 0. If source is bigger than compare object return 1. Otherwise, return -1.</returns>
        public int CompareTo(object obj)
        {
            // Keys are compared item by item in list order, and the first difference decides the
            // result. A longer local list with an equal prefix compares greater, a shorter one
            // less.
            ParameterTableKeyItemList keyList = obj as ParameterTableKeyItemList;
            if (null == keyList)
                throw new ArgumentException("Not Type ParameterTableKeyItemList");
            
            ParameterTableKeyItemList localKeyList = this.Value as ParameterTableKeyItemList;
            for (int i = 0; i < localKeyList.Count; i++)
            {
                if (keyList.Count <= i)
                {
                    return 1;
                }
                int comparsion = ((ParameterTableKeyItem)localKeyList.ElementAt(i)).CompareTo(keyList.ElementAt(i));
                if (comparsion != 0)
                {
                    return comparsion;
                }
            }
            return localKeyList.Count < keyList.Count ? -1 : 0;
        }
    }
}
