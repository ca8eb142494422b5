namespace SolnoDor.Hardware.Camera.Focus {
    using System;
    using Windows.Phone.Media.Capture;
    using System.Windows.Threading;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// This class acts as its own autofocus callback. A focus result comes back through
    /// OnAutoFocus, which starts the invalidation timer or schedules a retry.
    /// </summary>
    public class AutoFocusManager : IFocusManager, AutoFocusCallback {
        /// <summary>
        /// Interval for camera focusing. Camera is focused once in this period if focus was successful.
        /// </summary>
        private static readonly int AF_TIMEOUT_INTERVAL = 3000;

        /// <summary>
        /// When autofocus failed, wait for this time interval before trying to focus the camera again.
        /// </summary>
        private static readonly int AF_FAIL_TIMEOUT_INTERVAL = 500;

        /// <summary>Camera.</summary>
        private ICameraCaptureDevice mCamera;

        /// <summary>True, if camera has been focused. False, if not. Be wary of multithreaded access.</summary>
        private volatile bool mFocused;

        /// <summary>Enables autofocus.</summary>
        private volatile bool mAutofocusInProgress;

        /// <summary>Timer which enables us to monitor autofocus. When autofocus fails, we invalidate it and retry it. This timer is turned on when
        /// a successful autofocus happens. If it doesn't happen, we retry it automatically.</summary>
        private DispatcherTimer mTimer;

        /// <summary>When true, this focuses cannot be focused.</summary>
        private volatile bool mFocusPaused;

        /// <summary>Number of failed autofocus attempts.</summary>
        private int mNumFailedAutofocusAttempts;

        /// <summary>Status view that is notified when autofocus fails.</summary>
        private AutofocusStatusView mStatusView;

        /// <summary>Camera manager that this focus manager is associated with. If null, it is not associated with any manager.</summary>
        private CameraManager mCameraManager;

        /// <summary>
        /// Constructor.
        /// </summary>
        public AutoFocusManager(AutofocusStatusView statusView) {
            this.mStatusView = statusView;
        }

        /// <summary>
        /// Setting a new camera clears the in-progress flag and drops the timer, so a focus request
        /// can start on the new device. mFocused is kept.
        /// </summary>
        public void SetCamera(ICameraCaptureDevice camera) {
            mCamera = camera;
            mAutofocusInProgress = false;

            if (mTimer != null) {
                mTimer.Stop();
                mTimer = null;
            }
        }

        /// <summary>Sets the new camera manager.</summary>
        /// <param name="cameraManager">New camera manager that this focus manager is associated with.</param>
        public void SetCameraManager(CameraManager cameraManager) {
            this.mCameraManager = cameraManager;
        }

        // Asynchronous stuff ->
        
        public bool IsCameraFocused() {
            return mFocused;
        }

        /// <summary>
        /// True if focusing is in progress.
        /// </summary>
        /// <returns>True, if autofocus is in progress.</returns>
        public bool IsAutofocusing() {
            return mAutofocusInProgress;
        }

        /// <summary>
        /// Async method which actually does autofocus.
        /// </summary>
        /// <param name="force"></param>
        /// <param name="userCallback"></param>
        private async void DoAutofocusAsync(bool force, AutoFocusCallback userCallback) {
            // While paused, requests are ignored and no callback is made.
            if (!mFocusPaused) {    
                // When already focused and not forced, the callback is told it succeeded without
                // touching the camera.
                if (!force && mFocused) {
                    if (mFocused) {
                        Log.Info("Frame should be focused...").Write();  
                        userCallback.OnAutoFocus(true, mCamera);
                    }
                    return;
                }

                // If autofocus is not in progress, then request an autofocus:
                //       After we requested autofocus, execute callback OnAutoFocus of user
                if (!mAutofocusInProgress) {
                    // The flag is set only once the guard below passes. If FocusAsync throws, no
                    // callback runs, so the catch clears the flag and a later request can focus.
                    Log.Info("Requesting autofocus...").Write();
                    try {
                        if (mCamera != null && userCallback != null && mCameraManager != null && mCameraManager.IsPreviewActive()) {
                            mAutofocusInProgress = true;
                            CameraFocusStatus focusStatus = await mCamera.FocusAsync();
                            if (focusStatus == CameraFocusStatus.Locked) {
                                Log.Info("Focus locked").Write();
                                // A pending invalidation timer is removed so that OnAutoFocus can
                                // start a fresh full interval.
                                if (mTimer != null) {
                                    mTimer.Stop();
                                    mTimer = null;
                                }
                                userCallback.OnAutoFocus(true, mCamera);
                            } else {
                                Log.Info("Focus failed").Write();
                                mFocused = false;
                                userCallback.OnAutoFocus(false, mCamera);
                            }
                        }

                    } catch (Exception e) {
                        Log.Info("Autofocus failed due to exception: {0}", e.Message).Write();
                        mAutofocusInProgress = false;
                    }
                }
            }
        }

        /// <summary>
        /// Does autofocus.
        /// </summary>
        /// <param name="force">If true, autofocus will be done regardless of state of mFocused variable. If false,
        /// autofocus will operate normally.</param>
        public void DoAutofocus(bool force) {
            // This is fire-and-forget. The method returns before focusing finishes, and results
            // only arrive through OnAutoFocus.
            this.DoAutofocusAsync(force, this);
        }

        // <- Asynchronous stuff

        public void ResumeFocusing() {
            mFocusPaused = false;
        }

        public void PauseFocusing() {
            mFocusPaused = true;
            // Pausing also drops the focused state, so the first request after ResumeFocusing runs
            // a real focus.
            mFocused = false;
        }

        /// <summary>
        /// Once this timer fires, it invalidates current focus status. This allows autofocus to proceed when needed.
        /// Autofocus is invalidated after AF_TIMEOUT_INTERVAL milliseconds.
        /// Called from main thread.
        /// </summary>
        private void InvalidateFocus(int afterMilliseconds) {
            // The afterMilliseconds argument is not used, and the interval is always
            // AF_TIMEOUT_INTERVAL. While a timer already exists, calls do nothing.
            if (mTimer == null) {
                mTimer = new DispatcherTimer();
                mTimer.Interval = TimeSpan.FromMilliseconds(AF_TIMEOUT_INTERVAL);
                mTimer.Tick += new EventHandler(mTimer_Tick);
                mTimer.Start();
                Log.Info("Focus timer set").Write();
            }
        }

        /// <summary>
        /// Called when timer has fired. Invalidates focus.
        /// </summary>
        void mTimer_Tick(object sender, EventArgs e) {
            Log.Info("Invalidating focus").Write();
            // Clearing mFocused lets the next unforced DoAutofocus run a real focus again.
            mFocused = false;

            if (mTimer != null) {
                mTimer.Stop();
                mTimer = null;
            }
        }

        public bool IsFocusManagerPaused() {
            return mFocusPaused;
        }

        public async void OnAutoFocus(bool success, ICameraCaptureDevice camera) {
            mAutofocusInProgress = false;
            // The in-progress flag is cleared before any retry, so the forced DoAutofocus below is
            // not ignored.
            mFocused = success;

            if (success) {
                InvalidateFocus(AF_TIMEOUT_INTERVAL);
                mNumFailedAutofocusAttempts = 0;
            } else {
                if (!mFocusPaused) {
                    mNumFailedAutofocusAttempts++;
                    // The status view is told only on exactly the third consecutive failure. A
                    // success resets the count.
                    if (mNumFailedAutofocusAttempts == 3 && mStatusView != null) {
                        mStatusView.DisplayAutofocusFailed();
                    }

                    // This waits 500 ms, without blocking the calling thread, before retrying.
                    // Retries continue until focus succeeds or focusing is paused.
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(AF_FAIL_TIMEOUT_INTERVAL));
                    DoAutofocus(true);
                }
            }
        }
    }
}
