/*
 * These tests run the Synchroniser button end to end. Each test builds a WebApi from Data and
 * activates tech1 on a Phone. It then seeds the phone, by saving through the screens (SaveTaskA),
 * writing rows and files directly (Queue, MarkDone), or editing the server side with api.Change.
 * It then taps Sync and follows the popups in the order they appear. Assertions read both sides:
 * api.State() for what reached the server, and phone.Db() and phone.Files for what the phone kept
 * or removed. Sync waits until the button is enabled again, so several runs in one test follow one
 * another.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 18: the Sync button (SynchronisationViewModel) against the web API stand-in.</summary>
    public class SynchronisationTests
    {
        // tech1 (Id_user 1) with two tasks to do, one realised and synchronised task, and the app's version.
        const string Data = @"{
  ""Version"": { ""Version"": ""1.0"", ""Date_version"": ""2024-01-01T00:00:00"", ""Hors_Ligne"": false },
  ""Users"": [ { ""Id_user"": 1, ""Login"": ""tech1"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 2001, ""Title"": ""Raccordement A"", ""StartDate"": ""J+0 08:00"", ""EndDate"": ""J+0 12:00"", ""Statut_tache"": 0, ""Id_user_device"": 1, ""Localite"": ""Lyon"" },
      ""PbTaches"": [ { ""Id"": 7001, ""IdTache"": 2001, ""IPON_PT"": ""PT-A1"", ""Ordre"": 1 }, { ""Id"": 7002, ""IdTache"": 2001, ""IPON_PT"": ""PT-A2"", ""Ordre"": 2 } ] },
    { ""Tache"": { ""Id_tache"": 2002, ""Title"": ""Tirage B"", ""StartDate"": ""J+1 08:00"", ""EndDate"": ""J+1 12:00"", ""Statut_tache"": 0, ""Id_user_device"": 1, ""Localite"": ""Lyon"" },
      ""PbTaches"": [ { ""Id"": 7003, ""IdTache"": 2002, ""IPON_PT"": ""PT-B1"", ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 2000, ""Title"": ""Pose C"", ""StartDate"": ""J-2 08:00"", ""EndDate"": ""J-2 12:00"", ""DateSynchro"": ""J-1 10:00"", ""Statut_tache"": 1, ""Id_user_device"": 1 },
      ""PbTaches"": [ { ""Id"": 7000, ""IdTache"": 2000, ""IPON_PT"": ""PT-C1"", ""IsRealised"": true, ""Ordre"": 1 } ] }
  ] }";

        // A row queued as the forms store it (Statut 1) and, when named, its file in Pictures or MesureFiles.
        static void Queue(Phone phone, object row, string folder = null, string file = null)
        {
            // Comments, escalations and device PBs only need a database row. A photo or
            // measurement queued without a file name gets its row but no file, which is how the
            // missing-file test sets up its anomalies.
            if (file != null)
            {
                // CreateDirectory does nothing when the folder exists. Without it, WriteAllText
                // throws DirectoryNotFoundException on a phone that has not made the folder yet.
                Directory.CreateDirectory(phone.Files(folder));
                // The content is the folder and name, e.g. "Pictures 20250101_100000_PHO.jpg". The
                // first test reads this text back on the server to prove each uploaded file came
                // from the phone's copy.
                File.WriteAllText(Path.Combine(phone.Files(folder), file), folder + " " + file);
            }
            // A connection is opened for this one insert and disposed by the using block.
            using (var db = phone.Db())
            {
                // The row arrives as object, so one helper serves every model type the tests
                // queue.
                db.Insert(row);
            }
        }

        /// <summary>
        /// Id_resp_photo 1 is tech1's Id_user in Data. Nom_photo is passed apart from Queue's file
        /// name, so a row can be queued whose file does not exist.
        /// </summary>
        static ActionPhotoModel Photo(int tache, string name) => new ActionPhotoModel { Statut = 1, Date_photo = DateTime.Now, Id_tache_trav = tache, Id_resp_photo = 1, Type_photo = "Avant", PB = "PT-A1", Nom_photo = name };

        /// <summary>
        /// Libelle_fichier stays "trace.sor" while Nom_fichier carries the stored name. The server
        /// lists and the anomaly reports are checked by Nom_fichier.
        /// </summary>
        static FichierMesureModel Mesure(int tache, string name) => new FichierMesureModel { Statut = 1, Date_fichier = DateTime.Now, Id_tache_trav = tache, Id_resp_fichier = 1, Libelle_fichier = "trace.sor", Type_fichier = "sor", Nom_fichier = name, PB = "PT-A1" };

        // Taps Synchroniser once the last run has turned it back on.
        static void Sync(Phone phone)
        {
            // Both checks must hold at once: the button is on screen and not marked "(disabled)".
            // The last string is the message WaitUntil reports if that never happens.
            phone.WaitUntil(() => phone.Screen.Contains("button Synchroniser") && !phone.Screen.Contains("Synchroniser (disabled)"), "Synchroniser not enabled");
            phone.Tap("button Synchroniser");
        }

        /// <summary>
        /// Returns the inner Tache object of the matching entry. It is a reference into state, so
        /// assignments made inside api.Change edit the server data itself. First throws
        /// InvalidOperationException when no entry has that id.
        /// </summary>
        static JObject Tache(JObject state, int id) => (JObject)state["Taches"].First(e => (int)e["Tache"]["Id_tache"] == id)["Tache"];

        /// <summary>
        /// One run with one item of each kind. Task A is saved done through its screen, then two
        /// photos, a plan, a measurement, a comment, an escalation and a device PB are queued for
        /// it.
        /// </summary>
        [Fact]
        public void SyncSendsTheSavedTaskWithItsPhotosPlanCommentEscalationMesureAndDevicePb()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech1");
                SaveTaskA(phone);
                // Waiting for the home counter makes sure the save has finished before rows are
                // added behind it. The count of 1 is task A alone.
                phone.WaitFor("== HomeView ==", "À synchroniser : 1");
                // Its work, as the forms queue it.
                Queue(phone, Photo(2001, "20250101_100000_PHO.jpg"), "Pictures", "20250101_100000_PHO.jpg");
                Queue(phone, Photo(2001, "20250101_100001_PHO.jpg"), "Pictures", "20250101_100001_PHO.jpg");
                Queue(phone, new ActionPlanModel { Statut = 1, Date_plan = DateTime.Now, Id_tache_trav = 2001, Id_resp_plan = 1, Type_plan = "Plan", Nom_photo_plan = "20250101_100002_PLA.jpg" }, "Pictures", "20250101_100002_PLA.jpg");
                Queue(phone, Mesure(2001, "20250101_100003123_MES.sor"), "MesureFiles", "20250101_100003123_MES.sor");
                Queue(phone, new ActionCommentModel { Statut = 1, Date_comment = DateTime.Now, Id_tache_trav = 2001, Id_resp_comment = 1, Type_comment = "Info", Comment = "RAS" });
                Queue(phone, new ActionEscaladeModel { Statut = 1, Date_escalade = DateTime.Now, Id_tache_trav = 2001, Id_resp_escalade = 1, Type_escalade = "PB", Comment = "PB abîmé", PB = "PB-NEW" });
                // The PB declared on the phone (PhotoViewModel.AcceptedPB, then Statut 1 on save).
                Queue(phone, new PbTacheDeviceModel { Statut = 1, IdTache = 2001, Iduser = 1, ID_PB = "PB-NEW", Date_declaration = DateTime.Now });

                Sync(phone);
                // B is the only task left to do, and nothing is waiting to be sent.
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 1", "À synchroniser : 0");

                var state = api.State();
                // Task 2001 now carries the Statut_tache 1 the phone sent.
                Assert.Equal(1, (int)Tache(state, 2001)["Statut_tache"]);
                // Both PbTaches of 2001 (PT-A1 and PT-A2) are realised, because SaveTaskA ticked
                // each of them.
                Assert.All(state["Taches"].First(e => (int)e["Tache"]["Id_tache"] == 2001)["PbTaches"], pb => Assert.True((bool)pb["IsRealised"]));
                // Each form names its file as uploaded; the files hold what the phone had.
                Assert.Equal(new[] { "20250101_100000_PHO.jpg", "20250101_100001_PHO.jpg", "20250101_100002_PLA.jpg", "20250101_100003123_MES.sor" },
                    state["Photos"].Select(p => p["Nom_photo"]).Concat(state["Plans"].Select(p => p["Nom_photo_plan"])).Concat(state["FichiersMesure"].Select(f => f["Nom_fichier"])).Select(n => (string)n).OrderBy(n => n));
                // Full paths sorted as text order by file name here: 100000, 100001, 100002, then
                // 100003123. That is why the measurement file comes last in the expected contents.
                var device = Path.Combine(api.Folder, "files", "device");
                Assert.Equal(new[] { "Pictures 20250101_100000_PHO.jpg", "Pictures 20250101_100001_PHO.jpg", "Pictures 20250101_100002_PLA.jpg", "MesureFiles 20250101_100003123_MES.sor" },
                    Directory.GetFiles(device).OrderBy(f => f).Select(File.ReadAllText));
                // Single also proves each of these lists received exactly one entry.
                Assert.Equal(new[] { "RAS", "PB abîmé", "PB-NEW" }, new[] { state["Commentaires"].Single()["Comment"], state["Escalades"].Single()["Comment"], state["PbTachesDevice"].Single()["ID_PB"] }.Select(v => (string)v));
                // Every row in the five uploaded lists keeps task id 2001.
                Assert.All(new[] { "Photos", "Plans", "FichiersMesure", "Commentaires", "Escalades" }, list => Assert.All(state[list], r => Assert.Equal(2001, (int)r["Id_tache_trav"])));
                // A run that sends data records exactly one HistoriquesSynchro entry, with
                // Type_Synchro 2.
                Assert.Equal(2, (int)state["HistoriquesSynchro"].Single()["Type_Synchro"]);

                using (var db = phone.Db())
                {
                    // The five sent kinds are deleted from the phone. The device PB and the task
                    // row stay but are flagged synchronised, as the next lines check.
                    Assert.Equal(0, db.Table<ActionPhotoModel>().Count() + db.Table<ActionPlanModel>().Count() + db.Table<ActionCommentModel>().Count()
                        + db.Table<ActionEscaladeModel>().Count() + db.Table<FichierMesureModel>().Count());
                    Assert.True(db.Table<PbTacheDeviceModel>().Single().IsSynchronized);
                    var tache = db.Table<AppointmentSql>().Single(t => t.Id_tache == 2001);
                    Assert.True(tache.IsSynchronized && tache.Statut_tache == 1);
                }
                // GetFiles throws DirectoryNotFoundException on a missing folder, so this also
                // requires the sync to empty both folders rather than delete them.
                Assert.Empty(Directory.GetFiles(phone.Files("Pictures")).Concat(Directory.GetFiles(phone.Files("MesureFiles"))));
            }
        }

        // Task A saved done through its screen, every PB ticked.
        static void SaveTaskA(Phone phone)
        {
            phone.Tap("Liste des tâches");
            phone.WaitFor("Raccordement A");
            phone.Tap("Raccordement A");
            // The PBs are ticked one at a time. Waiting for "[x]" after each tap confirms it took
            // before the next tap and before the save.
            foreach (var pb in new[] { "PT-A1", "PT-A2" })
            {
                phone.WaitFor(pb);
                phone.Tap(pb);
                phone.WaitFor(pb + " | [x]");
            }
            // Callers wait for HomeView afterwards, which is when the save has gone through.
            phone.Tap("button Enregistrer");
        }

        // Done tasks as ActionToSaveViewModel leaves them: Statut_tache 1, not synchronised.
        static void MarkDone(Phone phone, params int[] taches)
        {
            using (var db = phone.Db())
            {
                foreach (var id in taches)
                {
                    // The "actions" table is updated directly, bypassing the screens.
                    // DateRealisation is stored as DateTime ticks. An id with no row updates
                    // nothing and raises no error.
                    db.Execute("UPDATE actions SET Statut_tache = 1, IsSynchronized = 0, DateRealisation = ? WHERE Id_tache = ?", DateTime.Now.Ticks, id);
                }
            }
        }

        /// <summary>
        /// Server-side changes made after activation: A realised by someone else with Conflit set,
        /// and B cancelled. Both tasks are also done on the phone, so the run meets one conflict
        /// per task.
        /// </summary>
        [Fact]
        public void ConflictsAreShownOnePerPopupThenTheListsAreReloaded()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech1");
                // Meanwhile on the server: A was realised by someone else, B was cancelled.
                api.Change(s =>
                {
                    // Statut_tache 1 together with Conflit 1 is what leads the run to report 205
                    // for task A.
                    Tache(s, 2001)["Statut_tache"] = 1;
                    s["Taches"].First(e => (int)e["Tache"]["Id_tache"] == 2001)["Conflit"] = 1;
                    // Setting Date_annulation alone is what marks B as cancelled in these tests.
                    Tache(s, 2002)["Date_annulation"] = DateTime.Now;
                });
                // Both tasks become done and unsynchronised on the phone, so the run sends them
                // even though the server changed them.
                MarkDone(phone, 2001, 2002);

                Sync(phone);
                // Popups come one at a time; the second appears only after Ok on the first.
                phone.WaitFor("205 – La tâche Raccordement A a déjà été réalisée. Un conflit est déclaré.");
                phone.Tap("Ok");
                phone.WaitFor("218 – La tâche Tirage B a été annulée. Un conflit a été déclaré.");
                phone.Tap("Ok");
                // Nothing is left to do on the server.
                phone.WaitFor("103");

                var state = api.State();
                // The indexer returns C# null only for a missing property, since a JSON null comes
                // back as a JValue. So these checks require curentcleActiv to be absent on both
                // tasks.
                Assert.Null(Tache(state, 2001)["curentcleActiv"]);
                Assert.Null(Tache(state, 2002)["curentcleActiv"]);
                // The conflicts leave a DeviceException with code 0149 among the logged ones.
                Assert.Contains(state["DeviceExceptions"], e => (string)e["Code_ER"] == "0149");
                using (var db = phone.Db())
                {
                    // ToList pulls the rows so the filter runs in memory. Task 2000 was already
                    // synchronised and 2001 was just sent, giving [2000, 2001]. Cancelled task
                    // 2002 is gone, which the count of 2 on the next line confirms.
                    Assert.Equal(new[] { 2000, 2001 }, db.Table<AppointmentSql>().ToList().Where(t => t.IsSynchronized && t.Statut_tache == 1).Select(t => t.Id_tache).OrderBy(i => i));
                    Assert.Equal(2, db.Table<AppointmentSql>().Count());
                }
            }
        }

        /// <summary>
        /// No task is done on the phone, but task B is cancelled on the server.
        /// </summary>
        [Fact]
        public void NothingPendingShowsTheCancelledTasksThen202AndTheReloadedListCanBeSaved()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech1");
                // Both A and B are listed before the cancellation, so the later count of 1 shows
                // the reload dropped B.
                phone.WaitFor("Tâches à réaliser : 2");
                api.Change(s => Tache(s, 2002)["Date_annulation"] = DateTime.Now);

                Sync(phone);
                // The cancelled task is announced before the run reports that nothing was sent.
                phone.WaitFor("217 – La tâche Tirage B a été annulée");
                phone.Tap("Ok");
                phone.WaitFor("202 – Vous n'avez pas de tâche réalisée non synchronisée.");
                phone.Tap("Ok");
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 1");
                // A run that sends nothing records no history entry.
                Assert.Empty(api.State()["HistoriquesSynchro"]);

                // The reload gave the tasks new rows: saving one from the list still reaches it.
                SaveTaskA(phone);
                // Saving A from the reloaded list moves it from to-do (0 left) to pending (1).
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 0", "À synchroniser : 1");
                using (var db = phone.Db())
                {
                    // Single also proves the reload left exactly one row for task 2001, and that
                    // is the row the save updated.
                    Assert.Equal(1, db.Table<AppointmentSql>().Single(t => t.Id_tache == 2001).Statut_tache);
                }
            }
        }

        /// <summary>
        /// Three runs, each stopped at a different check, with one photo queued throughout.
        /// </summary>
        [Fact]
        public void NoNetworkMaintenanceAndANewVersionStopTheSyncBeforeAnyUpload()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech1");
                Queue(phone, Photo(2001, "20250101_100000_PHO.jpg"), "Pictures", "20250101_100000_PHO.jpg");

                // The network is cut through a phone command; the run stops with 104.
                phone.Send("set PHONE_NETWORK=off");
                Sync(phone);
                phone.WaitFor("104");
                phone.Tap("Ok");
                phone.WaitFor("== HomeView ==");
                phone.Send("set PHONE_NETWORK=on");

                // Hors_Ligne true on the server stops the next run with 114.
                api.Change(s => s["Version"]["Hors_Ligne"] = true);
                Sync(phone);
                phone.WaitFor("114 – Suite à une intervention en cours");
                phone.Tap("Ok");
                phone.WaitFor("== HomeView ==");

                // The server announces 2.0 against the "1.0" in Data. After 208 and Ok, the app
                // exits and opens its store page.
                api.Change(s => { s["Version"]["Hors_Ligne"] = false; s["Version"]["Version"] = "2.0"; });
                Sync(phone);
                phone.WaitFor("208");
                phone.Tap("Ok");
                Assert.True(phone.HasExited);
                Assert.Contains("[phone] opens store page: market://details?id=com.veltarex.droid", phone.Output);

                var state = api.State();
                // None of the three runs reached an upload: there is no history entry and no photo
                // on the server.
                Assert.Empty(state["HistoriquesSynchro"]);
                Assert.Empty(state["Photos"]);
                // Each stopped run logs one code. OrderBy makes the comparison independent of the
                // order they were logged.
                Assert.Equal(new[] { "0107", "0142", "0148" }, state["DeviceExceptions"].Select(e => (string)e["Code_ER"]).OrderBy(c => c));
                using (var db = phone.Db())
                {
                    // The queued photo is still on the phone for a later run.
                    Assert.Equal(1, db.Table<ActionPhotoModel>().Count());
                }
            }
        }

        /// <summary>
        /// Four runs on bad input: a photo and a measurement whose files are missing, a plan the
        /// server refuses, and a photo for a task cancelled after it was synchronised.
        /// </summary>
        [Fact]
        public void MissingFilesAreReportedAndDroppedAndWorkOnACancelledTaskShows216()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech1");
                // Only the first photo gets a file; the second photo and the measurement are rows
                // without files.
                Queue(phone, Photo(2001, "20250101_100000_PHO.jpg"), "Pictures", "20250101_100000_PHO.jpg");
                Queue(phone, Photo(2001, "20250101_100001_PHO.jpg"));
                Queue(phone, Mesure(2001, "20250101_100003123_MES.sor"));

                // Photo anomalies are reported first; the measurement file waits for the next run.
                Sync(phone);
                // "1 photos" counts only the photo whose file is missing.
                phone.WaitFor("213 – 1 photos ont une anomalie.");
                var state = api.State();
                // The photo that had its file is still uploaded in the same run.
                Assert.Equal("20250101_100000_PHO.jpg", (string)state["Photos"].Single()["Nom_photo"]);
                var prob = state["ProbPhotos"].Single();
                // The missing photo is reported to the server with type 0101 and its name.
                Assert.Equal(new[] { "0101", "20250101_100001_PHO.jpg" }, new[] { (string)prob["Type_erreur"], (string)prob["Nom_photo"] });
                Assert.Empty(state["ProbMesures"]);
                using (var db = phone.Db())
                {
                    // Both photo rows are gone: one was sent, the other dropped after being
                    // reported. The measurement row is untouched.
                    Assert.Equal(0, db.Table<ActionPhotoModel>().Count());
                    Assert.Equal(1, db.Table<FichierMesureModel>().Count());
                }
                phone.Tap("Ok");

                phone.WaitFor("== HomeView ==");
                Sync(phone);
                // The text has two spaces before "fichiers" and is matched exactly as shown.
                phone.WaitFor("214 – 1  fichiers mesures ont une anomalie.");
                prob = api.State()["ProbMesures"].Single();
                Assert.Equal(new[] { "0110", "20250101_100003123_MES.sor" }, new[] { (string)prob["Type_erreur"], (string)prob["Nom_fichier"] });
                using (var db = phone.Db())
                {
                    // No ProbMesureModel row stays on the phone either once the report has gone.
                    Assert.Equal(0, db.Table<FichierMesureModel>().Count() + db.Table<ProbMesureModel>().Count());
                }
                phone.Tap("Ok");

                // A plan picture the web API refuses (its name is taken by a folder there) stays queued, reported as 0102.
                phone.WaitFor("== HomeView ==");
                var refused = Path.Combine(api.Folder, "files", "device", "20250101_100006_PLA.jpg");
                // A directory created on the server under the plan's file name makes the upload of
                // that name fail.
                Directory.CreateDirectory(refused);
                Queue(phone, new ActionPlanModel { Statut = 1, Date_plan = DateTime.Now, Id_tache_trav = 2001, Id_resp_plan = 1, Type_plan = "Plan", Nom_photo_plan = "20250101_100006_PLA.jpg" }, "Pictures", "20250101_100006_PLA.jpg");
                Sync(phone);
                phone.WaitFor("213 – 1 photos ont une anomalie.");
                // Last is used because the earlier 0101 report is still in the list.
                prob = api.State()["ProbPhotos"].Last;
                Assert.Equal(new[] { "0102", "20250101_100006_PLA.jpg" }, new[] { (string)prob["Type_erreur"], (string)prob["Nom_photo"] });
                Assert.Empty(api.State()["Plans"]);
                using (var db = phone.Db())
                {
                    // The refused plan stays queued on the phone.
                    Assert.Equal(1, db.Table<ActionPlanModel>().Count());
                }
                // The directory is removed before the next run, which still has the queued plan to
                // send.
                Directory.Delete(refused);
                phone.Tap("Ok");

                // A photo for the synchronised task C, cancelled since on the server.
                phone.WaitFor("== HomeView ==");
                // Task C (2000) was already synchronised; now it is cancelled on the server.
                api.Change(s => Tache(s, 2000)["Date_annulation"] = DateTime.Now);
                Queue(phone, Photo(2000, "20250101_100005_PHO.jpg"), "Pictures", "20250101_100005_PHO.jpg");
                Sync(phone);
                phone.WaitFor("216 – La tâche Pose C a été annulée. Vos documents ont bien été enregistrés");
                // The photo for the cancelled task is still accepted by the server.
                Assert.Contains(api.State()["Photos"], p => (int)p["Id_tache_trav"] == 2000);
                phone.Tap("Ok");
                // A and B remain to do, and nothing is left to send.
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 2", "À synchroniser : 0");
            }
        }
    }
}
