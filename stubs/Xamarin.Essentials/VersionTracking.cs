// Stands in for Xamarin.Essentials' VersionTracking: the installed app's version is the android:versionName of
// the app's AndroidManifest.xml (the file named by PHONE_MANIFEST, default AndroidManifest.xml beside the running
// program), and the versions launched before are kept in PHONE_STORAGE/data/VersionTracking.txt (PHONE_STORAGE
// defaults to "phone" under the working folder). A launch is tracked once: the first use in the process (again if
// PHONE_STORAGE then names another phone) records the current version and tells whether it is new.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        static string _trackedFile;
        static bool _isFirstLaunchForCurrentVersion;

        public static string CurrentVersion
        {
            get
            {
                var manifest = Environment.GetEnvironmentVariable("PHONE_MANIFEST");
                if (string.IsNullOrEmpty(manifest))
                {
                    manifest = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
                }
                XNamespace android = "http://schemas.android.com/apk/res/android";
                return (string)XDocument.Load(manifest).Root.Attribute(android + "versionName");
            }
        }

        public static bool IsFirstLaunchForCurrentVersion
        {
            get
            {
                Track();
                return _isFirstLaunchForCurrentVersion;
            }
        }

        public static void Track()
        {
            var storage = Environment.GetEnvironmentVariable("PHONE_STORAGE");
            if (string.IsNullOrEmpty(storage))
            {
                storage = Path.Combine(Directory.GetCurrentDirectory(), "phone");
            }
            var file = Path.Combine(storage, "data", "VersionTracking.txt");
            if (file == _trackedFile)
            {
                return;
            }
            var current = CurrentVersion;
            _isFirstLaunchForCurrentVersion = !File.Exists(file) || !File.ReadAllLines(file).Contains(current);
            if (_isFirstLaunchForCurrentVersion)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllLines(file, new[] { current });
            }
            _trackedFile = file;
        }
    }
}
