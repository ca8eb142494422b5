/*
 * View contract for showing the user that autofocus has failed.
 */
namespace SolnoDor.Hardware.Camera.Focus
{
    public interface AutofocusStatusView
    {
        void DisplayAutofocusFailed();
    }
}
