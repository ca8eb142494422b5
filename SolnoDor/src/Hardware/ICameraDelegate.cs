/*
 * Notified of an available camera frame, with its device and a sharpness flag.
 */
using Windows.Phone.Media.Capture;

namespace SolnoDor.Hardware
{
    public interface ICameraDelegate
    {
        void OnCameraFrameAvailable(ICameraCaptureDevice device, bool isFrameSharp);
    }
}
