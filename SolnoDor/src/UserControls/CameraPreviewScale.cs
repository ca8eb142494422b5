/*
 * Chooses whether the camera preview fits inside its holder or fills it.
 */
namespace SolnoDor.UserControls
{
    public enum CameraPreviewScale
    {
        Uniform,
        UniformToFill
    }
}
