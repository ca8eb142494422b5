/*
 * Opens one phone camera, shows its preview through a video brush and keeps autofocus in step with
 * device motion. OpenCamera picks a preview size with CameraResolutionChooser, then a capture size
 * with a matching aspect ratio, opens the device and checks the result. StartCameraPreview must
 * follow a successful open, because it binds the open device to the brush and the focus manager
 * and starts the accelerometer. The accelerometer manager calls back into OnShakingStarted and
 * OnShakingStopped, which pause and resume focusing. Subclasses set camera parameters and hook or
 * unhook frame delivery through the abstract methods, and CloseCamera undoes the setup.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Windows.Foundation;
using System.Threading.Tasks;
using Windows.Phone.Media.Capture;
using Microsoft.Devices;

using SolnoDor.Hardware.Accelerometer;
using SolnoDor.Hardware.Camera.Focus;
using SolnoDor.Hardware.Camera.Strategy;
using System.Linq;

using Size = Windows.Foundation.Size;

namespace SolnoDor.Hardware.Camera
{
  public abstract class CameraManager : IAccelerometerDelegate
  {
        /// <summary>
        /// Null until OpenCamera succeeds and again after CloseCamera; several members dereference
        /// it without a check, so they need an open camera.
        /// </summary>
        protected ICameraCaptureDevice mCamera;
        protected AccelerometerManager mAccelManager;
        protected ICameraDelegate mCameraDelegate;
        protected IFocusManager mFocusManager;
        protected System.Windows.Media.VideoBrush videoBrush;

        /// <summary>
        /// Starts true, so the device counts as shaking until the first OnShakingStopped lambda has
        /// run on the dispatcher.
        /// </summary>
        protected bool mDeviceShaking = true;
        protected bool mPreviewActive;
        /// <summary>
        /// Volatile because the preview frame handler sets it and other callers clear it through
        /// ResumeFrameGrabbing, on different threads.
        /// </summary>
        protected volatile bool mFrameGrabbingPaused;
        /// <summary>
        /// Holds the preview size the device reported, or the chooser's size once
        /// SetPreviewResolutionAsync has succeeded.
        /// </summary>
        private Size mCurrentPreviewSize = Size.Empty;
        protected CameraSettings mCameraSettings;
        /// <summary>
        /// Set by CloseCamera; nothing in this class sets it back to false.
        /// </summary>
        private bool cameraClosing = false;
        private bool mTorchState;
        private bool mMacroMode;
        
        /// <summary>
        /// Assigns the fields before validating them, so an invalid call throws ArgumentException
        /// with the fields already set. mCameraSettings is not checked here, and later members read
        /// it without a check.
        /// </summary>
        public CameraManager(AccelerometerManager accelManager, IFocusManager focusManager,ICameraDelegate cameraDelegate, CameraSettings settings)
        {
            mAccelManager = accelManager;
            mFocusManager = focusManager;
            mCameraDelegate = cameraDelegate;
            mCameraSettings = settings;

            if ((mAccelManager == null) || (mFocusManager == null))
            {
                throw new System.ArgumentException("Camera manager requires accelerometer manager and focus manager to be non-null");
            }

            if (mCameraDelegate == null)
            {
                throw new System.ArgumentException("Camera delegate can't be null.");
            }

            // Registers this instance, so shake events from the accelerometer reach
            // OnShakingStarted and OnShakingStopped.
            mAccelManager.SetAccelerometerDelegate(this);
        }

        public void OnShakingStarted()
        {
            // notify slave delegate, if set
            if (mCameraSettings.SlaveAccelerometerDelegate != null)
            {
                mCameraSettings.SlaveAccelerometerDelegate.OnShakingStarted();
            }

            // Runs at once on the calling thread, while the matching reset in OnShakingStopped is
            // queued on the dispatcher, so the flag reads true until that queued work runs.
            mDeviceShaking = true;
            mFocusManager.PauseFocusing();
        }

        public void OnShakingStopped()
        {
            // notify slave delegate, if enabled
            if (mCameraSettings.SlaveAccelerometerDelegate != null)
            {
                mCameraSettings.SlaveAccelerometerDelegate.OnShakingStopped();
            }

            // under WP, *ALL* camera activation must be done from dispatcher - WHY?!
            Deployment.Current.Dispatcher.BeginInvoke (() => 
                                        {
                                            // Focusing resumes before the autofocus request, and
                                            // the shaking flag is cleared only after both have
                                            // been issued.
                                            mFocusManager.ResumeFocusing();
                                            mFocusManager.DoAutofocus(true);
                                            mDeviceShaking = false;    
                                        });
        }

        public bool CameraAvailableAtLocation
        {
          get
          {
            // Compares against the location in the settings, not against an open device, so it
            // works before OpenCamera.
            return Enumerable.Contains(PhotoCaptureDevice.AvailableSensorLocations, mCameraSettings.CameraSensorLocation);
          }
        }

        /// <summary>
        /// Returns false without throwing when the sensor is missing or any step fails. The preview
        /// size comes first, and the capture size is chosen to match its aspect ratio.
        /// </summary>
        public async Task<bool> OpenCamera(DeviceManager deviceManager)
        {
            if (!CameraAvailableAtLocation) {
                return false;
            }

            CameraResolutionChooser chooser = new CameraResolutionChooser();
            Size optimalPreviewRes = chooser.GetOptimalPreviewResolution(DeviceScreenResolution.CurrentResolution, PhotoCaptureDevice.GetAvailablePreviewResolutions(mCameraSettings.CameraSensorLocation));
            Log.Info("Selected preview resolution is {0}x{1}", optimalPreviewRes.Width, optimalPreviewRes.Height).Write();

            Size captureRes = chooser.GetCaptureResolutionBasedOnPreviewResolution(optimalPreviewRes,PhotoCaptureDevice.GetAvailableCaptureResolutions(mCameraSettings.CameraSensorLocation));
            Log.Info("Opening camera with capture resolution: {0}x{1}", captureRes.Width, captureRes.Height).Write();

            try {
                // The platform may pick a different preview size for this capture size, so the
                // size it reports is read back on the next line.
                mCamera = await PhotoCaptureDevice.OpenAsync(mCameraSettings.CameraSensorLocation, captureRes);
                mCurrentPreviewSize = mCamera.PreviewResolution;
                Log.Info("Camera opened, auto selected preview resolution: {0}x{1}", mCurrentPreviewSize.Width, mCurrentPreviewSize.Height).Write();

                // if auto selected camera preview resolution is not the one we chose, try setting it afterwards
                if (mCurrentPreviewSize.Width != optimalPreviewRes.Width || mCurrentPreviewSize.Height != optimalPreviewRes.Height)
                {
                    Log.Info("Auto selected preview resolution not same as chosen by resolution chooser. Trying to correct this...").Write();
                    try {
                        await mCamera.SetPreviewResolutionAsync(optimalPreviewRes);
                        // Only recorded after the call succeeds; on failure the size the device
                        // reported stays in effect, and opening continues.
                        mCurrentPreviewSize = optimalPreviewRes;
                    } catch (System.Exception e) {
                        Log.Error("Could not correct resolution choice: " + e.Message).Write();
                    }
                }

                // set additional camera parameters, if required
                PrepareCameraParameters(mCamera);

                // assert that our preview resolution is OK
                int numPreviewPixels = (int)(mCurrentPreviewSize.Width * mCurrentPreviewSize.Height);
                // This is a separate minimum from the chooser's 480*480. Falling below it throws
                // inside the try, so the caller only sees false and mCamera is closed below.
                int minAllowedVideoResolution = mCameraSettings.MinAllowedVideoResolution;
                if (numPreviewPixels < minAllowedVideoResolution) {
                    throw new ArgumentException("Camera preview resolution too low");
                }

                return true;
            } catch (System.Exception e) {
                Log.Error("Could not open camera: " + e.Message).Write();
                // Disposes a device that opened but failed a later check, such as the minimum
                // preview pixel count, so no half-configured camera is left behind.
                if (mCamera != null)
                {
                    mCamera.Dispose();
                    mCamera = null;
                }
                return false;
            }
        }

        /// <summary>
        /// OnCameraClosing runs before the device is disposed, so a subclass can still reach
        /// mCamera and detach its handlers.
        /// </summary>
        public void CloseCamera()
        {
            Log.Info("Closing camera...").Write();
            OnCameraClosing();
            cameraClosing = true;
            if (mCamera != null)
            {
                mPreviewActive = false;
                mCamera.Dispose();
                mCamera = null;
            }

            if (mAccelManager != null)
            {
              // Stops shake callbacks. StartCameraPreview starts the accelerometer again.
              mAccelManager.StopAccelerometer();             
            }

            if (mFocusManager != null)
            {
              // Unbinds the disposed device from the focus manager, so focusing no longer refers
              // to it.
              mFocusManager.SetCamera(null);
            }
        }

        public bool CameraClosing
        {
              get
            { 
                return cameraClosing;
            }
        }

        /// <summary>
        /// A second call while preview is active only logs and returns. mCamera must already be
        /// open, because it is bound to the brush and the focus manager without a null check.
        /// </summary>
        public void StartCameraPreview(VideoBrush videoBrush)
        {
            if (mPreviewActive)
            {
                Log.Warn("Camera preview already active").Write();
                return;
            }
            this.videoBrush = videoBrush;

            // No stretching of output video preview
            videoBrush.Stretch = System.Windows.Media.Stretch.None;

            // Configure video brush for preview content.  No registration required for preview mode
            videoBrush.SetSource(mCamera);
                
			// camera has to be bound to focus manager *BEFORE* resuming focus manager
            mFocusManager.SetCamera(mCamera);
            mFocusManager.SetCameraManager(this);
            mFocusManager.ResumeFocusing();
            
            PhotoCaptureDevice photoCaptureDevice = mCamera as PhotoCaptureDevice;
            // Sets FocusIlluminationMode to 0 on the open device. The cast assumes the device is a
            // PhotoCaptureDevice, which is what OpenCamera creates.
            photoCaptureDevice.SetProperty(KnownCameraPhotoProperties.FocusIlluminationMode, 0U);

            mAccelManager.StartAccelerometer();
            
            // Now that the preview is active, setup the rest of the capture pipeline
            mPreviewActive = true;
            CameraPreviewStarted();
        }

        protected abstract void CameraPreviewStarted();
        
        protected abstract void OnCameraClosing();

        public Size CurrentPreviewSize
        {
            get { return mCurrentPreviewSize; }
        }

        public uint CameraRotationInDegrees
        {
            get
            {
                // Reads the open device, so it needs OpenCamera to have succeeded first.
                return mCamera.SensorRotationInDegrees;
            }
        }

        public bool IsPreviewActive()
        {
            return mPreviewActive;
        }

        /// <summary>
        /// Async operation 
        /// </summary>
        public void PerformAutofocus()
        {
            // Passes true, while ResumeFrameGrabbing passes false for its autofocus request.
            mFocusManager.DoAutofocus(true);
        }
    
        /// <summary>
        /// Check if camera is in focus. 
        /// </summary>
        public bool IsCameraInFocus()
        {
            return mFocusManager.IsCameraFocused();
        }

        /// <summary>
        /// Check if camera is focusing 
        /// </summary>
        public bool IsCameraFocusing()
        {
            return mFocusManager.IsAutofocusing();
        }
  
        /// <summary>
        /// Return camera location 
        /// </summary>
        public CameraSensorLocation CameraSensorLocation
        {
            get
            {
                // Comes from the open device, unlike CameraAvailableAtLocation, which reads the
                // location in the settings.
                return mCamera.SensorLocation;
            }
        }


        /// <summary>
        /// Check if camera has has flash
        /// </summary>
        public  bool CameraSupportsTorch()
        {
            // Support is looked up by the sensor location in the settings, but the check runs only
            // once a camera is open.
            if (mCamera != null)
            {
                IReadOnlyList<object> values = PhotoCaptureDevice
                        .GetSupportedPropertyValues(mCameraSettings.CameraSensorLocation, KnownCameraAudioVideoProperties.VideoTorchMode);

                // The supported values come back boxed, so the torch mode is cast to uint before
                // the comparison.
                if (values.ToList().Contains((uint)VideoTorchMode.On))
                {
                    Log.Info("Camera supports torch!").Write();
                    return true;
                }
                else
                {
                  Log.Info("Camera does not support torch!").Write();
                  return false;
                }
            }

            Log.Warn("Camera not yet initialized. Unable to determine if torch is supported!").Write();
            return false;
        }

        public bool CameraSupportsAutofocus()
        {
          bool supported = PhotoCaptureDevice.IsFocusSupported(mCameraSettings.CameraSensorLocation);
          if (supported) {
            Log.Info("Camera supports focus!").Write();
          } else {
            Log.Info("Camera does not support focus!").Write();
          }

          return supported;
        }


        public bool TorchState {
          get
          {
            return mTorchState;
          }
          set
          {
            // The bool result of SetTorchState is dropped; when the change fails, the getter keeps
            // its old value.
            SetTorchState(value);
          }
        }

        public bool MacroMode {
          get 
          {
            return mMacroMode;
          }
          set 
          {
            // Like TorchState, failure leaves mMacroMode unchanged and is only logged.
            SetMacroMode(value);
          }
        }

        /// <summary>
        /// mTorchState changes only after the property has been set and autofocus has been
        /// requested, so an exception leaves the stored state unchanged.
        /// </summary>
        private bool SetTorchState(bool on)
        {
          if (!CameraSupportsTorch())
          {
              Log.Info("Camera does not support torch! Cannot change torch state!").Write();
              return false;
          }

          if (mCamera != null)
          {
              try
              {
                  VideoTorchMode torchSetting;
                  if (on)
                    torchSetting = VideoTorchMode.On;
                  else
                    torchSetting = VideoTorchMode.Off;

                  // Modify VideoTorchMode setting
                  mCamera.SetProperty(KnownCameraAudioVideoProperties.VideoTorchMode, torchSetting);

                  // re-perform autofocus as torch state can change focus state
                  PerformAutofocus();

                  mTorchState = on;
                  return true;
              }
              catch (Exception ex)
              {
                  Log.Error("Something went wrong: " + ex.Message).Write();
                  return false;
              }
          }
          
          Log.Warn("Camera not yet initialized. Unable to change torch state!").Write();
          return false;
        }

        private bool SetMacroMode(bool on)
        {
          if (mCamera != null)
          {
              try
              {
                  // True selects the Macro focus range and false selects FullRange.
                  mCamera.SetProperty(KnownCameraGeneralProperties.AutoFocusRange, on ? AutoFocusRange.Macro : AutoFocusRange.FullRange);
                  mMacroMode = on;
                  return true;
              }
              catch (Exception ex)
              {
                  Log.Error("Something went wrong: " + ex.Message).Write();
                  return false;
              }
          }

          Log.Warn("Camera not yet initialized. Unable to change macro mode!").Write();
          return false;
        }

        /// <summary>
        /// Setup Additional Camera Parameters e.g. (FPS and PictureResolution)
        /// </summary>
        /// <param name="camera"></param>
        protected abstract void PrepareCameraParameters(ICameraCaptureDevice camera);

        public bool IsDeviceShaking()
        {
            return mDeviceShaking;
        }

        public void OnTapEvent()
        {
            PerformAutofocus();
        }

        public void PauseFrameGrabbing()
        {
            mFrameGrabbingPaused = true;
        }

        /// <summary>
        /// Any caller clears the pause flag, but only RecognitionCallback also queues an autofocus
        /// on the dispatcher.
        /// </summary>
        public void ResumeFrameGrabbing (ResumeGrabberCaller callerID)
        {
            // whenever callback resumes frame grabbing, perform autofocus after resuming grabbing
            // the idea being that user is definitely waiting to focus the next sample, so focus it!
            mFrameGrabbingPaused = false;
            if (callerID == ResumeGrabberCaller.RecognitionCallback)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => { mFocusManager.DoAutofocus(false); });
            }
        }
  }
}
