/*
 * Receives whether an autofocus attempt succeeded and the camera device used.
 */
using Windows.Phone.Media.Capture;

namespace SolnoDor.Hardware.Camera.Focus
{
    public interface AutoFocusCallback
    {
        void OnAutoFocus(bool success, ICameraCaptureDevice camera);
    }
}
