/*
 * Drives activation end to end. Each test seeds a WebApi with the JSON users and tasks, starts a
 * Phone against it and types a login and code through Enter. It then reads back both sides: the
 * server's recorded calls and history through State(), and the phone's SQLite tables through Db().
 * A user's MsgId, Statut and Choices decide which message or choice popup the phone shows. Each
 * choice the phone sends back shows up in AppelsUser as login:choiceid.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 9: activating the phone with a login and an activation code (LoginViewModel.Login).</summary>
    public class ActivationTests
    {
        /// <summary>
        /// Alice (MsgId 1) activates at once. Bruno and chloe get a choice popup whose accepted
        /// choice maps to MsgId 1. Denis, emma and fanny are refused. Tasks 1–3 belong to user 7
        /// and task 4 to user 8, so alice's home counts the two tasks with Statut_tache 0, bruno's
        /// counts task 4 and chloe's counts none.
        /// </summary>
        const string Data = @"{
  ""Users"": [
    { ""Id_user"": 7, ""Login"": ""alice"", ""Statut"": 1, ""MsgId"": 1 },
    { ""Id_user"": 8, ""Login"": ""bruno"", ""Statut"": 1, ""MsgId"": 2, ""Choices"": { ""1"": { ""MsgId"": 1 } } },
    { ""Id_user"": 9, ""Login"": ""chloe"", ""Statut"": 1, ""MsgId"": 7, ""Choices"": { ""5"": { ""MsgId"": 1 } } },
    { ""Id_user"": 10, ""Login"": ""denis"", ""Statut"": 4, ""MsgId"": 4 },
    { ""Id_user"": 11, ""Login"": ""emma"", ""Statut"": 5, ""MsgId"": 5 },
    { ""Id_user"": 12, ""Login"": ""fanny"", ""Statut"": 0, ""MsgId"": 0 }
  ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 1, ""Title"": ""Pose PB"", ""StartDate"": ""J+0 08:00"", ""EndDate"": ""J+0 10:00"", ""Statut_tache"": 0, ""Id_user_device"": 7 },
      ""PbTaches"": [ { ""Id"": 11, ""IdTache"": 1, ""IPON_PT"": ""PT-11"" }, { ""Id"": 12, ""IdTache"": 1, ""IPON_PT"": ""PT-12"" } ] },
    { ""Tache"": { ""Id_tache"": 2, ""Title"": ""Tirage"", ""StartDate"": ""J+1 08:00"", ""EndDate"": ""J+1 10:00"", ""Statut_tache"": 0, ""Id_user_device"": 7 } },
    { ""Tache"": { ""Id_tache"": 3, ""Title"": ""Mesure"", ""StartDate"": ""J-2 08:00"", ""EndDate"": ""J-2 10:00"", ""Statut_tache"": 1, ""Id_user_device"": 7 } },
    { ""Tache"": { ""Id_tache"": 4, ""Title"": ""Autre"", ""StartDate"": ""J+0 08:00"", ""EndDate"": ""J+0 10:00"", ""Statut_tache"": 0, ""Id_user_device"": 8 } }
  ]
}";

        /// <summary>
        /// Fills and submits the login form; it is used again after each dismissed popup, so the
        /// same phone can try several logins in a row.
        /// </summary>
        static void Enter(Phone phone, string login, string code)
        {
            // Waiting for the login view first keeps the typing from landing on a popup that is
            // still closing.
            phone.WaitFor("== LoginView ==");
            phone.Type("[Login]", login);
            phone.Type("[Clé d'activation]", code);
            // Both fields must echo the typed values before Activer is tapped. The trailing \n
            // makes the match exact, so a field holding "alice2" does not satisfy a wait for
            // "alice", and an empty login waits for "[Login] \n".
            phone.WaitFor("[Login] " + login + "\n", "[Clé d'activation] " + code + "\n");
            phone.Tap("Activer");
        }

        /// <summary>
        /// Flattens the server's AppelsUser log into login:choiceid strings in call order; alice's
        /// single direct activation gives "alice:0".
        /// </summary>
        static string[] Calls(WebApi api) =>
            api.State()["AppelsUser"].Select(c => (string)c["loginuser"] + ":" + (int)c["choiceid"]).ToArray();

        [Fact]
        public void ActivationStoresTheUserAndOpensHomeWithTheDownloadedTasks()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                Enter(phone, "alice", api.Code);
                phone.WaitFor("Identification user", "315 – Votre VELTAREX Device est activé.");
                phone.Tap("Ok");
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 2");

                // The server state is read after activation, so the key and device id it holds for
                // alice are the ones the phone must have stored.
                var alice = api.State()["Users"].First(u => (string)u["Login"] == "alice");
                Assert.Equal(new[] { "alice:0" }, Calls(api));
                using (var db = phone.Db())
                {
                    var user = db.Table<UserModel>().Single();
                    Assert.Equal(7, user.Id_user);
                    Assert.Equal("alice", user.Login);
                    // The activation code typed on the phone is kept as the user's Password.
                    Assert.Equal(api.Code, user.Password);
                    Assert.StartsWith("alice_", user.Cle_activation);
                    Assert.Equal((string)alice["Cle_activation"], user.Cle_activation);
                    Assert.Equal((string)alice["Id_device"], user.Id_device);
                    Assert.True(user.Is_login);
                    // ToList reads the rows first; ordering by Id_tache makes the comparison
                    // independent of storage order.
                    var taches = db.Table<AppointmentSql>().ToList().OrderBy(t => t.Id_tache).ToList();
                    // Only user 7's tasks arrive: task 4 (user 8) is absent, and completed task 3
                    // is downloaded even though the home count is 2.
                    Assert.Equal(new[] { 1, 2, 3 }, taches.Select(t => t.Id_tache));
                    // The synchronised flag follows Statut_tache: 0, 0, 1 in the data gives false,
                    // false, true.
                    Assert.Equal(new[] { false, false, true }, taches.Select(t => t.IsSynchronized));
                    Assert.Equal(2, db.Table<PbTacheModel>().Count(p => p.IdTache == 1));
                }
            }
        }

        [Fact]
        public void ChoicePopupAAsksOnceConfirmedAndTheChosenIdActivates()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                Enter(phone, "bruno", api.Code);
                var screen = phone.WaitFor("== popup PopupChoicePage ==", "312 –", "Remplacer l'ancien mobile", "Garder aussi l'ancien mobile");
                // Confirmer stays disabled until one of the two options is chosen.
                Assert.Contains("Confirmer (disabled)", screen);
                // Cancelling the confirmation leaves the login page with nothing stored.
                phone.Choose("Remplacer");
                phone.Tap("Annuler");
                phone.WaitFor("== LoginView ==");
                Assert.Empty(phone.Db().Table<UserModel>().ToList());

                // The fields are still filled after Annuler, so tapping Activer alone sends a
                // second call with choice 0.
                phone.Tap("Activer");
                phone.WaitFor("312 –");
                phone.Choose("Remplacer");
                phone.Tap("Confirmer");
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 1");
                // Two calls with choice 0 (first popup, then the repeat after Annuler), then
                // choice 1 sent on Confirmer; Annuler itself adds no call.
                Assert.Equal(new[] { "bruno:0", "bruno:0", "bruno:1" }, Calls(api));
                Assert.Equal(8, phone.Db().Table<UserModel>().Single().Id_user);
            }
        }

        [Fact]
        public void ChoicePopupFRefusedOnlyInformsTheServerAndAcceptedActivates()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                Enter(phone, "chloe", api.Code);
                phone.WaitFor("316 –", "Activer VELTAREX sur ce mobile", "Ne pas activer VELTAREX sur ce mobile");
                // Choosing the refusal and confirming still contacts the server but ends on the
                // login page with nothing stored.
                phone.Choose("Ne pas activer");
                phone.Tap("Confirmer");
                phone.WaitFor("== LoginView ==");
                Assert.Empty(phone.Db().Table<UserModel>().ToList());

                phone.Tap("Activer");
                phone.WaitFor("316 –");
                phone.Choose("Activer VELTAREX sur ce mobile");
                phone.Tap("Confirmer");
                phone.WaitFor("== HomeView ==", "Tâches à réaliser : 0");
                // Refusing sends choice 6, which is not among chloe's Choices. Accepting sends 5,
                // which the data maps to MsgId 1, the same as alice's direct activation.
                Assert.Equal(new[] { "chloe:0", "chloe:6", "chloe:0", "chloe:5" }, Calls(api));
                Assert.Equal(9, phone.Db().Table<UserModel>().Single().Id_user);
            }
        }

        [Fact]
        public void NoNetworkEmptyLoginEmptyCodeAndAnotherClientsCodeAreRefusedBeforeAnyCall()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.WaitFor("== LoginView ==");
                // With the network off, the login is refused on the phone with 104 before any
                // request.
                phone.Send("set PHONE_NETWORK=off");
                Enter(phone, "alice", api.Code);
                phone.WaitFor("Transmission DATA", "104 –");
                phone.Tap("Ok");
                phone.Send("set PHONE_NETWORK=on");

                // Each refusal below is dismissed with Ok, so the next Enter finds the login view
                // again.
                Enter(phone, "", api.Code);
                phone.WaitFor("Identification refusée", "102 –");
                phone.Tap("Ok");

                Enter(phone, "alice", "");
                phone.WaitFor("Problème d’activation", "101 –");
                phone.Tap("Ok");

                // DEV01t00 belongs to the client NORTHWIRE, not to this build's client.
                Enter(phone, "alice", "tE0V-0D01");
                phone.WaitFor("Identification refusée", "102 –");
                phone.Tap("Ok");
                phone.WaitFor("== LoginView ==");

                // Four refused attempts leave four phone codes in attempt order. AppelsUser stays
                // empty because none of them reached the server.
                Assert.Equal(new[] { "0142", "0136", "0143", "0137" }, phone.Codes());
                Assert.Empty(Calls(api));
                Assert.Empty(phone.Db().Table<UserModel>().ToList());
            }
        }

        [Fact]
        public void ServerRefusalsShowTheirMessagesLogHistoryAndStoreNoUser()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                // "inconnu" is not among the seeded Users.
                Enter(phone, "inconnu", api.Code);
                phone.WaitFor("Identification refusée", "102 –");
                phone.Tap("Ok");
                Enter(phone, "fanny", api.Code);
                phone.WaitFor("Identification refusée", "102 –");
                phone.Tap("Ok");
                Enter(phone, "denis", api.Code);
                phone.WaitFor("Droits d’accès", "126 –");
                phone.Tap("Ok");
                Enter(phone, "emma", api.Code);
                phone.WaitFor("Droits d’accès", "127 –");
                phone.Tap("Ok");

                var state = api.State();
                Assert.Equal(new[] { "inconnu:0", "fanny:0", "denis:0", "emma:0" }, Calls(api));
                // Only the two access-right refusals, denis (10) and emma (11), leave a server
                // history entry.
                Assert.Equal(new[] { "10:0206", "11:0207" }, state["Historiques"].Select(h => (int)h["Id_user"] + ":" + (string)h["Code_action"]));

                // The web API does not answer: 107.
                api.Dispose();
                Enter(phone, "alice", api.Code);
                phone.WaitFor("Echec envoi infos", "107 –");

                // Only three phone codes come from five attempts, in attempt order; denis and emma
                // add none here, their refusals being logged on the server instead.
                Assert.Equal(new[] { "0136", "0136", "0135" }, phone.Codes());
                Assert.Empty(phone.Db().Table<UserModel>().ToList());
            }
        }
    }
}
