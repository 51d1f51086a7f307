/*
 * Checks the save-an-action screen through a Phone driven over a WebApi seeded with three tasks:
 * ticking PBs, saving, cancelling, and refusing a task with nothing left to tick. Each test
 * activates the tech8 session, opens a task from the list and steps through taps and waits on
 * screen text. It then reads the phone's database to check the task status, its PB ticks, the
 * escalation row or the logged exception.
 */
using System.Linq;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 14: declare a task done on the save-an-action screen, and escalate its unrealised PBs (jobs J12, J13).</summary>
    public class SaveActionTests
    {
        // Task 801 has two PBs to tick; task 803 is still to do but its only PB is already realised.
        private const string Data = @"{
  ""Users"": [ { ""Id_user"": 8, ""Login"": ""tech8"", ""Nom"": ""Morel"", ""Prenom"": ""Luc"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 801, ""Id_tache_parent"": 80, ""Title"": ""Raccordement PA 8"", ""StartDate"": ""J+0 08:00"", ""EndDate"": ""J+0 12:00"",
        ""DateDebutZT"": ""J+0 08:00"", ""DateFinZT"": ""J+0 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 8, ""Localite"": ""Nantes"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 8101, ""IdTache"": 801, ""IPON_PT"": ""PT-81"", ""IsRealised"": false, ""Ordre"": 1 },
                      { ""Id"": 8102, ""IdTache"": 801, ""IPON_PT"": ""PT-82"", ""IsRealised"": false, ""Ordre"": 2 } ] },
    { ""Tache"": { ""Id_tache"": 802, ""Id_tache_parent"": 80, ""Title"": ""Tirage ZT 8"", ""StartDate"": ""J+1 08:00"", ""EndDate"": ""J+1 12:00"",
        ""DateDebutZT"": ""J+1 08:00"", ""DateFinZT"": ""J+1 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 8, ""Localite"": ""Nantes"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 8201, ""IdTache"": 802, ""IPON_PT"": ""PT-83"", ""IsRealised"": false, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 803, ""Id_tache_parent"": 80, ""Title"": ""Mesure PM 8"", ""StartDate"": ""J+2 08:00"", ""EndDate"": ""J+2 12:00"",
        ""DateDebutZT"": ""J+2 08:00"", ""DateFinZT"": ""J+2 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 8, ""Localite"": ""Nantes"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 8301, ""IdTache"": 803, ""IPON_PT"": ""PT-84"", ""IsRealised"": true, ""Ordre"": 1 } ] }
  ]
}";

        /// <summary>
        /// The opening of the text the escalation comment is prefilled with; the tests find the
        /// comment line by it and check which PBs follow.
        /// </summary>
        private const string Prefill = "Les PB suivants ne peuvent pas être déclarés en réalisation";

        /// <summary>From the home page: the task list, then a tap on the task's row.</summary>
        private static void OpenTask(Phone phone, string title)
        {
            phone.WaitFor("== ActionsListView ==", title);
            // The '| ' prefix matches the title as it appears in the row text of the list.
            phone.Tap("| " + title);
        }

        /// <summary>
        /// Opens a new connection for each read and disposes it, so each call reads the row again.
        /// </summary>
        private static AppointmentSql Tache(Phone phone, int id)
        {
            using (var db = phone.Db())
            {
                return db.Table<AppointmentSql>().Single(t => t.Id_tache == id);
            }
        }

        private static bool[] Ticks(Phone phone, int tache)
        {
            using (var db = phone.Db())
            {
                // Ordered by Ordre so that the flags line up with the PB order, e.g. task 801
                // gives PT-81 then PT-82; ToList runs the query before the projection.
                return db.Table<PbTacheModel>().Where(p => p.IdTache == tache).OrderBy(p => p.Ordre).ToList().Select(p => p.IsRealised).ToArray();
            }
        }

        [Fact]
        public void TickingAllPbsAndSavingMakesTheTaskDoneAndWaitingForSynchronisation()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech8");
                // Tasks 801, 802 and 803 all start with status 0, so three are to do.
                phone.WaitFor("Tâches à réaliser : 3", "À synchroniser : 0");
                phone.Tap("Liste des tâches");
                OpenTask(phone, "Raccordement PA 8");
                phone.WaitFor("== ActionToSaveView ==", "Enregistrer une tâche", "PT-81 | [ ]", "PT-82 | [ ]");

                phone.Tap("PT-81");
                phone.WaitFor("PT-81 | [x]", "PT-82 | [ ]");
                phone.Tap("PT-82");
                phone.WaitFor("PT-81 | [x]", "PT-82 | [x]");
                // With every PB ticked, saving goes straight to the home page rather than to the
                // escalation form.
                phone.Tap("button Enregistrer");

                // Home: one task less to do, one more waiting for synchronisation.
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 2", "À synchroniser : 1");
                var tache = Tache(phone, 801);
                Assert.Equal(1, tache.Statut_tache);
                Assert.False(tache.IsSynchronized);
                // DateRealisation is expected to carry today's date.
                Assert.Equal(System.DateTime.Today, tache.DateRealisation.Value.Date);
                Assert.Equal(new[] { true, true }, Ticks(phone, 801));
                // The other task under the same parent stays to do.
                Assert.Equal(0, Tache(phone, 802).Statut_tache);

                // It is listed among the completed tasks not yet synchronised.
                phone.Tap("Tâches réalisées");
                var screen = phone.WaitFor("== ActionsListSavedView", "Liste des tâches réalisées", "Raccordement PA 8");
                // Task 802, still to do, is absent from the completed list.
                Assert.DoesNotContain("Tirage ZT 8", screen);
            }
        }

        [Fact]
        public void SavingWithAnUntickedPbOpensTheEscalationTabPrefilledWithItThenHome()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech8");
                phone.Tap("Liste des tâches");
                OpenTask(phone, "Raccordement PA 8");
                phone.WaitFor("PT-81 | [ ]", "PT-82 | [ ]");
                phone.Tap("PT-81");
                phone.WaitFor("PT-81 | [x]");
                // A second tap unticks.
                phone.Tap("PT-82");
                phone.WaitFor("PT-82 | [x]");
                phone.Tap("PT-82");
                phone.WaitFor("PT-81 | [x]", "PT-82 | [ ]");
                // PT-82 is left unticked, so saving leads to the escalation form instead of the
                // home page.
                phone.Tap("button Enregistrer");

                // The attachment tabs open on the escalation form, its comment naming the unticked PB only.
                var screen = phone.WaitFor("== ActionSavedView ==", "Raccordement PA 8", "attentionSelected.png", Prefill);
                var comment = screen.Split('\n').Single(l => l.Contains(Prefill));
                Assert.Contains("PT-82", comment);
                Assert.DoesNotContain("PT-81", comment);
                // The task is saved as done all the same, with only the ticked PB realised.
                Assert.Equal(1, Tache(phone, 801).Statut_tache);
                // Only the first PB, PT-81, is realised.
                Assert.Equal(new[] { true, false }, Ticks(phone, 801));

                // Picks entry 1 of the type picker, which brings up the PB identifier picker, then
                // entry 1 of that picker, whose label is then expected to begin with PT-8.
                phone.Send(phone.Number("(1 PB |") + " 1");
                phone.WaitFor("ID PB IPON / ID PB PT");
                phone.Send(phone.Number("(1 PT-8") + " 1");
                phone.WaitFor("= PT-8");
                phone.Tap("button Enregistrer");
                // Saving the escalation first asks for confirmation with popup 301.
                phone.WaitFor("301");
                phone.Tap("Confirmer");

                // The escalation's save leads home; the task and the escalation wait for synchronisation.
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 2", "À synchroniser : 2");
                // The two items to synchronise are the done task 801 and the escalation; 802 and
                // 803 remain to do.
                using (var db = phone.Db())
                {
                    var escalade = db.Table<ActionEscaladeModel>().Single();
                    Assert.Equal(801, escalade.Id_tache_trav);
                    Assert.Equal("PB", escalade.Type_escalade);
                    Assert.Contains(Prefill, escalade.Comment);
                    Assert.Contains("PT-82", escalade.Comment);
                }
                // The task row's escalation counter follows the stored row.
                Assert.Equal(1, Tache(phone, 801).ActionEscaladeCount);
            }
        }

        [Fact]
        public void AnnulerKeepsNothingAndATaskWithoutUnrealisedPbIsRefused()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech8");
                phone.Tap("Liste des tâches");
                OpenTask(phone, "Raccordement PA 8");
                phone.WaitFor("PT-81 | [ ]");
                phone.Tap("PT-81");
                phone.WaitFor("PT-81 | [x]");
                // Annuler leaves the screen without storing the tick.
                phone.Tap("button Annuler");

                // Back on the list, nothing stored; reopened, the tick is gone.
                OpenTask(phone, "Raccordement PA 8");
                phone.WaitFor("== ActionToSaveView ==", "PT-81 | [ ]", "PT-82 | [ ]");
                Assert.Equal(0, Tache(phone, 801).Statut_tache);
                Assert.Equal(new[] { false, false }, Ticks(phone, 801));
                phone.Tap("button Annuler");

                // A task whose PBs are all realised has nothing to tick: refused with 215, logged as 0122.
                OpenTask(phone, "Mesure PM 8");
                phone.WaitFor("Echec affichage PB", "215");
                phone.Tap("Ok");
                phone.WaitFor("== ActionsListView ==");
                // The refusal leaves the task's status unchanged.
                Assert.Equal(0, Tache(phone, 803).Statut_tache);
                using (var db = phone.Db())
                {
                    Assert.Contains(db.Table<DeviceExceptionModel>().ToList(), e => e.Code_ER == "0122" && e.Id_tache_trav == 803);
                }
            }
        }
    }
}
