// Stand-in for the native GarteLix recognition engine: exact rational and decimal arithmetic.
using System;
using System.Globalization;
using System.Numerics;

namespace SolnoDor
{
    /// <summary>
    /// A number met while solving: an exact rational in lowest terms (sign on the numerator), or a
    /// System.Decimal once any operand had a decimal point. Operations return null when the value
    /// cannot be computed; decimal overflow throws ArithmeticException, which the solver treats
    /// the same way.
    /// </summary>
    internal sealed class MathNumber
    {
        // Largest exact power computed, in bits (about 20000 digits).
        private const long MaxPowerBits = 65536;

        private MathNumber()
        {
        }

        public bool IsDecimal { get; private set; }
        public BigInteger Numerator { get; private set; }
        public BigInteger Denominator { get; private set; }
        public decimal Decimal { get; private set; }

        public int Sign
        {
            get { return IsDecimal ? Math.Sign(Decimal) : Numerator.Sign; }
        }

        /// <summary>
        /// True for a whole number, whether rational or decimal (e.g. "2.0").
        /// </summary>
        public bool IsIntegral
        {
            get { return IsDecimal ? decimal.Truncate(Decimal) == Decimal : Denominator.IsOne; }
        }

        public BigInteger IntegralValue
        {
            get { return IsDecimal ? new BigInteger(Decimal) : Numerator; }
        }

        public static MathNumber FromRational(BigInteger numerator, BigInteger denominator)
        {
            if (denominator.Sign < 0)
            {
                numerator = -numerator;
                denominator = -denominator;
            }
            BigInteger gcd = BigInteger.GreatestCommonDivisor(numerator, denominator);
            MathNumber number = new MathNumber();
            number.Numerator = numerator / gcd;
            number.Denominator = denominator / gcd;
            return number;
        }

        public static MathNumber FromDecimal(decimal value)
        {
            MathNumber number = new MathNumber();
            number.IsDecimal = true;
            number.Decimal = value;
            return number;
        }

        /// <summary>
        /// NaN and infinities throw OverflowException in the conversion.
        /// </summary>
        public static MathNumber FromDouble(double value)
        {
            return FromDecimal((decimal)value);
        }

        /// <summary>
        /// Reads the text of a NUMBER node ("-18", "1.44").
        /// </summary>
        public static MathNumber Parse(string text)
        {
            decimal value;
            if (text.IndexOf('.') >= 0 && TryParseDecimal(text, out value))
            {
                return FromDecimal(value);
            }
            return FromRational(BigInteger.Parse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture), BigInteger.One);
        }

        public static bool TryParseDecimal(string text, out decimal value)
        {
            return decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Invariant culture, trailing zeros trimmed: 1.4400 gives "1.44", 3.0 gives "3".
        /// </summary>
        public static string FormatDecimal(decimal value)
        {
            string text = value.ToString(CultureInfo.InvariantCulture);
            if (text.IndexOf('.') >= 0)
            {
                text = text.TrimEnd('0').TrimEnd('.');
            }
            return text == "-0" ? "0" : text;
        }

        public decimal ToDecimal()
        {
            return IsDecimal ? Decimal : (decimal)Numerator / (decimal)Denominator;
        }

        public double ToDouble()
        {
            return IsDecimal ? (double)Decimal : (double)Numerator / (double)Denominator;
        }

        public static MathNumber Add(MathNumber a, MathNumber b)
        {
            if (a.IsDecimal || b.IsDecimal)
            {
                return FromDecimal(a.ToDecimal() + b.ToDecimal());
            }
            return FromRational(a.Numerator * b.Denominator + b.Numerator * a.Denominator, a.Denominator * b.Denominator);
        }

        public static MathNumber Negate(MathNumber a)
        {
            return a.IsDecimal ? FromDecimal(-a.Decimal) : FromRational(-a.Numerator, a.Denominator);
        }

        public static MathNumber Multiply(MathNumber a, MathNumber b)
        {
            if (a.IsDecimal || b.IsDecimal)
            {
                return FromDecimal(a.ToDecimal() * b.ToDecimal());
            }
            return FromRational(a.Numerator * b.Numerator, a.Denominator * b.Denominator);
        }

        public static MathNumber Divide(MathNumber a, MathNumber b)
        {
            if (b.Sign == 0)
            {
                return null;
            }
            if (a.IsDecimal || b.IsDecimal)
            {
                return FromDecimal(a.ToDecimal() / b.ToDecimal());
            }
            return FromRational(a.Numerator * b.Denominator, a.Denominator * b.Numerator);
        }

        public static MathNumber Abs(MathNumber a)
        {
            return a.Sign < 0 ? Negate(a) : a;
        }

        /// <summary>
        /// Whole exponent: exact (repeated multiplication for a decimal base); otherwise Math.Pow
        /// as a decimal. Zero to a negative power cannot be computed.
        /// </summary>
        public static MathNumber Pow(MathNumber b, MathNumber e)
        {
            if (b.Sign == 0 && e.Sign < 0)
            {
                return null;
            }
            if (!e.IsIntegral)
            {
                return FromDouble(Math.Pow(b.ToDouble(), e.ToDouble()));
            }

            BigInteger exponent = BigInteger.Abs(e.IntegralValue);
            if (b.IsDecimal || e.IsDecimal)
            {
                decimal result = 1;
                decimal square = b.ToDecimal();
                while (!exponent.IsZero)
                {
                    if (!exponent.IsEven)
                    {
                        result *= square;
                    }
                    exponent >>= 1;
                    if (!exponent.IsZero)
                    {
                        square *= square;
                    }
                }
                return FromDecimal(e.Sign < 0 ? 1 / result : result);
            }

            MathNumber baseValue = e.Sign < 0 ? FromRational(b.Denominator, b.Numerator) : b;
            long bitsPerPower = Math.Max(BigInteger.Abs(baseValue.Numerator).GetBitLength(), baseValue.Denominator.GetBitLength()) - 1;
            if (bitsPerPower == 0)
            {
                // Base 0, 1 or -1.
                if (exponent.IsZero || baseValue.Numerator.IsOne || (baseValue.Numerator.Sign < 0 && exponent.IsEven))
                {
                    return FromRational(BigInteger.One, BigInteger.One);
                }
                return baseValue;
            }
            if (exponent > MaxPowerBits / bitsPerPower)
            {
                return null;
            }
            int power = (int)exponent;
            return FromRational(BigInteger.Pow(baseValue.Numerator, power), BigInteger.Pow(baseValue.Denominator, power));
        }

        /// <summary>
        /// The degree-th root of x. Exact when x is a perfect power of a rational, otherwise a
        /// decimal. An even root of a negative number, or a zero degree, cannot be computed.
        /// </summary>
        public static MathNumber Root(MathNumber degree, MathNumber x)
        {
            if (degree.Sign == 0)
            {
                return null;
            }
            BigInteger k = degree.IsIntegral ? BigInteger.Abs(degree.IntegralValue) : BigInteger.Zero;
            if (x.Sign < 0 && (k.IsZero || k.IsEven))
            {
                return null;
            }

            BigInteger rootNumerator;
            BigInteger rootDenominator;
            if (!degree.IsDecimal && !x.IsDecimal && !k.IsZero
                && TryExactRoot(BigInteger.Abs(x.Numerator), k, out rootNumerator)
                && TryExactRoot(x.Denominator, k, out rootDenominator))
            {
                MathNumber root = FromRational(x.Sign < 0 ? -rootNumerator : rootNumerator, rootDenominator);
                return degree.Sign < 0 ? Divide(FromRational(BigInteger.One, BigInteger.One), root) : root;
            }

            double magnitude = Math.Abs(x.ToDouble());
            double value = k == 2 ? Math.Sqrt(magnitude) : Math.Pow(magnitude, 1.0 / Math.Abs(degree.ToDouble()));
            if (x.Sign < 0)
            {
                value = -value;
            }
            if (degree.Sign < 0)
            {
                value = 1.0 / value;
            }
            return FromDouble(value);
        }

        /// <summary>
        /// Finds r with r^k == a for a >= 0, k >= 1.
        /// </summary>
        private static bool TryExactRoot(BigInteger a, BigInteger k, out BigInteger root)
        {
            root = a;
            if (a < 2)
            {
                return true;
            }
            long bits = a.GetBitLength();
            if (k >= bits)
            {
                // 1 < root < 2
                return false;
            }

            int n = (int)k;
            BigInteger low = BigInteger.One;
            BigInteger high = BigInteger.One << (int)(bits / n + 1);
            while (low <= high)
            {
                root = (low + high) / 2;
                int compare = BigInteger.Pow(root, n).CompareTo(a);
                if (compare == 0)
                {
                    return true;
                }
                if (compare < 0)
                {
                    low = root + 1;
                }
                else
                {
                    high = root - 1;
                }
            }
            return false;
        }
    }
}
