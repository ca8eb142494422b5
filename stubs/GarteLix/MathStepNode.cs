// Stand-in for the native GarteLix recognition engine: nodes and steps of a solved expression.
using System.Collections.Generic;

namespace SolnoDor
{
    /// <summary>
    /// One node of an expression tree. Nodes are compared by reference (they are used as
    /// dictionary keys), so Equals and GetHashCode are not overridden.
    /// </summary>
    public class MathStepNode
    {
        internal List<MathStepNode> mChildren = new List<MathStepNode>();

        internal MathStepNode(MathStepNodeType type, string value)
        {
            Type = type;
            Value = value;
        }

        public MathStepNodeType Type { get; internal set; }

        /// <summary>
        /// Text of a number (e.g. "-18", "1.44"); a symbol for an operator.
        /// </summary>
        public string Value { get; internal set; }

        public IEnumerable<MathStepNode> Children
        {
            get { return mChildren; }
        }

        public MathStepNode Parent { get; internal set; }

        /// <summary>
        /// Distance from the root, which has depth 0.
        /// </summary>
        public int Depth { get; internal set; }

        /// <summary>
        /// For the node a step created: the node it replaced in the step's Left tree.
        /// </summary>
        public MathStepNode Origin { get; internal set; }
    }

    /// <summary>
    /// One solution step: Left is the expression before the step, Right the expression after it
    /// and Mutant the node of Right that the step produced.
    /// </summary>
    public class MathStep
    {
        public MathStepNode Left { get; internal set; }

        public MathStepNode Right { get; internal set; }

        public MathStepNode Mutant { get; internal set; }
    }
}
