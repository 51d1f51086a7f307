/*
 * Drives a Phone, built over a WebApi seeded with the JSON below, through the photo and plan tabs
 * of a task. It then checks the files written under Pictures and the rows left in the phone's
 * database. Each test starts a Phone whose camera returns a generated JPEG and whose GPS gives a
 * fixed position. The test then steps through taps, typing and waits on screen text, and each
 * WaitFor keeps the next step from running before the screen is ready. The private helpers fill a
 * form, take pictures, force a save failure by blocking the Pictures folder, and read the image
 * size and EXIF GPS back with Magick.NET.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ImageMagick;
using VELTAREX.Models;
using Xunit;

namespace VELTAREX.Tests
{
    /// <summary>Issue 15: photos and plans attached to a task, field PBs declared or removed (jobs J14, J15, J16, J20).</summary>
    public class PhotoPlanTests
    {
        // A completed, synchronised task (1000, PB PT-0000) and a task to do (1001, PB PT-0001).
        private const string Data = @"{
  ""Version"": { ""Id"": 1, ""Id_version"": 1, ""Version"": ""1.0"", ""Date_version"": ""2024-01-01T00:00:00"", ""Hors_Ligne"": false },
  ""Users"": [ { ""Id_user"": 1, ""Login"": ""tech1"", ""Nom"": ""Martin"", ""Prenom"": ""Paul"", ""Statut"": 1, ""MsgId"": 1 } ],
  ""Taches"": [
    { ""Tache"": { ""Id_tache"": 1000, ""Id_tache_parent"": 100, ""Title"": ""Pose boîtier PB 2"", ""Nature_tache"": ""Pose"", ""StartDate"": ""S+0 08:00"",
        ""EndDate"": ""S+0 10:00"", ""DateDebutZT"": ""S+0 08:00"", ""DateFinZT"": ""S+0 12:00"", ""Statut_tache"": 1, ""Id_user_device"": 1,
        ""DateSynchro"": ""S+0 10:30"", ""DateRealisation"": ""S+0 10:00"", ""Adresse"": ""12 rue de Rivoli"", ""Localite"": ""Paris"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 5000, ""IdTache"": 1000, ""IPON_PT"": ""PT-0000"", ""IsRealised"": true, ""Ordre"": 1 } ] },
    { ""Tache"": { ""Id_tache"": 1001, ""Id_tache_parent"": 100, ""Title"": ""Raccordement PA 12"", ""Nature_tache"": ""Raccordement"", ""StartDate"": ""J+0 08:00"",
        ""EndDate"": ""J+0 12:00"", ""DateDebutZT"": ""J+0 08:00"", ""DateFinZT"": ""J+0 17:00"", ""Statut_tache"": 0, ""Id_user_device"": 1,
        ""Adresse"": ""10 rue de Rivoli"", ""Localite"": ""Paris"", ""Type_tache"": 1 },
      ""PbTaches"": [ { ""Id"": 5001, ""IdTache"": 1001, ""IPON_PT"": ""PT-0001"", ""IsRealised"": false, ""Ordre"": 1 } ] } ]
}";

        /// <summary>
        /// Passed to Phone as a setting line; its first two values are the latitude and longitude
        /// the tests expect back in the database rows and in the pictures' EXIF.
        /// </summary>
        private const string Gps = "PHONE_GPS=45.764,4.8357,170";

        [Fact]
        public void TwoPhotosOfACompletedTaskAreSavedResizedWithGpsAndCounted_AFieldPbIsAddedAndRemoved()
        {
            // The camera returns a 2400 by 1600 JPEG, and saved photos are expected at 1000 by
            // 666. The longer side becomes 1000 and the other keeps the ratio: 1600 × 1000 / 2400
            // = 666.67, dropped to 666.
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api, null, "PHONE_CAMERA=" + Camera(2400, 1600), Gps))
            {
                phone.OpenCompletedTask(api, "tech1", "Pose boîtier PB 2", "Type photo");
                phone.WaitFor("Type photo");
                // Choosing type PB fills the PB picker with the task's own PB PT-0000 as its only
                // entry, before any field PB is declared.
                phone.Type("(1 PB |", "PB");
                phone.WaitFor("(1 PT-0000)");
                phone.AddPb("PB-TERRAIN-1");
                phone.WaitFor("= PB-TERRAIN-1", "cancel.png");
                // Adding the same identifier a second time is refused with popup 125, so the
                // picker below lists each field PB once.
                phone.AddPb("PB-TERRAIN-1");
                phone.WaitFor("125 – ID PB déjà existant");
                phone.ClosePopup();
                phone.AddPb("PB-TERRAIN-2");
                phone.WaitFor("(1 PT-0000 | 2 PB-TERRAIN-1 | 3 PB-TERRAIN-2)");
                // The cancel icon opens a popup listing the field PBs; tapping one removes it, and
                // the picker is then expected to renumber to PT-0000 and PB-TERRAIN-2.
                phone.Tap("cancel.png");
                phone.WaitFor("== popup PopupPbDevicePage", "PB-TERRAIN-1", "PB-TERRAIN-2");
                phone.Tap("PB-TERRAIN-1");
                phone.WaitFor("(1 PT-0000 | 2 PB-TERRAIN-2)");
                phone.Type("(1 PT-0000", "PB-TERRAIN-2");
                phone.WaitFor("= PB-TERRAIN-2");

                TakePhoto(phone, 1);
                Thread.Sleep(1100); // the pictures are named to the second
                TakePhoto(phone, 2);
                // The PB and both pictures are set but the comment is still empty, so this first
                // save stops at popup 106.
                phone.Tap("Enregistrer");
                phone.WaitFor("106 – Les informations sont incomplètes.");
                phone.ClosePopup();
                phone.Type("editor", "Boitier pose");
                phone.WaitFor("Boitier pose");
                phone.Save();
                phone.WaitFor("== ActionsListSavedView", "À synchroniser : 2");

                // Searched recursively because the pictures sit in a Pictures folder below the
                // storage root, which CheckPicture also asserts.
                var files = Directory.GetFiles(phone.Storage, "*_PHO.jpg", SearchOption.AllDirectories);
                Assert.Equal(2, files.Length);
                Assert.All(files, f => CheckPicture(f, 1000, 666));
                using (var db = phone.Db())
                {
                    var photos = db.Table<ActionPhotoModel>().ToList();
                    Assert.Equal(files.Select(Path.GetFileName).OrderBy(n => n), photos.Select(p => p.Nom_photo).OrderBy(n => n));
                    // Every photo row carries the form's type, PB and comment, the task id, status
                    // 1 and the GPS fix as strings matching the Gps setting.
                    Assert.All(photos, p => Assert.Equal(("PB", "PB-TERRAIN-2", "Boitier pose", 1000, 1, "45.764", "4.8357"),
                        (p.Type_photo, p.PB, p.Comment, p.Id_tache_trav, p.Statut, p.Latitude, p.Longitude)));
                    // Only the surviving field PB is kept as a device row; the removed
                    // PB-TERRAIN-1 leaves no row.
                    var pb = db.Table<PbTacheDeviceModel>().Single();
                    Assert.Equal(("PB-TERRAIN-2", 1000, 1), (pb.ID_PB, pb.IdTache, pb.Statut));
                    Assert.Empty(db.Table<LibellePhotoModel>().ToList());
                    // The task row's photo counter matches the two saved files.
                    Assert.Equal(2, db.Table<AppointmentSql>().Single(t => t.Id_tache == 1000).ActionPhotoCount);
                }
            }
        }

        [Fact]
        public void PlansNeedTheLocationRight_WithTheGpsOffThe105PopupLeadsToASaveWithTheLastFix()
        {
            // Plans come from a portrait 1500 by 2250 picture and are expected back at 666 by
            // 1000, since 1500 × 1000 / 2250 = 666.67.
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api, null, "PHONE_CAMERA=" + Camera(1500, 2250), Gps))
            {
                phone.OpenCompletedTask(api, "tech1", "Pose boîtier PB 2", "Type photo");
                FillPlan(phone, "PA-77");
                // With location permission refused, the save stops at 108. The refusal is then
                // cleared so that the next save of the same form goes through.
                phone.Send("set PHONE_REFUSE=Location");
                phone.Tap("Enregistrer");
                phone.WaitFor("108-VELTAREX Device n'a pas le droit d'accéder au GPS");
                phone.ClosePopup();
                phone.Send("set PHONE_REFUSE=");
                phone.Save();
                phone.WaitFor("== ActionsListSavedView", "À synchroniser : 1");

                // This overload reopens the task within the session already activated, without the
                // API and login.
                phone.OpenCompletedTask("Pose boîtier PB 2", "Type photo");
                FillPlan(phone, "PA-78");
                // With the GPS switched off the save raises 105; after Ok the save only needs
                // confirming, and the assertions below expect this second plan to hold the same
                // coordinates as the first.
                phone.Send("set PHONE_GPS=off");
                phone.Tap("Enregistrer");
                phone.WaitFor("105 – VELTAREX ne peut pas accéder à votre position GPS.");
                phone.Tap("button Ok");
                phone.Save(confirmOnly: true);
                phone.WaitFor("== ActionsListSavedView", "À synchroniser : 2");

                var files = Directory.GetFiles(phone.Storage, "*_PLA.jpg", SearchOption.AllDirectories);
                Assert.Equal(2, files.Length);
                // Both plan files must carry the earlier fix in their EXIF, even the one saved
                // with the GPS off.
                Assert.All(files, f => CheckPicture(f, 666, 1000));
                using (var db = phone.Db())
                {
                    // Ordering by identifier makes the PA-77 and PA-78 pair comparable whatever
                    // the insertion order.
                    var plans = db.Table<ActionPlanModel>().OrderBy(p => p.Id_technique).ToList();
                    Assert.Equal(new[] { "PA-77", "PA-78" }, plans.Select(p => p.Id_technique));
                    Assert.Equal(files.Select(Path.GetFileName).OrderBy(n => n), plans.Select(p => p.Nom_photo_plan).OrderBy(n => n));
                    Assert.All(plans, p => Assert.Equal(("PA", "Plan " + p.Id_technique, 1000, "45.764", "4.8357"),
                        (p.Type_plan, p.Comment, p.Id_tache_trav, p.Latitude, p.Longitude)));
                    Assert.Equal(2, db.Table<AppointmentSql>().Single(t => t.Id_tache == 1000).ActionPlanCount);
                    // The plan tab writes no photo rows.
                    Assert.Empty(db.Table<ActionPhotoModel>().ToList());
                    var codes = phone.Codes();
                    Assert.Contains("0144", codes); // 108
                    Assert.Contains("0145", codes); // 105
                }
            }
        }

        [Fact]
        public void InEscalationModeOnlyPhotoAndEscaladeShow_RefusalsAndAnUnreadablePictureStopTheCamera_CancelKeepsNothing()
        {
            // A text file with a .jpg name serves as a picture the camera returns but that cannot
            // be read; the flow below expects it to end in 211.
            var broken = Path.Combine(Paths.NewFolder(), "broken.jpg");
            File.WriteAllText(broken, "not a picture");
            // The phone starts with camera permission refused, so the first tap on the photo icon
            // fails before the broken file is read.
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api, null, "PHONE_CAMERA=" + broken, "PHONE_REFUSE=Camera", Gps))
            {
                phone.Activate(api, "tech1");
                // Escalade from the home page opens the task list in escalation mode, where the
                // task view lacks the comment and plan icons.
                phone.Tap("Escalade");
                phone.WaitFor("== ActionsListView", "Raccordement PA 12");
                phone.Tap("Raccordement PA 12");
                var screen = phone.WaitFor("== ActionSavedView ==", "Type photo", "attention.png");
                Assert.DoesNotContain("comments.png", screen);
                Assert.DoesNotContain("agenda.png", screen);

                phone.Tap("PHOTOICON.png");
                phone.WaitFor("109-VELTAREX Device n'a pas le droit d'accéder au Caméra");
                phone.ClosePopup();
                // Refusals are met in turn: camera, then storage, and then, with both allowed, the
                // unreadable file gives 211.
                phone.Send("set PHONE_REFUSE=Storage");
                phone.Tap("PHOTOICON.png");
                phone.WaitFor("110-VELTAREX Device n'a pas le droit d'accéder au Stockage");
                phone.ClosePopup();
                phone.Send("set PHONE_REFUSE=");
                phone.Tap("PHOTOICON.png");
                phone.WaitFor("211 - Un problème est survenu à l'enregistrement de la photo");
                phone.Tap("button Annuler");
                phone.WaitFor("== ActionSavedView ==");

                // From here the camera returns a valid picture, so the form can be filled and then
                // cancelled.
                phone.Send("set PHONE_CAMERA=" + Camera(2400, 1600));
                FillPhoto(phone);
                // Annuler asks for confirmation 302; confirming returns to the list with nothing
                // waiting for synchronisation.
                phone.Tap("Annuler");
                phone.WaitFor("302 – Confirmez-vous l’annulation de votre saisie ?");
                phone.Tap("button Confirmer");
                phone.WaitFor("== ActionsListView", "À synchroniser : 0");

                // Opened again, the form starts empty: only the new picture is saved.
                phone.Tap("Raccordement PA 12");
                phone.WaitFor("== ActionSavedView ==", "Type photo");
                // Waiting over a second gives the new picture a different name from the cancelled
                // one, so the Single check below catches any file left by the cancelled form.
                Thread.Sleep(1100);
                FillPhoto(phone);
                phone.Save();
                phone.WaitFor("== ActionsListView", "À synchroniser : 1");

                var file = Directory.GetFiles(phone.Storage, "*_PHO.jpg", SearchOption.AllDirectories).Single();
                using (var db = phone.Db())
                {
                    var photo = db.Table<ActionPhotoModel>().Single();
                    // The photo takes task 1001's own PB and id, the task opened in escalation
                    // mode.
                    Assert.Equal((Path.GetFileName(file), "PT-0001", 1001), (photo.Nom_photo, photo.PB, photo.Id_tache_trav));
                    Assert.Empty(db.Table<LibellePhotoModel>().ToList());
                    var codes = phone.Codes();
                    Assert.True(new[] { "0148", "0135", "0129" }.All(codes.Contains)); // 109, 110, 211
                }
            }
        }

        [Fact]
        public void TypePbNeedsAPb_APictureThatCannotBeWrittenStopsTheSaveAt211()
        {
            using (var api = new WebApi(Data))
            using (var phone = new Phone(api, null, "PHONE_CAMERA=" + Camera(2400, 1600), Gps))
            {
                phone.OpenCompletedTask(api, "tech1", "Pose boîtier PB 2", "Type photo");
                phone.Type("(1 PB |", "PB");
                phone.WaitFor("(1 PT-0000)");
                phone.Type("editor", "Boitier pose");
                phone.WaitFor("Boitier pose");
                TakePhoto(phone, 1);
                // A saved count of 0 is passed because no photo or plan row exists yet.
                SaveWithoutPbThenWithAnUnwritablePictureFolder(phone, 0);
                phone.WaitFor("== ActionsListSavedView", "À synchroniser : 1");

                // The same task is reopened for a plan of type PB; the photo row saved above makes
                // the expected count 1 in the helper.
                phone.OpenCompletedTask("Pose boîtier PB 2", "Type photo");
                phone.Tap("agenda.png");
                phone.WaitFor("Type plan");
                phone.Type("(1 PB |", "PB");
                phone.WaitFor("(1 PT-0000)");
                // Appends to the comment editor found after the Commentaire label; the shown text
                // is then expected after a closing bracket.
                phone.Send(phone.After("Commentaire", "editor") + " Plan PB");
                phone.WaitFor("] Plan PB");
                TakePhoto(phone, 1);
                SaveWithoutPbThenWithAnUnwritablePictureFolder(phone, 1);
                phone.WaitFor("== ActionsListSavedView", "À synchroniser : 2");

                using (var db = phone.Db())
                {
                    Assert.Equal("PT-0000", db.Table<ActionPhotoModel>().Single().PB);
                    Assert.Equal("PT-0000", db.Table<ActionPlanModel>().Single().PB);
                }
            }
        }

        /// <summary>Enregistrer gives 106 with no PB; with the PB, a file in the way of the Pictures folder gives 211 and nothing more is kept; then the save goes through.</summary>
        private static void SaveWithoutPbThenWithAnUnwritablePictureFolder(Phone phone, int saved)
        {
            // The form has type PB but no PB chosen, so saving is refused with 106.
            phone.Tap("Enregistrer");
            phone.WaitFor("106 – Les informations sont incomplètes.");
            phone.ClosePopup();
            phone.Type("(1 PT-0000)", "PT-0000");
            phone.WaitFor("= PT-0000");
            var pictures = phone.Files("Pictures");
            // CreateDirectory makes sure there is a folder to move even if no picture was written
            // yet. The empty file left under the same name then blocks the folder path, so writing
            // the picture fails with 211.
            Directory.CreateDirectory(pictures);
            Directory.Move(pictures, pictures + ".aside");
            File.WriteAllText(pictures, "");
            phone.Save();
            phone.WaitFor("211 - Un problème est survenu à l'enregistrement de la photo");
            phone.Tap("button Annuler");
            phone.WaitFor("== ActionSavedView ==");
            using (var db = phone.Db())
            {
                // The failed save must add no photo or plan row, so the total stays at the count
                // the caller passed.
                Assert.Equal(saved, db.Table<ActionPhotoModel>().Count() + db.Table<ActionPlanModel>().Count());
            }
            // Restoring the folder under its own name lets the retried save write the picture and
            // go through.
            File.Delete(pictures);
            Directory.Move(pictures + ".aside", pictures);
            phone.Save();
        }

        /// <summary>
        /// Writes a solid-colour JPEG of the given size in a fresh folder and returns its path,
        /// used as the PHONE_CAMERA value so that the camera returns this picture.
        /// </summary>
        private static string Camera(int width, int height)
        {
            var path = Path.Combine(Paths.NewFolder(), "camera.jpg");
            using (var image = new MagickImage(new MagickColor("#3366cc"), (uint)width, (uint)height))
            {
                image.Format = MagickFormat.Jpeg;
                image.Write(path);
            }
            return path;
        }

        /// <summary>A written picture: its size, and the GPS fix 45.764, 4.8357 in its EXIF.</summary>
        private static void CheckPicture(string path, int width, int height)
        {
            Assert.Contains(Path.DirectorySeparatorChar + "Pictures" + Path.DirectorySeparatorChar, path);
            using (var image = new MagickImage(path))
            {
                Assert.Equal(((uint)width, (uint)height), (image.Width, image.Height));
                var exif = image.GetExifProfile();
                // Compared to four decimals, the precision given in the Gps setting.
                Assert.Equal(45.764, Degrees(exif.GetValue(ExifTag.GPSLatitude).Value), 4);
                Assert.Equal(4.8357, Degrees(exif.GetValue(ExifTag.GPSLongitude).Value), 4);
                // Both coordinates are positive, so the references must be north and east.
                Assert.Equal(("N", "E"), (exif.GetValue(ExifTag.GPSLatitudeRef).Value, exif.GetValue(ExifTag.GPSLongitudeRef).Value));
                Assert.NotNull(exif.GetValue(ExifTag.DateTimeOriginal));
            }
        }

        /// <summary>
        /// Turns EXIF degrees, minutes and seconds into decimal degrees. For example, 45, 45 and
        /// 50.4 give 45 + 0.75 + 0.014 = 45.764.
        /// </summary>
        private static double Degrees(Rational[] dms) => dms[0].ToDouble() + dms[1].ToDouble() / 60 + dms[2].ToDouble() / 3600;

        /// <summary>
        /// Taps the photo icon and waits until the form shows count thumbnails in all, not count
        /// new ones, and no popup is open. A popup such as 211 keeps the condition unmet until the
        /// timeout of 30.
        /// </summary>
        private static void TakePhoto(Phone phone, int count)
        {
            phone.Tap("PHOTOICON.png");
            phone.WaitUntil(() => Regex.Matches(phone.Screen, @"image  \(picture\)").Count == count && !phone.Screen.Contains("== popup"), "Thumbnails not shown", 30);
        }

        /// <summary>The plan tab with type PA, its identifier, a comment and one picture.</summary>
        private static void FillPlan(Phone phone, string id)
        {
            phone.Tap("agenda.png");
            phone.WaitFor("Type plan");
            // Setting the type picker to PA brings up the Identifiant PA field.
            phone.Type("(1 PB |", "PA");
            phone.WaitFor("Identifiant PA");
            // Each editor is reached through the label before it; the wait below checks that both
            // texts are shown.
            phone.Send(phone.After("Identifiant PA", "editor") + " " + id);
            phone.Send(phone.After("Commentaire", "editor") + " Plan " + id);
            phone.WaitFor("] " + id, "] Plan " + id);
            TakePhoto(phone, 1);
        }

        private static void FillPhoto(Phone phone)
        {
            // Type PB, then task 1001's PB PT-0001, which the assertions later expect on the saved
            // photo row.
            phone.Type("(1 PB |", "PB");
            phone.WaitFor("(1 PT-0001)");
            phone.Type("(1 PT-0001)", "PT-0001");
            phone.Type("editor", "Chambre ouverte");
            phone.WaitFor("= PT-0001", "Chambre ouverte");
            TakePhoto(phone, 1);
        }
    }
}
