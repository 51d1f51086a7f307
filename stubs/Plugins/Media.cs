// Stands in for Plugin.Media (+ .Abstractions): the phone's camera. The picture it takes is the JPEG named by
// setting PHONE_CAMERA (no setting = no camera); like a camera app it stores a copy in the app's own pictures
// folder, PHONE_STORAGE/data/Pictures (PHONE_STORAGE defaults to "phone" under the working folder). The copy is the
// picture as taken: PhotoSize and CompressionQuality are accepted but not applied.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize
    {
        Small
    }

    public class StoreCameraMediaOptions
    {
        public bool SaveToAlbum { get; set; }

        public PhotoSize PhotoSize { get; set; }

        public int CompressionQuality { get; set; } = 100;
    }

    public class MediaFile : IDisposable
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        // The file stays on storage; there is no open stream to release.
        public void Dispose()
        {
        }
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public class MediaImplementation
    {
        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public bool IsCameraAvailable
        {
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PHONE_CAMERA")); }
        }

        public bool IsTakePhotoSupported
        {
            get { return true; }
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            var storage = Environment.GetEnvironmentVariable("PHONE_STORAGE");
            if (string.IsNullOrEmpty(storage))
            {
                storage = Path.Combine(Directory.GetCurrentDirectory(), "phone");
            }
            var folder = Path.Combine(storage, "data", "Pictures");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg");
            File.Copy(Environment.GetEnvironmentVariable("PHONE_CAMERA"), path, true);
            return Task.FromResult(new MediaFile(path));
        }
    }
}
