/*
 * Declares one parameterless, void HideKeyboard operation for implementing classes to provide.
 */
namespace VELTAREX.Services
{
    public interface IKeyboardHelper
    {
        void HideKeyboard();
    }
}
