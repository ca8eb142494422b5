using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Windows.Foundation;
using Windows.Phone.Media.Capture;
using SolnoDor;
using SolnoDor.Hardware.Camera;
using SolnoDor.Recognition;

namespace SolnoDor.UserControls.GarteLix
{
    /// <summary>
    /// Interaction logic for GarteLixControl.xaml
    /// </summary>
    public sealed partial class GarteLixControl : BaseRecognitionControl
    {
        /// <summary>
        /// Receives recognizer results, which may arrive on the camera thread. Each result is
        /// marshalled to the UI thread before the control or the host's handlers are touched.
        /// </summary>
        private class GarteLixRecognitionCallback : RecognitionCallback
        {
            // parent control
            private GarteLixControl mGarteLixControl;
            
            // constructor
            public GarteLixRecognitionCallback(GarteLixControl control)
            {
                mGarteLixControl = control;
            }

            #region IRecognitionCallback Members

            public void OnRecognitionDone(IList<RecognitionData> dataList)
            {
                Log.Debug("On recognition done").Write();
                // Pause scanning before dispatching to the UI thread, so no further frames are
                // processed while this result is handled.
                mGarteLixControl.IsScanningPaused = true;

                if ( mGarteLixControl.GarteLixSettings.RecognitionMode == RecognitionMode.SingleScan )
                {
                    // there is certain chance that this result is received
                    // from camera thread. To avoid problems with Dispatcher
                    // BeginInvoke blocking in such cases, execute block within
                    // simple delegate
                    Deployment.Current.Dispatcher.BeginInvoke(delegate()
                    {
                        Boolean hasPartialResult = dataList.Any(rd => !rd.IsEmpty && !rd.IsValid);
                        if (hasPartialResult)
                        {
                            mGarteLixControl.StartRecognitionTimeout();
                        }
                        // This is also true for an empty list, because All over no elements
                        // returns true. In
                        // that case the result is reported as invalid and scanning resumes without
                        // handing anything to the host.
                        Boolean noneValid = dataList.All(rd => !rd.IsValid);
                        if (noneValid)
                        {
                            HandleInvalidRecognition(dataList);
                            
                            // resume frame grabber
                            mGarteLixControl.ResumeFrameGrabbing(ResumeGrabberCaller.RecognitionCallback);
                            // Grabbing must resume before the control prepares for the next
                            // recognition, or no new frames would reach the recognizer.
                            mGarteLixControl.PrepareForNextRecognition();
                        }
                        else
                        {
                            HandleSuccessfulRecognition(dataList);
                        }
                    });
                }
                else
                {
                    // there is certain chance that this result is received
                    // from camera thread. To avoid problems with Dispatcher
                    // BeginInvoke blocking in such cases, execute block within
                    // simple delegate
                    Deployment.Current.Dispatcher.BeginInvoke(delegate()
                    {
                        // In continuous mode a valid result goes to the host's scan-done handlers.
                        // Then recognition state is reset and frame grabbing resumes so the next
                        // slip can be scanned.
                        if (dataList.Any(rd => rd.IsValid))
                        {
                            HandleSuccessfulRecognition(dataList);
                        }
                        mGarteLixControl.ResetRecognitionState();

                        // resume frame grabber
                        mGarteLixControl.ResumeFrameGrabbing(ResumeGrabberCaller.RecognitionCallback);
                        mGarteLixControl.PrepareForNextRecognition();
                    });
                }
            }

            public void OnRecognitionDoneWithTimeout(IList<RecognitionData> dataList)
            {
                Log.Debug("On recognition done with timeout").Write();
                mGarteLixControl.IsScanningPaused = true;

                // dispatch task on UI thread
                Deployment.Current.Dispatcher.BeginInvoke(delegate()
                {
                    // After a timeout, one valid entry is enough to treat the whole scan as
                    // successful and report it.
                    Boolean hasValidResult = dataList.Any(rd => rd.IsValid);
                    if (hasValidResult)
                    {
                        HandleSuccessfulRecognition(dataList);
                    }
                    else // hasValidResult == false
                    {
                        // A non-empty list with no valid entry counts as a partial scan. Both
                        // branches still call HandleScanningDone, so the host is always notified
                        // after a timeout, even with an empty list.
                        if (dataList.Count > 0) // there is partial recognition
                        {
                            mGarteLixControl.DisplayMessage(ViewfinderMessage.PartialRecognition);

                            // call scan done delegates
                            mGarteLixControl.HandleScanningDone(dataList);
                        }
                        else
                        {
                            mGarteLixControl.DisplayMessage(ViewfinderMessage.NoRecognition);

                            // call scan done delegates
                            mGarteLixControl.HandleScanningDone(dataList);
                        }
                    }
                });
            }

            #endregion

            #region Helpers

            // helper method for successfull recognition handling
            protected void HandleSuccessfulRecognition(IList<RecognitionData> dataList)
            {
                Log.Debug("Successful recognition").Write();
                // set the message on the viewfinder to inform user about it
                mGarteLixControl.DisplayMessage(ViewfinderMessage.FullRecognition);

                // call scan done delegates
                mGarteLixControl.HandleScanningDone(dataList);
            }

            // helper method for invalid recognition handling
            protected void HandleInvalidRecognition(IList<RecognitionData> dataList)
            {
                Log.Debug("Invalid recognition").Write();
                mGarteLixControl.HandleScanningInvalid(dataList);
            }

            #endregion
        }

        public delegate void ScanningDoneEventHandler(RecognitionData data);
        public delegate void ScanningDoneMultipleEventHandler(IList<RecognitionData> dataList);
        public delegate void ScanningDoneInvalid();
        public delegate void OnRecognizerImageHandler(PaymentRecognizerImage image);

        /// <summary>
        /// Events use explicit add and remove accessors over these private delegates, so raising
        /// them is done only through the Handle methods below.
        /// </summary>
        private ScanningDoneEventHandler mScanningDone;
        private ScanningDoneMultipleEventHandler mScanningDoneMultiple;
        private ScanningDoneInvalid mScanningDoneInvalid;
        private OnRecognizerImageHandler mOnSuccessfulImage;
        private OnRecognizerImageHandler mOnOriginalImage;

        public event ScanningDoneEventHandler OnScanningDone
        {
            add { mScanningDone += value; }
            remove { mScanningDone -= value; }
        }

        public event ScanningDoneMultipleEventHandler OnScanningDoneMultiple
        {
            add { mScanningDoneMultiple += value; }
            remove { mScanningDoneMultiple -= value; }
        }

        public event ScanningDoneInvalid OnScanningDoneInvalid
        {
            add { mScanningDoneInvalid += value; }
            remove { mScanningDoneInvalid -= value; }
        }

        public event OnRecognizerImageHandler OnSuccessfulScanImage
        {
            add { mOnSuccessfulImage += value; }
            remove { mOnSuccessfulImage -= value; }
        }

        public event OnRecognizerImageHandler OnOriginalImage
        {
            add { mOnOriginalImage += value; }
            remove { mOnOriginalImage -= value; }
        }

        /// <summary>
        /// Raised only if the host subscribed to OnSuccessfulScanImage; otherwise the image is
        /// dropped.
        /// </summary>
        public sealed override void HandleSuccessfulImage(PaymentRecognizerImage image)
        {
            if (mOnSuccessfulImage != null)
            {
                mOnSuccessfulImage(image);
            }
        }

        /// <summary>
        /// Raised only if the host subscribed to OnOriginalImage; otherwise the image is dropped.
        /// </summary>
        public sealed override void HandleOriginalImage(PaymentRecognizerImage image)
        {
            if (mOnOriginalImage != null)
            {
                mOnOriginalImage(image);
            }
        }

        /// <summary>
        /// Dewarped images are not exposed to the host through any event of this control.
        /// </summary>
        public sealed override void HandleDewarpedImage(PaymentRecognizerImage image)
        {
            // do nothing
        }

        private void HandleScanningInvalid( IList<RecognitionData> dataList )
        {
            if (mScanningDoneInvalid != null)
            {
                Log.Debug("Raising OnScanningDoneInvalid event").Write();
                // The invalid event carries no data. The list is accepted here but never
                // forwarded.
                mScanningDoneInvalid();
            }
        }

        private void HandleScanningDone( IList<RecognitionData> dataList )
        {
            // The settings choose which event fires. Subscribers to the other event are never
            // called. This reads mRecognizerSettings directly, so it must be set before results
            // arrive; OnCreateRecognizerSettings ensures that.
            if (mRecognizerSettings.AllowMultipleScanResults)
            {
                if (mScanningDoneMultiple != null)
                {
                    Log.Debug("Raising OnScanningDoneMultiple event").Write();
                    mScanningDoneMultiple(dataList);
                }
            }
            else
            {
                if (mScanningDone != null)
                {
                    Log.Debug("Raising OnScanningDone event").Write();
                    // In single-result mode only the first entry is passed on. A null or empty
                    // list hands null to the subscribers, so handlers must accept null.
                    mScanningDone(dataList != null && dataList.Count > 0 ? dataList[0] : null);
                }
            }
        }

        #region Constructor

        public GarteLixControl()
        {
            InitializeComponent();
        }

        #endregion

        #region Instance methods and fields

        private RecognizerSettings mRecognizerSettings;

        /// <summary>
        /// Assign before recognition starts. If this is left null, defaults are created when the
        /// settings are first requested.
        /// </summary>
        public RecognizerSettings GarteLixSettings 
        { 
            get { return this.mRecognizerSettings; } 
            set { this.mRecognizerSettings = value; } 
        }

        #endregion

        #region BaseRecognitionControl override methods

        protected sealed override RecognizerSettings OnCreateRecognizerSettings()
        {
            // A null setting is replaced with defaults that enable every available recognizer. The
            // created object is stored, so GarteLixSettings returns it afterwards.
            if (mRecognizerSettings == null)
            {
                Log.Warn("RecognizerSettings is null! Will use default values").Write();
                mRecognizerSettings = new RecognizerSettings();
                mRecognizerSettings.UseAllAvailableRecognizers();
            }
            return mRecognizerSettings;
        }

        /// <summary>
        /// Returning true makes the autofocus feature a requirement for the camera. This matches
        /// AutofocusRequired in the camera settings below.
        /// </summary>
        protected sealed override bool RequireAutofocusFeature()
        {
            // camera is required to have autofocus feature
            return true;
        }

        /// <summary>
        /// Uses the back camera, because slips are held away from the user.
        /// </summary>
        protected sealed override CameraSettings OnCreateCameraSettings()
        {
            // create and pass camera settings, we need autofocus feature
            CameraSettings cameraSettings = new CameraSettings
            {
                AutofocusRequired = true,
                CameraSensorLocation = CameraSensorLocation.Back
            };

            return cameraSettings;
        }

        protected sealed override RecognitionCallback OnCreateRecognitionCallback()
        {
            // A new callback is created on each request, bound to this control instance.
            return new GarteLixRecognitionCallback(this);
        }

        #endregion
    }
}
