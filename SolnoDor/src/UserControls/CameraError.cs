/*
 * Names camera failures: no camera at location, not ready, small preview, unsupported.
 */
namespace SolnoDor.UserControls
{
     public enum CameraError
    {
        NoCameraAtSelectedSensorLocation,
        CameraNotReady,
        PreviewSizeTooSmall,
        NotSupported,
    }
}
