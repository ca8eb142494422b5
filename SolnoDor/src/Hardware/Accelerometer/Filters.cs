/*
 * Provides two implementations of IAccelerometerFilter, each taking raw samples through
 * AddAcceleration and exposing its current estimate as X, Y and Z. The high-pass filter keeps a
 * per-axis exponential moving average and reports each sample minus that average, so a steady
 * component such as gravity fades and only changes remain. The low-pass filter reports the latest
 * sample as its estimate.
 */
namespace SolnoDor.Hardware.Accelerometer {
    public class HighPassAccelerometerFilter : IAccelerometerFilter {
        /// <summary>
        /// High-passed output per axis, rewritten on every AddAcceleration call.
        /// </summary>
        private float estimatedX;
        private float estimatedY;
        private float estimatedZ;
        /// <summary>
        /// Running low-pass averages start at zero, so the first samples are only partly absorbed
        /// and the high-pass output starts near the raw reading.
        /// </summary>
        private float lowPassX;
        private float lowPassY;
        private float lowPassZ;

        // internal filter parameters
        private float filterConstant;
        private float samplePeriod;
        /// <summary>
        /// Multiplier applied to the sample period to get the second term of the filter constant's
        /// denominator.
        /// </summary>
        private float tauFactor; // timeConstant / delayConstant

        /// <summary>
        /// Constructor.
        /// </summary>
        public HighPassAccelerometerFilter(float samplePeriod, float tauFactor) {
            this.samplePeriod = samplePeriod;
            this.tauFactor = tauFactor;

            float tSamp = samplePeriod;
            float tVar = this.samplePeriod * this.tauFactor;
            // Because tVar is samplePeriod times tauFactor, the constant works out to 1 / (1 +
            // tauFactor) for any nonzero period; for example, tauFactor 2 gives 1/3.
            this.filterConstant = tSamp / (tSamp + tVar);
        }

        #region IAccelerometerFilter Members

        public float X {
            get { return this.estimatedX; }
        }

        public float Y {
            get { return this.estimatedY; }
        }

        public float Z {
            get { return this.estimatedZ; }
        }

        /// <summary>
        /// With filterConstant 1/3 and a first x of 9.8, lowPassX becomes 3.27 and estimatedX
        /// becomes 6.53; later equal readings pull the average toward 9.8 and the estimate toward
        /// zero.
        /// </summary>
        public void AddAcceleration(float x, float y, float z) {
            // filter acceleration
            this.lowPassX = (x * this.filterConstant) + (this.lowPassX * (1.0f - this.filterConstant));
            this.lowPassY = (y * this.filterConstant) + (this.lowPassY * (1.0f - this.filterConstant));
            this.lowPassZ = (z * this.filterConstant) + (this.lowPassZ * (1.0f - this.filterConstant));
            
            // high pass filter
            this.estimatedX = x - this.lowPassX;
            this.estimatedY = y - this.lowPassY;
            this.estimatedZ = z - this.lowPassZ;
        }

        /// <summary>
        /// Recomputes the constant with the same formula as the constructor; keep the two in step
        /// if either one changes.
        /// </summary>
        public void SetSamplePeriod(float periodInSeconds) {
            this.samplePeriod = periodInSeconds;

            float tSamp = samplePeriod;
            float tVar = this.samplePeriod * this.tauFactor;
            this.filterConstant = tSamp / (tSamp + tVar);
        }

        #endregion
    }

    public class LowPassAccelerometerFilter : IAccelerometerFilter {
        private float x_;
        private float y_;
        private float z_;

        // internal filter parameters
        private float filterConstant_;

        /// <summary>
        /// Constructor.
        /// </summary>
        public LowPassAccelerometerFilter(float sampleRate, float cutOffFrequency) {
            // transform to time domain
            float deltaT = 1.0f / sampleRate;
            float rc = 1.0f / cutOffFrequency;

            filterConstant_ = deltaT / (deltaT + rc);
        }

        #region IAccelerometerFilter Members

        /// <summary>
        /// Gets the estimated X accel.
        /// </summary>
        /// <value>The X accel.</value>
        public float X {
            get { return x_; }
        }

        public float Y {
            get { return y_; }
        }

        public float Z {
            get { return z_; }
        }

        /// <summary>
        /// Stores the reading unchanged, so X, Y and Z always return the most recent sample.
        /// </summary>
        public void AddAcceleration(float x, float y, float z) {
            x_ = x;
            y_ = y;
            z_ = z;
        }

        public void SetSamplePeriod(float periodInSeconds) {
        }

        #endregion
    }
}
