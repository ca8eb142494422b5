// Test helper: starts the app once through the phone shell, as the README's start does, and runs the shell's
// commands, giving back what the phone printed meanwhile.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using PhoneHost;
using WindowsPhone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PPWPMath.Tests
{
    internal static class TestPhone
    {
        private static readonly StringWriter printed = new StringWriter();
        private static readonly TextWriter output = TextWriter.Synchronized(printed);
        private static readonly Shell shell = new Shell();
        private static bool started;

        /// <summary>Starts the app on a phone with a camera and no saved settings.</summary>
        public static void Start()
        {
            lock (shell)
            {
                if (started)
                {
                    return;
                }
                started = true;
                Phone.Output = output;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.FileExists("__ApplicationSettings"))
                    {
                        store.DeleteFile("__ApplicationSettings");
                    }
                }
                shell.Start(true);
            }
        }

        /// <summary>Runs the commands and returns the lines printed while they ran.</summary>
        public static string Run(params string[] commands)
        {
            Start();
            int mark = Mark;
            foreach (string command in commands)
            {
                shell.Run(command);
            }
            Assert.True(Phone.Crash == null, "" + Phone.Crash);
            return Since(mark);
        }

        /// <summary>Where the printed lines stand now.</summary>
        public static int Mark
        {
            get { return Printed.Length; }
        }

        public static string Since(int mark)
        {
            return Printed.Substring(mark);
        }

        /// <summary>Goes back to the main page and waits until its camera control is working again (the page sets macro mode then).</summary>
        public static MainPage Home()
        {
            Start();
            while (Phone.Invoke(() => Shell.Page.NavigationService.CanGoBack))
            {
                Run("back");
            }
            MainPage main = (MainPage)Phone.Invoke(() => Shell.Page);
            WaitFor(() => main.mGarteLix.MacroMode);
            return main;
        }

        /// <summary>Waits (at most ten seconds) until the condition, read on the UI thread, holds.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!Phone.Invoke(condition))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out waiting");
                Thread.Sleep(20);
            }
        }

        private static string Printed
        {
            get
            {
                lock (output)
                {
                    return printed.ToString();
                }
            }
        }
    }
}
