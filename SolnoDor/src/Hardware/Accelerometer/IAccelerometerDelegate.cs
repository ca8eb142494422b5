/*
 * Callback contract told when shaking starts and when it stops.
 */
namespace SolnoDor.Hardware.Accelerometer
{
    public interface IAccelerometerDelegate
    {
        void OnShakingStarted();
        void OnShakingStopped();
    }
}
