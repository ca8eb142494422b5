using System;
using System.Diagnostics;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;
using SolnoDor;
using SolnoDor.Recognition;
using PPWPMathTileAgent;

namespace PPWPMath
{
    public partial class App
    {
        public static PhoneApplicationFrame RootFrame { get; private set; }

        static public RecognizerSettings GarteLixSettings { get; private set; }

        private bool phoneApplicationInitialized = false;

        public App()
        {
            UnhandledException += Application_UnhandledException;

            InitializeComponent();

            #region Phone-specific
            // The frame must exist before the language and tile setup below, because
            // InitializeLanguage sets properties on RootFrame.
            InitializePhoneApplication();

            // Language display initialization
            InitializeLanguage();

            // Periodic task initialization
            InitializePeriodicTileUpdate();

            // Initialize GarteLix
            InitializeGarteLix();

            #endregion

            if (Debugger.IsAttached)
            {
                // Prevent the screen from turning off while debugging
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Log(9001, "NativeRecognizerBridge", "RemoveInstance");
            }
            // Releases the shared native recognizer on close; the next launch builds a fresh
            // instance in the constructor.
            NativeRecognizerBridge.RemoveInstance();
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Log(9001, "NavigationFailed", e.Exception.ToString());
                // A navigation has failed; break into the debugger
                Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (Debugger.IsAttached)
            {
                Debugger.Log(9001, "UnhandledException", e.ExceptionObject.ToString());
                // An unhandled exception has occurred; break into the debugger
                Debugger.Break();
            }
        }

        // Code to set up GarteLix
        private void InitializeGarteLix()
        {
            // Verbose logging is set before the engine starts so its initialization output is
            // captured too.
            Log.Level = Log.LogLevel.Verbose;

            // initialize recognizer settings
            GarteLixSettings = new RecognizerSettings();
            // The PhotoMath flag must be set before GetInstance receives these settings, since the
            // engine is built from them.
            GarteLixSettings.PhotoMath = true;
            // initialize recognizer engine
            {
                var nativeRecognizerBridge = NativeRecognizerBridge.GetInstance(GarteLixSettings);
                // Blocks the constructor until the native engine is ready, so pages never see an
                // uninitialized recognizer; startup takes longer by that time.
                nativeRecognizerBridge.Initialize().Wait();
            }
        }

        #region Phone application initialization

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            // Rendering starts on the first navigation; CompleteInitializePhoneApplication then
            // detaches itself so this runs only once.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Handle reset requests for clearing the backstack
            RootFrame.Navigated += CheckForResetNavigation;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        private void CheckForResetNavigation(object sender, NavigationEventArgs e)
        {
            // If the app has received a 'reset' navigation, then we need to check
            // on the next navigation to see if the page stack should be reset
            if (e.NavigationMode == NavigationMode.Reset)
                RootFrame.Navigated += ClearBackStackAfterReset;
        }

        /// <summary>
        /// Attached only after a reset navigation and removed on its first call, so the back stack
        /// is cleared at most once per reset.
        /// </summary>
        private void ClearBackStackAfterReset(object sender, NavigationEventArgs e)
        {
            // Unregister the event so it doesn't get called again
            RootFrame.Navigated -= ClearBackStackAfterReset;

            // Only clear the stack for 'new' (forward) and 'refresh' navigations
            if (e.NavigationMode != NavigationMode.New && e.NavigationMode != NavigationMode.Refresh)
                return;

            // For UI consistency, clear the entire page stack
            while (RootFrame.RemoveBackEntry() != null)
            {
                // RemoveBackEntry returns null once the stack is empty, which ends the loop.
                ; // do nothing
            }
        }

        #endregion

        // Initialize the app's font and flow direction as defined in its localized resource strings.
        //
        // To ensure that the font of your application is aligned with its supported languages and that the
        // FlowDirection for each of those languages follows its traditional direction, ResourceLanguage
        // and ResourceFlowDirection should be initialized in each resx file to match these values with that
        // file's culture. For example:
        //
        // AppResources.es-ES.resx
        //    ResourceLanguage's value should be "es-ES"
        //    ResourceFlowDirection's value should be "LeftToRight"
        //
        // AppResources.ar-SA.resx
        //     ResourceLanguage's value should be "ar-SA"
        //     ResourceFlowDirection's value should be "RightToLeft"
        //
        // For more info on localizing Windows Phone apps see http://go.microsoft.com/fwlink/?LinkId=262072.
        //
        private void InitializeLanguage()
        {
            try
            {
                // Set the font to match the display language defined by the
                // ResourceLanguage resource string for each supported language.
                //
                // Fall back to the font of the neutral language if the Display
                // language of the phone is not supported.
                //
                // If a compiler error is hit then ResourceLanguage is missing from
                // the resource file.
                RootFrame.Language = XmlLanguage.GetLanguage(PPWPMath.Resources.AppResources.ResourceLanguage);

                // Set the FlowDirection of all elements under the root frame based
                // on the ResourceFlowDirection resource string for each
                // supported language.
                //
                // If a compiler error is hit then ResourceFlowDirection is missing from
                // the resource file.
                FlowDirection flow = (FlowDirection)Enum.Parse(typeof(FlowDirection), PPWPMath.Resources.AppResources.ResourceFlowDirection);
                RootFrame.FlowDirection = flow;
            }
            catch
            {
                // If an exception is caught here it is most likely due to either
                // ResourceLangauge not being correctly set to a supported language
                // code or ResourceFlowDirection is set to a value other than LeftToRight
                // or RightToLeft.

                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }

                // Rethrown so that a wrong language or flow direction in the resources stops
                // startup instead of being silently ignored.
                throw;
            }
        }

        /// <summary>
        ///  Handle LiveTile update code
        /// </summary>
        private void InitializePeriodicTileUpdate()
        {
            // Refreshes the tile at once, without waiting for the background agent's first run.
            TileUpdateAgent.UpdateTile();

            // An existing task is removed and added again so that each launch renews its
            // expiration time.
            var task = ScheduledActionService.Find(TileUpdateAgent.PeriodicTaskName) as PeriodicTask;
            if (task != null)
            {
                try
                {
                    SolnoDor.Log.Debug("Removing existing background agent for tile update").Write();
                    // A failed removal is ignored; the Add below then reports any real conflict.
                    ScheduledActionService.Remove(TileUpdateAgent.PeriodicTaskName);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // Init the scheduler for our background task.
            task = new PeriodicTask(TileUpdateAgent.PeriodicTaskName);

            // Set up the display values for the task.
            task.Description = "This is PhotoMath LiveTile application update agent.";
            // Periodic tasks expire, so the agent stops after 14 days unless the app is launched
            // again to renew it.
            task.ExpirationTime = DateTime.Now.AddDays(14);

            // Register the task.
            try
            {
                SolnoDor.Log.Debug("Adding background agent for tile update").Write();
                ScheduledActionService.Add(task);
            }
            catch (InvalidOperationException exception)
            {
                // The scheduler reports these cases only through message text, so matching depends
                // on these exact strings.
                if (exception.Message.Contains("BNS Error: The action is disabled"))
                {
                    // The user disabled Background Agents for this application.
                    Log.Error("Background agents for this application have been disabled by the user.").Write();
                }

                // Hitting the device-wide limit is expected and not logged; any message that is
                // neither this nor "disabled" is logged as unknown.
                if (exception.Message.Contains("BNS Error: The maximum number of ScheduledActions of this type have already been added."))
                {
                    // No user action required. The system prompts the user when the hard limit of periodic tasks has been reached.
                }
                else if (!exception.Message.Contains("BNS Error: The action is disabled"))
                {
                    // Unknown exception
                    SolnoDor.Log.Error("Error registering background agent: {0}", exception.ToString()).Write();
                }

                // Registration failed; the tile keeps only the update made at the top of this
                // method.
                return;
            }
            catch (SchedulerServiceException)
            {
                // No user action required.
            }
        }
    }
}
