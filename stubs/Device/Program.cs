// Stands in for the Android phone: its storage, the launcher that starts the app's MainActivity, and its
// screen and touch as text (the screen is printed when it changed and then stayed the same for a moment;
// `N` taps element N, `N text` types into it, `back`, `set NAME=VALUE` changes a phone setting, `quit`).
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using MainThread = Xamarin.Forms.Platform.Android.MainThread;

namespace VELTAREX.Device
{
    public static class Program
    {
        private static readonly object Gate = new object();
        private static readonly Screen Screen = new Screen();
        private static string _shown;

        public static void Main()
        {
            var storage = Environment.GetEnvironmentVariable("PHONE_STORAGE");
            storage = Path.GetFullPath(string.IsNullOrEmpty(storage) ? "phone" : storage);
            Environment.SetEnvironmentVariable("PHONE_STORAGE", storage);
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(storage, "data")).FullName);
            // The app keeps its database in its private Personal folder, which exists on a phone.
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            global::Android.App.Activity.Finished += () =>
            {
                Console.Out.Flush();
                Environment.Exit(0);
            };

            new VELTAREX.Droid.MainActivity().PerformCreate(null);

            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(500);
                    Show();
                }
            }) { IsBackground = true }.Start();
            Show();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Do(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"({e.Message})");
                }
                Show();
            }
        }

        private static void Do(string line)
        {
            var touch = Regex.Match(line, @"^\s*(\d+)(?: (.*))?$");
            if (touch.Success && !touch.Groups[2].Success)
                Screen.Tap(int.Parse(touch.Groups[1].Value));
            else if (touch.Success)
                Screen.Type(int.Parse(touch.Groups[1].Value), touch.Groups[2].Value);
            else if (line.Trim() == "back")
            {
                if (!Screen.Back())
                    Console.WriteLine("(nothing to go back to)");
            }
            else if (line.TrimStart().StartsWith("set ") && line.Contains('='))
            {
                var setting = line.TrimStart().Substring(4);
                var name = setting.Substring(0, setting.IndexOf('=')).Trim();
                Environment.SetEnvironmentVariable(name, setting.Substring(setting.IndexOf('=') + 1));
                Console.WriteLine($"({name}={Environment.GetEnvironmentVariable(name)})");
            }
            else if (line.Trim().Length > 0)
                Console.WriteLine("(commands: N = tap element N | N text = type into / pick in N | back | set NAME=VALUE | quit)");
        }

        /// <summary>Prints the screen once the main thread stayed idle for a moment, if it differs from what was printed last.</summary>
        private static void Show()
        {
            lock (Gate)
            {
                string text;
                try
                {
                    MainThread.WaitIdle(TimeSpan.FromSeconds(5));
                    text = Screen.Render();
                }
                catch (Exception e)
                {
                    text = $"(the screen cannot be shown: {e.Message})\n";
                }
                if (text != _shown)
                {
                    _shown = text;
                    Console.Write("\n" + text);
                }
            }
        }
    }
}
