/*
 * Picks camera sizes by scoring them: GetOptimalPreviewResolution rates each preview size by how
 * far its aspect ratio and pixel count are from targets taken from the screen, and
 * GetCaptureResolutionBasedOnPreviewResolution then picks the capture size whose aspect ratio is
 * closest to that preview. Sizes below 480x480 pixels in area score as unusable.
 */
using System;
using System.Collections.Generic;
using Windows.Foundation;
using System.Diagnostics;
using SolnoDor.Hardware;

namespace SolnoDor.Hardware.Camera.Strategy
{
    class CameraResolutionChooser
    {
        /// <summary>
        /// 480 * 480 = 230,400 pixels. It is compared against area, not against each side.
        /// </summary>
        protected int mMinAllowedVideoPreviewResolution = 480 * 480; // minimum 480x480 pixels

        public CameraResolutionChooser()
        {
        }

        /**
         * Returns "nearest" capture resolution which has "nearest" aspect ratio to preview resolution
         */
        public Size GetCaptureResolutionBasedOnPreviewResolution(Size previewResolution, IReadOnlyList<Size> captureResolutions)
        {
            // Ties keep the earlier candidate because the comparison is strict, and pixel count is
            // ignored. Example: with a 1280x720 preview (1.778), 3264x1836 (1.778) beats 3264x2448
            // (1.333). An empty list returns Size.Empty.
            double targetAsp = previewResolution.Width / previewResolution.Height;
            Size bestFit = Size.Empty;
            double minAspDiff = double.PositiveInfinity;

            foreach (Size candidate in captureResolutions)
            {
                double candAsp = candidate.Width / candidate.Height;
                double curAspDiff = Math.Abs(targetAsp - candAsp);
                if (curAspDiff < minAspDiff)
                {
                    bestFit = candidate;
                    minAspDiff = curAspDiff;
                }
            }

            return bestFit;
        }

        /**
         * Calculates which resolution is best for preview, given the device screen resolution
         * and the available preview resolutions.
         */
        public Size GetOptimalPreviewResolution(Size deviceResolution, IReadOnlyList<Size> previewResolutions)
        {
            Size bestFit = Size.Empty;
            double minCompatibility = double.PositiveInfinity;
            // Height over width of a portrait screen, compared later with width over height of a
            // landscape preview size; 480x800 gives 800 / 480 = 1.667.
            double targetAspectRatio = deviceResolution.Height / deviceResolution.Width;
            // 48 * 48 * 900 = 2,073,600 pixels.
            double targetNumPixels = 48 * 48 * 900;
            
            Log.Debug("Choosing best resolution for device resolution {0}x{1}", deviceResolution.Width, deviceResolution.Height).Write();
            Log.Verbose("Target AR is: {0}", targetAspectRatio).Write();
            Log.Verbose("Target number of pixels are: {0}", targetNumPixels).Write();

            // select size with most optimal compatibility
            foreach(Size sz in previewResolutions)
            {
                Log.Verbose("Examining preview resolution {0}x{1}", sz.Width, sz.Height).Write();
                
                // if the width is not multiple of 4, skip it
                if ((sz.Width % 4) == 0)
                {
                  double sizeCompatibility = CalcSizeCompatibility(sz, targetAspectRatio, targetNumPixels);
                  if (sizeCompatibility < minCompatibility)
                  {
                      minCompatibility = sizeCompatibility;
                      bestFit = sz;
                  }

                  Log.Verbose("Compatibility for preview size {0}x{1} is {2}", sz.Width, sz.Height, sizeCompatibility).Write();
                }
            }

            Log.Info("Best size chosen is {0}x{1}", bestFit.Width, bestFit.Height).Write();
            return bestFit;
        }

        private double CalcSizeCompatibility(Size size, double targetAspectRatio, double targetNumPixels)
        {
            if (!isResolutionSupported(size))
            {
                return double.PositiveInfinity; 
            }

            // Example for a 480x800 screen: 1280x720 gives |1.778 - 1.667| * 1100 = 122.2 plus
            // |921,600 / 2,073,600 - 1| * 1200 = 666.7, about 788.9; 640x480 gives 366.7 + 1022.2
            // = 1388.9, so the lower score, 1280x720, wins.
            double aspectRatio = size.Width / size.Height;
            double aspectRatioPenalty = Math.Abs(aspectRatio - targetAspectRatio);

            double numPixels = size.Width * size.Height;
            double numPixelsPenalty = Math.Abs( numPixels / targetNumPixels - 1);

            const double ASP_RATIO_PENALTY_WEIGHT = 1100;
            const double NUM_PIXELS_PENALTY_WEIGHT = 1200;
            return numPixelsPenalty * NUM_PIXELS_PENALTY_WEIGHT + aspectRatioPenalty * ASP_RATIO_PENALTY_WEIGHT;
        }

        /**
         * Checks if given resolution is supported by this application:
         *  The following checks are made:
         *    - minimum required resolution
         *    - resolution specific for device -> this overrides the minimum resolution rule
         */
         protected bool isResolutionSupported(Size size)
         {
            Size hardcodedMinSize = new Size();
            
            // Example: 320x240 = 76,800 is below 230,400, so it is accepted only if it equals
            // hardcodedMinSize.
            bool isResolutionHighEnough = size.Height * size.Width >= mMinAllowedVideoPreviewResolution;
            bool resolutionSpecificForDevice = !hardcodedMinSize.IsEmpty && hardcodedMinSize == size;

            Log.Verbose("Resolution {0}x{1}: resolution high enough: {2}, resolution specific for device: {3}", 
                                     size.Width, size.Height, isResolutionHighEnough, resolutionSpecificForDevice).Write();

            // one of the exceptions
            if (!isResolutionHighEnough)
            { 
                return resolutionSpecificForDevice;
            }

            return true;
        }
     }
}
