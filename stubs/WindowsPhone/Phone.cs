// Stand-in for the phone's own libraries (Microsoft.Phone.*, the toolkit's TransitionFrame and CustomMessageBox).
// What the phone shows outside the page (tiles, tasks, message boxes, agents) is printed, one prefixed line each.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }

    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation) { Orientation = orientation; }
        public PageOrientation Orientation { get; private set; }
    }

    public class PhoneApplicationPage : Page
    {
        public PageOrientation Orientation { get; set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
        public IApplicationBar ApplicationBar { get; set; }

        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
        }

        internal bool Supports(PageOrientation orientation)
        {
            bool landscape = (orientation & PageOrientation.Landscape) != 0;
            return ((int)SupportedOrientations & (landscape ? 2 : 1)) != 0;
        }

        internal void RaiseOrientationChanged(PageOrientation orientation)
        {
            Orientation = orientation;
            OnOrientationChanged(new OrientationChangedEventArgs(orientation));
        }
    }

    /// <summary>
    /// Shows one page at a time and keeps the pages left behind. Navigation runs on the UI thread after the
    /// call, as on the phone; the page is then arranged at the screen size.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<JournalEntry> backStack = new Stack<JournalEntry>();
        private Uri currentUri;

        public PhoneApplicationFrame()
        {
            Current = this;
            NavigationService = new NavigationService(this);
        }

        /// <summary>The app's frame: the phone shows what it holds.</summary>
        internal static PhoneApplicationFrame Current { get; private set; }

        internal NavigationService NavigationService { get; private set; }

        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public bool CanGoBack { get { return backStack.Count > 0; } }

        public bool Navigate(Uri source)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => NavigateNow(source));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
            {
                throw new InvalidOperationException("Cannot go back: the back stack is empty.");
            }
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                JournalEntry entry = backStack.Pop();
                Show((PhoneApplicationPage)entry.Content, entry.Source, NavigationMode.Back);
            });
        }

        public JournalEntry RemoveBackEntry()
        {
            return backStack.Count > 0 ? backStack.Pop() : null;
        }

        private void NavigateNow(Uri source)
        {
            PhoneApplicationPage page;
            try
            {
                page = CreatePage(source);
            }
            catch (Exception ex)
            {
                NavigationFailedEventArgs args = new NavigationFailedEventArgs(ex is TargetInvocationException ? ex.InnerException : ex);
                if (NavigationFailed != null)
                {
                    NavigationFailed(this, args);
                }
                if (!args.Handled)
                {
                    throw;
                }
                return;
            }
            if (Content != null)
            {
                backStack.Push(new JournalEntry(currentUri, Content));
            }
            Show(page, source, NavigationMode.New);
        }

        private void Show(PhoneApplicationPage page, Uri source, NavigationMode mode)
        {
            PhoneApplicationPage old = Content as PhoneApplicationPage;
            if (old != null)
            {
                old.RaiseNavigatedFrom(new NavigationEventArgs(mode));
            }
            currentUri = source;
            Content = page;
            page.NavigationService = NavigationService;
            page.Orientation = page.Supports(WindowsPhone.Phone.Orientation) ? WindowsPhone.Phone.Orientation : PageOrientation.PortraitUp;
            NavigationEventArgs args = new NavigationEventArgs(mode);
            page.RaiseNavigatedTo(args);
            if (Navigated != null)
            {
                Navigated(this, args);
            }
            ArrangePage();
        }

        /// <summary>Creates the class that the x:Class of the page's markup names.</summary>
        private static PhoneApplicationPage CreatePage(Uri source)
        {
            Assembly assembly = Application.Current.GetType().Assembly;
            string path = source.OriginalString.Split('?')[0].TrimStart('/');
            using (Stream stream = assembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("No XAML was found at the location '" + source + "'.");
                }
                string className = (string)XDocument.Load(stream).Root.Attribute(WindowsPhone.XamlLoader.X + "Class");
                return (PhoneApplicationPage)Activator.CreateInstance(assembly.GetType(className, true));
            }
        }

        /// <summary>The phone turned: a page that supports the new orientation is laid out again and told.</summary>
        internal void Rotate(PageOrientation orientation)
        {
            PhoneApplicationPage page = Content as PhoneApplicationPage;
            if (page != null && page.Supports(orientation) && page.Orientation != orientation)
            {
                page.Orientation = orientation;
                ArrangePage();
                page.RaiseOrientationChanged(orientation);
            }
        }

        internal void ArrangePage()
        {
            PhoneApplicationPage page = Content as PhoneApplicationPage;
            if (page != null)
            {
                bool landscape = (page.Orientation & PageOrientation.Landscape) != 0;
                Arrange(landscape ? new Size(800, 480) : new Size(480, 800), new Point());
            }
        }
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    /// <summary>Selects its first item when it is first laid out, then whatever the user picks.</summary>
    public class Pivot : ItemsControl
    {
        private int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        private object SelectedItem
        {
            get { return selectedIndex >= 0 ? ShownItems[selectedIndex] : null; }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                object old = SelectedItem;
                selectedIndex = value;
                if (SelectionChanged != null && !Equals(old, SelectedItem))
                {
                    SelectionChanged(this, new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, new[] { SelectedItem }));
                }
            }
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size size = base.ArrangeOverride(finalSize);
            if (selectedIndex < 0 && ShownItems.Count > 0)
            {
                SelectedIndex = 0;
            }
            return size;
        }
    }

    public enum CustomMessageBoxResult { LeftButton, RightButton, None }

    public class DismissedEventArgs : EventArgs
    {
        public DismissedEventArgs(CustomMessageBoxResult result) { Result = result; }
        public CustomMessageBoxResult Result { get; private set; }
    }

    /// <summary>Shown as a printed line; it waits for the user's answer, then raises Dismissed on the UI thread.</summary>
    public class CustomMessageBox : ContentControl
    {
        public string Caption { get; set; }
        public string Message { get; set; }
        public object LeftButtonContent { get; set; }
        public object RightButtonContent { get; set; }
        public event EventHandler<DismissedEventArgs> Dismissed;

        /// <summary>The box the user has not answered yet.</summary>
        internal static CustomMessageBox Open { get; private set; }

        public void Show()
        {
            Open = this;
            WindowsPhone.Phone.Print(string.Format("[msgbox] {0}: {1} [left: {2}] [right: {3}]", Caption, Message, LeftButtonContent, RightButtonContent));
        }

        internal void Dismiss(CustomMessageBoxResult result)
        {
            Open = null;
            if (Dismissed != null)
            {
                Dismissed(this, new DismissedEventArgs(result));
            }
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        double Opacity { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }

    public class ApplicationBar : IApplicationBar
    {
        /// <summary>
        /// A new bar here starts hidden, with opacity 0 and the menu off, unlike the phone's
        /// ApplicationBar, which starts visible, opaque and with its menu enabled.
        /// </summary>
        public ApplicationBar()
        {
            Buttons = new List<object>();
            MenuItems = new List<object>();
        }

        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
        public double Opacity { get; set; }
        public IList Buttons { get; private set; }
        public IList MenuItems { get; private set; }
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public event EventHandler Click;

        internal void RaiseClick()
        {
            if (Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        /// <summary>
        /// The icon is ignored in this stub, unlike the phone's button, which keeps it as IconUri.
        /// </summary>
        public ApplicationBarIconButton(Uri iconUri)
        {
        }
    }

    public enum IdleDetectionMode { Enabled, Disabled }

    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    /// <summary>The app's lifetime events, raised by the phone shell.</summary>
    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            if (Launching != null)
            {
                Launching(this, new LaunchingEventArgs());
            }
        }

        /// <summary>The app closes: its handlers run, then its settings are saved, as the phone does.</summary>
        internal void RaiseClosing()
        {
            if (Closing != null)
            {
                Closing(this, new ClosingEventArgs());
            }
            System.IO.IsolatedStorage.IsolatedStorageSettings.SaveIfLoaded();
        }
    }

    public static class SystemTray
    {
        public static void SetIsVisible(DependencyObject element, bool isVisible)
        {
            element.Attached["SystemTray.IsVisible"] = isVisible;
        }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class FlipTileData : ShellTileData
    {
        public string BackTitle { get; set; }
        public Uri BackgroundImage { get; set; }
        public Uri BackBackgroundImage { get; set; }
        public Uri SmallBackgroundImage { get; set; }
    }

    /// <summary>The app's primary tile on the start screen; an update is printed with its data.</summary>
    public class ShellTile
    {
        private static readonly ShellTile primary = new ShellTile();

        /// <summary>
        /// Always yields the one primary tile, unlike the phone, which also lists the secondary
        /// tiles the app has pinned.
        /// </summary>
        public static IEnumerable<ShellTile> ActiveTiles { get { return new[] { primary }; } }

        /// <summary>
        /// Prints the tile data instead of changing a tile on the start screen, as the phone does.
        /// </summary>
        public void Update(ShellTileData data)
        {
            FlipTileData flip = data as FlipTileData;
            WindowsPhone.Phone.Print(flip == null ? "[tile] Title=" + data.Title : string.Format(
                "[tile] Title={0} BackTitle={1} BackgroundImage={2} BackBackgroundImage={3} SmallBackgroundImage={4}",
                flip.Title, flip.BackTitle, flip.BackgroundImage, flip.BackBackgroundImage, flip.SmallBackgroundImage));
        }
    }
}

namespace Microsoft.Phone.Scheduler
{
    public abstract class ScheduledAction
    {
        protected ScheduledAction(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public DateTime ExpirationTime { get; set; }
    }

    public abstract class ScheduledTask : ScheduledAction
    {
        protected ScheduledTask(string name) : base(name) { }
        public string Description { get; set; }
    }

    public class PeriodicTask : ScheduledTask
    {
        public PeriodicTask(string name) : base(name) { }
    }

    public class SchedulerServiceException : Exception
    {
    }

    public abstract class BackgroundAgent
    {
        internal string TaskName { get; set; }

        /// <summary>
        /// Only prints a line, unlike the phone, where this tells the scheduler that the agent has
        /// finished so its process can end.
        /// </summary>
        protected void NotifyComplete()
        {
            WindowsPhone.Phone.Print("[agent] " + TaskName + " completed");
        }
    }

    public abstract class ScheduledTaskAgent : BackgroundAgent
    {
        protected abstract void OnInvoke(ScheduledTask task);

        internal void Invoke(ScheduledTask task)
        {
            TaskName = task.Name;
            OnInvoke(task);
        }
    }

    /// <summary>Keeps the app's scheduled actions; the phone runs the agent that WMAppManifest.xml names.</summary>
    public static class ScheduledActionService
    {
        private static readonly Dictionary<string, ScheduledAction> actions = new Dictionary<string, ScheduledAction>();

        public static ScheduledAction Find(string name)
        {
            lock (actions)
            {
                ScheduledAction action;
                return actions.TryGetValue(name, out action) ? action : null;
            }
        }

        public static void Add(ScheduledAction action)
        {
            lock (actions)
            {
                if (actions.ContainsKey(action.Name))
                {
                    throw new InvalidOperationException("BNS Error: The action " + action.Name + " has already been added.");
                }
                actions.Add(action.Name, action);
            }
        }

        public static void Remove(string name)
        {
            lock (actions)
            {
                if (!actions.Remove(name))
                {
                    throw new InvalidOperationException("BNS Error: The action " + name + " was not found.");
                }
            }
        }

        public static IEnumerable<T> GetActions<T>() where T : ScheduledAction
        {
            lock (actions)
            {
                return actions.Values.OfType<T>().ToList();
            }
        }

        /// <summary>Runs the agent of the task after the delay, off the UI thread, as the phone's scheduler does.</summary>
        public static void LaunchForTest(string name, TimeSpan delay)
        {
            ScheduledTask task = Find(name) as ScheduledTask;
            if (task == null)
            {
                throw new InvalidOperationException("BNS Error: The action " + name + " was not found.");
            }
            XElement agent = WindowsPhone.Phone.Manifest().Descendants().First(e => e.Name.LocalName == "BackgroundServiceAgent");
            Type type = Assembly.Load((string)agent.Attribute("Source")).GetType((string)agent.Attribute("Type"), true);
            new Thread(() =>
            {
                Thread.Sleep(delay);
                WindowsPhone.Phone.Print("[agent] " + name + " invoked: " + type.FullName);
                ((ScheduledTaskAgent)Activator.CreateInstance(type)).Invoke(task);
            }) { IsBackground = true }.Start();
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class EmailComposeTask
    {
        public string Subject { get; set; }
        public string To { get; set; }

        /// <summary>
        /// Prints the fields instead of opening the mail composer, as the phone does.
        /// </summary>
        public void Show()
        {
            WindowsPhone.Phone.Print("[task] EmailComposeTask To=" + To + " Subject=" + Subject);
        }
    }

    public class WebBrowserTask
    {
        public Uri Uri { get; set; }

        /// <summary>
        /// Prints the address instead of opening the browser, as the phone does.
        /// </summary>
        public void Show()
        {
            WindowsPhone.Phone.Print("[task] WebBrowserTask Uri=" + Uri);
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        /// <summary>
        /// Fixed values in this stub, unlike the phone, which reports the real device's maker and
        /// model.
        /// </summary>
        public static string DeviceManufacturer { get { return "StandIn"; } }
        public static string DeviceName { get { return "StandInPhone"; } }
    }
}
