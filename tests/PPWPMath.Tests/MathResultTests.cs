// Tests of the engine stand-in's expression parser and step solver, read through the app's own formatter.
using System.Collections.Generic;
using System.Linq;
using PPWPMath;
using SolnoDor;
using Xunit;

namespace PPWPMath.Tests
{
    /// <summary>
    /// Each test builds a MathResult from function-call text, where step 0 holds the parsed
    /// expression and each later step reduces one operation.
    /// </summary>
    public class MathResultTests
    {
        /// <summary>
        /// Works out to 61÷3: |20−38| = 18, 4×(2÷3) = 8÷3, 18 − 8÷3 = 46÷3, then 46÷3 + 5 = 61÷3.
        /// </summary>
        private const string Example = "add(sub(abs(sub(const(20);const(38)));muli(const(4);over(const(2);const(3))));const(5))";

        /// <summary>
        /// Yields the node and then every descendant, depth first with children in order, so tests
        /// can count a tree's nodes or search it for one node.
        /// </summary>
        private static IEnumerable<MathStepNode> Nodes(MathStepNode node)
        {
            return new[] { node }.Concat(node.Children.SelectMany(Nodes));
        }

        /// <summary>
        /// Formats every step's Right side in step order, so the first entry is the expression as
        /// parsed and the last is the final value.
        /// </summary>
        private static string[] Rights(string expression)
        {
            return new MathResult(expression).Steps.Select(s => s.Right.FormatExpressionSimple()).ToArray();
        }

        [Fact]
        public void ExampleIsSolvedAsTheAppFormatsIt()
        {
            Assert.Equal("|20-38|-4(2÷3)+5=61÷3", MathFormatter.FormatSimple(new MathResult(Example)));
        }

        [Fact]
        public void InnermostLeftmostOperationIsReducedFirst()
        {
            MathStep[] steps = new MathResult(Example).Steps.Skip(1).ToArray();
            // The inner subtraction comes first, then its absolute value, the implicit product,
            // the outer subtraction and the addition: inner operations before their holders, left
            // operand before right.
            Assert.Equal(new[] { MathStepNodeType.SUBTRACTION, MathStepNodeType.ABSOLUTE_VALUE, MathStepNodeType.IMPLICIT_MULTIPLICATION, MathStepNodeType.SUBTRACTION, MathStepNodeType.ADDITION },
                steps.Select(s => s.Mutant.Origin.Type));
            Assert.Equal(new[] { "-18", "18", "8÷3", "46÷3", "61÷3" }, steps.Select(s => s.Mutant.FormatExpressionSimple()));
        }

        /// <summary>
        /// Whole-number operands give reduced fractions (4÷6 gives 2÷3, 2 to the −3 gives 1÷8),
        /// decimal operands give decimals (7.2÷5 gives 1.44), and irrational results end in a
        /// rounded decimal.
        /// </summary>
        [Theory]
        [InlineData("add(const(2); const(3))", "5")]
        [InlineData("sub(const(2);const(5))", "-3")]
        [InlineData("mul(const(-4);const(3))", "-12")]
        [InlineData("muli(const(4);over(const(2);const(3)))", "8÷3")]
        [InlineData("div(const(8);const(-6))", "-4÷3")]
        [InlineData("over(const(4);const(6))", "2÷3")]
        [InlineData("over(const(6);const(3))", "2")]
        [InlineData("over(const(7.2);const(5))", "1.44")]
        [InlineData("mul(const(1.2);const(1.2))", "1.44")]
        [InlineData("add(over(const(1);const(2));const(0.25))", "0.75")]
        [InlineData("sub(const(0.1);const(0.3))", "-0.2")]
        [InlineData("abs(const(-7))", "7")]
        [InlineData("pow(const(2);const(-3))", "1÷8")]
        [InlineData("pow(const(2);const(0.5))", "1.4142135623731")]
        [InlineData("root(const(3);const(-27))", "-3")]
        [InlineData("root(const(2);over(const(4);const(9)))", "2÷3")]
        [InlineData("root(const(2);const(2))", "1.4142135623731")]
        public void OperationGivesExactValue(string expression, string expected)
        {
            Assert.Equal(expected, Rights(expression).Last());
        }

        [Fact]
        public void BracketAroundValueDropsAsItsOwnStep()
        {
            // The bracket stays around the reduced −1 for one step and is removed in a step of its
            // own before the product is taken.
            Assert.Equal(new[] { "(1-2)×3", "(-1)×3", "-1×3", "-3" }, Rights("mul(bracket(sub(const(1);const(2)));const(3))"));
        }

        /// <summary>
        /// Division by zero, zero to a negative power and an even root of a negative stop the steps
        /// once 2−1 has become 1, leaving the operation in its own written form.
        /// </summary>
        [Theory]
        [InlineData("add(sub(const(2);const(1));div(const(1);const(0)))", "1+1/0")]
        [InlineData("add(sub(const(2);const(1));pow(const(0);const(-1)))", "1+Pow[0][-1]")]
        [InlineData("add(sub(const(2);const(1));root(const(2);const(-4)))", "1+Rt[2][-4]")]
        public void StepThatCannotBeComputedEndsTheSteps(string expression, string last)
        {
            string[] rights = Rights(expression);
            Assert.Equal(2, rights.Length);
            Assert.Equal(last, rights[1]);
        }

        /// <summary>
        /// Null, empty, an unknown function, a wrong argument count, a number ending in a point,
        /// trailing text and an unclosed parenthesis all give null Steps, not an empty list.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("foo(const(1))")]
        [InlineData("abs(const(1);const(2))")]
        [InlineData("const(1.)")]
        [InlineData("const(1) x")]
        [InlineData("add(const(1);const(2)")]
        public void UnparsableTextHasNoSteps(string expression)
        {
            Assert.Null(new MathResult(expression).Steps);
        }

        [Fact]
        public void StepsLinkLeftMutantAndOriginAsTheLayouterReadsThem()
        {
            MathStep[] steps = new MathResult(Example).Steps.ToArray();
            Assert.Null(steps[0].Left);
            Assert.Null(steps[0].Mutant);
            for (int i = 1; i < steps.Length; i++)
            {
                MathStep step = steps[i];
                MathStepNode previous = steps[i - 1].Right;
                // Each Left is a new tree that formats and counts like the previous Right but
                // shares no node with it under Intersect's default comparer.
                Assert.Equal(previous.FormatExpressionSimple(), step.Left.FormatExpressionSimple());
                Assert.Equal(Nodes(previous).Count(), Nodes(step.Left).Count());
                Assert.Empty(Nodes(step.Left).Intersect(Nodes(previous)));
                // The Mutant lies in Right and its Origin in Left at the same depth, tying the
                // changed part of the two trees together.
                Assert.Contains(step.Mutant, Nodes(step.Right));
                Assert.Contains(step.Mutant.Origin, Nodes(step.Left));
                Assert.Equal(step.Mutant.Depth, step.Mutant.Origin.Depth);
            }
            // Every tree root has no parent and depth 0, and each child points back to its parent
            // one level deeper.
            foreach (MathStepNode root in steps.SelectMany(s => new[] { s.Left, s.Right }).Where(n => n != null))
            {
                Assert.Null(root.Parent);
                Assert.Equal(0, root.Depth);
                foreach (MathStepNode node in Nodes(root))
                {
                    Assert.All(node.Children, c => Assert.Same(node, c.Parent));
                    Assert.All(node.Children, c => Assert.Equal(node.Depth + 1, c.Depth));
                }
            }
        }
    }
}
