/*
 * Checks the home counters, the weekly schedule and the screens reached from a scheduled task,
 * through a Phone driven over a WebApi seeded with one technician's tasks for the current week.
 * The Monday property anchors every expected day, and the Day helper reads back the appointment
 * buttons listed under one day's label, so expectations are written day by day. The last test uses
 * its own data to reach the refusals for a user without tasks and for a withdrawn user.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 11: the home page counters, the schedule and a task picked on it (jobs J4, J5, J6).</summary>
    public class ScheduleTests
    {
        // Tasks of this week (S+N is Monday + N days): 2102 runs over three days, 2104 from an evening to the next
        // one, 2103's only PB is already realised, 2100 is done (loaded as synchronised, so neither to do nor on the schedule).
        private const string Data = @"{
  ""Users"": [ { ""Id_user"": 21, ""Login"": ""tech21"", ""Nom"": ""Roux"", ""Prenom"": ""Marc"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 2101, ""Id_tache_parent"": 210, ""Title"": ""Pose PB 21"", ""StartDate"": ""S+1 09:00"", ""EndDate"": ""S+1 11:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 21, ""Localite"": ""Rennes"", ""NumeroFciAcces"": ""FCI-2101"" },
      ""PbTaches"": [ { ""Id"": 21011, ""IdTache"": 2101, ""IPON_PT"": ""PT-211"", ""IsRealised"": false, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 2102, ""Id_tache_parent"": 210, ""Title"": ""Tirage ZT 21"", ""StartDate"": ""S+2 10:00"", ""EndDate"": ""S+4 12:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 21, ""Localite"": ""Rennes"", ""NumeroFciAcces"": ""FCI-2102"" },
      ""PbTaches"": [ { ""Id"": 21021, ""IdTache"": 2102, ""IPON_PT"": ""PT-212"", ""IsRealised"": false, ""Ordre"": 1 },
                      { ""Id"": 21022, ""IdTache"": 2102, ""IPON_PT"": ""PT-213"", ""IsRealised"": true, ""Ordre"": 2 } ] },
    { ""Tache"": { ""Id_tache"": 2103, ""Id_tache_parent"": 210, ""Title"": ""Soudure PM 21"", ""StartDate"": ""S+3 13:00"", ""EndDate"": ""S+3 15:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 21, ""Localite"": ""Rennes"" },
      ""PbTaches"": [ { ""Id"": 21031, ""IdTache"": 2103, ""IPON_PT"": ""PT-214"", ""IsRealised"": true, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 2104, ""Id_tache_parent"": 210, ""Title"": ""Astreinte 21"", ""StartDate"": ""S+4 18:00"", ""EndDate"": ""S+5 19:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 21, ""Localite"": ""Rennes"" },
      ""PbTaches"": [ { ""Id"": 21041, ""IdTache"": 2104, ""IPON_PT"": ""PT-215"", ""IsRealised"": false, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 2100, ""Id_tache_parent"": 210, ""Title"": ""Mesure PM 21"", ""StartDate"": ""S+0 08:00"", ""EndDate"": ""S+0 10:00"",
        ""Statut_tache"": 1, ""Id_user_device"": 21, ""Localite"": ""Rennes"", ""DateRealisation"": ""S+0 10:00"" },
      ""PbTaches"": [ { ""Id"": 21001, ""IdTache"": 2100, ""IPON_PT"": ""PT-210"", ""IsRealised"": true, ""Ordre"": 1 } ] }
  ]
}";

        /// <summary>
        /// Days since Monday: DayOfWeek counts Sunday as 0, so adding 6 modulo 7 maps Monday to 0,
        /// Wednesday (3) to 2 and Sunday to 6, always reaching back to this week's Monday.
        /// </summary>
        private static DateTime Monday => DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));

        /// <summary>The appointments the schedule shows under a day's label.</summary>
        private static string[] Day(string screen, DateTime day)
        {
            // Drops a leading number and its space from each line so lines compare by kind and
            // text alone, e.g. '12 button X' becomes 'button X'.
            var lines = screen.Split('\n').Select(l => Regex.Replace(l, @"^\s*\d+ ", "").Trim()).ToList();
            // The label is built with the current culture's day and month names, as the schedule
            // is expected to show them.
            var i = lines.IndexOf("label  " + day.ToString("dddd d MMMM"));
            Assert.True(i >= 0, "no day " + day.ToString("d") + " in\n" + screen);
            // Takes the button lines right after the label up to the first line of another kind,
            // and strips the 7-character 'button ' prefix to leave 'HH:mm-HH:mm title'. A day with
            // no appointment gives an empty array.
            return lines.Skip(i + 1).TakeWhile(l => l.StartsWith("button ")).Select(l => l.Substring(7)).ToArray();
        }

        /// <summary>
        /// The week header the schedule is expected to show: Monday and Sunday in the culture's
        /// short date format.
        /// </summary>
        private static string Week(DateTime monday) => monday.ToString("d") + " - " + monday.AddDays(6).ToString("d");

        [Fact]
        public void HomeCountsTheScheduleShowsTheTasksOnTheirDaysAndAPickedTaskOpens()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech21");
                // Tasks 2101 to 2104 have status 0, hence four to do; 2100 has status 1.
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 4", "À synchroniser : 0");

                // Work recorded meanwhile: one item of each kind, a measurement file not confirmed, the done task unsent.
                using (var db = phone.Db())
                {
                    // These rows are written straight into the database, so only a fresh count on
                    // the home page can show them.
                    db.Insert(new ActionPhotoModel { Id_tache_trav = 2101 });
                    db.Insert(new ActionPlanModel { Id_tache_trav = 2101 });
                    db.Insert(new ActionEscaladeModel { Id_tache_trav = 2101 });
                    db.Insert(new ActionCommentModel { Id_tache_trav = 2101 });
                    db.Insert(new FichierMesureModel { Id_tache_trav = 2101, Statut = 1 });
                    db.Insert(new FichierMesureModel { Id_tache_trav = 2101, Statut = 0 });
                    // Marks the completed task 2100 as not synchronised so that it counts among
                    // the items to synchronise.
                    db.Execute("update actions set IsSynchronized = ? where Id_tache = ?", false, 2100);
                }
                // Back shows the login page, which leads to the home page again: it counts anew.
                phone.Send("back");
                // Tasks to do stay at 4 while the synchronisation count goes from 0 to 6 with the
                // changes above.
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 4", "À synchroniser : 6");

                phone.Tap("Planning");
                // Waiting for a task late in the week makes sure the days Day reads are already on
                // screen.
                var screen = phone.WaitFor("== PlaningView ==", Week(Monday), "Soudure PM 21");
                Assert.Empty(Day(screen, Monday));
                Assert.Equal(new[] { "09:00-11:00 Pose PB 21" }, Day(screen, Monday.AddDays(1)));
                // Task 2102 spans three days: its own start hour on the first and end hour on the
                // last, with 08:00-16:59 on the day between, so a day's slot ends at 16:59.
                Assert.Equal(new[] { "10:00-16:59 Tirage ZT 21" }, Day(screen, Monday.AddDays(2)));
                Assert.Equal(new[] { "08:00-16:59 Tirage ZT 21", "13:00-15:00 Soudure PM 21" }, Day(screen, Monday.AddDays(3)));
                // Task 2104 starts at 18:00, after that slot ends, so nothing of it shows on its
                // first day.
                Assert.Equal(new[] { "08:00-12:00 Tirage ZT 21" }, Day(screen, Monday.AddDays(4)));
                // Only the working hours between its two evenings.
                Assert.Equal(new[] { "08:00-16:59 Astreinte 21" }, Day(screen, Monday.AddDays(5)));
                Assert.Empty(Day(screen, Monday.AddDays(6)));
                Assert.DoesNotContain("Mesure PM 21", screen);

                // Any day of a task opens that task.
                phone.Tap("08:00-12:00 Tirage ZT 21");
                // A button from the last day of task 2102 leads to the same task screen as its
                // first day would, with Ouvrir and Fiche info.
                phone.WaitFor("== ActionPlaningSelected ==", "label  Tirage ZT 21", "Ouvrir", "Fiche info");
                phone.Tap("Ouvrir");
                phone.WaitFor("== ActionToSaveView ==", "PT-212");
                // Back from the task returns to the picked-task screen, not the schedule.
                phone.Send("back");
                phone.WaitFor("== ActionPlaningSelected ==");
                phone.Tap("Fiche info");
                // The info sheet shows the task's access number.
                phone.WaitFor("== FicheInfoView ==", "FCI-2102");
            }
        }

        [Fact]
        public void ScheduleKeepsToAWeekEitherSideAndATaskWithoutPbToDoIsRefused()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.Activate(api, "tech21");
                phone.Tap("Planning");
                phone.WaitFor("== PlaningView ==", Week(Monday));

                // A second step past either side is refused: stepping back then lands on this week.
                phone.Tap("button >");
                phone.WaitFor(Week(Monday.AddDays(7)));
                // The second forward step is refused, so the next back step goes from next week to
                // this one; the same holds going back.
                phone.Tap("button >");
                phone.Tap("button <");
                phone.WaitFor(Week(Monday), "Tirage ZT 21");
                phone.Tap("button <");
                phone.WaitFor(Week(Monday.AddDays(-7)));
                phone.Tap("button <");
                phone.Tap("button >");
                phone.WaitFor(Week(Monday), "Soudure PM 21");

                phone.Tap("Soudure PM 21");
                phone.WaitFor("== ActionPlaningSelected ==", "label  Soudure PM 21");
                // Task 2103's only PB is already realised, so opening it is refused with 215.
                phone.Tap("Ouvrir");
                phone.WaitFor("Echec affichage PB", "215– Anomalie dans l’affichage des PB. Veuillez contacter votre référent.");
                using (var db = phone.Db())
                {
                    // The exception row names the picked-task screen as its interface.
                    Assert.Contains(db.Table<DeviceExceptionModel>().ToList(), e => e.Code_ER == "0122" && e.Interface == "Tâche planning selectionnée");
                }
                phone.Tap("Ok");
                // After Ok the picked-task screen stays open.
                phone.WaitFor("== ActionPlaningSelected ==", "label  Soudure PM 21");
            }
        }

        [Fact]
        public void ScheduleAndListAreRefusedWithoutTasksAndToAWithdrawnUser()
        {
            // tech22 has no task; tech23 has one but user status 4, which the tests expect to
            // block access.
            const string data = @"{
  ""Users"": [ { ""Id_user"": 22, ""Login"": ""tech22"", ""Nom"": ""Blanc"", ""Prenom"": ""Eva"", ""Statut"": 1, ""MsgId"": 1 },
               { ""Id_user"": 23, ""Login"": ""tech23"", ""Nom"": ""Noir"", ""Prenom"": ""Tom"", ""Statut"": 4, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 2301, ""Id_tache_parent"": 230, ""Title"": ""Pose PB 23"", ""StartDate"": ""J+0 09:00"", ""EndDate"": ""J+0 11:00"",
        ""Statut_tache"": 0, ""Id_user_device"": 23, ""Localite"": ""Brest"" },
      ""PbTaches"": [ { ""Id"": 23011, ""IdTache"": 2301, ""IPON_PT"": ""PT-231"", ""IsRealised"": false, ""Ordre"": 1 } ] } ]
}";
            // Two phones in turn over one API, each activated with its own login.
            using (var api = new WebApi(data))
            {
                using (var phone = new Phone(api))
                {
                    phone.Activate(api, "tech22");
                    phone.WaitFor("== HomeView ==", "Tâches à réaliser : 0");
                    foreach (var button in new[] { "Planning", "Liste des tâches" })
                    {
                        phone.Tap(button);
                        // Without tasks, each button raises 103 and returns to the home page.
                        phone.WaitFor("Synchronisation", "103 – Vous n'avez pas d'actions en cours.");
                        phone.Tap("Ok");
                        phone.WaitFor("== HomeView ==");
                    }
                    using (var db = phone.Db())
                    {
                        // One exception per refused button, both logged against the home screen.
                        Assert.Equal(2, db.Table<DeviceExceptionModel>().ToList().Count(e => e.Code_ER == "0139" && e.Interface == "Accueil"));
                    }
                }
                using (var phone = new Phone(api))
                {
                    phone.Activate(api, "tech23");
                    // The withdrawn user's task is still counted on the home page; only the
                    // schedule and the list are refused, with 126.
                    phone.WaitFor("== HomeView ==", "Tâches à réaliser : 1");
                    foreach (var button in new[] { "Planning", "Liste des tâches" })
                    {
                        phone.Tap(button);
                        phone.WaitFor("Droits d’accès", "126 – Vos droits d’accès à VELTAREX Device ont été retirés.");
                        phone.Tap("Ok");
                        phone.WaitFor("== HomeView ==");
                    }
                }
            }
        }
    }
}
