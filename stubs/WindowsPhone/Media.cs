// Stand-in for the phone's Silverlight media: colours, brushes, transforms, geometry, shapes, bitmaps, animations.
// No renderer: a bitmap render fills with the element's background colour and prints its texts; an animation
// sets its end value.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using SkiaSharp;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
    }

    public class FontFamily
    {
        public FontFamily(string familyName) { Source = familyName; }
        public string Source { get; private set; }
    }

    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public class Brush : DependencyObject
    {
        public Transform RelativeTransform { get; set; }
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class GradientStop : DependencyObject
    {
        public Color Color { get; set; }
        public double Offset { get; set; }
    }

    public class GradientStopCollection : Collection<GradientStop>
    {
    }

    public class GradientBrush : Brush
    {
        public GradientBrush() { GradientStops = new GradientStopCollection(); }
        public GradientStopCollection GradientStops { get; set; }
    }

    public class RadialGradientBrush : GradientBrush
    {
        public Point GradientOrigin { get; set; }
        public Point Center { get; set; }
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
    }

    public class TileBrush : Brush
    {
        public Stretch Stretch { get; set; }
    }

    /// <summary>Shows the camera preview that Microsoft.Devices' SetSource gives it.</summary>
    public class VideoBrush : TileBrush
    {
        internal object Source { get; set; }
    }

    public class ImageSource : DependencyObject
    {
    }

    public abstract class GeneralTransform : DependencyObject
    {
        public abstract Point Transform(Point point);
    }

    public abstract class Transform : GeneralTransform
    {
    }

    public class TranslateTransform : Transform
    {
        public double X { get; set; }
        public double Y { get; set; }

        public override Point Transform(Point point)
        {
            return new Point(point.X + X, point.Y + Y);
        }
    }

    public class CompositeTransform : Transform
    {
        public CompositeTransform()
        {
            ScaleX = 1;
            ScaleY = 1;
        }

        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Rotation { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }

        /// <summary>
        /// Rotation, CenterX and CenterY are ignored here: a point is only scaled about the origin
        /// and then moved. As an example, with ScaleX 2 and TranslateX 10, the point (3, 0) becomes
        /// (16, 0). Silverlight scales and rotates about the centre before it translates.
        /// </summary>
        public override Point Transform(Point point)
        {
            return new Point(point.X * ScaleX + TranslateX, point.Y * ScaleY + TranslateY);
        }
    }

    public class PointCollection : Collection<Point>
    {
    }

    public class Geometry : DependencyObject
    {
    }

    public class PathSegment : DependencyObject
    {
    }

    public class ArcSegment : PathSegment
    {
        public Point Point { get; set; }
        public Size Size { get; set; }
        public bool IsLargeArc { get; set; }
    }

    public class PathFigure : DependencyObject
    {
        public PathFigure() { Segments = new Collection<PathSegment>(); }
        public Point StartPoint { get; set; }
        public Collection<PathSegment> Segments { get; private set; }
    }

    public class PathGeometry : Geometry
    {
        public PathGeometry() { Figures = new Collection<PathFigure>(); }
        public Collection<PathFigure> Figures { get; private set; }
    }
}

namespace System.Windows.Shapes
{
    using System.Windows.Media;

    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class Line : Shape
    {
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
    }

    public class Rectangle : Shape
    {
    }

    public class Polyline : Shape
    {
        public Polyline() { Points = new PointCollection(); }
        public PointCollection Points { get; set; }
    }

    public class Path : Shape
    {
        public Geometry Data { get; set; }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }
    }

    /// <summary>Pixels are premultiplied ARGB, one int each, row by row.</summary>
    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int[] Pixels { get; private set; }

        /// <summary>
        /// No renderer: the bitmap takes the element's background colour, and a [render] line gives its size and the
        /// text of each TextBlock in the element, in order.
        /// </summary>
        public void Render(UIElement element, Transform transform)
        {
            IEnumerable<string> texts = WindowsPhone.Phone.Tree(element).OfType<TextBlock>().Select(t => " \"" + t.Text + "\"");
            WindowsPhone.Phone.Print(string.Format("[render] {0}x{1}{2}", PixelWidth, PixelHeight, string.Concat(texts)));
            Brush background = element is Panel ? ((Panel)element).Background : element is Control ? ((Control)element).Background : null;
            SolidColorBrush solid = background as SolidColorBrush;
            if (solid == null)
            {
                return;
            }
            Color c = solid.Color;
            int argb = (c.A << 24) | (c.R * c.A / 255 << 16) | (c.G * c.A / 255 << 8) | (c.B * c.A / 255);
            for (int i = 0; i < Pixels.Length; i++)
            {
                Pixels[i] = argb;
            }
        }

        /// <summary>
        /// This is empty in this stub. In Silverlight, Invalidate has the bitmap redrawn on screen
        /// after its pixels change.
        /// </summary>
        public void Invalidate()
        {
        }
    }

    public static class Extensions
    {
        /// <summary>Writes the bitmap as a JPEG of the given size and quality.</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            byte[] bytes = new byte[bitmap.Pixels.Length * 4];
            Buffer.BlockCopy(bitmap.Pixels, 0, bytes, 0, bytes.Length);
            using (SKBitmap source = new SKBitmap(new SKImageInfo(bitmap.PixelWidth, bitmap.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul)))
            {
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, source.GetPixels(), bytes.Length);
                using (SKBitmap sized = targetWidth == bitmap.PixelWidth && targetHeight == bitmap.PixelHeight ? source.Copy() : source.Resize(new SKImageInfo(targetWidth, targetHeight), new SKSamplingOptions(SKFilterMode.Linear)))
                using (SKData data = sized.Encode(SKEncodedImageFormat.Jpeg, quality))
                {
                    data.SaveTo(targetStream);
                }
            }
        }
    }
}

namespace System.Windows.Media.Animation
{
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }

    public interface IEasingFunction
    {
    }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; }
    }

    public class SineEase : EasingFunctionBase
    {
    }

    public class CubicEase : EasingFunctionBase
    {
    }

    public class QuadraticEase : EasingFunctionBase
    {
    }

    public class ElasticEase : EasingFunctionBase
    {
        public int Oscillations { get; set; }
        public double Springiness { get; set; }
    }

    public struct RepeatBehavior
    {
        public RepeatBehavior(double count) : this() { Count = count; }
        internal double Count { get; private set; }
    }

    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public TimeSpan? BeginTime { get; set; }
        public bool AutoReverse { get; set; }
        public RepeatBehavior RepeatBehavior { get; set; }
        public event EventHandler Completed;

        internal DependencyObject Target { get; set; }
        internal string TargetName { get; set; }
        internal PropertyPath TargetProperty { get; set; }

        internal void RaiseCompleted()
        {
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public IEasingFunction EasingFunction { get; set; }
    }

    public class ColorAnimation : Timeline
    {
        public Color? From { get; set; }
        public Color? To { get; set; }
        public IEasingFunction EasingFunction { get; set; }
    }

    /// <summary>
    /// Begin sets each animation's end value on its target property at once and raises Completed on the UI
    /// thread; Stop before that cancels the Completed.
    /// </summary>
    [ContentProperty("Children")]
    public class Storyboard : Timeline
    {
        private int run;

        public Storyboard()
        {
            Children = new Collection<Timeline>();
        }

        public Collection<Timeline> Children { get; private set; }

        /// <summary>The markup element whose names TargetName refers to.</summary>
        internal FrameworkElement NameScopeOwner { get; set; }

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.Target = target;
        }

        public static void SetTargetName(Timeline element, string name)
        {
            element.TargetName = name;
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
            element.TargetProperty = path;
        }

        /// <summary>
        /// Duration, BeginTime, AutoReverse, RepeatBehavior, From and easing are all ignored here.
        /// Silverlight moves each value over time and raises Completed only when the timeline ends.
        /// </summary>
        public void Begin()
        {
            int started = ++run;
            foreach (Timeline child in Children)
            {
                Apply(child);
            }
            Dispatcher.UI.BeginInvoke(() =>
            {
                if (started == run)
                {
                    RaiseCompleted();
                }
            });
        }

        /// <summary>
        /// This only cancels the pending Completed. The end values stay set, whereas Silverlight's
        /// Stop returns animated properties to their values from before the animation.
        /// </summary>
        public void Stop()
        {
            run++;
        }

        private void Apply(Timeline animation)
        {
            object target = animation.Target;
            if (target == null && animation.TargetName != null && NameScopeOwner != null)
            {
                target = NameScopeOwner.FindName(animation.TargetName);
            }
            if (target == null || animation.TargetProperty == null)
            {
                return;
            }
            object value = animation is DoubleAnimation ? (object)((DoubleAnimation)animation).To : animation is ColorAnimation ? (object)((ColorAnimation)animation).To : null;
            // The path is used as one plain property name on the target object. A Silverlight path
            // such as "(UIElement.RenderTransform).(CompositeTransform.TranslateX)" finds no
            // property here, so the animation sets nothing.
            PropertyInfo property = target.GetType().GetProperty(animation.TargetProperty.Path);
            if (value != null && property != null)
            {
                property.SetValue(target, value);
            }
        }
    }
}
