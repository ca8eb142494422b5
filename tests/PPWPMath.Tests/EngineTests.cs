// Tests of recognition through the app's own bridge and recognizer delegate on the engine stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SolnoDor;
using SolnoDor.Recognition;
using Xunit;

namespace PPWPMath.Tests
{
    /// <summary>
    /// xUnit creates a new instance of this class for each test and disposes it afterwards, so
    /// every test starts with its own bridge and callback, and Dispose resets the static scene that
    /// all the tests share.
    /// </summary>
    public class EngineTests : IDisposable
    {
        /// <summary>Records what the bridge reports; while Gate is set, the first report waits for it.</summary>
        private class Callback : RecognitionCallback
        {
            /// <summary>
            /// Each report is a pair of (reported through the timeout callback, data list), stored
            /// in arrival order; Take blocks until one arrives, which is how Recognize waits for
            /// the callback to run.
            /// </summary>
            public readonly BlockingCollection<Tuple<bool, IList<RecognitionData>>> Reports = new BlockingCollection<Tuple<bool, IList<RecognitionData>>>();
            /// <summary>
            /// This event is set before the gate is checked, so a test can tell that a report is in
            /// progress while it is still held; nothing resets it.
            /// </summary>
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
            public ManualResetEventSlim Gate;

            public void OnRecognitionDone(IList<RecognitionData> dataList)
            {
                Report(false, dataList);
            }

            public void OnRecognitionDoneWithTimeout(IList<RecognitionData> dataList)
            {
                Report(true, dataList);
            }

            /// <summary>
            /// The report only shows up in Reports once the gate opens, so a held report is visible
            /// through Entered but not through Take.
            /// </summary>
            private void Report(bool timeout, IList<RecognitionData> dataList)
            {
                Entered.Set();
                if (Gate != null)
                {
                    Gate.Wait();
                }
                Reports.Add(Tuple.Create(timeout, dataList));
            }
        }

        private readonly Callback callback = new Callback();
        private readonly NativeRecognizerBridge bridge;

        public EngineTests()
        {
            // The app leaves its camera page, so only this test's bridge recognizes frames.
            TestPhone.Home();
            TestPhone.Run("tap about");
            RecognizerSettings settings = new RecognizerSettings();
            // Passing true to CreateInstance allows a non-public parameterless constructor, which
            // gives this test a separate bridge rather than the app's own.
            bridge = (NativeRecognizerBridge)Activator.CreateInstance(typeof(NativeRecognizerBridge), true);
            bridge.Settings = settings;
            bridge.Callback = callback;
            // The delegate gets the same settings object as the bridge, so a change made through
            // bridge.Settings, such as the timeout in one test, also reaches the delegate.
            bridge.Delegate = new RecognizerDelegate(null, null, settings);
            // The constructor blocks until initialization has finished, so every test queues
            // frames on a ready bridge.
            bridge.Initialize().Wait();
        }

        public void Dispose()
        {
            SolnoDor.GarteLixComponent.Scene = null;
            TestPhone.Home();
        }

        private static FrameInfo Frame()
        {
            // The pixels are all zero; what gets recognized is set through GarteLixComponent.Scene
            // before the frame is queued.
            return new FrameInfo(null, new int[640 * 480], ImageFormat.BGRA8888, 640, 480, true, false);
        }

        private Tuple<bool, IList<RecognitionData>> Recognize(string scene)
        {
            SolnoDor.GarteLixComponent.Scene = scene;
            bridge.QueueRecognition(Frame()).Wait();
            Tuple<bool, IList<RecognitionData>> report = callback.Reports.Take();
            // This runs only after the report has been taken, so the next Recognize call finds the
            // bridge ready to accept another frame.
            bridge.PrepareForNextRecognition().Wait();
            return report;
        }

        [Fact]
        public void FrameWithAnExpressionGivesValidDataAndAnEmptySceneNone()
        {
            MathRecognitionData data = (MathRecognitionData)Recognize("add(const(1);const(2))").Item2.Single();
            Assert.True(data.IsValid);
            Assert.Equal("add(const(1);const(2))", data.Results.Single().Expression);
            Assert.Equal(2, data.Results.Single().Steps.Count());
            // The same bridge, given an empty scene, must report no valid entries.
            Assert.DoesNotContain(Recognize("").Item2, d => d.IsValid);
        }

        [Fact]
        public void RecognitionAfterTheTimeoutIsReportedAsTimedOut()
        {
            // With a zero timeout and a 20 ms sleep, the timeout has passed before the frame is
            // queued. The unbalanced expression then comes back flagged as timed out with invalid
            // data, and a second call reports no timeout, so the flag applies to one report only.
            bridge.Settings.RecognitionTimeout = 0;
            bridge.StartRecognitionTimeout();
            Thread.Sleep(20);
            Tuple<bool, IList<RecognitionData>> report = Recognize("add(const(1)");
            Assert.True(report.Item1);
            Assert.False(report.Item2.Single().IsValid);
            Assert.False(Recognize("add(const(1)").Item1);
        }

        [Fact]
        public void RemovingABridgeThatWasNeverInitializedClearsIt()
        {
            // Reads the bridge's private static instance field and keeps the app's value, which
            // the finally block puts back whatever the assertion does.
            FieldInfo instance = typeof(NativeRecognizerBridge).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic);
            object app = instance.GetValue(null);
            try
            {
                instance.SetValue(null, Activator.CreateInstance(typeof(NativeRecognizerBridge), true));
                NativeRecognizerBridge.RemoveInstance();
                Assert.Null(instance.GetValue(null));
            }
            finally
            {
                instance.SetValue(null, app);
            }
        }

        [Fact]
        public void TerminateCancelsTheWorkQueuedBehindIt()
        {
            // The gate holds the first report inside the callback. Waiting on Entered makes sure
            // the first recognition is already running before Terminate and a second
            // QueueRecognition are issued. Opening the gate then lets the first finish, while the
            // second must end cancelled and the bridge must go back to Uninitialized.
            callback.Gate = new ManualResetEventSlim();
            SolnoDor.GarteLixComponent.Scene = "add(const(1);const(2))";
            Task first = bridge.QueueRecognition(Frame());
            callback.Entered.Wait();
            Task terminate = bridge.Terminate();
            Task queued = bridge.QueueRecognition(Frame());
            callback.Gate.Set();
            terminate.Wait();
            Assert.True(first.IsCompletedSuccessfully);
            // Wait on a cancelled task throws an AggregateException, so this shows the queued work
            // did not run to completion.
            Assert.Throws<AggregateException>(() => queued.Wait());
            Assert.True(queued.IsCanceled);
            Assert.Equal(RecognizerState.Uninitialized, bridge.State);
        }
    }
}
