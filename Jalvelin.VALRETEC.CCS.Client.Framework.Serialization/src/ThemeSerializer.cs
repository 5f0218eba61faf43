/*
 * Keeps one integer theme choice under the key "DefaultTheme" in an isolated-storage file named
 * "storagesettings", written with a DataContractSerializer over a Dictionary<string, int>.
 * ExportThemeSettings replaces the file, ImportThemeSettings reads the number back, and
 * ImportStyleResources reads the same file to choose a style dictionary and sets
 * FlexInfo.Instance.Theme to match. Both readers open with OpenOrCreate, so the first read on a
 * fresh store creates an empty file and takes the empty-file path.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Framework.Serialization
{
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Windows;
    using Jalvelin.VALRETEC.CCS.Client.Modules.Infrastructure;
    using DeviceContracts;

    /// <summary>
    /// Serializes the theme settings to isolated storage
    /// </summary>
    public static class ThemeSerializer
    {
        /// <summary>
        /// Store scoped to user, domain and assembly, created once when the class is first used and
        /// shared by all three methods.
        /// </summary>
        private static IsolatedStorageFile ApplicationSettings = IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Domain | IsolatedStorageScope.Assembly, null, null);

        /// <summary>
        /// Imports the style resources of the stored theme.
        /// </summary>
        /// <returns> </returns>
        public static ResourceDictionary ImportStyleResources()
        {
            // load the style resource dictionary.
            return new ResourceDictionary() { Source = GetStyleResourceLocation() };
        }

        private static Uri GetStyleResourceLocation()
        {
            int curTheme = -1;
            // The try also covers opening the file, so any exception, including a malformed file,
            // ends at the dark theme below.
            try
            {
                using (IsolatedStorageFileStream isStorage = ApplicationSettings.OpenFile("storagesettings", FileMode.OpenOrCreate, FileAccess.Read))
                {
                    // An empty file, such as one just created by OpenOrCreate, is not passed to
                    // the serializer.
                    if (isStorage.Length != 0)
                    {
                        DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, int>));
                        Dictionary<string, int> settingsObject = serializer.ReadObject(isStorage) as Dictionary<string, int>;

                        if (settingsObject != null)
                        {
                            // Only a stored value of exactly 1 selects the Jalvelin style; a
                            // missing key, any other number, or a zero-length file falls through
                            // to the dark theme below.
                            if ((settingsObject.TryGetValue("DefaultTheme", out curTheme)) && (curTheme == 1))
                            {
                              // The shared theme flag is set before returning so it agrees with
                              // the returned style location.
                              FlexInfo.Instance.Theme = HostAppTheme.White;
                              return new Uri("/Jalvelin.VALRETEC.CCS.Client.Style;component/Themes/Generic.xaml", UriKind.Relative);
                            }
                        }
                    }
                }
            }
            catch
            { 
                // Ignore and return default theme
            }

          // Reached in every case except a stored 1, for example a stored 0 or 2, a missing key,
          // or any exception.
          FlexInfo.Instance.Theme = HostAppTheme.Dark;
          return new Uri("/Jalvelin.VALRETEC.CCS.Client.JalvelinDarkStyle;component/Themes/Generic.xaml", UriKind.Relative);
      }

        public static void ExportThemeSettings(int currentTheme)
        {
                // FileMode.Create truncates an existing file, so after each export the file holds
                // only DefaultTheme. Exceptions here are not caught and reach the caller.
                using (IsolatedStorageFileStream isStorage = new IsolatedStorageFileStream("storagesettings", FileMode.Create, ApplicationSettings))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, int>));
                    // Store theme in dictionary
                    Dictionary<string, int> settingsObject = new Dictionary<string, int>();
                    settingsObject.Add("DefaultTheme", currentTheme);
                    // Write to file        
                    serializer.WriteObject(isStorage, settingsObject);
                }
        }

        public static int ImportThemeSettings()
        {
            int curTheme = 0;
            // Unlike the style lookup, exceptions from opening the file are not caught here; only
            // deserialization failures are.
            using (IsolatedStorageFileStream isStorage = ApplicationSettings.OpenFile("storagesettings", FileMode.OpenOrCreate, FileAccess.Read))
            {
                if (isStorage.Length != 0)
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, int>));
                    Dictionary<string, int> settingsObject = null;
                    try
                    {
                        settingsObject = serializer.ReadObject(isStorage) as Dictionary<string, int>;
                    }
                    catch (SerializationException)
                    {
                        // Unreadable settings are treated as unset
                    }

                    if (settingsObject != null)
                    {
                        // TryGetValue leaves curTheme at 0 when the key is missing, so a stored 1
                        // returns 1 while an empty, unreadable or keyless file returns 0.
                        settingsObject.TryGetValue("DefaultTheme", out curTheme);
                    }
                }
            }

            return curTheme;
        }
    }
}
