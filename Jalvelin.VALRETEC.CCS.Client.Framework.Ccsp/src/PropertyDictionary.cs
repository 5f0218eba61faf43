using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    /// <summary>
    /// The properties of one reply or notification, keyed by binding name (or protocol property
    /// name). Add overwrites an existing key.
    /// </summary>
    public class PropertyDictionary
    {
        private readonly Dictionary<string, object> _properties;

        public PropertyDictionary()
        {
            _properties = new Dictionary<string, object>();
        }

        public PropertyDictionary(IDictionary<string, object> properties)
        {
            _properties = new Dictionary<string, object>(properties);
        }

        public int Count { get { return _properties.Count; } }

        public void Add(string key, object value)
        {
            _properties[key] = value;
        }

        public void Update(string key, object value)
        {
            _properties[key] = value;
        }

        public bool Remove(string key)
        {
            return _properties.Remove(key);
        }

        public void Clear()
        {
            _properties.Clear();
        }

        public bool ContainsKey(string key)
        {
            return _properties.ContainsKey(key);
        }

        /// <summary>
        /// False when the key is missing or its value is not a T.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            object item;
            if (_properties.TryGetValue(key, out item) && item is T)
            {
                value = (T)item;
                return true;
            }
            value = default(T);
            return false;
        }

        public Dictionary<string, object> Get()
        {
            return _properties;
        }

        public override string ToString()
        {
            return string.Join(", ", _properties.Select(p => p.Key + "=" + (p.Value is Array ? string.Join("|", ((Array)p.Value).Cast<object>()) : p.Value)));
        }
    }

    /// <summary>
    /// Raises PropertyChanged for bindings.
    /// </summary>
    public abstract class NotifyPropertyChangedBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public void NotifyPropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// True when something listens for changes.
        /// </summary>
        protected bool HasBinding()
        {
            return PropertyChanged != null;
        }
    }

    /// <summary>
    /// A key of three parts, equal when all parts are equal.
    /// </summary>
    public class MultiKey<T1, T2, T3>
    {
        public T1 Key1 { get; private set; }
        public T2 Key2 { get; private set; }
        public T3 Key3 { get; private set; }

        public MultiKey(T1 key1, T2 key2, T3 key3)
        {
            Key1 = key1;
            Key2 = key2;
            Key3 = key3;
        }

        public override bool Equals(object obj)
        {
            MultiKey<T1, T2, T3> other = obj as MultiKey<T1, T2, T3>;
            return other != null && Equals(Key1, other.Key1) && Equals(Key2, other.Key2) && Equals(Key3, other.Key3);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Key1, Key2, Key3);
        }
    }

    /// <summary>
    /// Splits a CCS-P uri "host:dotted.object.id" into its host and its object id.
    /// </summary>
    public static class CcspUriParser
    {
        public static string[] ToArray(string uri)
        {
            int colon = uri.LastIndexOf(':');
            if (colon < 0)
            {
                return new string[] { uri };
            }
            return new string[] { uri.Substring(0, colon), uri.Substring(colon + 1) };
        }

        public static Tuple<string, string> ToElements(string uri)
        {
            string[] elements = ToArray(uri);
            return new Tuple<string, string>(elements[0], elements.Length > 1 ? elements[1] : null);
        }
    }

    /// <summary>
    /// Reads a parameter's GUI hints: GUIHINT1 and GUIHINT2 joined by ';', each item a letter
    /// code followed by its value (e.g. "CSA;Z1A;N.Function").
    /// </summary>
    public static class CcspGuiHintPropertyParser
    {
        public static string GetGuiHintString(PropertyDictionary properties)
        {
            string hint1, hint2;
            properties.TryGetValue(PropType.GUIHINT1.ToString(), out hint1);
            properties.TryGetValue(PropType.GUIHINT2.ToString(), out hint2);
            if (string.IsNullOrEmpty(hint1))
            {
                return hint2;
            }
            return string.IsNullOrEmpty(hint2) ? hint1 : hint1 + ";" + hint2;
        }

        /// <summary>
        /// The value of the first item with the code, without the code; null when there is none.
        /// </summary>
        public static string GetSpecificGuiHintItem(string guiHint, char code)
        {
            if (guiHint == null)
            {
                return null;
            }
            foreach (string item in guiHint.Split(';'))
            {
                if (item.Length > 0 && item[0] == code)
                {
                    return item.Substring(1);
                }
            }
            return null;
        }

        public static string GetAlarmSpecificGuiHintItem(string guiHint, char code)
        {
            return GetSpecificGuiHintItem(guiHint, code);
        }
    }

    public static class ConstantDictionary
    {
        public const char Dot = '.';
    }

    /// <summary>
    /// Minimum seconds between two polls of a parameter.
    /// </summary>
    public static class PollingTime
    {
        public const int MIN_POLL_TIMESPAN = 1;
    }

    /// <summary>
    /// The low nibble of a DEV_UI_TOPOLOGY record: the start or end of a folder; any other value
    /// is a parameter.
    /// </summary>
    public enum TopologyStart : byte
    {
        Folder = 0x01,
        FolderNoName = 0x02
    }

    public enum TopologyEnd : byte
    {
        Folder = 0x03
    }

    /// <summary>
    /// The high nibble of a DEV_UI_TOPOLOGY record.
    /// </summary>
    public enum TopologyHint : byte
    {
        First = 0x10,
        ChildUp = 0x20,
        Last = 0x30,
        Loose = 0x40
    }

    /// <summary>
    /// A PARAM_TOPOLOGY flag byte: bit 0 hides the parameter.
    /// </summary>
    public enum FlagType : byte
    {
        Hidden = 0x01
    }

    /// <summary>
    /// An ICommand that runs a delegate.
    /// </summary>
    public class DelegateCommand<T> : System.Windows.Input.ICommand
    {
        private readonly Action<T> _execute;

        private bool _isExecutable = true;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        /// <summary>
        /// Whether the command can run; a change raises CanExecuteChanged.
        /// </summary>
        public bool IsExecutable
        {
            get { return _isExecutable; }
            set
            {
                if (_isExecutable != value)
                {
                    _isExecutable = value;
                    EventHandler handler = CanExecuteChanged;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                    }
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            return _isExecutable;
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }

    /// <summary>
    /// The connection to the frame was lost or refused.
    /// </summary>
    public class LocalSocketException : Exception
    {
        public LocalSocketException(string message) : base(message) { }
    }

    public static class Utility
    {
        /// <summary>
        /// The error code a reply carries (its ERROR property), 0 when it carries none.
        /// </summary>
        public static int CheckForError(PropertyDictionary properties)
        {
            object error;
            if (properties.TryGetValue(PropType.ERROR.ToString(), out error))
            {
                return Convert.ToInt32(error is Array ? 1 : error);
            }
            return properties.ContainsKey(PropType.ERRORDATA.ToString()) ? 1 : 0;
        }
    }
}
