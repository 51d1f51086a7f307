/*
 * Runs a photo form tied to the current task. The user picks a photo type, then either a PB or a
 * technical identifier, writes a detail and takes one or more photos. Camera resizes each capture
 * into the shared ResizeFile byte list and stores the generated file name as a libelle_photo row,
 * so images and rows are later paired by position. Save checks the form and location access,
 * stores a GPS fix in Settings and asks for confirmation. Accepted then writes each image with
 * those coordinates, inserts an ActionPhotoModel per row, bumps the task's photo count and clears
 * the pending rows. Failures are stored as DeviceExceptionModel rows and shown in popups, and the
 * ImageDetailsLoaded message resets the form through InitPhoto.
 */
using GalaSoft.MvvmLight.Command;
using VELTAREX.Helpers;
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Utils;
using VELTAREX.Views;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    public class PhotoViewModel : BaseViewModel
    {
        #region public properties

        /// <summary>
        /// A new list is built on every read. "PB" switches the form to PB mode in FillPickerPb,
        /// and "PA" and "FOA" get their own identifier label in FillIdentifiant. Every other entry
        /// gets the generic "Identifiant technique" label.
        /// </summary>
        public IList<String> TypesPhotos => new List<String> { "PB", "PA", "Poteau", "FOA", "Laser", "BTI", "D15", "Parcours IMB", "Autre" };

        /// <summary>
        /// Works only on a real change. It revalidates, then reshapes the form through
        /// FillPickerPb. That task is started without being awaited, so the setter returns before
        /// the PB list is loaded, and FillPickerPb revalidates once the visibility flags are
        /// settled. Setting null, as InitPhoto does, hides the PB picker and clears the chosen PB.
        /// </summary>
        public string SelectedTypePhoto
        {
            get { return _SelectedTypePhoto; }
            set
            {
                if (_SelectedTypePhoto != value)
                {
                    _SelectedTypePhoto = value;
                    OnPropertyChanged(nameof(SelectedTypePhoto));
                    IsValideForm();
                    FillPickerPb(_SelectedTypePhoto);
                }
            }
        }
        /// <summary>
        /// AcceptedPB sets this to the PB it just added, RemovePB sets it to null, and a non-PB
        /// type sets it to empty. Each change revalidates, so clearing it in PB mode turns the form
        /// invalid.
        /// </summary>
        public string SelectedTypePB
        {
            get { return _SelectedTypePB; }
            set
            {
                if (_SelectedTypePB != value)
                {
                    _SelectedTypePB = value;
                    OnPropertyChanged(nameof(SelectedTypePB));
                    IsValideForm();
                }
            }
        }

        public int PositionIndex
        {
            get { return _PositionIndex; }
            set
            {
                if (_PositionIndex != value)
                {
                    _PositionIndex = value;
                    OnPropertyChanged(nameof(PositionIndex));
                }
            }
        }

        /// <summary>
        /// No equality check here, so every assignment, including InitPhoto's reset to empty,
        /// raises the change and revalidates. A non-empty detail is required in every valid branch
        /// of IsValideForm and is copied into Comment on each ActionPhotoModel.
        /// </summary>
        public string DetailPhoto
        {
            get { return _DetailPhoto; }
            set
            {
                _DetailPhoto = value;
                OnPropertyChanged(nameof(DetailPhoto));
                IsValideForm();
            }
        }
        /// <summary>
        /// It is required only while IsVisibleIdTechnique is set. FillPickerPb empties it when
        /// switching to PB mode, and Accepted copies it into id_Technique on every inserted photo
        /// row.
        /// </summary>
        public string idTechnique 
        {
            get { return _IdTechnique; }
            set
            {
                _IdTechnique = value;
                OnPropertyChanged(nameof(idTechnique));
                IsValideForm();
            }
        }
        /// <summary>
        /// Only IsValideForm writes this, so it always mirrors the result of the last validation.
        /// </summary>
        public string BtnColor
        {
            get { return _BtnColor; }
            set
            {
                _BtnColor = value;
                OnPropertyChanged(nameof(BtnColor));
            }
        }
        #endregion

        #region private

        /// <summary>
        /// Starts at the same value IsValideForm uses for an invalid form, so the button looks
        /// disabled until the first successful validation.
        /// </summary>
        private string _BtnColor = "#BDBDBD";

        /// <summary>
        /// Rebuilt from the clock on each capture, as yyyyMMdd_HHmmss plus "_PHO.jpg". A shot at
        /// 14:05:09 gives a name ending in "_140509_PHO.jpg", so two captures within the same
        /// second get the same name.
        /// </summary>
        private string FileName { get; set; }

        private string _DetailPhoto;
        private string _SelectedTypePhoto;
        private int _PositionIndex;
        private string _PBToAdd;
        private bool _IsVisibleRemoveBtn;
        private ObservableCollection<string> _ListPbsDevice;

        /// <summary>
        /// These start as empty strings rather than null, so the string checks in IsValideForm and
        /// the equality checks in the setters behave the same before any binding writes them.
        /// </summary>
        private string _SelectedTypePB = string.Empty;
        private string _Identifiant = string.Empty;
        private string _IdTechnique = string.Empty;

        #endregion

        #region Commands

        /// <summary>
        /// Commande Envoi fiche
        /// </summary>
        public ICommand SaveCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand CameraCommand { get; set; }
        public ICommand AcceptedCommand { get; set; }
        public ICommand AddPBCommand { get; set; }
        /// <summary>
        /// ShowPBDevice and RemovePBCommand use the Xamarin.Forms Command type, and the rest use
        /// MvvmLight RelayCommand. RemovePBCommand receives the PbTacheDeviceModel picked in the
        /// device-PB popup.
        /// </summary>
        public ICommand ShowPBDevice { get; set; }
        public ICommand RemovePBCommand { get; set; }
        #endregion

        #region Private
        /// <summary>
        /// Holds the last fix requested by Save. It is null when the request threw or timed out,
        /// and then the coordinates already in Settings stay as they were.
        /// </summary>
        private Position positionuser;
        #endregion

        #region Constructor  

        /// <summary>
        /// Stores the six repositories and wires each command to its handler. It also subscribes
        /// this instance to ImageDetailsLoaded, so every time that message is published the form is
        /// reset before use.
        /// </summary>
        public PhotoViewModel(IRepository<PbTacheModel> _iActionPbRepository,
            IRepository<AppointmentSql> _iActionsRepository,
            IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
            IRepository<LibellePhotoModel> _iLibellePhotoRepository,
            IRepository<PbTacheDeviceModel> _iActionPbDeviceRepository,
            IRepository<ActionPhotoModel> _iActionPhotoRepository)
        {
            this._iActionsRepository = _iActionsRepository;
            this._iActionPbRepository = _iActionPbRepository;
            this._iLibellePhotoRepository = _iLibellePhotoRepository;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iActionPbDeviceRepository = _iActionPbDeviceRepository;
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(async () => await Cancel());
            CameraCommand = new RelayCommand(async () => await Camera());
            AcceptedCommand = new RelayCommand(async () => await Accepted());
            AddPBCommand = new RelayCommand( async() =>  await AddPB());
            RemovePBCommand = new Command<PbTacheDeviceModel>(async (PbTacheDeviceModel pbDevice) => await RemovePB(pbDevice));
            ShowPBDevice = new Command(async () => await ShowPBDeviceList());

            // Each ImageDetailsLoaded message runs a full InitPhoto, including deleting the task's
            // pending libelle_photo rows.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "ImageDetailsLoaded", async (m) =>
            {
                
                    await InitPhoto();
             
               

            });
        }

        /// <summary>
        /// Clears the form fields, the image and the visibility flags. ResizeFile gets a fresh
        /// empty list because Accepted leaves it null, and Camera appends to it. Pending
        /// libelle_photo rows are then deleted, so stale names cannot be paired with new images.
        /// The setters revalidate along the way, and with the image null the form always ends
        /// invalid.
        /// </summary>
        private async Task InitPhoto()
        {
            DetailPhoto = string.Empty;
            idTechnique = string.Empty;
            PhotoImagePhoto = null;
            SelectedTypePhoto = null;
            IsVisiblePickerPB = false;
            IsVisibleIdTechnique = false;
            ResizeFile = new List<byte[]>();
            IsVisibleRemoveBtn = false;
            await DeletteLibellePhoto();
        }
        #endregion

        #region METHODS

        /// <summary>
        /// Methode sauvegarde la fiche PHOTO
        /// </summary>
        [Obsolete]
        public async void Save()
        {

            // Each outcome ends in a popup. An invalid form logs code 0146. Denied location
            // permission logs 0144 and stops. GPS switched off logs 0145, but its popup still
            // leads to the same confirmation. GPS on requests a fix, stores it and asks for
            // confirmation. Accepted runs only after the user confirms.
            await ShowLoadingPopup(string.Empty);
            if (IsValideForm())
            {
                if (await PermissionsUtils.CheckPermissions(Permission.Location))
                {
                    var locator = CrossGeolocator.Current;
                    // The Geolocator plugin reads this value in metres.
                    locator.DesiredAccuracy = 50;
                    if (locator.IsGeolocationEnabled)
                    {

                        try
                        {
                            // Waits at most five seconds. Any exception, including a timeout,
                            // leaves positionuser null, so the Settings update below is skipped
                            // and Accepted uses whatever coordinates Settings already held.
                            positionuser = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(5));
                        }
                        catch (Exception)
                        {
                            positionuser = null;
                        }
                        #region Coordonnees GPS
                        if (positionuser != null)
                        {
                            // InvariantCulture keeps the dot as decimal separator on any device
                            // locale, so 48.85 is stored as "48.85" and not "48,85".
                            Settings.GeneralSettingsGpsLatitude = positionuser.Latitude.ToString(CultureInfo.InvariantCulture);
                            Settings.GeneralSettingsGpsLongitude = positionuser.Longitude.ToString(CultureInfo.InvariantCulture);
                            Settings.GeneralSettingsGpsAltitude = positionuser.Altitude.ToString(CultureInfo.InvariantCulture);

                        }
                        #endregion

                        // Confirmer runs Accepted, which stores the photos. Annuler only closes
                        // the popups and leaves the form and the pending rows as they are.
                        await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler", new Command(async () => await Accepted()), new Command(async () => await ClosePopups()));
                    }
                    else
                    {
                        //GPS not activated
                        var exception = new DeviceExceptionModel
                        {

                            Id_tache_trav = currenttache.Id_tache,
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Problème accès GPS",
                            Explication = "GPS non activé",
                            Message = "105 – VELTAREX ne peut pas accéder à votre position GPS.",
                            Interface = "Formulaire Photo",
                            Code_ER = "0145"


                        };
                        // The popup's OK runs OkPressedGPSDisable, which opens the normal save
                        // confirmation, so photos can still be stored without a fresh fix.
                        await _iDeviceExceptionRepository.Insert(exception);
                        await ShowPopup(AppResources.msg105, "Problème accès GPS", new Command(async () => await OkPressedGPSDisable()));
                        return;
                    }
                }
                else
                {
                    // Without location permission the save stops here. The popup only closes, and
                    // the form stays as filled.
                    var exception = new DeviceExceptionModel
                    {

                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Problème accès GPS",
                        Explication = "GPS non activé",
                        Message = "108-VELTAREX Device n'a pas le droit d'accéder au GPS. Mettez à jour vos paramètres",
                        Interface = "Formulaire photo",
                        Code_ER = "0144"


                    };
                    await _iDeviceExceptionRepository.Insert(exception);
                    await ShowPopup(AppResources.msg108, "Problème accès GPS", new Command(async () => await ClosePopups()));
                    return;
                }
            }
            else
            {
                #region Données incomlètes

                // Logged whenever IsValideForm fails, for example when no photo has been taken or
                // the detail is empty.
                var exceptioninform = new DeviceExceptionModel
                {

                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Informations incomplétes",
                    Explication = "Les informations sont incomplétes",
                    Message = "106 – Les informations sont incomplètes.",
                    Interface = "Formulaire Photo",
                    Code_ER = "0146"

                };
                await _iDeviceExceptionRepository.Insert(exceptioninform);
                await ShowPopup(AppResources.msg106, "Attention !", new Command(async () => await ClosePopups()));

                #endregion
            }
        }

        /// <summary>
        /// Shows the same confirmation as the GPS-enabled path, so confirming still reaches
        /// Accepted.
        /// </summary>
        private async Task OkPressedGPSDisable()
        {
            await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler", new Command(async () => await Accepted()), new Command(async () => await ClosePopups()));
        }

        /// <summary>
        /// Leaving the form needs a confirmation. Only the confirm button reaches AcceptedCancel.
        /// </summary>
        private async Task Cancel()
        {
            await ShowConfirmPopup(AppResources.msg302, "Annulation", "Confirmer", "Annuler", new Command(async () => await AcceptedCancel()), new Command(async () => await ClosePopups()));
        }

        /// <summary>
        /// Tells the list page chosen by isEscaladeclic to reload, closes the popups and pops this
        /// page. ResizeFile and the pending libelle_photo rows are not touched here; the next
        /// ImageDetailsLoaded clears them through InitPhoto. Any failure is logged as code 0125.
        /// </summary>
        private async Task AcceptedCancel()
        {
            try
            {
                if (isEscaladeclic)
                {
                    MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListViewLoaded");
                }
                else
                {
                    MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
                }

                await ClosePopups();
                await Application.Current.MainPage.Navigation.PopAsync();

            }
            catch (Exception excepts)
            {
                var exception = new DeviceExceptionModel
                {

                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme annulation formulaire photo",
                    Explication = excepts.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Formulaire photo",
                    Code_ER = "0125"


                };
                await _iDeviceExceptionRepository.Insert(exception);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));

            }
        }
        /// <summary>
        /// Loads every libelle_photo row of the current task and deletes them one at a time. If one
        /// delete throws, the rest are skipped and the failure only closes the popups, with nothing
        /// logged.
        /// </summary>
        private async Task DeletteLibellePhoto()
        {
            try
            {
                var query = $"SELECT * FROM libelle_photo where Id_tache_trav = {currenttache.Id_tache}";
                var todelete = (await _iLibellePhotoRepository.ExecuteQuery(query)).ToList();

                if (todelete.Count > 0)
                {
                    foreach (LibellePhotoModel libelle in todelete)
                    {
                        await _iLibellePhotoRepository.Delete(libelle);
                    }
                }

            }
            catch (Exception)
            {
                await ClosePopups();
            }
        }
        /// <summary>
        /// Runs in a fixed order. First it marks the user's device PBs for this task as declared,
        /// then it stores each pending photo file and its ActionPhotoModel row. Next it deletes the
        /// pending rows, tells the list page to reload, drops the image data and navigates back.
        /// The PB rows are updated before any file is written, so they stay declared even if a
        /// later photo fails.
        /// </summary>
        private async Task Accepted()
        {


            await ShowLoadingPopup(string.Empty);

            try
            {
                // Limited to both the task and the current user, so PBs added for this task by
                // another user keep their status.
                var query = $"SELECT *  FROM pbTacheDevice where IdTache =  {currenttache.Id_tache} and Iduser = {currentuserid}";
                var pbDevices = (await _iActionPbDeviceRepository.ExecuteQuery(query)).ToList();

                // Each matching row gets Statut 1 and the current time. AcceptedPB inserts these
                // rows with Statut 0.
                foreach (PbTacheDeviceModel item in pbDevices)
                {
                    item.Date_declaration = DateTime.Now;
                    item.Statut = 1;
                    await _iActionPbDeviceRepository.Update(item);
                }
                var querylibelle = $"SELECT * FROM libelle_photo where Id_tache_trav = {currenttache.Id_tache}";
                var phototoget = (await _iLibellePhotoRepository.ExecuteQuery(querylibelle)).ToList();

                // Read once before the loop and passed to every file save. The ActionPhotoModel
                // below reads Settings again and gets the same values.
                string latitude = Settings.GeneralSettingsGpsLatitude;
                string longitude = Settings.GeneralSettingsGpsLongitude;
                string altitude = Settings.GeneralSettingsGpsAltitude;
                for (int i = 0; i < phototoget.Count; i++)
                {
                    // ResizeFile[i] is paired with phototoget[i] by position, so the libelle_photo
                    // rows must come back in the order the photos were taken and must not
                    // outnumber ResizeFile, or the index throws and the catch logs code 0129.
                    // A failed file save opens a confirm popup and stops the save, so no
                    // ActionPhotoModel row is inserted for this name.
                    if (!await DependencyService.Get<IFileManager>().SaveFileAsync(ResizeFile[i], phototoget[i].Libelle_photo, longitude, latitude, altitude)) {
                        await ShowConfirmPopup("211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?", "Echec enregistrement photo", "Confirmer", "Annuler", new Command(async () => await AcceptedSave()), new Command(async () => await ClosePopups()));
                        return;
                    }

                    if (isEscaladeclic) {
                        phototoget[i].PB = string.Empty;
                    }
                    // Every photo of one save shares the form-level values: type, PB, detail and
                    // technical id. Only Nom_photo differs. Id_resp_photo comes from the task's
                    // device user, not from currentuserid.
                    var actionphoto = new ActionPhotoModel
                    {
                        Statut = 1,
                        Date_photo = DateTime.Now,
                        Id_tache_trav = currenttache.Id_tache,
                        Id_resp_photo = currenttache.Id_user_device,
                        Type_photo = SelectedTypePhoto,
                        PB = SelectedTypePB,
                        Comment = DetailPhoto,
                        id_Technique = idTechnique,
                        Nom_photo = phototoget[i].Libelle_photo,
                        Latitude = Settings.GeneralSettingsGpsLatitude,
                        Longitude = Settings.GeneralSettingsGpsLongitude
                    };

                    await _iActionPhotoRepository.Insert(actionphoto);
                    // The task's actions row is loaded again and its counter raised once per
                    // photo, so three pending photos add 3 to ActionPhotoCount. If no row matches,
                    // FirstOrDefault returns null, the increment throws, and the catch logs code
                    // 0129.
                    var queryAction = $"SELECT * FROM actions where Id_tache = {actionphoto.Id_tache_trav}";
                    var tacheToUpdate = (await _iActionsRepository.ExecuteQuery(queryAction)).FirstOrDefault();
                    tacheToUpdate.ActionPhotoCount++;
                    await _iActionsRepository.Update(tacheToUpdate);
                    // Reloads every ActionPhotoModel row after each insert and counts one more
                    // action to sync per photo.
                    actionsToSyncPhoto = await _iActionPhotoRepository.Get<ActionPhotoModel>();
                    ActionToSyncNumbers++;
                }
                // Reached only when every file save succeeded. The early return inside the loop
                // leaves the libelle_photo rows in place.
                await DeletteLibellePhoto();
                if (isEscaladeclic)
                {
                    MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListViewLoaded");
                }
                else
                {
                    MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
                }

                await ClosePopups();
                // ResizeFile becomes null, so IsValideForm fails until InitPhoto builds a new
                // list.
                PhotoImagePhoto = null;
                ResizeFile = null;
                await Application.Current.MainPage.Navigation.PopAsync();
            }
            catch (Exception excepts)
            {
                // Any exception in the steps above lands here. Steps already done, such as the PB
                // status updates or earlier photo rows, are kept.
                await ClosePopups();
                var exception = new DeviceExceptionModel
                {

                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec enregistrement formulaire Photo",
                    Explication = excepts.ToString(),
                    Message = "211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?",
                    Interface = "Formulaire Photo",
                    Code_ER = "0129"


                };
                await _iDeviceExceptionRepository.Insert(exception);
                await ShowConfirmPopup("211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?", "Echec enregistrement photo", "Confirmer", "Annuler", new Command(async () => await AcceptedSave()), new Command(async () => await ClosePopups()));
            }
        }
        /// <summary>
        /// Revalidates so the button colour matches the current state, then closes the popups.
        /// </summary>
        private async Task AddPhoto()
        {
            IsValideForm();
            await ClosePopups();
        }

        /// <summary>
        /// Publishes the current ResizeFile list as DataLoaded on ImageProbLoaded, then revalidates
        /// and closes the popups. It does not start the camera itself.
        /// </summary>
        private async Task AcceptedSave()
        {
            MessagingCenter.Send(new ViewsLoadedMessages()
            {
                DataLoaded = ResizeFile,
            }, "ImageProbLoaded");
            await AddPhoto();
        }
        /// <summary>
        /// Checks camera permission, then storage permission, and shows the loading popup only
        /// after both are granted. The capture is resized, its bytes are appended to ResizeFile,
        /// and only then is a libelle_photo row inserted. This keeps the rows and the byte list the
        /// same length for the pairing in Accepted. Unexpected failures are logged as code 0125.
        /// </summary>
        [Obsolete]
        private async Task Camera()
        {
            try
            {
                    
                    if (await PermissionsUtils.CheckPermissions(Permission.Camera))
                    {

                        if (await PermissionsUtils.CheckPermissions(Permission.Storage))
                        {
                        await ShowLoadingPopup(string.Empty);
                        await CrossMedia.Current.Initialize();

                      
                        // The name is generated before availability is checked, but it is used
                        // only once a photo is stored.
                        FileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_PHO.jpg";


                        // With no usable camera, the method closes the loading popup and returns
                        // without a message or a log entry.
                        if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                        {
                            await ClosePopups();
                            return;
                        }


                        // The photo is taken at the plugin's small size with quality 92 and is not
                        // copied to the album. ResizePhotoFile then reduces it again and deletes
                        // the original file.
                        Plugin.Media.Abstractions.MediaFile cameraFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                        {
                            SaveToAlbum = false,
                            PhotoSize = PhotoSize.Small,
                            CompressionQuality = 92
                        });
                        // A null file means the capture was cancelled. Nothing is stored, and the
                        // earlier photos stay pending.
                        if (cameraFile == null)
                        {
                            await ClosePopups();
                            GC.Collect();
                            return;
                        }
                        #region Sauvegarder photo redimensionnee dans collection + nom de la photo

                        // ResizePhotoFile sets PhotoImagePhoto to null when the resize returns no
                        // bytes. That case logs code 0129 and offers to retake the photo by
                        // running Camera again.
                        await ResizePhotoFile(cameraFile.Path);
                        if (PhotoImagePhoto == null)
                        {
                            var exceptionresize = new DeviceExceptionModel
                            {

                                Id_tache_trav = currenttache.Id_tache,
                                Date_exception = DateTime.Now,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Id_user = currentuserid,
                                Libelle = "Echec enregistrement formulaire Photo",
                                Explication = "Photo vide",
                                Message = "211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?",
                                Interface = "Formulaire Photo",
                                Code_ER = "0129"


                            };
                            await _iDeviceExceptionRepository.Insert(exceptionresize);
                            await ShowConfirmPopup("211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?", "Echec enregistrement photo", "Confirmer", "Annuler", new Command(async () => await Camera()), new Command(async () => await ClosePopups()));
                            return;
                        }
                        // The row stores the name generated above and the currently selected type.
                        // Accepted later uses that name for both the saved file and Nom_photo.
                        var donnee = new LibellePhotoModel
                        {
                            Libelle_photo = FileName,
                            Type_photo = SelectedTypePhoto,
                            Id_tache_trav = currenttache.Id_tache
                        };

                        await _iLibellePhotoRepository.Insert(donnee);

                        // Hands the new Image to the view. Later captures replace it, while their
                        // bytes keep piling up in ResizeFile.
                        MessagingCenter.Send(new ViewsLoadedMessages()
                        {
                            Data = PhotoImagePhoto,
                        }, "PhotoDataLoaded");
                        // The media file is disposed once its bytes are copied, and a collection
                        // is forced to free the large image buffers.
                        cameraFile.Dispose();
                        GC.Collect();

                        IsValideForm();
                        #endregion
                        }
                        else
                        {
                            // Storage permission denied: code 0135 is logged and nothing is
                            // captured.
                            var exceptioncam = new DeviceExceptionModel
                            {

                                Id_tache_trav = currenttache.Id_tache,
                                Date_exception = DateTime.Now,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Id_user = currentuserid,
                                Libelle = "Problème accès Stockage",
                                Explication = "VELTAREX Device n'a pas le droit d'accéder au Stockage",
                                Message = "110-VELTAREX Device n'a pas le droit d'accéder au Stockage. Mettez à jour vos paramètres.",
                                Interface = "Formulaire Photo",
                                Code_ER = "0135"


                            };
                            await _iDeviceExceptionRepository.Insert(exceptioncam);
                            await ShowPopup(AppResources.msg110, "Problème accès Stockage", new Command(async () => await ClosePopups()));

                            return;

                        }

                    }
                    else
                    {
                        // Camera permission denied: code 0148 is logged and nothing is captured.
                        var exceptioncam = new DeviceExceptionModel
                        {

                            Id_tache_trav = currenttache.Id_tache,
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Problème accès Caméra",
                            Explication = "VELTAREX Device n'a pas le droit d'accéder au Caméra",
                            Message = "109-VELTAREX Device n'a pas le droit d'accéder au Caméra. Mettez à jour vos paramètres.",
                            Interface = "Formulaire Photo",
                            Code_ER = "0148"


                        };
                        await _iDeviceExceptionRepository.Insert(exceptioncam);
                        await ShowPopup(AppResources.msg109, "Problème accès Caméra", new Command(async () => await ClosePopups()));

                        return;
                    }
                
                // Reached after a stored capture. It closes the loading popup opened above.
                await ClosePopups();
            }
            catch (Exception excepts)
            {
                await ClosePopups();
                var exception = new DeviceExceptionModel
                {

                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme photo",
                    Explication = excepts.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Formulaire Photo",
                    Code_ER = "0125"


                };
                await _iDeviceExceptionRepository.Insert(exception);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));

            }

        }

        /// <summary>
        /// Asks the platform IMediaService for a version fitted to 1000 by 1000. An empty byte
        /// array means failure and clears PhotoImagePhoto. Otherwise the bytes are appended to
        /// ResizeFile, an Image is built from them, and the original file and its DCIM copies are
        /// removed. A thrown exception is logged as code 0126 and leaves PhotoImagePhoto and
        /// ResizeFile unchanged.
        /// </summary>
        private async Task ResizePhotoFile(string photopath)
        {
            try
            {
                var sizeFile = DependencyService.Get<IMediaService>().ResizeImage(photopath, 1000, 1000);

                var zero = new byte[0];

                // SequenceEqual with an empty array is true only for a zero-length result. A null
                // result would throw here and be logged as code 0126.
                if (sizeFile.SequenceEqual(zero))
                {
                    PhotoImagePhoto = null;

                }
                else
                {
                    // The bytes are appended before the Image is built, so ResizeFile order
                    // follows capture order.
                    ResizeFile.Add(sizeFile);
                    PhotoImagePhoto = new Image();

                    // The factory opens a new MemoryStream over the same bytes each time the image
                    // source is read.
                    PhotoImagePhoto.Source = ImageSource.FromStream(() =>
                    {
                        return new MemoryStream(sizeFile);
                    });

                    PhotoImagePhoto.VerticalOptions = LayoutOptions.FillAndExpand;
                    PhotoImagePhoto.HorizontalOptions = LayoutOptions.FillAndExpand;
                    PhotoImagePhoto.Aspect = Aspect.AspectFill;
                    PhotoImagePhoto.Scale = 0;

                    // Runs on the thread pool. The original camera file is deleted, then the DCIM
                    // cleanup is called with both the bare file name and the full path.
                    await Task.Run(() =>
                    {
                        if (System.IO.File.Exists(photopath))
                        {
                            System.IO.File.Delete(photopath);
                        }

                        DependencyService.Get<IFileManager>().DeleteFilenameDcim(System.IO.Path.GetFileName(photopath));
                        DependencyService.Get<IFileManager>().DeleteFilenameDcim(photopath);
                    }
                   );
                }


            }
            catch (Exception excepts)
            {
                await ClosePopups();
                var exception = new DeviceExceptionModel
                {

                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme redimensionner photo",
                    Explication = excepts.ToString(),
                    Message = "Problème redimensionner la  photo.",
                    Interface = "Formulaire Photo",
                    Code_ER = "0126"


                };
                await _iDeviceExceptionRepository.Insert(exception);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }

        }

        private bool IsValideForm()
        {
            // In PB mode a PB must be chosen; this branch is checked first, so a filled PB passes
            // even if the technical-id field is also shown. Without a PB, PB mode is invalid.
            if (IsVisiblePickerPB == true &&
                !string.IsNullOrEmpty(SelectedTypePhoto) &&
                !string.IsNullOrEmpty(SelectedTypePB) &&
                PhotoImagePhoto != null &&
                ResizeFile != null &&
                !string.IsNullOrEmpty(DetailPhoto))
            {
                BtnColor = "#58ACFA";
                return true;
            }
            // Reached when the PB branch fails. With the identifier field shown, the type,
            // identifier, image, byte list and detail are needed. So a form with both flags set
            // still passes on a filled identifier even without a PB.
            if (IsVisibleIdTechnique)
            {
                if (!string.IsNullOrEmpty(SelectedTypePhoto) &&
                 !string.IsNullOrEmpty(idTechnique) &&
                 PhotoImagePhoto != null &&
                 ResizeFile != null &&
                 !string.IsNullOrEmpty(DetailPhoto))
                {
                    BtnColor = "#58ACFA";
                    return true;
                }
            }
            else if (!IsVisiblePickerPB)
            {
                if (!string.IsNullOrEmpty(SelectedTypePhoto) &&
                PhotoImagePhoto != null &&
                ResizeFile != null &&
                !string.IsNullOrEmpty(DetailPhoto))
                {
                    BtnColor = "#58ACFA";
                    return true;
                }
            }
            // Any unmet requirement ends here with the invalid colour.
            BtnColor = "#BDBDBD";
            return false;
        }
        
        /// <summary>
        /// Reads the SelectedTypePhoto property rather than its parameter. For "PB" it lists the
        /// task's IPON_PT values followed by the PB ids added on the device, shows the remove
        /// button only when device PBs exist, hides the identifier field and shows the picker. Any
        /// other type hides the picker, clears the PB and sets the identifier label. Exceptions
        /// only close the popups.
        /// </summary>
        private async Task FillPickerPb( string selectedTypePhoto)
        {
            try
            {
                if (!string.IsNullOrEmpty(SelectedTypePhoto) && SelectedTypePhoto.Equals("PB"))
                {
                    var pbdeviceadded = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);
                    if (pbdeviceadded.Count > 0)
                    {
                        // PT entries "A","B" plus a device PB "C" give the list A, B, C. Device
                        // PBs always come last.
                        var result = (await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache)).Select(pb => pb.IPON_PT).ToList().Concat(pbdeviceadded.Select(pb => pb.ID_PB).ToList());
                        ListPbs = new ObservableCollection<string>(result);
                        if (result == null)
                        {
                            IsVisiblePickerPB = false;

                        }
                        IsVisibleRemoveBtn = true;
                    }
                    else {
                        var result = (await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache)).Select(pb => pb.IPON_PT).ToList();
                        ListPbs = new ObservableCollection<string>(result);
                        if (result == null)
                        {
                            IsVisiblePickerPB = false;

                        }

                    }
                    // In PB mode the identifier is hidden and emptied, so the PB becomes the
                    // deciding field in IsValideForm.
                    IsVisibleIdTechnique = false;
                    idTechnique = string.Empty;
                    IsVisiblePickerPB = true;

                }
                // Clearing SelectedTypePB here also revalidates through its setter before the
                // identifier label is chosen.
                if (!string.IsNullOrEmpty(SelectedTypePhoto) && !SelectedTypePhoto.Equals("PB"))
                {

                    IsVisiblePickerPB = false;
                    IsVisibleRemoveBtn = false;
                    SelectedTypePB = string.Empty;
                    await FillIdentifiant(SelectedTypePhoto);
                }
                else

        if (string.IsNullOrEmpty(SelectedTypePhoto))
                {
                    IsVisiblePickerPB = false;
                    IsVisibleRemoveBtn = false;
                    SelectedTypePB = string.Empty;
                }
                // Runs after the visibility flags settle, since the setter's own validation ran
                // before they changed.
                IsValideForm();
            }
            catch (Exception)
            {
                await ClosePopups();
            }
        }

        public bool IsVisiblePickerPB
        {
            get { return _IsVisiblePickerPB; }
            set
            {
                _IsVisiblePickerPB = value;
                OnPropertyChanged(nameof(IsVisiblePickerPB));
            }
        }
        private bool _IsVisiblePickerPB;

        public bool IsVisibleIdTechnique
        {
            get { return _IsVisibleIdTechnique; }
            set
            {
                _IsVisibleIdTechnique = value;
                OnPropertyChanged(nameof(IsVisibleIdTechnique));
            }
        }
        private bool _IsVisibleIdTechnique;

        /// <summary>
        /// Every non-empty type shows the identifier field. Only the label changes: "PA" and "FOA"
        /// get their own, and all others share the generic one.
        /// </summary>
        private async Task FillIdentifiant(string selectedTypePhoto)
        {
            try
            {
                if (!string.IsNullOrEmpty(SelectedTypePhoto))
                {
                    switch (SelectedTypePhoto)
                    {
                        case "PA":
                            IsVisibleIdTechnique = true;
                            Identifiant = "Identifiant PA";
                            break;
                        case "FOA":
                            IsVisibleIdTechnique = true;
                            Identifiant = "Identifiant FOA";
                            break;
                        default:
                            IsVisibleIdTechnique = true;
                            Identifiant = "Identifiant technique";
                            break;
                    }

                }
                else if (string.IsNullOrEmpty(SelectedTypePhoto))
                {
                    IsVisibleIdTechnique = false;
                    idTechnique = string.Empty;
                    Identifiant = string.Empty;
                }

            }
            catch (Exception)
            {
                await ClosePopups();
            }
        }

        

        /// <summary>
        /// Label text for the identifier entry. FillIdentifiant sets it from the photo type.
        /// </summary>
        public string Identifiant
        {
            get { return _Identifiant; }
            set
            {
                if (_Identifiant != value)
                {
                    _Identifiant = value;
                    OnPropertyChanged(nameof(Identifiant));
                }
            }
        }
        /// <summary>
        /// FillPickerPb replaces the whole collection, while AcceptedPB and RemovePB add or remove
        /// single entries in place.
        /// </summary>
        public ObservableCollection<string> ListPbs
        {
            get
            {
                return _ListPbs;
            }

            set
            {
                _ListPbs = value;
                OnPropertyChanged(nameof(ListPbs));
            }
        }
        private ObservableCollection<string> _ListPbs;

        private string _AddPBIcon = "AddEnabled.png";
        public string AddPBIcon
        {
            get
            {
                return _AddPBIcon;
            }

            set
            {
                _AddPBIcon = value;
                OnPropertyChanged(nameof(AddPBIcon));
            }
        }
        /// <summary>
        /// Bound to the PB entry popup. The confirm command reads it only when pressed, so
        /// AcceptedPB gets whatever was typed.
        /// </summary>
        public string PBToAdd
        {
            get
            {
                return _PBToAdd;
            }

            set
            {
                _PBToAdd = value;
                OnPropertyChanged(nameof(PBToAdd));
            }
        }

        public bool IsVisibleRemoveBtn
        {
            get { return _IsVisibleRemoveBtn; }
            set
            {
                _IsVisibleRemoveBtn = value;
                OnPropertyChanged(nameof(IsVisibleRemoveBtn));
            }
        }
        private string _AddDeleteIcon = "cancel.png";
        public string AddDeleteIcon
        {
            get
            {
                return _AddDeleteIcon;
            }

            set
            {
                _AddDeleteIcon = value;
                OnPropertyChanged(nameof(AddDeleteIcon));
            }
        }
        public ObservableCollection<string> ListPbsDevice
        {
            get
            {
                return _ListPbsDevice;
            }

            set
            {
                _ListPbsDevice = value;
                OnPropertyChanged(nameof(ListPbsDevice));
            }
        }

        public List<PbTacheDeviceModel> PbDevice
        {
            get
            {
                return _PbDevice;
            }

            set
            {
                _PbDevice = value;
                OnPropertyChanged(nameof(PbDevice));
            }
        }

        /// <summary>
        /// ShowPBDeviceList sets this to 50 per device PB, so four entries give 200.
        /// </summary>
        public int height
        {
            get
            {
                return _height;
            }

            set
            {
                _height = value;
                OnPropertyChanged(nameof(height));
            }
        }

        #endregion

        #region Methods pour PB

        /// <summary>
        /// Opens the entry popup. Confirmer passes the typed text to AcceptedPB, and Annuler clears
        /// it.
        /// </summary>
        private async Task AddPB()
        {
            await ShowPopupPB(string.Empty, "Saisir PB", "Confirmer", "Annuler", new Command(async () => await AcceptedPB(PBToAdd)), new Command(async () => await CancelAddPb()));
        }
        /// <summary>
        /// Empty text clears the entry and returns with the popup still open. A PB already in the
        /// list logs code 0148 and shows a warning. A new PB is added to the list, stored as an
        /// unsynchronized device PB with Statut 0 and selected, so PB mode can validate.
        /// </summary>
        private async Task AcceptedPB(string pbToSave)
        {
            try
            {
                if (string.IsNullOrEmpty(pbToSave))
                {
                    PBToAdd = null;
                    return;
                }
                // The list match is exact and case-sensitive, so "pb1" and "PB1" count as
                // different PBs.
                if (ListPbs.Contains(pbToSave))
                {
                    PBToAdd = null;
                    var exception = new DeviceExceptionModel
                    {

                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "ID PB déjà existant",
                        Explication = "ID PB saisi existe dans la liste déroulante",
                        Message = "125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.",
                        Interface = "Formulaire photo",
                        Code_ER = "0148"

                    };
                    await _iDeviceExceptionRepository.Insert(exception);
                    await ShowPopup("125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.", "ID PB déjà existant", new Command(async () => await ClosePopups()));
                    return;
                }
                ListPbs.Add(pbToSave);
                var pbDevice = new PbTacheDeviceModel
                {
                    Statut = 0,
                    IdTache = currenttache.Id_tache,
                    Iduser = currentuserid,
                    ID_PB = pbToSave,
                    IsSynchronized = false
                };
                await _iActionPbDeviceRepository.Insert(pbDevice);
                IsVisibleRemoveBtn = true;
                SelectedTypePB = pbToSave;
                await ClosePopups();
                PBToAdd = null;
            }
            catch (Exception exc)
            {
                // Reuses the shared BaseViewModel.deviceException object and overwrites only these
                // four fields. Its task, user and device fields stay as they were last set.
                BaseViewModel.deviceException.Libelle = "Probléme validation PB";
                BaseViewModel.deviceException.Explication = exc.ToString();
                BaseViewModel.deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                BaseViewModel.deviceException.Code_ER = "0125";
                await _iDeviceExceptionRepository.Insert(BaseViewModel.deviceException);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }
        }

        private async Task CancelAddPb()
        {
            await ClosePopups();
            PBToAdd = null;
        }

        /// <summary>
        /// Shows the remove button while at least one device PB exists for the task, from any user,
        /// and hides it otherwise.
        /// </summary>
        private async Task ShowDeleteIcon()
        {
            // add icon delete if list
            bool result = (await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache)).Count > 0;
            if (result == true)
            {
                IsVisibleRemoveBtn = true;
                return;
            }
            IsVisibleRemoveBtn = false;

        }
        /// <summary>
        /// Removes the first list entry equal to the PB's id and deletes its row. It then clears
        /// the selection, which makes a PB-mode form invalid, refreshes the remove button and
        /// closes the popup.
        /// </summary>
        private async Task RemovePB(Models.PbTacheDeviceModel pbDevice)
        {
            ListPbs.Remove(pbDevice.ID_PB);
            await _iActionPbDeviceRepository.Delete(pbDevice);
            SelectedTypePB = null;
            await ShowDeleteIcon();
            await ClosePopups();
        }
        List<PbTacheDeviceModel> _PbDevice;
        int _height = 0;
        /// <summary>
        /// Loads every device PB of the task for all users, unlike Accepted's per-user query. It
        /// sizes the popup at 50 per entry and shows it for picking the PB to delete.
        /// </summary>
        private async Task ShowPBDeviceList()
        {
            ListPBDevice = new List<PbTacheDeviceModel>();
            ListPBDevice = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);
            height = ListPBDevice.Count * 50;
            await ShowPopupPbDevice("Veuillez sélectionner l'ID PB que vous souhaitez supprimer totalement. Uniquement PB rajoutés depuis le mobile. ", ListPBDevice, new Command(async () => await ClosePopups()));
           
        }
        #endregion
    }
}
