// Stand-in for Silverlight's dependency property system (System.Windows): property values kept
// per object, with a default value and a change callback per property, and the routed-event
// argument types the controls use.
using System.Collections.Generic;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }

        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }

        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    public sealed class DependencyProperty
    {
        internal string Name { get; private set; }
        internal Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }

        private DependencyProperty() { }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            object defaultValue = propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
            return new DependencyProperty { Name = name, OwnerType = ownerType, Metadata = typeMetadata ?? new PropertyMetadata(defaultValue) };
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        /// <summary>
        /// Raised after a property of this object changed (used by bindings).
        /// </summary>
        internal event Action<DependencyProperty> PropertyValueChanged;

        public Dispatcher Dispatcher
        {
            // Throws here when no Application has been created, because Current is then null; in
            // Silverlight the dispatcher is the one of the thread the object belongs to.
            get { return Application.Current.Dispatcher; }
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return _values.TryGetValue(dp, out value) ? value : dp.Metadata.DefaultValue;
        }

        /// <summary>
        /// No thread check here; Silverlight throws UnauthorizedAccessException when a dependency
        /// property is set from a thread other than the object's UI thread.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            object oldValue = GetValue(dp);
            _values[dp] = value;
            if (Equals(oldValue, value))
            {
                return;
            }
            if (dp.Metadata.PropertyChangedCallback != null)
            {
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, oldValue, value));
            }
            if (PropertyValueChanged != null)
            {
                PropertyValueChanged(dp);
            }
        }

        /// <summary>
        /// The property of this object's type registered under the name, or null.
        /// </summary>
        internal DependencyProperty FindProperty(string name)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                foreach (Reflection.FieldInfo field in type.GetFields(Reflection.BindingFlags.Static | Reflection.BindingFlags.Public | Reflection.BindingFlags.NonPublic | Reflection.BindingFlags.DeclaredOnly))
                {
                    DependencyProperty dp = field.GetValue(null) as DependencyProperty;
                    if (dp != null && dp.Name == name)
                    {
                        return dp;
                    }
                }
            }
            return null;
        }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangingEventArgs<T> : RoutedEventArgs
    {
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
        public bool Cancel { get; set; }

        public RoutedPropertyChangingEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }
}
