// Stands in for Mono.Android's Android.Content (Context, Intent, ClipData, ContentResolver), Android.Hardware.Usb, Android.Net.Uri, Android.OS and Android.Util.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Android.Content
{
    public class Context
    {
        public const string ActivityService = "activity";
        public const string UsbService = "usb";

        public string PackageName => Phone.ManifestAttribute("package");

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Res.Resources Resources { get; } = new Res.Resources();

        /// <summary>
        /// Only the activity and USB services exist here; any other name gives null, while Android
        /// returns its matching service.
        /// </summary>
        public object GetSystemService(string name) => name == ActivityService ? new Android.App.ActivityManager() : name == UsbService ? new Android.Hardware.Usb.UsbManager() : null;
    }

    public class ContentResolver
    {
        /// <summary>
        /// Opens the URI's path as a local file; Android resolves content URIs through their
        /// provider.
        /// </summary>
        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";

        private readonly Dictionary<string, object> _extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; set; }

        public ClipData ClipData { get; set; }

        /// <summary>The intent a chooser offers to pick for.</summary>
        internal Intent Target { get; private set; }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            _extras[name] = value;
            return this;
        }

        public bool GetBooleanExtra(string name, bool defaultValue) => _extras.TryGetValue(name, out var value) ? (bool)value : defaultValue;

        /// <summary>
        /// The title is ignored here; Android shows it as the chooser's heading.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title) => new Intent(ActionChooser) { Target = target };
    }

    public class ClipData
    {
        private readonly List<Item> _items;

        internal ClipData(IEnumerable<Android.Net.Uri> uris)
        {
            _items = uris.Select(u => new Item(u)).ToList();
        }

        public int ItemCount => _items.Count;

        public Item GetItemAt(int index) => _items[index];

        public class Item
        {
            internal Item(Android.Net.Uri uri)
            {
                Uri = uri;
            }

            public Android.Net.Uri Uri { get; }
        }
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

namespace Android.Hardware.Usb
{
    public class UsbManager
    {
        internal UsbManager()
        {
        }

        /// <summary>The attached USB devices by name: the phone's PHONE_USB key, if any.</summary>
        public IDictionary<string, UsbDevice> DeviceList
        {
            get
            {
                var name = Phone.Setting("PHONE_USB");
                var devices = new Dictionary<string, UsbDevice>();
                if (!string.IsNullOrEmpty(name))
                    devices[name] = new UsbDevice(name);
                return devices;
            }
        }
    }

    public class UsbDevice
    {
        internal UsbDevice(string deviceName)
        {
            DeviceName = deviceName;
        }

        public string DeviceName { get; }
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string _text;

        private Uri(string text)
        {
            _text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(System.IO.Path.GetFullPath(file.Path)).AbsoluteUri);

        public string Scheme => _text.Contains(':') ? _text.Substring(0, _text.IndexOf(':')) : null;

        public string Path => System.Uri.TryCreate(_text, System.UriKind.Absolute, out var u) ? (u.IsFile ? u.LocalPath : u.AbsolutePath) : _text;

        public override string ToString() => _text;
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Environment
    {
        public const string DirectoryDcim = "DCIM";
        public const string DirectoryDownloads = "Download";

        /// <summary>The folder of that name in the phone's storage (PHONE_STORAGE).</summary>
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(System.IO.Path.Join(Phone.Storage, type));
    }
}

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2
    }

    public class DisplayMetrics
    {
        /// <summary>
        /// Fixed at 3 here; on Android it reflects the device's screen.
        /// </summary>
        public float Density { get; set; } = 3f;
    }

    public static class TypedValue
    {
        /// <summary>
        /// Sp is scaled by Density here; Android scales it by ScaledDensity.
        /// </summary>
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) => unit == ComplexUnitType.Px ? value : value * metrics.Density;
    }
}
