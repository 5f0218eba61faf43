// Stand-in for a frame's preset store: presets per slot ("Slot<n>", "Sys"), listed, saved, loaded,
// renamed, deleted and described as the frame's SERVER_PRESET_* methods ask, and the client preset
// blob of a device (PRESET_WRITE stores what PRESET_READ answers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DeviceStandIn
{
    public class Presets
    {
        public class Preset
        {
            public int Id;
            public string Name, Description, Time;
        }

        private const byte Save = 0x74, Load = 0x75, Delete = 0x76, List = 0x77, Metadata = 0x78, Rename = 0x79;
        private const byte ClientRead = 0x6A, ClientWrite = 0x6B;

        public readonly Dictionary<string, List<Preset>> Slots = new Dictionary<string, List<Preset>>();

        /// <summary>
        /// Reads { "Slot2": [ { "id": 1, "name": "...", "desc": "...", "time": "..." } ], ... }.
        /// </summary>
        public void Parse(JsonElement slots)
        {
            foreach (JsonProperty slot in slots.EnumerateObject())
            {
                Slots[slot.Name] = slot.Value.EnumerateArray().Select(p => new Preset
                {
                    Id = p.GetProperty("id").GetInt32(),
                    Name = p.GetProperty("name").GetString(),
                    Description = p.GetProperty("desc").GetString(),
                    Time = p.GetProperty("time").GetString(),
                }).ToList();
            }
        }

        /// <summary>
        /// The reply's properties to a preset method, or null when the frame refuses it.
        /// </summary>
        public Dictionary<byte, object> Invoke(Dictionary<byte, object> obj, byte property, object argument)
        {
            if (property == ClientWrite && argument is byte[][])
            {
                obj[ClientRead] = argument;
                return new Dictionary<byte, object> { [property] = argument };
            }
            string[] args = argument is byte[][] ? ((byte[][])argument).Select(a => Encoding.UTF8.GetString(a)).ToArray() : null;
            List<Preset> slot;
            if (args == null || args.Length == 0 || !Slots.TryGetValue(args[0], out slot))
            {
                return null;
            }
            if (property == List)
            {
                return Answer(property, slot.OrderBy(p => p.Name).Select(p => Line(args[0], p)).ToArray());
            }
            int id;
            int.TryParse(args.Length > 1 ? args[1] : null, out id);
            Preset preset = slot.FirstOrDefault(p => p.Id == id);
            if (property == Save && args.Length > 2)
            {
                if (preset == null)
                {
                    preset = new Preset { Id = id > 0 ? id : slot.Select(p => p.Id).DefaultIfEmpty(0).Max() + 1 };
                    slot.Add(preset);
                }
                preset.Name = args[2];
                preset.Description = "Saved from the client";
                preset.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                return Answer(property, Line(args[0], preset));
            }
            if (preset == null)
            {
                return null;
            }
            if (property == Load)
            {
                return Answer(property, Line(args[0], preset));
            }
            if (property == Delete)
            {
                slot.Remove(preset);
                return Answer(property, Line(args[0], preset));
            }
            if (property == Rename && args.Length > 2)
            {
                preset.Name = args[2];
                return Answer(property, Line(args[0], preset));
            }
            if (property == Metadata)
            {
                return Answer(property, preset.Description, preset.Id.ToString(), preset.Name, preset.Time);
            }
            return null;
        }

        private static string Line(string slot, Preset preset)
        {
            return string.Format("{0},{1},{2}", slot, preset.Id, preset.Name);
        }

        private static Dictionary<byte, object> Answer(byte property, params string[] elements)
        {
            return new Dictionary<byte, object> { [property] = elements.Select(Encoding.UTF8.GetBytes).ToArray() };
        }
    }
}
