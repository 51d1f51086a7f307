using System;
using System.IO;
using System.Linq;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 13: a task's info sheet, its documents, and review of its photos and plans (jobs J9-J11).</summary>
    public class InfoSheetTests
    {
        // Task 701 (parent 70) has a project document whose file the server holds, plan-70.pdf; task 702 (parent 80)
        // has a document whose file is missing; task 703 (parent 90) has nothing at all.
        private const string Data = @"{
  ""Users"": [ { ""Id_user"": 7, ""Login"": ""tech7"", ""Nom"": ""Leroy"", ""Prenom"": ""Anne"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 701, ""Id_tache_parent"": 70, ""Title"": ""Raccordement PA 7"", ""StartDate"": ""J+0 08:00"", ""EndDate"": ""J+0 12:30"",
        ""DateDebutZT"": ""J+0 08:00"", ""DateFinZT"": ""J+1 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 7, ""Adresse"": ""3 rue Haute"",
        ""CodeInsee"": ""69381"", ""Localite"": ""Lyon"", ""Departement"": ""69"", ""ID_RGT"": ""RGT-77"", ""Nom_rgt"": ""Lyon Nord"", ""Type_tache"": 1,
        ""Type_production"": ""FTTH"", ""NumeroFciAcces"": ""FCI-7001"", ""Nb_el_zt"": 4 },
      ""PbTaches"": [ { ""Id"": 7101, ""IdTache"": 701, ""IPON_PT"": ""IPON-71|PT-71|TER-71"", ""Ordre"": 1 },
                      { ""Id"": 7102, ""IdTache"": 701, ""IPON_PT"": ""IPON-72|PT-72|TER-72"", ""Ordre"": 2 } ] },
    { ""Tache"": { ""Id_tache"": 702, ""Id_tache_parent"": 80, ""Title"": ""Tirage ZT 8"", ""StartDate"": ""J+1 08:00"", ""EndDate"": ""J+1 12:00"",
        ""DateDebutZT"": ""J+1 08:00"", ""DateFinZT"": ""J+1 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 7, ""Localite"": ""Lyon"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 7201, ""IdTache"": 702, ""IPON_PT"": ""IPON-81|PT-81|TER-81"", ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 703, ""Id_tache_parent"": 90, ""Title"": ""Mesure PM 9"", ""StartDate"": ""J+2 08:00"", ""EndDate"": ""J+2 12:00"",
        ""DateDebutZT"": ""J+2 08:00"", ""DateFinZT"": ""J+2 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 7, ""Localite"": ""Lyon"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 7301, ""IdTache"": 703, ""IPON_PT"": ""IPON-91|PT-91|TER-91"", ""Ordre"": 1 } ] }
  ],
  ""Documents"": [
    { ""Id_tache_parent"": 70, ""Unit"": ""ZT"", ""UnitName"": ""IMB"", ""Code"": ""IMB-70"", ""DocumentName"": ""Plan immeuble 70"", ""File"": ""plan-70.pdf"" },
    { ""Id_tache_parent"": 80, ""Unit"": ""ZT"", ""UnitName"": ""PM"", ""Code"": ""PM-80"", ""DocumentName"": ""Fiche PM 80"", ""File"": ""absent-80.pdf"" }
  ]
}";

        /// <summary>Stores a photo (or plan) taken on the task as the photo and plan forms do: the row, the file and the task's count.</summary>
        private static void Take(Phone phone, int tache, string name, bool plan = false)
        {
            // The Pictures folder under the app's files may not exist on a fresh storage, so it is
            // created before the JPEG is written there.
            Directory.CreateDirectory(phone.Files("Pictures"));
            File.WriteAllBytes(Path.Combine(phone.Files("Pictures"), name), Phone.Jpeg);
            // Db looks for exactly one VELTAREX.sqlite under the storage, so Take can only run
            // once that file exists.
            using (var db = phone.Db())
            {
                if (plan)
                {
                    db.Insert(new ActionPlanModel { Nom_photo_plan = name, Type_plan = "PB", PB = "PB-9", Comment = "plan", Id_tache_trav = tache, Statut = 1, Date_plan = DateTime.Now });
                    // The task's plan count in actions is raised by hand to match the new row,
                    // because deletion later lowers it. If the task has no actions row, the update
                    // changes nothing.
                    db.Execute("UPDATE actions SET ActionPlanCount = ActionPlanCount + 1 WHERE Id_tache = ?", tache);
                }
                else
                {
                    // Photos and plans differ in table, type and reference, and these are what the
                    // photo list groups them by, as PA | PA-7 and PB | PB-9.
                    db.Insert(new ActionPhotoModel { Nom_photo = name, Type_photo = "PA", id_Technique = "PA-7", Comment = "boitier", Id_tache_trav = tache, Statut = 1, Date_photo = DateTime.Now });
                    db.Execute("UPDATE actions SET ActionPhotoCount = ActionPhotoCount + 1 WHERE Id_tache = ?", tache);
                }
            }
        }

        /// <summary>From the home page: the task list, then the info icon of the task.</summary>
        private static void OpenSheet(Phone phone, string title)
        {
            phone.Tap("Liste des tâches");
            phone.WaitFor("== ActionsListView ==", title);
            // Number waits for the list row holding "| " plus the title. The element printed right
            // after it, one number higher, is the task's info icon.
            phone.Send((phone.Number("| " + title) + 1).ToString());
            phone.WaitFor("== FicheInfoView ==", title);
        }

        private static void Ok(Phone phone, string message)
        {
            // Tap returns as soon as the line is sent. The wait below holds until the last printed
            // page is no longer a popup, so the next step does not act on the popup.
            phone.WaitFor(message);
            phone.Tap("Ok");
            phone.WaitUntil(() => !phone.Screen.StartsWith("== popup"), "popup not closed");
        }

        [Fact]
        public void SheetShowsTheTaskItsDocumentOpensAndATakenPhotoIsDeleted()
        {
            // Each test starts its own server process and phone process over fresh temporary
            // folders, and disposing them kills both.
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                var pdf = new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2d, 0x31, 0x2e, 0x34, 0x0a, 0x37, 0x30 };
                // The bytes go into the server's files folder under the file name that Data gives
                // task 701's document, so they can be compared with the phone's download.
                File.WriteAllBytes(Path.Combine(api.Folder, "files", "plan-70.pdf"), pdf);
                // Activation comes first because Take opens the database through Db, which
                // requires the app's database file to exist under the storage.
                phone.Activate(api, "tech7");
                Take(phone, 701, "20250301_100000_PHO.jpg");
                Take(phone, 701, "20250301_100005_PHO.jpg");

                OpenSheet(phone, "Raccordement PA 7");
                // The task's fields, one row per PB split into IPON / PT / Terrain, and the coloured photo icon.
                phone.WaitFor("RGT-77", "Lyon Nord", "3 rue Haute", "FTTH", "FCI-7001", "12:30",
                    "IPON-71", "PT-71", "TER-71", "IPON-72", "TER-72", "photo24.png");

                // Documents: listed under the project group, downloaded into the phone's Download folder and opened.
                phone.Tap("diskette.png");
                phone.WaitFor("== DocumentsListView ==", "Documents Projets - QT: 1");
                phone.Tap("Documents Projets");
                phone.WaitFor("IMB | Plan immeuble 70 | .PDF");
                phone.Tap("Plan immeuble 70");
                // 304 and then 306 frame the download. The file is compared only once 306 shows,
                // and its name is the document's name plus the file's extension.
                phone.WaitFor("304");
                phone.Tap("Confirmer");
                phone.WaitFor("306");
                var file = Path.Combine(phone.Storage, "Download", "Plan immeuble 70.pdf");
                Assert.Equal(pdf, File.ReadAllBytes(file));
                phone.Tap("Confirmer");
                phone.WaitFor("== DocumentsListView ==");
                // The opening is searched for in the whole process output, because it is a log
                // line and not part of the current screen.
                Assert.Contains("[phone] opens view: " + file + " (application/pdf)", phone.Output);

                // Photos: both listed; a thumbnail enlarges; the ticked one is deleted after confirmation 201.
                phone.Tap("Retour");
                phone.WaitFor("== FicheInfoView ==");
                phone.Tap("photo24.png");
                phone.WaitFor("== PhotosListView ==", "PA | PA-7 | Photos");
                phone.Tap("PA | PA-7 | Photos");
                phone.WaitFor("20250301_100000_PHO.jpg", "20250301_100005_PHO.jpg");
                phone.Tap("20250301_100000_PHO.jpg");
                phone.WaitFor("== popup PopupShowImagePage ==", "20250301_100000_PHO.jpg");
                phone.Send("back");
                phone.WaitFor("== PhotosListView ==");
                // The element one past the photo's row is its check box, as the [x] awaited next
                // shows.
                phone.Send((phone.Number("20250301_100000_PHO.jpg") + 1).ToString());
                phone.WaitFor("[x]");
                phone.Tap("Supprimer");
                phone.WaitFor("201 - Confirmez-vous la suppression de la sélection?");
                phone.Tap("Confirmer");
                // WaitFor returns the screen that matched, so the absence is checked on that same
                // snapshot and not on a later one.
                var screen = phone.WaitFor("== PhotosListView ==", "20250301_100005_PHO.jpg");
                Assert.DoesNotContain("20250301_100000_PHO.jpg", screen);

                using (var db = phone.Db())
                {
                    Assert.Equal(new[] { "20250301_100005_PHO.jpg" }, db.Table<ActionPhotoModel>().ToList().Select(p => p.Nom_photo).ToArray());
                    // The two Take calls raised the count to 2, and deleting one photo brings it
                    // back to 1.
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT ActionPhotoCount FROM actions WHERE Id_tache = ?", 701));
                }
                Assert.False(File.Exists(Path.Combine(phone.Files("Pictures"), "20250301_100000_PHO.jpg")));
                Assert.True(File.Exists(Path.Combine(phone.Files("Pictures"), "20250301_100005_PHO.jpg")));
                // The delete confirmation is also logged, in four-digit form.
                Assert.Contains("0201", phone.Codes());
            }
        }

        [Fact]
        public void DocumentsRefusedOfflineWithNothingOnFailedDownloadAndWithoutStorage()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech7");
                // Task 703 suits the first case because Data gives its parent 90 no document, and
                // nothing is taken on it.
                OpenSheet(phone, "Mesure PM 9");
                // No project document and no photo or plan on the server: 307.
                phone.Tap("diskette.png");
                Ok(phone, "307");
                // Offline: 104, and nothing asked.
                phone.Send("set PHONE_NETWORK=off");
                phone.WaitFor("== FicheInfoView ==");
                phone.Tap("diskette.png");
                Ok(phone, "104");
                phone.Send("set PHONE_NETWORK=on");
                phone.Tap("leftarrow.png");
                phone.WaitFor("== ActionsListView ==");
                // Task 702's document names a file that is never written to the server's files
                // folder, which yields 308.
                phone.Send((phone.Number("| Tirage ZT 8") + 1).ToString());
                phone.WaitFor("== FicheInfoView ==", "Tirage ZT 8");

                // The server lacks the document's file: 308, and nothing is written.
                phone.Tap("diskette.png");
                phone.WaitFor("== DocumentsListView ==", "Documents Projets - QT: 1");
                phone.Tap("Documents Projets");
                phone.WaitFor("PM | Fiche PM 80 | .PDF");
                phone.Tap("Fiche PM 80");
                phone.WaitFor("304");
                phone.Tap("Confirmer");
                Ok(phone, "308");
                // A failed download leaves no file in Download.
                Assert.False(File.Exists(Path.Combine(phone.Storage, "Download", "Fiche PM 80.pdf")));

                // Storage refused: 110 for a document and for the photos.
                phone.Send("set PHONE_REFUSE=Storage");
                phone.WaitFor("== DocumentsListView ==");
                phone.Tap("Fiche PM 80");
                Ok(phone, "110");
                phone.Tap("Retour");
                phone.WaitFor("== FicheInfoView ==");
                // Task 702 has nothing taken, as the grey icon shows, yet the storage refusal is
                // reported instead of the 128 seen in the next test.
                phone.Tap("photogris24.png");
                Ok(phone, "110");

                var codes = phone.Codes();
                Assert.Contains("0134", codes);
                Assert.Contains("0142", codes);
                Assert.Contains("0124", codes);
                // The log keeps duplicates, and 0135 must appear exactly twice.
                Assert.Equal(2, codes.Count(c => c == "0135"));
            }
        }

        [Fact]
        public void PhotosListNoneCancelUntickAndDeletingAPlan()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech7");
                Take(phone, 701, "20250301_100000_PHO.jpg");
                // A photo and a plan on the same task let the test check that deleting the plan
                // leaves the photo and its count alone.
                Take(phone, 701, "20250301_110000_PLA.jpg", plan: true);

                // A task with nothing taken: 128.
                OpenSheet(phone, "Mesure PM 9");
                phone.Tap("photogris24.png");
                Ok(phone, "128 - Aucune photo non synchronisée pour cette tache.");
                phone.Tap("leftarrow.png");
                phone.WaitFor("== ActionsListView ==");
                phone.Send((phone.Number("| Raccordement PA 7") + 1).ToString());
                phone.WaitFor("== FicheInfoView ==", "Raccordement PA 7");

                // Photos and plans are listed in their own groups.
                phone.Tap("photo24.png");
                phone.WaitFor("== PhotosListView ==", "PA | PA-7 | Photos", "PB | PB-9 | Plans");
                phone.Tap("PA | PA-7 | Photos");
                phone.WaitFor("20250301_100000_PHO.jpg");
                phone.Tap("PB | PB-9 | Plans");
                phone.WaitFor("20250301_110000_PLA.jpg");
                // The plan's check box number is kept and sent for each of the three ticks below.
                string plan = (phone.Number("20250301_110000_PLA.jpg") + 1).ToString();

                // Cancel unticks; so does the confirmation's Annuler, which keeps everything.
                phone.Send(plan);
                phone.WaitFor("[x]");
                phone.Tap("Annuler");
                WaitUnticked(phone);
                phone.Send(plan);
                phone.WaitFor("[x]");
                phone.Tap("Supprimer");
                phone.WaitFor("201");
                // Annuler at the 201 confirmation also unticks, and the row count below shows that
                // nothing was deleted.
                phone.Tap("Annuler");
                WaitUnticked(phone);
                using (var db = phone.Db())
                {
                    Assert.Equal(1, db.Table<ActionPlanModel>().Count());
                }

                // Deleting the plan removes its row and file and lowers the plan count only.
                phone.Send(plan);
                phone.WaitFor("[x]");
                phone.Tap("Supprimer");
                phone.WaitFor("201");
                phone.Tap("Confirmer");
                var screen = phone.WaitFor("== PhotosListView ==", "20250301_100000_PHO.jpg");
                Assert.DoesNotContain("20250301_110000_PLA.jpg", screen);
                using (var db = phone.Db())
                {
                    Assert.Equal(0, db.Table<ActionPlanModel>().Count());
                    Assert.Equal(1, db.Table<ActionPhotoModel>().Count());
                    // The plan count drops from 1 to 0 while the photo count stays at 1.
                    Assert.Equal(0, db.ExecuteScalar<int>("SELECT ActionPlanCount FROM actions WHERE Id_tache = ?", 701));
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT ActionPhotoCount FROM actions WHERE Id_tache = ?", 701));
                }
                Assert.False(File.Exists(Path.Combine(phone.Files("Pictures"), "20250301_110000_PLA.jpg")));
            }
        }

        private static void WaitUnticked(Phone phone)
        {
            // Both conditions are needed because a popup screen also lacks [x]. Only the list page
            // without [x] proves the box was unticked.
            phone.WaitUntil(() => !phone.Screen.Contains("[x]") && phone.Screen.Contains("== PhotosListView =="), "still ticked");
        }
    }
}
