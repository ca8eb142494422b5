// Stand-in for the phone's Silverlight controls, documents, input, navigation and data binding.
// Plain behaviour, no renderer: a panel places its children, a TextBlock measures its own text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            Attach(owner, item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            Detach(this[index]);
            Attach(owner, item);
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            Detach(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (UIElement item in this)
            {
                Detach(item);
            }
            base.ClearItems();
        }

        /// <summary>An element has one parent: adding one that is placed elsewhere throws, as on the phone.</summary>
        internal static void Attach(UIElement owner, UIElement item)
        {
            if (item == null)
            {
                return;
            }
            if (item.VisualParent != null)
            {
                throw new InvalidOperationException("Element is already the child of another element.");
            }
            item.VisualParent = owner;
            FrameworkElement fe = item as FrameworkElement;
            if (fe != null)
            {
                fe.RefreshBindings();
            }
        }

        internal static void Detach(UIElement item)
        {
            if (item != null)
            {
                item.VisualParent = null;
            }
        }
    }

    public class Control : FrameworkElement
    {
        public Control()
        {
            IsEnabled = true;
            FontSize = 20;
        }

        /// <summary>
        /// A plain value here: turning it off neither disables nor greys the elements inside the
        /// control, whereas on the phone a disabled control disables all it holds.
        /// </summary>
        public bool IsEnabled { get; set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }

        /// <summary>
        /// Always true, and focus moves nowhere; on the phone Focus returns false when the control
        /// cannot take focus.
        /// </summary>
        public bool Focus()
        {
            return true;
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                UIElementCollection.Detach(content as UIElement);
                content = value;
                UIElementCollection.Attach(this, content as UIElement);
            }
        }

        /// <summary>
        /// Content that is not an element gives no visual child, so string content shows nothing
        /// here; on the phone the control's template shows it as text.
        /// </summary>
        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return content is UIElement ? new[] { (UIElement)content } : Enumerable.Empty<UIElement>(); }
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get { return content; }
            set
            {
                UIElementCollection.Detach(content);
                content = value;
                UIElementCollection.Attach(this, content);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return content != null ? new[] { content } : Enumerable.Empty<UIElement>(); }
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }

        internal override IEnumerable<UIElement> VisualChildren { get { return Children.ToList(); } }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; }
    }

    public class Grid : Panel
    {
        public Grid()
        {
            RowDefinitions = new List<RowDefinition>();
        }

        public List<RowDefinition> RowDefinitions { get; private set; }

        public static void SetRow(FrameworkElement element, int value)
        {
            element.Attached["Grid.Row"] = value;
        }
    }

    /// <summary>Places each child at its Left and Top, at the child's own size.</summary>
    public class Canvas : Panel
    {
        public static void SetLeft(UIElement element, double length)
        {
            element.Attached["Canvas.Left"] = length;
        }

        public static double GetLeft(UIElement element)
        {
            return element.GetAttached("Canvas.Left", 0.0);
        }

        public static void SetTop(UIElement element, double length)
        {
            element.Attached["Canvas.Top"] = length;
        }

        public static double GetTop(UIElement element)
        {
            return element.GetAttached("Canvas.Top", 0.0);
        }

        internal override void ArrangeChild(UIElement child, Size size)
        {
            child.Arrange(NaturalSize(child), new Point(ScreenPosition.X + GetLeft(child), ScreenPosition.Y + GetTop(child)));
        }

        /// <summary>Its own Width and Height, a text's measure, else nothing.</summary>
        internal static Size NaturalSize(UIElement child)
        {
            FrameworkElement fe = child as FrameworkElement;
            if (fe == null)
            {
                return new Size();
            }
            TextBlock text = fe as TextBlock;
            Size measured = text != null ? text.Measure(double.PositiveInfinity) : new Size();
            return new Size(double.IsNaN(fe.Width) ? measured.Width : fe.Width, double.IsNaN(fe.Height) ? measured.Height : fe.Height);
        }
    }

    /// <summary>Stacks its children, each taking its own height (or width when horizontal).</summary>
    public class StackPanel : Panel
    {
        private double offset;

        public Orientation Orientation { get; set; }

        internal override void Arrange(Size available, Point position)
        {
            offset = 0;
            base.Arrange(available, position);
        }

        internal override void ArrangeChild(UIElement child, Size size)
        {
            Size natural = Canvas.NaturalSize(child);
            if (Orientation == Orientation.Horizontal)
            {
                child.Arrange(new Size(natural.Width, size.Height), new Point(ScreenPosition.X + offset, ScreenPosition.Y));
                offset += natural.Width;
            }
            else
            {
                child.Arrange(new Size(size.Width, natural.Height), new Point(ScreenPosition.X, ScreenPosition.Y + offset));
                offset += natural.Height;
            }
        }
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        private UIElement child;

        public UIElement Child
        {
            get { return child; }
            set
            {
                UIElementCollection.Detach(child);
                child = value;
                UIElementCollection.Attach(this, child);
            }
        }

        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return child != null ? new[] { child } : Enumerable.Empty<UIElement>(); }
        }
    }

    /// <summary>Measures its text with a fixed estimate per character from the font size, attached or not.</summary>
    [ContentProperty("Inlines")]
    public class TextBlock : FrameworkElement
    {
        public TextBlock()
        {
            Inlines = new InlineCollection();
            FontSize = 20;
        }

        public InlineCollection Inlines { get; private set; }
        public double FontSize { get; set; }
        public FontWeight FontWeight { get; set; }
        public Brush Foreground { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }

        public string Text
        {
            get { return string.Concat(Inlines.OfType<Run>().Select(run => run.Text)); }
            set
            {
                Inlines.Clear();
                Inlines.Add(new Run { Text = value });
            }
        }

        internal override Size ActualSize
        {
            get { return Measure(TextWrapping == TextWrapping.Wrap && RenderSize.Width > 0 ? RenderSize.Width : double.PositiveInfinity); }
        }

        internal Size Measure(double maxWidth)
        {
            string text = Text ?? "";
            // Each character counts as half the font size wide and each line as four thirds of it
            // high. "Hello" at size 20 measures 50 by 27, or 30 by 54 in two lines when at most 30
            // wide, with no breaks at words. The phone measures the font's real glyphs.
            double width = text.Length * FontSize * 0.5;
            double lines = 1;
            if (width > maxWidth)
            {
                lines = Math.Ceiling(width / maxWidth);
                width = maxWidth;
            }
            return new Size(width, lines * Math.Round(FontSize * 4 / 3));
        }
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        private string text = "";

        public TextWrapping TextWrapping { get; set; }
        public bool AcceptsReturn { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                string old = text;
                text = value ?? "";
                if (old != text && TextChanged != null)
                {
                    TextChanged(this, new TextChangedEventArgs());
                }
            }
        }

        public event TextChangedEventHandler TextChanged;
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
        internal double VerticalOffset { get; private set; }

        public void ScrollToVerticalOffset(double offset)
        {
            // The offset is kept as given; the phone's ScrollViewer holds it between 0 and
            // ScrollableHeight.
            VerticalOffset = offset;
        }
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs());
            }
        }
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    /// <summary>Shows its items: elements as they are, other items through the item template.</summary>
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private IEnumerable itemsSource;
        private List<UIElement> containers = new List<UIElement>();

        public ItemsControl()
        {
            Items = new ObservableCollection<object>();
            // Changes to Items are ignored while ItemsSource is set; the phone's ItemsControl
            // throws on them instead.
            Items.CollectionChanged += (sender, e) => { if (itemsSource == null) Regenerate(); };
        }

        public ObservableCollection<object> Items { get; private set; }
        public DataTemplate ItemTemplate { get; set; }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged -= Source_CollectionChanged;
                }
                itemsSource = value;
                if (itemsSource is INotifyCollectionChanged)
                {
                    ((INotifyCollectionChanged)itemsSource).CollectionChanged += Source_CollectionChanged;
                }
                Regenerate();
            }
        }

        internal IList<object> ShownItems
        {
            get { return itemsSource != null ? itemsSource.Cast<object>().ToList() : Items.ToList(); }
        }

        internal override IEnumerable<UIElement> VisualChildren { get { return containers.ToList(); } }

        private void Source_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Regenerate();
        }

        /// <summary>
        /// Every change rebuilds all items and reloads the template for each, and a ListBox gets no
        /// ListBoxItem around its items; the phone keeps the containers of unchanged items and
        /// wraps each ListBox item in a ListBoxItem.
        /// </summary>
        private void Regenerate()
        {
            foreach (UIElement container in containers)
            {
                UIElementCollection.Detach(container);
            }
            containers = new List<UIElement>();
            foreach (object item in ShownItems)
            {
                UIElement container = item as UIElement;
                if (container == null)
                {
                    FrameworkElement content = ItemTemplate != null ? (FrameworkElement)ItemTemplate.LoadContent() : new TextBlock { Text = Convert.ToString(item) };
                    content.DataContext = item;
                    container = content;
                }
                UIElementCollection.Attach(this, container);
                containers.Add(container);
            }
        }
    }

    /// <summary>Keeps one selected item; changing it raises SelectionChanged with what was removed and added.</summary>
    public class ListBox : ItemsControl
    {
        private object selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (Equals(selectedItem, value))
                {
                    return;
                }
                object old = selectedItem;
                selectedItem = value;
                if (SelectionChanged != null)
                {
                    SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
                }
            }
        }

        public int SelectedIndex
        {
            get { return ShownItems.IndexOf(selectedItem); }
            set { SelectedItem = value >= 0 && value < ShownItems.Count ? ShownItems[value] : null; }
        }
    }

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void RaiseNavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void RaiseNavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }
    }
}

namespace System.Windows.Documents
{
    public class TextElement : DependencyObject
    {
        public FontWeight FontWeight { get; set; }
        public Brush Foreground { get; set; }
    }

    public class Inline : TextElement
    {
    }

    public class Run : Inline
    {
        public string Text { get; set; }
    }

    public class InlineCollection : Collection<Inline>
    {
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
    }

    /// <summary>
    /// Only these two keys exist here; the phone's Key enumeration has many more, so the shell's
    /// key command accepts just None and Enter.
    /// </summary>
    public enum Key { None, Enter }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class ManipulationDelta
    {
        public Point Translation { get; internal set; }
    }

    public class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public ManipulationDeltaEventArgs(Point translation)
        {
            DeltaManipulation = new ManipulationDelta { Translation = translation };
        }

        public ManipulationDelta DeltaManipulation { get; private set; }
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(NavigationMode mode)
        {
            NavigationMode = mode;
        }

        public NavigationMode NavigationMode { get; private set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class JournalEntry
    {
        internal JournalEntry(Uri source, object content)
        {
            Source = source;
            Content = content;
        }

        internal Uri Source { get; private set; }
        internal object Content { get; private set; }
    }

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack { get { return frame.CanGoBack; } }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }
}

namespace System.Windows.Data
{
    /// <summary>
    /// Only Path and Source are carried; the phone's Binding also has Mode, Converter, StringFormat
    /// and more, none of which is applied here.
    /// </summary>
    public class Binding
    {
        public PropertyPath Path { get; set; }
        public object Source { get; set; }
    }

    /// <summary>A property of an object whose value comes from a binding.</summary>
    internal class BindingTarget
    {
        private readonly object target;
        private readonly PropertyInfo property;
        private readonly Binding binding;

        internal BindingTarget(object target, PropertyInfo property, Binding binding)
        {
            this.target = target;
            this.property = property;
            this.binding = binding;
        }

        /// <summary>Reads the path on the binding's Source, else on the data context, and sets the property.</summary>
        internal void Update(object dataContext)
        {
            object value = binding.Source ?? dataContext;
            if (value == null)
            {
                return;
            }
            if (binding.Path != null && !string.IsNullOrEmpty(binding.Path.Path))
            {
                // Each dot-separated part is read as a plain property, so a path with an indexer
                // such as Items[0] finds nothing and sets null, where the phone's binding reads
                // the indexer.
                foreach (string name in binding.Path.Path.Split('.'))
                {
                    PropertyInfo step = value.GetType().GetProperty(name);
                    value = step == null ? null : step.GetValue(value);
                    if (value == null)
                    {
                        break;
                    }
                }
            }
            if (property.PropertyType == typeof(string) && value != null)
            {
                value = value.ToString();
            }
            property.SetValue(target, value);
        }
    }
}
