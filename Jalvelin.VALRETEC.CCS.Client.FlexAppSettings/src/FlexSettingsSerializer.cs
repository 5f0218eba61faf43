/*
 * Saves a list of IP address strings to one machine-wide settings XML file and reads it back. Save
 * and Load both get the file location from GetApplicationDataPath, so they always use the same
 * file. Save replaces any existing file and creates the folder if needed. Load returns an empty
 * list when the file is missing or cannot be read. Both methods catch and discard every exception,
 * so callers get no error signal.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace Jalvelin.VALRETEC.CCS.Client.FlexAppSettings
{
    public static class FlexSettingsSerializer
    {
        /// <summary>
        /// The root and item element names set here fix the XML layout, and Load can read only
        /// files that use the same names.
        /// </summary>
        [XmlRoot(ElementName = "SelenioSettings")]
        public class SelenioSettings
        {
            [XmlArrayItem(ElementName = "IPAddress")]
            public List<string> IPAddressHistory { get; set; }
        }

        public static string GetApplicationDataPath()
        {
            // CommonApplicationData is shared by all users on the machine, so every account reads
            // and writes the same file.
            return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Example Media Systems", "Selenio Generic", "settings.xml");
        }

        public static void Save(List<string> ipList)
        {
            try
            {
                string settingsFilePath = GetApplicationDataPath();

                // Delete the file if it already exists
                if (File.Exists(settingsFilePath))
                {
                    File.Delete(settingsFilePath);
                }

                string settingsDirectory = Path.GetDirectoryName(settingsFilePath);
                if (!Directory.Exists(settingsDirectory))
                {
                    // Create the settings directory
                    Directory.CreateDirectory(settingsDirectory);
                }

                SelenioSettings selenioSettings = new SelenioSettings();
                selenioSettings.IPAddressHistory = ipList;

                XmlSerializer xSerializer = new XmlSerializer(typeof(SelenioSettings));
                // If Serialize throws, the error is swallowed by the empty catch.
                using (TextWriter stream = new StreamWriter(settingsFilePath))
                {
                    xSerializer.Serialize(stream, selenioSettings);
                }
            }
            catch
            {
            }
        }

        public static List<string> Load()
        {
            // Starting with an empty list means a missing file returns an empty list rather than
            // null.
            List<string> ipList = new List<string>();

            try
            {
                string settingsFilePath = GetApplicationDataPath();

                // Deserialize if the file exists
                if (File.Exists(settingsFilePath))
                {
                    XmlSerializer xSerializer = new XmlSerializer(typeof(SelenioSettings));
                    using (StreamReader stream = new StreamReader(settingsFilePath))
                    {
                        // If Deserialize throws on malformed XML, ipList keeps its empty value.
                        SelenioSettings deserializedSelenioSettings = (SelenioSettings)xSerializer.Deserialize(stream);
                        ipList = deserializedSelenioSettings.IPAddressHistory;
                    }
                }
            }
            catch
            {
            }
            return ipList;
        }
    }
}
