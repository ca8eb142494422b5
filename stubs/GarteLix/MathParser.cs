// Stand-in for the native GarteLix recognition engine: reads the prefix form of an expression.
using System.Text.RegularExpressions;

namespace SolnoDor
{
    /// <summary>
    /// Reads e.g. "add(const(2);over(const(1);const(3)))". Returns null for anything it does not
    /// know: an unknown name, a wrong number of arguments, a bad number or trailing text.
    /// </summary>
    internal class MathParser
    {
        private const int MaxDepth = 200;

        private static readonly Regex NumberPattern = new Regex("^-?[0-9]+(\\.[0-9]+)?$");

        private string mText;
        private int mPos;

        public static MathStepNode Parse(string text)
        {
            if (text == null)
            {
                return null;
            }

            MathParser parser = new MathParser();
            parser.mText = text;
            MathStepNode root = parser.ParseNode(0);
            parser.SkipWhiteSpace();
            if (root == null || parser.mPos != text.Length)
            {
                return null;
            }

            MathSolver.Link(root, null, 0);
            return root;
        }

        private MathStepNode ParseNode(int depth)
        {
            if (depth > MaxDepth)
            {
                return null;
            }

            SkipWhiteSpace();
            int start = mPos;
            while (mPos < mText.Length && mText[mPos] >= 'a' && mText[mPos] <= 'z')
            {
                mPos++;
            }
            string name = mText.Substring(start, mPos - start);
            if (!Expect('('))
            {
                return null;
            }

            if (name == "const")
            {
                int close = mText.IndexOf(')', mPos);
                if (close < 0)
                {
                    return null;
                }
                string number = mText.Substring(mPos, close - mPos).Trim();
                mPos = close + 1;
                return IsNumber(number) ? new MathStepNode(MathStepNodeType.NUMBER, number) : null;
            }

            MathStepNodeType type;
            string symbol;
            int arity = 2;
            switch (name)
            {
                case "add": type = MathStepNodeType.ADDITION; symbol = "+"; break;
                case "sub": type = MathStepNodeType.SUBTRACTION; symbol = "-"; break;
                case "mul": type = MathStepNodeType.MULTIPLICATION; symbol = "×"; break;
                case "muli": type = MathStepNodeType.IMPLICIT_MULTIPLICATION; symbol = "×"; break;
                case "div": type = MathStepNodeType.DIVISION; symbol = "/"; break;
                case "over": type = MathStepNodeType.FRACTION; symbol = "÷"; break;
                case "pow": type = MathStepNodeType.POW; symbol = "^"; break;
                case "root": type = MathStepNodeType.ROOT; symbol = "√"; break;
                case "abs": type = MathStepNodeType.ABSOLUTE_VALUE; symbol = "|"; arity = 1; break;
                case "bracket": type = MathStepNodeType.PARENTHESES; symbol = "()"; arity = 1; break;
                default: return null;
            }

            MathStepNode node = new MathStepNode(type, symbol);
            for (int i = 0; i < arity; i++)
            {
                if (i > 0 && !Expect(';'))
                {
                    return null;
                }
                MathStepNode child = ParseNode(depth + 1);
                if (child == null)
                {
                    return null;
                }
                node.mChildren.Add(child);
            }
            return Expect(')') ? node : null;
        }

        private static bool IsNumber(string text)
        {
            decimal unused;
            return NumberPattern.IsMatch(text)
                && (text.IndexOf('.') < 0 || MathNumber.TryParseDecimal(text, out unused));
        }

        private bool Expect(char c)
        {
            SkipWhiteSpace();
            if (mPos < mText.Length && mText[mPos] == c)
            {
                mPos++;
                return true;
            }
            return false;
        }

        private void SkipWhiteSpace()
        {
            while (mPos < mText.Length && char.IsWhiteSpace(mText[mPos]))
            {
                mPos++;
            }
        }
    }
}
