// Stand-in of Silverlight's XAML reader (Application.LoadComponent): builds the element tree of an
// embedded .xaml onto its root object, with names, resources, event handlers, attached properties,
// templates and bindings (DESIGN 3.2).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace System.Windows.Markup
{
    internal interface IAddChild
    {
        void AddChild(object child);
    }

    internal static class XamlLoader
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] DefaultNamespaces =
            { "System.Windows", "System.Windows.Controls", "System.Windows.Shapes", "System.Windows.Media", "System.Windows.Media.Animation" };
        const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // The object whose methods handle events, and the one whose names FindName finds (none in templates).
        internal class Context
        {
            public object Root;
            public FrameworkElement Scope;
        }

        public static void Load(object root, Stream stream)
        {
            var xml = XDocument.Load(stream).Root;
            var scope = root as FrameworkElement;
            if (scope != null) scope.NameScope = new Dictionary<string, object>();
            Fill(new Context { Root = root, Scope = scope }, root, xml);
        }

        internal static object Build(Context context, XElement xml, FrameworkElement parent)
        {
            var type = ResolveType(xml.Name);
            if (type == null) throw new XamlParseException("Unknown element " + xml.Name);
            var obj = Activator.CreateInstance(type, true);
            if (obj is FrameworkElement e && e.Parent == null) e.Parent = parent;
            Fill(context, obj, xml);
            return obj;
        }

        static Type ResolveType(XName name)
        {
            var ns = name.NamespaceName;
            // Only the namespace part of a clr-namespace value is used, and only this assembly and
            // the app's are searched; Silverlight also follows the assembly= part to other
            // assemblies.
            var candidates = ns.StartsWith("clr-namespace:")
                ? new[] { ns.Substring(14).Split(';')[0] } : DefaultNamespaces;
            var assemblies = new[] { typeof(XamlLoader).Assembly, Application.Current.GetType().Assembly };
            return candidates.SelectMany(n => assemblies.Select(a => a.GetType(n + "." + name.LocalName)))
                .FirstOrDefault(t => t != null);
        }

        static void Fill(Context context, object obj, XElement xml)
        {
            var element = obj as FrameworkElement;
            var type = obj.GetType();
            var bindings = new List<BindingExpression>();
            foreach (var attribute in xml.Attributes())
            {
                var an = attribute.Name;
                if (attribute.IsNamespaceDeclaration || an == X + "Class" || an == X + "Key") continue;
                if (an == X + "Name" || an.LocalName == "Name")
                {
                    if (element != null && obj != context.Root) element.Name = attribute.Value;
                    if (context.Scope != null) context.Scope.NameScope[attribute.Value] = obj;
                    if (obj is Storyboard sb) sb.Scope = context.Scope;
                    continue;
                }
                if (an.LocalName.Contains('.'))
                {
                    SetAttached(xml, an.Namespace == XNamespace.None ? xml.GetDefaultNamespace() : an.Namespace, an.LocalName, obj, attribute.Value);
                    continue;
                }
                var ev = type.GetEvent(an.LocalName);
                if (ev != null)
                {
                    var method = FindMethod(context.Root.GetType(), attribute.Value);
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, context.Root, method));
                    continue;
                }
                var property = type.GetProperty(an.LocalName);
                // An attribute that names no property, or a read-only one, is skipped here, unlike
                // Silverlight, which throws XamlParseException.
                if (property == null || !property.CanWrite) continue;
                var value = attribute.Value.Trim();
                if (value.StartsWith("{Binding"))
                    bindings.Add(new BindingExpression(element, obj, property, ParseBinding(value, element)));
                else if (value.StartsWith("{StaticResource"))
                    property.SetValue(obj, StaticResource(value, element));
                else
                    TrySet(property, obj, value);
            }
            foreach (var child in xml.Elements())
            {
                var local = child.Name.LocalName;
                if (local.Contains('.'))
                    SetPropertyElement(context, obj, child, local.Substring(local.IndexOf('.') + 1));
                else
                {
                    var built = Build(context, child, element);
                    // A child of an object that neither takes children nor is a ContentControl is
                    // built and then dropped; Silverlight rejects such content with
                    // XamlParseException.
                    if (obj is IAddChild container) container.AddChild(built);
                    else if (obj is ContentControl cc) cc.Content = built;
                }
            }
            foreach (var b in bindings) b.Update();
        }

        static void SetPropertyElement(Context context, object obj, XElement xml, string name)
        {
            var element = obj as FrameworkElement;
            var property = obj.GetType().GetProperty(name);
            if (property != null)
            {
                var current = property.GetValue(obj);
                foreach (var child in xml.Elements())
                {
                    var built = BuildValue(context, child, element);
                    if (current is ResourceDictionary resources)
                        resources[(string)child.Attribute(X + "Key") ?? (string)child.Attribute(X + "Name")] = built;
                    else if (current is IList list) list.Add(built);
                    else property.SetValue(obj, built);
                }
                return;
            }
            var ownerName = xml.Name.LocalName.Substring(0, xml.Name.LocalName.IndexOf('.'));
            var owner = ResolveType(xml.Name.Namespace + ownerName);
            var setter = owner?.GetMethod("Set" + name, BindingFlags.Static | BindingFlags.Public);
            if (setter == null) return;
            foreach (var child in xml.Elements())
                setter.Invoke(null, new[] { obj, BuildValue(context, child, element) });
        }

        static object BuildValue(Context context, XElement xml, FrameworkElement parent)
        {
            if (xml.Name.LocalName != "DataTemplate") return Build(context, xml, parent);
            return new DataTemplate { Xml = xml, Context = new Context { Root = context.Root }, Owner = parent };
        }

        static void SetAttached(XElement xml, XNamespace ns, string name, object obj, string value)
        {
            int dot = name.IndexOf('.');
            var owner = ResolveType(ns + name.Substring(0, dot));
            var setter = owner?.GetMethod("Set" + name.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public);
            if (setter != null) setter.Invoke(null, new[] { obj, ConvertTo(value, setter.GetParameters()[1].ParameterType) });
        }

        static MethodInfo FindMethod(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var method = type.GetMethod(name, AnyInstance | BindingFlags.DeclaredOnly);
                if (method != null) return method;
            }
            throw new XamlParseException("No handler " + name);
        }

        static void TrySet(PropertyInfo property, object obj, string value)
        {
            object converted;
            try { converted = ConvertTo(value, property.PropertyType); }
            catch (Exception) { return; } // a value this stand-in does not model (brushes, styles)
            property.SetValue(obj, converted);
        }

        static object StaticResource(string markup, FrameworkElement element)
        {
            var key = markup.Trim('{', '}').Substring("StaticResource".Length).Trim();
            return element != null ? element.FindResource(key) : Application.Current.Resources[key];
        }

        // {Binding Path, Converter={StaticResource K}, Source={StaticResource K}}
        static Binding ParseBinding(string markup, FrameworkElement element)
        {
            var inner = markup.Substring(1, markup.Length - 2).Substring("Binding".Length);
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= inner.Length; i++)
            {
                if (i == inner.Length || (inner[i] == ',' && depth == 0)) { parts.Add(inner.Substring(start, i - start).Trim()); start = i + 1; }
                else if (inner[i] == '{') depth++;
                else if (inner[i] == '}') depth--;
            }
            // Only Path, Converter and Source are read; keys such as Mode, ConverterParameter or
            // ElementName are ignored, while Silverlight honours them.
            var binding = new Binding();
            foreach (var part in parts.Where(p => p.Length > 0))
            {
                int eq = part.IndexOf('=');
                var key = eq < 0 ? "Path" : part.Substring(0, eq).Trim();
                var value = eq < 0 ? part : part.Substring(eq + 1).Trim();
                if (key == "Path") binding.Path = value;
                else if (key == "Converter") binding.Converter = (IValueConverter)StaticResource(value, element);
                else if (key == "Source") binding.Source = StaticResource(value, element);
            }
            return binding;
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsEnum) return Enum.Parse(t, value.ToString());
            if (t == typeof(Uri)) return new Uri(value.ToString(), UriKind.RelativeOrAbsolute);
            if (t == typeof(string)) return value.ToString();
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
    }
}
