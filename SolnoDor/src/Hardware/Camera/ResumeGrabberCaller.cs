/*
 * Identifies which callback, preview or recognition, asks to resume the grabber.
 */
namespace SolnoDor.Hardware.Camera
{
    public enum ResumeGrabberCaller
    {
        PreviewCallback,
        RecognitionCallback
    }
}
