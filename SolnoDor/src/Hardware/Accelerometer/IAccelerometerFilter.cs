/*
 * Takes acceleration samples and a sample period, exposing the resulting X, Y and Z values.
 */
namespace SolnoDor.Hardware.Accelerometer
{
    public interface IAccelerometerFilter
    {
	    float X { get ; }
        float Y { get; }
        float Z { get; }
            
	    void SetSamplePeriod(float periodInSeconds);
	    void AddAcceleration(float x, float y, float z);
    }
}
