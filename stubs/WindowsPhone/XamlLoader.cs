// Stand-in for the phone's XAML parser (behind Application.LoadComponent): builds a markup file's tree on its
// root object. Only what the project's XAML files use: elements, attribute values, attached properties, events,
// property elements, content and collections, x:Name, x:Key resources, {StaticResource} and {Binding}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;

namespace WindowsPhone
{
    internal static class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static readonly string[] presentationNamespaces =
        {
            "System.Windows", "System.Windows.Controls", "System.Windows.Documents", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Shapes"
        };

        /// <summary>The phone theme's own resources that the markup refers to.</summary>
        private static readonly Dictionary<object, object> theme = new Dictionary<object, object>
        {
            { "PhoneFontFamilyNormal", new FontFamily("Segoe WP") },
            { "PhoneFontSizeNormal", 20.0 },
            { "PhoneForegroundBrush", new SolidColorBrush(Colors.White) },
            { "PhoneTextLargeStyle", MakeStyle(new Setter { Property = "FontSize", Value = 32.0 }) },
            { "PhoneTextSubtleStyle", MakeStyle(new Setter { Property = "FontSize", Value = 20.0 }, new Setter { Property = "Foreground", Value = new SolidColorBrush(Colors.Gray) }) },
            { "PhoneTextTitle1Style", MakeStyle(new Setter { Property = "FontSize", Value = 56.0 }) },
        };

        private class Context
        {
            public object Root;
            public Dictionary<string, object> Names = new Dictionary<string, object>();
            public List<object> Scopes = new List<object>();
        }

        /// <summary>Loads "/Assembly;component/path.xaml" (embedded in that assembly) onto the root object.</summary>
        internal static void Load(object root, string location)
        {
            string[] parts = location.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            Assembly assembly = Assembly.Load(parts[0]);
            XElement element;
            using (Stream stream = assembly.GetManifestResourceStream(parts[1]))
            {
                if (stream == null)
                {
                    throw new IOException("No XAML was found at the location '" + location + "'.");
                }
                element = XDocument.Load(stream).Root;
            }
            Context context = new Context { Root = root };
            FrameworkElement fe = root as FrameworkElement;
            if (fe != null)
            {
                fe.NameScope = context.Names;
            }
            Apply(root, element, context);
        }

        private static object Create(XElement element, Context context)
        {
            Type type = ResolveType(element.Name);
            if (type == typeof(DataTemplate))
            {
                XElement content = element.Elements().Single();
                return new DataTemplate { Factory = () => Create(content, new Context { Root = context.Root }) };
            }
            object created = Activator.CreateInstance(type);
            Apply(created, element, context);
            return created;
        }

        private static void Apply(object target, XElement element, Context context)
        {
            Storyboard storyboard = target as Storyboard;
            if (storyboard != null)
            {
                storyboard.NameScopeOwner = context.Root as FrameworkElement;
            }
            string name = (string)element.Attribute(X + "Name");
            if (name != null)
            {
                context.Names[name] = target;
                if (target is FrameworkElement)
                {
                    ((FrameworkElement)target).Name = name;
                }
            }
            bool scope = target is FrameworkElement || target is Application;
            if (scope)
            {
                context.Scopes.Add(target);
            }
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != X))
            {
                SetAttribute(target, attribute, context);
            }
            foreach (XElement child in element.Elements())
            {
                if (child.Name.LocalName.Contains('.'))
                {
                    SetPropertyElement(target, child, context);
                }
                else
                {
                    AddContent(target, Create(child, context));
                }
            }
            if (scope)
            {
                context.Scopes.Remove(target);
            }
        }

        private static void SetAttribute(object target, XAttribute attribute, Context context)
        {
            string local = attribute.Name.LocalName;
            if (local.Contains('.'))
            {
                // An attached property: the owner's static Set method, e.g. Grid.SetRow.
                string[] parts = local.Split('.');
                XNamespace ns = attribute.Name.Namespace == XNamespace.None ? attribute.Parent.GetDefaultNamespace() : attribute.Name.Namespace;
                MethodInfo setter = ResolveType(ns + parts[0]).GetMethod("Set" + parts[1], BindingFlags.Public | BindingFlags.Static);
                Type valueType = setter.GetParameters()[1].ParameterType;
                setter.Invoke(null, new[] { target, Value(attribute.Value, valueType, context, null, null) });
                return;
            }
            EventInfo evt = Find(target.GetType(), t => t.GetEvent(local, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            if (evt != null)
            {
                MethodInfo handler = Find(context.Root.GetType(), t => t.GetMethod(attribute.Value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly));
                evt.AddEventHandler(target, Delegate.CreateDelegate(evt.EventHandlerType, context.Root, handler));
                return;
            }
            PropertyInfo property = Property(target.GetType(), local);
            object value = Value(attribute.Value, property.PropertyType, context, target, property);
            // A binding is never stored on the property itself and only updates it through the
            // element's binding list; the platform parser attaches it as the property's binding
            // expression.
            if (!(value is Binding))
            {
                property.SetValue(target, value);
            }
        }

        private static void SetPropertyElement(object target, XElement element, Context context)
        {
            PropertyInfo property = Property(target.GetType(), element.Name.LocalName.Split('.')[1]);
            object current = property.GetValue(target);
            if (current is IDictionary)
            {
                foreach (XElement child in element.Elements())
                {
                    object resource = Create(child, context);
                    ((IDictionary)current)[(string)child.Attribute(X + "Key") ?? (string)child.Attribute(X + "Name")] = resource;
                }
            }
            else if (current is IList && !(current is Array))
            {
                foreach (XElement child in element.Elements())
                {
                    ((IList)current).Add(Create(child, context));
                }
            }
            else
            {
                property.SetValue(target, Create(element.Elements().Single(), context));
            }
        }

        /// <summary>Markup content goes to the property that the type's ContentProperty names.</summary>
        private static void AddContent(object target, object child)
        {
            ContentPropertyAttribute content = (ContentPropertyAttribute)Attribute.GetCustomAttribute(target.GetType(), typeof(ContentPropertyAttribute), true);
            PropertyInfo property = Property(target.GetType(), content.Name);
            object current = property.GetValue(target);
            if (current is IList && property.PropertyType != typeof(object))
            {
                ((IList)current).Add(child);
            }
            else
            {
                property.SetValue(target, child);
            }
        }

        /// <summary>Converts an attribute's text, or resolves a {StaticResource} or registers a {Binding}.</summary>
        private static object Value(string text, Type type, Context context, object target, PropertyInfo property)
        {
            if (text.StartsWith("{") && text.EndsWith("}"))
            {
                // The name is split from the arguments at the first space, and the arguments are
                // split at commas; quoted values, which platform markup extensions accept, are not
                // handled.
                string[] words = text.Substring(1, text.Length - 2).Trim().Split(new[] { ' ' }, 2);
                Dictionary<string, string> args = Arguments(words.Length > 1 ? words[1] : "");
                if (words[0] == "StaticResource")
                {
                    object resource = Resource(args[""], context);
                    return resource is string && type != typeof(string) && type != typeof(object) ? Convert((string)resource, type) : resource;
                }
                if (words[0] == "Binding")
                {
                    Binding binding = new Binding { Path = new PropertyPath(args.ContainsKey("Path") ? args["Path"] : args.ContainsKey("") ? args[""] : "") };
                    if (args.ContainsKey("Source"))
                    {
                        binding.Source = Value(args["Source"], typeof(object), context, null, null);
                    }
                    FrameworkElement owner = target as FrameworkElement ?? context.Scopes.OfType<FrameworkElement>().Last();
                    owner.AddBinding(new BindingTarget(target, property, binding));
                    return binding;
                }
                // Only StaticResource and Binding are read; other extensions the platform parser
                // knows, such as {x:Null} or {TemplateBinding}, throw here.
                throw new NotSupportedException("Markup extension " + words[0] + " is not supported.");
            }
            return Convert(text, type);
        }

        /// <summary>Splits "A, Name=B, Source={X Y}" into positional ("") and named arguments.</summary>
        private static Dictionary<string, string> Arguments(string text)
        {
            Dictionary<string, string> args = new Dictionary<string, string>();
            int depth = 0, start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || (text[i] == ',' && depth == 0))
                {
                    string arg = text.Substring(start, i - start).Trim();
                    int eq = arg.IndexOf('=');
                    if (arg.Length > 0)
                    {
                        if (eq > 0 && !arg.StartsWith("{"))
                        {
                            args[arg.Substring(0, eq).Trim()] = arg.Substring(eq + 1).Trim();
                        }
                        else
                        {
                            args[""] = arg;
                        }
                    }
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
            return args;
        }

        /// <summary>Looks in the enclosing elements' resources, then the app's, then the phone theme's.</summary>
        private static object Resource(string key, Context context)
        {
            for (int i = context.Scopes.Count - 1; i >= 0; i--)
            {
                ResourceDictionary resources = context.Scopes[i] is Application ? ((Application)context.Scopes[i]).Resources : ((FrameworkElement)context.Scopes[i]).Resources;
                if (resources.ContainsKey(key))
                {
                    return resources[key];
                }
            }
            if (Application.Current != null && Application.Current.Resources.ContainsKey(key))
            {
                return Application.Current.Resources[key];
            }
            // The theme here holds only the six keys listed above; the phone's theme has many
            // more, such as PhoneAccentBrush, and those throw KeyNotFoundException here.
            if (theme.ContainsKey(key))
            {
                return theme[key];
            }
            throw new KeyNotFoundException("Cannot find a resource with the name/key " + key);
        }

        internal static object Convert(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text);
            }
            if (type == typeof(double))
            {
                return text == "Auto" ? double.NaN : double.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(bool) || type == typeof(int))
            {
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            if (type == typeof(Thickness))
            {
                double[] v = Numbers(text);
                return v.Length == 1 ? new Thickness(v[0]) : v.Length == 2 ? new Thickness(v[0], v[1], v[0], v[1]) : new Thickness(v[0], v[1], v[2], v[3]);
            }
            if (type == typeof(GridLength))
            {
                return text == "Auto" ? new GridLength(1, GridUnitType.Auto)
                    : text.EndsWith("*") ? new GridLength(text == "*" ? 1 : double.Parse(text.TrimEnd('*'), CultureInfo.InvariantCulture), GridUnitType.Star)
                    : new GridLength(double.Parse(text, CultureInfo.InvariantCulture), GridUnitType.Pixel);
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }
            if (type == typeof(Duration))
            {
                return new Duration(TimeSpan.Parse(text, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Color))
            {
                return ParseColor(text);
            }
            if (type == typeof(Brush) || type == typeof(SolidColorBrush))
            {
                return new SolidColorBrush(ParseColor(text));
            }
            if (type == typeof(Point))
            {
                double[] v = Numbers(text);
                return new Point(v[0], v[1]);
            }
            if (type == typeof(Uri))
            {
                return new Uri(text, UriKind.RelativeOrAbsolute);
            }
            if (type == typeof(FontWeight))
            {
                // Only the four names that FontWeights defines here resolve; other names the
                // platform accepts, such as SemiBold, do not.
                return typeof(FontWeights).GetProperty(text).GetValue(null);
            }
            if (type == typeof(FontFamily))
            {
                return new FontFamily(text);
            }
            if (type == typeof(PropertyPath))
            {
                return new PropertyPath(text);
            }
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(typeof(string)))
            {
                return converter.ConvertFrom(null, CultureInfo.InvariantCulture, text);
            }
            throw new NotSupportedException("Cannot convert '" + text + "' to " + type);
        }

        private static double[] Numbers(string text)
        {
            return text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        private static Color ParseColor(string text)
        {
            if (text.StartsWith("#"))
            {
                uint argb = uint.Parse(text.Substring(1), NumberStyles.HexNumber);
                if (text.Length == 7)
                {
                    argb |= 0xFF000000;
                }
                return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
            return (Color)typeof(Colors).GetProperty(text).GetValue(null);
        }

        /// <summary>The default namespace is the platform's System.Windows ones; clr-namespace names a namespace.</summary>
        private static Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
            {
                string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
                string fullName = parts[0] + "." + name.LocalName;
                if (parts.Length > 1)
                {
                    try
                    {
                        Assembly.Load(parts[1].Substring("assembly=".Length));
                    }
                    catch (IOException)
                    {
                        // The phone's own assemblies are all in this stand-in.
                    }
                }
                Type found = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
                if (found == null)
                {
                    throw new TypeLoadException("The type " + fullName + " was not found.");
                }
                return found;
            }
            // Every namespace that is not clr-namespace is searched in the platform namespaces
            // listed above, whatever its URI; the platform parser maps only its known XML
            // namespaces there.
            Assembly platform = typeof(XamlLoader).Assembly;
            foreach (string candidate in presentationNamespaces)
            {
                Type type = platform.GetType(candidate + "." + name.LocalName);
                if (type != null)
                {
                    return type;
                }
            }
            throw new TypeLoadException("The type " + name.LocalName + " was not found.");
        }

        private static PropertyInfo Property(Type type, string name)
        {
            PropertyInfo property = Find(type, t => t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly));
            if (property == null)
            {
                throw new MissingMemberException(type.FullName, name);
            }
            return property;
        }

        /// <summary>The most derived type's member wins over members it hides.</summary>
        private static T Find<T>(Type type, Func<Type, T> lookup) where T : class
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                T found = lookup(t);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static Style MakeStyle(params Setter[] setters)
        {
            Style style = new Style();
            style.Setters.AddRange(setters);
            return style;
        }
    }
}
