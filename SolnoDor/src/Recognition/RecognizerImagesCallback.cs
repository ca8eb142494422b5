/*
 * Receives payment recognizer images of three kinds: the successful, the original and the dewarped
 * image.
 */
namespace SolnoDor.Recognition
{
    public interface RecognizerImagesCallback
    {
        void HandleSuccessfulImage(PaymentRecognizerImage image);
        void HandleOriginalImage(PaymentRecognizerImage image);
        void HandleDewarpedImage(PaymentRecognizerImage image);
    }
}
