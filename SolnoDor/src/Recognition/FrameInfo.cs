/*
 * Bundles one camera frame with its pixel buffers, size, format, sharpness flag and motion flag.
 * Every value is fixed by the constructor and exposed through read-only properties.
 */
namespace SolnoDor.Recognition {
    public class FrameInfo {
        private int imgWidth_;
        private int imgHeight_;
        private ImageFormat imageFormat_;

        private bool imageSharp_;
        private bool isDeviceMoving_;

        /// <summary>
        /// Both buffers are kept by reference, not copied, so later writes by the caller into
        /// either array show through ImageDataByte or ImageDataInt. Neither is checked for null.
        /// </summary>
        private byte[] imageDataByte;
        private int[] imageDataInt;

        public FrameInfo(byte[] imageDataByte, int[] imageDataInt, ImageFormat imageFormat, int imageWidth, int imageHeight, bool isFrameSharp, bool isDeviceMoving) {
            this.imageDataByte = imageDataByte;
            this.imageDataInt = imageDataInt;

            this.imgWidth_ = imageWidth;
            this.imgHeight_ = imageHeight;
            this.imageFormat_ = imageFormat;
            this.imageSharp_ = isFrameSharp;
            this.isDeviceMoving_ = isDeviceMoving;
        }

        public byte[] ImageDataByte {
            get { return imageDataByte; }
        }

        public int[] ImageDataInt {
            get { return imageDataInt; }
        }

        public int Width {
            get { return imgWidth_; }
        }

        public int Height {
            get { return imgHeight_; }
        }

        public ImageFormat Format {
            get { return imageFormat_; }
        }

        public bool IsSharp {
            get { return imageSharp_; }
        }

        /// <summary>
        /// Returns the isDeviceMoving value given at construction under another name.
        /// </summary>
        public bool WasInMotion {
            get { return isDeviceMoving_; }
        }
    }
}
