using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Windows.Foundation;

using Microsoft.Phone.Info;
using System.ComponentModel;
using System.Linq;
using System.Diagnostics;
using Microsoft.Phone.Controls;
using SolnoDor.Recognition;

namespace SolnoDor.Recognition
{
    /// <summary>
    /// This class provides bridge from Windows Phone class to GarteLix native component.
    /// Loading, installing and loading of native component is abstracted away - just call NativeRecognizerBridge.GetInstance to start
    /// </summary>
    public partial class NativeRecognizerBridge
    {
        // 'volatile' keyword ensures that 'instance' is ALWAYS up to date
        private static volatile NativeRecognizerBridge instance = null;

        /// <summary>
        /// Returns the Singleton instance of GarteLix Native Recognizer Bridge
        /// </summary>
        /// <returns>Singleton instance of GarteLix Native Recognizer Bridge</returns>
        public static NativeRecognizerBridge GetInstance()
        {
            // The check and assignment are not locked, so two threads calling this at once can
            // each create a bridge; volatile only makes the stored reference visible.
            if (instance == null)
            {
                Log.Info("Native Recognizer Bridge is created").Write();

                instance = new NativeRecognizerBridge();
            }
            
            return instance;
        }

        /// <summary>
        /// Returns the Singleton instance of GarteLix Native Recognizer Bridge and sets the callback functions
        /// </summary>
        /// <param name="callback">Callback with recognized data, on thread pool! Must dispatch in new thread..</param>
        /// <param name="recognizerDelegate">Delegate method for recognizer</param>
        /// <param name="settings">Recognizer settings</param>
        /// <returns>Singleton instance of GarteLix Native Recognizer Bridge</returns>
        public static NativeRecognizerBridge GetInstance(RecognitionCallback callback, PaymentRecognizerDelegate recognizerDelegate, RecognizerSettings settings)
        {
            // Overwrites the callback, delegate and settings on the shared instance, so the last
            // caller's values apply to every user of the singleton.
            NativeRecognizerBridge instance = NativeRecognizerBridge.GetInstance();

            instance.Callback = callback;
            instance.Delegate = recognizerDelegate;
            instance.Settings = settings;

            return instance;
        }

        /// <summary>
        /// Returns the Singleton instance of GarteLix Native Recognizer Bridge and sets the recognizer settings.
        /// </summary>
        /// <param name="settings">GarteLix recognizer settings</param>
        /// <returns>Singleton instance of GarteLix Native Recognizer Bridge</returns>
        public static NativeRecognizerBridge GetInstance(RecognizerSettings settings)
        {
            NativeRecognizerBridge instance = NativeRecognizerBridge.GetInstance();

            instance.Settings = settings;

            return instance;
        }

        /// <summary>
        /// Kills the Singleton instance of NativeRecognizerBridge class if it exists
        /// </summary>
        public static void RemoveInstance()
        {
            if (instance != null)
            {
                // Blocks the caller until the terminate job has run on the worker thread. A bridge
                // that was never initialized has no worker to terminate and is just cleared.
                if (instance.IsInitialized)
                {
                    instance.Terminate().Wait();
                }
                instance = null;

                Log.Info("Native Recognizer Bridge is terminating").Write();
            }
        }

        /// <summary>
        /// Gets or sets the callback which will be called for each recognized frame
        /// </summary>
        public RecognitionCallback Callback
        {
            get
            {
                return recognitionCallback;
            }
            set
            {
                recognitionCallback = value;
            }
        }

        /// <summary>
        /// Gets or sets the GarteLixDelegate which handles delegate methods
        /// </summary>
        /// <value>Gartelix delegate</value>
        public PaymentRecognizerDelegate Delegate
        {
            get
            {
                return recognizerDelegate;
            }
            set
            {
                recognizerDelegate = value;
            }
        }

        /// <summary>
        /// Gets or sets the settings.
        /// </summary>
        /// <value>GarteLix recognizer settings.</value>
        public RecognizerSettings Settings
        {
            get
            {
                return recognizerSettings;
            }
            set
            {
                recognizerSettings = value;
            }
        }

        // members
        internal static GarteLixEnvironment environment = null;

        // component stuff
        internal GarteLixLibraryInfo libraryInfo = null;
        internal GarteLixComponent component = null;

        // callback and delegate to .NET code
        internal RecognitionCallback recognitionCallback = null;
        internal PaymentRecognizerDelegate recognizerDelegate = null;

        // settings
        internal RecognizerSettings recognizerSettings;

        // state
        internal volatile RecognizerState state;        

        // background worker and queue of jobs
        private Queue<Work> workQueue;
        private BackgroundWorker worker;

        // timeout occurrence
        internal volatile bool timeoutOccurred = false;
        internal volatile int timeoutEnding = -1;

        /// <summary>
        /// Private bridge constructor, prepares component and background worker
        /// </summary>
        private NativeRecognizerBridge()
        {
            workQueue = new Queue<Work>();

            // -1 marks the timeout as not running; StartRecognitionTimeout and
            // HasRecognitionTimedOut both test for this value.
            timeoutEnding = -1; // not running

            // initiate native component class
            component = new GarteLixComponent();

            // registers this to handle log messages
            if (Debugger.IsAttached)
            {
                component.LogMessage += Log.OnLogMessage;
            }

            // we are uninitialized
            state = RecognizerState.Uninitialized;
        }

        /// <summary>
        /// True if recognizer bridge is initialized, false otherwise
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return worker != null;
            }
        }
        
        /// <summary>
        /// Starts initialization of recognizer in background.
        /// Task is finished when the initialization is complete (and we are ready to afcept jobs)!
        /// This method is non-blocking!
        /// </summary>
        public Task Initialize()
        {
            // Only the first call starts the worker; later calls just queue another init job,
            // which returns at once unless the state is Uninitialized.
            if (worker == null)
            {
                worker = new BackgroundWorker();
                worker.DoWork += backgroundWorker_DoWork;
                worker.RunWorkerAsync();
            }

            if (recognizerDelegate != null)
            {
                // Unpauses before the init job is queued, so ShouldRecognitionStop returns false
                // by the time frames arrive.
                recognizerDelegate.SetPaused(false);
            }

            return EnqueueWork(() => {

                // Makes repeated Initialize calls harmless; a second call leaves a Ready or
                // Working recognizer untouched.
                if (state != RecognizerState.Uninitialized) return;

                state = RecognizerState.Initializing;
                // Resources must be registered before component.Initialize, which reads them
                // through GarteLixResourceManager.
                ResourceManager.LoadResources();

                GarteLixEnvironment environment = PrepareEnvironment();

                Log.Info("Initializing native GarteLix library.").Write();
                libraryInfo = component.Initialize(environment, recognizerSettings);
                    if (!libraryInfo.LibrarySuccessfultInitialized)
                    {
                        Log.Error("Failed to initialize native GarteLix library!\nReason: {0}", libraryInfo.ErrorList).Write();
                        // On failure the state stays Initializing, so later recognition jobs
                        // return without work and a new Initialize call also returns early; only
                        // Terminate goes back to Uninitialized.
                        return;
                    }

                    state = RecognizerState.Ready;
            });
        }

        /// <summary>
        /// Terminates recognizers and stops the worker thread
        /// </summary>
        public Task Terminate()
        {
            if (recognizerDelegate != null)
            {
                // Pausing first lets a native recognition that is still running see
                // ShouldRecognitionStop as true and stop early, before the terminate job is
                // reached in the queue.
                recognizerDelegate.SetPaused(true);
            }

            return EnqueueWork(() =>
            {
                component.Terminate();
                StopRecognitionTimer();
                // Clearing worker ends the outer loop of backgroundWorker_DoWork after this job.
                // Any jobs still queued are then cancelled, and later EnqueueWork calls fail at
                // once.
                worker = null;
                state = RecognizerState.Uninitialized;
            });
        }

        /// <summary>
        /// Queues recognition of the frame
        /// </summary>
        /// <returns>The recognition. When this returns, the frame can be used again!</returns>
        /// <param name="frame">Frame.</param>
        public Task QueueRecognition(FrameInfo frame)
        {
            return EnqueueWork(() =>
            {
                // Frames that arrive while not Ready are dropped; the task still completes
                // normally, so callers can reuse the frame.
                if (state != RecognizerState.Ready)
                {
                    return;
                }

                state = RecognizerState.Working;

                IList<RecognitionData> results = null;
                try
                {
                    results = component.Recognize(frame.ImageDataByte, frame.ImageDataInt, ImageFormat.Y800, frame.Width, frame.Height, frame.IsSharp, frame.WasInMotion, false, recognizerDelegate);

                    // Strips null entries from the native result list. A null list itself would
                    // throw here and be handled as a failed frame.
                    results = results.Where(data => data != null).ToList();

                    // Done stays set until PrepareForNextRecognition, so frames are ignored after
                    // a result is delivered. Without a callback the state goes straight back to
                    // Ready.
                    state = RecognizerState.Done;
                }
                catch (Exception e)
                {
                    Log.Error("Could not recognize frame: {0}", e.Message).Write();

                    // A failed frame returns the recognizer to Ready so the next frame is
                    // processed.
                    state = RecognizerState.Ready;
                    return;
                }

                // we are done
                if (recognitionCallback != null)
                {
                    if (HasRecognitionTimedOut())
                    {
                        recognitionCallback.OnRecognitionDoneWithTimeout(results);
                        // The timer is stopped after the timeout callback so that it reports only
                        // once per timeout run.
                        StopRecognitionTimer();
                    }
                    else
                    {
                        recognitionCallback.OnRecognitionDone(results);
                    }
                } else {
                    state = RecognizerState.Ready;
                }
            });
        }

        /// <summary>
        /// Resets native recognizer and prepares for another batch of recognition work.
        /// This is non-blocking method! Recognition function can be called right after this one.
        /// </summary>
        public Task PrepareForNextRecognition()
        {
            return EnqueueWork(() =>
            {
                StopRecognitionTimer();
                
                // Only Done is moved to Ready; Working, Initializing and Uninitialized states are
                // left as they are.
                if (state == RecognizerState.Done)
                {
                    state = RecognizerState.Ready;
                }
            });
        }

        /// <summary>
        /// Resets native recognizer without releasing it's resources.
        /// This is non-blocking method! Call recognition functions after this have returned, they will run on already-reset recognizer.
        /// </summary>
        public Task Reset()
        {
            return EnqueueWork(() =>
            {
                component.ResetRecognizers();
                StopRecognitionTimer();
            });
        }

        /// <summary>
        /// Sets the screen orientation.
        /// </summary>
        /// <returns>The screen orientation.</returns>
        /// <param name="orientation">Orientation.</param>
        public Task SetScreenOrientation(PageOrientation orientation)
        {
            return EnqueueWork(() =>
            {
                switch (orientation)
                {
                    case PageOrientation.Portrait:
                        component.SetOrientation(ScreenOrientation.Portrait);
                        break;
                    case PageOrientation.LandscapeLeft:
                        component.SetOrientation(ScreenOrientation.Landscape);
                        break;
                    case PageOrientation.PortraitDown:
                        component.SetOrientation(ScreenOrientation.PortraitDown);
                        break;
                    case PageOrientation.LandscapeRight:
                        // LandscapeRight is mapped to the native LandscapeLeft, and LandscapeLeft
                        // to plain Landscape. Any other orientation value leaves the orientation
                        // unchanged.
                        component.SetOrientation(ScreenOrientation.LandscapeLeft);
                        break;
                }
            });
        }

        /// <summary>
        /// Sets the ROI.
        /// </summary>
        /// <returns>The ROI.</returns>
        /// <param name="roi">Region of interest</param>
        public Task SetROI(Rect roi)
        {
            return EnqueueWork(() =>
            {
                component.SetROI(roi);
            });
        }

        /// <summary>
        /// Starts recognition timeout handling.
        /// </summary>
        public void StartRecognitionTimeout()
        {
            // Repeated starts do not extend the deadline; the first start wins until
            // StopRecognitionTimer.
            if (timeoutEnding != -1)
            {
                // recognition timer is already running
                return;
            }

            timeoutOccurred = false;
            // Worked example: TickCount 10000 with a RecognitionTimeout of 3000 ms gives a
            // deadline at tick 13000. TickCount is an int in milliseconds and can wrap.
            timeoutEnding = Environment.TickCount + recognizerSettings.RecognitionTimeout;
        }

        /// <summary>
        /// Stops the recognition timer.
        /// </summary>
        public void StopRecognitionTimer()
        {
            timeoutOccurred = false;
            timeoutEnding = -1;
        }

        /// <summary>
        /// Determines whether this recognition has timed out
        /// </summary>
        /// <returns><c>true</c> if this instanceis recoognition timed out; otherwise, <c>false</c>.</returns>
        public bool HasRecognitionTimedOut()
        {
            // A deadline that happens to equal -1 reads as not running.
            return timeoutEnding != -1 && Environment.TickCount > timeoutEnding;
        }

        /// <summary>
        /// Gets the state of the recognizer.
        /// </summary>
        /// <value>The state.</value>
        public RecognizerState State
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Prepares the environment object.
        /// </summary>
        /// <returns>The environment.</returns>
        internal GarteLixEnvironment PrepareEnvironment()
        {
            // The environment is static, so it is built once per process and shared across bridge
            // instances.
            if (environment != null)
            {
                return environment;
            }

            environment = new GarteLixEnvironment();

            environment.PlatformName = System.Environment.OSVersion.Platform.ToString();
            environment.VersionMajor = System.Environment.OSVersion.Version.Major;
            environment.VersionMajorRevision = System.Environment.OSVersion.Version.MajorRevision;
            environment.VersionMinor = System.Environment.OSVersion.Version.Minor;
            environment.VersionMinorRevision = System.Environment.OSVersion.Version.MinorRevision;
            environment.VersionBuild = System.Environment.OSVersion.Version.Build;
            environment.DeviceManufacturer = DeviceStatus.DeviceManufacturer;
            environment.DeviceName = DeviceStatus.DeviceName;

            return environment;
        }

        /// <summary>
        /// Enqueues Work with the background worker and signals the worker thread
        /// </summary>
        /// <returns>The work.</returns>
        /// <param name="work">Work.</param>
        private Task EnqueueWork(Action work)
        {
            var w = new Work(work, new TaskCompletionSource<bool>());

            // Without a worker the task is returned already faulted, and the job never runs.
            if (worker == null)
            {
                w.TaskSource.SetException(new InvalidOperationException("Worker does not exist. Did you initialize the recognizer bridge?"));
            }
            else
            {
                lock (workQueue)
                {
                    workQueue.Enqueue(w);
                    // Wakes the worker if it is blocked in Monitor.Wait on an empty queue.
                    Monitor.Pulse(workQueue);
                }
            }

            return w.TaskSource.Task;
        }

        /// <summary>
        /// Handles background worker work, performing async jobs which don't block UI thread
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {

            while (worker != null)
            {
                Work job = null;

                lock (workQueue)
                {
                    // The loop guards against spurious wakeups. When worker has been cleared it
                    // leaves with the queue still empty, so job stays null.
                    while (workQueue.Count == 0)
                    {
                        // breaks ONLY when worker is null..
                        if (worker == null)
                        {
                            break;
                        }
                        Monitor.Wait(workQueue);
                    }

                    if (workQueue.Count > 0)
                    {
                        job = workQueue.Dequeue();
                    }

                }

                if (job != null)
                {
                    try
                    {
                        job.Action();
                        // The task completes only after the action returns, so awaiting a returned
                        // task means the job has fully run on this thread.
                        job.TaskSource.SetResult(true);
                    }
                    catch (Exception e2)
                    {
                        job.TaskSource.SetException(e2);
                    }
                }
            }

            // Drains whatever was queued after termination and cancels those tasks, so no awaiter
            // is left hanging.
            while (true)
            {
                Work job = null;

                lock (workQueue)
                {
                    if (workQueue.Count == 0)
                    {
                        break;
                    }

                    job = workQueue.Dequeue();
                }

                if (job != null)
                {
                    job.TaskSource.SetCanceled();
                }
            }

            Log.Info("Background worker FINISHED!").Write();
        }

        public GarteLixLibraryInfo LibraryInfo
        {
            get
            {
                return libraryInfo;
            }
        }

        // internal class which holds action and task source - used for async work unit scheduling
        private class Work
        {

            public Work(Action action, TaskCompletionSource<bool> tcs)
            {
                Action = action;
                TaskSource = tcs;
            }

            public Action Action
            {
                get;
                private set;
            }

            public TaskCompletionSource<bool> TaskSource
            {
                get;
                private set;
            }
        }
    }
}
