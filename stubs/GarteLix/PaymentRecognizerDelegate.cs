// Stand-in for the native GarteLix recognition engine: the callbacks it makes while recognizing.
using System.Collections.Generic;

namespace SolnoDor
{
    public interface PaymentRecognizerDelegate
    {
        void OnDetectionStarted();

        void ReportFailedDetection();

        /// <summary>
        /// points are relative image coordinates in the order upper-left, upper-right,
        /// lower-left, lower-right (null on failure). Returning false stops the recognition.
        /// </summary>
        bool OnDetectedForm(IList<Windows.Foundation.Point> points, DetectionStatus detectionStatus, int uleftIndex);

        void PublishProgress(int progress);

        bool ShouldRecognitionStop();

        void OnRecognitionStarted();

        void OnRecognitionFinished(RecognitionData data);

        void SetPaused(bool isPaused);

        void ShowImageOriginal(PaymentRecognizerImage image);

        void ShowImageSuccessfulScan(PaymentRecognizerImage image);

        void ShowImageDewarped(PaymentRecognizerImage image);
    }
}
