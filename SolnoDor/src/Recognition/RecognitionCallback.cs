/*
 * Receives the list of recognition results, delivered either normally or after a timeout.
 */
using System.Collections.Generic;

namespace SolnoDor.Recognition
{
    public interface RecognitionCallback
    {
        void OnRecognitionDone(IList<RecognitionData> dataList);
        void OnRecognitionDoneWithTimeout(IList<RecognitionData> dataList);
    }
}
