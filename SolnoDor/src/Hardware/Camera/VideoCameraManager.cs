/*
 * Camera manager that delivers preview frames to the camera delegate one at a time. Its
 * constructor swaps in a still focus manager, or throws, when the sensor lacks autofocus.
 * CameraPreviewStarted and OnCameraClosing attach and detach the frame handler, and each delivered
 * frame pauses grabbing until ResumeFrameGrabbing is called.
 */
using Windows.Foundation;
using Windows.Phone.Media.Capture;

using SolnoDor.Hardware.Accelerometer;
using SolnoDor.Hardware.Camera.Focus;

namespace SolnoDor.Hardware.Camera
{
  public class VideoCameraManager : CameraManager
  {
    public VideoCameraManager(AccelerometerManager accelManager, IFocusManager focusManager, ICameraDelegate cameraDelegate, CameraSettings settings)
        : base(accelManager, focusManager, cameraDelegate, settings)
    {
      // Both branches of OptimizeForBarcode run the same check. The base constructor has already
      // registered the accelerometer delegate, so a CameraException thrown here comes after that
      // registration.
      if (mCameraSettings.OptimizeForBarcode)
      {
        if (!CameraSupportsAutofocus())
        {
          Log.Warn("Autofocus not supported!").Write();
          if (mCameraSettings.AutofocusRequired)
          {
            throw new CameraException("Autofocus is required, but not supported on this device");
          }
          else
          {
            // Replaces the focus manager the caller passed in, so later focus calls go to this
            // StillFocusManager.
            mFocusManager = new StillFocusManager();
          }
        }
      }
      else {
        if (!CameraSupportsAutofocus())
        {
          Log.Warn("Autofocus not supported!").Write();
          if (mCameraSettings.AutofocusRequired)
          {
            throw new CameraException("Autofocus is required, but not supported on this device");
          }
          else
          {
            mFocusManager = new StillFocusManager();
          }
        }
      }
    }

    /// <summary>
    /// Setup Additional Camera Parameters e.g. (FPS and PictureResolution)
    /// </summary>
    /// <param name="camera"></param>
    protected override void PrepareCameraParameters(ICameraCaptureDevice camera) {}

    protected override void CameraPreviewStarted()
    {
       mCamera.PreviewFrameAvailable += mCamera_PreviewFrameAvailable;
    }

    protected override void OnCameraClosing()
    {
       // Undoes CameraPreviewStarted, so no frame is delivered once the camera is closing.
       if (mCamera != null)
       {
           mCamera.PreviewFrameAvailable -= mCamera_PreviewFrameAvailable;
       }
    }

    void mCamera_PreviewFrameAvailable(ICameraCaptureDevice sender, object args)
    {
        // Uses the accelerometer manager's own shaking state rather than mDeviceShaking, so frames
        // can arrive before the dispatched OnShakingStopped work has cleared that flag.
        if (!mFrameGrabbingPaused && mCamera != null && !mAccelManager.IsPhoneShaking && mCameraDelegate != null)
        {
            // Pausing happens before the delegate call, so no further frame is delivered until
            // some caller runs ResumeFrameGrabbing.
            PauseFrameGrabbing();
            mCameraDelegate.OnCameraFrameAvailable(sender, mFocusManager.IsCameraFocused());
        }
    }
  }
}
