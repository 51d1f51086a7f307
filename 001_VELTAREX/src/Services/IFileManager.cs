/*
 * Declares file operations keyed by file name: existence checks, reads as bytes or as a path
 * string, async saves that return a bool, and deletes, each with separate Mesure or Dcim variants.
 * SaveFileAsync also takes longitude, latitude and altitude as strings.
 */
using System.Threading.Tasks;

namespace VELTAREX.Services
{
    public interface IFileManager
    {
        Task<bool> IsLowMemory();
        string getFileType(string filename);
        bool IsFileExist(string fileName);
        bool IsFileMesureExist(string fileName);
        byte[] ReadFileStream(string fileName);
        string ReadFilePath(string fileName);
        byte[] ReadFileMesureStream(string fileName);
        Task<bool> SaveFileAsync(byte[] data, string fileName, string longitude, string latitude, string altitude);
        Task<bool> SaveFileMesureAsync(byte[] data, string fileName);
        void DeleteFilename(string fileName);
        void DeleteFileMesurename(string fileName);
        void DeleteFilenameDcim(string fileName);
    }
}
