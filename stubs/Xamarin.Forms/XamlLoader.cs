// Stand-in for the Xamarin.Forms XAML loader: reads at run time the XAML constructs that the project's own .xaml files use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Xaml
{
    public static class XamlLoader
    {
        const string X = "http://schemas.microsoft.com/winfx/2009/xaml";
        const string Forms = "http://xamarin.com/schemas/2014/forms";

        /// <summary>
        /// Named font sizes come from this fixed table. Xamarin.Forms asks the platform for them
        /// and also knows names such as Micro and Body, which fail to parse here.
        /// </summary>
        static readonly Dictionary<string, double> namedSizes = new Dictionary<string, double> { ["Small"] = 14, ["Medium"] = 17, ["Large"] = 22, ["Title"] = 24 };

        public static void Load(object root, string xaml)
        {
            if (root is Element element)
                element.Scope = new NameScope();
            Fill(root, XElement.Parse(xaml), root);
        }

        static object Create(XElement xml, object root)
        {
            var type = Resolve(xml.Name);
            if (!xml.HasElements && xml.Value.Trim().Length > 0)
                return Convert(xml.Value.Trim(), type);
            if (type == typeof(DataTemplate))
                return new DataTemplate(() => Create(xml.Elements().Single(), root));
            var value = Activator.CreateInstance(type);
            Fill(value, xml, root);
            return value;
        }

        static void Fill(object target, XElement xml, object root)
        {
            foreach (var attribute in xml.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                var name = attribute.Name.LocalName;
                if (attribute.Name.Namespace == X)
                {
                    if (name == "Name")
                    {
                        ((Element)root).Scope.RegisterName(attribute.Value, target);
                        ((Element)target).Name = attribute.Value;
                    }
                    continue;
                }
                var handler = target.GetType().GetEvent(name);
                if (handler != null)
                {
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, root, attribute.Value));
                    continue;
                }
                var value = Value(attribute.Value);
                // Attached properties (Grid.Row, NavigationPage.*, ios:Page.UseSafeArea) only place a view: a text host has no use for them.
                if (!name.Contains('.') && value != null)
                    Set(target, name, value);
            }
            foreach (var child in xml.Elements())
            {
                var dot = child.Name.LocalName.IndexOf('.');
                if (dot > 0)
                {
                    foreach (var item in child.Elements())
                        Add(target, child.Name.LocalName.Substring(dot + 1), item, root);
                }
                else
                {
                    Add(target, target.GetType().GetCustomAttribute<ContentPropertyAttribute>().Name, child, root);
                }
            }
        }

        static void Add(object target, string property, XElement xml, object root)
        {
            var value = Create(xml, root);
            var current = target.GetType().GetProperty(property).GetValue(target);
            if (current is ResourceDictionary resources)
                resources[xml.Attribute(XName.Get("Key", X)).Value] = value;
            else if (current is IList list)
                list.Add(value);
            else
                Set(target, property, value);
        }

        static void Set(object target, string property, object value)
        {
            if (target is BindableObject bindable)
            {
                bindable.Assign(property, value);
                return;
            }
            var info = target.GetType().GetProperty(property);
            info.SetValue(target, Convert(value, info.PropertyType));
        }

        static Type Resolve(XName name)
        {
            // Every x: element, x:Double and x:Int32 included, becomes a string here, while
            // Xamarin.Forms maps each of these to its own type.
            if (name.Namespace == X)
                return typeof(string);
            var ns = name.NamespaceName.StartsWith("clr-namespace:") ? name.NamespaceName.Substring(14).Split(';')[0] : "Xamarin.Forms";
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(ns + "." + name.LocalName)).FirstOrDefault(t => t != null)
                ?? throw new XamlParseException($"Type {name.LocalName} not found in {ns}");
        }

        // A markup extension, or the plain text of an attribute.
        static object Value(string text)
        {
            if (!text.StartsWith("{"))
                return text;
            var inner = text.Substring(1, text.Length - 2).Trim();
            var space = inner.IndexOf(' ');
            var kind = space < 0 ? inner : inner.Substring(0, space);
            var arguments = Arguments(space < 0 ? "" : inner.Substring(space + 1));
            var first = arguments.GetValueOrDefault("") as string;
            switch (kind)
            {
                case "Binding":
                    return new BindingValue { Path = first ?? (string)arguments["Path"] };
                case "StaticResource":
                    // Only the application's dictionary is searched here; Xamarin.Forms first
                    // looks in the resources of the element and its parents.
                    return Application.Current.Resources.TryGetValue(first, out var resource) ? resource
                        : throw new XamlParseException($"StaticResource not found for key {first}");
                case "DynamicResource":
                    return new DynamicValue { Value = () => Application.Current.Resources.TryGetValue(first, out var value) ? value : null };
                case "AppThemeBinding":
                    // A Default argument is ignored here, so a missing Light or Dark value gives
                    // null; Xamarin.Forms falls back to Default.
                    return new DynamicValue { Value = () => arguments.GetValueOrDefault(Application.Current.RequestedTheme == OSAppTheme.Dark ? "Dark" : "Light") };
                case "OnPlatform":
                    return arguments.GetValueOrDefault(Device.RuntimePlatform) ?? arguments.GetValueOrDefault("Default");
            }
            throw new XamlParseException($"Markup extension {kind} is not known");
        }

        static Dictionary<string, object> Arguments(string text)
        {
            var arguments = new Dictionary<string, object>();
            var depth = 0;
            var start = 0;
            for (var i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && depth == 0))
                {
                    var part = text.Substring(start, i - start).Trim();
                    var equals = part.IndexOf('=');
                    if (equals > 0 && (part.IndexOf('{') < 0 || equals < part.IndexOf('{')))
                        arguments[part.Substring(0, equals).Trim()] = Value(part.Substring(equals + 1).Trim());
                    else if (part.Length > 0)
                        arguments[""] = Value(part);
                    start = i + 1;
                }
                else if (text[i] == '{')
                {
                    depth++;
                }
                else if (text[i] == '}')
                {
                    depth--;
                }
            }
            return arguments;
        }

        internal static object Convert(object value, Type type)
        {
            if (type == typeof(string))
                return value?.ToString();
            if (!(value is string text) || type == typeof(object))
                return value;
            if (type == typeof(Color))
                return text.StartsWith("#") ? Color.FromHex(text) : typeof(Color).GetField(text).GetValue(null);
            if (type == typeof(LayoutOptions))
                return typeof(LayoutOptions).GetField(text).GetValue(null);
            if (type == typeof(double) && namedSizes.TryGetValue(text, out var size))
                return size;
            if (type == typeof(Thickness) || type == typeof(Point))
            {
                var n = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (type == typeof(Point))
                    return new Point(n[0], n[1]);
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (type == typeof(RowDefinitionCollection) || type == typeof(ColumnDefinitionCollection))
            {
                var definitions = (IList)Activator.CreateInstance(type);
                foreach (var length in text.Split(','))
                    definitions.Add(GridLength.Parse(length));
                return definitions;
            }
            if (type == typeof(BindableProperty))
                return new BindableProperty(text);
            // A prefixed name such as local:X is not mapped through its xmlns here, because the
            // text is always read in the Xamarin.Forms namespace.
            if (type == typeof(Type))
                return Resolve(XName.Get(text, Forms));
            if (type.IsEnum)
                return Enum.Parse(type, text);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
