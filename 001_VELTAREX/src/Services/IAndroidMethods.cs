/*
 * Declares one parameterless, void CloseApp operation for implementing classes to supply.
 */
namespace VELTAREX.Services
{
    public interface IAndroidMethods
    {
        void CloseApp();

    }
}
