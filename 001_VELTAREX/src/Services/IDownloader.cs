/*
 * Declares an async download that takes bytes and a name and returns a string, showing a file by
 * path and extension, and clearing a folder.
 */
using System.Threading.Tasks;

namespace VELTAREX.Services
{
    public interface IDownloader
    {
        Task<string> DownloadFile(byte[] data, string fileName);
        bool ShowFile(string filePath,string ext);
        void ClearFolder();
    }
}
