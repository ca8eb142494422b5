/*
 * Maps the host content scale factor to a screen class and a fixed portrait size in pixels: 100
 * gives WVGA 480x800, 160 gives WXGA 768x1280 and 150 gives HD 720x1280. Any other scale factor is
 * treated as WVGA. CameraManager passes CurrentResolution to the resolution chooser.
 */
using Windows.Foundation;
using System.Windows;

using Size = Windows.Foundation.Size;

namespace SolnoDor.Hardware
{
    public static class DeviceScreenResolution
    {
        static bool IsWvga
        {
            get
            {
                return (Application.Current.Host.Content.ScaleFactor == 100);
            }
        }

        static bool IsWxga
        {
            get
            {
                return (Application.Current.Host.Content.ScaleFactor == 160);
            }
        }

        static bool IsHD
        {
            get
            {
                return (Application.Current.Host.Content.ScaleFactor == 150);
            }
        }

        public static Resolutions CurrentResolutionClass
        {
            get
            {
                if (IsWvga)
                {
                    return Resolutions.WVGA;
                }
                if (IsWxga)
                {

                    return Resolutions.WXGA;
                }
                if (IsHD)
                {

                    return Resolutions.HD;
                }
                // Unrecognized scale factors fall back to WVGA, so CurrentResolution returns
                // 480x800 for them.
                return Resolutions.WVGA;
            }
        }

        public static Size CurrentResolution
        {
            get
            {
                if (CurrentResolutionClass == Resolutions.WVGA)
                {
                    // Sizes are width by height in portrait, which is why the chooser divides
                    // height by width for its target aspect ratio.
                    return new Size(480, 800);
                }
                else if (CurrentResolutionClass == Resolutions.WXGA)
                {
                    return new Size(768, 1280);
                }
                else if (CurrentResolutionClass == Resolutions.HD)
                {
                    return new Size(720, 1280);
                }
                return Size.Empty;
            }
        }
    }
}
