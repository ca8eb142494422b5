/*
 * Lists recognizer states in declared order: uninitialized, initializing, ready, working, done.
 */
namespace SolnoDor.Recognition
{
    public enum RecognizerState
    {
        Uninitialized,
        Initializing,
        Ready,
        Working,
        Done
    }
}
