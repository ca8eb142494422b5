// Stand-in for the native GarteLix recognition engine: the enumerations shared with the app.
namespace SolnoDor
{
    public enum Level
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error,
        WTF,
        Trace,
        UITrace
    }

    public enum DetectionStatus
    {
        FAIL,
        SUCCESS,
        CROPPED,
        CROPPED_AND_DEWARPED,
        PARTIAL,
        SUCCESS_FINISHED_LAST_SIDE
    }

    public enum RecognitionMode
    {
        INVALID,
        OCR,
        SEGMENTATION,
        SingleScan
    }

    public enum ImageFormat
    {
        Y800,
        BGRA8888
    }

    public enum ScreenOrientation
    {
        Portrait,
        Landscape,
        PortraitDown,
        LandscapeLeft
    }

    /// <summary>
    /// Node types of a math expression tree. The formatter and the layouter name the same types
    /// differently, so the second name of each pair is an alias with the same value.
    /// </summary>
    public enum MathStepNodeType
    {
        NUMBER,
        VARIABLE,
        MIXED_NUMBER,
        ADDITION,
        SUBTRACTION,
        MULTIPLICATION,
        IMPLICIT_MULTIPLICATION,
        DIVISION,
        NEGATION,
        FRACTION,
        ABSOLUTE_VALUE,
        PARENTHESES,
        ROOT,
        SQUARE_ROOT,
        NATURAL_LOGARITHM,
        LOGARITHM,
        COMMON_LOGARITHM,
        SINE,
        COSINE,
        ARCSINE,
        ARCCOSINE,
        POW,
        EXPONENT,
        EQUATION,
        EXPLICIT_STEP,
        Factorial2,

        Add = ADDITION,
        Subtract = SUBTRACTION,
        Multiply = MULTIPLICATION,
        Factorial = IMPLICIT_MULTIPLICATION,
        Divide = DIVISION,
        Negative = NEGATION,
        Fract = FRACTION,
        Abs = ABSOLUTE_VALUE,
        Paren = PARENTHESES,
        NthRoot = ROOT,
        SquareRoot = SQUARE_ROOT,
        Ln = NATURAL_LOGARITHM,
        Log = LOGARITHM,
        Log10 = COMMON_LOGARITHM,
        Sin = SINE,
        Cos = COSINE,
        Asinh = ARCSINE,
        Acosh = ARCCOSINE,
        Order = POW,
        Exp = EXPONENT,
        Equation = EQUATION,
        EquationHidden = EXPLICIT_STEP
    }
}
