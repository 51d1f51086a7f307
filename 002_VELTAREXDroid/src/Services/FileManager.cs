/*
 * Saves, reads, checks and deletes the app's files in two folders, Pictures and MesureFiles, each
 * under Android/data/<package>/files on external storage. One delete method also works on the DCIM
 * Camera folder. Every method rebuilds its folder path itself, so the methods share no state.
 * SaveFileAsync writes photo bytes and then stamps EXIF date tags on them. When all three
 * coordinate strings are given, it also adds GPS tags, formatted by Dec2Dms and ConvertAlt as EXIF
 * rational strings. The save methods turn failures into false or an empty string, and the reads
 * return null when the file is absent.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Android.Media;
using Android.OS;
using Android.Webkit;
using Environment = Android.OS.Environment;
using FileOutputStream = Java.IO.FileOutputStream;
using OutputStream = Java.IO.OutputStream;

namespace VELTAREX.Droid.Services
{
    public class FileManager : VELTAREX.Services.IFileManager
    {
        public void DeleteFilename(string fileName)
        {
            // GetExternalStoragePublicDirectory appends this relative name to the external storage
            // root, giving a path ending in Android/data/<package>/files/Pictures; the other
            // methods build their folders the same way.
            var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/Pictures/";
            var picturesDir = global::Android.OS.Environment
                                  .GetExternalStoragePublicDirectory(directoryName).Path;
            var filePath = Path.Combine(picturesDir, fileName);
            if (File.Exists(filePath))
            {
                // The existence check makes a missing file a no-op, but other I/O errors still
                // reach the caller here, unlike in DeleteFilenameDcim.
                File.Delete(filePath);
            }
        }

        public void DeleteFileMesurename(string fileName)
        {
            var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/MesureFiles/";
            var mesureFilesDir = global::Android.OS.Environment
                                  .GetExternalStoragePublicDirectory(directoryName).Path;
            var filePath = Path.Combine(mesureFilesDir, fileName);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        public void DeleteFilenameDcim(string fileName)
        {
            try
            {
                // Points at the Camera subfolder of the shared DCIM directory rather than at the
                // app's own folders.
                var directoryName = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDcim).Path + "/Camera";
                var filePath = Path.Combine(directoryName, fileName);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                // Errors are only written to the console, so the caller cannot tell whether the
                // delete happened.
                System.Console.WriteLine(e.Message);
            }
        }

        public bool IsFileExist(string fileName)
        {
            var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/Pictures/";
            var picturesDir = global::Android.OS.Environment
                                  .GetExternalStoragePublicDirectory(directoryName).Path;
            var filePath = Path.Combine(picturesDir, fileName);
            return File.Exists(filePath);
        }

        public bool IsFileMesureExist(string fileName)
        {
            var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/MesureFiles/";
            var mesureFilesDir = global::Android.OS.Environment
                                  .GetExternalStoragePublicDirectory(directoryName).Path;
            var filePath = Path.Combine(mesureFilesDir, fileName);
            return File.Exists(filePath);
        }

        public byte[] ReadFileStream(string fileName)
        {
            var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/Pictures/";
            var picturesDir = global::Android.OS.Environment
                                  .GetExternalStoragePublicDirectory(directoryName).Path;
            var filePath = Path.Combine(picturesDir, fileName);

            if (File.Exists(filePath))
            {
                return File.ReadAllBytes(filePath);
            }
            else
            {
                // Null is how callers learn the file is absent; an empty file still returns an
                // empty array.
                return null;
            }
        }

        public string ReadFilePath(string fileName)
        {
            var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/Pictures/";
            var picturesDir = global::Android.OS.Environment
                                  .GetExternalStoragePublicDirectory(directoryName).Path;
            var filePath = Path.Combine(picturesDir, fileName);

            if (File.Exists(filePath))
            {
                // Returns the full absolute path, so callers can open the file without rebuilding
                // the folder name.
                return filePath;
            }
            else
            {
                return null;
            }
        }

        public byte[] ReadFileMesureStream(string fileName)
        {
            var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/MesureFiles/";
            var mesureFilesDir = global::Android.OS.Environment
                                  .GetExternalStoragePublicDirectory(directoryName).Path;
            var filePath = Path.Combine(mesureFilesDir, fileName);
            if (File.Exists(filePath))
            {
                return File.ReadAllBytes(filePath);
            }
            else
            {
                return null;
            }
        }

        public async Task<bool> SaveFileAsync(byte[] data, string fileName, string longitude, string latitude, string altitude)
        {
            try
            {
                var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/Pictures/";
                var picturesDir = global::Android.OS.Environment
                                      .GetExternalStoragePublicDirectory(directoryName).Path;
                // CreateDirectory also creates missing parent folders and does nothing when the
                // folder already exists.
                System.IO.Directory.CreateDirectory(picturesDir);
                var filePath = Path.Combine(picturesDir, fileName);

                // FileOutputStream opened on a path replaces the contents of any existing file
                // with the same name.
                using (var fileOutputStream = new FileOutputStream(filePath))
                {
                    await fileOutputStream.WriteAsync(data);
                }
                // EXIF dates use colons in the date part, for example "2024:03:05 14:07:09", and
                // local time, whatever the phone's culture.
                var dateFormat = DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture);
                // The EXIF step reopens the saved file. If that fails, the method returns false
                // even though the image bytes are already on disk.
                try
                {
                    using (var newFile = new ExifInterface(filePath))
                    {
                        newFile.SetAttribute(ExifInterface.TagDatetimeDigitized, dateFormat);
                        newFile.SetAttribute(ExifInterface.TagDatetimeOriginal, dateFormat);
                        newFile.SaveAttributes();
                    }
                }
                catch (Exception)
                {
                    return false;
                }

                // GPS tags are written only when all three values are given. Parsing uses the
                // invariant culture, so "48.5" needs a dot. A malformed string throws, and the
                // outer catch returns false, leaving the file with only its date tags.
                if (latitude != null && longitude != null && altitude != null)
                {
                    double latitudeDouble = Double.Parse(latitude, CultureInfo.InvariantCulture);
                    double longitudeDouble = Double.Parse(longitude, CultureInfo.InvariantCulture);
                    double altitudeDouble = Double.Parse(altitude, CultureInfo.InvariantCulture);
                    try
                    {
                        using (var newFile = new ExifInterface(filePath))
                        {
                            newFile.SetAttribute(ExifInterface.TagGpsLatitude, Dec2Dms(latitudeDouble));
                            newFile.SetAttribute(ExifInterface.TagGpsLongitude, Dec2Dms(longitudeDouble));
                            newFile.SetAttribute(ExifInterface.TagGpsAltitude, ConvertAlt(altitudeDouble));

                            // The reference tags carry the sign that Dec2Dms drops. For example, a
                            // longitude of -2.5 gives "W", and a value of exactly zero gives "S"
                            // or "W".
                            newFile.SetAttribute(ExifInterface.TagGpsLatitudeRef, latitudeDouble > 0 ? "N" : "S");
                            newFile.SetAttribute(ExifInterface.TagGpsLongitudeRef, longitudeDouble > 0 ? "E" : "W");
                            // An altitude ref of "1" marks a value below sea level, and "0" marks
                            // a value at or above it.
                            if (altitudeDouble < 0)
                            {
                                newFile.SetAttribute(ExifInterface.TagGpsAltitudeRef, "1");
                            }
                            else
                            {
                                newFile.SetAttribute(ExifInterface.TagGpsAltitudeRef, "0");
                            }

                            newFile.SaveAttributes();
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns a decimal degree into degrees, minutes and thousandths of seconds as rationals,
        /// with the sign removed and each part truncated. For example, 12.515625 gives 12, then
        /// 0.515625*60 = 30.9375 gives 30, then 0.9375*60000 = 56250, so the result is
        /// "12/1,30/1,56250/1000,".
        /// </summary>
        private static string Dec2Dms(double coord)
        {
            coord = coord > 0 ? coord : -coord;
            string r = $"{(int)coord}/1,"; coord = (coord % 1) * 60.0;
            r += $"{(int)coord}/1,"; coord = (coord % 1) * 60000.0;
            r += $"{(int)coord}/1000,";
            return r;
        }
        /// <summary>
        /// Keeps only the whole metres of the absolute value: 35.7 gives "35/1," and -12.3 gives
        /// "12/1," with the ref set to "1".
        /// </summary>
        private static string ConvertAlt(double coord)
        {
            coord = coord > 0 ? coord : -coord;
            string r = $"{(int)coord}/1,";
            return r;
        }

        /// <summary>
        /// Returns the full path of the written file, or an empty string on any failure, so callers
        /// test for "" rather than null.
        /// </summary>
        public async Task<string> SaveScreenMapAsync(byte[] data, string name)
        {
            try
            {
                var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/Pictures/";
                var picturesDir = global::Android.OS.Environment
                                      .GetExternalStoragePublicDirectory(directoryName).Path;
                System.IO.Directory.CreateDirectory(picturesDir);
                var filePath = Path.Combine(picturesDir, name);

                using (var fileOutputStream = new FileOutputStream(filePath))
                {
                    await fileOutputStream.WriteAsync(data);
                }

                return filePath;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the extension taken from the name, for example "jpg" for "photo.jpg", not a MIME
        /// type.
        /// </summary>
        public string getFileType(string filename)
        {
            return MimeTypeMap.GetFileExtensionFromUrl(filename);
        }

        /// <summary>
        /// Writes like SaveScreenMapAsync but into MesureFiles, adds no EXIF tags and reports the
        /// outcome as a bool.
        /// </summary>
        public async Task<bool> SaveFileMesureAsync(byte[] data, string fileName)
        {
            try
            {
                var directoryName = $@"/Android/data/{Android.App.Application.Context.PackageName}/files/MesureFiles/";
                var mesureFilesDir = global::Android.OS.Environment
                                      .GetExternalStoragePublicDirectory(directoryName).Path;
                System.IO.Directory.CreateDirectory(mesureFilesDir);
                var filePath = Path.Combine(mesureFilesDir, fileName);

                using (var fileOutputStream = new FileOutputStream(filePath))
                {
                    await fileOutputStream.WriteAsync(data);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether the system is in a low-memory state. It runs synchronously even though it
        /// returns a Task.
        /// </summary>
        public async Task<bool> IsLowMemory()
        {
            var actManager = (Android.App.ActivityManager)Xamarin.Forms.Forms.Context.GetSystemService(Android.Content.Context.ActivityService);
            var memInfo = new Android.App.ActivityManager.MemoryInfo();
            // GetMemoryInfo fills memInfo in place, and LowMemory is the system's own judgement of
            // the current state.
            actManager.GetMemoryInfo(memInfo);
            return memInfo.LowMemory;
        }
    }

}
