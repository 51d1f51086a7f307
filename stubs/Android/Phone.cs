// Stands in for the phone itself behind Mono.Android: its settings (environment variables read when used) and its manifest.
using System.IO;
using System.Xml.Linq;

namespace Android
{
    internal static class Phone
    {
        public static string Setting(string name) => System.Environment.GetEnvironmentVariable(name);

        /// <summary>PHONE_STORAGE, else "phone" under the current working folder.</summary>
        public static string Storage => Path.GetFullPath(string.IsNullOrEmpty(Setting("PHONE_STORAGE")) ? "phone" : Setting("PHONE_STORAGE"));

        /// <summary>The installed app's AndroidManifest.xml: PHONE_MANIFEST, else the one next to the program.</summary>
        public static string ManifestAttribute(string name)
        {
            var path = string.IsNullOrEmpty(Setting("PHONE_MANIFEST")) ? Path.Combine(System.AppContext.BaseDirectory, "AndroidManifest.xml") : Setting("PHONE_MANIFEST");
            return (string)XDocument.Load(path).Root.Attribute(name);
        }
    }
}
