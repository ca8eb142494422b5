using Microsoft.Phone.Controls;

namespace SolnoDor.Surface.Orientation
{
    /// <summary>
    /// Implemented by the brush and overlay managers to react to page rotation.
    /// </summary>
    public interface OrientationListener
    {
        void OrientationChanged(PageOrientation orientation);
    }
}
