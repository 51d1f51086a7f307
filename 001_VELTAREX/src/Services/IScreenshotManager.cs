/*
 * Declares an async capture of a Xamarin.Forms.Maps Map that returns a byte array.
 */
using System.Threading.Tasks;
using Xamarin.Forms.Maps;

namespace VELTAREX.Services
{
    public interface IScreenshotManager
    {

        Task<byte[]> CaptureScreenAsync(Map map);
    }
}
