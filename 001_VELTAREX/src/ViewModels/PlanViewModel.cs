/*
 * Backs a form that records plan photos for the current task. The user picks a plan type from a
 * fixed list and enters a detail text. Depending on the type, the user then fills either a
 * technical identifier or a PB chosen from a picker, and takes a photo. Each photo is resized, its
 * bytes are kept in ResizeFile, and a libelle_photo row is written with the form values of that
 * moment. Saving runs Done (validation, location permission and a GPS fix cached in Settings),
 * then a confirmation, then Accepted: it writes each photo file, inserts one ActionPlanModel per
 * label row, bumps the task counter and deletes the labels. PB IDs typed on the device live in
 * pbTacheDevice rows that popups can add, list and remove, and Init resets the form whenever the
 * ImagePlanDataLoaded message arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Utils;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions.Abstractions;
using VELTAREX.Messages;
using VELTAREX.Helpers;
using Xamarin.Essentials;

namespace VELTAREX.ViewModels
{
    public class PlanViewModel : BaseViewModel
    {
        #region Proprités

        /// <summary>
        /// Fixed list of nine plan types bound to the type picker. Only the literal "PB" shows the
        /// PB picker; "PA" and "FOA" get their own identifier label in FillIdentifiant, and every
        /// other entry takes the generic label.
        /// </summary>
        readonly List<string> _Typeplan = new List<string>() {
            "PB",
            "PA",
            "Poteau",
            "FOA",
            "Laser",
            "BTI",
            "D15",
            "Parcours IMB",
            "Autre"
        };


        /// <summary>
        /// Returns the same list instance on every read, so the picker and _Typeplan share it.
        /// </summary>
        public List<string> TypesPlan { get { return _Typeplan; } }

        private string _DetailPlan;
        /// <summary>
        /// No equality check here: every assignment, even of the same text, raises PropertyChanged
        /// and reruns IsValideForm, so the save button color follows each keystroke.
        /// </summary>
        public string DetailPlan
        {
            get { return _DetailPlan; }
            set
            {

                _DetailPlan = value;
                OnPropertyChanged(nameof(DetailPlan));
                IsValideForm();
            }
        }

        private string _IdTechnique = string.Empty;
        /// <summary>
        /// Technical identifier typed by the user; IsValideForm requires it whenever
        /// IsVisibleIdTechnique is true. Init clears it, and so does FillIdentifiant when no type
        /// is selected.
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

        private string _Identifiant = string.Empty;
        /// <summary>
        /// Label text for the identifier field, chosen by FillIdentifiant from the selected type;
        /// it is display text only and takes no part in validation.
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

        private string _BtnColor = "#BDBDBD";
        /// <summary>
        /// Save button color, written only by IsValideForm: one value when the form is complete,
        /// the other when not. The initial value is the one for an incomplete form.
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

        private string _SelectedTypePlan;
        /// <summary>
        /// Selecting a type drives the rest of the form: validation runs first with the previous
        /// type's visibility flags, then FillPickerPb switches between the PB picker and the
        /// identifier field. FillPickerPb is started without await, so its repository reads finish
        /// after this setter returns; its own closing IsValideForm call gives the final button
        /// color.
        /// </summary>
        public string SelectedTypePlan
        {
            get { return _SelectedTypePlan; }
            set
            {
                if (_SelectedTypePlan != value)
                {
                    _SelectedTypePlan = value;
                    OnPropertyChanged(nameof(SelectedTypePlan));
                    IsValideForm();
                    FillPickerPb(_SelectedTypePlan);
                }

            }
        }

        private ImageSource _PhotoImage;


        private ObservableCollection<string> _ListPbs;
        /// <summary>
        /// Choices for the PB picker, rebuilt by FillPickerPb from the task's PB rows plus any
        /// device-entered PB IDs. AcceptedPB and RemovePB edit this collection in place, so it has
        /// to be built first by selecting the "PB" type.
        /// </summary>
        public ObservableCollection<string> ListPbs
        {
            get { return _ListPbs; }
            set
            {
                _ListPbs = value;
                OnPropertyChanged("ListPbs");
            }
        }

        private bool _IsVisiblePickerPB;
        /// <summary>
        /// True only while the selected type is "PB"; IsValideForm then requires SelectedTypePB
        /// instead of idTechnique.
        /// </summary>
        public bool IsVisiblePickerPB
        {
            get { return _IsVisiblePickerPB; }
            set
            {
                _IsVisiblePickerPB = value;
                OnPropertyChanged("IsVisiblePickerPB");
            }
        }

        private bool _IsVisibleIdTechnique;
        /// <summary>
        /// Shown for every non-empty type other than "PB" (see FillIdentifiant), which makes
        /// idTechnique mandatory for those types.
        /// </summary>
        public bool IsVisibleIdTechnique
        {
            get { return _IsVisibleIdTechnique; }
            set
            {
                _IsVisibleIdTechnique = value;
                OnPropertyChanged("IsVisibleIdTechnique");
            }
        }

        /// <summary>
        /// Photo file name built in Camera from the current time plus the "_PLA.jpg" suffix; it is
        /// stored in the label row, and Accepted later writes the bytes under that name.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Resized image bytes, one entry per successful ResizePhotoFile call, in capture order.
        /// Accepted pairs entry i with the i-th libelle_photo row of the task, so entries and rows
        /// have to grow together; Init replaces the list with a new empty one.
        /// </summary>
        public List<byte[]> ResizeFile { get; set; }

        private string _SelectedTypePB = string.Empty;
        /// <summary>
        /// PB chosen in the picker or just entered through AcceptedPB. Accepted copies it into the
        /// PB field of every ActionPlanModel it saves. It is cleared to empty when the type is not
        /// "PB", and set to null after RemovePB.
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

        /// <summary>
        /// Last fix read in Done, or null after a failed read. Its coordinates are copied to
        /// Settings, and Accepted reads them from there.
        /// </summary>
        private Plugin.Geolocator.Abstractions.Position positionuser;
        private string _AddPBIcon = "AddEnabled.png";
        private string _PBToAdd;
        public string AddPBIcon
        {
            get { return _AddPBIcon; }
            set
            {
                _AddPBIcon = value;
                OnPropertyChanged("AddPBIcon");
            }
        }

        /// <summary>
        /// Text bound to the PB entry popup. AcceptedPB receives the value it holds when Confirmer
        /// is pressed. Every outcome of AcceptedPB except a caught exception resets it to null, and
        /// so does CancelAddPb.
        /// </summary>
        public string PBToAdd
        {
            get { return _PBToAdd; }
            set
            {
                _PBToAdd = value;
                OnPropertyChanged("PBToAdd");
            }
        }

        private bool _IsVisibleRemoveBtn;
        /// <summary>
        /// Visibility of the control for removing device-entered PBs. It becomes true once such
        /// rows exist for the task, and ShowDeleteIcon recomputes it after a removal.
        /// </summary>
        public bool IsVisibleRemoveBtn
        {
            get { return _IsVisibleRemoveBtn; }
            set
            {
                _IsVisibleRemoveBtn = value;
                OnPropertyChanged("IsVisibleRemoveBtn");
            }
        }

        private string _AddDeleteIcon = "cancel.png";
        public string AddDeleteIcon
        {
            get { return _AddDeleteIcon; }
            set
            {
                _AddDeleteIcon = value;
                OnPropertyChanged("AddDeleteIcon");
            }
        }

        private ObservableCollection<string> _ListPbsDevice;
        public ObservableCollection<string> ListPbsDevice
        {
            get { return _ListPbsDevice; }
            set
            {
                _ListPbsDevice = value;
                OnPropertyChanged("ListPbsDevice");
            }
        }

        private List<PbTacheDeviceModel> _PbDevice;
        public List<PbTacheDeviceModel> PbDevice
        {
            get { return _PbDevice; }

            set
            {

                _PbDevice = value;
                OnPropertyChanged("PbDevice");

            }
        }

        private int _height;
        /// <summary>
        /// Height of the device PB popup list, set in ShowPBDeviceList at 50 per row: three rows
        /// give 150.
        /// </summary>
        public int height
        {
            get { return _height; }

            set
            {

                _height = value;
                OnPropertyChanged("height");

            }
        }

        #endregion

        #region ICommand
        public ICommand DoneCommand { get; set; }
        public ICommand AnnuleCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand AcceptedCommand { get; set; }
        public ICommand TapCommand { get; set; }
        public ICommand CameraCommand { get; set; }
        public ICommand AddPBCommand { get; set; }
        public ICommand ShowPBDevice { get; set; }
        public ICommand RemovePBCommand { get; set; }


        #endregion

        /// <summary>
        /// Every repository is injected here. The GPS, camera and file helpers are reached through
        /// the CrossGeolocator, CrossMedia and DependencyService statics instead.
        /// </summary>
        public PlanViewModel(INavigationService _iNavigationService, IRepository<PbTacheModel> _iActionPbRepository
            , IRepository<LibellePhotoModel> _iLibellePhotoRepository, IRepository<DeviceExceptionModel> _iDeviceExceptionRepository, IRepository<PbTacheDeviceModel> _iActionPbDeviceRepository, IRepository<AppointmentSql> _iActionsRepository, IRepository<ActionPlanModel> _iActionPlanRepository)
        {


            this._iNavigationService = _iNavigationService;
            this._iActionPbRepository = _iActionPbRepository;
            this._iActionsRepository = _iActionsRepository;
            this._iActionPlanRepository = _iActionPlanRepository;
            this._iLibellePhotoRepository = _iLibellePhotoRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iActionPbDeviceRepository = _iActionPbDeviceRepository;

            // Each command wraps an async handler in a lambda, so Execute returns when the handler
            // first awaits and the handler finishes later.
            DoneCommand = new Command(async () => await Done());

            CancelCommand = new Command(async () => await Cancel());

            // TapCommand ignores its parameter: OnTapped always pops the current page.
            TapCommand = new Command<Object>(OnTapped);

            AcceptedCommand = new Command(async () => await Accepted());

            CameraCommand = new Command(async () => await Camera());

            AddPBCommand = new Command(async () => await AddPB());

            // The PbTacheDeviceModel given as command parameter is passed unchanged to RemovePB.
            RemovePBCommand = new Command<PbTacheDeviceModel>(async (PbTacheDeviceModel pbDevice) => await RemovePB(pbDevice));

            ShowPBDevice = new Command(async () => await ShowPBDeviceList());

            // The handler is async. The property resets in Init happen during the Send call
            // itself, while the label deletion, which awaits the repository, finishes afterwards.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "ImagePlanDataLoaded", async m =>
            {
                 await Init();

            });

        }



        #region Public Methods

        /// <summary>
        /// Initialiser le formulaire et le viewmodel avant et aprés l'enregistrement des informations
        /// </summary>
        /// <returns></returns>
        private async Task Init()
        {
            // Clearing the detail, the identifier and the shared photo first means that every
            // IsValideForm triggered by the setters below returns false, which leaves the save
            // button in its incomplete color.
            DetailPlan = string.Empty;

            idTechnique = string.Empty;

            BaseViewModel.PhotoImagePhoto = null;

            // Setting null goes through the setter. If a type was selected, FillPickerPb runs its
            // empty-type branch, which hides the picker and clears SelectedTypePB. If the type was
            // already null, the setter does nothing, so the flags below are set explicitly either
            // way.
            SelectedTypePlan = null;

            IsVisiblePickerPB = false;

            IsVisibleIdTechnique = false;

            // A fresh list, so bytes from earlier photos can no longer be paired with label rows
            // by Accepted.
            ResizeFile = new List<byte[]>();

            IsVisibleRemoveBtn = false;

            //supprimer le libellé de la photo car on reviens en arrière marcher sans sauvegarder la tache
            await DeleteLibellePhoto();

        }


        /// <summary>
        /// Sauvegarder les informations saisies dans le Formulaire
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        public async Task Done()
        {

            //show activity indicator
            await ShowLoadingPopup(string.Empty);


            // Done only validates the form and gathers a location. Nothing is written to the plan
            // tables until the user confirms and Accepted runs.
            if (IsValideForm()) //vérifier la validité du formulaire
            {
                // Without location permission the flow stops: the popup can only be closed, so
                // Accepted cannot be reached from this branch.
                if (await PermissionsUtils.CheckPermissions(Permission.Location))
                {
                    IGeolocator locator = CrossGeolocator.Current;
                    locator.DesiredAccuracy = 50;
                    if (locator.IsGeolocationEnabled)
                    {


                        try
                        {
                            // Any exception from the read goes to the catch below. A null result
                            // skips the Settings update but still leads to the confirmation.
                            positionuser = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(5));
                        }

                        catch (Exception ex)
                        {
                            // The failure is logged and positionuser is cleared. The OK button of
                            // the popup still leads to OkPressedGPSDisable, which offers the same
                            // save confirmation, so saving can still happen with whatever
                            // coordinates Settings already holds.
                            DeviceExceptionModel deviceex = new DeviceExceptionModel()
                            {
                                Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                                Date_exception = DateTime.Now,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Id_user = BaseViewModel.currentuserid,
                                Libelle = "Problème accès GPS",
                                Explication = ex.ToString(),
                                Message = "105 – VELTAREX ne peut pas accéder à votre position GPS.",
                                Interface = "Formulaire Plan",
                                Code_ER = "0145"
                            };
                            await _iDeviceExceptionRepository.Insert(deviceex);

                            positionuser = null;

                            await ShowPopup(AppResources.msg105, "Problème accès GPS", new Command(async () => await OkPressedGPSDisable()));

                            return;
                        }


                        // Coordinates are written with the invariant culture, so the decimal
                        // separator is always a dot: a latitude of 1.5 is stored as "1.5" even
                        // where the device culture would write "1,5". Accepted reads these strings
                        // back rather than positionuser.
                        if (positionuser != null) //Position not null save position and ask user confirmation
                        {
                            Helpers.Settings.GeneralSettingsGpsLatitude = positionuser.Latitude.ToString(CultureInfo.InvariantCulture);
                            Helpers.Settings.GeneralSettingsGpsLongitude = positionuser.Longitude.ToString(CultureInfo.InvariantCulture);
                            Helpers.Settings.GeneralSettingsGpsAltitude = positionuser.Altitude.ToString(CultureInfo.InvariantCulture);
                        }

                        // Confirmer runs Accepted. Annuler only closes the popups and leaves the
                        // form and the captured photos as they are.
                        await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler",
                          new Command(async () => await Accepted()),
                          new Command(async () => await ClosePopups()));

                    }
                    else
                    {
                        // GPS switched off takes the same route as a failed read: the problem is
                        // logged, and the OK button still leads to the save confirmation without a
                        // new fix.
                        DeviceExceptionModel deviceex = new DeviceExceptionModel()
                        {
                            Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = BaseViewModel.currentuserid,
                            Libelle = "Problème accès GPS",
                            Explication = "GPS non activé",
                            Message = "105 – VELTAREX ne peut pas accéder à votre position GPS.",
                            Interface = "Formulaire Plan",
                            Code_ER = "0145"
                        };
                        await _iDeviceExceptionRepository.Insert(deviceex);

                        await ShowPopup(AppResources.msg105, "Problème accès GPS", new Command(async () => await OkPressedGPSDisable()));
                        return;
                    }
                }
                else
                {
                    // Unlike the GPS-off case, this popup can only be closed, so saving cannot go
                    // on until permission is granted and Done runs again.
                    DeviceExceptionModel deviceex = new DeviceExceptionModel()
                    {
                        Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = BaseViewModel.currentuserid,
                        Libelle = "Problème accès GPS",
                        Explication = "Permission GPS non activé",
                        Message = "108-VELTAREX Device n'a pas le droit d'accéder au GPS. Mettez à jour vos paramètres",
                        Interface = "Formulaire Plan",
                        Code_ER = "0144"
                    };
                    await _iDeviceExceptionRepository.Insert(deviceex);

                    await ShowPopup(AppResources.msg108, "Problème accès GPS", new Command(async () => await ClosePopups()));
                    return;
                }
            }
            else
            {
                // Incomplete form: the reason is logged, no location is read, and the user only
                // gets a popup that closes.
                DeviceExceptionModel deviceex = new DeviceExceptionModel()
                {
                    Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = BaseViewModel.currentuserid,
                    Libelle = "Informations incomplétes !",
                    Explication = "Les informations sont incomplétes",
                    Message = "106 – Les informations sont incomplètes.",
                    Interface = "Formulaire commentaire",
                    Code_ER = "0146"
                };
                await _iDeviceExceptionRepository.Insert(deviceex);

                await ShowPopup(AppResources.msg106, "Attention !", new Command(async () => await ClosePopups()));

            }
        }

        /// <summary>
        /// OK handler of the GPS error popups. It opens the normal save confirmation, so a save
        /// after a GPS problem uses the coordinates last stored in Settings, which may come from an
        /// earlier fix.
        /// </summary>
        private async Task OkPressedGPSDisable()
        {
            await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler",
                          new Command(async () => await Accepted()),
                          new Command(async () => await ClosePopups()));
        }

        /// <summary>
        /// Asks before leaving; only Confirmer leaves the page, through AcceptedCancel.
        /// </summary>
        private async Task Cancel()
        {
            await ShowConfirmPopup(AppResources.msg302, "Annulation", "Confirmer", "Annuler",
                        new Command(async () => await AcceptedCancel()),
                        new Command(async () => await ClosePopups()));

        }

        /// <summary>
        /// Leaves without saving: the saved-actions list is told to reload, the popups are closed,
        /// then the page is popped. Label rows already inserted for the task stay until
        /// DeleteLibellePhoto runs in Init or Accepted.
        /// </summary>
        private async Task AcceptedCancel()
        {
            //vider pager action enable and details reload les actions
            MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
            await ClosePopups();


            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync();
        }

        /// <summary>
        /// Supprimer le libéllé de la photo car la sauvegarde n'a pas été achevé l'utilisateur a quitté la page
        /// </summary>
        /// <returns></returns>
        private async Task DeleteLibellePhoto()
        {
            // Matches on the task id only, so the labels of every photo of this task are removed,
            // whoever took them. The id is formatted straight into the SQL text.
            string query = string.Format(@"SELECT * FROM libelle_photo where Id_tache_trav = {0}", BaseViewModel.currenttache.Id_tache);

            List<LibellePhotoModel> libellePhotoList = (await _iLibellePhotoRepository.ExecuteQuery(query)).ToList(); //Obtenir la liste des libéllés des photo pour supprimer ceux qui existe

            // The Count check only skips the loop when the result is empty. Rows are deleted one
            // by one, one repository call each.
            if (libellePhotoList.Count > 0)
            {
                foreach (var item in libellePhotoList)
                {
                    await _iLibellePhotoRepository.Delete(item);
                }
            }
        }


        /// <summary>
        /// Runs after the user confirms. Device PBs are first marked as declared. Each label row is
        /// then paired by index with ResizeFile: its file is written with the cached coordinates, a
        /// plan row is inserted and the task counter is bumped. Only when every photo succeeds are
        /// the labels deleted and the page closed.
        /// </summary>
        private async Task Accepted()
        {
            //show activity indicator
            await ShowLoadingPopup(string.Empty);

            try
            {
                // Only device PB rows of this task entered by the current user are stamped, while
                // FillPickerPb and ShowPBDeviceList list the task's rows from every user.
                string query = string.Format(@"SELECT *  FROM pbTacheDevice where IdTache =  {0} and Iduser = {1}",
                    BaseViewModel.currenttache.Id_tache,
                    BaseViewModel.currentuserid);

                List<PbTacheDeviceModel> pbDevices = (await _iActionPbDeviceRepository.ExecuteQuery(query)).ToList();

                // Statut goes from 0, set in AcceptedPB, to 1, and the declaration date is set to
                // now. Rows already at 1 are stamped again with the new date, because the query
                // does not filter on Statut.
                foreach (var item in pbDevices)
                {
                    item.Date_declaration = DateTime.Now;
                    item.Statut = 1;
                    await _iActionPbDeviceRepository.Update(item);

                }

                //Retrieve GPS location saved in settings
                var latitude = Helpers.Settings.GeneralSettingsGpsLatitude;
                var longitude = Helpers.Settings.GeneralSettingsGpsLongitude;
                var altitude = Helpers.Settings.GeneralSettingsGpsAltitude;

                // Only the columns the loop uses are selected. These rows hold the values the form
                // had when each photo was taken, not the current ones.
                string queryLibelle = string.Format(@"SELECT Libelle_photo,Type_photo,Id_tache_trav,Detail_photo,Id_Technique FROM libelle_photo where Id_tache_trav = {0}", BaseViewModel.currenttache.Id_tache);
                var photoPlantoget = (await _iLibellePhotoRepository.ExecuteQuery(queryLibelle)).ToList();

                // Index i walks the label rows and ResizeFile together: two photos give two rows
                // and two byte arrays, row 0 with bytes 0. If ResizeFile holds fewer entries than
                // there are rows, the indexer throws and the catch below logs the exception.
                for (int i = 0; i < photoPlantoget.Count; i++)
                {
                    // The file is written under the label's file name with the coordinates read
                    // from Settings. A false return stops the loop at this photo.
                    if (!await DependencyService.Get<IFileManager>().SaveFileAsync(ResizeFile[i], photoPlantoget[i].Libelle_photo, longitude, latitude, altitude))
                    {
                        // Photos before this one already have their plan rows and counter
                        // increments, and the label rows are not deleted on this path. Confirmer
                        // sends the byte list through ImagePlanProbLoaded and revalidates via
                        // AcceptedSave.
                        await ShowConfirmPopup("211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?", "Echec enregistrement photo", "Confirmer", "Annuler",
                                               new Command(async () => await AcceptedSave()),
                                               new Command(async () => await ClosePopups()));
                        return;
                    }

                    // Type, comment, file name and technical id come from the label row. The PB
                    // comes from the current SelectedTypePB, and latitude and longitude are read
                    // from Settings again rather than from the locals above. Altitude goes only to
                    // the file write.
                    ActionPlanModel actionplan = new ActionPlanModel()
                    {
                        Statut = 1,
                        Date_plan = DateTime.Now,
                        Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                        Id_resp_plan = BaseViewModel.currenttache.Id_user_device,
                        Type_plan = photoPlantoget[i].Type_photo,
                        Comment = photoPlantoget[i].Detail_photo,
                        Nom_photo_plan = photoPlantoget[i].Libelle_photo,
                        Latitude = Helpers.Settings.GeneralSettingsGpsLatitude,
                        Longitude = Helpers.Settings.GeneralSettingsGpsLongitude,
                        Id_technique = photoPlantoget[i].Id_Technique,
                        PB = SelectedTypePB
                    };
                    await _iActionPlanRepository.Insert(actionplan);

                    //Incrementer le compteur des actionplan dans la tache
                    string queryAppt = string.Format(@"SELECT * FROM actions where Id_tache = {0}", actionplan.Id_tache_trav);

                    //Transformer l'objet en model
                    var appointment = (await _iActionsRepository.ExecuteQuery(queryAppt)).FirstOrDefault();

                    // The matching actions row is taken with FirstOrDefault. If the task has no
                    // such row, the null is dereferenced here, and the outer catch logs the
                    // exception and shows message 124.
                    appointment.ActionPlanCount += 1;
                    await _iActionsRepository.Update(appointment);

                    // Reloads the shared list of plan rows after every insert; null is passed as
                    // the repository filter.
                    BaseViewModel.actionsToSyncPlan = await this._iActionPlanRepository.Get<ActionPlanModel>(null);

                    // One increment per saved photo: three photos raise the shared counter by
                    // three.
                    ActionToSyncNumbers++;

                }

                //Delete library photo 
                await DeleteLibellePhoto();

                //refresh saved photo list
                MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");

                // Success path: the labels are gone and the list has been told to refresh, so
                // closing the popups and popping the page ends the save.
                await ClosePopups();

                await Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync();

            }
            catch (Exception ex)
            {
                // Any exception in the loop or the queries lands here. Rows inserted or updated
                // before the exception stay, and the page stays open.
                DeviceExceptionModel deviceex = new DeviceExceptionModel()
                {
                    Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = BaseViewModel.currentuserid,
                    Libelle = "Echec enregistrement formulaire Plan",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Formulaire Plan",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceex);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue",
                          new Command(async () => await ClosePopups()));
            }
        }

        /// <summary>
        /// Recomputes the button color and closes the popups; it does not open the camera.
        /// </summary>
        private async Task AddPhoto()
        {
            IsValideForm();
            await ClosePopups();

        }

        /// <summary>
        /// Confirm handler for a failed file write: the whole ResizeFile list is broadcast under
        /// ImagePlanProbLoaded, then the form is revalidated and the popups closed.
        /// </summary>
        private async Task AcceptedSave()
        {
            MessagingCenter.Send(new ViewsLoadedMessages
            {
                DataLoaded = ResizeFile
            }, "ImagePlanProbLoaded");

            await AddPhoto();
        }

        /// <summary>
        /// Uploader une photo et la redimensionner avant l'affichage du formulaire photo
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        private async Task Camera()
        {
            // Checks camera permission, then storage permission, then camera support on the
            // device. A missing permission logs the problem and shows a popup that closes. Missing
            // camera support only closes the loading popup. A successful capture stores the
            // resized bytes, inserts a libelle_photo row with the form's current type, detail and
            // technical id, and broadcasts the preview image.
            try
            {
                if (await PermissionsUtils.CheckPermissions(Permission.Camera))
                {
                    if (await PermissionsUtils.CheckPermissions(Permission.Storage))
                    {
                        await ShowLoadingPopup(string.Empty);

                        // The media plugin is initialized before IsCameraAvailable and
                        // TakePhotoAsync are read or called.
                        await CrossMedia.Current.Initialize();

                        // The name is the local time, with a four-digit year down to seconds, plus
                        // the _PLA.jpg suffix. Two photos taken within the same second get the
                        // same name.
                        FileName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_PLA.jpg";

                        if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                        {
                            await ClosePopups();
                            return;
                        }
                        var errorResult = 0;
                        LibellePhotoModel photomodel;
                        try
                        {
                            // Small photo size with quality 92, not saved to the album.
                            // ResizePhotoFile removes the camera file afterwards.
                            var cameraFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                            {
                                SaveToAlbum = false,
                                PhotoSize = PhotoSize.Small,
                                CompressionQuality = 92
                            });

                            // A null file means no photo came back from the camera. Only the
                            // loading popup is closed and no label row is written.
                            if (cameraFile == null)
                            {
                                await ClosePopups();
                                return;
                            }
                            // ResizePhotoFile reports an empty result by setting
                            // BaseViewModel.PhotoImagePhoto to null, which the next check reads.
                            // It handles its own exceptions, so they do not reach the catch below.
                            await ResizePhotoFile(cameraFile.Path);

                            // A null preview here means resizing produced no image. Nothing was
                            // added to ResizeFile and no label row exists yet.
                            if (BaseViewModel.PhotoImagePhoto == null)
                            {
                                var deviceex = new DeviceExceptionModel()
                                {
                                    Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                                    Date_exception = DateTime.Now,
                                    Marque = DeviceInfo.Name,
                                    Version_android = DeviceInfo.VersionString,
                                    Id_user = BaseViewModel.currentuserid,
                                    Libelle = "Echec enregistrement formulaire Photo",
                                    Explication = "Photo vide",
                                    Message = "211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?",
                                    Interface = "Formulaire Photo",
                                    Code_ER = "0129"
                                };
                                await _iDeviceExceptionRepository.Insert(deviceex);

                                // Confirmer restarts Camera from the permission checks; the failed
                                // attempt leaves no label row behind.
                                await ShowConfirmPopup("211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?", "Echec enregistrement photo", "Confirmer", "Annuler",
                                               new Command(async () => await Camera()),
                                               new Command(async () => await ClosePopups()));
                                cameraFile.Dispose();
                                return;
                            }

                            // The label row freezes the type, detail and technical id as they are
                            // now. Accepted uses these stored values, so changes made to the form
                            // after the photo do not reach the saved plan rows. The PB is the
                            // exception: Accepted takes it from the current selection.
                            photomodel = new LibellePhotoModel
                            {
                                Libelle_photo = FileName,
                                Type_photo = SelectedTypePlan,
                                Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                                Detail_photo = DetailPlan,
                                Id_Technique = idTechnique
                            };
                            await _iLibellePhotoRepository.Insert(photomodel);

                            // The preview is broadcast under PhotoPLanDataLoaded for whatever
                            // listens to that message.
                            MessagingCenter.Send(new ViewsLoadedMessages
                            {
                                Data = BaseViewModel.PhotoImagePhoto
                            }, "PhotoPLanDataLoaded");

                            // The camera file object is disposed, and GC.Collect then forces a
                            // full collection.
                            cameraFile.Dispose();
                            GC.Collect();

                            //Check if form is valid then update the button colors
                            IsValideForm();
                        }
                        catch (Exception)
                        {
                            // Any exception in the resize call or the label insert is reduced to
                            // this flag. The switch after the try handles it by logging and
                            // offering a retake.
                            errorResult = 1;
                        }

                        // Only the value 1 has a case. With 0, execution continues to the final
                        // ClosePopups.
                        switch (errorResult)
                        {
                            case 1:
                                var deviceex = new DeviceExceptionModel()
                                {
                                    Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                                    Date_exception = DateTime.Now,
                                    Marque = DeviceInfo.Name,
                                    Version_android = DeviceInfo.VersionString,
                                    Id_user = BaseViewModel.currentuserid,
                                    Libelle = "Echec enregistrement formulaire Photo",
                                    Explication = "Photo vide",
                                    Message = "211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?",
                                    Interface = "Formulaire Photo",
                                    Code_ER = "0129"
                                };
                                await _iDeviceExceptionRepository.Insert(deviceex);

                                await ShowConfirmPopup("211 - Un problème est survenu à l'enregistrement de la photo. Voulez vous prendre une nouvelle photo ?", "Echec enregistrement photo", "Confirmer", "Annuler",
                                                      new Command(async () => await Camera()),
                                                      new Command(async () => await ClosePopups()));
                                return;
                        }




                    }
                    else
                    {
                        // Storage permission refused: the problem is logged and a popup that
                        // closes is shown; no capture is attempted.
                        DeviceExceptionModel deviceex = new DeviceExceptionModel()
                        {
                            Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = BaseViewModel.currentuserid,
                            Libelle = "Problème accès Stockage",
                            Explication = "VELTAREX Device n'a pas le droit d'accéder au Stockage",
                            Message = "110-VELTAREX Device n'a pas le droit d'accéder au Stockage. Mettez à jour vos paramètres.",
                            Interface = "Formulaire plan",
                            Code_ER = "0135"
                        };
                        await _iDeviceExceptionRepository.Insert(deviceex);

                        await ShowPopup(AppResources.msg110, "Problème accès Stockage", new Command(async () => await ClosePopups()));
                        return;
                    }

                }
                else
                {
                    // Camera permission refused: the problem is logged and a popup that closes is
                    // shown; storage permission is not checked.
                    DeviceExceptionModel deviceex = new DeviceExceptionModel()
                    {
                        Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = BaseViewModel.currentuserid,
                        Libelle = "Problème accès Caméra",
                        Explication = "VELTAREX Device n'a pas le droit d'accéder au Caméra",
                        Message = "109-VELTAREX Device n'a pas le droit d'accéder au Caméra. Mettez à jour vos paramètres.",
                        Interface = "Formulaire Plan",
                        Code_ER = "0147"
                    };
                    await _iDeviceExceptionRepository.Insert(deviceex);

                    await ShowPopup(AppResources.msg109, "Problème accès Caméra", new Command(async () => await ClosePopups()));
                    return;
                }

                // Reached after a successful capture; it closes the loading popup opened above.
                await ClosePopups();
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown outside the inner capture block, such as from the
                // permission checks, media initialization or the error logging.
                DeviceExceptionModel deviceex = new DeviceExceptionModel()
                {
                    Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = BaseViewModel.currentuserid,
                    Libelle = "Probléme photo",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Formulaire Plan",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceex);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue",
                        new Command(async () => await ClosePopups()));
            }
        }

        /// <summary>
        /// Redimensionner la photo avec un resize par rapport aux dimensions
        /// </summary>
        /// <param name="photopath"></param>
        /// <returns></returns>
        private async Task ResizePhotoFile(string photopath)
        {
            // Calls the platform media service with 1000 and 1000 as size arguments, keeps the
            // bytes, builds the preview and deletes the camera file. An empty result counts as a
            // failure. Any exception is logged with its own error text and shown, and does not
            // propagate to Camera.
            try
            {
                var sizeFile = DependencyService.Get<IMediaService>().ResizeImage(photopath, 1000, 1000);
                var noFile = new byte[0];
                // An empty array means no image. The shared preview is set to null, which Camera
                // reports as a failed photo, and nothing is added to ResizeFile, so bytes and
                // label rows stay aligned. A null return would make SequenceEqual throw and lead
                // to the catch instead.
                if (sizeFile.SequenceEqual(noFile))
                {
                    BaseViewModel.PhotoImagePhoto = null;

                    return;
                }

                // The bytes are added before Camera inserts the label row for this photo; Camera
                // inserts it only after this method leaves a non-null preview.
                ResizeFile.Add(sizeFile); //Ajouter la photo à la liste des images


                // The stream factory opens a new MemoryStream over the same byte array each time
                // the image source is read.
                BaseViewModel.PhotoImagePhoto = new Image
                {
                    Source = ImageSource.FromStream(() => new MemoryStream(sizeFile)),
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Aspect = Aspect.AspectFill,
                    Scale = 0
                };
                // The deletions run on a thread-pool thread and are awaited, so the method returns
                // only after the file operations finish.
                await Task.Run(() =>
                {
                    //Delete the photo from the local storage
                    if (File.Exists(photopath)) File.Delete(photopath);
                    // DeleteFilenameDcim is called twice: once with the bare file name and once
                    // with the full path.
                    DependencyService.Get<IFileManager>().DeleteFilenameDcim(Path.GetFileName(photopath));

                    DependencyService.Get<IFileManager>().DeleteFilenameDcim(photopath);

                });
            }
            catch (Exception ex)
            {
                // Resize failures are logged with their own label and error code, then the generic
                // message 124 is shown.
                DeviceExceptionModel deviceex = new DeviceExceptionModel()
                {
                    Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = BaseViewModel.currentuserid,
                    Libelle = "Probléme redimensionner photo",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Formulaire Plan",
                    Code_ER = "0126"
                };
                await _iDeviceExceptionRepository.Insert(deviceex);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue",
                        new Command(async () => await ClosePopups()));
            }

        }

        /// <summary>
        /// Vérifier si le formulaire est valide
        /// </summary>
        /// <returns></returns>
        private bool IsValideForm()
        {
            // When the PB picker is shown, a distribution point must be picked; the checks below
            // are for the other types.
            if (IsVisiblePickerPB && !string.IsNullOrEmpty(SelectedTypePlan) && BaseViewModel.PhotoImagePhoto != null &&
                ResizeFile != null && !string.IsNullOrEmpty(DetailPlan) && !string.IsNullOrEmpty(SelectedTypePB))
            {
                // PB branch: type, shared preview, byte list, detail and the chosen PB must all be
                // present. For example, type "PB" with a photo and a detail but no PB chosen fails
                // here. IsVisibleIdTechnique is false for PB, and the else-if below needs the
                // picker hidden, so that case ends in the incomplete color.
                BtnColor = "#58ACFA";
                return true;
            }

            // Identifier branch, active for every non-empty type other than "PB" once
            // FillIdentifiant has run. Type "PA" with a photo and a detail but an empty
            // idTechnique returns false.
            if (IsVisibleIdTechnique)
            {
                if (!string.IsNullOrEmpty(SelectedTypePlan) && !string.IsNullOrEmpty(idTechnique) && BaseViewModel.PhotoImagePhoto != null &&
                   ResizeFile != null && !string.IsNullOrEmpty(DetailPlan))
                {
                    BtnColor = "#58ACFA";
                    return true;
                }
            }
            else if (!IsVisiblePickerPB)
            {
                // Reached when neither the picker nor the identifier field is visible, for example
                // inside the SelectedTypePlan setter on a first selection, before FillPickerPb has
                // updated the flags. Only type, preview, bytes and detail are checked.
                if (!string.IsNullOrEmpty(SelectedTypePlan) && BaseViewModel.PhotoImagePhoto != null &&
                    ResizeFile != null && !string.IsNullOrEmpty(DetailPlan))
                {
                    BtnColor = "#58ACFA";
                    return true;
                }
            }


            // Every incomplete case ends here. Apart from the return value, the button color is
            // the only thing this method changes.
            BtnColor = "#BDBDBD";
            return false;
        }

        /// <summary>
        /// Sets up the field that goes with the selected type, reading the SelectedTypePlan
        /// property. Exceptions are caught and only close the popups, leaving the visibility flags
        /// as they stood when the exception was thrown.
        /// </summary>
        private async Task FillPickerPb(string selectedTypePlan)
        {
            try
            {
                //Verifier si le type du plan est PB pour Afficher le picker
                if (!string.IsNullOrEmpty(SelectedTypePlan) && SelectedTypePlan.Equals("PB"))
                {
                    //Verifier si le PB ajouté par le device si il existe déja
                    var pbdeviceadded = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == BaseViewModel.currenttache.Id_tache);

                    // Device-entered PBs exist for this task, from any user. The picker lists the
                    // task's PB IDs first, then the device IDs, and the remove button is shown.
                    if (pbdeviceadded.Count > 0)
                    {
                        var pblist = (await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == BaseViewModel.currenttache.Id_tache)).Select(pb => pb.IPON_PT).ToList();

                        var pbdevicelist = pbdeviceadded.Select(pb => pb.ID_PB).ToList();

                        // Concat keeps duplicates, so an ID present in both sources appears twice.
                        // AcceptedPB refuses new entries that are already in the list.
                        var allPbs = pblist.Concat(pbdevicelist);

                        this.ListPbs = new ObservableCollection<string>(allPbs);

                        if (allPbs is null)
                            IsVisiblePickerPB = false;

                        IsVisibleRemoveBtn = true;

                    }
                    else
                    {
                        //Recuperer la liste des PB
                        var pblist = (await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == BaseViewModel.currenttache.Id_tache)).Select(pb => pb.IPON_PT).ToList();

                        // No device PBs: the picker lists only the IPON_PT values of the task's PB
                        // rows, and the remove button keeps its previous value.
                        this.ListPbs = new ObservableCollection<string>(pblist);

                        if (pblist is null)
                            IsVisiblePickerPB = false;
                    }

                    // Set after the list is built: the identifier field is hidden and the picker
                    // is shown.
                    IsVisibleIdTechnique = false;
                    IsVisiblePickerPB = true;
                }

                //Cacher le picker si le type du plan est different de PB
                if (!string.IsNullOrEmpty(SelectedTypePlan) && !SelectedTypePlan.Equals("PB"))
                {
                    // Any other type hides the PB controls and clears the PB choice.
                    // FillIdentifiant then shows the identifier field with the label for that
                    // type.
                    IsVisiblePickerPB = false;
                    IsVisibleRemoveBtn = false;
                    SelectedTypePB = string.Empty;

                    await FillIdentifiant(SelectedTypePlan);
                }

                //Cacher le picker si aucun type de plan n'est sélectionné
                if (string.IsNullOrEmpty(SelectedTypePlan))
                {
                    // No type: the PB controls are hidden and cleared. The identifier field is
                    // left as it is; Init hides it separately.
                    IsVisiblePickerPB = false;
                    IsVisibleRemoveBtn = false;
                    SelectedTypePB = string.Empty;
                }
                // Final validation, with the visibility flags now matching the type.
                IsValideForm();
            }
            catch (Exception)
            {
                await ClosePopups();
            }
        }

        /// <summary>
        /// Chooses the identifier label. Every non-empty type makes the field visible, so
        /// IsValideForm then requires idTechnique.
        /// </summary>
        private async Task FillIdentifiant(string selectedTypePlan)
        {
            try
            {


                if (!string.IsNullOrEmpty(SelectedTypePlan))
                {

                    // Exact, case-sensitive match on the picker strings: only "PA" and "FOA" get
                    // their own labels.
                    switch (SelectedTypePlan)
                    {
                        case "PA":
                            IsVisibleIdTechnique = true;
                            Identifiant = "Identifiant PA";
                            break;
                        case "FOA":
                            IsVisibleIdTechnique = true;
                            Identifiant = "Identifiant FOA";
                            break;

                        // Every other type, including "Poteau" and "Autre", shares the generic
                        // label.
                        default:
                            IsVisibleIdTechnique = true;
                            Identifiant = "Identifiant technique";
                            break;
                    }

                }

                // With no type, the field is hidden and both the identifier and its label are
                // cleared.
                if (string.IsNullOrEmpty(SelectedTypePlan))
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
        /// async void handler for TapCommand; it pops the current page and ignores the tapped
        /// object.
        /// </summary>
        private async void OnTapped(object s)
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopAsync();
        }

        /// <summary>
        /// Opens the PB entry popup. Confirmer passes PBToAdd, as it stands when pressed, to
        /// AcceptedPB; Annuler goes to CancelAddPb.
        /// </summary>
        private async Task AddPB()
        {
            await ShowPopupPB(string.Empty, "Saisir PB", "Confirmer", "Annuler",
                           new Command(async () => await AcceptedPB(PBToAdd)),
                           new Command(async () => await CancelAddPb()));
        }

        /// <summary>
        /// Adds a PB ID typed on the device. Empty input is ignored. An ID already in ListPbs is
        /// rejected and logged. Otherwise the ID is added to the picker, stored as a pbTacheDevice
        /// row and selected.
        /// </summary>
        private async Task AcceptedPB(string pbToSave)
        {
            try
            {
                // Empty or null input: the text is reset, but the popup is not closed here.
                if (String.IsNullOrEmpty(pbToSave))
                {
                    this.PBToAdd = null;
                    return;
                }

                else
                {
                    // The duplicate check is an exact string match: "ab" is accepted even when
                    // "AB" is listed. ListPbs has to be built by FillPickerPb first; while it is
                    // still null, Contains throws and the catch logs the exception.
                    if (ListPbs.Contains(pbToSave))
                    {
                        this.PBToAdd = null;
                        var deviceex = new DeviceExceptionModel()
                        {
                            Id_tache_trav = BaseViewModel.currenttache.Id_tache,
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = BaseViewModel.currentuserid,
                            Libelle = "ID PB déjà existant",
                            Explication = "ID PB saisi existe dans la liste déroulante",
                            Message = "125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.",
                            Interface = "Formulaire Plan",
                            Code_ER = "0148"
                        };
                        await _iDeviceExceptionRepository.Insert(deviceex);

                        await ShowPopup("125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante."
                            , "ID PB déjà existant", new Command(async () => await ClosePopups()));
                        return;
                    }
                    else
                    {
                        // The picker list is updated before the row is inserted. If the insert
                        // throws, the ID stays in the list with no row behind it.
                        ListPbs.Add(pbToSave);

                        // Statut 0 marks the PB as entered but not yet declared; Accepted sets it
                        // to 1 when the plan is saved. Iduser ties the row to the current user,
                        // which is what Accepted's update filters on.
                        PbTacheDeviceModel newpbtache = new PbTacheDeviceModel()
                        {
                            Statut = 0,
                            IdTache = BaseViewModel.currenttache.Id_tache,
                            Iduser = BaseViewModel.currentuserid,
                            ID_PB = pbToSave,
                            IsSynchronized = false

                        };

                        await this._iActionPbDeviceRepository.Insert(newpbtache);

                        this.IsVisibleRemoveBtn = true;
                        // Selecting the new ID goes through the SelectedTypePB setter, which
                        // revalidates the form.
                        this.SelectedTypePB = pbToSave;

                        await ClosePopups();
                        PBToAdd = null;

                    }

                }

            }
            catch (Exception ex)
            {


                // The shared deviceException object is reused. Only these four fields are set; the
                // others keep whatever values the object already held.
                BaseViewModel.deviceException.Libelle = "Probléme validation PB";
                BaseViewModel.deviceException.Explication = ex.ToString();
                BaseViewModel.deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                BaseViewModel.deviceException.Code_ER = "0125";

                await _iDeviceExceptionRepository.Insert(BaseViewModel.deviceException);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue",
                             new Command(async () => await ClosePopups()));

            }
        }

        /// <summary>
        /// Closes the entry popup and discards the typed text.
        /// </summary>
        private async Task CancelAddPb()
        {
            await ClosePopups();
            this.PBToAdd = null;
        }

        /// <summary>
        /// Remove button visibility follows whether any device PB rows remain for the task, from
        /// any user.
        /// </summary>
        private async Task ShowDeleteIcon()
        {
            var pbdeviceadded = await this._iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == BaseViewModel.currenttache.Id_tache);
            if (pbdeviceadded.Count > 0)
                this.IsVisibleRemoveBtn = true;
            else
                this.IsVisibleRemoveBtn = false;
        }

        /// <summary>
        /// Deletes one device-entered PB. Its first matching entry in ListPbs is removed, the row
        /// is deleted and the selection is cleared to null, so a PB-type form becomes incomplete.
        /// The remove button is then recomputed and the popups closed. An ID listed twice in the
        /// picker keeps one copy.
        /// </summary>
        private async Task RemovePB(PbTacheDeviceModel pbDevice)
        {
            //Remove from the list 
            this.ListPbs.Remove(pbDevice.ID_PB);

            await this._iActionPbDeviceRepository.Delete(pbDevice);


            this.SelectedTypePB = null;
            // Recomputed from the database after the delete, so the button hides once the last
            // device PB row of the task is gone.
            await this.ShowDeleteIcon();
            await ClosePopups();
        }

        /// <summary>
        /// Loads every device PB row of the task, from any user, and shows them in a popup whose
        /// height follows the row count.
        /// </summary>
        private async Task ShowPBDeviceList()
        {
            this.ListPBDevice = new List<PbTacheDeviceModel>();

            //get the list to show on the popup
            this.ListPBDevice = await this._iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == BaseViewModel.currenttache.Id_tache);
            // Four rows give a height of 200; an empty list gives 0.
            height = this.ListPBDevice.Count * 50;

            await ShowPopupPbDevice("Veuillez sélectionner l'ID PB que vous souhaitez supprimer totalement. Uniquement PB rajoutés depuis le mobile.", this.ListPBDevice, new Command(async () => await ClosePopups()));

        }
        #endregion
    }
}
