/*
 * Rotates and scales the VideoBrush that shows the camera preview so it suits the brush holder for
 * the current page orientation. The holder size is turned portrait-shaped once, at construction,
 * and every later ratio is taken against it. Each orientation change builds a CompositeTransform
 * that pivots at the brush center, picks a scale from the preview mode, and assigns it to the
 * brush's RelativeTransform. A repeated orientation is ignored.
 */
using Microsoft.Phone.Controls;
using System;
using System.Windows;
using System.Windows.Media;
using SolnoDor.Surface.Orientation;
using SolnoDor.UserControls;

namespace SolnoDor.Surface
{
    public class CameraBrushManager : OrientationListener
    {
        private int LandscapeLeftRotation;
        /// <summary>
        /// Preview Width is always paired with holder Height and preview Height with holder Width,
        /// because the preview is rotated relative to the holder.
        /// </summary>
        private Windows.Foundation.Size mPreviewSize;
        private PageOrientation mLastOrientation;
        private CameraPreviewScale mPreviewScale;
        private VideoBrush mVideoBrush;
        private readonly int PortraitUpRotation = 90;
        private readonly int LandscapeRightRotation = 180;
        private Size mBrushHolderSize;

        /// <summary>
        /// If the holder is wider than tall its sides are swapped, so 800x480 is stored as 480x800;
        /// all scale ratios rely on width never exceeding height.
        /// </summary>
        public CameraBrushManager(Windows.Foundation.Size previewSize, VideoBrush videoBrush, Size brushHolderSize, CameraPreviewScale scale)
        {
            mPreviewSize = previewSize;
            mVideoBrush = videoBrush;
            // Starting from None means the first OrientationChanged call applies a transform
            // unless it is itself passed None.
            mLastOrientation = PageOrientation.None;
            mPreviewScale = scale;

            if (brushHolderSize.Width > brushHolderSize.Height)
            {
                mBrushHolderSize = new Size(brushHolderSize.Height, brushHolderSize.Width);
            }
            else
            {
                mBrushHolderSize = brushHolderSize; 
            }

            Log.Info("Brush holder size is {0}x{1}", mBrushHolderSize.Width, mBrushHolderSize.Height).Write();
        }

        /// <summary>
        /// Orientations other than LandscapeRight, LandscapeLeft and PortraitUp leave transform
        /// null, and that null is still assigned to the brush and recorded as the last orientation.
        /// </summary>
        public void OrientationChanged(PageOrientation orientation)
        {
            if (mLastOrientation == orientation)
            {
                Log.Info("Orientation is unchanged").Write();
                return;
            }

            CompositeTransform transform = null;

            if (orientation == PageOrientation.LandscapeRight)
            {
                // Uniform takes the smaller ratio so the whole preview fits, and any other mode
                // takes the larger so the holder is covered. Example: holder 480x800 and preview
                // 640x480 give horizontal 800/640 = 1.25 and vertical 480/480 = 1.0, so the scale
                // is 1.0 for Uniform and 1.25 otherwise.
                double horizontal = PageSize.Height / mPreviewSize.Width;
                double vertical = PageSize.Width / mPreviewSize.Height;
                double scale = (mPreviewScale == CameraPreviewScale.Uniform) ? Math.Min(vertical, horizontal) : Math.Max(vertical, horizontal);

                // Center 0.5,0.5 is in the brush's relative coordinates, so rotation and scaling
                // pivot at the middle of the preview.
                transform = new CompositeTransform()
                {
                    CenterX = 0.5,
                    CenterY = 0.5,
                    Rotation = LandscapeRightRotation,
                    ScaleX = scale,
                    ScaleY = scale
                };
            }
            else if (orientation == PageOrientation.LandscapeLeft)
            {
                double horizontal = PageSize.Height / mPreviewSize.Width;
                double vertical = PageSize.Width / mPreviewSize.Height;
                double scale = (mPreviewScale == CameraPreviewScale.Uniform) ? Math.Min(vertical, horizontal) : Math.Max(vertical, horizontal);

                transform = new CompositeTransform()
                {
                    CenterX = 0.5,
                    CenterY = 0.5,
                    Rotation = LandscapeLeftRotation,
                    ScaleX = scale,
                    ScaleY = scale
                };
            }
            else if (orientation == PageOrientation.PortraitUp)
            {
                double vertical = PageSize.Width / mPreviewSize.Height;
                double horizontal = PageSize.Height / mPreviewSize.Width;
                double scale = (mPreviewScale == CameraPreviewScale.Uniform) ? Math.Min(vertical, horizontal) : Math.Max(vertical, horizontal);

                // Because of the 90 degree turn, the holder's aspect ratio is folded into each
                // axis: with a 480x800 holder and scale 1.0, ScaleX is 0.6 and ScaleY is about
                // 1.667.
                double scaleX = PageSize.Width / PageSize.Height * scale;
                double scaleY = PageSize.Height / PageSize.Width * scale;

                transform = new CompositeTransform()
                {
                    CenterX = 0.5,
                    CenterY = 0.5,
                    Rotation = PortraitUpRotation,
                    ScaleX = scaleX,
                    ScaleY = scaleY
                };
            }

            Log.Info("Orientation changed to {0}", orientation).Write();

            // The orientation is stored only once the transform is ready, so the early return
            // compares against the orientation most recently applied.
            mLastOrientation = orientation;
            mVideoBrush.RelativeTransform = transform; // this line causes the
            // viewfinder to change size when the orientation changes
        }

        /// <summary>
        /// Alias for the portrait-shaped holder size used by every ratio in this class.
        /// </summary>
        private Size PageSize
        {
            get
            {
                return mBrushHolderSize;
            }
        }

        /// <summary>
        /// Returns Width when the holder-width ratio is smaller than the holder-height ratio, and
        /// Height otherwise, including when they are equal.
        /// </summary>
        private Filled FilledPage
        {
            get
            {
                double y = PageSize.Height/mPreviewSize.Width;
                double x = PageSize.Width/mPreviewSize.Height;

                if (x<y)
                {
                    return Filled.Width;
                }
                else
                {
                    return Filled.Height;
                }
            }
        }

        private enum Filled
        {
            Width = 0,
            Height
        }       
    }   
}
