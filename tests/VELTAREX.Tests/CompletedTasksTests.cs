/*
 * Checks the completed-tasks list. A task saved as done on the phone appears under the first
 * heading with photo, comment and agenda badges. A task already realised and synchronised on the
 * server appears without badges under a folded day heading. Data gets #DONE# replaced by the Done
 * fragment or by nothing, so the same user and pending task serve both the populated and the empty
 * case. The second test restarts a Phone on the same storage to check the refusal when no task is
 * completed and, after editing the SQLite file, the access-rights block.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 17: the list of completed tasks, by group and day, with the attachment badges (job J21).</summary>
    public class CompletedTasksTests
    {
        // Task 901 is to do (one PB); task 900 was realised and synchronised two days ago.
        private const string Data = @"{
  ""Users"": [ { ""Id_user"": 9, ""Login"": ""tech9"", ""Nom"": ""Roux"", ""Prenom"": ""Emma"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 901, ""Id_tache_parent"": 90, ""Title"": ""Pose PB 9"", ""StartDate"": ""J+0 08:00"", ""EndDate"": ""J+0 12:00"",
        ""DateDebutZT"": ""J+0 08:00"", ""DateFinZT"": ""J+0 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 9, ""Localite"": ""Lille"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 9101, ""IdTache"": 901, ""IPON_PT"": ""PT-91"", ""IsRealised"": false, ""Ordre"": 1 } ] }
    #DONE#
  ]
}";

        /// <summary>
        /// The leading comma joins this task to the preceding one in the array. J-2 dates place it
        /// two days back, matching the day heading built from DateTime.Today.AddDays(-2).
        /// </summary>
        private const string Done = @",
    { ""Tache"": { ""Id_tache"": 900, ""Id_tache_parent"": 90, ""Title"": ""Raccordement PA 90"", ""StartDate"": ""J-2 08:00"", ""EndDate"": ""J-2 12:00"",
        ""DateDebutZT"": ""J-2 08:00"", ""DateFinZT"": ""J-2 17:00"", ""Statut_tache"": 1, ""DateRealisation"": ""J-2 10:00"", ""DateSynchro"": ""J-2 10:30"",
        ""Id_user_device"": 9, ""Localite"": ""Lille"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 9001, ""IdTache"": 900, ""IPON_PT"": ""PT-90"", ""IsRealised"": true, ""Ordre"": 1 } ] }";

        /// <summary>The count shown by the badge beside the first icon of that name on the screen.</summary>
        private static string Badge(string screen, string icon)
        {
            // Matches the icon name, a newline, a "<n> label" line and captures the badge value;
            // Match takes the first occurrence, and no match yields "". With "photo24.png\n  3
            // label 1" it returns "1".
            return Regex.Match(screen, Regex.Escape(icon) + @"\n\s*\d+ label\s+(\d+)").Groups[1].Value;
        }

        /// <summary>From the completed list: the task's title opens its attachment tabs.</summary>
        private static void OpenTabs(Phone phone, string title)
        {
            // The "tap    " prefix targets the title's tap entry in the list.
            phone.Tap("tap    " + title);
            phone.WaitFor("== ActionSavedView ==", "Retour");
        }

        private static void Confirm(Phone phone)
        {
            // Saving a tab asks for confirmation with 301 before returning to the list.
            phone.Tap("button Enregistrer");
            phone.WaitFor("301");
            phone.Tap("Confirmer");
        }

        [Fact]
        public void CompletedListShowsTheSavedTaskWithItsBadgesAndTheSynchronisedOneUnderItsDay()
        {
            using (var api = new WebApi(Data.Replace("#DONE#", Done)))
            {
                // The camera path is passed as PHONE_CAMERA, so tapping the photo icon picks up
                // the Phone.Jpeg bytes written here.
                var camera = Path.Combine(api.Folder, "camera.jpg");
                File.WriteAllBytes(camera, Phone.Jpeg);
                using (var phone = new Phone(api, null, "PHONE_CAMERA=" + camera))
                {
                    phone.Activate(api, "tech9");
                    // The task to do is saved as done on the phone.
                    phone.Tap("Liste des tâches");
                    phone.WaitFor("== ActionsListView ==", "Pose PB 9");
                    // Ticking the task's only PB and saving marks task 901 done on the phone, and
                    // the home view counts it to synchronise.
                    phone.Tap("| Pose PB 9");
                    phone.WaitFor("PT-91 | [ ]");
                    phone.Tap("PT-91");
                    phone.WaitFor("PT-91 | [x]");
                    phone.Tap("button Enregistrer");
                    phone.WaitFor("== HomeView ==", "À synchroniser : 1");

                    phone.Tap("Tâches réalisées");
                    var screen = phone.WaitFor("== ActionsListSavedView", "Pose PB 9", "Liste des tâches réalisées et synchronisées");
                    // The synchronised task's day starts folded; unfolded, the task shows under it.
                    var day = DateTime.Today.AddDays(-2).ToString("dd/MM/yyyy");
                    phone.Tap(day);
                    screen = phone.WaitFor("Raccordement PA 90");
                    var lines = screen.Split('\n').ToList();
                    // Index of the first screen line containing the text, used to check the order
                    // of headings and tasks.
                    int Line(string text) => lines.FindIndex(l => l.Contains(text));
                    Assert.True(Line("| Liste des tâches réalisées |") < Line("Pose PB 9"));
                    Assert.True(Line("Pose PB 9") < Line("Liste des tâches réalisées et synchronisées"));
                    Assert.True(Line("Liste des tâches réalisées et synchronisées") < Line(day));
                    Assert.True(Line(day) < Line("Raccordement PA 90"));
                    // Badges only on the task not yet synchronised, all at zero.
                    Assert.Single(lines, l => l.Contains("photo24.png"));
                    Assert.Equal("0", Badge(screen, "photo24.png"));

                    // A photo, through the attachment tabs; coming back refreshes the list.
                    OpenTabs(phone, "Pose PB 9");
                    // Entry 1 of the type picker is PB, which brings the PB identifier field.
                    phone.Send(phone.Number("(1 PB |") + " 1");
                    phone.WaitFor("ID PB IPON / ID PB PT");
                    phone.Send(phone.Number("(1 PT-91") + " 1");
                    phone.WaitFor("= PT-91");
                    phone.Send(phone.Number("label  Commentaire") + 1 + " Boîtier posé");
                    phone.Tap("PHOTOICON.png");
                    phone.WaitFor("(picture)", "Boîtier posé");
                    Confirm(phone);
                    screen = phone.WaitFor("== ActionsListSavedView", "photo24.png");
                    // Returning from the tabs refreshes the list, so the photo badge reads 1.
                    Assert.Equal("1", Badge(screen, "photo24.png"));

                    // A comment, through the comment tab.
                    OpenTabs(phone, "Pose PB 9");
                    phone.Tap("comments.png");
                    phone.WaitFor("Type commentaire");
                    // Entry 2 of the type picker is PA, which asks for its identifier.
                    phone.Send(phone.Number("(1 PB |") + " 2");
                    phone.WaitFor("Identifiant PA");
                    phone.Send(phone.Number("Identifiant PA") + 1 + " PA-9");
                    phone.Send(phone.Number("label  Commentaire ") + 1 + " PA vérifié");
                    phone.WaitFor("PA vérifié");
                    Confirm(phone);
                    screen = phone.WaitFor("== ActionsListSavedView", "comments24.png");
                    Assert.Equal("1", Badge(screen, "photo24.png"));
                    Assert.Equal("1", Badge(screen, "comments24.png"));
                    // No agenda entry was added, so its badge stays 0.
                    Assert.Equal("0", Badge(screen, "agenda24.png"));

                    using (var db = phone.Db())
                    {
                        Assert.Equal("Boîtier posé", db.Table<ActionPhotoModel>().Single(p => p.Id_tache_trav == 901).Comment);
                        Assert.Equal("PA vérifié", db.Table<ActionCommentModel>().Single(c => c.Id_tache_trav == 901).Comment);
                    }
                }
            }
        }

        [Fact]
        public void CompletedListRefusedWithoutCompletedTaskAndForABlockedAccount()
        {
            // With Done removed, the phone only has the pending task 901.
            using (var api = new WebApi(Data.Replace("#DONE#", "")))
            {
                // A storage folder of its own lets a second Phone reopen the same database.
                var storage = Paths.NewFolder();
                using (var phone = new Phone(api, storage))
                {
                    phone.Activate(api, "tech9");
                    phone.Tap("Tâches réalisées");
                    phone.WaitFor("Action refusée", "202");
                    phone.Tap("Ok");
                    phone.WaitFor("== HomeView ==");
                    using (var db = phone.Db())
                    {
                        // The refusal is also logged as a device exception on the phone.
                        Assert.Contains(db.Table<DeviceExceptionModel>().ToList(), e => e.Code_ER == "0140");
                    }
                    // The phone process exits before its database file is edited directly.
                    phone.Send("quit");
                    Assert.True(phone.HasExited);
                }

                // Status 5 stored on the phone: the account is blocked, before any count of completed tasks.
                using (var db = new SQLite.SQLiteConnection(Directory.GetFiles(storage, "VELTAREX.sqlite", SearchOption.AllDirectories).Single()))
                {
                    // Every user row gets Statut 5, the status that gives "Droits d’accès" in the
                    // activation tests.
                    db.Execute("UPDATE users SET Statut = 5");
                }
                using (var phone = new Phone(api, storage))
                {
                    // The blocked status is reported as soon as the phone starts.
                    phone.WaitFor("Droits d’accès");
                    phone.Tap("Ok");
                    phone.WaitFor("== HomeView ==");
                    phone.Tap("Tâches réalisées");
                    var screen = phone.WaitFor("Droits d’accès");
                    // No 202 appears, so the status check comes before the count of completed
                    // tasks.
                    Assert.DoesNotContain("202", screen);
                }
            }
        }
    }
}
