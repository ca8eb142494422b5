/*
 * Drives a help page with tabs. On construction it renders six sample math expressions onto named
 * canvases and builds two storyboards; when the pivot selection changes, it starts the storyboard
 * that matches the chosen tab. Three samples are parsed from nested strings through MathResult and
 * MathLayouter, and the other three are assembled directly as layout node trees. Both routes end
 * in the same highlight, measure, render and resize helper. The resize storyboard slides four
 * corner markers together and moves a hand image, while the steps storyboard pulses the previous
 * control and then the next one.
 */
using Microsoft.Phone.Controls;
using SolnoDor;
using PPWPMath.Resources;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PPWPMath
{
    public partial class HelpPage : PhoneApplicationPage
    {
        /// <summary>
        /// Plays the corner-and-hand resize demo. InitializeResizeAnimation fills it, and the
        /// Adjust tab starts it.
        /// </summary>
        Storyboard mStoryboardResize = new Storyboard();
        /// <summary>
        /// Pulses the previous control and then the next one, 4000 ms in total.
        /// InitializeStepsAnimation fills it, and the Analyze tab starts it.
        /// </summary>
        Storyboard mStoryboardSteps = new Storyboard();
        /// <summary>
        /// White brush applied, with bold weight, as the highlight of every sample expression.
        /// </summary>
        Brush mForeground = new SolidColorBrush(Colors.White);

        public HelpPage()
        {
            // InitializeComponent must run first, because it creates the canvases, corner lines,
            // hand and step controls that the next three calls use; before it those fields are
            // null.
            InitializeComponent();
            InitializeExpressions();
            InitializeResizeAnimation();
            InitializeStepsAnimation();
        }

        /// <summary>
        /// Shared end point for both kinds of sample. It highlights the layout tree, measures it,
        /// draws it onto the canvas and then sizes the canvas to the node, so the page reserves
        /// exactly the space the expression needs.
        /// </summary>
        void InitializeExpression(Canvas canvas, MathLayoutNode node)
        {
            node.SetHighlight(mForeground, FontWeights.Bold);
            node.Measure();
            node.Render(canvas);

            canvas.Width = node.Size.Width;
            canvas.Height = node.Size.Height;
        }

        /// <summary>
        /// Parses an expression string and shows only the right-hand side of its first step. First
        /// throws InvalidOperationException if the result has no steps.
        /// </summary>
        void InitializeExpression(Canvas canvas, string expression)
        {
            MathResult result = new MathResult(expression);
            MathStep step = result.Steps.First();
            MathStepNode node = step.Right;
            MathLayoutNode layout = MathLayouter.Layout(node);

            InitializeExpression(canvas, layout);
        }

        void InitializeExpressions()
        {
            // Each string nests operator names with ';'-separated arguments and const(...) leaves,
            // and bracket(...) wraps the sub-expression it encloses.
            InitializeExpression(mExpression0, "mul(div(add(const(5);bracket(sub(const(7);const(8))));const(2));const(2))");
            InitializeExpression(mExpression1, "add(over(mul(const(2);const(5));const(3));over(add(const(4);const(3.2));const(5)))");
            InitializeExpression(mExpression2, "add(add(pow(const(3);const(4));root(const(2);const(16)));pow(const(3);const(2)))");
            // The remaining samples skip parsing and are built as layout trees directly. This one
            // draws cos(π) + tan(π), and each FuncMathLayoutNode pairs a function name with its
            // parenthesised argument.
            InitializeExpression(mExpression3, new BinaryMathLayoutNode()
            {
                Left = new FuncMathLayoutNode() 
                { 
                    Function = new ConstMathLayoutNode() 
                    { 
                        Constant = "cos" 
                    },
                    Argument = new ParenthesisMathLayoutNode()
                    {
                        Child = new ConstMathLayoutNode() 
                        {
                            Constant = "π"
                        }
                    }
                },
                Right = new FuncMathLayoutNode() 
                {
                    Function = new ConstMathLayoutNode() 
                    {
                        Constant = "tan" 
                    },
                    Argument = new ParenthesisMathLayoutNode()
                    {
                        Child = new ConstMathLayoutNode() 
                        {
                            Constant = "π"
                        }
                    }
                },
                Op = new ConstMathLayoutNode()
                {
                    Constant = "+"
                }
            });
            // Builds x² + x − 12 = 0. The outer node joins the left side to 0 with '=', the left
            // side joins x² to the inner x − 12 node with '+', and Exponent attaches the 2 to the
            // first x.
            InitializeExpression(mExpression4, new BinaryMathLayoutNode()
            {
                Left = new BinaryMathLayoutNode()
                {
                    Left = new ConstMathLayoutNode ()
                    {
                        Constant = "x",
                        Exponent = new ConstMathLayoutNode ()
                        {
                            Constant = "2"
                        }
                    },
                    Right = new BinaryMathLayoutNode()
                    {
                        Left = new ConstMathLayoutNode()
                        {
                            Constant = "x"
                        },
                        Right = new ConstMathLayoutNode()
                        {
                            Constant = "12"
                        },
                        Op = new ConstMathLayoutNode ()
                        {
                            Constant = "-"
                        }
                    },
                    Op = new ConstMathLayoutNode()
                    {
                        Constant = "+"
                    }
                },
                Right = new ConstMathLayoutNode ()
                {
                    Constant = "0"
                },
                Op = new ConstMathLayoutNode() 
                {
                    Constant = "="
                }
            });
            // Two UnaryMathLayoutNode pieces joined by ',': the integral sign beside 'xdx', and a
            // fraction of 'd' over 'dy' beside x².
            InitializeExpression(mExpression5, new BinaryMathLayoutNode()
            {
                Left = new UnaryMathLayoutNode()
                {
                    Left = new ConstMathLayoutNode()
                    {
                        Constant = "∫"
                    },
                    Right = new ConstMathLayoutNode ()
                    {
                        Constant = "xdx"
                    }
                },
                Right = new UnaryMathLayoutNode()
                {
                    Left = new FractMathLayoutNode()
                    {
                        Over = new ConstMathLayoutNode()
                        {
                            Constant = "d"
                        },
                        Under = new ConstMathLayoutNode()
                        {
                            Constant = "dy"
                        }
                    },
                    Right = new ConstMathLayoutNode()
                    {
                        Constant = "x",
                        Exponent = new ConstMathLayoutNode()
                        {
                            Constant = "2"
                        }
                    }
                },
                Op = new ConstMathLayoutNode()
                {
                    Constant = ","
                }
            });
        }

        void InitializeResizeAnimation()
        {
            // Each corner is drawn by two lines that share one CompositeTransform, so a single
            // animation moves both lines of a corner together.
            CompositeTransform topLeft = new CompositeTransform();
            mLineTopLeft0.RenderTransform = topLeft;
            mLineTopLeft1.RenderTransform = topLeft;
            CompositeTransform topRight = new CompositeTransform();
            mLineTopRight0.RenderTransform = topRight;
            mLineTopRight1.RenderTransform = topRight;
            CompositeTransform bottomLeft = new CompositeTransform();
            mLineBottomLeft0.RenderTransform = bottomLeft;
            mLineBottomLeft1.RenderTransform = bottomLeft;
            CompositeTransform bottomRight = new CompositeTransform();
            mLineBottomRight0.RenderTransform = bottomRight;
            mLineBottomRight1.RenderTransform = bottomRight;

            DoubleAnimation translateX = new DoubleAnimation();
            DoubleAnimation translateY = new DoubleAnimation();

            DoubleAnimation[] topAnimations = new DoubleAnimation[]
            {
                new DoubleAnimation(),
                new DoubleAnimation()
            };
            Storyboard.SetTarget(topAnimations[0], topLeft);
            Storyboard.SetTarget(topAnimations[1], topRight);
            foreach (DoubleAnimation d in topAnimations)
            {
                // The animation runs 500 ms out, and AutoReverse adds 500 ms back.
                // RepeatBehavior(2) runs that twice, giving 2 × 1000 = 2000 ms, which matches the
                // storyboard Duration set below.
                d.Duration = new Duration(TimeSpan.FromMilliseconds(500));
                d.AutoReverse = true;
                d.RepeatBehavior = new RepeatBehavior(2);
                d.From = 0;
                d.To = 50d / 3d;
                // TranslateY is resolved on the CompositeTransform chosen by SetTarget, so the top
                // corners move down by 50/3 ≈ 16.67.
                Storyboard.SetTargetProperty(d, new PropertyPath("TranslateY"));
                mStoryboardResize.Children.Add(d);
            }

            DoubleAnimation[] bottomAnimations = new DoubleAnimation[]
            {
                new DoubleAnimation(),
                new DoubleAnimation()
            };
            Storyboard.SetTarget(bottomAnimations[0], bottomLeft);
            Storyboard.SetTarget(bottomAnimations[1], bottomRight);
            foreach (DoubleAnimation d in bottomAnimations)
            {
                d.Duration = new Duration(TimeSpan.FromMilliseconds(500));
                d.AutoReverse = true;
                d.RepeatBehavior = new RepeatBehavior(2);
                d.From = 0;
                // The value is negative, so the bottom corners rise while the top ones fall, and
                // the frame's height shrinks by 2 × 50/3 ≈ 33.33.
                d.To = -50d / 3d;
                Storyboard.SetTargetProperty(d, new PropertyPath("TranslateY"));
                mStoryboardResize.Children.Add(d);
            }

            translateY.Duration = new Duration(TimeSpan.FromMilliseconds(500));
            translateY.AutoReverse = true;
            translateY.RepeatBehavior = new RepeatBehavior(2);
            translateY.From = 0;
            // The hand travels 100/3 ≈ 33.33 upward, the same amount as the combined 50/3 + 50/3
            // closing of the corners.
            translateY.To = -100d / 3d;
            // An explicit 2000 ms equals one child's full run; a shorter value would cut the
            // animations off before their second reverse.
            mStoryboardResize.Duration = new Duration(TimeSpan.FromMilliseconds(2000));
            mStoryboardResize.Children.Add(translateY);

            CompositeTransform hand = new CompositeTransform();
            mHand.RenderTransform = hand;
            Storyboard.SetTarget(translateX, hand);
            // Targets are set after translateY has been added to the storyboard. That works
            // because the storyboard is only begun later, from Pivot_SelectionChanged.
            Storyboard.SetTarget(translateY, hand);
            Storyboard.SetTargetProperty(translateX, new PropertyPath("TranslateX"));
            Storyboard.SetTargetProperty(translateY, new PropertyPath("TranslateY"));
        }

        /// <summary>
        /// Sequences two opacity pulses. The previous control dims to 0.4 and back twice over 2000
        /// ms, and then the next control does the same.
        /// </summary>
        void InitializeStepsAnimation()
        {
            DoubleAnimation previousPulse = new DoubleAnimation();
            previousPulse.Duration = new Duration(TimeSpan.FromMilliseconds(500));
            previousPulse.From = 1;
            previousPulse.To = 0.4;
            previousPulse.AutoReverse = true;
            previousPulse.RepeatBehavior = new RepeatBehavior(2);
            Storyboard.SetTarget(previousPulse, mHelpPrevious);
            Storyboard.SetTargetProperty(previousPulse, new PropertyPath("Opacity"));

            DoubleAnimation nextPulse = new DoubleAnimation();
            // BeginTime of 2000 ms waits until previousPulse's 2 × (500 + 500) ms has finished, so
            // the pulses run one after the other.
            nextPulse.BeginTime = TimeSpan.FromMilliseconds(2000);
            nextPulse.Duration = new Duration(TimeSpan.FromMilliseconds(500));
            nextPulse.From = 1;
            nextPulse.To = 0.4;
            nextPulse.AutoReverse = true;
            nextPulse.RepeatBehavior = new RepeatBehavior(2);
            Storyboard.SetTarget(nextPulse, mHelpNext);
            Storyboard.SetTargetProperty(nextPulse, new PropertyPath("Opacity"));

            mStoryboardSteps.Children.Add(previousPulse);
            mStoryboardSteps.Children.Add(nextPulse);
        }

        /// <summary>
        /// Starts the storyboard of the tab just selected and does nothing for other tabs. It
        /// relies on AddedItems holding that PivotItem at index 0.
        /// </summary>
        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PivotItem pivotItem = e.AddedItems[0] as PivotItem;
            // Headers are matched against the localized resource strings, so a header that is not
            // a string, or that differs from the AppResources value, starts nothing.
            if ((pivotItem.Header as string) == AppResources.HelpTabAdjust)
            {
                mStoryboardResize.Begin();
                return;
            }
            if ((pivotItem.Header as string) == AppResources.HelpTabAnalyze)
            {
                mStoryboardSteps.Begin();
                return;
            }
        }
    }
}
