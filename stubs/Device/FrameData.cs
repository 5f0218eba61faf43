// Stand-in for a frame: the objects it serves and their properties, read from a plain data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DeviceStandIn
{
    /// <summary>
    /// The frame's objects keyed by dotted object id ("1", "1.1", "1.1.2", "1.1.2.0.5"), each with
    /// its properties keyed by property code. Depth 2 objects are units, depth 3 objects devices.
    /// A value is an int, a string, an int[] or a byte[][] (a string list).
    /// </summary>
    public class FrameData
    {
        public readonly Dictionary<string, Dictionary<byte, object>> Objects = new Dictionary<string, Dictionary<byte, object>>();
        public readonly Presets Presets = new Presets();

        public static readonly Dictionary<string, byte> Codes = new Dictionary<string, byte>
        {
            ["OBJTYPE"] = 0x01, ["NAME"] = 0x02, ["NUMOBJ"] = 0x03, ["DESCRIPTION"] = 0x04, ["PRODUCTID"] = 0x05,
            ["PRODUCTFAMILY"] = 0x06, ["VERSION"] = 0x08, ["OPTIONS"] = 0x0A, ["CUSTOMNAME"] = 0x0C,
            ["DEVSTATE"] = 0x0F, ["DEVFEATURES"] = 0x11, ["EVENT_NOTIFY"] = 0x14, ["SERIALNUM"] = 0x15,
            ["LICENSEKEY"] = 0x16, ["FWIMAGE"] = 0x17, ["ACTIVECHANNELS"] = 0x18, ["GUIHINT1"] = 0x20, ["GUIHINT2"] = 0x21,
            ["PARAMFLAGS"] = 0x22, ["INTVALUE"] = 0x24, ["STRVALUE"] = 0x26, ["PRECISION"] = 0x28, ["UNITS"] = 0x29,
            ["RANGELOW"] = 0x2A, ["RANGEHIGH"] = 0x2B, ["ENUMREF"] = 0x2D, ["ENUMENABLELIST"] = 0x2E,
            ["ENUMLABELS"] = 0x2F, ["HYSTRIGGER"] = 0x30, ["HYSCLEAR"] = 0x31, ["EVENTPRIORITY"] = 0x32,
            ["ALARMACK"] = 0x33, ["DISABLEALARM"] = 0x34, ["MUTEOBJECT"] = 0x35, ["ALARMFLAGS"] = 0x37,
            ["ALARMACTIVE"] = 0x38, ["ALARMCOUNT"] = 0x39, ["ALARMDATA"] = 0x3B, ["VALUE_METHODUPDATE"] = 0x43,
            ["KEY_NAMES"] = 0x50, ["MAX_TABLE_ENTRIES"] = 0x53, ["CHILD_TABLE_IDS"] = 0x54, ["PARENT_TABLE_ID"] = 0x55,
            ["KEY_VALUES"] = 0x56, ["SYSTEM_TOPOLOGY"] = 0x60, ["FRAME_TOPOLOGY"] = 0x61, ["DEV_L2DICT"] = 0x62,
            ["DEV_UI_TOPOLOGY"] = 0x63, ["PARAM_TOPOLOGY"] = 0x65, ["ALARM_TOPOLOGY"] = 0x66, ["PRESET_READ"] = 0x6A,
            ["PRESET_WRITE"] = 0x6B, ["VALUE_METHOD"] = 0x6C, ["DEVICE_INFO"] = 0x6D, ["DEVFEATURE_INFO"] = 0x6E,
            ["FACTORYRECALL_METHOD"] = 0x73, ["SERVER_PRESET_SAVE"] = 0x74, ["SERVER_PRESET_LOAD"] = 0x75,
            ["SERVER_PRESET_DELETE"] = 0x76, ["SERVER_PRESET_LIST"] = 0x77, ["SERVER_PRESET_METADATA"] = 0x78,
            ["SERVER_PRESET_RENAME"] = 0x79, ["TABLE_ROW_TOPOLOGY"] = 0x7A, ["TABLE_GET_CHILD_NAME"] = 0x7B,
        };

        /// <summary>
        /// Reads { "objects": { "oid": { "PROPNAME": value, ... }, ... }, "presets": { ... } }. Numbers are ints,
        /// strings strings, arrays of numbers int lists, arrays of strings string lists; a string
        /// "hex:0102.." in a string list is raw bytes.
        /// </summary>
        public static FrameData Parse(string json)
        {
            FrameData data = new FrameData();
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                foreach (JsonProperty obj in document.RootElement.GetProperty("objects").EnumerateObject())
                {
                    Dictionary<byte, object> properties = new Dictionary<byte, object>();
                    foreach (JsonProperty property in obj.Value.EnumerateObject())
                    {
                        properties[Codes[property.Name]] = ToValue(property.Value);
                    }
                    data.Objects[obj.Name] = properties;
                }
                JsonElement presets;
                if (document.RootElement.TryGetProperty("presets", out presets))
                {
                    data.Presets.Parse(presets);
                }
            }
            return data;
        }

        private static object ToValue(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Number:
                    return element.GetInt32();
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Array:
                    JsonElement[] items = element.EnumerateArray().ToArray();
                    if (items.Length > 0 && items[0].ValueKind == JsonValueKind.Number)
                    {
                        return items.Select(i => i.GetInt32()).ToArray();
                    }
                    return items.Select(i => Bytes(i.GetString())).ToArray();
                default:
                    throw new FormatException("Unsupported value " + element);
            }
        }

        public static byte[] Bytes(string text)
        {
            return text.StartsWith("hex:") ? Convert.FromHexString(text.Substring(4)) : Encoding.UTF8.GetBytes(text);
        }

        public Dictionary<byte, object> Find(string oid)
        {
            Dictionary<byte, object> properties;
            return Objects.TryGetValue(oid, out properties) ? properties : null;
        }

        /// <summary>
        /// The objects directly below oid, in id order.
        /// </summary>
        public IEnumerable<KeyValuePair<int, Dictionary<byte, object>>> Children(string oid)
        {
            string prefix = oid + ".";
            return Objects.Where(o => o.Key.StartsWith(prefix) && o.Key.IndexOf('.', prefix.Length) < 0)
                .Select(o => new KeyValuePair<int, Dictionary<byte, object>>(int.Parse(o.Key.Substring(prefix.Length)), o.Value))
                .OrderBy(o => o.Key);
        }
    }
}
