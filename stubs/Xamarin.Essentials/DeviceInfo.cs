// Stands in for Xamarin.Essentials' DeviceInfo: the phone's model name and OS version, settings PHONE_MODEL and
// PHONE_OS_VERSION (defaults "Phone" and "10").
using System;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Name
        {
            get { return Setting("PHONE_MODEL", "Phone"); }
        }

        public static string VersionString
        {
            get { return Setting("PHONE_OS_VERSION", "10"); }
        }

        static string Setting(string name, string defaultValue)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
    }
}
