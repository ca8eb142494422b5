// Stand-in for the native GarteLix recognition engine: a camera frame as BGRA bytes.
namespace SolnoDor
{
    public class PaymentRecognizerImage
    {
        private byte[] mData;
        private int mWidth;
        private int mHeight;

        /// <summary>
        /// data holds width * height pixels of 4 bytes each, in the order B, G, R, A.
        /// </summary>
        public PaymentRecognizerImage(byte[] data, int width, int height)
        {
            mData = data;
            mWidth = width;
            mHeight = height;
        }

        public byte[] GetImageData()
        {
            return mData;
        }

        public int GetImageWidth()
        {
            return mWidth;
        }

        public int GetImageHeight()
        {
            return mHeight;
        }

        public int GetImageChannels()
        {
            return 4;
        }

        public int GetImageStride()
        {
            return mWidth * 4;
        }
    }
}
