/*
 * Holds camera configuration as plain mutable properties with no validation. Any value set is
 * stored and returned as is, including zero, negative or null. The defaults are false for each
 * flag, 2000 for the largest photo dimension and 230400 pixels for the smallest video resolution.
 */
using SolnoDor.Hardware.Accelerometer;
using Windows.Phone.Media.Capture;

namespace SolnoDor.Hardware.Camera {
	public class CameraSettings {
		/// <summary>
		/// Minimum allowed video resolution. If we should use video resolution, this is experimentally determined value that ensures that
		/// the OCR and barcode scanning will be successful.
		/// </summary>
		private int minAllowedVideoResolution = 230400; // 230400 = 480 x 480

		/// <summary>
		/// The three flags have no initializer, so each starts false.
		/// </summary>
		private bool shouldAlwaysUseHighResolution;
		/// <summary>
		/// Only the default is set here; this class never checks the value against the video
		/// resolution or any other setting.
		/// </summary>
		private int maxAllowedPhotoDimension = 2000;
		private bool optimizeForBarcode;
		private bool autofocusRequired;
		/// <summary>
		/// Null until assigned; this class only stores the delegate and never calls it.
		/// </summary>
		private IAccelerometerDelegate slaveAccelerometerDelegate;
		private CameraSensorLocation cameraSensorLocation;

		public bool ShouldAlwaysUseHighResolution {
			get { return shouldAlwaysUseHighResolution; }
			set { shouldAlwaysUseHighResolution = value; }
		}

		public bool OptimizeForBarcode {
			get { return optimizeForBarcode; }
			set { optimizeForBarcode = value; }
		}

		public bool AutofocusRequired {
			get { return autofocusRequired; }
			set { autofocusRequired = value; }
		}
		
		public int MinAllowedVideoResolution {
			get { return minAllowedVideoResolution; }
			set { minAllowedVideoResolution = value; }
		}

		public int MaxAllowedPhotoDimension {
			get { return maxAllowedPhotoDimension; }
			set { maxAllowedPhotoDimension = value; }
		}

		public IAccelerometerDelegate SlaveAccelerometerDelegate {
			get { return slaveAccelerometerDelegate; }
			set { slaveAccelerometerDelegate = value; }
		}

		public CameraSensorLocation CameraSensorLocation {
			get { return cameraSensorLocation; }
			set { cameraSensorLocation = value; }
		}
	}
}
