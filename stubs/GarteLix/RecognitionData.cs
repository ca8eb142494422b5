// Stand-in for the native GarteLix recognition engine: what one recognized frame yields.
using System.Collections.Generic;
using System.Linq;

namespace SolnoDor
{
    public abstract class RecognitionData
    {
        public abstract bool IsValid { get; }

        public abstract bool IsEmpty { get; }
    }

    public class MathRecognitionData : RecognitionData
    {
        public MathRecognitionData(IEnumerable<MathResult> results)
        {
            Results = results.ToList();
        }

        public IEnumerable<MathResult> Results { get; private set; }

        /// <summary>
        /// Valid when the first result could be read (its Steps is not null).
        /// </summary>
        public override bool IsValid
        {
            get { return !IsEmpty && Results.First().Steps != null; }
        }

        public override bool IsEmpty
        {
            get { return !Results.Any(); }
        }
    }
}
