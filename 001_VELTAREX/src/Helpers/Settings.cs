using System;
using System.IO;

namespace VELTAREX.Helpers
{
    /// <summary>
    /// The app's settings. The last GPS fix is kept between uses, one small file per setting in
    /// the app's private Personal folder.
    /// </summary>
    public static class Settings
    {
        public static string GeneralSettingsGpsLatitude
        {
            get { return Read("GeneralSettingsGpsLatitude"); }
            set { Write("GeneralSettingsGpsLatitude", value); }
        }

        public static string GeneralSettingsGpsLongitude
        {
            get { return Read("GeneralSettingsGpsLongitude"); }
            set { Write("GeneralSettingsGpsLongitude", value); }
        }

        public static string GeneralSettingsGpsAltitude
        {
            get { return Read("GeneralSettingsGpsAltitude"); }
            set { Write("GeneralSettingsGpsAltitude", value); }
        }

        /// <summary>
        /// This build's client name; a key resolving to another client is refused at login.
        /// </summary>
        public static string GeneralSettingsClientName
        {
            get { return "OTHER"; }
        }

        private static string PathOf(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), name + ".setting");
        }

        private static string Read(string name)
        {
            var path = PathOf(name);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        private static void Write(string name, string value)
        {
            File.WriteAllText(PathOf(name), value ?? string.Empty);
        }
    }
}
