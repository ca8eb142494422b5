/*
 * Viewfinder message kinds: full, partial or no recognition.
 */
namespace SolnoDor.UserControls
{
    public enum ViewfinderMessage
    {
        FullRecognition,
        PartialRecognition,
        NoRecognition
    }
}
