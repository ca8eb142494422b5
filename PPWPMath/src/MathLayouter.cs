/*
 * Turns MathStepNode expression trees into trees of layout nodes and draws them onto a Canvas.
 * Layout and its wrappers (LayoutWithParenthesis, LayoutWithEquals, LayoutWithEndEquals) recurse
 * through a step tree. When given a dictionary, they record through AddMapPassthrough which layout
 * node draws each step node. LayoutComplete uses that dictionary to colour each step's Mutant and
 * its counterpart in the row above, lines every row up on its "=" sign, and reveals the rows one
 * tap at a time with a short animation. Every layout tree is measured, then positioned, then
 * rendered, and canvas sizes come from the measured sizes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SolnoDor;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;

namespace PPWPMath
{
    public static class MathLayouter
    {
        /// <summary>
        /// Palette for step highlights. LayoutComplete takes the colours in order and wraps back to
        /// the first after the last, so with these 20 entries the 21st highlighted step reuses the
        /// first colour.
        /// </summary>
        public static readonly List<Color> Colors = new List<Color>()
        {
            Color.FromArgb(255, 109, 135, 100), Color.FromArgb(255, 27, 161, 226), Color.FromArgb(255, 0, 80, 239), 
            Color.FromArgb(255, 164, 196, 0), Color.FromArgb(255, 0, 138, 0), Color.FromArgb(255, 0, 171, 169), 
            Color.FromArgb(255, 170, 0, 255), Color.FromArgb(255, 216, 0, 115), Color.FromArgb(255, 162, 0, 37), 
            Color.FromArgb(255, 229, 20, 0), Color.FromArgb(255, 244, 114, 208), Color.FromArgb(255, 135, 121, 78), 
            Color.FromArgb(255, 240, 163, 10), Color.FromArgb(255, 227, 200, 0), Color.FromArgb(255, 106, 0, 255), 
            Color.FromArgb(255, 130, 90, 44), Color.FromArgb(255, 250, 104, 0), Color.FromArgb(255, 96, 169, 23), 
            Color.FromArgb(255, 100, 118, 135), Color.FromArgb(255, 118, 96, 138)
        };

        /// <summary>
        /// Shared brushes: Foreground for plain values, the minus of Negative and the base 10 of
        /// Log10; OperatorForeground for operators, "!" and every "=" sign; FunctionForeground for
        /// function names; LabelForeground for the row labels in LayoutComplete. Nodes take the
        /// brush object when they are built, so assigning a new brush to a field affects only
        /// layouts built afterwards, while changing a brush object affects every node holding it.
        /// </summary>
        public static Brush Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
        public static Brush OperatorForeground = new SolidColorBrush(Color.FromArgb(255, 160, 160, 160));
        public static Brush FunctionForeground = new SolidColorBrush(Color.FromArgb(255, 100, 100, 100));
        public static Brush LabelForeground = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0));
        public static Brush ResultForeground = new SolidColorBrush(Color.FromArgb(255, 250, 104, 0));
        public static Brush HighlightForeground = new SolidColorBrush(Color.FromArgb(255, 255, 40, 20));
        
        /// <summary>
        /// Extension that returns true when any of the rectangle's four edges lies at a positive
        /// coordinate. For example, a 5×5 rect at (-10,-10) has Right and Bottom at -5 and gives
        /// false, as does a zero-sized rect at the origin.
        /// </summary>
        public static bool IsValid(this Rect rect)
        {
            return rect.Left > 0 || rect.Right > 0 || rect.Top > 0 || rect.Bottom > 0;
        }

        /// <summary>
        /// Lays out a single step tree on its own at the canvas's top-left corner, with no
        /// highlight map, and sizes the canvas to fit it exactly.
        /// </summary>
        public static void Layout(this MathStepNode step, Canvas canvas)
        {
            // No dictionary is passed, so AddMapPassthrough records nothing during this layout.
            ExponentMathLayoutNode layout = step.Layout();

            // Measured before Size is read below, in the same measure, position, render order used
            // by every caller in this class.
            layout.Measure();
            layout.Position = new Point(0, 0);
            layout.Render(canvas);

            // Because the layout sits at (0,0), its measured size is exactly the canvas size it
            // needs.
            canvas.Width = layout.Size.Width;
            canvas.Height = layout.Size.Height;
        }

        /// <summary>
        /// Builds the full worked solution. There is one numbered row per step showing that step's
        /// Right side, plus, for some steps, an unnumbered row showing their Left side, all aligned
        /// on "=". The first pass lays out and measures every row and gathers the widths. The
        /// second pass places each row, puts a label to its left and wires the tap-to-reveal
        /// animation.
        /// </summary>
        public static void LayoutComplete(this MathResult result, Canvas canvas)
        {
            // Both maxima start at 0, so with no steps the loops do nothing and the canvas ends up
            // 40 wide and 0 high.
            double rightMax = 0;
            double eqOffMax = 0;

            // Each row holds its layout, the x offset of its "=" within that layout, and true for
            // a numbered Right row or false for an extra Left row.
            List<Tuple<ExponentMathLayoutNode, double, bool>> layouts = new List<Tuple<ExponentMathLayoutNode, double, bool>>();
            // Shared by all steps: every layout call below adds an entry for each step node it
            // draws, so lookups find nodes laid out in this or any earlier row. A node laid out
            // again has its entry overwritten with the newer layout.
            Dictionary<MathStepNode, ExponentMathLayoutNode> map = new Dictionary<MathStepNode, ExponentMathLayoutNode>();
            // Next palette index; it advances once per highlighted Mutant, not once per step.
            int highlightIndex = 0;
            // Set at the end of each iteration, so inside the loop it holds the previous step,
            // whose Right is paired with this step's Left.
            MathStep prev = null;
            foreach (var step in result.Steps)
            {
                // The last step is drawn as "= expr" and the others as "expr =", while Equation
                // nodes keep their own "=" either way. Laying this row out first puts its nodes
                // into map before the Mutant lookup just below.
                ExponentMathLayoutNode layoutRight = step == result.Steps.Last() ? step.Right.LayoutWithEndEquals(map) : step.Right.LayoutWithEquals(map);

                // Only a Mutant that some row has drawn gets a colour; otherwise the step is shown
                // without any highlight.
                if (step.Mutant != null && map.ContainsKey(step.Mutant))
                {
                    SolidColorBrush highlight = new SolidColorBrush(Colors[highlightIndex]);
                    // Modulo wraps the index, so after index 19 comes 0.
                    highlightIndex = (highlightIndex + 1) % Colors.Count;

                    // Colours whatever layout map holds for the Mutant. If it was laid out through
                    // a wrapper, that wrapper, with its parentheses or "=", is what gets coloured.
                    map[step.Mutant].SetHighlight(highlight, FontWeights.Normal);

                    // When the Mutant has an Origin, that Origin is looked up among this step's
                    // Left nodes, and its positional counterpart in the previous step's Right gets
                    // the same colour.
                    if (step.Mutant.Origin != null)
                    {
                        // Map nodes of the left side to the previous step's right side
                        Dictionary<MathStepNode, MathStepNode> relMap = new Dictionary<MathStepNode, MathStepNode>();
                        // Pairs nodes by position only, root with root and then children in order,
                        // so a counterpart exists only along branches the two trees share.
                        AddStepNodesMap(relMap, step.Left, prev.Right);

                        // An Origin outside the paired part of the trees has no counterpart, and
                        // nothing more is highlighted for this step.
                        if (relMap.ContainsKey(step.Mutant.Origin))
                        {
                            var origDestNode = relMap[step.Mutant.Origin];
                            // The counterpart must also have been drawn in some row laid out so
                            // far.
                            if (map.ContainsKey(origDestNode))
                            {
                                // If the counterpart and the previous Mutant contain one another,
                                // colouring the counterpart in place would land on the same drawn
                                // area the previous step's highlight already coloured.
                                if (prev.Mutant != null && (ContainsChild(origDestNode, prev.Mutant) || ContainsChild(prev.Mutant, origDestNode)))
                                {
                                    // Highlight the mutated expression separately
                                    ExponentMathLayoutNode node = step.Left.LayoutWithEquals(map);
                                    // Laying out the Left side added this step's Left nodes to
                                    // map, so the Origin entry used below now points into this
                                    // extra row rather than the row above. The row is measured
                                    // here because the first pass needs its width and "=" offset.
                                    node.Measure();
                                    double opOff = node.GetEqualsOperatorOffset();
                                    eqOffMax = Math.Max(eqOffMax, opOff);
                                    // rightMax holds the widest part right of the "=" and eqOffMax
                                    // the widest part left of it; together they give the canvas
                                    // width and the column where every "=" lines up.
                                    rightMax = Math.Max(rightMax, node.Size.Width - opOff);
                                    // Added before this step's Right row is added below, so it
                                    // appears directly above that row, and it is marked false so
                                    // it gets no step number.
                                    layouts.Add(new Tuple<ExponentMathLayoutNode, double, bool>(node, opOff, false));

                                    // Same colour as the Mutant, which ties this extra row to the
                                    // numbered row beneath it.
                                    map[step.Mutant.Origin].SetHighlight(highlight, FontWeights.Normal);
                                }
                                else
                                    map[origDestNode].SetHighlight(highlight, FontWeights.Normal);
                            }
                        }


                    }
                }
                prev = step;

                // Measured before its "=" offset and width are read.
                layoutRight.Measure();
                var off = layoutRight.GetEqualsOperatorOffset();
                eqOffMax = Math.Max(eqOffMax, off);
                // Example: a row 200 wide with its "=" at 120 has 80 to the right of the "=", and
                // rightMax keeps the largest such value over all rows.
                rightMax = Math.Max(rightMax, layoutRight.Size.Width - off);
                layouts.Add(new Tuple<ExponentMathLayoutNode, double, bool>(layoutRight, off, true));
            }

            // Second pass: rows stack downward from top, each placed 10 units below the previous
            // row's bottom.
            double top = 0;
            // Room on the left for the row labels, which sit at x = 0.
            double leftPadding = 40;
            // Counts numbered rows only, so extra Left rows do not shift the numbering.
            uint stepIndex = 1;
            // Canvas of the row above; tapping it reveals the current row.
            Canvas prevCanvas = null;
            foreach (var layoutT in layouts)
            {
                TextBlock label = new TextBlock();

                label.FontSize = layoutT.Item1.FontSize / 2;
                label.Foreground = LabelForeground;
                // Numbered rows are labelled "1)", "2)" and so on at half the row's font size,
                // while extra Left rows get a faint bar instead.
                if (layoutT.Item3)
                    label.Text = String.Format("{0})", stepIndex++);
                else
                {
                    label.Text = "|";
                    label.Opacity = 0.35;
                }

                Canvas.SetLeft(label, 0);
                Canvas.SetTop(label, top);

                canvas.Children.Add(label);

                // Each row renders into its own canvas so it can be positioned, animated and
                // revealed as one unit.
                Canvas buffer = new Canvas();
                layoutT.Item1.Render(buffer);

                // Shifts each row so its "=" lands at x = leftPadding + eqOffMax. Example: with
                // eqOffMax 120 and a row whose "=" is at 80, left is 40 + 120 - 80 = 80, which
                // puts its "=" at 160, the same column as every other row.
                Canvas.SetLeft(buffer, leftPadding + eqOffMax - layoutT.Item2);
                Canvas.SetTop(buffer, top);

                Duration duration = new Duration(TimeSpan.FromMilliseconds(200));

                // Row entrance animation lasting 200 ms. Only From values are set below, so each
                // animation runs from that start value to the property's current value: the row
                // grows from zero scale, drops in from 50 units above and fades in.
                DoubleAnimation animTranslateX = new DoubleAnimation();
                DoubleAnimation animTranslateY = new DoubleAnimation();
                DoubleAnimation animScaleX = new DoubleAnimation();
                DoubleAnimation animScaleY = new DoubleAnimation();
                DoubleAnimation animOpacity = new DoubleAnimation();

                animTranslateX.Duration = duration;
                animTranslateY.Duration = duration;
                animScaleX.Duration = duration;
                animScaleY.Duration = duration;
                animOpacity.Duration = duration;

                Storyboard storyboard = new Storyboard();

                storyboard.Duration = duration;

                storyboard.Children.Add(animTranslateX);
                storyboard.Children.Add(animTranslateY);
                storyboard.Children.Add(animScaleX);
                storyboard.Children.Add(animScaleY);
                storyboard.Children.Add(animOpacity);

                // Each row gets its own transform, so its animation moves only that row.
                CompositeTransform transform = new CompositeTransform();

                buffer.RenderTransform = transform;

                Storyboard.SetTarget(animTranslateX, transform);
                Storyboard.SetTarget(animTranslateY, transform);
                Storyboard.SetTarget(animScaleX, transform);
                Storyboard.SetTarget(animScaleY, transform);
                // Opacity is animated on the row canvas itself and the other four properties on
                // its transform.
                Storyboard.SetTarget(animOpacity, buffer);

                Storyboard.SetTargetProperty(animTranslateX, new PropertyPath("TranslateX"));
                Storyboard.SetTargetProperty(animTranslateY, new PropertyPath("TranslateY"));
                Storyboard.SetTargetProperty(animScaleX, new PropertyPath("ScaleX"));
                Storyboard.SetTargetProperty(animScaleY, new PropertyPath("ScaleY"));
                Storyboard.SetTargetProperty(animOpacity, new PropertyPath("Opacity"));

                // starting translate Y position
                animTranslateY.From = -50;

                // starting scaleX
                animScaleX.From = 0;

                // starting scaleY
                animScaleY.From = 0;

                // starting opacity
                animOpacity.From = 0;
        
                // Only the first row is added at once; every later row is attached when the row
                // above it is tapped, so the solution unfolds one row per tap. buffer and
                // storyboard are declared inside the loop body, so each handler captures its own
                // row.
                if (prevCanvas != null)
                {
                    prevCanvas.Tap += (sndr, args) =>
                    {
                        // Further taps on the same row do nothing once the next row is shown,
                        // instead of adding the same element again and restarting its animation.
                        if (!canvas.Children.Contains(buffer))
                        {
                            canvas.Children.Add(buffer);
                            storyboard.Begin();
                        }
                    };
                }
                else
                {
                    // Add the first one right away
                    canvas.Children.Add(buffer);
                    storyboard.Begin();
                }

                // Heights of rows not yet shown are counted too, so hidden rows already have their
                // space reserved.
                top += layoutT.Item1.Size.Height;
                top += 10;
                prevCanvas = buffer;
            }

            // Sized for all rows, shown or not, and the height includes the 10-unit gap after the
            // last row.
            canvas.Width = leftPadding + eqOffMax + rightMax;
            canvas.Height = top;
        }

        /// <summary>
        /// Returns the x offset of the "=" within a row's layout. That is the operator offset of a
        /// binary node whose operator is "=", as built for Equation nodes, or the right part's
        /// offset of a unary node whose right part is the constant "=", as LayoutWithEquals builds.
        /// Anything else, including "= expr" rows, gives 0, which puts that row's left edge on the
        /// "=" column.
        /// </summary>
        public static double GetEqualsOperatorOffset(this MathLayoutNode node)
        {
            BinaryMathLayoutNode bn = node as BinaryMathLayoutNode;
            if (bn != null && bn.Op.Constant == "=")
                return bn.OpOffset.X;

            UnaryMathLayoutNode un = node as UnaryMathLayoutNode;
            if (un != null)
            {
                ConstMathLayoutNode eq = un.Right as ConstMathLayoutNode;
                if (eq != null && eq.Constant == "=")
                    return un.RightOffset.X;
            }

            return 0;
        }

        /// <summary>
        /// Depth-first check, using ==, of whether child is node itself or any of its descendants.
        /// </summary>
        private static bool ContainsChild(this MathStepNode node, MathStepNode child)
        {
            if (node == child) return true;

            foreach (var n in node.Children)
                if (ContainsChild(n, child)) return true;

            return false;
        }

        /// <summary>
        /// Pairs left with right, then recursively pairs each child of left with the child of right
        /// at the same position. Pairing stops at the shorter child list, so extra children on
        /// either side and their subtrees stay unpaired. A later pair for the same left node
        /// overwrites an earlier one, and a null map makes this a no-op.
        /// </summary>
        private static void AddStepNodesMap(this Dictionary<MathStepNode, MathStepNode> map, MathStepNode left, MathStepNode right)
        {
            if (map == null)
                return;

            map[left] = right;

            var enleft = left.Children.GetEnumerator();
            var enright = right.Children.GetEnumerator();
            while (enleft.MoveNext() && enright.MoveNext())
                AddStepNodesMap(map, enleft.Current, enright.Current);
        }

        /// <summary>
        /// Records which layout node draws a step node and hands the layout back, so each layout
        /// case can record and return in one expression. With a null map nothing is recorded.
        /// </summary>
        private static ExponentMathLayoutNode AddMapPassthrough(this Dictionary<MathStepNode, ExponentMathLayoutNode> map, MathStepNode node, ExponentMathLayoutNode layout)
        {
            if (map == null)
                return layout;

            map[node] = layout;
            return layout;
        }

        /// <summary>
        /// Lays a node out as a parenthesised function argument. A Paren node already draws its own
        /// parentheses, so it is not wrapped twice. Any other node is wrapped, and map then points
        /// the node at the wrapper, replacing the entry its own Layout made. Example: x draws as
        /// (x), and a Paren around x+1 draws as (x+1), not ((x+1)).
        /// </summary>
        public static ExponentMathLayoutNode LayoutWithParenthesis(this MathStepNode node, Dictionary<MathStepNode, ExponentMathLayoutNode> map = null)
        {
            if (node.Type == MathStepNodeType.Paren)
                return node.Layout(map);
            
            return map.AddMapPassthrough(node, new ParenthesisMathLayoutNode() { Child = node.Layout(map) });
        }

        /// <summary>
        /// Lays out a row drawn as "expr =". An Equation has its own "=" and is laid out as is. An
        /// EquationHidden is replaced by its first child, so the hidden node gets no entry from
        /// this call and the wrapper is recorded under the child. Any other node has the wrapper
        /// recorded under it, replacing its own entry.
        /// </summary>
        public static ExponentMathLayoutNode LayoutWithEquals(this MathStepNode node, Dictionary<MathStepNode, ExponentMathLayoutNode> map = null)
        {
            if (node.Type == MathStepNodeType.Equation)
                return node.Layout(map);

            if (node.Type == MathStepNodeType.EquationHidden)
                node = node.Children.First();

            return map.AddMapPassthrough(node, new UnaryMathLayoutNode()
                {
                    Left = node.Layout(map),
                    Right = new ConstMathLayoutNode()
                    {
                        Constant = "=", Foreground = OperatorForeground,
                    }
                });
        }

        /// <summary>
        /// Lays out the final row, drawn as "= expr". Equation and EquationHidden already produce
        /// their own "=" through Layout, with EquationHidden putting it in front, so only other
        /// node types are wrapped, and the wrapper is recorded under the node.
        /// </summary>
        public static ExponentMathLayoutNode LayoutWithEndEquals(this MathStepNode node, Dictionary<MathStepNode, ExponentMathLayoutNode> map = null)
        {
            if (node.Type == MathStepNodeType.EquationHidden)
                return node.Layout(map);

            if (node.Type == MathStepNodeType.Equation)
                return node.Layout(map);

            return map.AddMapPassthrough(node, new UnaryMathLayoutNode()
            {
                Left = new ConstMathLayoutNode()
                {
                    Constant = "=", Foreground = OperatorForeground,
                },
                Right = node.Layout(map)
            });
        }

        /// <summary>
        /// Recursive core: picks a layout shape by node type, lays out the children with the same
        /// map, then records the new layout under this step node, so children's entries are written
        /// before their parent's. Two-operand shapes take Children.First() as one operand and
        /// Children.Last() as the other, so a node with one child would use it for both.
        /// </summary>
        public static ExponentMathLayoutNode Layout(this MathStepNode node, Dictionary<MathStepNode, ExponentMathLayoutNode> map = null)
        {
            switch (node.Type)
            {
                // Named functions draw their name in FunctionForeground, followed by the first
                // child as a parenthesised argument via LayoutWithParenthesis.
                case MathStepNodeType.Acosh:
                    return map.AddMapPassthrough(node, new FuncMathLayoutNode()
                    {
                        Function = new ConstMathLayoutNode()
                        {
                            Constant = "acosh",
                            Foreground = FunctionForeground,
                        },
                        Argument = node.Children.First().LayoutWithParenthesis(map)
                    });
                case MathStepNodeType.Asinh:
                    return map.AddMapPassthrough(node, new FuncMathLayoutNode()
                    {
                        Function = new ConstMathLayoutNode()
                        {
                            Constant = "asinh",
                            Foreground = FunctionForeground,
                        },
                        Argument = node.Children.First().LayoutWithParenthesis(map)
                    });
                case MathStepNodeType.Cos:
                    return map.AddMapPassthrough(node, new FuncMathLayoutNode()
                    {
                        Function = new ConstMathLayoutNode()
                        {
                            Constant = "cos",
                            Foreground = FunctionForeground,
                        },
                        Argument = node.Children.First().LayoutWithParenthesis(map)
                    });
                case MathStepNodeType.Sin:
                    return map.AddMapPassthrough(node, new FuncMathLayoutNode()
                    {
                        Function = new ConstMathLayoutNode()
                        {
                            Constant = "sin",
                            Foreground = FunctionForeground,
                        },
                        Argument = node.Children.First().LayoutWithParenthesis(map)
                    });
                // Equation draws its two sides around "=", and GetEqualsOperatorOffset reads this
                // operator's offset to align the row.
                case MathStepNodeType.Equation:
                    return map.AddMapPassthrough(node, new BinaryMathLayoutNode()
                    {
                        Left = node.Children.First().Layout(map),
                        Right = node.Children.Last().Layout(map),
                        Op = new ConstMathLayoutNode()
                        {
                            Constant = "=", Foreground = OperatorForeground,
                        }
                    });
                // EquationHidden draws "=" before its first child, and only that child is drawn.
                case MathStepNodeType.EquationHidden:
                    return map.AddMapPassthrough(node, new UnaryMathLayoutNode()
                    {
                        Left = new ConstMathLayoutNode()
                        {
                            Constant = "=", Foreground = OperatorForeground,
                        },
                        Right = node.Children.First().Layout(map)
                    });
                case MathStepNodeType.Add:
                    return map.AddMapPassthrough(node, new BinaryMathLayoutNode()
                    {
                        Left = node.Children.First().Layout(map),
                        Right = node.Children.Last().Layout(map),
                        Op = new ConstMathLayoutNode()
                        {
                            Constant = "+", Foreground = OperatorForeground,
                        },
                    });
                case MathStepNodeType.Subtract:
                    return map.AddMapPassthrough(node, new BinaryMathLayoutNode()
                    {
                        Left = node.Children.First().Layout(map),
                        Right = node.Children.Last().Layout(map),
                        Op = new ConstMathLayoutNode()
                        {
                            Constant = "-", Foreground = OperatorForeground,
                        },
                    });
                case MathStepNodeType.Multiply:
                    return map.AddMapPassthrough(node, new BinaryMathLayoutNode()
                    {
                        Left = node.Children.First().Layout(map),
                        Right = node.Children.Last().Layout(map),
                        Op = new ConstMathLayoutNode()
                        {
                            Constant = "×", Foreground = OperatorForeground,
                        },
                    });
                // Factorial places its first and last children side by side with no symbol of its
                // own, unlike Factorial2 below, which appends "!" to its first child.
                case MathStepNodeType.Factorial:
                    return map.AddMapPassthrough(node, new UnaryMathLayoutNode()
                    {
                        Left = node.Children.First().Layout(map),
                        Right = node.Children.Last().Layout(map)
                    });
                case MathStepNodeType.Divide:
                    return map.AddMapPassthrough(node, new BinaryMathLayoutNode()
                    {
                        Left = node.Children.First().Layout(map),
                        Right = node.Children.Last().Layout(map),
                        Op = new ConstMathLayoutNode()
                        {
                            Constant = "÷", Foreground = OperatorForeground,
                        },
                    });
                // Exp draws the constant e with the first child laid out as its exponent.
                case MathStepNodeType.Exp:
                    ExponentMathLayoutNode exponential = new ConstMathLayoutNode() { Constant = "e" };
                    exponential.Exponent = node.Children.First().Layout(map);
                    return map.AddMapPassthrough(node, exponential);
                case MathStepNodeType.Factorial2:
                    return map.AddMapPassthrough(node, new UnaryMathLayoutNode()
                    {
                        Left = node.Children.First().Layout(map),
                        Right = new ConstMathLayoutNode()
                        {
                            Constant = "!",
                            Foreground = OperatorForeground,
                        }
                    });
                case MathStepNodeType.Ln:
                    return map.AddMapPassthrough(node, new FuncMathLayoutNode()
                    {
                        Function = new ConstMathLayoutNode()
                        {
                            Constant = "ln",
                            Foreground = FunctionForeground,
                        },
                        Argument = node.Children.First().LayoutWithParenthesis(map)
                    });
                // Log takes its base from the first child and its argument from the last, while
                // Log10 draws a fixed base "10" and uses only the last child.
                case MathStepNodeType.Log:
                    return map.AddMapPassthrough(node, new FuncMathLayoutNode()
                    {
                        Function = new ConstMathLayoutNode()
                        {
                            Constant = "log",
                            Foreground = FunctionForeground,
                        },
                        Base = node.Children.First().Layout(map),
                        Argument = node.Children.Last().LayoutWithParenthesis(map)
                    });
                case MathStepNodeType.Log10:
                    return map.AddMapPassthrough(node, new FuncMathLayoutNode()
                    {
                        Function = new ConstMathLayoutNode()
                        {
                            Constant = "log",
                            Foreground = FunctionForeground,
                        },
                        Base = new ConstMathLayoutNode()
                        {
                            Constant = "10",
                            Foreground = Foreground,
                        },
                        Argument = node.Children.Last().LayoutWithParenthesis(map)
                    });
                // Negative draws its minus in Foreground, unlike the OperatorForeground minus of
                // Subtract.
                case MathStepNodeType.Negative:
                    return map.AddMapPassthrough(node, new UnaryMathLayoutNode()
                    {
                        Left = new ConstMathLayoutNode()
                        {
                            Constant = "-",
                            Foreground = Foreground,
                        },
                        Right = node.Children.First().Layout(map),
                    });
                // Fract stacks its first child over its last.
                case MathStepNodeType.Fract:
                    return map.AddMapPassthrough(node, new FractMathLayoutNode()
                    {
                        Over = node.Children.First().Layout(map),
                        Under = node.Children.Last().Layout(map)
                    });
                case MathStepNodeType.Order:
                    // The base's own layout node carries the exponent, so the map entry for this
                    // Order node and for its first child point to the same layout node, and a
                    // highlight on either colours both. A base that already has an exponent is
                    // put in parentheses, which carry this one.
                    ExponentMathLayoutNode baseLayout = node.Children.First().Layout(map);
                    if (baseLayout.Exponent != null)
                        baseLayout = new ParenthesisMathLayoutNode() { Child = baseLayout };
                    baseLayout.Exponent = node.Children.Last().Layout(map);
                    return map.AddMapPassthrough(node, baseLayout);
                // SquareRoot uses only its first child, while NthRoot takes the degree from the
                // first child and the radicand from the last.
                case MathStepNodeType.SquareRoot:
                    return map.AddMapPassthrough(node, new SquareRootMathLayoutNode()
                    {
                        Radicand = node.Children.First().Layout(map),
                    });
                case MathStepNodeType.NthRoot:
                    return map.AddMapPassthrough(node, new RootMathLayoutNode()
                    {
                        Degree = node.Children.First().Layout(map),
                        Radicand = node.Children.Last().Layout(map),
                    });
                // Paren and Abs wrap their first child; LayoutWithParenthesis relies on Paren
                // drawing its parentheses here.
                case MathStepNodeType.Paren:
                    return map.AddMapPassthrough(node, new ParenthesisMathLayoutNode()
                    {
                        Child = node.Children.First().Layout(map)
                    });
                case MathStepNodeType.Abs:
                    return map.AddMapPassthrough(node, new AbsMathLayoutNode()
                    {
                        Child = node.Children.First().Layout(map)
                    });
                // Any other type is a leaf drawn as its Value text in Foreground.
                default:
                    return map.AddMapPassthrough(node, new ConstMathLayoutNode()
                    {
                        Constant = node.Value,
                        Foreground = Foreground,
                    });
            }
        }

        /// <summary>
        /// Draws four fixed expressions, built directly from layout nodes rather than from step
        /// nodes, onto one canvas at y = 0, 300, 400 and 600. Unlike the step overload it does not
        /// size the canvas, and no highlight map is involved.
        /// </summary>
        public static void Layout(Canvas canvas)
        {
            MathLayoutNode layout = new FractMathLayoutNode()
            {
                Over = new BinaryMathLayoutNode()
                {
                    Left = new ConstMathLayoutNode() { Constant = "5" },
                    Right = new SquareRootMathLayoutNode()
                    {
                        Exponent = new FractMathLayoutNode()
                        {
                            Over = new ConstMathLayoutNode() { Constant = "1" },
                            Under = new ConstMathLayoutNode() { Constant = "5" },
                        },
                        Radicand = new ParenthesisMathLayoutNode()
                        {
                            Child = new BinaryMathLayoutNode()
                            {
                                Left = new FractMathLayoutNode()
                                {
                                    Over = new ConstMathLayoutNode() { Constant = "5" },
                                    Under = new ConstMathLayoutNode() { Constant = "3" },
                                },
                                Right = new ConstMathLayoutNode() { Constant = "9" },
                                Op = new ConstMathLayoutNode() { Constant = "-" }
                            }
                        }
                    },
                    Op = new ConstMathLayoutNode()
                    {
                        Constant = "+"
                    },
                },
                Under = new SquareRootMathLayoutNode()
                {
                    Radicand = new ParenthesisMathLayoutNode()
                    {
                        Exponent = new ConstMathLayoutNode()
                        {
                            Constant = "22",
                        },
                        Child = new FractMathLayoutNode()
                        {
                            Over = new BinaryMathLayoutNode()
                            {
                                Left = new ParenthesisMathLayoutNode()
                                {
                                    Child = new BinaryMathLayoutNode()
                                    {
                                        Left = new ConstMathLayoutNode() { Constant = "43" },
                                        Right = new ConstMathLayoutNode() { Constant = "95" },
                                        Op = new ConstMathLayoutNode() { Constant = "×" }
                                    }
                                },
                                Right = new ConstMathLayoutNode() { Constant = "12" },
                                Op = new ConstMathLayoutNode() { Constant = "+" }
                            },
                            Under = new ConstMathLayoutNode() { Constant = "654" }
                        }
                    }
                }
            };
            // Each tree is measured, positioned and rendered before the variable is reused for the
            // next one.
            layout.Measure();
            layout.Position = new Point(0, 0);
            layout.Render(canvas);

            // A binary "=" whose left side is a constant carrying a bracketed product as its
            // exponent.
            layout = new BinaryMathLayoutNode()
            {
                Left = new ConstMathLayoutNode()
                {
                    Constant = "24",
                    Exponent = new ParenthesisMathLayoutNode()
                    {
                        Child = new BinaryMathLayoutNode()
                        {
                            Left = new ConstMathLayoutNode() { Constant = "-24" },
                            Right = new ConstMathLayoutNode() { Constant = "9" },
                            Op = new ConstMathLayoutNode() { Constant = "×" }
                        }
                    }
                },
                Right = new ConstMathLayoutNode() { Constant = "2345" },
                Op = new ConstMathLayoutNode() { Constant = "=" }
            };
            layout.Measure();
            layout.Position = new Point(0, 300);
            layout.Render(canvas);

            // A function node with base, exponent and bracketed argument all set, so all three
            // optional parts are drawn together.
            layout = new BinaryMathLayoutNode()
            {
                Left = new FuncMathLayoutNode()
                {
                    Function = new ConstMathLayoutNode() { Constant = "log" },
                    Argument = new ParenthesisMathLayoutNode()
                    {
                        Exponent = new BinaryMathLayoutNode()
                        {
                            Left = new ConstMathLayoutNode() { Constant = "4" },
                            Right = new ConstMathLayoutNode() { Constant = "3" },
                            Op = new ConstMathLayoutNode() { Constant = "-" }
                        },
                        Child = new UnaryMathLayoutNode()
                        {
                            Left = new ConstMathLayoutNode() { Constant = "-" },
                            Right = new FractMathLayoutNode()
                            {
                                Over = new ConstMathLayoutNode() { Constant = "44" },
                                Under = new ConstMathLayoutNode() { Constant = "2" },
                            }
                        }
                    },
                    Base = new BinaryMathLayoutNode() 
                    {
                        Left = new ConstMathLayoutNode() { Constant = "454" },
                        Right = new ConstMathLayoutNode() { Constant = "33" },
                        Op = new ConstMathLayoutNode() { Constant = "-" }
                    },
                    Exponent = new FractMathLayoutNode()
                    {
                        Over = new BinaryMathLayoutNode()
                        {
                            Left = new ConstMathLayoutNode() { Constant = "4" },
                            Right = new ConstMathLayoutNode()
                            {
                                Exponent = new ConstMathLayoutNode() { Constant = "2" },
                                Constant = "88"
                            },
                            Op = new ConstMathLayoutNode() { Constant = "-" }
                        },
                        Under = new ConstMathLayoutNode() { Constant = "2" }
                    }
                },
                Right = new ConstMathLayoutNode() { Constant = "-44" },
                Op = new ConstMathLayoutNode() { Constant = "=" }
            };
            layout.Measure();
            layout.Position = new Point(0, 400);
            layout.Render(canvas);

            // A bracketed fraction carrying an exponent, whose numerator is an absolute value of
            // two function calls.
            layout = new BinaryMathLayoutNode()
            {
                Left = new ParenthesisMathLayoutNode()
                {
                    Child = new FractMathLayoutNode()
                    {
                        Over = new AbsMathLayoutNode()
                        {
                            Child = new BinaryMathLayoutNode()
                            {
                                Left = new FuncMathLayoutNode()
                                {
                                    Function = new ConstMathLayoutNode() { Constant = "sin" },
                                    Argument = new ParenthesisMathLayoutNode()
                                    {
                                        Child = new ConstMathLayoutNode()
                                        {
                                            Constant = "y"
                                        }
                                    }
                                },
                                Right = new FuncMathLayoutNode()
                                {
                                    Function = new ConstMathLayoutNode() { Constant = "cos" },
                                    Argument = new ParenthesisMathLayoutNode()
                                    {
                                        Child = new ConstMathLayoutNode()
                                        {
                                            Constant = "y"
                                        }
                                    }
                                },
                                Op = new ConstMathLayoutNode()
                                {
                                    Constant = "-"
                                }
                            }
                        },
                        Under = new BinaryMathLayoutNode()
                        {
                            Left = new ConstMathLayoutNode()
                            {
                                Constant = "1"
                            },
                            Right = new ConstMathLayoutNode()
                            {
                                Constant = "y",
                                Exponent = new ConstMathLayoutNode() { Constant = "2" }
                            },
                            Op = new ConstMathLayoutNode()
                            {
                                Constant = "+"
                            }
                        }
                    },
                    Exponent = new ConstMathLayoutNode()
                    {
                        Constant = "3"
                    }
                },
                Right = new ConstMathLayoutNode() { Constant = "5" },
                Op = new ConstMathLayoutNode() { Constant = "-" }
            };
            layout.Measure();
            layout.Position = new Point(0, 600);
            layout.Render(canvas);
        }
    }
}
