// Stand-in for the phone itself, as the phone shell (stubs/PhoneHost) and the tests drive it: the UI thread,
// the screen and its orientation, whether there is a camera, whether it is shaken, and where printed lines go.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

namespace WindowsPhone
{
    public static class Phone
    {
        private static readonly object printLock = new object();
        private static TextWriter output = Console.Out;
        private static volatile bool shaking;

        static Phone()
        {
            Orientation = PageOrientation.PortraitUp;
            HasCamera = true;
        }

        /// <summary>Where the lines the phone shows outside the page go.</summary>
        public static TextWriter Output
        {
            get { return output; }
            set { lock (printLock) { output = value; } }
        }

        public static bool HasCamera { get; set; }

        /// <summary>How the phone is held.</summary>
        public static PageOrientation Orientation { get; internal set; }

        /// <summary>An exception that the app did not handle on the UI thread; on a phone it would end the app.</summary>
        public static Exception Crash { get; private set; }

        internal static Size ScreenSize
        {
            get { return (Orientation & PageOrientation.Landscape) != 0 ? new Size(800, 480) : new Size(480, 800); }
        }

        public static void Print(string line)
        {
            lock (printLock)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        /// <summary>Starts the UI thread (once); the app's code runs on it through Invoke.</summary>
        public static void Start()
        {
            lock (printLock)
            {
                if (Dispatcher.UI.Thread != null)
                {
                    return;
                }
                Thread thread = new Thread(Run) { IsBackground = true, Name = "UI" };
                Dispatcher.UI.Thread = thread;
                thread.Start();
            }
        }

        private static void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext());
            while (true)
            {
                Action action = Dispatcher.UI.Take(-1);
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Exception inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                    if (Application.Current == null || !Application.Current.RaiseUnhandledException(inner))
                    {
                        Crash = inner;
                        Console.Error.WriteLine("[crash] " + inner);
                    }
                }
            }
        }

        /// <summary>Runs the action on the UI thread and waits for it; its exception comes back to the caller.</summary>
        public static void Invoke(Action action)
        {
            if (Dispatcher.UI.CheckAccess())
            {
                action();
                return;
            }
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Dispatcher.UI.BeginInvoke(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public static T Invoke<T>(Func<T> function)
        {
            T result = default(T);
            Invoke(() => { result = function(); });
            return result;
        }

        /// <summary>Lets the phone run for a while, then waits until what it queued meanwhile has run.</summary>
        public static void Wait(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            Invoke(() => { });
        }

        /// <summary>The element and everything in it, depth first, as the screen holds them.</summary>
        public static IEnumerable<UIElement> Tree(UIElement root)
        {
            yield return root;
            foreach (UIElement child in root.VisualChildren)
            {
                foreach (UIElement element in Tree(child))
                {
                    yield return element;
                }
            }
        }

        /// <summary>True while the phone is being shaken; the accelerometer then reports it moving.</summary>
        internal static bool Shaking { get { return shaking; } }

        /// <summary>Lets the phone run for a while, as Wait does, while it is shaken; then it lies still again.</summary>
        public static void Shake(int milliseconds)
        {
            shaking = true;
            try
            {
                Wait(milliseconds);
            }
            finally
            {
                shaking = false;
            }
        }

        /// <summary>The app's manifest (WMAppManifest.xml, installed beside the app).</summary>
        public static XDocument Manifest()
        {
            using (Stream stream = Application.GetResourceStream(new Uri("WMAppManifest.xml", UriKind.Relative)).Stream)
            {
                return XDocument.Load(stream);
            }
        }
    }
}
