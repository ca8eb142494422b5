// Stand-in for the phone shell: starts the app as the phone does and turns each command into what a finger, the
// phone's buttons, its rotation and its scheduler would do; `show` prints the page as the screen would show it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using WindowsPhone;

namespace PhoneHost
{
    public class Shell
    {
        private static PhoneApplicationFrame Frame { get { return PhoneApplicationFrame.Current; } }

        public static PhoneApplicationPage Page { get { return Frame.Content as PhoneApplicationPage; } }

        /// <summary>Creates the app on the UI thread, raises Launching and opens the start page of the manifest.</summary>
        public void Start(bool camera)
        {
            Phone.HasCamera = camera;
            Phone.Start();
            string page = (string)Phone.Manifest().Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage");
            Phone.Invoke(() =>
            {
                new PPWPMath.App();
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(new Uri("/" + page, UriKind.Relative));
            });
            Phone.Wait(0);
        }

        /// <summary>Carries out one command; false when the app has closed.</summary>
        public bool Run(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            string arg = words.Length > 1 ? words[1].Trim() : "";
            string[] pair = arg.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string rest = pair.Length > 1 ? pair[1] : "";
            bool open = true;
            try
            {
                switch (words[0])
                {
                    case "scan":
                        SolnoDor.GarteLixComponent.Scene = arg;
                        break;
                    case "wait":
                        Phone.Wait(int.Parse(arg, CultureInfo.InvariantCulture));
                        break;
                    case "shake":
                        Phone.Shake(int.Parse(arg, CultureInfo.InvariantCulture));
                        break;
                    case "show":
                        Phone.Invoke(Show);
                        break;
                    case "tap":
                        Phone.Invoke(() => Tap(arg));
                        break;
                    case "drag":
                        // One ManipulationDelta call with a purely vertical translation stands for
                        // the whole drag; a finger on the phone reports a drag as many small
                        // deltas.
                        Phone.Invoke(() => Element(pair[0], e => e.RaiseManipulationDelta(0, double.Parse(rest, CultureInfo.InvariantCulture))));
                        break;
                    case "select":
                        Phone.Invoke(() => Element(pair[0], e => Select(e, int.Parse(rest, CultureInfo.InvariantCulture))));
                        break;
                    case "type":
                        // The whole text is set at once, so TextChanged fires a single time, where
                        // typing on the phone's keyboard raises it after each character.
                        Phone.Invoke(() => Element(pair[0], e => ((TextBox)e).Text = rest));
                        break;
                    case "key":
                        Phone.Invoke(() => Element(pair[0], e => e.RaiseKeyDown((Key)Enum.Parse(typeof(Key), rest, true))));
                        break;
                    case "answer":
                        if (arg != "left" && arg != "right")
                        {
                            throw new ArgumentException("the answer is left or right");
                        }
                        Phone.Invoke(() => Answer(arg == "left" ? CustomMessageBoxResult.LeftButton : CustomMessageBoxResult.RightButton));
                        break;
                    case "rotate":
                        Phone.Invoke(() => Rotate((PageOrientation)Enum.Parse(typeof(PageOrientation), arg)));
                        break;
                    case "back":
                        open = Phone.Invoke(Back);
                        break;
                    case "agent":
                        Agent();
                        break;
                    case "quit":
                        open = false;
                        break;
                    default:
                        Phone.Print("[shell] unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException || ex is IndexOutOfRangeException || ex is OverflowException)
            {
                Phone.Print("[shell] cannot " + words[0] + " '" + arg + "': " + ex.Message);
            }
            if (!open)
            {
                // The app closes as on the phone: Closing, then its settings are saved.
                Phone.Invoke(() => PhoneApplicationService.Current.RaiseClosing());
                Phone.Print("[shell] app closed");
                return false;
            }
            Phone.Wait(0);
            return true;
        }

        public static FrameworkElement Find(string name)
        {
            return Phone.Tree(Page).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
        }

        private static void Element(string name, Action<FrameworkElement> action)
        {
            FrameworkElement element = Find(name);
            if (element == null)
            {
                Phone.Print("[shell] no element named " + name);
                return;
            }
            action(element);
        }

        /// <summary>A name, else an app-bar button or menu item with that text, else an element showing that text.</summary>
        private static void Tap(string target)
        {
            FrameworkElement element = Find(target);
            ApplicationBarMenuItem item = AppBarItems().FirstOrDefault(i => i.Text == target);
            // A named element wins over an app-bar item with the same text, and an element showing
            // the text is looked for only after both; on the phone a tap lands on whatever is
            // under the finger.
            if (element == null && item != null)
            {
                item.RaiseClick();
                return;
            }
            element = element ?? Phone.Tree(Page).OfType<FrameworkElement>().FirstOrDefault(e => Text(e) == target && Shown(e));
            if (element == null)
            {
                Phone.Print("[shell] nothing to tap named " + target);
            }
            else if (!Shown(element))
            {
                Phone.Print("[shell] " + target + " is not visible");
            }
            else if (element is Control && !((Control)element).IsEnabled)
            {
                // Only the element's own IsEnabled is checked, so a button inside a disabled
                // control is still tapped here, while on the phone a disabled parent disables what
                // it holds.
                Phone.Print("[shell] " + target + " is disabled");
            }
            else if (element is PivotItem)
            {
                // Tapping a pivot's header turns to that item.
                Pivot pivot = (Pivot)element.VisualParent;
                pivot.SelectedIndex = pivot.Items.IndexOf(element);
            }
            else
            {
                element.RaiseTap();
                if (element is ButtonBase)
                {
                    ((ButtonBase)element).RaiseClick();
                }
            }
        }

        private static void Select(FrameworkElement element, int index)
        {
            if (element is ListBox)
            {
                ((ListBox)element).SelectedIndex = index;
            }
            else if (element is Pivot)
            {
                ((Pivot)element).SelectedIndex = index;
            }
            else
            {
                Phone.Print("[shell] " + element.Name + " is not a list");
            }
        }

        private static void Answer(CustomMessageBoxResult result)
        {
            if (CustomMessageBox.Open == null)
            {
                Phone.Print("[shell] no message box is open");
                return;
            }
            CustomMessageBox.Open.Dismiss(result);
        }

        private static void Rotate(PageOrientation orientation)
        {
            if (orientation != PageOrientation.PortraitUp && orientation != PageOrientation.LandscapeLeft && orientation != PageOrientation.LandscapeRight)
            {
                throw new ArgumentException("the phone turns to PortraitUp, LandscapeLeft or LandscapeRight");
            }
            Phone.Orientation = orientation;
            Frame.Rotate(orientation);
        }

        /// <summary>The back key closes an open message box, else goes to the previous page, else closes the app.</summary>
        private static bool Back()
        {
            if (CustomMessageBox.Open != null)
            {
                CustomMessageBox.Open.Dismiss(CustomMessageBoxResult.None);
                return true;
            }
            if (!Frame.CanGoBack)
            {
                return false;
            }
            Frame.GoBack();
            return true;
        }

        /// <summary>The phone's scheduler runs the app's periodic task now.</summary>
        private static void Agent()
        {
            List<PeriodicTask> tasks = ScheduledActionService.GetActions<PeriodicTask>().ToList();
            if (tasks.Count == 0)
            {
                Phone.Print("[shell] no background agent is scheduled");
            }
            foreach (PeriodicTask task in tasks)
            {
                ScheduledActionService.LaunchForTest(task.Name, TimeSpan.Zero);
            }
            Thread.Sleep(500);
        }

        private static IEnumerable<ApplicationBarMenuItem> AppBarItems()
        {
            IApplicationBar bar = Page.ApplicationBar;
            return bar == null || !bar.IsVisible ? Enumerable.Empty<ApplicationBarMenuItem>() : bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>());
        }

        /// <summary>
        /// Only Visibility along the parent chain decides whether an element can be tapped; an
        /// element covered by another or placed off the screen is still tapped here, unlike on the
        /// phone.
        /// </summary>
        private static bool Shown(UIElement element)
        {
            for (UIElement e = element; e != null; e = e.VisualParent)
            {
                if (e.Visibility != Visibility.Visible)
                {
                    return false;
                }
            }
            return true;
        }

        private static string Text(FrameworkElement element)
        {
            return element is TextBlock ? ((TextBlock)element).Text
                : element is TextBox ? ((TextBox)element).Text
                : element is PivotItem ? ((PivotItem)element).Header as string
                : element is ContentControl ? ((ContentControl)element).Content as string
                : null;
        }

        /// <summary>Each element's type, name, text, visibility and place; a collapsed element hides what it holds.</summary>
        private static void Show()
        {
            Frame.ArrangePage();
            Phone.Print("[page] " + Page.GetType().Name + " " + Page.Orientation);
            Show(Page, 1);
            IApplicationBar bar = Page.ApplicationBar;
            if (bar != null && bar.IsVisible)
            {
                Phone.Print("[appbar] buttons: " + string.Join(", ", bar.Buttons.Cast<ApplicationBarMenuItem>().Select(b => b.Text))
                    + " | menu: " + string.Join(", ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(b => b.Text)));
            }
        }

        private static void Show(UIElement element, int depth)
        {
            FrameworkElement fe = element as FrameworkElement;
            string text = fe == null ? null : Text(fe);
            Phone.Print(string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}{3}{4}{5}{6} @{7:0},{8:0} {9:0}x{10:0}",
                new string(' ', depth * 2), element.GetType().Name,
                fe != null && fe.Name != null ? " " + fe.Name : "",
                text != null ? " \"" + text + "\"" : "",
                element.Visibility == Visibility.Collapsed ? " collapsed" : "",
                element.Opacity < 1 ? " opacity=" + element.Opacity.ToString("0.##", CultureInfo.InvariantCulture) : "",
                element is Control && !((Control)element).IsEnabled ? " disabled" : "",
                element.ScreenPosition.X, element.ScreenPosition.Y,
                fe != null ? fe.ActualWidth : element.RenderSize.Width, fe != null ? fe.ActualHeight : element.RenderSize.Height));
            if (element.Visibility == Visibility.Visible)
            {
                foreach (UIElement child in element.VisualChildren)
                {
                    Show(child, depth + 1);
                }
            }
        }
    }
}
