/*
 * Writes byte arrays into the phone's public Download folder, opens a written file in whatever app
 * handles its MIME type, and can empty that folder. The folder path is read again from Android's
 * environment on every use of DownloadsDir. DownloadFile returns the full path of the written
 * file, the form ShowFile takes.
 */
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Webkit;
using Plugin.CurrentActivity;
using VELTAREX.Services;
using FileOutputStream = Java.IO.FileOutputStream;

[assembly: Xamarin.Forms.Dependency(typeof(VELTAREX.Droid.Services.Downloader))]

namespace VELTAREX.Droid.Services
{
    /// <summary>
    /// Documents are downloaded into the phone's Download folder.
    /// </summary>
    public class Downloader : IDownloader
    {
        private static string DownloadsDir => Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).Path;

        public async Task<string> DownloadFile(byte[] data, string fileName)
        {
            // Created first so the write cannot fail on a missing folder; an existing one is kept.
            Directory.CreateDirectory(DownloadsDir);
            // A file of the same name in the folder is overwritten.
            var filePath = Path.Combine(DownloadsDir, fileName);
            using (var fileOutputStream = new FileOutputStream(filePath))
            {
                await fileOutputStream.WriteAsync(data);
            }
            return filePath;
        }

        /// <summary>
        /// Opens the file with the phone's viewer for its type; false when no app opens that type.
        /// </summary>
        public bool ShowFile(string filePath, string ext)
        {
            // The lookup takes the extension without its dot, e.g. pdf.
            var type = MimeTypeMap.Singleton.GetMimeTypeFromExtension(ext);
            if (type == null || !File.Exists(filePath))
            {
                return false;
            }
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.FromFile(new Java.IO.File(filePath)), type);
            CrossCurrentActivity.Current.Activity.StartActivity(intent);
            return true;
        }

        public void ClearFolder()
        {
            if (Directory.Exists(DownloadsDir))
            {
                // Removes everything in the Download folder, not only files written here, then
                // recreates it empty.
                Directory.Delete(DownloadsDir, true);
            }
            Directory.CreateDirectory(DownloadsDir);
        }
    }
}
