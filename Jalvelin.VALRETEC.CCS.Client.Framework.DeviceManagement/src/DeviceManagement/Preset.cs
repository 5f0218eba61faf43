using System;
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// The commands of a Preset request (RequestArguments.Command).
    /// </summary>
    public static class PresetCommand
    {
        public const string List = "List";
        public const string Save = "Save";
        public const string Load = "Load";
        public const string Delete = "Delete";
        public const string Rename = "Rename";
        public const string Metadata = "Metadata";
        public const string ClientRead = "ClientRead";
        public const string ClientWrite = "ClientWrite";
    }

    /// <summary>
    /// A preset stored on the frame; presets order by id.
    /// </summary>
    public class Preset : IComparable<Preset>
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Uri { get; set; }
        public string Metadata { get; set; }

        public int CompareTo(Preset other)
        {
            return Id.CompareTo(other.Id);
        }
    }

    public class PresetList : List<Preset>
    {
    }
}
