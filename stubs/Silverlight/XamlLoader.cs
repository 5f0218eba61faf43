// Stand-in for the XAML loading of the Silverlight runtime: builds elements from a XAML file
// embedded in an assembly (elements, x:Name, simple attribute values, children and content), for
// Application.LoadComponent and for the templates of a Themes/Generic.xaml.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Xml.Linq;

namespace System.Windows
{
    /// <summary>
    /// Finds an assembly's embedded XAML resource by matching the end of its name to a path, then
    /// builds objects from its elements by reflection. Element names resolve to types in the
    /// presentation namespaces or in a clr-namespace, searched across loaded assemblies, and x:Name
    /// targets are recorded in the caller's dictionary. BuildTemplate applies this to the first
    /// element of the ControlTemplate in the Generic.xaml Style whose TargetType matches.
    /// </summary>
    internal static class XamlLoader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces = { "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows" };

        /// <summary>
        /// The XAML file of an assembly, embedded as a resource whose name ends with its path.
        /// </summary>
        public static XElement Load(Assembly assembly, string path)
        {
            string suffix = "." + path.Trim('/').Replace('/', '.');
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => ("." + n).EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (resource == null)
            {
                return null;
            }
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                return XDocument.Load(stream).Root;
            }
        }

        /// <summary>
        /// Builds the template of the style whose TargetType is the type, from its assembly's
        /// Themes/Generic.xaml, collecting the named parts.
        /// </summary>
        public static object BuildTemplate(Type type, Dictionary<string, object> names)
        {
            XElement generic = type == null ? null : Load(type.Assembly, "Themes/Generic.xaml");
            if (generic == null)
            {
                return null;
            }
            XElement style = generic.Elements().FirstOrDefault(s => s.Name.LocalName == "Style" && Resolve(s, (string)s.Attribute("TargetType")) == type);
            XElement template = style == null ? null : style.Descendants().FirstOrDefault(e => e.Name.LocalName == "ControlTemplate");
            return template != null && template.Elements().Any() ? Create(template.Elements().First(), names) : null;
        }

        public static object Create(XElement element, Dictionary<string, object> names)
        {
            return Fill(Activator.CreateInstance(Resolve(element, element.Name)), element, names);
        }

        /// <summary>
        /// Sets the element's attributes and children on the target.
        /// </summary>
        public static object Fill(object target, XElement element, Dictionary<string, object> names)
        {
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name.NamespaceName == Xaml)
                {
                    if (attribute.Name.LocalName == "Name")
                    {
                        names[attribute.Value] = target;
                        if (target is FrameworkElement)
                        {
                            ((FrameworkElement)target).Name = attribute.Value;
                        }
                    }
                    continue;
                }
                PropertyInfo property = target.GetType().GetProperty(attribute.Name.LocalName);
                // Attached properties are skipped, and every value is converted from its text, so
                // a markup extension such as {StaticResource} is never resolved, unlike
                // Silverlight's parser.
                if (property != null && property.CanWrite && !attribute.Name.LocalName.Contains('.'))
                {
                    Type type = property.PropertyType;
                    property.SetValue(target, type.IsEnum ? Enum.Parse(type, attribute.Value)
                        : type == typeof(object) ? attribute.Value
                        : Convert.ChangeType(attribute.Value, type, CultureInfo.InvariantCulture));
                }
            }
            // Property elements such as Grid.RowDefinitions are skipped, whereas Silverlight
            // applies them.
            foreach (XElement child in element.Elements().Where(e => !e.Name.LocalName.Contains('.')))
            {
                object item = Create(child, names);
                if (target is Panel)
                {
                    ((Panel)target).Children.Add((UIElement)item);
                }
                else if (target is ContentControl)
                {
                    ((ContentControl)target).Content = item;
                }
                else if (target is Controls.Primitives.Popup)
                {
                    ((Controls.Primitives.Popup)target).Child = (UIElement)item;
                }
            }
            return target;
        }

        private static Type Resolve(XElement context, string prefixedName)
        {
            string[] parts = prefixedName.Split(':');
            XNamespace ns = parts.Length == 2 ? context.GetNamespaceOfPrefix(parts[0]) : context.GetDefaultNamespace();
            return Resolve(context, ns + parts.Last());
        }

        private static Type Resolve(XElement context, XName name)
        {
            string[] namespaces = name.NamespaceName == Presentation ? PresentationNamespaces
                : new[] { name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0] };
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (string ns in namespaces)
                {
                    Type type = assembly.GetType(ns + "." + name.LocalName);
                    if (type != null)
                    {
                        return type;
                    }
                }
            }
            throw new InvalidOperationException("Unknown XAML type " + name);
        }
    }
}
