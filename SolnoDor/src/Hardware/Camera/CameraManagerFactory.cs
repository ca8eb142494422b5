/*
 * Builds a camera manager for the device: it creates an accelerometer manager with a high-pass
 * filter sampled at 12 Hz and pairs it with an autofocus manager or a still focus manager,
 * depending on whether the device has autofocus. Both paths return a VideoCameraManager.
 */
using System;

using SolnoDor.Hardware;
using SolnoDor.Hardware.Accelerometer;
using SolnoDor.Hardware.Camera.Focus;

namespace SolnoDor.Hardware.Camera
{
  /// <summary>
  /// A factory class for returning the appropriate camera manager
  /// </summary>
  public class CameraManagerFactory
  {
    /// <summary>
    /// 1000 / 12 gives about 83.33 ms between accelerometer samples.
    /// </summary>
    private static readonly float ACCELEROMETER_SAMPLE_PERIOD = 1000.0f/12f; // 1000[ms] / 12[Hz] -> 12Hz is the desired accelerometer refresh rate

    private DeviceManager mDeviceManager;

    public CameraManagerFactory (DeviceManager deviceManager)
    {
        mDeviceManager = deviceManager;
        if (mDeviceManager == null) {
            throw new ArgumentException ("Device manager cannot be null!");
        }
    }
    
    public CameraManager CreateCameraManager (ICameraDelegate cameraDelegate, AutofocusStatusView afStatusView, CameraSettings additionalSettings)
    {
      // Each call makes a new accelerometer manager, so managers built by separate calls share no
      // accelerometer state.
      AccelerometerManager accelerometerManager = new AccelerometerManager (new HighPassAccelerometerFilter (ACCELEROMETER_SAMPLE_PERIOD, 1.0f), 
                                                                            ACCELEROMETER_SAMPLE_PERIOD);

      if (mDeviceManager.DeviceHasAutofocus ()) {
        return new VideoCameraManager (accelerometerManager, new AutoFocusManager (afStatusView), cameraDelegate, additionalSettings);
      } else {
        // VideoCameraManager can also swap in a StillFocusManager itself when the sensor reports
        // no focus support.
        return new VideoCameraManager (accelerometerManager, new StillFocusManager (), cameraDelegate, additionalSettings); // fall back to no solution
      }
    }
  }
}
