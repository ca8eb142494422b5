/*
 * Turns a tree of MathStepNode values into flat text. AsExpression walks the tree recursively,
 * switching on node type, and returns an ordered list of ExpressionSegment, each pairing a piece
 * of text with the node it came from. Helpers add operators, brackets and function names around
 * the children's lists. An ExpressionBuilder then consumes that list, and ExpressionStringBuilder
 * joins the pieces into one string. The depth argument drops by one per level, and the simple
 * entry points pass -1, so every level is expanded; FormatSimple joins a MathResult's first and
 * last steps into one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolnoDor;

namespace PPWPMath {
    public static class MathFormatter {
        /// <summary>
        /// Keeping the source node with each text piece lets a builder other than the string one
        /// relate output text back to tree nodes.
        /// </summary>
        public class ExpressionSegment {
            public MathStepNode node;
            public string expression;
            public ExpressionSegment(MathStepNode node, string expression) {
                this.node = node;
                this.expression = expression;
            }
            /// <summary>
            /// Uses the node's own Value as the text; AsValueExpression relies on this for numbers,
            /// variables and depth-cut nodes.
            /// </summary>
            public ExpressionSegment(MathStepNode node) {
                this.node = node;
                this.expression = node.Value;
            }
        }

        /// <summary>
        /// Receives the finished, ordered segment list once per FormatExpression call.
        /// </summary>
        public interface ExpressionBuilder {
            void Build(IEnumerable<ExpressionSegment> segments);
        }

        /// <summary>
        /// Expression holds only the result of the last Build call and is null before the first
        /// one.
        /// </summary>
        public class ExpressionStringBuilder : ExpressionBuilder {
            public string Expression { get; private set; }
            public void Build(IEnumerable<ExpressionSegment> segments) {
                var builder = new StringBuilder();
                foreach (ExpressionSegment segment in segments) {
                    builder.Append(segment.expression);
                }
                Expression = builder.ToString();
            }

        }

        /// <summary>
        /// Returns null when there are no steps or when the first or last step has no Right node.
        /// Otherwise the first step's Right is the question and the last step's Right is the
        /// answer, e.g. "2+3" and "5" give "2+3=5".
        /// </summary>
        public static string FormatSimple(this MathResult result) {
            if (result == null || result.Steps == null || !result.Steps.Any() ||
                result.Steps.First().Right == null || result.Steps.Last().Right == null)
                return null;

            return string.Format("{0}{1}{2}",
                result.Steps.First().Right.FormatExpressionSimple(),
                result.Steps.Last().Right.Type == MathStepNodeType.EQUATION ? ", " : "=",
                result.Steps.Last().Right.FormatResultSimple());
        }

        /// <summary>
        /// The null check is the only difference from the one-argument FormatExpressionSimple
        /// below, which passes a null node on to FormatExpression and gets back a null Expression.
        /// </summary>
        public static string FormatResultSimple(this MathStepNode step) {
            if (step == null)
                return null;

            return step.FormatExpressionSimple(-1);
        }
        public static string FormatExpressionSimple(this MathStepNode step) {
            return step.FormatExpressionSimple(-1);
        }


        /// <summary>
        /// Does nothing for a null node, so the builder's Build is never called and its previous
        /// state is left as it was.
        /// </summary>
        public static void FormatExpression(this MathStepNode step, int depth, ExpressionBuilder builder) {
            if (step == null)
                return;

            builder.Build(step.AsExpression(depth));
        }

        /// <summary>
        /// Creates a fresh string builder on each call, so no text is carried between calls.
        /// </summary>
        public static string FormatExpressionSimple(this MathStepNode step, int depth) {
            var strBuilder = new ExpressionStringBuilder();
            step.FormatExpression(depth, strBuilder);
            return strBuilder.Expression;
        }

        /// <summary>
        /// Depth counts down one per level. At 0 the node is printed by its Value instead of being
        /// expanded, and a negative start such as -1 only gets more negative, so it never reaches
        /// 0.
        /// </summary>
        public static ICollection<ExpressionSegment> AsExpression(this MathStepNode node, int depth) {

            if (depth == 0) {
                return node.AsValueExpression(depth - 1);
            }

            switch (node.Type) {

                case MathStepNodeType.NUMBER:
                case MathStepNodeType.VARIABLE:
                    return node.AsValueExpression(depth - 1);

                case MathStepNodeType.EQUATION:
                    return AsBinaryExpression(node, node.Children.First(), node.Children.Last(), "=", depth - 1);

                // An explicit step adds no text of its own; only its first child is shown.
                case MathStepNodeType.EXPLICIT_STEP:
                    return node.Children.First().AsExpression(depth - 1);

                case MathStepNodeType.ADDITION:
                    return AsBinaryExpression(node, node.Children.First(), node.Children.Last(), "+", depth - 1);

                case MathStepNodeType.SUBTRACTION:
                    return AsBinaryExpression(node, node.Children.First(), node.Children.Last(), "-", depth - 1);

                case MathStepNodeType.MULTIPLICATION:
                    return AsBinaryExpression(node, node.Children.First(), node.Children.Last(), "×", depth - 1);
                // Puts the factors side by side with no operator, so a child 2 and a child x give
                // "2x".
                case MathStepNodeType.IMPLICIT_MULTIPLICATION:
                    return AsBinaryImplicitExpression(node, node.Children.First(), node.Children.Last(), depth - 1);

                case MathStepNodeType.DIVISION:
                    return AsBinaryExpression(node, node.Children.First(), node.Children.Last(), "/", depth - 1);

                // The operand is rendered first and "-" is put before it. A second negation, such
                // as --x, becomes "-(-x)" because the inner text starts with "-".
                case MathStepNodeType.NEGATION:
                    return node.Children.First().AsUnaryExpression("-", depth - 1);

                // Both kinds print as first÷last. A child that is not a number or variable gets
                // brackets, so 1 over x+1 gives "1÷(x+1)".
                case MathStepNodeType.MIXED_NUMBER:
                case MathStepNodeType.FRACTION:
                    return AsWrappedBinaryExpression(node, node.Children.First(), node.Children.Last(), "÷", "(", ")", depth - 1);

                case MathStepNodeType.ABSOLUTE_VALUE:
                    return node.Children.First().AsWrappedExpression("|", "|", depth - 1);

                case MathStepNodeType.PARENTHESES:
                    return node.Children.First().AsWrappedExpression("(", ")", depth - 1);

                case MathStepNodeType.ROOT:
                    return node.AsFuncExpression(node.Children.First(), node.Children.Last(), "Rt", depth - 1);

                case MathStepNodeType.SQUARE_ROOT:
                    return node.AsFuncExpression(node.Children.First(), "Sqrt", depth - 1);

                case MathStepNodeType.NATURAL_LOGARITHM:
                    return node.AsFuncExpression(node.Children.First(), "Ln", depth - 1);

                case MathStepNodeType.SINE:
                    return node.AsFuncExpression(node.Children.First(), "Sin", depth - 1);

                case MathStepNodeType.COSINE:
                    return node.AsFuncExpression(node.Children.First(), "Cos", depth - 1);

                case MathStepNodeType.ARCSINE:
                    return node.AsFuncExpression(node.Children.First(), "Asinh", depth - 1);
                case MathStepNodeType.ARCCOSINE:
                    return node.AsFuncExpression(node.Children.First(), "Acosh", depth - 1);

                case MathStepNodeType.LOGARITHM:
                    return node.AsFuncExpression(node.Children.First(), node.Children.Last(), "Log", depth - 1);

                case MathStepNodeType.COMMON_LOGARITHM:
                    return node.AsFuncExpression(node.Children.First(), "Log10", depth - 1);

                case MathStepNodeType.POW:
                    return node.AsFuncExpression(node.Children.First(), node.Children.Last(), "Pow", depth - 1);

                case MathStepNodeType.EXPONENT:
                    return node.AsFuncExpression(node.Children.First(), node.Children.Last(), "Exp", depth - 1);


                // Any type without a case is shown by its enum name, so unexpected nodes still
                // produce visible text.
                default:
                    var segments = new List<ExpressionSegment>();
                    segments.Add(new ExpressionSegment(node, node.Type.ToString()));
                    return segments;
            }
        }

        private static bool IsTerminatingVariable(this MathStepNode node, int depth) {

            return node.Type == MathStepNodeType.VARIABLE;
        }

        private static bool IsTerminatingConstant(this MathStepNode node, int depth) {
            return node.Type == MathStepNodeType.NUMBER;
        }

        /// <summary>
        /// A node is terminating at depth 0 because AsExpression would print only its Value there.
        /// Otherwise only numbers and variables count.
        /// </summary>
        private static bool IsTerminating(this MathStepNode node, int depth) {
            if (depth == 0)
                return true;

            return node.IsTerminatingConstant(depth) || node.IsTerminatingVariable(depth);
        }

        /// <summary>
        /// The depth parameter is not used; the node's Value becomes a single segment.
        /// </summary>
        private static ICollection<ExpressionSegment> AsValueExpression(this MathStepNode node, int depth) {
            return AsExpressionSegmentList(
                new ExpressionSegment(node)
            );
        }
        private static ICollection<ExpressionSegment> AsUnaryExpression(this MathStepNode node, string op, int depth) {

            return AsExpressionSegmentList(
                new ExpressionSegment(node, op),
                node.AsExpression(depth).WrapNegativeExpression()
            );
        }

        /// <summary>
        /// Only the right operand is bracketed when it starts with "-". For example, 3 plus the
        /// negation of 2 gives "3", "+", "(", "-", "2", ")", which reads "3+(-2)", while a leading
        /// negative left operand stays bare.
        /// </summary>
        private static ICollection<ExpressionSegment> AsBinaryExpression(MathStepNode parent, MathStepNode first, MathStepNode last, string op, int depth) {
            return AsExpressionSegmentList(
                first.AsExpression(depth),
                new ExpressionSegment(parent, op),
                last.AsExpression(depth).WrapNegativeExpression()
            );
        }

        /// <summary>
        /// The parent is not used because no operator segment is emitted between the two factors.
        /// </summary>
        private static ICollection<ExpressionSegment> AsBinaryImplicitExpression(MathStepNode parent, MathStepNode first, MathStepNode last, int depth) {
            return AsExpressionSegmentList(
                first.AsExpression(depth),
                last.AsWrappedImplicitExpression("(", ")", depth)
            );
        }

        /// <summary>
        /// Each side gets left and right around it unless it is terminating. A terminating right
        /// side is bracketed only if its text starts with "-".
        /// </summary>
        private static ICollection<ExpressionSegment> AsWrappedBinaryExpression(MathStepNode parent, MathStepNode first, MathStepNode last, string op, string left, string right, int depth) {
            return AsExpressionSegmentList(
                first.IsTerminating(depth) ? first.AsExpression(depth) : first.AsWrappedExpression(left, right, depth),
                new ExpressionSegment(parent, op),
                last.IsTerminating(depth) ? last.AsExpression(depth).WrapNegativeExpression() : last.AsWrappedExpression(left, right, depth)
            );
        }

        /// <summary>
        /// Terminating nodes skip the outer markers but are still bracketed if they start with "-".
        /// For example, a child "-3" inside PARENTHESES gives "(-3)", not "((-3))".
        /// </summary>
        private static ICollection<ExpressionSegment> AsWrappedExpression(this MathStepNode node, string left, string right, int depth) {

            if (node.IsTerminating(depth)) {
                return node.AsExpression(depth).WrapNegativeExpression();
            } else {
                return AsExpressionSegmentList(
                    new ExpressionSegment(node, left),
                    node.AsExpression(depth),
                    new ExpressionSegment(node, right)
                );
            }
        }

        /// <summary>
        /// Only a variable stays unbracketed here, so a number factor still gets brackets: 2 times
        /// 3 gives "2(3)", while 2 times x gives "2x".
        /// </summary>
        private static ICollection<ExpressionSegment> AsWrappedImplicitExpression(this MathStepNode node, string left, string right, int depth) {

            if (!node.IsTerminatingVariable(depth)) {
                return AsExpressionSegmentList(
                    new ExpressionSegment(node, left),
                    node.AsExpression(depth),
                    new ExpressionSegment(node, right)
                );
            } else {
                return node.AsExpression(depth);
            }
        }

        /// <summary>
        /// Function text and brackets belong to the parent node, so a sine of x yields "Sin[", "x",
        /// "]".
        /// </summary>
        private static ICollection<ExpressionSegment> AsFuncExpression(this MathStepNode parent, MathStepNode node, string func, int depth) {
            return AsExpressionSegmentList(
                new ExpressionSegment(parent, func + "["),
                node.AsExpression(depth),
                new ExpressionSegment(parent, "]")
            );
        }
        /// <summary>
        /// Each argument gets its own bracket pair in child order, so a power of x and 2 reads
        /// "Pow[x][2]".
        /// </summary>
        private static ICollection<ExpressionSegment> AsFuncExpression(this MathStepNode parent, MathStepNode first, MathStepNode last, string func, int depth) {
            return AsExpressionSegmentList(
                new ExpressionSegment(parent, func + "["),
                first.AsExpression(depth),
                new ExpressionSegment(parent, "]"),
                new ExpressionSegment(parent, "["),
                last.AsExpression(depth),
                new ExpressionSegment(parent, "]")
            );
        }


        /// <summary>
        /// Reads First() on the list, so it needs at least one segment. Every list built in this
        /// class has one, since each case adds a segment or a child's list. Only the first piece is
        /// tested, so "-" anywhere later does not cause wrapping.
        /// </summary>
        private static ICollection<ExpressionSegment> WrapNegativeExpression(this ICollection<ExpressionSegment> value) {
            if (!value.First().expression.StartsWith("-")) {
                return value;
            } else {
                // The added brackets take the node of the first segment, because the wrapped list
                // has no single parent here.
                return AsExpressionSegmentList(
                    new ExpressionSegment(value.First().node, "("),
                    value,
                    new ExpressionSegment(value.First().node, ")")
                );
            }
        }

        /// <summary>
        /// Accepts a mix of single segments and segment collections and flattens them one level,
        /// keeping their order.
        /// </summary>
        private static ICollection<ExpressionSegment> AsExpressionSegmentList(params object[] segments) {

            var list = new List<ExpressionSegment>();
            // An argument that is neither a segment nor a segment collection, including null, is
            // skipped without error.
            foreach (var value in segments) {
                if (value is ExpressionSegment) {
                    list.Add(value as ExpressionSegment);
                } else if (value is ICollection<ExpressionSegment>) {
                    list.AddRange(value as ICollection<ExpressionSegment>);
                }
            }
            return list;
        }
    }
}
