// Stands in for the company's web API (https://<host>/VeltaRexDeviceWebServices/api/...) that the VELTAREX app
// calls through VELTAREXService: the routes, verbs, query names, JSON bodies (Newtonsoft, the models' C# names),
// multipart parts and status codes the client expects. HTTPS on localhost only, with the certificate made by
// setup-cert.sh. Its data come from the JSON file given by --data; what the app posts is kept in the same state,
// which is written to --state (default <data>.state.json) after each write and can be read at GET /state.
//   dotnet run --project stubs/Server -- --port 8443 --data <file.json> --files <folder>
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
int port = int.Parse(cfg["port"] ?? "8443");
string dataPath = Path.GetFullPath(cfg["data"] ?? throw new ArgumentException("--data <file.json> is required"));
string filesDir = Path.GetFullPath(cfg["files"] ?? Path.Combine(Path.GetDirectoryName(dataPath), "files"));
string deviceDir = Path.Combine(filesDir, "device");
string statePath = Path.GetFullPath(cfg["state"] ?? Path.ChangeExtension(dataPath, ".state.json"));
string certDir = Environment.GetEnvironmentVariable("VELTAREX_CERT_DIR") ?? "/etc/veltarex-cert";
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "localhost.crt"), Path.Combine(certDir, "localhost.key"));
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.UseHttps(cert)));
builder.Logging.SetMinimumLevel(LogLevel.Warning);

var gate = new object();
JObject state = null;
SetState(JObject.Parse(File.ReadAllText(dataPath)));

var app = builder.Build();
app.Use(async (c, next) =>
{
    await next();
    Console.WriteLine($"{c.Request.Method} {c.Request.Path}{c.Request.QueryString} -> {c.Response.StatusCode}");
});
var api = app.MapGroup("/VeltaRexDeviceWebServices/api");

// Identity, activation and version
api.MapGet("User", (HttpRequest r) =>
{
    lock (gate)
    {
        string login = Q(r, "loginuser"), cle = Q(r, "cle");
        int.TryParse(Q(r, "choiceid"), out int choice);
        var user = Rows("Users").Cast<JObject>().FirstOrDefault(u => string.Equals((string)u["Login"], login, StringComparison.OrdinalIgnoreCase));
        JObject answer;
        if (user == null)
        {
            answer = new JObject { ["Id_user"] = 0, ["Statut"] = 0, ["Login"] = login, ["MsgId"] = -1 };
        }
        else
        {
            // The data say per choice how the user changes (Statut, MsgId...); choices 1, 2 and 5 activate.
            if (choice != 0 && user["Choices"]?[choice.ToString()] is JObject change)
            {
                user.Merge(change);
            }
            if ((choice == 0 && I(user["MsgId"]) == 1) || choice == 1 || choice == 2 || choice == 5)
            {
                if ((string)user["Cle_activation"] != cle)
                {
                    user["Cle_activation"] = cle;
                    user["Date_activation"] = DateTime.Now;
                }
                if (string.IsNullOrEmpty((string)user["Id_device"]))
                {
                    user["Id_device"] = "DEV-" + I(user["Id_user"]);
                }
            }
            answer = UserAnswer(user);
        }
        Rows("AppelsUser").Add(new JObject { ["loginuser"] = login, ["cle"] = cle, ["choiceid"] = choice, ["Date"] = DateTime.Now, ["MsgId"] = answer["MsgId"] });
        Save();
        return Json(answer);
    }
});
api.MapGet("User/GetUserByCle", (HttpRequest r) =>
{
    lock (gate)
    {
        string cle = Q(r, "id");
        var user = Rows("Users").Cast<JObject>().FirstOrDefault(u => !string.IsNullOrEmpty(cle) && (string)u["Cle_activation"] == cle);
        return Json(user == null ? null : UserAnswer(user));
    }
});
api.MapGet("Version/Get", () => { lock (gate) { return Json(state["Version"]); } });

// Task lists: a task belongs to the user of its Id_user_device; Statut_tache 0 = to do, 1 = realised;
// a task with a Date_annulation is cancelled.
api.MapGet("Tache/GetByIduser", (HttpRequest r) => Tasks(r, e => I(e["Tache"]["Statut_tache"]) == 0 && !Cancelled(e)));
api.MapGet("Tache/GetActions", (HttpRequest r) => Tasks(r, e => I(e["Tache"]["Statut_tache"]) == 1));
api.MapGet("Tache/GetActionsAnnulees", (HttpRequest r) =>
{
    lock (gate)
    {
        int id = QI(r, "id");
        return Json(new JArray(Rows("Taches").Cast<JObject>().Where(e => I(e["Tache"]["Id_user_device"]) == id && Cancelled(e)).Select(e => e["Tache"])));
    }
});
api.MapGet("PbTache/GetByTache", (HttpRequest r) => { lock (gate) { return Json(Entry(QI(r, "id"))?["PbTaches"] ?? new JArray()); } });
api.MapGet("Tache/GetActionAnnulee", (HttpRequest r) =>
{
    lock (gate)
    {
        var e = Entry(QI(r, "id"));
        if (e == null)
        {
            return Results.NotFound();
        }
        bool cancelled = Cancelled(e);
        return Json(new JObject { ["Statut"] = cancelled ? 4 : 0, ["Title"] = (cancelled ? "Annulé " : "") + (string)e["Tache"]["Title"], ["Idtache"] = e["Tache"]["Id_tache"] });
    }
});
api.MapPost("Tache/PostAction", async (HttpRequest r) =>
{
    var body = await Body(r);
    lock (gate)
    {
        var posted = body["Tache"] as JObject;
        var e = Entry(I(posted?["Id_tache"]));
        if (e == null)
        {
            return Results.NotFound();
        }
        var tache = (JObject)e["Tache"];
        // A cancelled task answers 4; otherwise the conflict the data give the task (1 to 4), if any.
        int statut = Cancelled(e) ? 4 : I(e["Conflit"]);
        if (statut == 0)
        {
            tache.Merge(posted);
            tache["Statut_tache"] = 1;
            if (body["PbTaches"] is JArray pbs && pbs.Count > 0)
            {
                e["PbTaches"] = pbs;
            }
        }
        Save();
        return Json(new JObject { ["Statut"] = statut, ["Title"] = tache["Title"], ["Idtache"] = tache["Id_tache"] });
    }
});

// Uploads of the bytes (answer: the stored name as a JSON string; empty body on failure), then the forms (201).
api.MapPost("TachePhoto/UploadTachePhoto", (HttpRequest r) => Upload(r, "Pictures"));
api.MapPost("TachePlan/UploadTachePlanPhoto", (HttpRequest r) => Upload(r, "Pictures"));
api.MapPost("FichierMesure/UploadTacheFile", (HttpRequest r) => Upload(r, "MesureFiles"));
var saves = new (string Route, string List, string[] Keys)[]
{
    ("Photo/PostTachePhoto", "Photos", new[] { "Nom_photo" }),
    ("Plan/PostTachePlan", "Plans", new[] { "Nom_photo_plan" }),
    ("FichierMesure/PostTacheFile", "FichiersMesure", new[] { "Nom_fichier" }),
    ("PbTacheDevice/PostPBDevice", "PbTachesDevice", new[] { "IdTache", "ID_PB" }),
    ("Commentaire/PostTacheCommentaire", "Commentaires", new string[0]),
    ("Escalade/PostTacheEscalade", "Escalades", new string[0]),
    ("ProbPhoto/PostProbPhoto", "ProbPhotos", new string[0]),
    ("ProbMesure/PostProbMesure", "ProbMesures", new string[0]),
    ("DeviceException/PostDeviceException", "DeviceExceptions", new string[0]),
    ("histo/PostHisto", "Historiques", new string[0]),
    ("histosynchro/PostHistoSynchro", "HistoriquesSynchro", new string[0]),
};
foreach (var s in saves)
{
    api.MapPost(s.Route, async (HttpRequest r) =>
    {
        var row = await Body(r);
        lock (gate)
        {
            // Rows are keyed by the server: a re-post (retry) of the same name replaces the earlier row.
            var old = s.Keys.Length == 0 ? null : Rows(s.List).Cast<JObject>().FirstOrDefault(o => s.Keys.All(k => JToken.DeepEquals(o[k], row[k])));
            int id = old != null ? I(old["IdServeur"]) : NextId();
            row["IdServeur"] = id;
            if (s.List == "PbTachesDevice")
            {
                row["Id"] = id;
            }
            if (old != null)
            {
                old.Replace(row);
            }
            else
            {
                Rows(s.List).Add(row);
            }
            Save();
            return Json(id, 201);
        }
    });
}

// Documents: project documents (data "Documents", files in --files) and the uploaded photos and plans.
// A task with no photos (plans) answers null: the client reads null, not an empty list, as "none" (message 307).
api.MapGet("Photo/GetPhotos", (HttpRequest r) => { lock (gate) { var l = new JArray(Rows("Photos").Where(p => I(p["Id_tache_trav"]) == QI(r, "id"))); return Json(l.Count == 0 ? null : l); } });
api.MapGet("Plan/GetPlans", (HttpRequest r) => { lock (gate) { var l = new JArray(Rows("Plans").Where(p => I(p["Id_tache_trav"]) == QI(r, "id"))); return Json(l.Count == 0 ? null : l); } });
api.MapGet("Document/GetDocs", (HttpRequest r) =>
{
    lock (gate)
    {
        return Json(new JArray(Rows("Documents").Where(d => (string)d["Id_tache_parent"] == Q(r, "value")
            && string.Equals((string)d["Unit"] ?? "ZT", Q(r, "unit"), StringComparison.OrdinalIgnoreCase))));
    }
});
api.MapGet("Document/Get/{file}", (string file, HttpRequest r) =>
{
    bool.TryParse(Q(r, "isDocDevice"), out bool isDocDevice);
    string path = Path.Combine(isDocDevice ? deviceDir : filesDir, Path.GetFileName(file));
    return File.Exists(path) ? Results.Bytes(File.ReadAllBytes(path), "application/octet-stream") : Results.NotFound();
});

// Read-back (and replacement, for tests that change the server's data while it runs).
app.MapGet("/state", () => { lock (gate) { return Json(state); } });
app.MapPut("/state", async (HttpRequest r) =>
{
    var s = await Body(r);
    lock (gate)
    {
        SetState(s);
        return Json(state);
    }
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"VELTAREX server listening on https://localhost:{port}/VeltaRexDeviceWebServices/api/ (state: {statePath})"));
app.Run();

void SetState(JObject s)
{
    // Data dates may be relative: "J+N HH:mm" = today + N days, "S+N HH:mm" = Monday of this week + N days.
    foreach (var v in s.DescendantsAndSelf().OfType<JValue>().Where(v => v.Type == JTokenType.String).ToList())
    {
        var m = Regex.Match((string)v.Value, @"^([JS])([+-]\d+)(?: (\d{1,2}):(\d{2}))?$");
        if (m.Success)
        {
            var today = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);
            var day = m.Groups[1].Value == "S" ? today.AddDays(-(((int)today.DayOfWeek + 6) % 7)) : today;
            var d = day.AddDays(int.Parse(m.Groups[2].Value));
            v.Value = m.Groups[3].Success ? d.AddHours(int.Parse(m.Groups[3].Value)).AddMinutes(int.Parse(m.Groups[4].Value)) : d;
        }
    }
    foreach (var name in new[] { "Users", "Taches", "Documents", "PbTachesDevice", "Photos", "Plans", "FichiersMesure", "Fichiers", "Commentaires",
        "Escalades", "ProbPhotos", "ProbMesures", "DeviceExceptions", "Historiques", "HistoriquesSynchro", "AppelsUser" })
    {
        s[name] ??= new JArray();
    }
    s["Version"] ??= new JObject { ["Version"] = "1.0", ["Date_version"] = DateTime.Today, ["Hors_Ligne"] = false };
    s["NextId"] ??= 100001;
    state = s;
    Save();
}

void Save() => File.WriteAllText(statePath, state.ToString());

int NextId()
{
    int id = I(state["NextId"]);
    state["NextId"] = id + 1;
    return id;
}

JArray Rows(string name) => (JArray)state[name];

JObject Entry(int idTache) => Rows("Taches").Cast<JObject>().FirstOrDefault(e => I(e["Tache"]["Id_tache"]) == idTache);

bool Cancelled(JObject e) => e["Tache"]["Date_annulation"] is JToken d && d.Type != JTokenType.Null;

IResult Tasks(HttpRequest r, Func<JObject, bool> which)
{
    lock (gate)
    {
        int id = QI(r, "id");
        return Json(new JArray(Rows("Taches").Cast<JObject>().Where(e => I(e["Tache"]["Id_user_device"]) == id && which(e)).Select(e => new JObject
        {
            ["Tache"] = e["Tache"],
            ["PbTaches"] = e["PbTaches"] ?? new JArray(),
            ["PbTachesDevice"] = new JArray(Rows("PbTachesDevice").Where(p => I(p["IdTache"]) == I(e["Tache"]["Id_tache"]))),
        })));
    }
}

JObject UserAnswer(JObject user)
{
    var answer = (JObject)user.DeepClone();
    answer.Remove("Choices");
    return answer;
}

async Task<IResult> Upload(HttpRequest r, string part)
{
    var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files.GetFile(part) : null;
    string name = Path.GetFileName(Q(r, "fileName") ?? file?.FileName.Trim('"') ?? "");
    if (file == null || name == "")
    {
        return Results.BadRequest();
    }
    Directory.CreateDirectory(deviceDir);
    using (var fs = File.Create(Path.Combine(deviceDir, name)))
    {
        await file.CopyToAsync(fs);
    }
    lock (gate)
    {
        Rows("Fichiers").Add(new JObject { ["Nom"] = name, ["Route"] = r.Path.Value, ["TypeFile"] = Q(r, "TypeFile"), ["CurentcleActiv"] = Q(r, "CurentcleActiv"), ["Taille"] = file.Length, ["Date"] = DateTime.Now });
        Save();
    }
    return Json(name);
}

static string Q(HttpRequest r, string name) => r.Query.TryGetValue(name, out var v) ? v.ToString() : null;

static int QI(HttpRequest r, string name) => int.TryParse(Q(r, name), out int i) ? i : 0;

static int I(JToken t) => t == null || t.Type == JTokenType.Null ? 0 : (int)t;

static async Task<JObject> Body(HttpRequest r)
{
    using var reader = new StreamReader(r.Body);
    return JObject.Parse(await reader.ReadToEndAsync());
}

static IResult Json(object value, int status = 200) => Results.Content(JsonConvert.SerializeObject(value), "application/json; charset=utf-8", null, status);
