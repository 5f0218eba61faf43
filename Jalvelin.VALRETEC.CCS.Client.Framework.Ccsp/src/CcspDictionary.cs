/*
 * Maps protocol property codes to the binding names the UI layer uses, and maps some of those
 * names back to codes. The static constructor fills both tables once. Entries registered through
 * Add go into both directions, while entries added with propToStr.Add can only be translated from
 * code to name. A lookup that misses its table falls back to the enum member's own name.
 */
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    internal static class CcspDictionary
    {
        /// <summary>
        /// Forward table from code to binding name, holding every entry the static constructor
        /// registers.
        /// </summary>
        private static Dictionary<PropType, String> propToStr = new Dictionary<PropType, String>();
        /// <summary>
        /// Reverse table, filled only by Add, so each name in it must be unique.
        /// </summary>
        private static Dictionary<String, PropType> strToProp = new Dictionary<String, PropType>();

        static CcspDictionary()
        {
            Add(PropType.CUSTOMNAME, BindingDictionary.Device.CustomName);
            propToStr.Add(PropType.DEVSTATE, BindingDictionary.Device.State);
            propToStr.Add(PropType.VERSION, BindingDictionary.Device.Version);
            propToStr.Add(PropType.PRODUCTFAMILY, BindingDictionary.Device.ProductFamily);
            propToStr.Add(PropType.PRODUCTID, BindingDictionary.Device.ProductId);
            propToStr.Add(PropType.SERIALNUM, BindingDictionary.Device.SerialNumber);
            propToStr.Add(PropType.LICENSEKEY, BindingDictionary.Device.LicenseKey);
            propToStr.Add(PropType.OPTIONS, BindingDictionary.Device.Options);
            propToStr.Add(PropType.FWIMAGE, BindingDictionary.Device.FirmwareVersion);
            propToStr.Add(PropType.DEVICE_INFO, BindingDictionary.Device.DeviceInfo);
            propToStr.Add(PropType.EVENT_NOTIFY, BindingDictionary.Device.EventNotify);
            propToStr.Add(PropType.ACTIVECHANNELS, BindingDictionary.Device.ActiveChannels);

            propToStr.Add(PropType.NAME, BindingDictionary.Parameter.Name);
            propToStr.Add(PropType.DESCRIPTION, BindingDictionary.Parameter.Description);
            // INTVALUE and STRVALUE share the Parameter.Value name, so only one of them can ever
            // be in the reverse table. Adding both through Add would throw on the duplicate key
            // while the type initializer runs, and every later use of the class would then fail
            // with TypeInitializationException.
            propToStr.Add(PropType.INTVALUE, BindingDictionary.Parameter.Value);
            propToStr.Add(PropType.STRVALUE, BindingDictionary.Parameter.Value);
            
            propToStr.Add(PropType.UNITS, BindingDictionary.ParameterRange.Units);
            propToStr.Add(PropType.RANGELOW, BindingDictionary.ParameterRange.Minimum);
            propToStr.Add(PropType.RANGEHIGH, BindingDictionary.ParameterRange.Maximum);
            propToStr.Add(PropType.PRECISION, BindingDictionary.ParameterRange.Decimal);

            propToStr.Add(PropType.ENUMENABLELIST, BindingDictionary.ParameterEnum.EnumEnable);
            propToStr.Add(PropType.ENUMLABELS, BindingDictionary.ParameterEnum.EnumLabels);

            propToStr.Add(PropType.KEY_NAMES, BindingDictionary.ParameterTable.KeyNames);
            propToStr.Add(PropType.KEY_VALUES, BindingDictionary.ParameterTable.KeyValues);
            propToStr.Add(PropType.MAX_TABLE_ENTRIES, BindingDictionary.ParameterTable.MaxTableEntries);
            propToStr.Add(PropType.CHILD_TABLE_IDS, BindingDictionary.ParameterTable.ChildTableIds);
            propToStr.Add(PropType.PARENT_TABLE_ID, BindingDictionary.ParameterTable.ParentTableId);

            Add(PropType.FACTORYRECALL_METHOD, BindingDictionary.Device.FactoryRecall);

            Add(PropType.VALUE_METHOD, BindingDictionary.ParameterDynamicStringList.Items);
            Add(PropType.VALUE_METHODUPDATE, BindingDictionary.ParameterDynamicStringList.ItemsUpdateCounter);

            Add(PropType.HYSTRIGGER, BindingDictionary.Alarm.Trigger);
            Add(PropType.HYSCLEAR, BindingDictionary.Alarm.Clear);
            Add(PropType.EVENTPRIORITY, BindingDictionary.Alarm.Priority);
            Add(PropType.ALARMACK, BindingDictionary.Alarm.Acknowledge);
            Add(PropType.DISABLEALARM, BindingDictionary.Alarm.Disable);
            propToStr.Add(PropType.ALARMFLAGS, BindingDictionary.Alarm.Flags);
            propToStr.Add(PropType.ALARMDATA, BindingDictionary.Alarm.Data);

            Add(PropType.MUTEOBJECT, BindingDictionary.Alarm.Mute);
            propToStr.Add(PropType.ALARMACTIVE, BindingDictionary.Alarm.Active);
            propToStr.Add(PropType.ALARMCOUNT, BindingDictionary.Alarm.Count);
        }

        /// <summary>
        /// Registers a pair in both directions. Dictionary.Add throws ArgumentException if the code
        /// or the name is already present.
        /// </summary>
        private static void Add(PropType prop, string str)
        {
            propToStr.Add(prop, str);
            strToProp.Add(str, prop);
        }

        /// <summary>
        /// Returns the binding name when the code is mapped. A code with no entry yields its enum
        /// member name from ToString.
        /// </summary>
        public static String PropToStr(PropType property)
        {
            if (propToStr.ContainsKey(property))
            {
                return propToStr[property];
            }
            return property.ToString();
        }

        /// <summary>
        /// Names registered through Add resolve from the reverse table. Any other name is parsed as
        /// an enum member name, ignoring case, and Enum.Parse throws ArgumentException when no
        /// member matches. A null name throws ArgumentNullException from ContainsKey.
        /// </summary>
        public static PropType StrToProp(String property)
        {
            if (strToProp.ContainsKey(property))
            {
                return strToProp[property];
            }
            return (PropType)Enum.Parse(typeof(PropType), property, true);
        }

    }
}
