/*
 * Receives callbacks from the native recognizer during detection and recognition and turns them
 * into view finder updates, debug statistics and image hand-offs. Callbacks arrive off the UI
 * thread, so every view finder call is posted through Deployment.Current.Dispatcher.BeginInvoke,
 * while the image handlers run directly on the caller's thread. Timing uses the Profiler stack in
 * pairs: OnDetectionStarted pushes and OnDetectedForm pops, and in segmentation mode with
 * statistics OnRecognitionStarted pushes and OnRecognitionFinished pops. Detection text from
 * OnDetectedForm is kept so OnRecognitionFinished can prepend it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using Windows.Foundation;
using SolnoDor.UserControls;
using Point = Windows.Foundation.Point;

namespace SolnoDor.Recognition
{
	public class RecognizerDelegate : PaymentRecognizerDelegate
    {
		private Boolean mIsPaused = false;
		private RecognizerSettings mSettings = null;
		/// <summary>
		/// Volatile because the recognition callbacks write it while IsOcrInProgress may read it
		/// from another thread.
		/// </summary>
		private volatile Boolean mOcrInProgress = false;
		private DispatcherTimer mTimer = null;
		private RecognitionMode mGarteLixMode;
		/// <summary>
		/// Null when the mode is INVALID, and every statistics and debug-text step below is skipped
		/// then.
		/// </summary>
		private GarteLixStatistics mStatistics = null;
		private String mDetectionText = null;
        private IViewFinder mViewFinder;
        private RecognizerImagesCallback mCallback;

        public RecognizerDelegate(IViewFinder viewfinder, RecognizerImagesCallback callback, RecognizerSettings settings) {
			mViewFinder = viewfinder;
			mCallback = callback;
			mSettings = settings;
			// The mode is read once here; setGarteLixSettings later replaces only mSettings, not
			// this mode.
			mGarteLixMode = mSettings.RecognitionMode;
			if (mGarteLixMode != RecognitionMode.INVALID) {
				mStatistics = new GarteLixStatistics();
			}
        }

		public void setGarteLixSettings(RecognizerSettings settings) {
			mSettings = settings;
		}

		public void OnDetectionStarted() {
			Profiler.start();
			if (mStatistics != null) {
				mStatistics.detectionAttempts++;
			}
        }

		public void ReportFailedDetection() {
		    if (mViewFinder != null) {
		        // Resets the view finder target to the FAIL state on the UI thread.
		        Deployment.Current.Dispatcher.BeginInvoke(() =>
		        {
		            mViewFinder.SetDefaultTarget(DetectionStatus.FAIL);
		        });
		    }
		}

		public bool OnDetectedForm(IList<Point> points, DetectionStatus detectionStatus, int uleftIndex) {
			// Pops the time pushed by OnDetectionStarted, or gives -1 if no start is pending.
			var elapsedTime = Profiler.end();
			if (mStatistics != null)
			{
                var sb = new System.Text.StringBuilder(500);
				sb.Append("Last detection time: ");
				sb.Append(elapsedTime);
				sb.Append(" ms\n");
				// Every non-FAIL status counts as successful: with 3 attempts of which 2 did not
				// fail, the text reads "Detections: successful 2 of 3 attempts."
				if (detectionStatus != DetectionStatus.FAIL) {
					mStatistics.successfulDetections++;
				}
				sb.Append("Detections: successful ");
				sb.Append(mStatistics.successfulDetections);
				sb.Append(" of ");
				sb.Append(mStatistics.detectionAttempts);
				sb.Append(" attempts.\n");
				// In OCR mode the text is shown at once; otherwise it is stored for
				// OnRecognitionFinished to prepend in segmentation mode.
				if (mViewFinder != null && mGarteLixMode == RecognitionMode.OCR)
				{
				    Deployment.Current.Dispatcher.BeginInvoke(() =>
				    {
                        mViewFinder.DisplayDebugStatus(sb.ToString());
				    });
				} else {
					mDetectionText = sb.ToString();
				}
			}

			if (detectionStatus == DetectionStatus.FAIL) {
				return false;
			}

			if (mViewFinder != null) {
                // Passes for any status in OCR mode; in other modes only the listed statuses
                // update the view finder.
                if (((mGarteLixMode != RecognitionMode.OCR) && (detectionStatus == DetectionStatus.SUCCESS || detectionStatus == DetectionStatus.CROPPED || detectionStatus == DetectionStatus.CROPPED_AND_DEWARPED || detectionStatus == DetectionStatus.PARTIAL || detectionStatus == DetectionStatus.SUCCESS_FINISHED_LAST_SIDE)) || mGarteLixMode == RecognitionMode.OCR)
                {
                    if (detectionStatus == DetectionStatus.CROPPED || detectionStatus == DetectionStatus.CROPPED_AND_DEWARPED)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            mViewFinder.SetDefaultTarget(detectionStatus);
                            mViewFinder.SetPointSet(points);
                        });
                    }
                    else if (points != null)
                    {
                        // Expects at least four points ordered upper-left, upper-right,
                        // lower-left, lower-right; Point is a struct, so the values are copied
                        // before the posted lambda runs.
                        Point uleft = points[0];
                        Point uright = points[1];
                        Point lleft = points[2];
                        Point lright = points[3];

                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            mViewFinder.SetNewTarget(uleft, uright, lleft, lright, uleftIndex, detectionStatus);
                        });
                    }
                    else
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            mViewFinder.SetDefaultTarget(detectionStatus);
                        });
                    }
				}
			}

			// OCR mode never reports a usable form; elsewhere only SUCCESS, CROPPED and
			// CROPPED_AND_DEWARPED return true, so PARTIAL and SUCCESS_FINISHED_LAST_SIDE update
			// the view finder but return false.
			if (mGarteLixMode == RecognitionMode.OCR) {
				return false;
			}

		    return detectionStatus == DetectionStatus.SUCCESS || detectionStatus == DetectionStatus.CROPPED 
                || detectionStatus == DetectionStatus.CROPPED_AND_DEWARPED;
		}

		public void PublishProgress(Int32 progress) {
		}

		private void mTimer_Tick(System.Object sender, EventArgs e)
        {
			if (mTimer != null) {
				mTimer.Stop ();
				mTimer = null;
			}
		}

        /// <summary>
        /// Reports the flag set by SetPaused; the bridge sets it false in Initialize and true in
        /// Terminate.
        /// </summary>
        public Boolean ShouldRecognitionStop()
        {
			return mIsPaused;
        }

        public void OnRecognitionStarted()
        {
	        mOcrInProgress = true;
			if (mStatistics != null && mGarteLixMode == RecognitionMode.SEGMENTATION) {
				// Pushes only when statistics are on in segmentation mode, matching the
				// Profiler.end call inside the segmentation branch below.
				Profiler.start();
			}
        }

        public void OnRecognitionFinished(RecognitionData paymentData)
        {
	        mOcrInProgress = false;
			if (mStatistics != null) {
				// Only non-null data whose IsValid is true counts.
				if (paymentData != null && paymentData.IsValid) {
					mStatistics.successfulRecognitions++;
				}
                if (mGarteLixMode == RecognitionMode.SEGMENTATION) {
                    var sb = new System.Text.StringBuilder(500);
					if (mDetectionText != null) {
						sb.Append(mDetectionText);
						sb.Append("\n");
					}
					sb.Append("Last recognition time: ");
					// Pops the time pushed by OnRecognitionStarted under the same statistics and
					// segmentation condition.
					sb.Append(Profiler.end());
					sb.Append(" ms\n");
					sb.Append("Recognitions: successful ");
					sb.Append(mStatistics.successfulRecognitions);
					sb.Append(" of ");
					// Successful detections are the denominator: after 2 successful detections and
					// 1 valid result the line reads "Recognitions: successful 1 of 2 attempts."
					sb.Append(mStatistics.successfulDetections);
					sb.Append(" attempts.");
					if (mViewFinder != null) {
				        Deployment.Current.Dispatcher.BeginInvoke(() =>
				        {
                            mViewFinder.DisplayDebugStatus(sb.ToString());
				        });
					}
				}
			}
        }

        public void OnDisplayOcrResult(OcrResult ocrResult)
        {
	        // A null result is dropped without touching the view finder.
	        if (mViewFinder != null && ocrResult != null) {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    mViewFinder.DisplayOcrResult(ocrResult);
                });
			}
        }

        public void SetPaused(Boolean isPaused)
        {
	        this.mIsPaused = isPaused;
        }

        public Boolean IsOcrInProgress()
        {
	        return mOcrInProgress;
        }

         /// <summary>
         /// These image handlers run on the calling thread, not the dispatcher, and do nothing when
         /// no callback was given.
         /// </summary>
         public void ShowImageOriginal(PaymentRecognizerImage image) {
		    if (mCallback!= null) {
				mCallback.HandleOriginalImage(image);
		    }
		}

		public void ShowImageSuccessfulScan (PaymentRecognizerImage image) {
		    if (mCallback != null) {
		        mCallback.HandleSuccessfulImage(image);
		    }
		}
		
		public void ShowImageDewarped (PaymentRecognizerImage image){
			if (mCallback != null) {
				mCallback.HandleDewarpedImage(image);
			}
		}
    }

	/// <summary>
	/// Plain counters that are only ever incremented; nothing in this file resets them.
	/// </summary>
	class GarteLixStatistics {
	    public int detectionAttempts;
	    public int successfulDetections;
	    public int successfulRecognitions;
	}
}
