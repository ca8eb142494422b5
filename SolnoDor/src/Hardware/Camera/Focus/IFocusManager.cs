using System;
using Windows.Phone.Media.Capture;

namespace SolnoDor.Hardware.Camera.Focus
{
    /// <summary>
    /// Controls camera focusing; the camera or camera manager has to be set before focusing is
    /// used.
    /// </summary>
    public interface IFocusManager
    {
        /// <returns>True if the camera is currently focused.</returns>
        bool IsCameraFocused();

        /// <returns>True if the camera is currently focusing.</returns>
        bool IsAutofocusing();

        /// <param name="force">Forces autofocus even if the last focus operation produced any result.</param>
        void DoAutofocus(bool force);

        /// <summary>
        /// Resumes focusing handling (continuous autofocus, restart)
        /// </summary>
        void ResumeFocusing();

        /// <summary>
        /// Pauses focus handling; focusing is stopped until some resume handles it
        /// </summary>
        void PauseFocusing();

        /// <summary>
        /// Sets the current camera to the class
        /// </summary>
        /// <param name="camera">The camera to be tracked</param>
        void SetCamera(ICameraCaptureDevice camera);

        /// <summary>
        /// Sets the current camera to the class
        /// </summary>
        /// <param name="cameraManager">The camera to be tracked</param>
        void SetCameraManager(CameraManager cameraManager);

        /// <summary>
        /// Whether the FocusManager is paused right now or not.
        /// </summary>
        /// <returns>Boolean describing it's paused status.</returns>
        bool IsFocusManagerPaused();
    }
}
