using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using SQLite;
using VELTAREX.Models;
using VELTAREX.Utils;

namespace VELTAREX.Tests
{
    static class Paths
    {
        // tests/VELTAREX.Tests/bin/<configuration>/net10.0 -> the same folder of another project.
        public static string Binary(string project, string dll)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            if (dir.Parent.Name == "VELTAREX.Tests")
            {
                // Built with --artifacts-path: <artifacts>/bin/<project>/<configuration>.
                return Path.Combine(dir.Parent.Parent.FullName, project, dir.Name, dll);
            }
            var tfm = dir.Name;
            var config = dir.Parent.Name;
            var root = dir.Parent.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "stubs", project, "bin", config, tfm, dll);
        }

        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "veltarex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>The web API stand-in (stubs/Server) started on a free local port with the test's own data.</summary>
    public sealed class WebApi : IDisposable
    {
        private readonly Process _process;
        public int Port { get; }
        public string Folder { get; }
        public string Code => new Config().Encode("localhost:" + Port + "t00");

        public WebApi(string data)
        {
            Folder = Paths.NewFolder();
            Directory.CreateDirectory(Path.Combine(Folder, "files"));
            File.WriteAllText(Path.Combine(Folder, "data.json"), data);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var ready = new ManualResetEventSlim();
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Folder,
            };
            foreach (var arg in new[] { Paths.Binary("Server", "Server.dll"), "--port", Port.ToString(), "--data", "data.json", "--files", "files" })
            {
                start.ArgumentList.Add(arg);
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Assert(ready.Wait(TimeSpan.FromSeconds(30)), "the web API stand-in did not start");
        }

        public JObject State()
        {
            using (var client = new HttpClient())
            {
                return JObject.Parse(client.GetStringAsync("https://localhost:" + Port + "/state").Result);
            }
        }

        public void SetState(JObject state)
        {
            using (var client = new HttpClient())
            {
                client.PutAsync("https://localhost:" + Port + "/state", new StringContent(state.ToString(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>Changes the stand-in's state as the test says.</summary>
        public void Change(Action<JObject> change)
        {
            var state = State();
            change(state);
            SetState(state);
        }

        private static void Assert(bool ok, string message)
        {
            if (!ok) throw new Exception(message);
        }

        public void Dispose()
        {
            try { _process.Kill(true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The app on the phone stand-in (stubs/Device), booted as the phone does (MainActivity.OnCreate) in its own
    /// process, with its storage in a temporary folder; the test reads its text screen and types its taps.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly object _lock = new object();
        public string Storage { get; }

        public Phone(WebApi api, string storage = null, params string[] settings)
        {
            Storage = storage ?? Paths.NewFolder();
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Storage,
            };
            start.ArgumentList.Add(Paths.Binary("Device", "Device.dll"));
            start.Environment["PHONE_STORAGE"] = Storage;
            foreach (var setting in settings)
            {
                var i = setting.IndexOf('=');
                start.Environment[setting.Substring(0, i)] = setting.Substring(i + 1);
            }
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { lock (_lock) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_lock) _output.AppendLine("stderr: " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (_lock) return _output.ToString(); }
        }

        /// <summary>The last screen printed: from its "== page ==" line on.</summary>
        public string Screen
        {
            get
            {
                var output = Output;
                var i = output.LastIndexOf("\n== ", StringComparison.Ordinal);
                return i < 0 ? "" : output.Substring(i + 1);
            }
        }

        public bool HasExited => _process.WaitForExit(10000);

        /// <summary>Waits until the screen shows every text given, and returns it.</summary>
        public string WaitFor(params string[] texts)
        {
            var screen = "";
            WaitUntil(() => texts.All((screen = Screen).Contains), "Not shown: " + string.Join(" | ", texts), 40);
            return screen;
        }

        /// <summary>Waits until done, for the seconds given, else fails with the text and the output.</summary>
        public void WaitUntil(Func<bool> done, string failure, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > until)
                {
                    throw new Exception(failure + "\n--- output ---\n" + Output);
                }
                Thread.Sleep(100);
            }
        }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>The number of the element of the current screen whose line holds the text, once it is printed.</summary>
        public int Number(string text)
        {
            string line = null;
            WaitUntil(() => (line = Screen.Split('\n').FirstOrDefault(l => Regex.IsMatch(l, @"^\s*\d+ ") && l.Contains(text))) != null, "No element with: " + text);
            return int.Parse(line.Trim().Split(' ')[0]);
        }

        public void Tap(string text) => Send(Number(text).ToString());

        public void Type(string field, string text) => Send(Number(field) + " " + text);

        /// <summary>The app's SQLite file, opened read-write beside the app.</summary>
        public SQLiteConnection Db()
        {
            var file = Directory.GetFiles(Storage, "VELTAREX.sqlite", SearchOption.AllDirectories).Single();
            return new SQLiteConnection(file);
        }

        /// <summary>The number of the first element of the kind given after the line holding the text.</summary>
        public string After(string text, string kind)
        {
            var lines = Screen.Split('\n');
            var start = Array.FindIndex(lines, l => l.Contains(text));
            var line = lines.Skip(start + 1).First(l => Regex.IsMatch(l, @"^\s*\d+\s+" + kind + " "));
            return line.Trim().Split(' ')[0];
        }

        /// <summary>The folder of the app's files named (Pictures, MesureFiles).</summary>
        public string Files(string folder) => Path.Combine(Storage, "Android", "data", "com.veltarex.droid", "files", folder);

        /// <summary>The error codes the app logged in device_exception, in order.</summary>
        public string[] Codes()
        {
            using (var db = Db())
            {
                return db.Table<DeviceExceptionModel>().ToList().Select(e => e.Code_ER).ToArray();
            }
        }

        /// <summary>Activates the phone: login and the web API's code, then the success message's OK.</summary>
        public void Activate(WebApi api, string login)
        {
            WaitFor("Activer");
            Type("[Login]", login);
            Type("[Clé d'activation]", api.Code);
            WaitFor(api.Code);
            Tap("Activer");
            WaitFor("315");
            Tap("Ok");
            WaitFor("Tâches à réaliser");
        }

        /// <summary>Ticks the check box printed just before the choice's label.</summary>
        public void Choose(string choice)
        {
            Send((Number(choice) - 1).ToString());
            WaitFor("[x]");
            Tap("Confirmer");
            WaitFor("314 – Confirmez-vous votre choix ?");
        }

        /// <summary>Activates, opens the completed tasks, then the task as below.</summary>
        public void OpenCompletedTask(WebApi api, string login, string title, string shown = null)
        {
            Activate(api, login);
            Tap("Tâches réalisées");
            OpenCompletedTask(title, shown);
        }

        /// <summary>From the completed list: opens the day's group when it is collapsed, then the task, whose tabs show the text (or title).</summary>
        public void OpenCompletedTask(string title, string shown = null)
        {
            WaitFor("== ActionsListSavedView");
            Thread.Sleep(1000);
            if (!WaitFor("== ActionsListSavedView").Contains(title))
            {
                Tap("| ▼");
            }
            WaitFor(title);
            Tap(title);
            WaitFor("== ActionSavedView ==", shown ?? title);
        }

        /// <summary>Enregistrer (unless already tapped), then Confirmer at 301.</summary>
        public void Save(bool confirmOnly = false)
        {
            if (!confirmOnly)
            {
                Tap("Enregistrer");
            }
            WaitFor("301 – Confirmez-vous l’enregistrement ?");
            Tap("button Confirmer");
        }

        /// <summary>The form's first add-PB button, the PB typed in its popup, then Confirmer.</summary>
        public void AddPb(string pb)
        {
            Tap("AddEnabled.png");
            WaitFor("== popup PopupPBPage", "Saisir PB");
            Type("editor", pb);
            WaitFor("editor [] " + pb);
            Tap("button Confirmer");
        }

        /// <summary>The popup's Ok, back to the task's tabs.</summary>
        public void ClosePopup()
        {
            Tap("button Ok");
            WaitFor("== ActionSavedView ==");
        }

        /// <summary>An 8x8 JPEG: the picture the phone's camera takes, as the photo form stores it.</summary>
        public static readonly byte[] Jpeg = Convert.FromBase64String(
            "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/2wBDARESEhgVGC8aGi9jQjhCY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2P/wAARCAAIAAgDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAX/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABAX/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCWApgv/9k=");

        public void Dispose()
        {
            try { _process.Kill(true); } catch (Exception) { }
        }
    }
}
