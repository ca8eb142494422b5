/*
 * Shows a solved math problem one step at a time, taking its steps from MainPage.LastMathResult
 * when the page is navigated to. Previous and Next taps move a 1-based index, and UpdateDisplay
 * then refreshes the buttons, counters, progress bar, canvas and feedback button. LayoutTwo
 * renders a step's left and right sides into two buffer canvases, stacked and centred. The new
 * buffers slide and fade in while the buffers kept from the previous call slide and fade out. The
 * first display is triggered from ArrangeOverride while lastStep is still null, and the last*
 * fields carry state between layouts so the direction of the animation can be chosen.
 */
using Microsoft.Phone.Controls;
using SolnoDor;
using System;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows;

namespace PPWPMath
{
    public partial class StepsPage : PhoneApplicationPage
    {
        /// <summary>
        /// Copied in OnNavigatedTo; the counters treat its last index (Count - 1) as the number of
        /// steps.
        /// </summary>
        private MathStep[] steps;
        /// <summary>
        /// Turns expression segments into coloured Runs. Colours come from a preset map first;
        /// failing that, only nodes at the given depth are coloured, grouped by parent; everything
        /// else is grey.
        /// </summary>
        public class ExpressionInlinesBuilder : MathFormatter.ExpressionBuilder
        {
            /// <summary>
            /// Parent node to colour, so all children of one parent share a colour; passed in, so
            /// the caller can keep it across builds.
            /// </summary>
            private Dictionary<MathStepNode, Color> parentColors;
            /// <summary>
            /// Preset colours that take priority over any random choice.
            /// </summary>
            private Dictionary<MathStepNode, Color> result;
            private List<Color> colors;
            /// <summary>
            /// Only segments whose node has exactly this depth get a new colour.
            /// </summary>
            private int depth;

            public ExpressionInlinesBuilder(List<Color> colors, Dictionary<MathStepNode, Color> parentColors, Dictionary<MathStepNode, Color> result, int depth)
            {
                this.depth = depth;
                this.colors = colors;
                this.parentColors = parentColors;
                this.result = result;
            }

            /// <summary>
            /// Replaces Inlines on every call. Example: two segments at the target depth with the
            /// same parent. The first draws a colour not yet held by any parent and registers it,
            /// and the second finds the parent in parentColors and reuses that colour.
            /// </summary>
            public void Build(IEnumerable<MathFormatter.ExpressionSegment> segments)
            {
                this.Inlines = new List<Inline>();
                foreach (var segment in segments)
                {
                    var color = Colors.Gray;
                    if (this.result.ContainsKey(segment.node))
                    {
                        color = this.result[segment.node];
                    }
                    else if (segment.node.Depth == this.depth)
                    {
                        // This colour only survives for parentless nodes; a node with a parent
                        // gets it overwritten below.
                        color = this.colors[StepsPage.rnd.Next() % this.colors.Count];
                        if (segment.node.Parent != null)
                        {
                            if (this.parentColors.ContainsKey(segment.node.Parent))
                            {
                                color = this.parentColors[segment.node.Parent];
                            }
                            else
                            {
                                // Keep drawing until the color is not already taken by another
                                // parent, so sibling groups look different. This loop only ends if
                                // the list has a color not yet in parentColors.
                                do
                                {
                                    color = this.colors[StepsPage.rnd.Next() % this.colors.Count];
                                } while (this.parentColors.ContainsValue(color));

                                // Registering the parent is what makes later siblings take the
                                // branch above and match.
                                this.parentColors.Add(segment.node.Parent, color);
                            }
                        }
                    }

                    // One Run per segment, in segment order, so the inlines read as the full
                    // expression.
                    this.Inlines.Add(new Run()
                        {
                            Text = segment.expression,
                            Foreground = new SolidColorBrush(color)
                        }
                    );
                }
            }

            public List<Inline> Inlines { get; private set; }
        }

        /// <summary>
        /// Static, so every builder and page instance draws from one sequence.
        /// </summary>
        static Random rnd = new Random();

        /// <summary>
        /// Layout and buffer of the step drawn last, kept so the next LayoutTwo call can animate
        /// them out and position the new content relative to their heights.
        /// </summary>
        private ExponentMathLayoutNode lastLeftLayout;
        private Canvas lastLeftBuffer;

        private ExponentMathLayoutNode lastRightLayout;
        private Canvas lastRightBuffer;

        /// <summary>
        /// Null until the first LayoutTwo call; ArrangeOverride uses this to run the first display
        /// once.
        /// </summary>
        private MathStep lastStep;

        /// <summary>
        /// Index into steps of the shown step. It starts at 1 and the taps keep it between 1 and
        /// Count - 1, so steps[0] is never laid out as the current step.
        /// </summary>
        uint current = 1;
        public StepsPage()
        {
            InitializeComponent();
        }

        private void UpdateProgressBar()
        {
            // One progress segment per shown step. Example: a 400-wide track and 5 steps gives 100
            // per segment, and current 3 moves the bar to 200. A single step uses the whole width
            // instead of dividing by zero.
            var singleSize = steps.Count() == 1 ? mStepProgressBackground.ActualWidth : mStepProgressBackground.ActualWidth / (steps.Count() - 1);
            var targetOffset = singleSize * (current - 1);

            mStepProgress.Width = singleSize;

            var duration = new Duration(TimeSpan.FromMilliseconds(500));
            // ElasticEase makes the bar overshoot and spring back into place.
            var translation = new DoubleAnimation() { Duration = duration, EasingFunction = new ElasticEase() { Oscillations = 1, Springiness = 2 } };
            var storyboard = new Storyboard() { Duration = duration };
            storyboard.Children.Add(translation);
            // Animates the X property of mStepProgress's RenderTransform rather than its layout
            // position.
            Storyboard.SetTarget(translation, mStepProgress.RenderTransform);
            Storyboard.SetTargetProperty(translation, new PropertyPath("X"));
            translation.To = targetOffset;
            storyboard.Begin();
        }
        private void UpdateDisplay()
        {
            // Disabling at 1 and at Count - 1 mirrors the guards in the tap handlers.
            mButtonPrevious.IsEnabled = 1 != this.current;
            mButtonNext.IsEnabled = this.current != this.steps.Count() - 1;
            ((Run)mCurrentStep.Inlines.Last()).Text = this.current.ToString();
            ((Run)mTotalSteps.Inlines.First()).Text = (this.steps.Count() - 1).ToString();

            this.UpdateProgressBar();
            this.LayoutTwo(mCanvas, this.current);
            this.UpdateFeedbackButton(this.current);
        }

        /// <summary>
        /// Acts only on the last step, and only while the button is still collapsed, so the fade
        /// plays once. After that the button stays visible even when stepping back.
        /// </summary>
        private void UpdateFeedbackButton(uint index)
        {
            if (index == this.steps.Count() - 1)
            {
                if (mButtonFeedback.Visibility == System.Windows.Visibility.Collapsed)
                {
                    TimeSpan delay = TimeSpan.FromMilliseconds(2000);
                    TimeSpan duration = TimeSpan.FromMilliseconds(1000);
                    // The fade starts after a 2000 ms delay and runs for 1000 ms; the button is
                    // made visible at once.
                    var notificationFade = new DoubleAnimation() { EasingFunction = new CubicEase() { EasingMode = EasingMode.EaseInOut }, Duration = new Duration(duration), From = 0, To = 1 };
                    Storyboard.SetTarget(notificationFade, mButtonFeedback);
                    Storyboard.SetTargetProperty(notificationFade, new PropertyPath("Opacity"));
                    var storyboard = new Storyboard() { BeginTime = delay, Duration = new Duration(duration) };
                    storyboard.Children.Add(notificationFade);
                    mButtonFeedback.Visibility = System.Windows.Visibility.Visible;
                    storyboard.Begin();
                }
            }
        }

        /// <summary>
        /// Runs the first display after arranging, so the canvas sizes used by LayoutTwo and
        /// UpdateProgressBar are set. Later arranges skip it because lastStep is then set.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            var res = base.ArrangeOverride(finalSize);
            if (lastStep == null)
            {
                this.UpdateDisplay();
            }
            return res;
        }

        /// <summary>
        /// Relayout for the new canvas size. The same step is laid out again, so lastStep matches
        /// neither neighbour: the old buffers are removed at once and the new ones slide in as for
        /// a forward step.
        /// </summary>
        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            base.OnOrientationChanged(e);
            this.UpdateDisplay();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Materialised to an array because the step is read by index in LayoutTwo.
            this.steps = MainPage.LastMathResult.Steps.ToArray();
        }

        private void Button_Previous_Tap(object sender, GestureEventArgs e)
        {
            if (1 == this.current)
            {
                return;
            }
            this.current--;
            this.UpdateDisplay();
        }

        private void Button_Next_Tap(object sender, GestureEventArgs e)
        {
            if (this.current == this.steps.Count() - 1)
            {
                return;
            }
            this.current++;
            this.UpdateDisplay();
        }

        /// <summary>
        /// Left side is laid out with its equals sign and right side with a leading "=" stripped.
        /// Both share the used map from step nodes to layout nodes, which is how the changed node
        /// (Mutant) and its Origin are found for highlighting.
        /// </summary>
        public void LayoutTwo(Canvas canvas, uint index)
        {
            var step = this.steps[index];
            var nodes = new List<Tuple<ExponentMathLayoutNode, double, bool>>();
            var used = new Dictionary<MathStepNode, ExponentMathLayoutNode>();
            var leftNode = MathLayouter.LayoutWithEquals(step.Left, used);
            var rightNode = WithoutEndEquals(MathLayouter.Layout(step.Right, used));

            leftNode.SetHighlight(null, FontWeights.Medium);
            rightNode.SetHighlight(null, FontWeights.Medium);

            double leftOffsetOpposite = 0;
            double rightOffsetOpposite = 0;
            double maxWidth = 0;
            foreach (var node in new ExponentMathLayoutNode[] { leftNode, rightNode })
            {
                // Highlighting happens only on the right-side pass and before node.Measure, so the
                // highlight is included in the measured size; the Origin node is measured again
                // after its highlight changes.
                if (node == rightNode && step.Mutant != null && used.ContainsKey(step.Mutant))
                {
                    used[step.Mutant].SetHighlight(MathLayouter.HighlightForeground, FontWeights.Medium);
                    if (step.Mutant.Origin != null && used.ContainsKey(step.Mutant.Origin))
                    {
                        used[step.Mutant.Origin].SetHighlight(MathLayouter.HighlightForeground, FontWeights.Medium);
                        used[step.Mutant.Origin].Measure();
                    }
                }
                node.FontSize = 40;
                node.Measure();
                // A zero offset is read as "no equals sign", and the full width is used instead.
                var offsetEquals = MathLayouter.GetEqualsOperatorOffset(node);
                if (offsetEquals == 0)
                {
                    offsetEquals = node.Size.Width;
                }
                rightOffsetOpposite = Math.Max(rightOffsetOpposite, offsetEquals);
                leftOffsetOpposite = Math.Max(leftOffsetOpposite, node.Size.Width - offsetEquals);
                maxWidth = Math.Max(maxWidth, WidthWithoutEquals(node));
                nodes.Add(new Tuple<ExponentMathLayoutNode, double, bool>(node, offsetEquals, true));
            }

            var animate = true;

            // Picks the animation direction: a move forward from the previous step sends the old
            // buffers up, a move back from the next step sends them down, and any other jump
            // removes them without animation.
            if (this.lastStep != null)
            {
                if (index - 1 >= 0 && this.lastStep == this.steps[index - 1])
                {
                    animate = true;

                    // Each old buffer slides up by its own height; the right one moves 50 further
                    // to cover the gap between the rows.
                    AddFade(this.lastLeftBuffer, 0, -this.lastLeftLayout.Size.Height, 1, 0, (sender, buffer) => canvas.Children.Remove(buffer));
                    AddFade(this.lastRightBuffer, 0, -this.lastRightLayout.Size.Height - 50, 1, 0, (sender, buffer) => canvas.Children.Remove(buffer));
                }
                else if (index + 1 < steps.Length && this.lastStep == this.steps[index + 1])
                {
                    animate = false;

                    AddFade(this.lastLeftBuffer, 0, this.lastLeftLayout.Size.Height + 50, 1, 0, (sender, buffer) => canvas.Children.Remove(buffer));
                    AddFade(this.lastRightBuffer, 0, this.lastRightLayout.Size.Height, 1, 0, (sender, buffer) => canvas.Children.Remove(buffer));
                }
                else
                {
                    canvas.Children.Remove(this.lastLeftBuffer);
                    canvas.Children.Remove(this.lastRightBuffer);
                }
            }

            // Stacks the rows. Example: canvas height 600 and left height 80 put the left top at
            // 600/2 - 80 - 25 = 195, and the right top 80 + 50 lower at 325.
            var totalOffset = 0.0;
            foreach (var node in nodes)
            {
                var buffer = new Canvas() { IsHitTestVisible = false };
                node.Item1.Render(buffer);
                var transform = new CompositeTransform();
                var width = WidthWithoutEquals(node.Item1);
                var padding = 10;
                // Scales down to fit the canvas width minus 10 and never scales up. The width
                // ignores a trailing "=".
                transform.ScaleX = transform.ScaleY = Math.Min(1, (canvas.ActualWidth - padding) / width);
                buffer.RenderTransform = transform;
                // Centres horizontally using the scaled width.
                Canvas.SetLeft(buffer, (canvas.ActualWidth / 2) - width * transform.ScaleX / 2);
                Canvas.SetTop(buffer, (canvas.ActualHeight / 2) - nodes.First().Item1.Size.Height - 25 + totalOffset);

                if (animate)
                {
                    // Forward: the new left side starts where the old right side sat (its height +
                    // 50 lower) and rises into place; the right side starts one own height lower.
                    AddFade(buffer, node == nodes.First() ? (this.lastRightLayout ?? node.Item1).Size.Height + 50 : node.Item1.Size.Height, 0, 0, 1);
                }
                else
                {
                    // Backward: the new right side starts where the old left side sat above, and
                    // the left side starts one own height higher.
                    AddFade(buffer, node == nodes.Last() ? -(this.lastLeftLayout ?? node.Item1).Size.Height - 50 : -node.Item1.Size.Height, 0, 0, 1);
                }
                canvas.Children.Add(buffer);
                totalOffset += node.Item1.Size.Height;
                totalOffset += 50;
                // The first tuple is the left side and the last is the right side; the buffers are
                // kept for the next call's exit animation.
                if (node == nodes.First())
                {
                    this.lastLeftBuffer = buffer;
                }
                else if (node == nodes.Last())
                {
                    this.lastRightBuffer = buffer;
                }
            }

            this.lastStep = step;
            this.lastLeftLayout = leftNode;
            this.lastRightLayout = rightNode;
        }


        /// <summary>
        /// Strips a unary node whose Left is the constant "=" and returns its Right part; anything
        /// else comes back unchanged.
        /// </summary>
        private static ExponentMathLayoutNode WithoutEndEquals(ExponentMathLayoutNode node)
        {
            var unary = node as UnaryMathLayoutNode;
            if (unary == null) return node;
            var constant = unary.Left as ConstMathLayoutNode;
            if (constant == null) return node;
            if (constant.Constant != "=") return node;
            return unary.Right as ExponentMathLayoutNode;
        }

        /// <summary>
        /// Subtracts the width of a trailing "=" constant held in a unary node's Right, so centring
        /// ignores that sign.
        /// </summary>
        private double WidthWithoutEquals(ExponentMathLayoutNode node)
        {
            var unary = node as UnaryMathLayoutNode;
            if (unary == null) return node.Size.Width;
            var constant = unary.Right as ConstMathLayoutNode;
            if (constant == null) return node.Size.Width;
            if (constant.Constant != "=") return node.Size.Width;
            return node.Size.Width - constant.Size.Width;
        }

        /// <summary>
        /// Slides TranslateY and fades Opacity together over 500 ms. This relies on
        /// buffer.RenderTransform being a CompositeTransform, which LayoutTwo assigns before
        /// calling. completed receives the buffer, so callers can remove it from the canvas.
        /// </summary>
        private void AddFade(Canvas buffer, double posFrom, double posTo, double alphaFrom, double alphaTo, EventHandler<Canvas> completed = null)
        {
            var time = new Duration(TimeSpan.FromMilliseconds(500));
            var slide = new DoubleAnimation() { EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }, Duration = time };
            var fade = new DoubleAnimation() { EasingFunction = new QuadraticEase() { EasingMode = EasingMode.EaseOut }, Duration = time };
            var storyboard = new Storyboard() { Duration = time };
            storyboard.Children.Add(slide);
            storyboard.Children.Add(fade);
            var transform = buffer.RenderTransform as CompositeTransform;
            Storyboard.SetTarget(slide, transform);
            Storyboard.SetTarget(fade, buffer);
            Storyboard.SetTargetProperty(slide, new PropertyPath("TranslateY"));
            Storyboard.SetTargetProperty(fade, new PropertyPath("Opacity"));

            slide.From = posFrom;
            slide.To = posTo;

            fade.From = alphaFrom;
            fade.To = alphaTo;
            if (completed != null)
            {
                storyboard.Completed += (sender, args) => completed(sender, buffer);
            }
            storyboard.Begin();
        }

        private void Button_Feedback_Tap(object sender, GestureEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/FeedbackPage.xaml", UriKind.Relative));
        }
    }
}
