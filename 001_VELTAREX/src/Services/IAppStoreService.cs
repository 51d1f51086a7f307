/*
 * Declares one parameterless, void OpenStore operation for implementing classes to provide.
 */
namespace VELTAREX.Services
{
    public interface IAppStoreService
    {
        void OpenStore();
    }
}
