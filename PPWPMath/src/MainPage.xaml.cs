/*
 * Drives a camera page that scans math expressions inside an adjustable region of interest, lays
 * the recognised result over the preview and keeps a history of results. The constructor wires the
 * scanning control's events. The control is started when the page is navigated to and stopped when
 * it is left. A valid scan flows from GarteLix_OnScanningDone into UpdateResultDisplay, which
 * draws the animated overlay, and into HandleResult, which records history and weekly statistics,
 * plays a sound and shows the steps button. The ROI fractions are shared by the control, the
 * viewfinder and the four masking rectangles, and are recomputed on orientation changes and drags;
 * history and statistics persist in isolated storage settings, while the last result, image and
 * ROI sit in static properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

using PPWPMath.Resources;
using SolnoDor.UserControls;
using SolnoDor;
using Windows.Foundation;
using SolnoDor.UserControls.Geometry;

using Point = Windows.Foundation.Point;
using Rect = System.Windows.Rect;
using Rectangle = System.Windows.Shapes.Rectangle;
using Color = System.Windows.Media.Color;

namespace PPWPMath
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// All ROI values are fractions of the preview from 0 to 1, so they do not depend on
        /// resolution or orientation.
        /// </summary>
        private const double RoiCenterHorizontal = 0.5; // middle of the screen
        private const double RoiCenterVertical = 0.4; // 40% from the top

        private const double RoiWidth = 0.9; // 90% of screen width
        /// <summary>
        /// GarteLix_ManipulationDelta keeps this between 0.05 and RoiCenterVertical, so the band
        /// never reaches above the top edge. At the maximum 0.4 it covers 0.2 to 0.6 vertically.
        /// </summary>
        private double RoiHeight = 0.2; // 20% of the screen height (this is changed by the user)

        /// <summary>
        /// A single canvas is reused for every result. UpdateResultDisplay clears and refills it,
        /// and whether it is a child of mResultCanvas is what marks the overlay as showing.
        /// </summary>
        Canvas resultCanvas = new Canvas();
        /// <summary>
        /// Shared transform whose translation and scale are animated to place the overlay over the
        /// recognised expression.
        /// </summary>
        CompositeTransform resultTransform = new CompositeTransform();
        /// <summary>
        /// DateTime.MinValue means no failed scan since the overlay was last shown. Otherwise it
        /// holds the time the first of a run of failures arrived.
        /// </summary>
        DateTime firstFailure = DateTime.MinValue;

        /// <summary>
        /// Isolated settings where the "Help shown" is stored
        /// </summary>
        public const string SettingsHelp = "SettingsHelp";

        /// <summary>
        /// Settings specified when the help is shown (the help page informs the user how to use the app)
        /// </summary>
        public const string SettingsHelpShown = "HelpShown";

        /// <summary>
        /// Reference to settings
        /// </summary>
        IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

        /// <summary>
        /// Not added to the application bar at start. HandleResult adds it after the first result,
        /// so the steps page is only offered once a result exists.
        /// </summary>
        private ApplicationBarIconButton mNextButton;
        /// <summary>
        /// Kept in a field so GarteLix_OnCameraError can remove it again.
        /// </summary>
        private ApplicationBarIconButton mFeedbackButton;

        /// <summary>
        /// Image from the latest successful scan. It is copied into LastRecognitionImage only when
        /// a new, different result is accepted.
        /// </summary>
        private PaymentRecognizerImage lastSuccessfulImage = null;

        /// <summary>
        /// Constructor for the main page of the application.
        /// Initializes most of the UI elements and the camera control.
        /// </summary>
        public MainPage()
        {
            // InitializeComponent has to run first because the next two calls use the application
            // bar and the named XAML controls.
            InitializeComponent();
            InitializeApplicationBar();
            InitializeGarteLixControl();

            // Makes the page's own properties, such as HistoryItems, the source for bindings.
            DataContext = this;

            // When running in debugger, simulate recognition on tap
            if (Debugger.IsAttached)
                mGarteLix.Tap += Camera_Tap;
        }

        /// <summary>
        /// Adds the feedback and help buttons and the about menu entry right away. The steps button
        /// is built and wired here but held back until HandleResult.
        /// </summary>
        private void InitializeApplicationBar()
        {
            mNextButton = new ApplicationBarIconButton(new Uri("/Assets/Next.png", UriKind.Relative));
            mNextButton.Text = AppResources.AppBarStepsButtonText;
            mNextButton.Click += Steps_Click;

            mFeedbackButton = new ApplicationBarIconButton(new Uri("Assets/Feedback.png", UriKind.Relative));
            mFeedbackButton.Text = AppResources.AppBarFeedbackButtonText;
            mFeedbackButton.Click += Feedback_Click;
            ApplicationBar.Buttons.Add(mFeedbackButton);

            ApplicationBarIconButton buttonHelp = new ApplicationBarIconButton(new Uri("Assets/Help.png", UriKind.Relative));
            buttonHelp.Text = AppResources.AppBarHelpButtonText;
            buttonHelp.Click += Help_Click;
            ApplicationBar.Buttons.Add(buttonHelp);

            ApplicationBarMenuItem aboutButton = new ApplicationBarMenuItem();
            aboutButton.Text = AppResources.AppBarAboutMenuItemText;
            aboutButton.Click += About_Click;
            ApplicationBar.MenuItems.Add(aboutButton);
        }

        /// <summary>
        /// Fades the four masking rectangles around the scan window from transparent to opaque over
        /// two seconds. It runs once the control reports it is ready.
        /// </summary>
        private void AppearAnimation()
        {
            // scan window edges animation
            Duration duration = new Duration(TimeSpan.FromMilliseconds(2000.0));
            DoubleAnimation fadeTop = new DoubleAnimation();
            DoubleAnimation fadeLeft = new DoubleAnimation();
            DoubleAnimation fadeRight = new DoubleAnimation();
            DoubleAnimation fadeBottom = new DoubleAnimation();

            fadeTop.Duration = duration;
            fadeTop.From = 0.0;
            fadeTop.To = 1.0;

            fadeLeft.Duration = duration;
            fadeLeft.From = 0.0;
            fadeLeft.To = 1.0;

            fadeRight.Duration = duration;
            fadeRight.From = 0.0;
            fadeRight.To = 1.0;

            fadeBottom.Duration = duration;
            fadeBottom.From = 0.0;
            fadeBottom.To = 1.0;

            // Create a storyboard to apply the animation.
            Storyboard storyboard = new Storyboard();
            // The storyboard duration matches the animations, so all four edges finish together.
            storyboard.Duration = duration;
            storyboard.Children.Add(fadeTop);
            storyboard.Children.Add(fadeLeft);
            storyboard.Children.Add(fadeRight);
            storyboard.Children.Add(fadeBottom);

            // Associates the animation with a specific object property.
            Storyboard.SetTarget(fadeTop, mRectTop);
            Storyboard.SetTarget(fadeLeft, mRectLeft);
            Storyboard.SetTarget(fadeRight, mRectRight);
            Storyboard.SetTarget(fadeBottom, mRectBottom);

            Storyboard.SetTargetProperty(fadeTop, new PropertyPath("Opacity"));
            Storyboard.SetTargetProperty(fadeLeft, new PropertyPath("Opacity"));
            Storyboard.SetTargetProperty(fadeRight, new PropertyPath("Opacity"));
            Storyboard.SetTargetProperty(fadeBottom, new PropertyPath("Opacity"));

            storyboard.Begin();
        }

        /// <summary>
        /// Hands the shared settings to the scanning control and subscribes to the events the page
        /// reacts to. This runs in the constructor, before InitializeControl is called in
        /// OnNavigatedTo.
        /// </summary>
        private void InitializeGarteLixControl()
        {
            mGarteLix.GarteLixSettings = App.GarteLixSettings;
            mGarteLix.OnControlInitialized += GarteLix_OnControlInitialized;
            mGarteLix.OnScanningDone += GarteLix_OnScanningDone;
            mGarteLix.OnScanningDoneInvalid += GarteLix_OnScanningDoneInvalid;
            mGarteLix.OnShakingStartedEvent += GarteLix_OnShakingStarted;
            mGarteLix.OnSuccessfulScanImage += GarteLix_OnSuccessfulScanImage;
            mGarteLix.OnOriginalImage += GarteLix_OnOriginalImage;
            mGarteLix.OnCameraError += GarteLix_OnCameraError;
        }

        /// <summary>
        /// Static, so the values are shared by all instances of the page and remain after the page
        /// is left.
        /// </summary>
        public static Rect LastOriginalROI { get; private set; }
        public static PaymentRecognizerImage LastOriginalImage { get; private set; }

        /// <summary>
        /// Records each reported original frame together with the ROI in use at that moment,
        /// overwriting the previous pair.
        /// </summary>
        private void GarteLix_OnOriginalImage(PaymentRecognizerImage image)
        {
            // keep original image
            LastOriginalImage = image;
            // Rect takes left, top, width and height. With the defaults that is left 0.5 - 0.45 =
            // 0.05, top 0.4 - 0.1 = 0.3, width 0.9 and height 0.2.
            LastOriginalROI = new Rect(RoiCenterHorizontal - RoiWidth / 2.0, 
                RoiCenterVertical - RoiHeight / 2.0, RoiWidth, RoiHeight);
        }

        /// <summary>
        /// Held until GarteLix_OnScanningDone accepts a new result and stores it alongside that
        /// result.
        /// </summary>
        private void GarteLix_OnSuccessfulScanImage(PaymentRecognizerImage image)
        {
            lastSuccessfulImage = image;
        }

        /// <summary>
        /// A camera shake hides the result overlay at once, instead of waiting for the two-second
        /// failure rule in UpdateResultDisplay.
        /// </summary>
        private void GarteLix_OnShakingStarted()
        {
            // Shaking is reported by the GarteLix control, and HideOverlay touches UI elements and
            // storyboards, so the call is marshalled to the UI dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                HideOverlay();
            });
        }

        /// <summary>
        /// Only NotSupported is handled; any other error leaves the UI as it is.
        /// </summary>
        private void GarteLix_OnCameraError(CameraError error)
        {
            if (error == CameraError.NotSupported)
            {
                // Swaps the camera preview for the not-supported message.
                mNotSupported.Visibility = System.Windows.Visibility.Visible;
                mGarteLix.Visibility = System.Windows.Visibility.Collapsed;
                ApplicationBar.Buttons.Remove(mFeedbackButton); // there's nothing to be done here
            }
        }

        /// <summary>
        /// Slowly fades in the help hint.
        /// </summary>
        private void AnimateHelpHint()
        {
            // Prevents a second fade from stacking when the page is navigated to again before the
            // help page has been opened.
            if (mHelpHint.Visibility == System.Windows.Visibility.Visible)
                return;

            Duration duration = new Duration(TimeSpan.FromMilliseconds(1000.0));

            DoubleAnimation opacityAppear = new DoubleAnimation();
            opacityAppear.EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseOut };
            opacityAppear.Duration = duration;
            opacityAppear.From = 0.0;
            opacityAppear.To = 1.0;

            Storyboard.SetTarget(opacityAppear, mHelpHint);
            Storyboard.SetTargetProperty(opacityAppear, new PropertyPath("Opacity"));

            Storyboard sb = new Storyboard();
            // The fade starts two seconds after Begin and then takes one second with a cubic
            // ease-out.
            sb.BeginTime = TimeSpan.FromMilliseconds(2000.0);
            sb.Duration = duration;
            sb.Children.Add(opacityAppear);

            sb.Begin();

            // Set right away, and the guard at the top of this method relies on this flag.
            mHelpHint.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Is called whenever the control becomes visible. In this case the recognition panel is initialized
        /// and the help hint is shown if the app is freshly installed.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // GetSetting returns null when the key was never stored, and null differs from the
            // marker string. The hint therefore appears until Help_Click writes the marker.
            if (SettingsHelpShown != this.GetSetting<string>(SettingsHelp))
            {
                AnimateHelpHint();
            }

            // Starts the camera control in the current orientation. GarteLix_OnControlInitialized
            // follows once the control is ready.
            mGarteLix.InitializeControl(this.Orientation);
        }

        /// <summary>
        /// Is called whenever the control becomes invisible. In this case the recognition panel is terminated.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Stops the control. After this, the scan callbacks see IsInitialized false and return
            // without acting.
            mGarteLix.TerminateControl();
        }

        private void GarteLix_OnControlInitialized()
        {
            mGarteLix.MacroMode = true;
            mViewfinder.Visibility = System.Windows.Visibility.Visible;
            // The ROI can only be laid out from this point, because UpdateRoi returns early until
            // IsInitialized is true.
            UpdateRoi(true);
            AppearAnimation();
        }

        /// <summary>
        /// Updates the ROI of GarteLix and the viewfinder.
        /// </summary>
        private void UpdateRoi(bool animate = false)
        {
            // Before the control is initialized the coordinate transforms are not usable.
            // Orientation changes or drags at that stage are ignored, and
            // GarteLix_OnControlInitialized applies the ROI later.
            if (!mGarteLix.IsInitialized)
                return;

            // calculate overlay rectangle corners in coordinate space of GarteLix control
            Point tl = mGarteLix.TransformPointCoordinateRelative(new Point(RoiCenterVertical - RoiHeight / 2.0, RoiCenterHorizontal - RoiWidth / 2.0));
            // Each corner is built with the vertical fraction first and the horizontal second, the
            // reverse of the rectangle passed to SetROI. With the defaults, tl is (0.3, 0.05) and
            // br is (0.5, 0.95) before TransformPointCoordinateRelative maps them.
            Point tr = mGarteLix.TransformPointCoordinateRelative(new Point(RoiCenterVertical - RoiHeight / 2.0, RoiCenterHorizontal + RoiWidth / 2.0));
            Point bl = mGarteLix.TransformPointCoordinateRelative(new Point(RoiCenterVertical + RoiHeight / 2.0, RoiCenterHorizontal - RoiWidth / 2.0));
            Point br = mGarteLix.TransformPointCoordinateRelative(new Point(RoiCenterVertical + RoiHeight / 2.0, RoiCenterHorizontal + RoiWidth / 2.0));

            // update ROI for GarteLix
            mGarteLix.SetROI(new Windows.Foundation.Rect(RoiCenterHorizontal - RoiWidth / 2.0, RoiCenterVertical - RoiHeight / 2.0, RoiWidth, RoiHeight));

            // update viewfinder
            mViewfinder.DefaultQuad = new Quadrilateral(tl, tr, bl, br);
            // DefaultQuad stores the viewfinder's rest position, and DisplayPosition moves the
            // viewfinder there, animating only when asked to.
            mViewfinder.DisplayPosition(tl, tr, bl, br, DetectionStatus.SUCCESS, animate);

            // update overlay shapes (all four sides)
            mRectTop.Height = tl.Y;
            // The masks fill the area outside the ROI. Top and left are sized from the top-left
            // corner; bottom and right are the canvas size minus the bottom-right and top-right
            // corners. For example, a canvas 800 high with br.Y at 400 gives a 400-pixel bottom
            // mask.
            mRectLeft.Width = tl.X;
            mRectBottom.Height = this.mResultCanvas.ActualHeight - br.Y;
            mRectRight.Width = this.mResultCanvas.ActualWidth - tr.X;
        }

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);
            // The control learns the new orientation before UpdateRoi runs, so the corner
            // transforms use it.
            mGarteLix.OnOrientationChanged(e);
            UpdateRoi(true);
        }

        public static Rect LastRecognitionROI { get; private set; }
        public static PaymentRecognizerImage LastRecognitionImage { get; private set; }

        /// <summary>
        /// Last recognition data
        /// </summary>
        public static MathRecognitionData LastRecognitionData { get; private set; }
        /// <summary>
        /// Camera_Tap and ListBox_SelectionChanged also set LastMathResult without touching
        /// LastRecognitionData.
        /// </summary>
        public static MathResult LastMathResult { get; private set; }

        private void GarteLix_OnScanningDoneInvalid()
        {
            // When the engine has stopped, the event is ignored and ResumeScanning is skipped as
            // well.
            if (!mGarteLix.IsInitialized)
                return; // GarteLix engine stopped - do nothing

            UpdateResultDisplay(null);
        }

        /// <summary>
        /// Validates the scan and updates the overlay. For a new result it also stores the data,
        /// image and ROI and passes the result to HandleResult.
        /// </summary>
        private void GarteLix_OnScanningDone(RecognitionData data)
        {
            if (!mGarteLix.IsInitialized)
                return; // GarteLix engine stopped - do nothing

            // Invalid or empty data counts as a failure for the overlay's two-second hide rule.
            if (data == null || !data.IsValid || data.IsEmpty)
            {
                UpdateResultDisplay(null);
            }
            else
            {
                MathRecognitionData mathData = data as MathRecognitionData;
                // A result is only shown when it has at least two steps, because the overlay lays
                // out the first and last steps separately. A single step is treated as a failure.
                if (mathData == null ||
                      mathData.Results.Count() == 0 ||
                      mathData.Results.First().Steps == null ||
                      mathData.Results.First().Steps.Count() < 2)
                {
                    UpdateResultDisplay(null);
                }
                else
                {
                    UpdateResultDisplay(mathData.Results.First());

                    // Only the first results are compared. A repeat of the same expression
                    // refreshes the overlay but skips history, sound and statistics, and scanning
                    // resumes at once.
                    if (LastRecognitionData != null &&
                         LastRecognitionData.Results.First().IsEqualTo(mathData.Results.First()))
                    {
                        // do not flash again. just continue
                        mGarteLix.ResumeScanning();
                        return;
                    }

                    // keep these
                    LastRecognitionData = mathData;
                    // The image, ROI and data are stored together so they describe the same
                    // accepted scan.
                    LastRecognitionImage = lastSuccessfulImage;
                    LastRecognitionROI = new Rect(RoiCenterHorizontal - RoiWidth / 2.0, 
                        RoiCenterVertical - RoiHeight / 2.0, RoiWidth, RoiHeight);

                    LastMathResult = LastRecognitionData.Results.First();

                    HandleResult(LastMathResult);
                }
            }

            // Scanning resumes after every handled scan, failures included.
            mGarteLix.ResumeScanning();
        }

        /// <summary>
        /// With null, hides the overlay only after failures have lasted over two seconds. With a
        /// result, it lays out the first and last steps, sizes and places them over the recognised
        /// box, and animates them in.
        /// </summary>
        void UpdateResultDisplay(MathResult result)
        {
            if (result == null)
            {
                if (!mResultCanvas.Children.Contains(resultCanvas))
                {
                    // Nothing is on screen, so the failure timer is not started.
                    return; // nothing to hide	
                }

                // Trace: a failure at t=0 stores the time; a failure at t=1.5 does nothing; the
                // first failure after t=2 starts HideOverlay. A shown result in between resets the
                // timer.
                if (firstFailure == DateTime.MinValue)
                {
                    firstFailure = DateTime.Now; // remember when we've first failed
                    return;
                }
                else
                {
                    // wait for 2 sec						
                    TimeSpan span = DateTime.Now - firstFailure;
                    if (span.TotalSeconds > 2.0)
                        HideOverlay();
                }

            }
            else
            {
                // show overlay and remove old

                if (mHideStoryboard != null)
                {
                    // Stopping the hide storyboard and setting it to null makes its Completed
                    // handler return without removing the canvas. A result that arrives mid-fade
                    // therefore stays on screen.
                    mHideStoryboard.Stop();
                    mHideStoryboard = null; // cancel hiding of overlay
                }

                firstFailure = DateTime.MinValue;

                // Measure the on-screen width of the recognized character size
                Point sizePoint = mGarteLix.TransformPointCoordinateAbsolute(new Point(0, result.Size));
                Point originPoint = mGarteLix.TransformPointCoordinateAbsolute(new Point(0, 0));
                // On-screen size of the recognised character, taken as the X difference between
                // the transformed points at 0 and at result.Size.
                double charSizePx = sizePoint.X - originPoint.X;

                Brush foreground = MathLayouter.Foreground;
                Brush operatorForeground = MathLayouter.OperatorForeground;

                // Layout reads the static foreground brushes. They are set to red for this overlay
                // and restored at the end of the method so other layouts keep their colours.
                MathLayouter.Foreground = new SolidColorBrush(Colors.Red);
                MathLayouter.OperatorForeground = MathLayouter.Foreground;

                // Box corners and equals position mapped into screen coordinates, used below to
                // place the overlay.
                Point originalStepPosition1 = mGarteLix.TransformPointCoordinateROI(new Point(result.Box.Left, result.Box.Top));
                Point originalStepPosition2 = mGarteLix.TransformPointCoordinateROI(new Point(result.Box.Right, result.Box.Bottom));
                Point originalEqualsPosition = mGarteLix.TransformPointCoordinateROI(new Point(result.Equals.X, result.Equals.Y));

                // The last step (ending with equals) is the one rendered. The first step is only
                // used for sizes and the unused out positions.
                ExponentMathLayoutNode mathFirst = MathLayouter.Layout(result.Steps.First().Right);
                ExponentMathLayoutNode mathLast = MathLayouter.LayoutWithEndEquals(result.Steps.Last().Right, null);

                resultCanvas.Children.Clear();

                // increase font size for better scalling
                mathFirst.FontSize = 60;
                mathFirst.SetHighlight(null, FontWeights.Bold); // do not highlight changes
                mathFirst.Measure();

                mathLast.FontSize = 60;
                mathLast.SetHighlight(null, FontWeights.Bold); // do not highlight changes
                mathLast.Measure();

                RadialGradientBrush semitransparentBrush = new RadialGradientBrush();
                semitransparentBrush.GradientOrigin = new System.Windows.Point(0.5, 0.5);
                semitransparentBrush.Center = new System.Windows.Point(0.5, 0.5);
                semitransparentBrush.RadiusX = 0.5;
                semitransparentBrush.RadiusY = 0.5;

                // Stops 0 to 0.5 are white at alpha 150, fading to fully transparent at the edge,
                // which gives a soft halo.
                semitransparentBrush.GradientStops.Add(new GradientStop() { Color = Color.FromArgb(150, 255, 255, 255), Offset = 0.0 });
                semitransparentBrush.GradientStops.Add(new GradientStop() { Color = Color.FromArgb(150, 255, 255, 255), Offset = 0.5 });
                semitransparentBrush.GradientStops.Add(new GradientStop() { Color = Color.FromArgb(0, 255, 255, 255), Offset = 1.0 });

                var rect = new Rectangle();
                // use length of final expression as reference
                rect.Width = (int)mathLast.Size.Width + GetPrefixEqualsSize(mathLast);
                rect.Height = (int)mathLast.Size.Height + mathLast.FontSize / 2;

                // Added before rendering, so the rectangle sits beneath the expression in the
                // canvas.
                this.resultCanvas.Children.Add(rect);

                mathLast.Render(resultCanvas);

                // Not hit-testable, so taps pass through to the camera control.
                resultCanvas.IsHitTestVisible = false;
                resultCanvas.RenderTransform = resultTransform;
                // Resets opacity in case an earlier hide fade left it at 0.
                resultCanvas.Opacity = 1.0;

                var animatedRect = new Rectangle();
                animatedRect.Width = (int)mathFirst.Size.Width + GetPrefixEqualsSize(mathFirst);
                animatedRect.Height = (int)mathFirst.Size.Height + mathFirst.FontSize / 2;

                animatedRect.Fill = semitransparentBrush;

                Duration duration = new Duration(TimeSpan.FromMilliseconds(200.0));

                DoubleAnimation daX = new DoubleAnimation();
                DoubleAnimation daY = new DoubleAnimation();
                DoubleAnimation daScaleX = new DoubleAnimation();
                DoubleAnimation daScaleY = new DoubleAnimation();

                DoubleAnimation daXOut = new DoubleAnimation();
                DoubleAnimation daYOut = new DoubleAnimation();
                DoubleAnimation daScaleXOut = new DoubleAnimation();
                DoubleAnimation daScaleYOut = new DoubleAnimation();

                daX.Duration = duration;
                daY.Duration = duration;
                daScaleX.Duration = duration;
                daScaleY.Duration = duration;
                daXOut.Duration = duration;
                daYOut.Duration = duration;
                daScaleXOut.Duration = duration;
                daScaleYOut.Duration = duration;

                // Create a storyboard to apply the animation.
                Storyboard storyboard = new Storyboard();
                storyboard.Duration = duration;
                storyboard.Children.Add(daX);
                storyboard.Children.Add(daY);
                storyboard.Children.Add(daScaleX);
                storyboard.Children.Add(daScaleY);

                // Associates the animation with a specific object property.
                Storyboard.SetTarget(daX, resultTransform);
                Storyboard.SetTarget(daY, resultTransform);
                Storyboard.SetTarget(daScaleX, resultTransform);
                Storyboard.SetTarget(daScaleY, resultTransform);

                Storyboard.SetTargetProperty(daX, new PropertyPath("TranslateX"));
                Storyboard.SetTargetProperty(daY, new PropertyPath("TranslateY"));
                Storyboard.SetTargetProperty(daScaleX, new PropertyPath("ScaleX"));
                Storyboard.SetTargetProperty(daScaleY, new PropertyPath("ScaleY"));

                Storyboard.SetTargetProperty(daXOut, new PropertyPath("TranslateX"));
                Storyboard.SetTargetProperty(daYOut, new PropertyPath("TranslateY"));
                Storyboard.SetTargetProperty(daScaleXOut, new PropertyPath("ScaleX"));
                Storyboard.SetTargetProperty(daScaleYOut, new PropertyPath("ScaleY"));

                // scale so the font is 2.2 times the recognized character size
                double factor = 2.2;
                // The layout is measured at font size 60, so this scale makes the drawn glyphs 2.2
                // times the recognised character size. For example, charSizePx = 30 gives
                // 30 * 2.2 / 60 = 1.1.
                double scale = charSizePx * factor / mathLast.FontSize;

                bool fieldSelected = false;
                // With fieldSelected false, the overlay is centred on the box: the box centre
                // minus half the scaled width. For a box from 100 to 300 and a scaled width of
                // 150, that gives 200 - 75 = 125.
                daX.To = fieldSelected
                      ? originalEqualsPosition.X - MathLayouter.GetEqualsOperatorOffset(mathLast) * scale
                      : (originalStepPosition1.X + originalStepPosition2.X) / 2.0 - mathLast.Size.Width * scale / 2.0;

                // Places the overlay below the box bottom, offset by result.Size / 1.2; a size of
                // 24 gives an offset of 20.
                daY.To = originalStepPosition2.Y + result.Size / 1.20;

                daXOut.To = fieldSelected
                      ? originalEqualsPosition.X - MathLayouter.GetEqualsOperatorOffset(mathFirst) * scale
                      : (originalStepPosition1.X + originalStepPosition2.X) / 2.0 - mathFirst.Size.Width * scale / 2.0;

                daYOut.To = originalStepPosition1.Y - result.Size / 2 - mathFirst.Size.Height * scale * 2.0;

                // A freshly added canvas grows from scale 0. When the canvas is already showing,
                // the scale animates from its current value, so the overlay moves smoothly to the
                // new spot.
                if (!mResultCanvas.Children.Contains(resultCanvas))
                {
                    daScaleX.From = 0;
                    daScaleY.From = 0;
                    mResultCanvas.Children.Add(resultCanvas);
                }

                daScaleXOut.To = scale;
                daScaleYOut.To = scale;
                daScaleX.To = scale;
                daScaleY.To = scale;

                // The storyboard holds just the four translation and scale animations, each
                // lasting 200 ms.
                storyboard.Begin();

                MathLayouter.Foreground = foreground;
                MathLayouter.OperatorForeground = operatorForeground;
            }
        }

        /// <summary>
        /// Non-null while a hide fade is running. UpdateResultDisplay sets it to null to cancel the
        /// removal.
        /// </summary>
        Storyboard mHideStoryboard; // storyboard that hides result overlay

        /// <summary>
        /// Fades the result canvas to transparent over 300 ms, then removes it from mResultCanvas
        /// when the fade completes.
        /// </summary>
        void HideOverlay()
        {
            // animate opacity
            TimeSpan duration = TimeSpan.FromMilliseconds(300.0);
            Duration dur = new Duration(duration);

            DoubleAnimation daO = new DoubleAnimation();

            mHideStoryboard = new Storyboard();
            mHideStoryboard.Duration = dur;
            mHideStoryboard.Children.Add(daO);

            daO.Duration = dur;
            daO.To = 0;

            Storyboard.SetTarget(daO, resultCanvas);
            Storyboard.SetTargetProperty(daO, new PropertyPath("Opacity"));

            mHideStoryboard.Completed += delegate (object sndr, EventArgs args)
            {
                // A null field here means UpdateResultDisplay cancelled the fade, so the canvas
                // stays.
                if (mHideStoryboard == null)
                {
                    return; // animation terminated
                }

                // Once the canvas is removed, UpdateResultDisplay treats the overlay as hidden,
                // and later failures return early.
                mResultCanvas.Children.Remove(resultCanvas);
                mHideStoryboard = null;
            };

            mHideStoryboard.Begin();
        }

        /// <summary>
        /// Returns the width of a leading "=" when the node is unary with a constant "=" on its
        /// left. Any other shape returns 0.
        /// </summary>
        private double GetPrefixEqualsSize(ExponentMathLayoutNode node)
        {
            UnaryMathLayoutNode unary = node as UnaryMathLayoutNode;
            if (unary == null)
                return 0.0;

            ConstMathLayoutNode constNode = unary.Left as ConstMathLayoutNode;
            if (constNode == null)
                return 0.0;

            if (constNode.Constant != "=")
                return 0.0;

            // For example, an "=" that is 25 wide adds 25 to the halo width computed in
            // UpdateResultDisplay.
            return constNode.Size.Width;
        }

        /// <summary>
        /// Stores the result in the history, updates the scan statistics, plays a sound and shows the steps button.
        /// </summary>
        void HandleResult(MathResult result)
        {
            // Only reached for new results, so repeated scans of one expression add no history and
            // no statistics.
            AddHistoryItem(result);

            // track how many times user scanned expression
            UpdateScanStats();

            SoundNotification();
            // Added once; later results find the button already present.
            if (!ApplicationBar.Buttons.Contains(mNextButton))
            {
                ApplicationBar.Buttons.Add(mNextButton);
            }
        }


        /// <summary>
        /// Plays a success sound. The sound is a .wav file or resource and the implementation uses Microsoft.Xna libraries to play it
        /// </summary>
        protected void SoundNotification()
        {
            StreamResourceInfo sri = Application.GetResourceStream(new Uri("Assets/Recognition.wav", UriKind.Relative));
            SoundEffect soundEffect;
            // The stream is disposed once FromStream has read it into the SoundEffect.
            using (sri.Stream)
            {
                soundEffect = SoundEffect.FromStream(sri.Stream);
            }
            // XNA audio inside a Silverlight app needs the framework dispatcher pumped before a
            // sound is played.
            FrameworkDispatcher.Update();
            soundEffect.Play();
        }

        /// <summary>
        /// Is called when the help button is pressed and the help page is shown.
        /// </summary>
        private void Help_Click(object sender, EventArgs e)
		{
            // Storing the marker stops OnNavigatedTo from showing the hint again.
            this.SetSetting(SettingsHelp, SettingsHelpShown);
            mHelpHint.Visibility = System.Windows.Visibility.Collapsed;

            NavigationService.Navigate(new Uri("/HelpPage.xaml", UriKind.Relative));
		}

        /// <summary>
        /// Is called when the About button is pressed and the about page is shown.
        /// </summary>
        private void About_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/AboutPage.xaml", UriKind.Relative));
        }

        private void Camera_Tap(object sender, System.Windows.Input.GestureEventArgs e)
		{
            //  Display a test expression - simulate recognition (available if debugger is attached)
            string expr = "add(sub(abs(sub(const(20);const(38)));muli(const(4);over(const(2);const(3))));const(5))";
            // Only attached when a debugger is present. A parse failure is logged and nothing else
            // happens.
            MathResult test = new MathResult(expr);
            if (test.Steps == null)
            {
                Log.Error("Failed to parse test expression '{0}'", expr).Write();
                return;
            }

            // Sets only LastMathResult, so no overlay is shown and LastRecognitionData keeps its
            // old value.
            LastMathResult = test;
            HandleResult(LastMathResult);
        }

        /// <summary>
        /// Toggles between the result display and an edit box prefilled with the first step of
        /// LastMathResult, which must already be set when the edit view opens.
        /// </summary>
        private void Edit_Click(object sender, EventArgs e)
		{
			if(mResult.Visibility == System.Windows.Visibility.Visible)
			{
				// hide result
				mResult.Visibility = System.Windows.Visibility.Collapsed; // display edit
                mResultEdit.Text = MathFormatter.FormatExpressionSimple(LastMathResult.Steps.First().Right);
                mResultEdit.Visibility = System.Windows.Visibility.Visible;
                mResultEdit.Focus();
			}
			else
			{
				// hide edit
				mResultEdit.Visibility = System.Windows.Visibility.Collapsed;
				mResult.Visibility = System.Windows.Visibility.Visible;
			}
		}

        private void Steps_Click(object sender, EventArgs e)
		{
            NavigationService.Navigate(new Uri("/StepsPage.xaml", UriKind.Relative));
		}

        private void ResultEdit_KeyDown(object sender, KeyEventArgs e)
        {
			// Enter only switches the views back; the typed text is not applied here.
			if(e.Key == Key.Enter)
			{
                // hide edit box
				mResultEdit.Visibility = System.Windows.Visibility.Collapsed;
				mResult.Visibility = System.Windows.Visibility.Visible;
			}
        }
        
        /// <summary>
        /// Uses the current culture's calendar, week rule and first day of week, so week numbers
        /// follow the locale.
        /// </summary>
        public static int WeekInYear(DateTime date)
        {
            DateTimeFormatInfo info = System.Threading.Thread.CurrentThread.CurrentCulture.DateTimeFormat;
            return info.Calendar.GetWeekOfYear(date, info.CalendarWeekRule, info.FirstDayOfWeek);
        }

        private void UpdateScanStats()
        {
            int weekInYear = WeekInYear(DateTime.Now);
            // The count resets to 1 when either key is missing or the stored week differs. Only
            // the week number is compared, not the year.
            if(!settings.Contains("StatsWeek") || !settings.Contains("StatsCount") || 
                 (int)settings["StatsWeek"] != weekInYear)
            {
                settings["StatsWeek"] = weekInYear;
                settings["StatsCount"] = 1;
            }
            else
            {
                // Same week, so the count goes up; a stored count of 4 becomes 5.
                settings["StatsCount"] = (int)settings["StatsCount"] + 1;
            }

            // update last scan
            settings["StatsLastScan"] = DateTime.Now;

            // update tile, if needed
            PPWPMathTileAgent.TileUpdateAgent.UpdateTile();
        }

        private ObservableCollection<HistoryItem> historyItems = null;
        /// <summary>
        /// Created on first read. In the designer it holds two sample items; otherwise slots
        /// HistoryItem0 to HistoryItem19 are read in order, skipping empty ones, so the newest item
        /// comes first.
        /// </summary>
        public ObservableCollection<HistoryItem> HistoryItems
        {
            get
            {
                if (historyItems == null)
                {
                    if (DesignerProperties.IsInDesignTool)
                    {
                        historyItems = new ObservableCollection<HistoryItem>()
                                             {
                                                 new HistoryItem()
                                                 {
                                                     Title = "5+5-3=7", Description="22.05.2014"
                                                 },
                                                 new HistoryItem()
                                                 {
                                                     Title = "122*3221=2143554", Description="02.02.2013"
                                                 }
                                             };
                        return historyItems;
                    }

                    historyItems = new ObservableCollection<HistoryItem>();

                    // Hooked before the loading loop, so the placeholder and list already switch
                    // as stored items are added.
                    historyItems.CollectionChanged += historyItems_CollectionChanged;

                    for (uint i = 0; i < MaxHistoryItems; ++i)
                    {
                        HistoryItem item = this.GetSetting<HistoryItem>(HistoryItemLabel + i);
                        if (item != null)
                            historyItems.Add(item);
                    }
                }

                return historyItems;
            }
        }

        /// <summary>
        /// Shows the list and hides the placeholder when items exist, and does the reverse when the
        /// list is empty. Each branch checks the current state first, so it switches only once.
        /// </summary>
        void historyItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (historyItems.Count > 0)
            {
                if (mHistoryPlaceholder.Visibility == System.Windows.Visibility.Visible)
                {
                    // show list, hide message
                    mHistoryPlaceholder.Visibility = System.Windows.Visibility.Collapsed;
                    mHistoryList.Visibility = System.Windows.Visibility.Visible;
                }
            }
            else if (historyItems.Count == 0 && mHistoryPlaceholder.Visibility == System.Windows.Visibility.Collapsed)
            {
                // hide list, show message
                mHistoryList.Visibility = System.Windows.Visibility.Collapsed;
                mHistoryPlaceholder.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Puts a result at the front of both the stored slots and the in-memory list. Results
        /// whose formatted title is blank are ignored.
        /// </summary>
        public void AddHistoryItem(MathResult result)
        {
            string title = MathFormatter.FormatSimple(result);
            if (title == null || title.Trim().Length == 0)
                return;

            // do not add duplicates
            HistoryItem prev = this.GetSetting<HistoryItem>(HistoryItemLabel + 0);
            // Only the most recent entry is compared, so an older repeated expression is added
            // again.
            if (prev != null && prev.Expression == result.Expression)
                return; // duplicate

            // shift history items
            for (uint i = MaxHistoryItems - 1; i > 0; --i)
            {
                // Copies slot i-1 into slot i from the end backwards, so each slot is copied
                // before it is overwritten, and slot 19's old content is dropped. Because
                // SetSetting ignores null, an empty slot i-1 leaves slot i unchanged.
                this.SetSetting(HistoryItemLabel + i, this.GetSetting<HistoryItem>(HistoryItemLabel + (i - 1)));
            }

            // Description is the current time in the current culture's default format.
            HistoryItem item = new HistoryItem() { Expression = result.Expression, Title = title.Trim(), Description = DateTime.Now.ToString() };

            // add new item at the beginning
            historyItems.Insert(0, item);
            // Slot 0 is written last, after the shift has already copied its old value to slot 1.
            this.SetSetting(HistoryItemLabel + 0, item);
        }

        /// <summary>
        /// Returns null when the key is absent.
        /// </summary>
        T GetSetting<T>(string settingKey) where T : class
        {
            T value;
            if (!settings.TryGetValue<T>(settingKey, out value))
            {
                return null;
            }

            return value;
        }

        void SetSetting<T>(string key, T value) where T : class
        {
            // Null values are ignored, so this method cannot clear a key.
            if (value == null)
            {
                return;
            }

            settings[key] = value;
        }

        /// <summary>
        /// Twenty slots, keyed HistoryItem0 to HistoryItem19.
        /// </summary>
        public const uint MaxHistoryItems = 20;
        public const string HistoryItemLabel = "HistoryItem";

        /// <summary>
        /// Stored in isolated settings. Expression is parsed back into a MathResult by
        /// ListBox_SelectionChanged, while Title and Description are only shown.
        /// </summary>
        public class HistoryItem
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public string Expression { get; set; }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection below fires this handler again with no added items, and that
            // call ends here.
            if (e.AddedItems.Count == 0)
                return; // selection was cleared

            // clear selection, since steps are based on LastMathResult, which we're about to change!
            mHistoryList.SelectedItem = null;

            // The stored expression is parsed again to rebuild LastMathResult before the steps
            // page opens.
            HistoryItem historyItem = e.AddedItems[0] as HistoryItem;
            // restore result from expression
            LastMathResult = new MathResult(historyItem.Expression);

            // navigate to steps page
            NavigationService.Navigate(new Uri("/StepsPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// The finger's vertical drag, as a fraction of the viewfinder height, changes RoiHeight,
        /// clipped to 0.05..0.4. For example, 50 px on a 500 px viewfinder adds 0.1, taking 0.2 to
        /// 0.3.
        /// </summary>
        private void GarteLix_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // adjust RoiHeight, based the movement of the finger
            RoiHeight = ClipValue(RoiHeight + e.DeltaManipulation.Translation.Y / mViewfinder.ActualHeight,
                0.05, RoiCenterVertical);

            // No animation while dragging, so the viewfinder follows the finger directly.
            UpdateRoi(false);
        }

        /// <summary>
        /// Clamps value into [min, max]; for example, (0.45, 0.05, 0.4) gives 0.4.
        /// </summary>
        public static double ClipValue(double value, double min, double max)
        { 
            return (value < min) ? min : (value > max) ? max : value;
        }

        private void Feedback_Click(object sender, EventArgs e)
        {
            // Opens the feedback page; the feedback button leading here is removed when the camera
            // is not supported.
            NavigationService.Navigate(new Uri("/FeedbackPage.xaml", UriKind.Relative));
        }
    }
}
