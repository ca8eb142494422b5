// Stand-in for the native GarteLix recognition engine: a recognized expression and its solution steps.
using System.Collections.Generic;
using Windows.Foundation;

namespace SolnoDor
{
    public class MathResult
    {
        /// <summary>
        /// Parses the expression (engine prefix form, e.g. "add(const(1);const(2))") and solves it
        /// step by step. Steps is null when the text does not parse.
        /// </summary>
        public MathResult(string expression)
        {
            Expression = expression;
            MathStepNode root = MathParser.Parse(expression);
            if (root != null)
            {
                Steps = MathSolver.Solve(root);
            }
        }

        public string Expression { get; private set; }

        public IEnumerable<MathStep> Steps { get; private set; }

        /// <summary>
        /// Where the expression lies in the frame, in pixels measured from the ROI.
        /// </summary>
        public Rect Box { get; internal set; }

        /// <summary>
        /// Character height in pixels.
        /// </summary>
        public double Size { get; internal set; }

        /// <summary>
        /// The point just after the expression, where its "=" would be written.
        /// </summary>
        public new Point Equals { get; internal set; }

        public bool IsEqualTo(MathResult other)
        {
            return other != null && Expression == other.Expression;
        }
    }
}
