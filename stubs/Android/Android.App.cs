// Stands in for Mono.Android's Android.App: Application.Context, Activity (start, results, FinishAffinity) and ActivityManager.
using System;
using System.IO;
using System.Linq;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        /// <summary>Raised after FinishAffinity closed the app.</summary>
        public static event Action Finished;

        /// <summary>What Android does to launch the activity: OnCreate on the main thread.</summary>
        public void PerformCreate(Bundle savedInstanceState)
        {
            MainThread.Invoke(() =>
            {
                OnCreate(savedInstanceState);
                return true;
            });
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>The phone opens what the intent names: one "[phone] ..." line.</summary>
        public virtual void StartActivity(Intent intent)
        {
            // This stub only prints a line; Android launches the matching activity and throws
            // ActivityNotFoundException when none handles the intent.
            var uri = intent.Data;
            if (uri != null && uri.Scheme == "market")
                Console.WriteLine($"[phone] opens store page: {uri}");
            else
                Console.WriteLine($"[phone] opens view: {(uri?.Scheme == "file" ? uri.Path : uri?.ToString())}{(intent.Type != null ? $" ({intent.Type})" : "")}");
        }

        /// <summary>The system file chooser: the user picks the existing files of PHONE_CHOOSER (none = cancelled).</summary>
        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            var target = intent.Target ?? intent;
            var paths = (Phone.Setting("PHONE_CHOOSER") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(File.Exists).Take(target.GetBooleanExtra(Intent.ExtraAllowMultiple, false) ? int.MaxValue : 1)
                .Select(p => Android.Net.Uri.FromFile(new Java.IO.File(p))).ToList();
            Console.WriteLine($"[phone] file chooser ({target.Type}): {(paths.Count == 0 ? "cancelled" : string.Join("; ", paths.Select(u => u.Path)))}");
            Intent data = null;
            if (paths.Count == 1)
                data = new Intent { Data = paths[0] };
            else if (paths.Count > 1)
                data = new Intent { ClipData = new ClipData(paths) };
            MainThread.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                OnActivityResult(requestCode, data == null ? Result.Canceled : Result.Ok, data);
                return false;
            });
        }

        public void FinishAffinity()
        {
            // Only prints and raises Finished; on Android it finishes this activity and those
            // below it in the task with the same affinity.
            Console.WriteLine("[phone] app closed");
            Finished?.Invoke();
        }
    }

    public class ActivityManager
    {
        internal ActivityManager()
        {
        }

        public void GetMemoryInfo(MemoryInfo outInfo)
        {
            // Computed from this process's GC figures, not the system memory Android reports.
            var gc = GC.GetGCMemoryInfo();
            outInfo.AvailMem = gc.TotalAvailableMemoryBytes - gc.MemoryLoadBytes;
            outInfo.LowMemory = gc.MemoryLoadBytes >= gc.HighMemoryLoadThresholdBytes;
        }

        public class MemoryInfo
        {
            public long AvailMem { get; set; }
            public bool LowMemory { get; set; }
        }
    }
}
