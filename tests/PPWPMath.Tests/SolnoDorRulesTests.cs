// Tests of the SolnoDor rules (camera size choice, shake filter and hysteresis, quadrilateral geometry) and the tile agent's colour fix.
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Devices.Sensors;
using Microsoft.Xna.Framework;
using PPWPMathTileAgent;
using SolnoDor.Hardware.Accelerometer;
using SolnoDor.Hardware.Camera.Strategy;
using SolnoDor.UserControls.Geometry;
using Xunit;
using Size = Windows.Foundation.Size;

namespace PPWPMath.Tests
{
    /// <summary>
    /// Rules are driven directly, and the accelerometer manager through its private reading
    /// handler, without any device.
    /// </summary>
    public class SolnoDorRulesTests
    {
        private static readonly Size Screen = new Size(480, 800);

        [Fact]
        public void PreviewWithLowestPixelAndAspectPenaltyIsChosen()
        {
            // Scores: 640x480 ≈ 1388.9, 800x480 ≈ 977.8, 1280x720 ≈ 788.9.
            var sizes = new[] { new Size(640, 480), new Size(800, 480), new Size(1280, 720) };
            Assert.Equal(new Size(1280, 720), new CameraResolutionChooser().GetOptimalPreviewResolution(Screen, sizes));
        }

        [Fact]
        public void PreviewSkipsWidthsNotMultipleOfFourAndSizesBelowMinimum()
        {
            // 1922x1080 (≈125.5) and 400x240 (≈1144.4) would beat 640x480 (≈1388.9) if not skipped.
            var chooser = new CameraResolutionChooser();
            Size tooSmall = new Size(400, 240), oddWidth = new Size(1922, 1080);
            // With both skipped, 640x480 is the only eligible size and is chosen despite its worse
            // score.
            Assert.Equal(new Size(640, 480), chooser.GetOptimalPreviewResolution(Screen, new[] { tooSmall, oddWidth, new Size(640, 480) }));
            // When no size qualifies the chooser returns an empty Size rather than failing.
            Assert.True(chooser.GetOptimalPreviewResolution(Screen, new[] { tooSmall, oddWidth }).IsEmpty);
        }

        [Fact]
        public void CaptureHasNearestAspectRatioAndEarlierWinsTies()
        {
            // Preview 5:3; 4:3 is 0.333 away, both 16:9 sizes 0.111 away.
            var captures = new[] { new Size(2592, 1944), new Size(3264, 1836), new Size(1920, 1080) };
            // 800÷480 ≈ 1.667 against 1.333 and 1.778, so the two 16:9 sizes tie and 3264x1836,
            // listed first, is chosen.
            Assert.Equal(new Size(3264, 1836),
                new CameraResolutionChooser().GetCaptureResolutionBasedOnPreviewResolution(new Size(800, 480), captures));
        }

        [Fact]
        public void HighPassFilterRemovesSteadyAccelerationAndKeepsChanges()
        {
            var filter = new HighPassAccelerometerFilter(0.02f, 1.0f); // constant 1 / (1 + 1) = 0.5
            var z = new List<float>();
            for (int i = 0; i < 10; i++)
            {
                filter.AddAcceleration(0, 0, -1);
                z.Add(filter.Z);
            }
            // Each repeat of the same −1 reading halves the output: −0.5, −0.25, −0.125, and after
            // ten readings 0.5 to the tenth ≈ 0.00098 is under 0.001.
            Assert.Equal(new[] { -0.5f, -0.25f, -0.125f }, z.GetRange(0, 3));
            Assert.True(System.Math.Abs(z[9]) < 0.001f);
            filter.AddAcceleration(0.5f, 0, -1);
            // X held at 0 and then stepping to 0.5 comes through as 0.5 × 0.5 = 0.25 on the first
            // changed reading.
            Assert.Equal(0.25f, filter.X);
        }

        [Fact]
        public void ShakingStartsAboveMoveThresholdAndStopsOnlyBelowStopThreshold()
        {
            var events = new Recorder();
            // The low-pass filter passes readings through, so the magnitude is the reading's length.
            var manager = new AccelerometerManager(new LowPassAccelerometerFilter(50, 5), 20);
            manager.SetAccelerometerDelegate(events);
            // Calling the private handler by reflection processes readings synchronously and in
            // order, with no sensor and a null sender.
            MethodInfo handler = typeof(AccelerometerManager).GetMethod("accelerometer_CurrentValueChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            void Read(float x) => handler.Invoke(manager, new object[] { null,
                new SensorReadingEventArgs<AccelerometerReading> { SensorReading = new AccelerometerReading { Acceleration = new Vector3(x, 0, 0) } } });

            Read(0f);      // starts shaking -> stopped
            Read(0.05f);   // still: between thresholds, nothing
            Read(0.2f);    // started
            Read(0.3f);    // already shaking, no second start
            Read(0.05f);   // shaking: between thresholds, not stopped
            Assert.True(manager.IsPhoneShaking);
            Read(0.005f);  // stopped
            Assert.Equal(new[] { "stopped", "started", "stopped" }, events.Log);
            Assert.False(manager.IsPhoneShaking);
        }

        [Fact]
        public void StringFormAndConverterDescribeTheSameRectangle()
        {
            // The string reads left, top, right, bottom, so 10,20 is the upper-left corner and
            // 110,220 the lower-right.
            var q = new Quadrilateral("10,20,110,220");
            Assert.True(q.UpperRight == new Point(110, 20) && q.LowerLeft == new Point(10, 220));
            var converter = new QuadrilateralConverter();
            // The converter parses the same string to a rectangle equal by corners, and ConvertTo
            // writes it back unchanged.
            Assert.True((Quadrilateral)converter.ConvertFrom(null, null, "10,20,110,220") == q);
            Assert.Equal("10,20,110,220", converter.ConvertTo(null, null, q, typeof(string)));
        }

        [Fact]
        public void EqualityComparesCornersAndHandlesNull()
        {
            var q = new Quadrilateral("10,20,110,220");
            // The four-number constructor takes top, bottom, left, right, so 20, 220, 10, 110 is
            // the same rectangle.
            Assert.True(q == new Quadrilateral(20, 220, 10, 110));
            Assert.True(q != new Quadrilateral("10,20,111,220"));
            // The equality operators accept null on either side without throwing.
            Assert.False(q == null);
            Assert.True((Quadrilateral)null == null);
        }

        [Theory]
        [InlineData("0,0,800,400", 800, 400, 100)]    // shortest quarter edge (400 / 4)
        [InlineData("0,0,4000,2000", 4000, 2000, 400)] // capped at 400
        public void GuideLinesAreClampedToShortestQuarterEdge(string rect, int right, int bottom, double length)
        {
            // Lines from the upper-left run right and down by the length, and lines from the
            // lower-right run left and up, ending at right − length and bottom − length.
            var q = new Quadrilateral(rect);
            Assert.Equal(length, q.UpperLeftToUpperRightLine.X2);
            Assert.Equal(length, q.UpperLeftToLowerLeftLine.Y2);
            Assert.Equal(right - length, q.LowerRightToLowerLeftLine.X2);
            Assert.Equal(bottom - length, q.LowerRightToUpperRightLine.Y2);
        }

        [Fact]
        public void MirrorFlipsVerticallyAndKeepsCornerNames()
        {
            var q = new Quadrilateral("10,20,110,220");
            // In a 200 by 300 area y is reflected (top 20 becomes 300 − 220 = 80, bottom 220
            // becomes 300 − 20 = 280), x stays and upper keeps the smaller y.
            q.Mirror(200, 300);
            Assert.True(q == new Quadrilateral("10,80,110,280"));
        }

        [Fact]
        public void CompensateForRenderUnpremultipliesOnlyPartlyTransparentPixels()
        {
            // Alpha 0x80: factor 255/128; 0x30 -> 95.6 -> 0x60, 0x20 -> 63.75 -> 0x40, 0x10 -> 31.9 -> 0x20.
            int[] pixels = { unchecked((int)0x80302010), unchecked((int)0xFF123456), 0x00123456 };
            // Pixels are ARGB ints, and the opaque 0xFF pixel and fully transparent 0x00 pixel
            // come back unchanged.
            TileUpdateAgent.CompensateForRender(pixels);
            Assert.Equal(new[] { unchecked((int)0x80604020), unchecked((int)0xFF123456), 0x00123456 }, pixels);
        }

        /// <summary>
        /// Records the manager's shake callbacks in the order they arrive.
        /// </summary>
        private sealed class Recorder : IAccelerometerDelegate
        {
            public readonly List<string> Log = new List<string>();
            public void OnShakingStarted() { Log.Add("started"); }
            public void OnShakingStopped() { Log.Add("stopped"); }
        }
    }
}
