/*
 * Declares one parameterless method, IsdetectedUSB, which returns a string.
 */
namespace VELTAREX.Services
{
    public interface IUsbManager
    {
         string IsdetectedUSB();
    }
}
