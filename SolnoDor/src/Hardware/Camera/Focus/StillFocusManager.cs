using System.Windows.Threading;
using Windows.Phone.Media.Capture;

namespace SolnoDor.Hardware.Camera.Focus {
    /// <summary>
    /// This manager is for cameras that are treated as always in focus. It never drives the camera
    /// and reports every request as focused.
    /// </summary>
    public class StillFocusManager : IFocusManager {
        /// <summary>
        /// It starts paused until ResumeFocusing is called. The pause flag does not change any
        /// focus result.
        /// </summary>
        private volatile bool focusPaused_ = true;
        private ICameraCaptureDevice camera_;

        public bool IsCameraFocused() {
            return true;
        }

        /// <summary>
        /// True if focusing is in progress.
        /// </summary>
        /// <returns>True, if autofocus is in progress.</returns>
        public bool IsAutofocusing() {
            return false;
        }

        public void DoAutofocus(bool force) {
            // do nothing
        }

        public void ResumeFocusing() {
            focusPaused_ = false;
        }

        public void PauseFocusing() {
            focusPaused_ = true;
        }

        public void SetCamera(ICameraCaptureDevice camera) {
            this.camera_ = camera;
        }

        /// <summary>Sets the new camera manager.</summary>
        /// <param name="cameraManager">New camera manager that this focus manager is associated with.</param>
        public void SetCameraManager(CameraManager cameraManager) {
            // do nothing
        }

        public bool IsFocusManagerPaused() {
            return focusPaused_;
        }

        public void DoAutofocus(bool force, AutoFocusCallback userCallback) {
            // The callback must not be null. It is called at once with success and whatever camera
            // was last set, which may be null.
            userCallback.OnAutoFocus(true, camera_);
        }
    }
}
