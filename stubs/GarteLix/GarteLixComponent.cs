// Stand-in for the native GarteLix recognition engine: the component the recognizer bridge drives.
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace SolnoDor
{
    /// <summary>
    /// The stand-in cannot read images: what is in front of the camera is set as text in Scene,
    /// and every frame is "recognized" as that expression inside the ROI.
    /// </summary>
    public class GarteLixComponent
    {
        private static volatile string mScene;

        private GarteLixEnvironment mEnvironment;
        private RecognizerSettings mSettings;
        private ScreenOrientation mOrientation = ScreenOrientation.Portrait;
        private Rect mROI = new Rect(0, 0, 1, 1);

        public event Action<Level, string> LogMessage;

        /// <summary>
        /// The expression in front of the camera, in the engine's prefix form
        /// (e.g. "add(const(1);const(2))"); null or empty means nothing recognizable.
        /// </summary>
        public static string Scene
        {
            get { return mScene; }
            set { mScene = value; }
        }

        public GarteLixLibraryInfo Initialize(GarteLixEnvironment environment, RecognizerSettings settings)
        {
            mEnvironment = environment;
            mSettings = settings;

            Action<Level, string> log = LogMessage;
            if (log != null)
            {
                log(Level.Info, string.Format("GarteLix stand-in {0} initialized with {1} resources", global::GarteLixComponent.LibraryInfo.BuildVersion, GarteLixResourceManager.Count));
            }

            GarteLixLibraryInfo info = new GarteLixLibraryInfo();
            info.LibrarySuccessfultInitialized = true;
            info.ErrorList = "";
            return info;
        }

        public void Terminate()
        {
            mSettings = null;
        }

        public void ResetRecognizers()
        {
        }

        public void SetOrientation(ScreenOrientation o)
        {
            mOrientation = o;
        }

        public void SetROI(Rect roi)
        {
            mROI = roi;
        }

        /// <summary>
        /// Writes "[log] tag file:line member: message" to standard error.
        /// </summary>
        public static void WriteLogMessage(Level level, string memberName, string fileName, int lineNo, string message)
        {
            string tag;
            switch (level)
            {
                case Level.Verbose: tag = "V"; break;
                case Level.Debug: tag = "D"; break;
                case Level.Info: tag = "I"; break;
                case Level.Warn: tag = "W"; break;
                case Level.Error: tag = "E"; break;
                case Level.WTF: tag = "WTF"; break;
                case Level.Trace: tag = "T"; break;
                default: tag = "TT"; break;
            }
            Console.Error.WriteLine("[log] {0} {1}:{2} {3}: {4}", tag, fileName, lineNo, memberName, message);
        }

        /// <summary>
        /// Recognizes one camera frame: reports the ROI corners as the detected form, shows the
        /// frame, then reads Scene as the expression found inside the ROI.
        /// </summary>
        public IList<RecognitionData> Recognize(byte[] imageDataByte, int[] imageDataInt, ImageFormat format, int width, int height, bool isSharp, bool wasInMotion, bool unused, PaymentRecognizerDelegate recognizerDelegate)
        {
            List<RecognitionData> results = new List<RecognitionData>();
            string scene = mScene;
            Rect roi = mROI;
            if (recognizerDelegate == null)
            {
                return results;
            }

            recognizerDelegate.OnDetectionStarted();
            if (string.IsNullOrEmpty(scene))
            {
                recognizerDelegate.ReportFailedDetection();
                recognizerDelegate.OnDetectedForm(null, DetectionStatus.FAIL, 0);
                return results;
            }

            // Relative image coordinates: X runs down the screen (ROI top/bottom) and Y across it
            // (ROI left/right), as the viewfinder reads them.
            List<Point> points = new List<Point>();
            points.Add(new Point(roi.Top, roi.Left));
            points.Add(new Point(roi.Top, roi.Right));
            points.Add(new Point(roi.Bottom, roi.Left));
            points.Add(new Point(roi.Bottom, roi.Right));
            if (!recognizerDelegate.OnDetectedForm(points, DetectionStatus.SUCCESS, 0))
            {
                return results;
            }

            PaymentRecognizerImage image = new PaymentRecognizerImage(ToBgra(imageDataByte, imageDataInt, width, height), width, height);
            recognizerDelegate.ShowImageOriginal(image);
            if (recognizerDelegate.ShouldRecognitionStop())
            {
                return results;
            }

            recognizerDelegate.OnRecognitionStarted();
            MathResult result = new MathResult(scene);
            // The whole ROI in frame pixels, measured from its corner: x across the ROI (frame
            // height), y down the ROI (frame width).
            result.Box = new Rect(0, 0, roi.Width * height, roi.Height * width);
            result.Size = result.Box.Height / 2;
            result.Equals = new Point(result.Box.Right, result.Box.Top + result.Box.Height / 2);

            MathRecognitionData data = new MathRecognitionData(new MathResult[] { result });
            recognizerDelegate.OnRecognitionFinished(data);
            if (data.IsValid)
            {
                recognizerDelegate.ShowImageSuccessfulScan(image);
            }
            results.Add(data);
            return results;
        }

        /// <summary>
        /// ARGB ints (one per pixel) when given, else Y800 gray bytes, as BGRA bytes.
        /// </summary>
        private static byte[] ToBgra(byte[] imageDataByte, int[] imageDataInt, int width, int height)
        {
            int count = Math.Max(0, width * height);
            byte[] bgra = new byte[count * 4];
            for (int i = 0; i < count; i++)
            {
                if (imageDataInt != null && i < imageDataInt.Length)
                {
                    int argb = imageDataInt[i];
                    bgra[i * 4] = (byte)argb;
                    bgra[i * 4 + 1] = (byte)(argb >> 8);
                    bgra[i * 4 + 2] = (byte)(argb >> 16);
                    bgra[i * 4 + 3] = (byte)(argb >> 24);
                }
                else if (imageDataInt == null && imageDataByte != null && i < imageDataByte.Length)
                {
                    byte gray = imageDataByte[i];
                    bgra[i * 4] = gray;
                    bgra[i * 4 + 1] = gray;
                    bgra[i * 4 + 2] = gray;
                    bgra[i * 4 + 3] = 255;
                }
            }
            return bgra;
        }
    }
}
