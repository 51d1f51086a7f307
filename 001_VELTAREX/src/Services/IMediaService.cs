/*
 * Declares ResizeImage, which takes an image path and a float width and height and returns a byte
 * array.
 */
namespace VELTAREX.Services
{
    public interface IMediaService
    {
        byte[] ResizeImage(string imagePath, float width, float height);
    }
}
