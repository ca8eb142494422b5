namespace SolnoDor.Hardware.Accelerometer {
    using System;
    using Microsoft.Devices.Sensors;

    /// <summary>Manages accelerometer events and filters out device shaking.</summary>
    public class AccelerometerManager {
        /// <summary>Area of maximum acceleration measured with accelerometer while the device is still.</summary>
        private static float accelerometerMoveThreshold = 0.1f;
        /// <summary>
        /// Readings above the move threshold put the manager into the shaking state, and only
        /// readings below this much lower value take it out again. The gap keeps the state from
        /// flipping on every small reading.
        /// </summary>
        private static float accelerometerStopThreshold = 0.01f;

        /// <summary>Time period factor used when calculating exponential sample period of the accelerometer.</summary>
        private static float samplePeriodForgetFactor = 0.66f;
        
        /// <summary>Filter used to filter accelerometer readings.</summary>
        private IAccelerometerFilter accelerometerFilter_;

        /// <summary>Accelerometer delegate. Only one delegate is possible, since this is the actual accelerometer manager.</summary>
        private IAccelerometerDelegate accelerometerDelegate_;

        /// <summary>Sample period of the accelerometer in milliseconds.</summary>
        private float samplePeriodMs;

        /// <summary>True if the accelerometer has been started.</summary>
        private bool accelerometerStarted;

        /// <summary>The device accelerometer.</summary>
        private Accelerometer accelerometer;

        /// <summary>True if the device is currently shaking.</summary>
        private volatile bool shaking_ = true;

        /// <summary>Tick count of the last sensor reading, or -1 if there was none.</summary>
        private long lastSensorReadTimestamp = -1L;

        /// <summary>
        /// Constructor.
        /// </summary>
        public AccelerometerManager(IAccelerometerFilter filter, float samplePeriodMs) {
            // The filter must not be null. Every reading and the AbsoluteAcceleration property
            // read it without a check.
            this.accelerometerFilter_ = filter;
            this.accelerometer = new Accelerometer();
            this.samplePeriodMs = samplePeriodMs;
        }

        /// <summary>Sets the accelerometer delegate.</summary>
        /// <param name="accelerometerDelegate">The accelerometer delegate.</param>
        public void SetAccelerometerDelegate(IAccelerometerDelegate accelerometerDelegate) {
            this.accelerometerDelegate_ = accelerometerDelegate;
        }

        /// <summary>Starts the accelerometer.</summary>
        public void StartAccelerometer() {
            // On devices without an accelerometer nothing starts, no delegate call is made, and
            // IsPhoneShaking keeps its current value, which is true at construction.
            if (Accelerometer.IsSupported) {
                // A fresh sensor object is created on each start, so any handler attached earlier
                // stays on the old instance.
                this.accelerometer = new Accelerometer();

                // Update period is specified in milliseconds
                this.accelerometer.TimeBetweenUpdates = TimeSpan.FromMilliseconds(samplePeriodMs);
                
                this.accelerometer.Start();

                this.accelerometerStarted = true;
                // The handler is attached after Start, and a new sensor is created on each start,
                // so one instance never has the handler twice.
                this.accelerometer.CurrentValueChanged +=
                    new EventHandler<SensorReadingEventArgs<AccelerometerReading>>(accelerometer_CurrentValueChanged);

                // assume device stopped. If it doesn't stop, device moving event will be fired
                // imediatelly and device will be placed in shaking state
                this.shaking_ = false;
                // SetAccelerometerDelegate must be called before StartAccelerometer. The delegate
                // is used here without a null check.
                this.accelerometerDelegate_.OnShakingStopped();
            }
        }

        /// <summary>Stops the accelerometer.</summary>
        public void StopAccelerometer() {
            if (this.accelerometer != null && this.accelerometerStarted) {
                this.accelerometer.Stop();
                this.accelerometerStarted = false;
            }
        }

        /// <summary>Gets a value indicating whether the phone is shaking.</summary>
        /// <value>True if the phone is shaking, false if not.</value>
        public bool IsPhoneShaking {
            get { return this.shaking_; }
        }

        /// <summary>
        /// This forces the shaking state without a reading, and the delegate must already be set.
        /// Only a later reading below the stop threshold clears the state again.
        /// </summary>
        public void StartShaking() {
            this.shaking_ = true;

            // send event only to master accelerometer
            this.accelerometerDelegate_.OnShakingStarted();
        }

        /// <summary>Gets the absolute value of the acceleration.</summary>
        /// <value>The absolute acceleration.</value>
        private float AbsoluteAcceleration {
            get {
                float x = this.accelerometerFilter_.X;
                float y = this.accelerometerFilter_.Y;
                float z = this.accelerometerFilter_.Z;

                // This is the Euclidean length of the filtered vector. For example, (0.06, 0.08,
                // 0) gives 0.1, which is not above the move threshold.
                return (float)Math.Sqrt(x * x + y * y + z * z);
            }
        }

        private bool HasDeviceMoved {
            // This only checks while the device is still, so OnShakingStarted fires once per
            // transition and not on every noisy reading.
            get { return !this.shaking_ && this.AbsoluteAcceleration > accelerometerMoveThreshold; }
        }

        private bool HasDeviceStopped {
            // This only checks while the device is shaking, so OnShakingStopped fires once per
            // transition.
            get { return this.shaking_ && this.AbsoluteAcceleration < accelerometerStopThreshold; }
        }

        /// <summary>
        /// The first reading after construction has no earlier timestamp, so the sample period
        /// update is skipped and the constructor value is kept.
        /// </summary>
        private void accelerometer_CurrentValueChanged(object sender, SensorReadingEventArgs<AccelerometerReading> e) {
            // Sample period = time since last accelerometer event
            // Update sample period which is input to accelerometer filter

            if (this.lastSensorReadTimestamp >= 0) {
                // get sample sensor reading time and update sample period
                long samplePeriodTicks = Environment.TickCount - this.lastSensorReadTimestamp;
                
                // keep the low period which is retrieved
                samplePeriodMs = samplePeriodMs * samplePeriodForgetFactor + 
                    samplePeriodTicks * (1 - samplePeriodForgetFactor);

                // set sample period to filter. Filter works with seconds, so convert to seconds
                this.accelerometerFilter_.SetSamplePeriod(samplePeriodMs / 1000);
            }

            // add acceleration
            Microsoft.Xna.Framework.Vector3 acceleration = e.SensorReading.Acceleration;
            // The filter is updated before the state checks, so the move and stop tests see this
            // reading.
            this.accelerometerFilter_.AddAcceleration(acceleration.X, acceleration.Y, acceleration.Z);

            // Readings between the stop and move thresholds change nothing, and the current state
            // is kept.
            if (this.HasDeviceMoved) {
                // do it only if it hasn't been set
                this.shaking_ = true;

                // send event only to master accelerometer
                this.accelerometerDelegate_.OnShakingStarted();
            }
            else if (this.HasDeviceStopped) {
                this.shaking_ = false;

                // send event only to master accelerometer
                this.accelerometerDelegate_.OnShakingStopped();
            }

            // TickCount is in milliseconds, so the difference above matches samplePeriodMs. For
            // example, 20 ms times 0.66 plus 30 ms times 0.34 gives 23.4 ms.
            this.lastSensorReadTimestamp = Environment.TickCount;
        }
    }
}
