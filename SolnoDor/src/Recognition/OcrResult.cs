/*
 * An empty result type with only a parameterless constructor and no data.
 */
namespace SolnoDor.Recognition
{
    public class OcrResult
    {
        public OcrResult()
        {
        }
    }
}
