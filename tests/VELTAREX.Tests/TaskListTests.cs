/*
 * These tests cover the task list and the map screens. Addresses passes the phone a table of
 * geocoding results, so pins land at fixed positions. Rows pulls the visible list titles out of
 * the screen text. Pick changes a picker and returns the rows shown afterwards. Logged reads the
 * phone's DeviceExceptionModel rows for one code. Picks are chained, so each sort applies to the
 * current filter and each filter keeps the current sort. The last test refuses location, then cuts
 * the network, then lets the map open with tasks it cannot place.
 */
using System.Linq;
using System.Text.RegularExpressions;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 12: the list of tasks to do, sorted and filtered, and the tasks on a map (jobs J7, J8).</summary>
    public class TaskListTests
    {
        // Three tasks in two localities, stored in this order; their end dates give another order, their titles a third.
        private const string Data = @"{
  ""Users"": [ { ""Id_user"": 31, ""Login"": ""tech31"", ""Nom"": ""Le Gall"", ""Prenom"": ""Anne"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 3101, ""Id_tache_parent"": 310, ""Title"": ""Raccordement PA 31"", ""StartDate"": ""J+2 08:00"", ""EndDate"": ""J+2 12:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 31, ""Localite"": ""Quimper"", ""Adresse"": ""2 rue Kereon"", ""CodeInsee"": ""29232"",
        ""ID_RGT"": ""RGT-31"", ""Nom_rgt"": ""Quimper Centre"", ""NumeroFciAcces"": ""FCI-3101"" },
      ""PbTaches"": [ { ""Id"": 31011, ""IdTache"": 3101, ""IPON_PT"": ""PT-311"", ""IsRealised"": false, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 3102, ""Id_tache_parent"": 310, ""Title"": ""Cablage ZT 31"", ""StartDate"": ""J+1 08:00"", ""EndDate"": ""J+1 12:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 31, ""Localite"": ""Brest"", ""Adresse"": ""5 rue de Siam"", ""CodeInsee"": ""29019"",
        ""ID_RGT"": ""RGT-32"", ""Nom_rgt"": ""Brest Port"" },
      ""PbTaches"": [ { ""Id"": 31021, ""IdTache"": 3102, ""IPON_PT"": ""PT-312"", ""IsRealised"": false, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 3103, ""Id_tache_parent"": 310, ""Title"": ""Mesure PM 31"", ""StartDate"": ""J+3 08:00"", ""EndDate"": ""J+3 12:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 31, ""Localite"": ""Quimper"", ""Adresse"": ""8 place Saint-Corentin"", ""CodeInsee"": ""29232"",
        ""ID_RGT"": ""RGT-33"", ""Nom_rgt"": ""Quimper Nord"" },
      ""PbTaches"": [ { ""Id"": 31031, ""IdTache"": 3103, ""IPON_PT"": ""PT-313"", ""IsRealised"": false, ""Ordre"": 1 } ] }
  ]
}";

        /// <summary>
        /// Entries are separated by ";", each written as "address INSEE=latitude,longitude". "1
        /// impasse Inconnue 29019" has no entry, so that task cannot be placed.
        /// </summary>
        private const string Addresses = "PHONE_ADDRESSES=2 rue Kereon 29232=47.996,-4.102;5 rue de Siam 29019=48.3904,-4.4861;8 place Saint-Corentin 29232=47.9959,-4.1024";

        /// <summary>
        /// Keeps lines of the form "&lt;number&gt; row …" and returns the text after the first "|
        /// ", trimmed. For example "  3 row … | Mesure PM 31" gives "Mesure PM 31".
        /// </summary>
        private static string[] Rows(string screen) =>
            screen.Split('\n').Where(l => Regex.IsMatch(l, @"^\s*\d+ row ")).Select(l => l.Substring(l.IndexOf("| ") + 2).Trim()).ToArray();

        /// <summary>Picks an item of a picker and returns the rows shown then.</summary>
        private static string[] Pick(Phone phone, string picker, string item)
        {
            phone.Type("[" + picker + "]", item);
            // The trailing space keeps an item from matching a longer value that starts with it.
            return Rows(phone.WaitFor("[" + picker + "] = " + item + " "));
        }

        private static DeviceExceptionModel[] Logged(Phone phone, string code)
        {
            using (var db = phone.Db())
            {
                // ToList pulls every row, so the code filter runs in memory.
                return db.Table<DeviceExceptionModel>().ToList().Where(e => e.Code_ER == code).ToArray();
            }
        }

        [Fact]
        public void ListSortsBothWaysFiltersByLocalityAndTheMapShowsEachTaskWithItsCard()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api, null, Addresses))
            {
                phone.Activate(api, "tech31");
                phone.Tap("Liste des tâches");
                // The filter offers Quimper, Brest and Tous.
                var screen = phone.WaitFor("== ActionsListView ==", "ACTIONLISTE40.png", "(1 Quimper | 2 Brest | 3 Tous)", "Mesure PM 31");
                // With no choice made, rows follow the stored order: 3101, 3102, 3103.
                Assert.Equal(new[] { "Raccordement PA 31", "Cablage ZT 31", "Mesure PM 31" }, Rows(screen));

                // Libellé sorts by title: Cablage, Mesure, Raccordement.
                Assert.Equal(new[] { "Cablage ZT 31", "Mesure PM 31", "Raccordement PA 31" }, Pick(phone, "Sélectionner ordre", "Libellé"));
                // Date fin sorts by end date: J+1 (Cablage), J+2 (Raccordement), J+3 (Mesure).
                Assert.Equal(new[] { "Cablage ZT 31", "Raccordement PA 31", "Mesure PM 31" }, Pick(phone, "Sélectionner ordre", "Date fin"));
                // Quimper keeps 3101 and 3103, still in Date fin order (J+2 before J+3).
                Assert.Equal(new[] { "Raccordement PA 31", "Mesure PM 31" }, Pick(phone, "Sélectionner filtre", "Quimper"));
                // The sort is re-applied inside the Quimper filter.
                Assert.Equal(new[] { "Mesure PM 31", "Raccordement PA 31" }, Pick(phone, "Sélectionner ordre", "Libellé"));
                // Tous brings Brest back and keeps the Libellé order.
                Assert.Equal(new[] { "Cablage ZT 31", "Mesure PM 31", "Raccordement PA 31" }, Pick(phone, "Sélectionner filtre", "Tous"));

                // A row opens the save-an-action screen of that task.
                phone.Tap("| Raccordement PA 31");
                phone.WaitFor("== ActionToSaveView ==", "PT-311");
                phone.Send("back");
                phone.WaitFor("== ActionsListView ==");

                // The map: a pin per task, centred on the first task's pin; a pin shows its task's card.
                phone.Tap("pin.png");
                // The centre is the first task's pin (47.996, -4.102) shown to four decimals.
                screen = phone.WaitFor("== ActionMapsView ==", "Centre 47.9960, -4.1020 (100 km)", "button Raccordement PA 31", "button Cablage ZT 31", "button Mesure PM 31");
                // No task card is shown until a pin is tapped.
                Assert.DoesNotContain("RGT-3", screen);
                phone.Tap("button Cablage ZT 31");
                screen = phone.WaitFor("ID RGT", "RGT-32", "Brest Port", "label  Brest", "5 rue de Siam");
                // Only the tapped Brest task's card is shown; nothing about a Quimper task
                // appears.
                Assert.DoesNotContain("Quimper", screen);
                phone.Tap("button Mesure PM 31");
                phone.WaitFor("RGT-33", "Quimper Nord", "label  Quimper", "8 place Saint-Corentin");
                // Every task was placed, so no 0119 is logged.
                Assert.Empty(Logged(phone, "0119"));
            }
        }

        /// <summary>
        /// In escalation mode the list has no ACTIONLISTE40.png image, and a row opens
        /// ActionSavedView instead of the save screen.
        /// </summary>
        [Fact]
        public void EscalationModeOpensThePhotoAndEscalationTabsAndTheInfoIconTheInfoSheet()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech31");
                phone.Tap("Escalade");
                var screen = phone.WaitFor("== ActionsListView ==", "Mesure PM 31");
                Assert.DoesNotContain("ACTIONLISTE40.png", screen);
                phone.Tap("| Cablage ZT 31");
                screen = phone.WaitFor("== ActionSavedView ==", "label  Cablage ZT 31");
                // Counts the tappable lines of that screen; exactly two are expected.
                Assert.Equal(2, screen.Split('\n').Count(l => Regex.IsMatch(l, @"^\s*\d+ tap ")));
                phone.Tap("Retour");
                phone.WaitFor("== ActionsListView ==");
                phone.Tap("tap    ID_FICHEINFO.png");
                // Only task 3101 has NumeroFciAcces, so FCI-3101 on the sheet shows the icon
                // opened that task's sheet.
                phone.WaitFor("== FicheInfoView ==", "FCI-3101");
            }
        }

        [Fact]
        public void MapNeedsLocationAndNetworkAndWarnsOfATaskWithoutPosition()
        {
            // Task 3201 has an empty CodeInsee, and 3203's address is not in Addresses. Only 3202
            // can be placed.
            const string data = @"{
  ""Users"": [ { ""Id_user"": 32, ""Login"": ""tech32"", ""Nom"": ""Kerbrat"", ""Prenom"": ""Yann"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 3201, ""Id_tache_parent"": 320, ""Title"": ""Pose PB 32"", ""StartDate"": ""J+0 08:00"", ""EndDate"": ""J+0 12:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 32, ""Localite"": ""Brest"", ""Adresse"": ""5 rue de Siam"", ""CodeInsee"": """" },
      ""PbTaches"": [ { ""Id"": 32011, ""IdTache"": 3201, ""IPON_PT"": ""PT-321"", ""IsRealised"": false, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 3203, ""Id_tache_parent"": 320, ""Title"": ""Soudure PM 32"", ""StartDate"": ""J+0 13:00"", ""EndDate"": ""J+0 15:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 32, ""Localite"": ""Brest"", ""Adresse"": ""1 impasse Inconnue"", ""CodeInsee"": ""29019"" },
      ""PbTaches"": [ { ""Id"": 32031, ""IdTache"": 3203, ""IPON_PT"": ""PT-323"", ""IsRealised"": false, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 3202, ""Id_tache_parent"": 320, ""Title"": ""Tirage ZT 32"", ""StartDate"": ""J+1 08:00"", ""EndDate"": ""J+1 12:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 32, ""Localite"": ""Quimper"", ""Adresse"": ""2 rue Kereon"", ""CodeInsee"": ""29232"" },
      ""PbTaches"": [ { ""Id"": 32021, ""IdTache"": 3202, ""IPON_PT"": ""PT-322"", ""IsRealised"": false, ""Ordre"": 1 } ] } ]
}";
            // PHONE_REFUSE=Location makes the phone refuse the location permission until it is
            // cleared.
            using (var api = new WebApi(data))
            using (var phone = new Phone(api, null, Addresses, "PHONE_REFUSE=Location"))
            {
                phone.Activate(api, "tech32");
                phone.Tap("Liste des tâches");
                phone.WaitFor("== ActionsListView ==", "Tirage ZT 32");

                phone.Tap("pin.png");
                // The refused permission shows 108 and logs 0144 once.
                phone.WaitFor("Problème accès GPS", "108-VELTAREX Device n'a pas le droit d'accéder au GPS.");
                Assert.Single(Logged(phone, "0144"));
                phone.Tap("Ok");
                phone.WaitFor("== ActionsListView ==");

                // Clearing the refusal while the network is off moves the failure to 104 and logs
                // 0142.
                phone.Send("set PHONE_REFUSE=");
                phone.Send("set PHONE_NETWORK=off");
                phone.Tap("pin.png");
                phone.WaitFor("Transmission DATA", "104 – Votre connexion DATA n’a pas aboutie.");
                Assert.Single(Logged(phone, "0142"));
                phone.Tap("Ok");
                phone.WaitFor("== ActionsListView ==");

                // The task without INSEE code is left off the map once the warning is read, and so is the one the geocoder can't place.
                phone.Send("set PHONE_NETWORK=on");
                phone.Tap("pin.png");
                // One warning covers both tasks that cannot be placed, and 0119 is logged only
                // once.
                phone.WaitFor("Non identification position", "121 – Au moins une tache avec une position non identifiée.");
                Assert.Single(Logged(phone, "0119"));
                phone.Tap("Ok");
                // Tirage ZT 32 (2 rue Kereon 29232) is the only pin, so the centre matches its
                // position.
                var screen = phone.WaitFor("== ActionMapsView ==", "Centre 47.9960, -4.1020 (100 km)", "button Tirage ZT 32");
                Assert.DoesNotContain("Pose PB 32", screen);
                Assert.DoesNotContain("Soudure PM 32", screen);
            }
        }
    }
}
