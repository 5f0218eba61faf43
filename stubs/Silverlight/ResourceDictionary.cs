// Stand-in for Silverlight's System.Windows.ResourceDictionary: a dictionary of resources that
// names its XAML source and merges other dictionaries; no XAML is loaded.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Windows
{
    public class ResourceDictionary : Dictionary<object, object>
    {
        public Uri Source { get; set; }

        public Collection<ResourceDictionary> MergedDictionaries { get; } = new Collection<ResourceDictionary>();
    }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; private set; }

        public StartupEventArgs(IDictionary<string, string> initParams)
        {
            InitParams = initParams;
        }
    }
}
