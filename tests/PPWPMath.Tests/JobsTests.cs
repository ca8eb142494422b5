// One test a job of the app, driven through the phone shell as a user drives it from the README's start.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.AspNetCore.Builder;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Scheduler;
using Newtonsoft.Json.Linq;
using PhoneHost;
using PPWPMathTileAgent;
using SkiaSharp;
using SolnoDor;
using SolnoDor.Hardware.Camera;
using SolnoDor.Hardware.Camera.Focus;
using SolnoDor.UserControls;
using Windows.Foundation;
using Windows.Phone.Media.Capture;
using WindowsPhone;
using Xunit;
using Size = Windows.Foundation.Size;

namespace PPWPMath.Tests
{
    /// <summary>
    /// Most tests begin with TestPhone.Home, which brings the shared phone shell back to the main
    /// page. Elements and page state are read inside Phone.Invoke, and printed output is collected
    /// through TestPhone.Run and Since.
    /// </summary>
    public class JobsTests
    {
        /// <summary>
        /// The cast is made by the caller's type argument, so asking for the wrong element type
        /// throws an InvalidCastException.
        /// </summary>
        private static T Element<T>(string name) where T : FrameworkElement
        {
            return (T)Phone.Invoke(() => Shell.Find(name));
        }

        private static string Text(string name)
        {
            return Phone.Invoke(() => ((TextBlock)Shell.Find(name)).Text);
        }

        /// <summary>Scans the expression until the main page has taken it as its last result, then clears the scene.</summary>
        private static string Scan(string expression)
        {
            // Mark and Since capture everything printed during this scan, including the clearing
            // scan at the end.
            int mark = TestPhone.Mark;
            TestPhone.Run("scan " + expression);
            // LastMathResult is static, so waiting on its expression makes sure the page has
            // handled this scan and not an earlier one.
            TestPhone.WaitFor(() => MainPage.LastMathResult != null && MainPage.LastMathResult.Expression == expression);
            // A bare scan command with no expression clears the scene, and the 300 ms wait before
            // it gives the page time to take in the result.
            TestPhone.Run("wait 300", "scan");
            return TestPhone.Since(mark);
        }

        [Fact]
        public void StartShowsTheCameraScanWindowAndAppBar()
        {
            MainPage main = TestPhone.Home();
            string shown = TestPhone.Run("show");
            Assert.Contains("[page] MainPage PortraitUp", shown);
            Assert.Contains("Viewfinder mViewfinder @", shown);
            Assert.Contains("[appbar] buttons: feedback, help", shown);
            Assert.Contains("| menu: about", shown);
            Assert.True(Phone.Invoke(() => main.mGarteLix.IsInitialized && main.mRectTop.Height > 0));
        }

        [Fact]
        public void ScanShowsTheResultOnceAndRecordsIt()
        {
            MainPage main = TestPhone.Home();
            int count = Phone.Invoke(() => main.HistoryItems.Count);
            // StatsCount may be missing on a fresh store, so the boxed default of 0 keeps the
            // later int cast valid.
            object scans = IsolatedStorageSettings.ApplicationSettings.Contains("StatsCount") ? IsolatedStorageSettings.ApplicationSettings["StatsCount"] : 0;
            string printed = Scan("add(const(7);mul(const(2);const(3)))");
            // Frames keep arriving while the scene is set, yet exactly one sound line must be
            // printed, so the result is only announced once.
            Assert.Single(printed.Split('\n'), line => line.StartsWith("[sound]"));
            Assert.Contains("[tile]", printed);
            Assert.Equal(count + 1, Phone.Invoke(() => main.HistoryItems.Count));
            Assert.Equal("7+2×3=13", Phone.Invoke(() => main.HistoryItems[0].Title));
            Assert.Equal((int)scans + 1, (int)IsolatedStorageSettings.ApplicationSettings["StatsCount"]);
            string shown = TestPhone.Run("show");
            Assert.Contains("TextBlock \"13\"", shown);
            Assert.Contains("steps | menu", shown);

            // Save followed by Unload drops the cached settings, and a newly built MainPage must
            // still list this scan first.
            IsolatedStorageSettings.ApplicationSettings.Save();
            IsolatedStorageSettings.Unload();
            Assert.Equal("7+2×3=13", Phone.Invoke(() => new MainPage().HistoryItems[0].Title));
        }

        [Fact]
        public void ContinuousScanningAlsoHandsTheResultToThePage()
        {
            MainPage main = TestPhone.Home();
            int count = Phone.Invoke(() => main.HistoryItems.Count);
            // The finally block puts SingleScan back, so a failed assertion does not leave later
            // tests in segmentation mode.
            App.GarteLixSettings.RecognitionMode = RecognitionMode.SEGMENTATION;
            try
            {
                Scan("add(const(4);mul(const(5);const(6)))");
            }
            finally
            {
                App.GarteLixSettings.RecognitionMode = RecognitionMode.SingleScan;
            }
            Assert.Equal("4+5×6=34", Phone.Invoke(() => main.HistoryItems[0].Title));
            Assert.Equal(count + 1, Phone.Invoke(() => main.HistoryItems.Count));
        }

        [Fact]
        public void ShakingHidesTheResultUntilThePhoneIsStill()
        {
            MainPage main = TestPhone.Home();
            string expression = "mul(const(6);sub(const(9);const(2)))";
            TestPhone.Run("scan " + expression);
            // This also waits for the result canvas to have children, so the shake below has
            // something to hide.
            TestPhone.WaitFor(() => MainPage.LastMathResult != null && MainPage.LastMathResult.Expression == expression && main.mResultCanvas.Children.Count > 0);
            int count = Phone.Invoke(() => main.HistoryItems.Count);
            int mark = TestPhone.Mark;
            // A 1000 ms shake empties the canvas, and after 1500 ms of stillness the result
            // returns. The returning result plays no sound and adds no history entry.
            TestPhone.Run("shake 1000");
            Assert.Empty(Phone.Invoke(() => main.mResultCanvas.Children));
            TestPhone.Run("wait 1500");
            Assert.NotEmpty(Phone.Invoke(() => main.mResultCanvas.Children));
            TestPhone.Run("scan");
            Assert.DoesNotContain("[sound]", TestPhone.Since(mark));
            Assert.Equal(count, Phone.Invoke(() => main.HistoryItems.Count));
        }

        /// <summary>A camera whose focus answers come from the test.</summary>
        private sealed class FocusingCamera : ICameraCaptureDevice
        {
            /// <summary>
            /// Called on every FocusAsync, so each test step can swap in a different answer.
            /// </summary>
            public Func<CameraFocusStatus> Focus;
            public Size PreviewResolution { get { return new Size(640, 480); } }
            public uint SensorRotationInDegrees { get { return 90; } }
            public CameraSensorLocation SensorLocation { get { return CameraSensorLocation.Back; } }
            /// <summary>
            /// The add and remove handlers do nothing, so this camera never raises preview frames.
            /// </summary>
            public event TypedEventHandler<ICameraCaptureDevice, object> PreviewFrameAvailable { add { } remove { } }
            public void GetPreviewBufferArgb(int[] pixels) { }
            public Task<CameraFocusStatus> FocusAsync() { return Task.FromResult(Focus()); }
            public void SetProperty(Guid propertyId, object value) { }
            public Task SetPreviewResolutionAsync(Size value) { return Task.CompletedTask; }
            public void Dispose() { }
        }

        [Fact]
        public void FocusIsAskedForAgainAfterNoCameraAnExceptionOrAFailure()
        {
            MainPage main = TestPhone.Home();
            AutoFocusManager focus = new AutoFocusManager(null);
            // Reflection fetches the main page camera control's private mCameraManager, so the
            // focus manager works against the app's own camera manager. The first DoAutofocus runs
            // before any camera has been set.
            focus.SetCameraManager((CameraManager)typeof(BaseCameraControl).GetField("mCameraManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(main.mGarteLix));
            Phone.Invoke(() => focus.DoAutofocus(true));
            Assert.False(focus.IsAutofocusing());

            // The exception thrown from FocusAsync must not leave the manager stuck in the
            // autofocusing state.
            FocusingCamera camera = new FocusingCamera { Focus = () => { throw new InvalidOperationException("camera busy"); } };
            focus.SetCamera(camera);
            Phone.Invoke(() => focus.DoAutofocus(true));
            Assert.False(focus.IsAutofocusing());

            // A failed focus waits half a second before it asks again, without holding the UI thread.
            int answers = 0;
            // The first answer is NotLocked and every later one is Locked. The call must return
            // within 400 ms even though the retry waits half a second, and exactly two answers
            // show that it retried once before locking.
            camera.Focus = () => ++answers == 1 ? CameraFocusStatus.NotLocked : CameraFocusStatus.Locked;
            Stopwatch watch = Stopwatch.StartNew();
            Phone.Invoke(() => focus.DoAutofocus(true));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 400);
            TestPhone.WaitFor(() => focus.IsCameraFocused());
            Assert.Equal(2, answers);
        }

        [Fact]
        public void DragResizesTheScanWindow()
        {
            MainPage main = TestPhone.Home();
            double top = Phone.Invoke(() => main.mRectTop.Height);
            TestPhone.Run("drag mGarteLix -80");
            // Dragging by -80 makes the top margin 40 taller, half the drag with the opposite
            // sign; dragging by 80 undoes it. Both checks are compared to 3 decimal places.
            Assert.Equal(top + 40, Phone.Invoke(() => main.mRectTop.Height), 3);
            TestPhone.Run("drag mGarteLix 80");
            Assert.Equal(top, Phone.Invoke(() => main.mRectTop.Height), 3);
        }

        [Fact]
        public void RotationLaysThePageOutAgain()
        {
            MainPage main = TestPhone.Home();
            double top = Phone.Invoke(() => main.mRectTop.Height);
            try
            {
                TestPhone.Run("rotate LandscapeLeft");
                // In landscape the result canvas must span 800 wide; the finally block turns the
                // phone back so other tests start in portrait.
                Assert.Equal(PageOrientation.LandscapeLeft, Phone.Invoke(() => main.mGarteLix.PageOrientation));
                Assert.Equal(800, Phone.Invoke(() => main.mResultCanvas.ActualWidth));
                // The scan window turns with the phone: its top edge becomes its left edge.
                Assert.Equal(top, Phone.Invoke(() => main.mRectLeft.Width), 3);
            }
            finally
            {
                TestPhone.Run("rotate PortraitUp");
            }
            // Once back in portrait, the left margin of the scan window must return to its
            // expected width.
            Assert.Equal(24, Phone.Invoke(() => main.mRectLeft.Width), 3);
        }

        [Fact]
        public void HistoryEntryOpensItsSteps()
        {
            TestPhone.Home();
            // For this expression the steps page reports two steps.
            Scan("sub(const(10);pow(const(2);const(3)))");
            TestPhone.Run("select mHistoryList 0");
            Assert.IsType<StepsPage>(Phone.Invoke(() => Shell.Page));
            Assert.Equal("2", Text("mTotalSteps"));
            MainPage main = TestPhone.Home();
            // Returning to the main page must leave no history entry selected.
            Assert.Null(Phone.Invoke(() => main.mHistoryList.SelectedItem));
        }

        [Fact]
        public void StepsPageWalksThroughTheSteps()
        {
            TestPhone.Home();
            // The expression with a bracket has three steps, and the first one shows -1.
            Scan("mul(bracket(sub(const(1);const(2)));const(3))");
            TestPhone.Run("tap steps");
            Assert.Equal("Step 1", Text("mCurrentStep"));
            Assert.Equal("3", Text("mTotalSteps"));
            Assert.False(Element<Button>("mButtonPrevious").IsEnabled);
            Assert.Contains("TextBlock \"-1\"", TestPhone.Run("show"));

            // At the last step, the progress marker is translated to X 320, Next is disabled and
            // the feedback button is shown.
            TestPhone.Run("tap mButtonNext", "tap mButtonNext");
            Assert.Equal("Step 3", Text("mCurrentStep"));
            Assert.Equal(320, Phone.Invoke(() => ((TranslateTransform)Element<FrameworkElement>("mStepProgress").RenderTransform).X), 3);
            Assert.False(Element<Button>("mButtonNext").IsEnabled);
            Assert.Equal(Visibility.Visible, Element<Button>("mButtonFeedback").Visibility);

            TestPhone.Run("tap mButtonPrevious");
            Assert.Equal("Step 2", Text("mCurrentStep"));
            // The feedback button still opens FeedbackPage after stepping back to step 2.
            TestPhone.Run("tap mButtonFeedback");
            Assert.IsType<FeedbackPage>(Phone.Invoke(() => Shell.Page));
        }

        [Fact]
        public void StepsKeepTheExponentOfAPowerBaseAndCentreAFractionOnItsRule()
        {
            TestPhone.Start();
            // Lays out only the right side of the first step on a new canvas, inside Phone.Invoke.
            Func<string, Canvas> draw = expression => Phone.Invoke(() =>
            {
                Canvas canvas = new Canvas();
                new MathResult(expression).Steps.First().Right.Layout(canvas);
                return canvas;
            });
            // The nested power must show the texts 2, 3, 2 in that order, so the inner power keeps
            // its own exponent in the first step.
            Assert.Equal(new[] { "2", "3", "2" }, draw("pow(pow(const(2);const(3));const(2))").Children.OfType<TextBlock>().Select(t => t.Text));

            Canvas fraction = draw("pow(over(const(2);const(3));const(2))");
            System.Windows.Shapes.Line rule = fraction.Children.OfType<System.Windows.Shapes.Line>().Single();
            TextBlock over = fraction.Children.OfType<TextBlock>().First();
            // Within the numerator's own padding (half a pixel on the left, one on the right).
            Assert.InRange(Canvas.GetLeft(over) + over.ActualWidth / 2 - (Canvas.GetLeft(rule) + rule.X2 / 2), -1, 1);
        }

        [Fact]
        public void HelpPageAnimatesItsTabsAndShowsSamples()
        {
            MainPage main = TestPhone.Home();
            TestPhone.Run("tap help");
            // Opening help sets the hand's vertical translation to -100/3, compared to 3 decimal
            // places.
            Assert.Equal(-100d / 3d, Phone.Invoke(() => ((CompositeTransform)Element<FrameworkElement>("mHand").RenderTransform).TranslateY), 3);
            TestPhone.Run("tap analyze");
            // After the analyze tab is tapped, the previous-tab control is dimmed to 0.4, the
            // sample expression has been laid out, and its value 3.2 is shown.
            Assert.Equal(0.4, Phone.Invoke(() => Element<FrameworkElement>("mHelpPrevious").Opacity));
            Assert.True(Element<Canvas>("mExpression1").Width > 0);
            Assert.Contains("TextBlock \"3.2\"", TestPhone.Run("show"));
            TestPhone.Home();
            // After help has been visited, the hint on the main page stays collapsed.
            Assert.Equal(Visibility.Collapsed, Phone.Invoke(() => main.mHelpHint.Visibility));
        }

        [Fact]
        public void AboutPageShowsVersionsAndOpensLinks()
        {
            TestPhone.Home();
            TestPhone.Run("tap about");
            // A single Run prints the page and then the two link taps, so the version texts and
            // both launched tasks appear in one output.
            string shown = TestPhone.Run("show", "tap info@mathapp.example", "tap www.mathapp.example");
            Assert.Contains("\"Application v1.0.0\"", shown);
            Assert.Contains("\"Native 1.0.0-standin\"", shown);
            Assert.Contains("[task] EmailComposeTask To=info@mathapp.example", shown);
            Assert.Contains("[task] WebBrowserTask Uri=http://www.mathapp.example/", shown);
        }

        [Fact]
        public void FeedbackUploadsTheScanAndOffersARetryWhenRefused()
        {
            string folder = Path.Combine(Path.GetTempPath(), "feedback-test-" + Guid.NewGuid());
            // Port 0 makes the server pick a free port. Routing the default web proxy to the
            // server's actual URL sends the app's upload to this local server.
            WebApplication server = FeedbackServer.FeedbackServer.Start("http://127.0.0.1:0", folder);
            WebRequest.DefaultWebProxy = new WebProxy(server.Urls.First());
            TestPhone.Home();
            Scan("div(const(9);const(3))");
            TestPhone.Run("tap feedback");
            Assert.True(Element<Button>("mButtonSend").IsEnabled);
            TestPhone.Run("type mComment the 9 was a 4", "tap mButtonSend");
            // The test waits for build.txt before reading the archive, then expects exactly one
            // feedback.zip anywhere under the folder, with its three entries in this order.
            TestPhone.WaitFor(() => Directory.Exists(folder) && Directory.GetFiles(folder, "build.txt", SearchOption.AllDirectories).Any());
            using (ZipArchive zip = ZipFile.OpenRead(Directory.GetFiles(folder, "feedback.zip", SearchOption.AllDirectories).Single()))
            {
                Assert.Equal(new[] { "description.json", "fullimage.jpg", "roiimage.jpg" }, zip.Entries.Select(e => e.Name));
                JObject description = JObject.Parse(new StreamReader(zip.GetEntry("description.json").Open()).ReadToEnd());
                Assert.Equal("the 9 was a 4", (string)description["comment"]);
                Assert.Equal("div(const(9);const(3))", (string)description["equation"]);
            }
            // With the server stopped, the second send must fail and raise the message box below.
            server.StopAsync().Wait();

            TestPhone.Run("tap feedback", "type mComment again", "tap mButtonSend");
            TestPhone.WaitFor(() => CustomMessageBox.Open != null);
            CustomMessageBox refused = CustomMessageBox.Open;
            Assert.Equal("Could not send feedback", refused.Caption);
            Assert.Equal("Retry Now", refused.LeftButtonContent);
            // The left answer is Retry Now, which fails again and opens a new box; the right
            // answer closes it and leaves no box open.
            TestPhone.Run("answer left");
            TestPhone.WaitFor(() => CustomMessageBox.Open != null);
            Assert.NotSame(refused, CustomMessageBox.Open);
            TestPhone.Run("answer right");
            Assert.Null(CustomMessageBox.Open);
        }

        [Fact]
        public void PhoneWithoutCameraSaysSo()
        {
            TestPhone.Home();
            // The finally block sets the camera back before returning home, so a failed assertion
            // does not leak a phone without a camera into later tests.
            Phone.HasCamera = false;
            try
            {
                // A fresh navigation builds a new MainPage, which reads HasCamera while the flag
                // is false.
                Phone.Invoke(() => Shell.Page.NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative)));
                string shown = TestPhone.Run("show");
                Assert.Contains("TextBlock mNotSupported \"The camera is not supported on this device.\" @", shown);
                Assert.Contains("GarteLixControl mGarteLix collapsed", shown);
                Assert.Contains("[appbar] buttons: help |", shown);
                Assert.False(Phone.Invoke(() => ((MainPage)Shell.Page).mGarteLix.IsInitialized));
            }
            finally
            {
                Phone.HasCamera = true;
            }
            TestPhone.Home();
        }

        [Fact]
        public void BackgroundAgentUpdatesTheTileImages()
        {
            TestPhone.Home();
            Scan("sub(const(8);const(5))");
            // The agent command runs the periodic task once. Its output must show renders at 159
            // and 336 pixels carrying the current StatsCount, a tile update, and completion.
            string printed = TestPhone.Run("agent");
            Assert.Contains("[agent] " + TileUpdateAgent.PeriodicTaskName + " invoked", printed);
            string texts = string.Format("\"{0}\" \"scans this week\" \"just now\" \"since last scan\"", IsolatedStorageSettings.ApplicationSettings[TileUpdateAgent.StatsCount]);
            Assert.Contains("[render] 159x159 " + texts, printed);
            Assert.Contains("[render] 336x336 " + texts, printed);
            Assert.Contains("[tile] Title=PPWPMath", printed);
            Assert.Contains("[agent] " + TileUpdateAgent.PeriodicTaskName + " completed", printed);
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Each tile file is decoded with SkiaSharp to check that it is a JPEG at the size
                // it was rendered at.
                foreach (var tile in new[] { Tuple.Create("MySmallTile.jpg", 159), Tuple.Create("MyMediumTile.jpg", 336) })
                {
                    using (Stream stream = store.OpenFile("Shared/ShellContent/" + tile.Item1, FileMode.Open))
                    using (SKCodec codec = SKCodec.Create(stream))
                    {
                        Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
                        Assert.Equal(tile.Item2, codec.Info.Width);
                        Assert.Equal(tile.Item2, codec.Info.Height);
                    }
                }
            }
        }

        [Fact]
        public void BackgroundAgentIsRegisteredAtEachStart()
        {
            TestPhone.Start();
            PeriodicTask first = (PeriodicTask)ScheduledActionService.Find(TileUpdateAgent.PeriodicTaskName);
            // The task registered at start must expire between 13 and 14 days from now.
            Assert.InRange(first.ExpirationTime, DateTime.Now.AddDays(13), DateTime.Now.AddDays(14));
            // Running the private registration again must replace the task with a new object while
            // leaving exactly one periodic task registered.
            Phone.Invoke(() => typeof(App).GetMethod("InitializePeriodicTileUpdate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Application.Current, null));
            Assert.NotSame(first, ScheduledActionService.Find(TileUpdateAgent.PeriodicTaskName));
            Assert.Single(ScheduledActionService.GetActions<PeriodicTask>());
        }
    }
}
