// Stand-in for the phone's Silverlight core (System.Windows): application, elements, layout values.
// Plain behaviour, no renderer: elements keep their properties, the frame arranges them at the screen size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() { return X + "," + Y; }
    }

    public struct Size
    {
        /// <summary>
        /// Negative values are stored as given; the Silverlight Size constructor throws
        /// ArgumentException for a negative width or height.
        /// </summary>
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
        public override string ToString() { return Width + "," + Height; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) : this() { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Left { get { return X; } }
        public double Top { get { return Y; } }
        public double Right { get { return X + Width; } }
        public double Bottom { get { return Y + Height; } }
        public override string ToString() { return X + "," + Y + "," + Width + "," + Height; }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) : this() { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type) : this() { Value = value; GridUnitType = type; }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
        public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
    }

    public struct FontWeight
    {
        internal FontWeight(int weight) : this() { Weight = weight; }
        internal int Weight { get; private set; }
        public override string ToString() { return Weight.ToString(); }
    }

    public static class FontWeights
    {
        public static FontWeight Thin { get { return new FontWeight(100); } }
        public static FontWeight Normal { get { return new FontWeight(400); } }
        public static FontWeight Medium { get { return new FontWeight(500); } }
        /// <summary>
        /// Only four weights exist here; Silverlight's FontWeights also has others, such as Light,
        /// SemiBold and Black.
        /// </summary>
        public static FontWeight Bold { get { return new FontWeight(700); } }
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum FlowDirection { LeftToRight, RightToLeft }
    public enum TextWrapping { NoWrap, Wrap }
    public enum TextAlignment { Center, Left, Right, Justify }
    /// <summary>
    /// Only OK is defined; Silverlight also has OKCancel.
    /// </summary>
    public enum MessageBoxButton { OK }
    /// <summary>
    /// Only OK is defined; Silverlight also has None, Cancel, Yes and No.
    /// </summary>
    public enum MessageBoxResult { OK }

    public class PropertyPath
    {
        /// <summary>
        /// The path parameters are dropped, so indexed paths such as "(0)" are not filled in from
        /// them as Silverlight does.
        /// </summary>
        public PropertyPath(string path, params object[] pathParameters) { Path = path; }
        public string Path { get; private set; }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    /// <summary>A style is a list of property values that the element takes when the style is set.</summary>
    [ContentProperty("Setters")]
    public class Style
    {
        public Style() { Setters = new List<Setter>(); }
        public List<Setter> Setters { get; private set; }
    }

    public class Setter
    {
        public string Property { get; set; }
        public object Value { get; set; }
    }

    /// <summary>Holds its markup and builds a fresh tree from it on each LoadContent.</summary>
    public class DataTemplate
    {
        internal Func<object> Factory { get; set; }

        public DependencyObject LoadContent()
        {
            return (DependencyObject)Factory();
        }
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            // The text is printed and OK is returned at once; on the phone this call shows a modal
            // box and blocks until the user closes it.
            WindowsPhone.Phone.Print("[msgbox] " + caption + ": " + messageBoxText + " [OK]");
            return MessageBoxResult.OK;
        }
    }

    public class DependencyObject
    {
        internal readonly Dictionary<string, object> Attached = new Dictionary<string, object>();

        internal T GetAttached<T>(string name, T fallback)
        {
            object value;
            return Attached.TryGetValue(name, out value) ? (T)value : fallback;
        }
    }

    public class UIElement : DependencyObject
    {
        public UIElement()
        {
            Opacity = 1.0;
            IsHitTestVisible = true;
        }

        public Visibility Visibility { get; set; }

        public double Opacity { get; set; }
        public Transform RenderTransform { get; set; }
        public bool IsHitTestVisible { get; set; }
        public Size RenderSize { get; internal set; }

        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
        public event KeyEventHandler KeyDown;

        /// <summary>The element this one is placed in, or null while it is detached.</summary>
        internal UIElement VisualParent { get; set; }

        /// <summary>Where the last arrange placed the element, relative to the screen.</summary>
        internal Point ScreenPosition { get; set; }

        internal virtual IEnumerable<UIElement> VisualChildren { get { return Enumerable.Empty<UIElement>(); } }

        public GeneralTransform TransformToVisual(UIElement visual)
        {
            Point mine = ScreenPosition;
            Point theirs = visual == null ? new Point() : visual.ScreenPosition;
            // Only the difference between the two arranged positions is returned; Silverlight's
            // transform also takes in render transforms that scale or rotate.
            return new TranslateTransform { X = mine.X - theirs.X, Y = mine.Y - theirs.Y };
        }

        internal void RaiseTap()
        {
            if (Tap != null)
            {
                Tap(this, new GestureEventArgs());
            }
        }

        internal void RaiseManipulationDelta(double dx, double dy)
        {
            if (ManipulationDelta != null)
            {
                ManipulationDelta(this, new ManipulationDeltaEventArgs(new Point(dx, dy)));
            }
        }

        internal void RaiseKeyDown(Key key)
        {
            if (KeyDown != null)
            {
                KeyDown(this, new KeyEventArgs(key));
            }
        }

        /// <summary>Places the element and its children; see FrameworkElement.</summary>
        internal virtual void Arrange(Size available, Point position)
        {
            ScreenPosition = position;
            RenderSize = available;
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;
        private Style style;
        private bool arranged;
        private List<BindingTarget> bindings;

        public FrameworkElement()
        {
            Width = double.NaN;
            Height = double.NaN;
            Resources = new ResourceDictionary();
        }

        public double Width { get; set; }
        public double Height { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public ResourceDictionary Resources { get; set; }
        public string Name { get; set; }
        public XmlLanguage Language { get; set; }
        public FlowDirection FlowDirection { get; set; }

        public double ActualWidth { get { return ActualSize.Width; } }
        public double ActualHeight { get { return ActualSize.Height; } }

        /// <summary>Inherited from the parent unless set on this element.</summary>
        public object DataContext
        {
            get
            {
                if (hasDataContext)
                {
                    return dataContext;
                }
                FrameworkElement parent = VisualParent as FrameworkElement;
                return parent == null ? null : parent.DataContext;
            }
            set
            {
                dataContext = value;
                hasDataContext = true;
                RefreshBindings();
            }
        }

        public Style Style
        {
            get { return style; }
            set
            {
                style = value;
                if (style != null)
                {
                    foreach (Setter setter in style.Setters)
                    {
                        // Each setter is written straight to its property by reflection and
                        // overwrites any value set earlier; in Silverlight a style value ranks
                        // below a local value, so locally set properties keep theirs.
                        GetType().GetProperty(setter.Property).SetValue(this, setter.Value);
                    }
                }
            }
        }

        /// <summary>Finds a named element of the markup this element belongs to.</summary>
        public object FindName(string name)
        {
            for (UIElement element = this; element != null; element = element.VisualParent)
            {
                FrameworkElement fe = element as FrameworkElement;
                if (fe != null && fe.NameScope != null)
                {
                    object found;
                    if (fe.NameScope.TryGetValue(name, out found))
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        protected virtual Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement child in VisualChildren)
            {
                ArrangeChild(child, finalSize);
            }
            return finalSize;
        }

        /// <summary>The names of the markup loaded on this element (its x:Name elements).</summary>
        internal Dictionary<string, object> NameScope { get; set; }

        internal virtual Size ActualSize { get { return RenderSize; } }

        /// <summary>
        /// An element gets its parent's size unless it has its own Width or Height. ArrangeOverride runs on the
        /// first arrange and whenever the size changes; otherwise only the children are placed again.
        /// </summary>
        internal override void Arrange(Size available, Point position)
        {
            // Here Margin only shifts the position and alignment is ignored; Silverlight runs a
            // measure pass, takes the margin off the available space and aligns the element within
            // what is left.
            Size size = new Size(double.IsNaN(Width) ? available.Width : Width, double.IsNaN(Height) ? available.Height : Height);
            bool changed = !arranged || size.Width != RenderSize.Width || size.Height != RenderSize.Height;
            arranged = true;
            ScreenPosition = Offset(position);
            RenderSize = size;
            if (changed)
            {
                ArrangeOverride(size);
            }
            else
            {
                foreach (UIElement child in VisualChildren)
                {
                    ArrangeChild(child, size);
                }
            }
        }

        internal virtual void ArrangeChild(UIElement child, Size size)
        {
            child.Arrange(size, ScreenPosition);
        }

        private Point Offset(Point position)
        {
            double x = position.X + Margin.Left;
            double y = position.Y + Margin.Top;
            TranslateTransform translate = RenderTransform as TranslateTransform;
            CompositeTransform composite = RenderTransform as CompositeTransform;
            if (translate != null)
            {
                x += translate.X;
                y += translate.Y;
            }
            else if (composite != null)
            {
                x += composite.TranslateX;
                y += composite.TranslateY;
            }
            return new Point(x, y);
        }

        internal void AddBinding(BindingTarget target)
        {
            if (bindings == null)
            {
                bindings = new List<BindingTarget>();
            }
            bindings.Add(target);
            target.Update(DataContext);
        }

        /// <summary>Evaluates the bindings of this element and of the elements under it against their context.</summary>
        internal void RefreshBindings()
        {
            if (bindings != null)
            {
                foreach (BindingTarget target in bindings)
                {
                    target.Update(DataContext);
                }
            }
            foreach (UIElement child in VisualChildren)
            {
                FrameworkElement fe = child as FrameworkElement;
                if (fe != null)
                {
                    fe.RefreshBindings();
                }
            }
        }
    }

    public class Deployment
    {
        private static readonly Deployment current = new Deployment();

        public static Deployment Current { get { return current; } }

        public Dispatcher Dispatcher { get { return Dispatcher.UI; } }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            ApplicationLifetimeObjects = new List<object>();
            Host = new SilverlightHost();
            // The phone creates the shared folder that tiles read their images from.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.CreateDirectory("Shared/ShellContent");
            }
        }

        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }
        public ResourceDictionary Resources { get; set; }
        public IList ApplicationLifetimeObjects { get; private set; }
        public SilverlightHost Host { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Reads a content file of the app (relative to where it is installed); null when absent.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            // Only loose files beside the app are read; Silverlight also resolves
            // "/Assembly;component/..." URIs to resources inside that assembly.
            string path = Path.Combine(AppContext.BaseDirectory, uriResource.OriginalString.TrimStart('/'));
            if (!File.Exists(path))
            {
                return null;
            }
            return new StreamResourceInfo(new MemoryStream(File.ReadAllBytes(path)), null);
        }

        /// <summary>Builds the markup named by "/Assembly;component/path.xaml" on the given root object.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            WindowsPhone.XamlLoader.Load(component, resourceLocator.OriginalString);
        }

        /// <summary>Gives an exception thrown on the UI thread to the app; true when a handler marked it handled.</summary>
        internal bool RaiseUnhandledException(Exception ex)
        {
            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(ex, false);
            if (UnhandledException != null)
            {
                UnhandledException(this, args);
            }
            return args.Handled;
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public SilverlightHost() { Content = new Content(); }
        public Content Content { get; private set; }
    }

    /// <summary>The screen: 480x800 logical pixels in portrait at scale factor 100.</summary>
    public class Content
    {
        public double ActualWidth { get { return WindowsPhone.Phone.ScreenSize.Width; } }
        public double ActualHeight { get { return WindowsPhone.Phone.ScreenSize.Height; } }
        /// <summary>
        /// The value is fixed; the phone reports the device's own factor, such as 150 or 160 on
        /// higher resolution screens.
        /// </summary>
        public int ScaleFactor { get { return 100; } }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        /// <summary>
        /// The content type is ignored; Silverlight keeps it in a ContentType property.
        /// </summary>
        public StreamResourceInfo(Stream stream, string contentType) { Stream = stream; }
        public Stream Stream { get; private set; }
    }
}

namespace System.Windows.Markup
{
    public class XmlLanguage
    {
        public static XmlLanguage GetLanguage(string ietfLanguageTag)
        {
            // The tag is ignored; Silverlight's XmlLanguage keeps it as IetfLanguageTag.
            return new XmlLanguage();
        }
    }

    /// <summary>Names the property that markup content goes to.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        /// <summary>
        /// The value is fixed at false; in Silverlight it is true while the code runs inside a
        /// design tool.
        /// </summary>
        public static bool IsInDesignTool { get { return false; } }
    }
}
