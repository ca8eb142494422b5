/*
 * Rotates a UI element's render transform to match the page orientation. For the two landscape
 * orientations it turns the element by 90 or -90 degrees and translates it back into view by its
 * height or width. Repeated orientations are ignored. Every other orientation gets
 * PortraitUpRotation with no translation.
 */
using Microsoft.Phone.Controls;
using System.Windows;
using System.Windows.Media;
using SolnoDor.Surface.Orientation;

namespace SolnoDor.Surface
{
    public class OverlayManager : OrientationListener
    {
        private int PortraitUpRotation;
        private int LandscapeLeftRotation = -90;
        private int LandscapeRightRotation = 90;
        private FrameworkElement mDependentElement;
        private PageOrientation lastOrientation;


        /// <summary>
        /// Seeding lastOrientation means a later call with this same orientation returns early and
        /// leaves the element's transform untouched.
        /// </summary>
        public OverlayManager(FrameworkElement uiElement, PageOrientation initialOrientation)
        {
            mDependentElement = uiElement;
            lastOrientation = initialOrientation;
        }

        public void OrientationChanged(PageOrientation orientation)
        {
            if (lastOrientation == orientation)
            {
                Log.Info("Orientation is unchanged").Write();
                return;
            }

            CompositeTransform transform = new CompositeTransform();

            if (orientation == PageOrientation.LandscapeRight)
            {
                transform.Rotation = LandscapeRightRotation;
                // A 90 degree turn about the top-left corner swings the element left of its
                // origin, so shifting right by its height brings it back.
                transform.TranslateX = mDependentElement.Height;
            }
            else if (orientation == PageOrientation.LandscapeLeft)
            {
                transform.Rotation = LandscapeLeftRotation;
                // A -90 degree turn moves the element above its origin, so shifting down by its
                // width restores it.
                transform.TranslateY = mDependentElement.Width;
            }
            else
            {
                transform.Rotation = PortraitUpRotation;
            }
           
            lastOrientation = orientation;
            // A fresh transform replaces the old one, so translations never accumulate across
            // changes.
            mDependentElement.RenderTransform = transform;
        }

        /// <summary>
        /// Reads the host content's actual width and height on each access.
        /// </summary>
        public Size PageSize
        {
            get
            {
                return new Size
                {
                    Width       = Application.Current.Host.Content.ActualWidth,
                    Height      = Application.Current.Host.Content.ActualHeight
                };
            }
        }
    }
}
