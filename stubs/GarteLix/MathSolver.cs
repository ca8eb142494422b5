// Stand-in for the native GarteLix recognition engine: solves an expression tree step by step.
using System;
using System.Collections.Generic;
using System.Numerics;

namespace SolnoDor
{
    /// <summary>
    /// Each step reduces the innermost-leftmost operation whose operands are all values (a NUMBER,
    /// or a FRACTION of two integers in lowest terms with a denominator above 1). Steps end when
    /// the expression is a value, or at the first operation that cannot be computed.
    /// </summary>
    internal static class MathSolver
    {
        public static List<MathStep> Solve(MathStepNode root)
        {
            List<MathStep> steps = new List<MathStep>();
            MathStep first = new MathStep();
            first.Right = root;
            steps.Add(first);

            while (true)
            {
                MathStepNode left = Copy(steps[steps.Count - 1].Right, null, null);
                MathStepNode target = FindReducible(left);
                if (target == null)
                {
                    break;
                }
                MathStepNode mutant = Reduce(target);
                if (mutant == null)
                {
                    break;
                }
                mutant.Origin = target;

                MathStep step = new MathStep();
                step.Left = left;
                step.Right = Copy(left, target, mutant);
                step.Mutant = mutant;
                Link(step.Left, null, 0);
                Link(step.Right, null, 0);
                steps.Add(step);
            }
            return steps;
        }

        /// <summary>
        /// Sets Parent and Depth of every node below (and including) node.
        /// </summary>
        public static void Link(MathStepNode node, MathStepNode parent, int depth)
        {
            node.Parent = parent;
            node.Depth = depth;
            foreach (MathStepNode child in node.mChildren)
            {
                Link(child, node, depth + 1);
            }
        }

        /// <summary>
        /// Deep copy of node, with target (if met) replaced by replacement.
        /// </summary>
        private static MathStepNode Copy(MathStepNode node, MathStepNode target, MathStepNode replacement)
        {
            if (node == target)
            {
                return replacement;
            }
            MathStepNode copy = new MathStepNode(node.Type, node.Value);
            foreach (MathStepNode child in node.mChildren)
            {
                copy.mChildren.Add(Copy(child, target, replacement));
            }
            return copy;
        }

        private static bool IsValue(MathStepNode node)
        {
            if (node.Type == MathStepNodeType.NUMBER)
            {
                return true;
            }
            if (node.Type != MathStepNodeType.FRACTION)
            {
                return false;
            }
            foreach (MathStepNode child in node.mChildren)
            {
                if (child.Type != MathStepNodeType.NUMBER || child.Value.IndexOf('.') >= 0)
                {
                    return false;
                }
            }
            MathNumber numerator = MathNumber.Parse(node.mChildren[0].Value);
            MathNumber denominator = MathNumber.Parse(node.mChildren[1].Value);
            return denominator.Numerator > 1
                && BigInteger.GreatestCommonDivisor(numerator.Numerator, denominator.Numerator).IsOne;
        }

        private static MathStepNode FindReducible(MathStepNode node)
        {
            if (IsValue(node))
            {
                return null;
            }
            foreach (MathStepNode child in node.mChildren)
            {
                MathStepNode found = FindReducible(child);
                if (found != null)
                {
                    return found;
                }
            }
            return node;
        }

        /// <summary>
        /// The value node that replaces node, or null when it cannot be computed.
        /// </summary>
        private static MathStepNode Reduce(MathStepNode node)
        {
            if (node.Type == MathStepNodeType.PARENTHESES)
            {
                return Copy(node.mChildren[0], null, null);
            }

            MathNumber a = ToNumber(node.mChildren[0]);
            MathNumber b = node.mChildren.Count > 1 ? ToNumber(node.mChildren[1]) : null;
            MathNumber result;
            try
            {
                switch (node.Type)
                {
                    case MathStepNodeType.ADDITION: result = MathNumber.Add(a, b); break;
                    case MathStepNodeType.SUBTRACTION: result = MathNumber.Add(a, MathNumber.Negate(b)); break;
                    case MathStepNodeType.MULTIPLICATION:
                    case MathStepNodeType.IMPLICIT_MULTIPLICATION: result = MathNumber.Multiply(a, b); break;
                    case MathStepNodeType.DIVISION:
                    case MathStepNodeType.FRACTION: result = MathNumber.Divide(a, b); break;
                    case MathStepNodeType.ABSOLUTE_VALUE: result = MathNumber.Abs(a); break;
                    case MathStepNodeType.POW: result = MathNumber.Pow(a, b); break;
                    case MathStepNodeType.ROOT: result = MathNumber.Root(a, b); break;
                    default: result = null; break;
                }
            }
            catch (ArithmeticException)
            {
                // decimal overflow or a NaN/infinite Math.Pow result
                result = null;
            }
            return result == null ? null : ToNode(result);
        }

        private static MathNumber ToNumber(MathStepNode value)
        {
            if (value.Type == MathStepNodeType.FRACTION)
            {
                return MathNumber.Divide(ToNumber(value.mChildren[0]), ToNumber(value.mChildren[1]));
            }
            return MathNumber.Parse(value.Value);
        }

        private static MathStepNode ToNode(MathNumber number)
        {
            if (number.IsDecimal)
            {
                return new MathStepNode(MathStepNodeType.NUMBER, MathNumber.FormatDecimal(number.Decimal));
            }
            if (number.Denominator.IsOne)
            {
                return new MathStepNode(MathStepNodeType.NUMBER, number.Numerator.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            MathStepNode fraction = new MathStepNode(MathStepNodeType.FRACTION, "÷");
            fraction.mChildren.Add(ToNode(MathNumber.FromRational(number.Numerator, BigInteger.One)));
            fraction.mChildren.Add(ToNode(MathNumber.FromRational(number.Denominator, BigInteger.One)));
            return fraction;
        }
    }
}
