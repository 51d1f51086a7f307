/*
 * Exercises a task's three attachment tabs (comments, escalations and measurement files) through a
 * Phone driven against a WebApi seeded with one completed and one pending task. Each test opens a
 * tab and feeds it input through Type and Send. PHONE_* settings switch the USB key, file chooser,
 * GPS and refused permissions. The tests check the numbered popups, then save or cancel and verify
 * the SQLite rows, the task's attachment counters, the stored file copies and the logged codes.
 * File rows are written as soon as a file is picked and are removed again when the tab is
 * cancelled.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 16: comments, escalations and measurement files from a USB key (jobs J17, J18, J19).</summary>
    public class CommentEscaladeFileTests
    {
        // A completed, synchronised task (1000, PB PT-0000) and a task to do (1001, PBs PT-0001/PT-0002).
        private const string Data = @"{
  ""Version"": { ""Id"": 1, ""Id_version"": 1, ""Version"": ""1.0"", ""Date_version"": ""2024-01-01T00:00:00"", ""Hors_Ligne"": false },
  ""Users"": [ { ""Id_user"": 1, ""Login"": ""tech1"", ""Nom"": ""Martin"", ""Prenom"": ""Paul"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 1000, ""Id_tache_parent"": 100, ""Title"": ""Pose boîtier PB 2"", ""Nature_tache"": ""Pose"", ""StartDate"": ""S+0 08:00"",
        ""EndDate"": ""S+0 10:00"", ""DateDebutZT"": ""S+0 08:00"", ""DateFinZT"": ""S+0 12:00"", ""Statut_tache"": 1, ""Id_user_device"": 1,
        ""DateSynchro"": ""S+0 10:30"", ""DateRealisation"": ""S+0 10:00"", ""Localite"": ""Paris"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 5000, ""IdTache"": 1000, ""IPON_PT"": ""PT-0000"", ""IsRealised"": true, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 1001, ""Id_tache_parent"": 100, ""Title"": ""Raccordement PA 12"", ""Nature_tache"": ""Raccordement"", ""StartDate"": ""J+0 08:00"",
        ""EndDate"": ""J+0 12:00"", ""DateDebutZT"": ""J+0 08:00"", ""DateFinZT"": ""J+0 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 1,
        ""Localite"": ""Paris"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 5001, ""IdTache"": 1001, ""IPON_PT"": ""PT-0001"", ""IsRealised"": false, ""Ordre"": 1 },
                    { ""Id"": 5002, ""IdTache"": 1001, ""IPON_PT"": ""PT-0002"", ""IsRealised"": false, ""Ordre"": 2 } ] } ]
}";

        [Fact]
        public void CommentEscalationAndUsbFilesOnACompletedTaskAreStoredAndCounted()
        {
            // A fresh folder stands for the USB key: a text measurement, a binary trace whose
            // bytes are later compared with the stored copy, and a PDF that the pickers refuse.
            var usb = Paths.NewFolder();
            File.WriteAllText(Path.Combine(usb, "mesure1.txt"), "longueur 1250 m");
            File.WriteAllBytes(Path.Combine(usb, "trace1.sor"), new byte[] { 0x4D, 0x61, 0x70, 0x00, 0x01, 0x02 });
            File.WriteAllText(Path.Combine(usb, "doc.pdf"), "%PDF-1.4");
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                // The first opening takes the WebApi and login; later reopenings on the same phone
                // pass only the title.
                phone.OpenCompletedTask(api, "tech1", "Pose boîtier PB 2");
                phone.Tap("comments.png");
                phone.WaitFor("Type commentaire");
                // An identifier typed under PA is dropped when the type becomes PB, which needs its PB.
                phone.Type("(1 PB |", "PA");
                phone.WaitFor("Identifiant PA");
                // The text is sent to the editor found after the "Identifiant PA" label.
                phone.Send(phone.After("Identifiant PA", "editor") + " PA-5");
                phone.WaitFor("PA-5");
                phone.Type("(1 PB |", "PB");
                // Switching the type to PB shows the PB picker with task 1000's single PB,
                // PT-0000.
                phone.WaitFor("(1 PT-0000)");
                phone.Type("editor", "Boitier fissure");
                phone.WaitFor("Boitier fissure");
                phone.Tap("Enregistrer");
                // Type PB with no PB picked is refused with 106; the PA-5 typed earlier does not
                // satisfy it.
                phone.WaitFor("106");
                phone.ClosePopup();
                phone.Type("(1 PT-0000)", "PT-0000");
                phone.WaitFor("= PT-0000");
                phone.Save();
                // One saved action makes the to-synchronise count 1.
                phone.WaitFor("À synchroniser : 1");

                phone.OpenCompletedTask("Pose boîtier PB 2");
                phone.Tap("attention.png");
                phone.WaitFor("Type escalade");
                // The escalation stays of type PA, so its identifier PA-77 is kept, unlike the
                // comment's PA-5.
                phone.Type("(1 PB |", "PA");
                phone.WaitFor("Identifiant PA");
                phone.Send(phone.After("Identifiant PA", "editor") + " PA-77");
                phone.Send(phone.After("Commentaire", "editor") + " Acces bloque");
                phone.WaitFor("PA-77", "Acces bloque");
                phone.Save();
                phone.WaitFor("À synchroniser : 2");

                phone.OpenCompletedTask("Pose boîtier PB 2");
                phone.Tap("MesureIconDesabled.png");
                phone.WaitFor("Fichier texte");
                phone.Type("(1 PT-0000)", "PT-0000");
                phone.WaitFor("= PT-0000");
                // A PB is chosen but no USB key is present yet, so the text picker answers 113.
                phone.Send(phone.After("Fichier texte", "tap"));
                phone.WaitFor("113 - Clé USB non détectée");
                phone.ClosePopup();

                phone.Send("set PHONE_USB=KINGSTON");
                // The chooser setting makes the next pick return mesure1.txt.
                phone.Send("set PHONE_CHOOSER=" + Path.Combine(usb, "mesure1.txt"));
                phone.Send(phone.After("Fichier texte", "tap"));
                // Counts are (optical, text): no .sor file yet, one text file.
                WaitCounts(phone, 0, 1);
                // Two paths joined by ';' act as a multi-select. The .sor is accepted, and the PDF
                // is refused with 117 naming doc.pdf, so the counts become 1/1.
                phone.Send("set PHONE_CHOOSER=" + Path.Combine(usb, "trace1.sor") + ";" + Path.Combine(usb, "doc.pdf"));
                phone.Send(phone.After("Mesures optiques", "tap"));
                phone.WaitFor("117", "doc.pdf", "n’est pas un fichier sor");
                phone.ClosePopup();
                WaitCounts(phone, 1, 1);
                phone.Save();
                // 4 = one comment + one escalation + two files.
                phone.WaitFor("À synchroniser : 4");

                using (var db = phone.Db())
                {
                    var comment = db.Table<ActionCommentModel>().Single();
                    // The identifier typed under PA was dropped when the type became PB; ?? ""
                    // lets either null or empty pass.
                    Assert.Equal(("PB", "PT-0000", "Boitier fissure", 1000, ""), (comment.Type_comment, comment.PB, comment.Comment, comment.Id_tache_trav, comment.id_Technique ?? ""));
                    Assert.Equal("48.8566", comment.Latitude);
                    var escalade = db.Table<ActionEscaladeModel>().Single();
                    Assert.Equal(("PA", "PA-77", "Acces bloque", 1000), (escalade.Type_escalade, escalade.id_Technique, escalade.Comment, escalade.Id_tache_trav));
                    var files = db.Table<FichierMesureModel>().OrderBy(f => f.Libelle_fichier).ToList();
                    Assert.Equal(new[] { "mesure1.txt", "trace1.sor" }, files.Select(f => f.Libelle_fichier));
                    // Both files carry status 1 and the PB chosen in the tab.
                    Assert.All(files, f => Assert.Equal((1, "PT-0000"), (f.Statut, f.PB)));
                    foreach (var f in files)
                    {
                        // Each stored copy is found by Nom_fichier anywhere under the phone's
                        // storage; Single requires exactly one copy.
                        var stored = Directory.GetFiles(phone.Storage, f.Nom_fichier, SearchOption.AllDirectories).Single();
                        Assert.EndsWith(Path.Combine("MesureFiles", f.Nom_fichier), stored);
                        // The copy sits in a MesureFiles folder and is byte-identical to the USB
                        // source named by Libelle_fichier.
                        Assert.Equal(File.ReadAllBytes(Path.Combine(usb, f.Libelle_fichier)), File.ReadAllBytes(stored));
                    }
                    var task = db.Table<AppointmentSql>().Single(t => t.Id_tache == 1000);
                    // The task's counters match the rows: 1 comment, 1 escalation, 2 files.
                    Assert.Equal((1, 1, 2), (task.ActionCommentaireCount, task.ActionEscaladeCount, task.ActionFilesCount));
                }

                // PT-0000 now has its files; a field PB picked after it has none.
                phone.OpenCompletedTask("Pose boîtier PB 2");
                phone.Tap("MesureIconDesabled.png");
                phone.WaitFor("Fichier texte");
                foreach (var pb in new[] { "PB-X", "PB-Y" })
                {
                    // AddPb adds field PBs that are not in the server data.
                    phone.AddPb(pb);
                    phone.WaitFor("= " + pb);
                }
                // No closing parenthesis: the picker now lists PT-0000, PB-X and PB-Y.
                phone.Type("(1 PT-0000", "PT-0000");
                WaitCounts(phone, 1, 1);
                // cancel.png opens a popup of the added PBs; tapping PB-X removes it, leaving
                // PT-0000 and PB-Y.
                phone.Tap("cancel.png");
                phone.WaitFor("== popup PopupPbDevicePage", "PB-X");
                phone.Tap("PB-X");
                phone.WaitFor("(1 PT-0000 | 2 PB-Y)");
                phone.Type("(1 PT-0000", "PB-Y");
                phone.WaitFor("= PB-Y");
                // PB-Y has no saved files, so both counts fall to 0.
                WaitCounts(phone, 0, 0);
                phone.Tap("Enregistrer");
                // Nothing is picked for PB-Y, so saving is refused with 106.
                phone.WaitFor("106");
            }
        }

        [Fact]
        public void CommentIsRefusedWhenIncompleteOrWithoutLocationRight_GpsOffStillSaves_CancelStoresNothing()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                phone.OpenCompletedTask(api, "tech1", "Pose boîtier PB 2");
                phone.Tap("comments.png");
                phone.WaitFor("Type commentaire");
                phone.Tap("Enregistrer");
                // An untouched form is refused with 106.
                phone.WaitFor("106");
                phone.ClosePopup();

                // A PA comment needs its identifier.
                phone.Type("(1 PB |", "PA");
                phone.WaitFor("Identifiant PA");
                phone.Send(phone.After("Commentaire", "editor") + " Poteau penche");
                phone.WaitFor("Poteau penche");
                // A PA comment with text but no identifier is still refused.
                phone.Tap("Enregistrer");
                phone.WaitFor("106");
                phone.ClosePopup();

                phone.Send(phone.After("Identifiant PA", "editor") + " PA-12");
                phone.WaitFor("PA-12");
                // Refusing the location permission blocks the save with 108.
                phone.Send("set PHONE_REFUSE=Location");
                phone.Tap("Enregistrer");
                phone.WaitFor("108");
                phone.ClosePopup();

                phone.Send("set PHONE_REFUSE=");
                phone.Send("set PHONE_GPS=off");
                // With the permission back but GPS off, 105 is only a notice: after Ok the save
                // completes and the count reaches 1.
                phone.Tap("Enregistrer");
                phone.WaitFor("105");
                phone.Tap("button Ok");
                phone.Save(confirmOnly: true);
                phone.WaitFor("À synchroniser : 1");

                phone.OpenCompletedTask("Pose boîtier PB 2");
                phone.Tap("comments.png");
                phone.WaitFor("Type commentaire");
                phone.Tap("button Annuler");
                // Cancelling asks for confirmation (302) and returns to the completed list; the
                // count stays 1, so the cancelled form stored nothing.
                phone.WaitFor("302");
                phone.Tap("button Confirmer");
                phone.WaitFor("== ActionsListSavedView", "À synchroniser : 1");

                using (var db = phone.Db())
                {
                    var comment = db.Table<ActionCommentModel>().Single();
                    Assert.Equal(("PA", "PA-12", "Poteau penche"), (comment.Type_comment, comment.id_Technique, comment.Comment));
                    var codes = phone.Codes();
                    // The four codes are compared sorted, so only which codes were logged matters,
                    // not their order.
                    Assert.Equal(new[] { "0144", "0145", "0146", "0146" }, codes.OrderBy(c => c));
                    Assert.Equal(1, db.Table<AppointmentSql>().Single(t => t.Id_tache == 1000).ActionCommentaireCount);
                }
            }
        }

        [Fact]
        public void EscalationFromHomeShowsPhotoAndEscaladeOnly_PbIsNotRequired_IdIs_SaveAndCancelLeadToTheList()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api))
            {
                // The Escalade button on the home view lists pending tasks; task 1001 is the
                // pending one.
                phone.Activate(api, "tech1");
                phone.Tap("Escalade");
                phone.WaitFor("== ActionsListView", "Raccordement PA 12");
                phone.Tap("Raccordement PA 12");
                var screen = phone.WaitFor("== ActionSavedView ==", "attention.png");
                // For a pending task, the comment, measurement and agenda icons are absent and
                // only the escalation icon is asserted present.
                Assert.DoesNotContain("comments.png", screen);
                Assert.DoesNotContain("MesureIconDesabled.png", screen);
                Assert.DoesNotContain("agenda.png", screen);

                phone.Tap("attention.png");
                phone.WaitFor("Type escalade");
                phone.Type("(1 PB |", "Poteau");
                // Type Poteau brings an "Identifiant technique" field; leaving it empty makes the
                // save fail with 106.
                phone.WaitFor("Identifiant technique");
                phone.Send(phone.After("Commentaire", "editor") + " Poteau casse");
                phone.WaitFor("Poteau casse");
                phone.Tap("Enregistrer");
                phone.WaitFor("106");
                phone.ClosePopup();

                // PB type: the PB picker is shown but may stay empty.
                phone.Type("(1 PB |", "PB");
                phone.WaitFor("(1 PT-0001 | 2 PT-0002)");
                // Unlike a comment, an escalation of type PB saves with no PB picked.
                phone.Save();
                phone.WaitFor("== ActionsListView", "À synchroniser : 1");

                phone.Tap("Raccordement PA 12");
                phone.WaitFor("== ActionSavedView ==");
                phone.Tap("attention.png");
                phone.WaitFor("Type escalade");
                // Cancelling here goes back to the pending list instead of the completed one.
                phone.Tap("button Annuler");
                phone.WaitFor("302");
                phone.Tap("button Confirmer");
                phone.WaitFor("== ActionsListView", "Raccordement PA 12");

                using (var db = phone.Db())
                {
                    var escalade = db.Table<ActionEscaladeModel>().Single();
                    // PB is null or empty, since none was picked.
                    Assert.Equal(("PB", "", "Poteau casse", 1001), (escalade.Type_escalade, escalade.PB ?? "", escalade.Comment, escalade.Id_tache_trav));
                    Assert.Equal(1, db.Table<AppointmentSql>().Single(t => t.Id_tache == 1001).ActionEscaladeCount);
                }
            }
        }

        [Fact]
        public void FilePickNeedsPbAndStorageRight_WrongAndRepeatedFilesAreRefused_CancelDropsUnsavedRows()
        {
            var usb = Paths.NewFolder();
            File.WriteAllText(Path.Combine(usb, "rapport.pdf"), "%PDF-1.4");
            File.WriteAllText(Path.Combine(usb, "m1.txt"), "mesure");
            File.WriteAllText(Path.Combine(usb, "m2.txt"), "mesure 2");
            File.WriteAllBytes(Path.Combine(usb, "t1.sor"), new byte[] { 1, 2, 3 });
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api, null, "PHONE_USB=KEY"))
            {
                phone.OpenCompletedTask(api, "tech1", "Pose boîtier PB 2");
                phone.Tap("MesureIconDesabled.png");
                phone.WaitFor("Fichier texte");
                // No PB is chosen yet, so the picker answers 112.
                phone.Send(phone.After("Fichier texte", "tap"));
                phone.WaitFor("112");
                phone.ClosePopup();

                phone.Type("(1 PT-0000)", "PT-0000");
                phone.WaitFor("= PT-0000");
                // Refusing the storage permission blocks the pick with 110.
                phone.Send("set PHONE_REFUSE=Storage");
                phone.Send(phone.After("Fichier texte", "tap"));
                phone.WaitFor("110");
                phone.ClosePopup();

                phone.Send("set PHONE_REFUSE=");
                phone.Send("set PHONE_CHOOSER=" + Path.Combine(usb, "rapport.pdf"));
                phone.Send(phone.After("Fichier texte", "tap"));
                // A PDF in the text picker is refused with 117 naming the file, and no row is
                // added.
                phone.WaitFor("117", "rapport.pdf", "n’est pas un fichier texte");
                phone.ClosePopup();
                WaitCounts(phone, 0, 0);
                phone.Tap("Enregistrer");
                // With no file picked, saving is refused with 106.
                phone.WaitFor("106");
                phone.ClosePopup();

                phone.Send("set PHONE_CHOOSER=" + Path.Combine(usb, "m1.txt"));
                phone.Send(phone.After("Fichier texte", "tap"));
                // The first pick of m1.txt adds one text file.
                WaitCounts(phone, 0, 1);
                // The same file again: keep the selection (Annuler at 311), then it is already selected.
                phone.Send(phone.After("Fichier texte", "tap"));
                phone.WaitFor("311");
                phone.Tap("button Annuler");
                phone.WaitFor("115", "m1.txt", "déjà sélectionné");
                phone.ClosePopup();
                WaitCounts(phone, 0, 1);
                // Kept, then another file: only that one is added.
                phone.Send("set PHONE_CHOOSER=" + Path.Combine(usb, "m2.txt"));
                phone.Send(phone.After("Fichier texte", "tap"));
                phone.WaitFor("311");
                phone.Tap("button Annuler");
                // After Annuler at 311, the new file m2.txt is added, so there are two text files.
                WaitCounts(phone, 0, 2);

                phone.Send("set PHONE_CHOOSER=" + Path.Combine(usb, "t1.sor"));
                phone.Send(phone.After("Mesures optiques", "tap"));
                // A .sor file goes through the optical picker; repeating it gives the same 311/115
                // sequence as the text files.
                WaitCounts(phone, 1, 2);
                phone.Send(phone.After("Mesures optiques", "tap"));
                phone.WaitFor("311");
                phone.Tap("button Annuler");
                phone.WaitFor("115", "t1.sor");
                phone.ClosePopup();
                WaitCounts(phone, 1, 2);
                using (var db = phone.Db())
                {
                    // The rows are already in the database before any save.
                    Assert.Equal(new[] { "m1.txt", "m2.txt", "t1.sor" }, db.Table<FichierMesureModel>().ToList().Select(f => f.Libelle_fichier).OrderBy(n => n));
                }
                phone.Tap("button Annuler");
                phone.WaitFor("302");
                phone.Tap("button Confirmer");
                // Confirming the cancel drops the unsaved rows, so nothing is left to synchronise.
                phone.WaitFor("== ActionsListSavedView", "À synchroniser : 0");

                using (var db = phone.Db())
                {
                    Assert.Empty(db.Table<FichierMesureModel>().ToList());
                    var codes = phone.Codes();
                    // Nine codes are logged over the refusals and repeats, compared sorted.
                    Assert.Equal(new[] { "0111", "0111", "0113", "0135", "0146", "0149", "0152", "0152", "0152" }, codes.OrderBy(c => c));
                    Assert.Equal(0, db.Table<AppointmentSql>().Single(t => t.Id_tache == 1000).ActionFilesCount);
                }
                // Cancelling also deletes the copied files from the phone's storage.
                Assert.Empty(Directory.GetFiles(phone.Storage, "*_MES.*", SearchOption.AllDirectories));
            }
        }

        /// <summary>Waits until the Fichier tab shows these counts (Mesures optiques, Fichier texte).</summary>
        private static void WaitCounts(Phone phone, int sor, int txt)
        {
            // For each heading, the lazy [\s\S]*? reaches the first QuantityIcon.png after it and
            // reads the count on its label line. The \s*\n after the count keeps 1 from matching
            // 12. WaitCounts(phone, 1, 2) requires "... label 1" under Mesures optiques and "...
            // label 2" under Fichier texte.
            var pattern = @"Mesures optiques[\s\S]*?QuantityIcon\.png\s*\n\s*\d+ label\s+" + sor + @"\s*\n[\s\S]*?Fichier texte[\s\S]*?QuantityIcon\.png\s*\n\s*\d+ label\s+" + txt + @"\s*\n";
            // While a popup is shown the screen is replaced by "", so counts visible behind a
            // popup never satisfy the wait.
            phone.WaitUntil(() => Regex.IsMatch(phone.Screen.Contains("== popup") ? "" : phone.Screen, pattern), $"Counts {sor}/{txt} not shown");
        }
    }
}
