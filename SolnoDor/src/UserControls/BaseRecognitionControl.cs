using System;
using System.Collections.Generic;
using Microsoft.Phone.Controls;
using SolnoDor.Hardware.Camera;
using SolnoDor.Recognition;

using Windows.Phone.Media.Capture;
using Windows.Foundation;
using SolnoDor;

namespace SolnoDor.UserControls
{
    /// <summary>
    /// Abstract class that represents everything needed for control to support Windows image recognition
    /// </summary>
    public abstract class BaseRecognitionControl : BaseCameraControl, IViewFinder, RecognizerImagesCallback
    {
        #region Delegates

        public delegate void DisplayDebugStatusEventHandler(string text);
        public delegate void DisplayDefaultTargetEventHandler(DetectionStatus detectionStatus);
        public delegate void DisplayMessageEventHandler(ViewfinderMessage message);
        public delegate void DisplayNewTargetEventHandler(Point uleft, Point uright, Point lleft, Point lright, DetectionStatus detectionStatus);
        public delegate void DisplayOcrResultEventHandler(OcrResult result);
        public delegate void DisplayPointSetEventHandler(IList<Point> points);
        public delegate void ShakingStartedDelegate();

        #endregion Delegates

        #region Private Fields

        // member variables
        private NativeRecognizerBridge mNativeRecognizer;
        private int[] mImgDataInt;

        /// <summary>
        /// Callback to receive events from the native recognizer.
        /// </summary>
        private RecognizerDelegate mRecognizerDelegate;

        /// <summary>
        /// Current region of interest
        /// </summary>
        private Rect mROI;

        #endregion Private Fields

        #region Template Interface

        // Template Methods

        /// <summary>
        /// Event handler for shaking
        /// </summary>
        public sealed override void OnShakingStarted()
        {
            // With no subscriber the shaking start is ignored.
            if (OnShakingStartedEvent != null)
            {
                OnShakingStartedEvent();
            }
        }

        /// <summary>
        /// Event handler for stopping shaking
        /// </summary>
        public sealed override void OnShakingStopped()
        {
            if (mNativeRecognizer != null)
            {
                // Stopping shaking discards any partial recognition state gathered while the
                // device moved.
                mNativeRecognizer.Reset();
            }

        }

        #endregion

        #region Protected Methods

        // Protected Methods

        /// <summary>
        /// Whether scanning is currently paused
        /// </summary>
        protected bool IsScanningPaused
        {
            get;
            set;
        }

        /// <summary>
        /// Resumes scanning after scanning has been paused
        /// </summary>
        public void ResumeScanning()
        {
            // Calling this when scanning is not paused does nothing.
            if (IsScanningPaused == true)
            {
                // Steps run in order: clear recognizer state, show the default FAIL target,
                // restart frame grabbing, and then prepare the recognizer for the next frame.
                ResetRecognitionState();
                SetDefaultTarget(DetectionStatus.FAIL);
                ResumeFrameGrabbing(Hardware.Camera.ResumeGrabberCaller.RecognitionCallback);
                PrepareForNextRecognition();
                IsScanningPaused = false;
            }
        }

        /// <summary>
        /// Pauses scanning
        /// </summary>
        protected void PauseScanning()
        {
            // The flag is set before grabbing pauses, so a frame callback that is already running
            // sees the pause and does not queue the frame.
            IsScanningPaused = true;
            PauseFrameGrabbing();
            SetDefaultTarget(DetectionStatus.FAIL);
        }

        /// <summary>
        /// Resets recognition state and recognition info
        /// </summary>
        protected void ResetRecognitionState()
        {
            // Signal the native recognizer to reset
            if (mNativeRecognizer != null)
            {
                mNativeRecognizer.Reset();
            }
        }

        /// <summary>
        /// Prepares the object for the next recognition.
        /// </summary>
        protected void PrepareForNextRecognition()
        {
            // Clearing the pause flag here lets the next camera frame go to the recognizer.
            IsScanningPaused = false;

            if (mNativeRecognizer != null)
            {
                mNativeRecognizer.PrepareForNextRecognition();
            }
        }


        #endregion

        #region Viewfinder Interface
        public void SetROI(Rect roi)
        {
            // The ROI is kept even without a recognizer, because TransformPointCoordinateROI reads
            // it.
            mROI = roi;
            if (mNativeRecognizer != null)
            {
                mNativeRecognizer.SetROI(roi);
            }
        }
        #endregion

        #region Camera callback
        public sealed override void OnCameraFrameAvailable(ICameraCaptureDevice device, bool isFrameSharp)
        {
            // A null recognizer or a paused scan still resumes frame grabbing, so the preview
            // keeps running and frames arrive again when scanning continues.
            if (mNativeRecognizer == null || IsScanningPaused)
            {
                ResumeFrameGrabbing(ResumeGrabberCaller.PreviewCallback);
                return;
            }

            if (mNativeRecognizer.State == RecognizerState.Ready)
            {
                int width = (int)device.PreviewResolution.Width;
                int height = (int)device.PreviewResolution.Height;

                // The pixel buffer is allocated once, sized from the first preview resolution
                // seen, and reused for every later frame; for 640x480 it holds 307200 ints.
                if (mImgDataInt == null)
                    mImgDataInt = new int[width * height];

                // FrameInfo is built over the same buffer that GetPreviewBufferArgb fills on the
                // next line, so it carries this frame's pixels when queued.
                FrameInfo info = new FrameInfo(null, mImgDataInt, ImageFormat.BGRA8888, width, height, isFrameSharp, IsDeviceShaking);

                // NOTE: Preview buffer is in BGRA8888 = ARGB32 = AARRGGBB
                device.GetPreviewBufferArgb(mImgDataInt);
                // Grabbing is not resumed on this path; once a frame is queued, grabbing stays
                // paused until it is resumed from elsewhere.
                mNativeRecognizer.QueueRecognition(info);
                return;
            }

            // The recognizer is not Ready, so this frame is dropped and grabbing resumes without
            // queuing anything.
            ResumeFrameGrabbing(ResumeGrabberCaller.PreviewCallback);
        }
        #endregion

        #region Recognition timeout
        /// <summary>
        /// Starts the recognition timeout of the native recognizer
        /// </summary>
        protected void StartRecognitionTimeout()
        {
            if (mNativeRecognizer != null)
            {
                mNativeRecognizer.StartRecognitionTimeout();
            }
        }
        #endregion

        #region Event definition

        /// <summary>
        /// Notifies viewfinder about certain shaking events
        /// </summary>
        public event ShakingStartedDelegate OnShakingStartedEvent;

        #endregion Event definition

        #region Viewfinder Interface

        /// <summary>
        /// Method for displaying debug status text
        /// </summary>
        /// <param name="text"></param>
		public void DisplayDebugStatus(String text)
		{
			if (OnDisplayDebugStatus != null)
			{
				OnDisplayDebugStatus(text);
			}
		}

        /// <summary>
        /// Event for displaying debug status text.
        /// </summary>
        public event DisplayDebugStatusEventHandler OnDisplayDebugStatus;


        /// <summary>
        /// Method for displaying the target scan message.
        /// </summary>
        /// <param name="msg"></param>
        public void DisplayMessage(ViewfinderMessage msg)
        {
            if (OnDisplayMessage != null)
            {
                OnDisplayMessage(msg);
            }
        }

        /// <summary>
        /// Event for displaying the target scan message.
        /// </summary>
        public event DisplayMessageEventHandler OnDisplayMessage;

        /// <summary>
        /// Event for OCR result.
        /// </summary>
        public event DisplayOcrResultEventHandler OnDisplayOcrResult;
        /// <summary>
        /// Method for displaying OCR result.
        /// </summary>
        /// <param name="result"></param>
        public void DisplayOcrResult(OcrResult result)
        {
            if (OnDisplayOcrResult != null)
            {
                OnDisplayOcrResult(result);
            }
        }

        /// <summary>
        /// Event for setting default quadrilateral.
        /// </summary>
        public event DisplayDefaultTargetEventHandler OnDisplayDefaultTarget;
        /// <summary>
        /// Method for setting default quadrilateral.
        /// </summary>
        /// <param name="detectionStatus"></param>
        public void SetDefaultTarget(DetectionStatus detectionStatus)
        {
            // With no subscriber the default target change is dropped.
            if (OnDisplayDefaultTarget != null)
            {
                OnDisplayDefaultTarget(detectionStatus);
            }
        }

        /// <summary>
        /// Event for drawing recognition quad.
        /// </summary>
        public event DisplayNewTargetEventHandler OnDisplayNewTarget;

        /// <summary>
        /// Method that properly converts the coordinates to current viewfinder state (orientation + position)
        /// </summary>
        /// <param name="original">Relative position of point in image from [0.0, 1.0]</param>
        /// <returns>Point relative to the upper left corner of the control</returns>
        private Point ConvertPointCoordinate(Point original)
        {
            double x = 0.0;
            double y = 0.0;
            if (PageOrientation == PageOrientation.PortraitUp)
            {
                // In PortraitUp the axes swap: the image X maps to screen Y and the image Y to
                // screen X. With (0.25, 0.5), zero margins and an 800x480 control, the result is x
                // = 240, y = 200.
                y = MarginTop + original.X * (ActualHeight - MarginTop - MarginBottom);
                x = MarginLeft + original.Y * (ActualWidth - MarginLeft - MarginRight);
            }
            else if (PageOrientation == PageOrientation.LandscapeLeft)
            {
                x = MarginLeft + original.X * (ActualWidth - MarginLeft - MarginRight);
                // LandscapeLeft flips the vertical axis, so relative Y 0.0 lands at the bottom
                // margin edge.
                y = MarginTop + (1 - original.Y) * (ActualHeight - MarginTop - MarginBottom);
            }
            else if (PageOrientation == PageOrientation.LandscapeRight)
            {
                // LandscapeRight flips the horizontal axis instead, so relative X 0.0 lands at the
                // right margin edge.
                x = MarginLeft + (1 - original.X) * (ActualWidth - MarginLeft - MarginRight);
                y = MarginTop + original.Y * (ActualHeight - MarginTop - MarginBottom);
            }

            // Any other orientation leaves x and y at 0.0, so every point maps to the control's
            // upper left corner.
            return new Point(x, y);
        }

        /// <summary>
        /// Transforms point from relative image coordinates to previewImage coordinates
        /// </summary>
        /// <param name="original">Relative position of point in image from [0.0, 1.0]</param>
        /// <returns>Absolute point in PreviewImage coordinate system</returns>
        public Point TransformPointCoordinateRelative(Point original)
        {
            return ConvertPointCoordinate(original);
        }

        /// <summary>
        /// Transforms point from image pixel coordinates to previewImage coordinates
        /// </summary>
        /// <param name="original">Absolute pixel position of point in image</param>
        /// <returns>Absolute point in PreviewImage coordinate system</returns>
        public Point TransformPointCoordinateAbsolute(Point original)
        {
            // Pixel positions are scaled to [0.0, 1.0] by the current preview size first; (320,
            // 240) in a 640x480 preview becomes (0.5, 0.5).
            return ConvertPointCoordinate(new Point(
                original.X / CurrentPreviewSize.Width, 
                original.Y / CurrentPreviewSize.Height));
        }

        public Point TransformPointCoordinateROI(Point original)
        {
            // The point's X is built from mROI.Top plus original.Y over the preview width, and its
            // Y from mROI.Left plus original.X over the preview height, before the orientation
            // mapping.
            return ConvertPointCoordinate(new Point(
                                            mROI.Top + (original.Y / CurrentPreviewSize.Width), 
                                            mROI.Left + (original.X / CurrentPreviewSize.Height)));
        }

        /// <summary>
        /// Set new target to be displayed in viewfinder
        /// </summary>
        /// <param name="uleft">Upper left quad corner</param>
        /// <param name="uright">Upper right quad corner</param>
        /// <param name="lleft">Lower left quad corner</param>
        /// <param name="lright">Lower right quad corner</param>
        /// <param name="uleftIndex">Which quad corner is upper left</param>
        /// <param name="detectionStatus">Status of current recognition</param>
        public void SetNewTarget(Point uleft, Point uright, Point lleft, Point lright, int uleftIndex, DetectionStatus detectionStatus)
        {
            // Corner points are mapped to control coordinates here, so subscribers receive screen
            // positions and not relative image positions.
            if (OnDisplayNewTarget != null)
            {
                OnDisplayNewTarget(ConvertPointCoordinate(uleft),
                    ConvertPointCoordinate(uright),
                    ConvertPointCoordinate(lleft),
                    ConvertPointCoordinate(lright),
                    detectionStatus);
            }
        }

        /// <summary>
        /// Event for drawing recognition points
        /// </summary>
        public event DisplayPointSetEventHandler OnDisplayPointSet;

        /// <summary>
        /// Sets new set of points to be displayed in viewfinder
        /// </summary>
        /// <param name="points">List of points to be displayed</param>
        public void SetPointSet(IList<Point> points)
        {
            if (OnDisplayPointSet != null)
            {
                // Points are passed through unconverted, in whatever coordinates the caller
                // supplied.
                OnDisplayPointSet(points);
            }
        }

        #endregion

        /// <summary>
        /// Handles native initialization.
        /// </summary>
        /// <param name="initialOrientation"></param>
        private void InitializeNative(PageOrientation initialOrientation)
        {
            Log.Debug("Initializing native recognizer").Write();

            RecognizerSettings settings = OnCreateRecognizerSettings();
            // A null settings object stops initialization with an exception before the native
            // recognizer is touched.
            if (settings == null)
            {
                // ASSERT: never expect settings to be null
                throw new InvalidOperationException("Cannot have null recognizer settings returned from OnCreateRecognizerSettings");
            }

            // Always create new native recognition delegate
            mRecognizerDelegate = new RecognizerDelegate(this, this, settings);
            
            // Get native recognizer instance
            mNativeRecognizer = NativeRecognizerBridge.GetInstance();

            // Native initialization (with recognition type settings). Will initialize only if new settings are different from existing settings.
            if (!settings.Equals(mNativeRecognizer.Settings))
            {
                Log.Info("Settings changed, reinitializing native recognizer").Write();
                // Terminate and wait for previous initialization to complete
                if (mNativeRecognizer.IsInitialized)
                {
                    // The previous native session is terminated and waited on synchronously before
                    // the new settings are assigned and Initialize runs.
                    mNativeRecognizer.Terminate().Wait();
                }

                mNativeRecognizer.Settings = settings;
                mNativeRecognizer.Initialize();
            }

            // Create a new callback for native recognizer
            mNativeRecognizer.Callback = OnCreateRecognitionCallback();

            // Set new delegate to live native recognizer
            mNativeRecognizer.Delegate = mRecognizerDelegate;
            
            // Pass orientation to native recognizer
            mNativeRecognizer.SetScreenOrientation(initialOrientation);

            // Prepare for next recognition
            mNativeRecognizer.Reset();
            // Reset followed by PrepareForNextRecognition leaves the recognizer cleared and
            // scanning unpaused before any frame arrives.
            PrepareForNextRecognition();
        }

        public sealed override void OrientationChanged(PageOrientation orientation)
        {
            // If the recognizer is initialized, set the screen orientation
            if (mNativeRecognizer != null)
            {
                // Orientation changes before initialization are not stored here; the initial
                // orientation is passed in InitializeNative instead.
                mNativeRecognizer.SetScreenOrientation(orientation);
            }
        }

        /// <summary>
        /// Initializes the native recognizer and then the control
        /// </summary>
        /// <param name="initialPageOrientation"></param>
        /// <see cref="OnCreateRecognitionCallback" />
        public sealed override void InitializeControl(PageOrientation initialPageOrientation)
        {
            // The native recognizer is initialized before the base control, so it already exists
            // when the base starts delivering camera frames.
            InitializeNative(initialPageOrientation);
            base.InitializeControl(initialPageOrientation);
        }

        /// <summary>
        /// Terminates the control
        /// </summary>
        public sealed override void TerminateControl()
        {
            base.TerminateControl();
            if (mNativeRecognizer != null)
            {
                // The shared recognizer lets go of this control; InitializeNative installs a new
                // callback and delegate.
                mNativeRecognizer.Callback = null;
                mNativeRecognizer.Delegate = null;
            }
        }

        /// <summary>
        /// Must never return null; InitializeNative throws on null settings.
        /// </summary>
        protected abstract RecognizerSettings OnCreateRecognizerSettings();
        /// <summary>
        /// Called on every initialization, so each initialization installs a fresh callback on the
        /// shared native recognizer.
        /// </summary>
        protected abstract RecognitionCallback OnCreateRecognitionCallback();


        #region RecognizerImagesCallback implementation
        /// <summary>
        /// NOTE: Method is called from native recognizer thread and UI thread as well
        /// </summary>
        /// <param name="image"></param>
        public virtual void HandleSuccessfulImage(PaymentRecognizerImage image)
        {
        }

        /// <summary>
        /// NOTE: Method is called from native recognizer thread and UI thread as well
        /// </summary>
        /// <param name="image"></param>
        public virtual void HandleOriginalImage(PaymentRecognizerImage image)
        {
        }

        /// <summary>
        /// NOTE: Method is called from native recognizer thread and UI thread as well
        /// </summary>
        /// <param name="image"></param>
        public virtual void HandleDewarpedImage(PaymentRecognizerImage image)
        {
        }
        #endregion
    }
}
