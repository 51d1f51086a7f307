// Stands in for Xamarin.Forms.Platform.Android's Forms class and its platform services, headless: one main thread, no renderers.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.CurrentActivity;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// The idiom is always Phone and no renderers are set up here, whereas the library picks
        /// Tablet on large screens and registers its Android renderers.
        /// </summary>
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.SetIdiom(TargetIdiom.Phone);
            Device.Info = new PhoneDeviceInfo();
            Device.PlatformServices = new PhonePlatformServices(activity.GetType().Assembly);
            DependencyService.Register<ISystemResourcesProvider, PhoneSystemResources>();
            IsInitialized = true;
        }

        private class PhoneDeviceInfo : Internals.DeviceInfo
        {
            /// <summary>
            /// These are fixed sizes, whereas the library reads them from the display's metrics.
            /// </summary>
            public override Size PixelScreenSize => new Size(1080, 1920);

            public override Size ScaledScreenSize => new Size(360, 640);

            public override double ScalingFactor => 3;
        }

        private class PhoneSystemResources : ISystemResourcesProvider
        {
            /// <summary>
            /// The dictionary is empty here, whereas the library's provider adds the system text
            /// styles.
            /// </summary>
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        private class PhonePlatformServices : IPlatformServices
        {
            private readonly Assembly[] _appAssemblies;

            public PhonePlatformServices(Assembly activityAssembly)
            {
                // The app's head and the assemblies it references (the shared part), so that
                // DependencyService finds their [assembly: Dependency] registrations.
                _appAssemblies = new[] { activityAssembly }
                    .Concat(activityAssembly.GetReferencedAssemblies().Select(Assembly.Load))
                    .ToArray();
            }

            public bool IsInvokeRequired => !MainThread.IsMainThread;

            /// <summary>
            /// This is always Light, whereas the library follows the phone's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action) => MainThread.Post(action);

            public Ticker CreateTicker() => new PhoneTicker();

            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Concat(_appAssemblies).Distinct().ToArray();

            public string GetHash(string input) => GetMD5Hash(input);

            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    case NamedSize.Caption: return 12;
                    default: return 14;
                }
            }

            /// <summary>
            /// Every name gives Color.Default, whereas the library looks up Android color names.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new HttpClient().GetStreamAsync(uri, cancellationToken);

            /// <summary>
            /// This throws, whereas the library returns the app's isolated storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on this phone");

            public void OpenUriAction(Uri uri) => CrossCurrentActivity.Current.Activity.StartActivity(new global::Android.Content.Intent(global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(uri.AbsoluteUri)));

            public void StartTimer(TimeSpan interval, Func<bool> callback) => MainThread.StartTimer(interval, callback);

            public void QuitApplication() => CrossCurrentActivity.Current.Activity.FinishAffinity();

            /// <summary>
            /// This is always a zero size, whereas the library measures the native view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
        }

        /// <summary>Animation frames every 16 ms on the main thread while animations run.</summary>
        private class PhoneTicker : Ticker
        {
            private int _generation;

            protected override void EnableTimer()
            {
                var generation = ++_generation;
                MainThread.StartTimer(TimeSpan.FromMilliseconds(16), () =>
                {
                    if (generation != _generation)
                        return false;
                    SendSignals(16);
                    return true;
                });
            }

            protected override void DisableTimer()
            {
                _generation++;
            }
        }
    }

    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}
