/*
 * Hosts a camera viewfinder in a phone user control: a grid holds one canvas painted by a video
 * brush for the preview and a second canvas above it for overlays. Camera setup runs in two
 * stages. InitializeControl checks device support and records the orientation, and the camera is
 * created at once if the control already has a render size, otherwise on the next ArrangeOverride
 * while a device manager exists but no camera manager does. Once the preview starts, a brush
 * manager and an overlay manager join the orientation listener list, so every later
 * PageOrientation change reaches them and the preview margins are recalculated. Failures go to
 * OnCameraError subscribers, or to a message box when none are attached, and TerminateControl
 * closes the camera and undoes the listener and tap registrations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using SolnoDor.Hardware;
using SolnoDor.Hardware.Camera;
using SolnoDor.Hardware.Camera.Focus;
using SolnoDor.Surface;
using SolnoDor.Surface.Orientation;
using Windows.Phone.Media.Capture;
using System.Windows.Input;

namespace SolnoDor.UserControls
{
    /// <summary>
    /// Subclasses supply RequireAutofocusFeature, OnCreateCameraSettings and
    /// OnCameraFrameAvailable. The control passes itself twice to the camera manager factory and
    /// also registers as its own first orientation listener, so its virtual OrientationChanged runs
    /// on every change.
    /// </summary>
    public abstract class BaseCameraControl : UserControl, AutofocusStatusView, ICameraDelegate, SolnoDor.Hardware.Accelerometer.IAccelerometerDelegate, OrientationListener
    {
        

        // Managers
        private CameraManager mCameraManager;
        private CameraBrushManager mCameraBrushManager;
        private CameraSettings mCameraSettings;
        private CameraPreviewScale mCameraPreviewScale;
        private DeviceManager mDeviceManager;
        
        // overlays, panels and canvases
        private OverlayManager mOverlayManager;

        /// <summary>
        /// Filled in registration order: this control first, then the brush manager after the
        /// preview starts, then the overlay manager from InitializeCanvas. It stays null in the
        /// designer because Initialize is skipped there.
        /// </summary>
        private List<OrientationListener> mOrientationListeners;
        
        // margins
        private int mLeftMargin, mRightMargin, mTopMargin, mBottomMargin;

        // callbacks
        public delegate void CameraErrorHandler(CameraError error);

        public delegate void AutoFocusFailedEventHandler();

        public delegate void OnControlInitializedDelegate();

        /// <summary>
        /// Backing field for OnCameraError, combined and removed through the custom accessors
        /// below; it is null when nobody subscribes, which is why every raise checks it first.
        /// </summary>
        private CameraErrorHandler _onCameraError;

        private AutoFocusFailedEventHandler _onAutofocusFailed;
        protected abstract bool RequireAutofocusFeature();

        private PageOrientation mPageOrientation = PageOrientation.Portrait;

        /// <summary>
        /// Raised at the end of InitializeCanvas, so subscribers run only after the preview, brush
        /// manager and overlay manager are all in place.
        /// </summary>
        private OnControlInitializedDelegate _onControlInitialized;

        /// <summary>
        /// In the design tool only a placeholder is built, so the listener list, canvases and video
        /// brush stay null, and no camera member may be used there.
        /// </summary>
        public BaseCameraControl()
        {
            Log.Debug("Initializing base camera control").Write();
            

            if (DesignerProperties.IsInDesignTool)
            {
                // if we're in VS designer
                InitializeDesigner();
                return;
            }

            Initialize();
        }

        // layout root of this control
        private Panel LayoutRoot
        {
            get;
            set;
        }

        // canvas on which viewfinder bitmaps will be drawn
        private Canvas CameraViewFinderCanvas
        {
            get;
            set;
        }

        // brush showing the camera preview
        private VideoBrush VideoBrush
        {
            get;
            set;
        }

        // overlay canvas
        private Canvas OverlayCanvas
        {
            get;
            set;
        }
        

        /// <summary>
        /// All four margins stay zero until CalculatePreviewMargins runs, which happens after the
        /// preview starts or on an orientation change once a camera manager exists.
        /// </summary>
        public int MarginLeft
        {
            get
            {
                return mLeftMargin;
            }
        }

        public int MarginRight
        {
            get
            {
                return mRightMargin;
            }
        }

        public int MarginTop
        {
            get
            {
                return mTopMargin;
            }
        }

        public int MarginBottom
        {
            get
            {
                return mBottomMargin;
            }
        }

        /// <summary>
        /// Read when the brush manager is created and whenever margins are calculated; setting it
        /// after the camera starts neither rebuilds the brush manager nor recomputes the margins by
        /// itself.
        /// </summary>
        public CameraPreviewScale PreviewScale
        {
            get
            {
                return mCameraPreviewScale;
            }
            set
            {
                mCameraPreviewScale = value;
            }
        }

        /// <summary>
        /// Margins are the gaps between the control and the scaled preview on each side, equal on
        /// opposite sides. Example in portrait with Uniform: a 480x800 control and an 800x480
        /// preview give scale 1.667, so left and right are (int)(0.5 * (480 - 800 / 1.667)) = 0.
        /// Margins are left unchanged for any other orientation or scale mode, and a zero preview
        /// height gives an infinite scale.
        /// </summary>
        private void CalculatePreviewMargins(Windows.Foundation.Size previewSize)
        {

            // horizontal and vertical scale
            double scale = (previewSize.Width / previewSize.Height);
            if (PageOrientation == PageOrientation.PortraitUp || PageOrientation == PageOrientation.PortraitDown)
            {
                    
                if (PreviewScale == CameraPreviewScale.Uniform)
                {
                    mTopMargin = mBottomMargin = 0;
                    mLeftMargin = mRightMargin = (int)(0.5 * (ActualWidth - ActualHeight / scale));
                }
                else if (PreviewScale == CameraPreviewScale.UniformToFill)
                {
                    mTopMargin = mBottomMargin = (int)(0.5 * (ActualWidth / scale - ActualHeight));
                    mLeftMargin = mRightMargin = 0;
                }

                    Log.Debug("Portrait margins: Left: {0}, Right: {1}, Top: {2}, Bottom: {3}", mLeftMargin, mRightMargin, mTopMargin, mBottomMargin).Write();
                    return;
            }
            else if (PageOrientation == PageOrientation.LandscapeLeft || PageOrientation == PageOrientation.LandscapeRight)
            {
                    
                // Example in landscape with Uniform: an 800x480 control and an 800x480 preview
                // give scale 1.667, so top and bottom are (int)(0.5 * (480 - 800 / 1.667)) = 0,
                // and left and right are 0.
                if (PreviewScale == CameraPreviewScale.Uniform)
                {
                    mLeftMargin = mRightMargin = 0;
                    mTopMargin = mBottomMargin = (int)(0.5 * (ActualHeight - ActualWidth / scale));
                }
                else if (PreviewScale == CameraPreviewScale.UniformToFill)
                {
                    mLeftMargin = mRightMargin = (int)(0.5 * (ActualHeight / scale - ActualWidth));
                    mTopMargin = mBottomMargin = 0;
                }

                Log.Debug("Landscape margins: Left: {0}, Right: {1}, Top: {2}, Bottom: {3}", mLeftMargin, mRightMargin, mTopMargin, mBottomMargin).Write();

            }

            
        }

        /// <summary>
        /// Builds a red-bordered grid with a centred two-part label so the control shows a visible
        /// area in the design tool; nothing camera related is created.
        /// </summary>
        private void InitializeDesigner()
        {

            // create control area
            LayoutRoot = new Grid
            {
                // transparent background (never null)
                Background = new SolidColorBrush(Colors.Transparent),
            };

            var border = new Border
            {
                BorderBrush = new SolidColorBrush(Colors.Red),
                BorderThickness = new Thickness(4),
            };

            var contentGrid = new Grid();

            var containedByTextBlock = new TextBlock
            {
                Inlines = 
                {
                    new Run
                    {
                        Text = "GarteLix",
                        FontWeight = FontWeights.Bold,
                    },

                    new Run
                    {
                        Text = " Control Area",
                        Foreground = new SolidColorBrush(Colors.Gray),
                    }
                },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            contentGrid.Children.Add(containedByTextBlock);

            border.Child = contentGrid;

            LayoutRoot.Children.Add(border);

            Content = LayoutRoot;

        }

        /// <summary>
        /// The viewfinder canvas is added to the grid before the overlay canvas, so overlays draw
        /// above the preview. A transparent brush is used rather than none because a null
        /// background is not hit-testable.
        /// </summary>
        private void Initialize()
        {
            // orientation listeners
            mOrientationListeners = new List<OrientationListener>();
            mOrientationListeners.Add(this);

            // create control area
            LayoutRoot = new Grid
            {
                // transparent background (never null)
                Background = new SolidColorBrush(Colors.Transparent),

            };

            VideoBrush = new VideoBrush();

            CameraViewFinderCanvas = new Canvas
            {
                Background = VideoBrush,
            };
            LayoutRoot.Children.Add(CameraViewFinderCanvas);

            OverlayCanvas = new Canvas();
            LayoutRoot.Children.Add(OverlayCanvas);

            Content = LayoutRoot;

        }
        
        protected CameraBrushManager CameraBrushManager
        {
            get
            {
                return mCameraBrushManager;
            }
        }

        /// <summary>
        /// Reports false before the camera manager exists and after TerminateControl clears it.
        /// </summary>
        protected bool IsDeviceShaking
        {
            get
            {
                if (mCameraManager == null)
                {
                    return false;
                }
                else
                {
                    return mCameraManager.IsDeviceShaking();
                }
            }
        }
        
        private OverlayManager OverlayManager
        {
            get
            {
                return mOverlayManager;
            }
        }
        
        /// <summary>
        /// Without a camera manager the getter returns false and the setter drops the value, so a
        /// torch state set before initialization is not applied later.
        /// </summary>
        public bool TorchOn
        {
            get
            {
                return mCameraManager != null && mCameraManager.TorchState;
            }
            set
            {
                if (mCameraManager != null)
                {
                    mCameraManager.TorchState = value;
                }
            }
        }
        

        public bool IsTorchSupported
        {
            get
            {
                return mCameraManager != null && mCameraManager.CameraSupportsTorch();
            }
        }

        /// <summary>
        /// Like TorchOn, this returns false and ignores assignments until the camera manager
        /// exists.
        /// </summary>
        public bool MacroMode
        {
            get
            {
                return mCameraManager != null && mCameraManager.MacroMode;
            }
            set
            {
                if (mCameraManager != null)
                {
                    mCameraManager.MacroMode = value;
                }
            }
        }

        /**
         * Terminate control and free all managed and unmanaged resources.
         */
        public virtual void TerminateControl()
        {
            // Clearing the camera manager also lets a pending InitializeCamera notice, after its
            // await, that the control was unloaded.
            if (mCameraManager != null)
            {
                mCameraManager.CloseCamera();
                mCameraManager = null;
            }

            // With the device manager cleared, ArrangeOverride no longer recreates the camera;
            // only a new InitializeControl starts it again.
            mDeviceManager = null;

            // InitializeCamera and InitializeCanvas add these again when the control is initialized.
            CameraViewFinderCanvas.Tap -= new EventHandler<GestureEventArgs>(viewFinderCanvas_Tap);
            // Without these removals each terminate and initialize cycle would leave stale
            // managers in the list. List.Remove returns false without error when a manager was
            // never created.
            mOrientationListeners.Remove(mCameraBrushManager);
            mOrientationListeners.Remove(mOverlayManager);
        }

        /// <summary>
        /// May be called again after TerminateControl; it builds a fresh DeviceManager and resets
        /// the stored orientation without notifying listeners.
        /// </summary>
        public virtual void InitializeControl(PageOrientation initialPageOrientation)
        {

            mDeviceManager = new DeviceManager();
            mPageOrientation = initialPageOrientation;

            // Whether autofocus is required is decided by the subclass; on an unsupported device
            // the camera is never created. mDeviceManager is cleared, so a later arrange does not
            // attempt camera setup either.
            if (!mDeviceManager.IsDeviceSupported(RequireAutofocusFeature()))
            {
                mDeviceManager = null;
                HandleNotSupportedError();
                return;
            }

            // RenderSize is zero before the first layout pass, and the brush manager is built from
            // it, so creation is deferred to ArrangeOverride in that case.
            if (RenderSize.Width > 0 && RenderSize.Height > 0)
            {
                InitializeCamera();    
            }
            else
            {
                Log.Debug("Going to deferr initializing camera cause layouting not done yet (render size {0})", RenderSize).Write();
            }
            
        }

        private void viewFinderCanvas_Tap(object sender, GestureEventArgs e)
        {
            OnViewfinderTap();
        }

        /// <summary>
        /// Runs on every arrange pass, but creation starts only while a device manager exists and
        /// no camera manager does. InitializeCamera assigns the camera manager before its first
        /// await, so later passes do not start a second creation.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            Size typicalLayoutSize =  base.ArrangeOverride(finalSize);

            if (mDeviceManager != null && mCameraManager == null)
            {
                Log.Debug("Deferr initializing camera on layout size {0}", typicalLayoutSize).Write();
                InitializeCamera();
            }

            return typicalLayoutSize;
        }

        /// <summary>
        /// Asynchronous: creates the camera manager, opens the camera, then starts the preview and
        /// builds the brush and overlay managers. Any failure along the way stops it early and
        /// reports through the error handlers.
        /// </summary>
        private async void InitializeCamera()
        {
            CameraManagerFactory cameraManagerFactory = new CameraManagerFactory(mDeviceManager);

            
            // Called once per camera initialization; the result is dereferenced on the next line,
            // so it must not be null.
            mCameraSettings = OnCreateCameraSettings();

            // Routes accelerometer callbacks from the camera settings to this control.
            mCameraSettings.SlaveAccelerometerDelegate = this;

            try
            {
                mCameraManager = cameraManagerFactory.CreateCameraManager(
                this,
                this,
                mCameraSettings
                );
            }
            catch (Exception e)
            {
                Log.Error("Camera init failed: {0}", e.Message).Write();
                // No later arrange retries; the next InitializeControl does.
                mDeviceManager = null;
                HandleNotSupportedError();
                return;
            }
            
            
            

            // The camera manager stays assigned here, so IsInitialized reports true and
            // ArrangeOverride does not retry.
            if (!mCameraManager.CameraAvailableAtLocation)
            {
                HandleNoCameraSensorAtLocation();
                return;
            }

            // While this await is pending TerminateControl may run or the camera may begin
            // closing, which is why both cases are checked before the result is used.
            bool cameraPrepared = await mCameraManager.OpenCamera(mDeviceManager);

            if (mCameraManager == null)
            {
                return; // Control has been unloaded during initialization
            }

            if (mCameraManager.CameraClosing)
            {
                mCameraManager.CloseCamera();
                return;
            }

            if (!cameraPrepared)
            {
                HandleCameraNotReady();
                return;
            }

            // The preview must be started before the brush manager is built because it reads
            // CurrentPreviewSize.
            mCameraManager.StartCameraPreview(VideoBrush);

            Log.Debug("Camera initialized with preview size {0}x{1}",
                mCameraManager.CurrentPreviewSize.Width, mCameraManager.CurrentPreviewSize.Height).Write();

            
            mCameraBrushManager = new CameraBrushManager(
                mCameraManager.CurrentPreviewSize,
                VideoBrush,
                RenderSize,
                mCameraPreviewScale);

           
            // The new brush manager missed any earlier orientation changes, so it is brought to
            // the current orientation before it joins the listener list.
            mCameraBrushManager.OrientationChanged(mPageOrientation);
            mOrientationListeners.Add(mCameraBrushManager);
            // write preview margins
            CalculatePreviewMargins(mCameraManager.CurrentPreviewSize);

            // layout control window
            InitializeCanvas();
        }

        /// <summary>
        /// Reads through the camera manager without a null check, so use it only while
        /// IsInitialized is true.
        /// </summary>
        public Windows.Foundation.Size CurrentPreviewSize
        {
            get
            {
                return mCameraManager.CurrentPreviewSize;
            }
        }

        public bool IsInitialized
        {
            get
            {
                return this.mCameraManager != null;
            }
        }

        /// <summary>
        /// Hooks taps on the preview canvas to the camera manager's tap handling. It builds the
        /// overlay manager with no orientation and then moves it to the current one, and it raises
        /// OnControlInitialized last.
        /// </summary>
        private void InitializeCanvas()
        {
            CameraViewFinderCanvas.Tap += new EventHandler<GestureEventArgs>(viewFinderCanvas_Tap);

            // layouting overlays canvas
            mOverlayManager = new OverlayManager(OverlayCanvas, PageOrientation.None);
            mOverlayManager.OrientationChanged(mPageOrientation);
            mOrientationListeners.Add(mOverlayManager);
            
            
            // notify that the control is initialized
            if (_onControlInitialized != null)
            {
                _onControlInitialized();
            }
        }

        /// <summary>
        /// Forwards to the PageOrientation setter, which does the margin update and listener
        /// notification.
        /// </summary>
        public void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            PageOrientation = e.Orientation;
        }

        public PageOrientation PageOrientation
        {
            get
            {
                return mPageOrientation;
            }
            set
            {
                
                // Assigning the same orientation is a no-op, so listeners are not notified twice
                // for one change.
                if (mPageOrientation != value)
                {
                    mPageOrientation = value;
                    // update margins of preview
                    // mPageOrientation HAS to be set before this call!
                    if (mCameraManager != null)
                    {
                        CalculatePreviewMargins(mCameraManager.CurrentPreviewSize);
                    }

                    // notify all orientation listeners
                    foreach (OrientationListener listener in mOrientationListeners)
                    {
                        listener.OrientationChanged(mPageOrientation);
                    }
                }
            }
        }

        /// <summary>
        /// Empty hook for subclasses; it is called because the control registered itself as an
        /// orientation listener.
        /// </summary>
        public virtual void OrientationChanged(PageOrientation orientation)
        {
            
        }

        /// <summary>
        /// Ignored until the camera manager exists.
        /// </summary>
        protected void OnViewfinderTap()
        {
            if (mCameraManager != null)
            {
                mCameraManager.OnTapEvent();
            }
        }

        /// <summary>
        /// Subscribers replace the default message boxes: each Handle method below shows a box only
        /// when this has no handlers.
        /// </summary>
        public event CameraErrorHandler OnCameraError
        {
            add
            {
                _onCameraError = (CameraErrorHandler)Delegate.Combine(_onCameraError, value);
            }
            remove
            {
                _onCameraError = (CameraErrorHandler)Delegate.Remove(_onCameraError, value);
            }
        }

        /// <summary>
        /// Called when the camera manager reports no camera at the configured sensor location.
        /// </summary>
        protected void HandleNoCameraSensorAtLocation()
        {
            if (_onCameraError != null)
            {
                _onCameraError(CameraError.NoCameraAtSelectedSensorLocation);
            }
            else
            {
                MessageBox.Show("No camera at selected sensor location", "GarteLix", MessageBoxButton.OK);
            }
        }

        protected void HandleCameraNotReady()
        {
            if (_onCameraError != null)
            {
                _onCameraError(CameraError.CameraNotReady);
            }
            else
            {
                MessageBox.Show("Camera not ready", "GarteLix", MessageBoxButton.OK);
            }
        }

        protected void HandleTooSmallPreviewSize()
        {
            if (_onCameraError != null)
            {
                _onCameraError(CameraError.PreviewSizeTooSmall);
            }
            else
            {
                MessageBox.Show("Preview size too small", "GarteLix", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Used both for a device that fails the support check and for an exception while creating
        /// the camera manager.
        /// </summary>
        protected void HandleNotSupportedError()
        {
            if (_onCameraError != null)
            {
                _onCameraError(CameraError.NotSupported);
            }
            else
            {
                MessageBox.Show("Not supported", "GarteLix", MessageBoxButton.OK);
            }
        }

        protected abstract CameraSettings OnCreateCameraSettings();

        /// <summary>
        /// Both frame-grabbing calls do nothing while no camera manager exists.
        /// </summary>
        protected void ResumeFrameGrabbing(SolnoDor.Hardware.Camera.ResumeGrabberCaller resumeGrabberCaller)
        {
            if (mCameraManager != null)
            {
                mCameraManager.ResumeFrameGrabbing(resumeGrabberCaller);
            }
        }

        protected void PauseFrameGrabbing()
        {
            if (mCameraManager != null)
            {
                mCameraManager.PauseFrameGrabbing();
            }
        }

        public event AutoFocusFailedEventHandler OnAutofocusFailed
        {
            add
            {
                _onAutofocusFailed = (AutoFocusFailedEventHandler)Delegate.Combine(_onAutofocusFailed, value);
            }
            remove
            {
                _onAutofocusFailed = (AutoFocusFailedEventHandler)Delegate.Remove(_onAutofocusFailed, value);
            }
        }

        /// <summary>
        /// Unlike camera errors there is no message box fallback; with no subscribers an autofocus
        /// failure is not shown.
        /// </summary>
        public void DisplayAutofocusFailed()
        {
            if (_onAutofocusFailed != null)
            {
                _onAutofocusFailed();
            }
        }

        public abstract void OnCameraFrameAvailable(ICameraCaptureDevice device, bool isFrameSharp);

        /// <summary>
        /// Empty shaking hooks for subclasses to override.
        /// </summary>
        public virtual void OnShakingStarted()
        {
        }

        public virtual void OnShakingStopped()
        {
            
        }

        /// <summary>
        /// Raised after each successful camera start, so subscribers hear it again after every
        /// terminate and initialize cycle.
        /// </summary>
        public event OnControlInitializedDelegate OnControlInitialized
        {
            add
            {
                _onControlInitialized = (OnControlInitializedDelegate)Delegate.Combine(_onControlInitialized, value);
            }
            remove
            {
                _onControlInitialized = (OnControlInitializedDelegate)Delegate.Remove(_onControlInitialized, value);
            }
        }
    }
}
