/*
 * Runs an escalation form: the user picks a type from a fixed list and writes a detail text.
 * Depending on the type, the user also picks or adds a PB identifier, or types a technical
 * identifier. Every edited field re-runs IsValideForm, which sets the submit button color and
 * decides whether Done may go on. Done checks the location permission and GPS, stores the position
 * into Settings and asks for confirmation. Accepted then marks the task's device-added PBs as
 * declared, inserts the escalation, raises the action's escalation count and navigates according
 * to the static isEscaladePbClic and isEscaladeclic flags. Failures are saved as
 * DeviceExceptionModel rows and shown in a popup.
 */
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
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Members used here but not declared here come from BaseViewModel, since the class is not
    /// partial: currenttache, currentuserid, the repository fields, the sync lists and counters,
    /// ListPBDevice and the popup helpers.
    /// </summary>
    public class EscaladeViewModel : BaseViewModel
    {
        #region Picker escalade
        /// <summary>
        /// "PB" is the only entry that opens the PB picker in FillPickerPb. Every other entry shows
        /// the technical identifier field, and only "PA" and "FOA" get their own label in
        /// FillIdentifiant.
        /// </summary>
        List<string> _Typeescalade = new List<string>()
        {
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
        private int _PickerSelectedIndexEscalade;

        public int PickerSelectedIndexEscalade
        {
            get { return _PickerSelectedIndexEscalade; }
            set
            {
                _PickerSelectedIndexEscalade = value;
                OnPropertyChanged("PickerSelectedIndexEscalade");
            }
        }

        private string _SelectedTypeEscalade;

        public string SelectedTypeEscalade
        {
            get { return _SelectedTypeEscalade; }
            set
            {
                _SelectedTypeEscalade = value;
                OnPropertyChanged("SelectedTypeEscalade");
                // Validation runs before FillPickerPb, so it sees the previous picker visibility
                // flags; FillPickerPb validates again once it has set them.
                IsValideForm();
                // FillPickerPb returns a Task that is not awaited, so the setter returns before
                // its repository queries finish. ListPbs and the visibility flags change
                // afterwards.
                FillPickerPb(_SelectedTypeEscalade);
            }
        }

        private string _DetailEscalade;

        /// <summary>
        /// Every branch of IsValideForm requires a non-empty detail, so the form stays invalid
        /// until this text is filled in.
        /// </summary>
        public string DetailEscalade
        {
            get { return _DetailEscalade; }
            set
            {
                _DetailEscalade = value;
                OnPropertyChanged("DetailEscalade");
                IsValideForm();
            }
        }

        /// <summary>
        /// Starts at the same value IsValideForm sets for an incomplete form, so the button first
        /// appears in its invalid state.
        /// </summary>
        private string _BtnColor = "#BDBDBD";

        public string BtnColor
        {
            get { return _BtnColor; }
            set
            {
                _BtnColor = value;
                OnPropertyChanged("BtnColor");
            }
        }

        public List<string> TypesEscalade
        {
            get
            {
                return _Typeescalade;
            }
        }

        /// <summary>
        /// Starts empty, so it fails the IsNullOrEmpty check whenever the technical identifier
        /// field is visible and nothing has been typed yet.
        /// </summary>
        private string _IdTechnique = string.Empty;

        public string idTechnique
        {
            get { return _IdTechnique; }
            set {
                _IdTechnique = value;
                OnPropertyChanged("idTechnique");
                IsValideForm();
            }
        }

        private string _Identifiant = string.Empty;

        /// <summary>
        /// Holds the label text that FillIdentifiant picks for the identifier field. The equality
        /// check skips a change notification when the label is set to the value it already has.
        /// </summary>
        public string Identifiant
        {
            get { return _Identifiant; }
            set
            {
                if (_Identifiant != value)
                {
                    _Identifiant = value;
                    OnPropertyChanged("Identifiant");
                }
            }
        }

        /// <summary>
        /// The PB picker source. FillPickerPb rebuilds it from the task's IPON_PT values followed
        /// by the device-added ID_PB values, AcceptedPB appends to it and RemovePB takes entries
        /// out.
        /// </summary>
        private ObservableCollection<string> _ListPbs;

        public ObservableCollection<string> ListPbs
        {
            get { return _ListPbs; }
            set
            {
                _ListPbs = value;
                OnPropertyChanged("ListPbs");
            }
        }

        /// <summary>
        /// Last GPS fix taken by Done. It is set to null when taking the fix throws.
        /// </summary>
        private Position positionuser;

        /// <summary>
        /// When true, IsValideForm checks only the type and detail and ignores idTechnique.
        /// </summary>
        private bool _IsVisiblePickerPB;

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
        /// Saved as the PB field of the escalation, but IsValideForm never requires it.
        /// FillPickerPb sets it to empty whenever the type is not "PB".
        /// </summary>
        private string _SelectedTypePB = string.Empty;

        public string SelectedTypePB
        {
            get { return _SelectedTypePB; }
            set
            {
                if (_SelectedTypePB != value)
                {
                    _SelectedTypePB = value;
                    OnPropertyChanged("SelectedTypePB");
                    IsValideForm();
                }
            }
        }

        string _AddPBIcon = "AddEnabled.png";

        public string AddPBIcon
        {
            get { return _AddPBIcon; }
            set
            {
                _AddPBIcon = value;
                OnPropertyChanged("AddPBIcon");
            }
        }

        private string _PBToAdd;

        /// <summary>
        /// AddPB reads this property only when its confirm command runs, so the text typed into the
        /// popup at that moment is what gets saved.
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
        /// True when the task has at least one PB added from the device, as ShowDeleteIcon
        /// recomputes after each removal.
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

        ObservableCollection<string> _ListPbsDevice;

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
        /// Set by ShowPBDeviceList to 50 per listed device PB, so three rows give 150.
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

        #region Commands
        public ICommand DoneCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand AcceptedCommand { get; set; }
        public ICommand AddPBCommand { get; set; }
        public ICommand ShowPBDevice { get; set; }
        public ICommand RemovePBCommand { get; set; }
        #endregion Commands

        #region constructor


        /// <summary>
        /// Keeps the repositories in the inherited fields, wires the commands and subscribes to the
        /// two view-loaded messages with this instance as the subscriber.
        /// </summary>
        public EscaladeViewModel(INavigationService _iNavigationService,
                IRepository<PbTacheModel> _iActionPbRepository,
                IRepository<AppointmentSql> _iActionsRepository,
                IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
                IRepository<PbTacheDeviceModel> _iActionPbDeviceRepository,
                IRepository<ActionEscaladeModel> _iActionEscaladeRepository
            )
        {
            this._iNavigationService = _iNavigationService;
            this._iActionsRepository = _iActionsRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iActionEscaladeRepository = _iActionEscaladeRepository;
            this._iActionPbRepository = _iActionPbRepository;
            this._iActionPbDeviceRepository = _iActionPbDeviceRepository;
            DoneCommand = new Command(Done);
            CancelCommand = new Command(Cancel);
            AcceptedCommand = new Command(async () => await Accepted());
            AddPBCommand = new Command(async () => await AddPB());
            // Typed so the row that invokes it passes its PbTacheDeviceModel to RemovePB.
            RemovePBCommand = new Command<PbTacheDeviceModel>(async (pbDevice) => await RemovePB(pbDevice));
            ShowPBDevice = new Command(async () => await ShowPBDeviceList());

            // The form is reset on each "EscaladeViewLoaded" message, so the same view model can
            // be reused across visits without keeping earlier input.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "EscaladeViewLoaded",
                                                                          m =>
                                                                          {
                                                                              Init();
                                                                          }
                                                           );
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "EscaladeViewPbLoaded",
                                                                          m =>
                                                                          {
                                                                              InitEscaladePb();
                                                                          }
                                                           );
        }

        /// <summary>
        /// Setting SelectedTypeEscalade to null runs the empty-type branch of FillPickerPb, which
        /// hides the PB picker and clears SelectedTypePB. The explicit flag resets follow, and the
        /// idTechnique setter re-validates, leaving the button in its invalid color.
        /// </summary>
        void Init()
        {
            DetailEscalade = string.Empty;
            SelectedTypeEscalade = null;
            idTechnique = string.Empty;
            IsVisiblePickerPB = false;
            IsVisibleIdTechnique = false;
            IsVisibleRemoveBtn = false;
        }

        /// <summary>
        /// Prefills the detail with the PBs stored in currentEscaladeComment and leaves the detail
        /// unchanged when that is empty. Because the DetailEscalade setter validates, the prefilled
        /// text already counts toward a valid form.
        /// </summary>
        void InitEscaladePb()
        {
            if (!string.IsNullOrEmpty(currentEscaladeComment)) {
                DetailEscalade = string.Format("Les PB suivants ne peuvent pas être déclarés en réalisation : \n{0}", currentEscaladeComment);
            }
        }
        #endregion constructor

        #region Methods

        [Obsolete]
        public async void Done()
        {
            await ShowLoadingPopup(string.Empty);
            if (IsValideForm())
            {
                #region Check permissions
                if (await PermissionsUtils.CheckPermissions(Plugin.Permissions.Abstractions.Permission.Location))
                {
                    var locationService = CrossGeolocator.Current;
                    // The Geolocator plugin takes this value in meters.
                    locationService.DesiredAccuracy = 50;

                    if (locationService.IsGeolocationEnabled)
                    {
                        try
                        {
                            // Waits at most five seconds. A timeout or any other exception closes
                            // the open popups, including the loading one, and leaves positionuser
                            // null.
                            positionuser = await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(5));
                        }
                        catch (Exception ex)
                        {
                            await ClosePopups();
                            positionuser = null;
                        }
                        // Without a fix, Settings keeps whatever coordinates were stored before,
                        // and Accepted saves those. Invariant culture writes a dot as decimal
                        // separator whatever the device locale, so 48.85 is never written as
                        // "48,85".
                        if (positionuser != null)
                        {
                            Settings.GeneralSettingsGpsLatitude = positionuser.Latitude.ToString(CultureInfo.InvariantCulture);
                            Settings.GeneralSettingsGpsLongitude = positionuser.Longitude.ToString(CultureInfo.InvariantCulture);
                            Settings.GeneralSettingsGpsAltitude = positionuser.Altitude.ToString(CultureInfo.InvariantCulture);
                        }
                        // Confirm saves through Accepted. Cancel only closes the popups, and the
                        // form keeps its content.
                        await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler", new Command(async () => await Accepted()),
                          new Command(async () => await ClosePopups()));
                    }
                    else
                    {
                        // GPS turned off: the exception is logged, and pressing OK on the popup
                        // leads to OkPressedGPSDisable. That still offers the confirmation, so the
                        // escalation can be saved without a fresh position.
                        DeviceExceptionModel deviceexception = new DeviceExceptionModel()
                        {
                            Id_tache_trav = currenttache.Id_tache,
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Problème accès GPS",
                            Explication = "GPS non activé",
                            Message = "105 – VELTAREX ne peut pas accéder à votre position GPS.",
                            Interface = "Formulaire Escalade",
                            Code_ER = "0145"
                        };
                        await _iDeviceExceptionRepository.Insert(deviceexception);
                        await ShowPopup(AppResources.msg105, "Problème accès GPS", new Command(async () => await OkPressedGPSDisable()));
                        return;
                    }

                }
                else
                {
                    // Permission denied: the popup's OK only closes popups, and the return ends
                    // Done without saving.
                    DeviceExceptionModel deviceexception = new DeviceExceptionModel()
                    {
                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Problème accès GPS",
                        Explication = "Permission GPS non activé",
                        Message = "108-VELTAREX Device n'a pas le droit d'accéder au GPS. Mettez à jour vos paramètres",
                        Interface = "Formulaire Escalade",
                        Code_ER = "0144"
                    };
                    await _iDeviceExceptionRepository.Insert(deviceexception);
                    await ShowPopup(AppResources.msg108, "Problème accès GPS", new Command(async () => await ClosePopups()));
                    return;
                }
                #endregion

            }
            else
            {
                // Form incomplete according to IsValideForm: the exception row is logged and a
                // warning popup is shown. Nothing is saved.
                DeviceExceptionModel deviceexception = new DeviceExceptionModel()
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Informations incomplétes",
                    Explication = "Les informations sont incomplétes",
                    Message = "106 – Les informations sont incomplètes.",
                    Interface = "Formulaire Escalade",
                    Code_ER = "0146"
                };
                await _iDeviceExceptionRepository.Insert(deviceexception);
                await ShowPopup(AppResources.msg106, "Attention !", new Command(async () => await ClosePopups()));
            }
        }

        /// <summary>
        /// Gives the same confirmation as the GPS-enabled path, so Accepted runs with the
        /// coordinates Settings already holds.
        /// </summary>
        async Task OkPressedGPSDisable()
        {
            await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler", new Command(async () => await Accepted()),
                          new Command(async () => await ClosePopups()));
        }

        /// <summary>
        /// The form is discarded only after the user confirms. Declining just closes the popups.
        /// </summary>
        async void Cancel()
        {
            await ShowConfirmPopup(AppResources.msg302, "Annulation", "Confirmer", "Annuler", new Command(async () => await AcceptedCancel()),
                          new Command(async () => await ClosePopups()));
        }

        /// <summary>
        /// The static flags are checked in order, isEscaladePbClic first. The PB path clears
        /// isEscaladeclic and pops the page. The escalation path navigates to ActionsListView and
        /// closes popups afterwards. Otherwise the counters are recomputed and the page is popped.
        /// </summary>
        async Task AcceptedCancel()
        {
            try
            {
                if (BaseViewModel.isEscaladePbClic)
                {
                    BaseViewModel.isEscaladeclic = false;
                    await ClosePopups();
                    await App.Current.MainPage.Navigation.PopAsync();
                }
                else if (BaseViewModel.isEscaladeclic)
                {
                    await _iNavigationService.NavigateTo(new ActionsListView());

                    await ClosePopups();
                }
                else
                {
                    ActionNumbers = actionsToValidate.Count;
                    // Sums the six pending lists. For example, 2 actions, 1 photo, 0 plans, 1
                    // escalation, 0 comments and 0 measure files give 4.
                    ActionToSyncNumbers = actionsToSync.Count + actionsToSyncPhoto.Count + actionsToSyncPlan.Count + actionsToSyncEscalade.Count + actionsToSyncComment.Count + FichierMesureToSych.Count;
                    await ClosePopups();
                    await App.Current.MainPage.Navigation.PopAsync();
                } 
            }
            catch (Exception ex)
            {
                // The full exception text goes into Explication, while the user sees only the
                // generic 124 message.
                DeviceExceptionModel deviceexception = new DeviceExceptionModel()
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme annulation formulaire escalade",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Formulaire escalade",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceexception);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }
        }

        /// <summary>
        /// Each write is awaited on its own, in this order: PB declarations, the escalation insert,
        /// then the action count. An exception partway leaves the earlier writes in place, closes
        /// popups, logs the error and shows the generic message.
        /// </summary>
        private async Task Accepted()
        {
            await ShowLoadingPopup(string.Empty);
            try
            {
                // Limited to the current task and the current user, so only PBs this user added on
                // the device are marked declared.
                string pbtachedeviceQuery = string.Format("SELECT *  FROM pbTacheDevice where IdTache =  {0} and Iduser = {1}",
                                                currenttache.Id_tache,currentuserid);
                List<PbTacheDeviceModel> listpbDevice = (await _iActionPbDeviceRepository.ExecuteQuery(pbtachedeviceQuery)).ToList();
                foreach (var pbDevice in listpbDevice)
                {
                    pbDevice.Date_declaration = DateTime.Now;
                    // Statut 1 marks the PB as declared; AcceptedPB creates these rows with Statut
                    // 0.
                    pbDevice.Statut = 1;
                    await _iActionPbDeviceRepository.Update(pbDevice);
                }

                // Id_resp_escalade comes from the task's Id_user_device, not from currentuserid.
                // Latitude and longitude come from Settings, as last stored by Done or earlier.
                ActionEscaladeModel actionescalade = new ActionEscaladeModel()
                {
                    Statut = 1,
                    Date_escalade = DateTime.Now,
                    Id_tache_trav = currenttache.Id_tache,
                    Id_resp_escalade = currenttache.Id_user_device,
                    Type_escalade = SelectedTypeEscalade,
                    Comment = DetailEscalade,
                    Latitude = Settings.GeneralSettingsGpsLatitude,
                    Longitude = Settings.GeneralSettingsGpsLongitude,
                    PB = SelectedTypePB,
                    id_Technique = idTechnique,
                };
                await _iActionEscaladeRepository.Insert(actionescalade);

                string actionQuery = string.Format("SELECT * FROM actions where Id_tache = {0}", actionescalade.Id_tache_trav);
                // Takes the first action row for the task. If there is none, action_to_update is
                // null and the increment throws into the catch block, after the escalation has
                // already been inserted.
                AppointmentSql action_to_update = (await _iActionsRepository.ExecuteQuery(actionQuery)).FirstOrDefault();
                action_to_update.ActionEscaladeCount += 1;
                await _iActionsRepository.Update(action_to_update);

                // Reloads every escalation row in the repository, not just this task's rows. The
                // sync counter grows by one instead of being recomputed from the lists.
                actionsToSyncEscalade = await _iActionEscaladeRepository.Get<ActionEscaladeModel>();
                ActionToSyncNumbers += 1;

                // The PB path goes to HomeView. The other two paths post their list message before
                // popping the page, and popups close only after navigation.
                if (BaseViewModel.isEscaladePbClic)
                {
                    await _iNavigationService.NavigateTo(new HomeView());
                }
                else if (BaseViewModel.isEscaladeclic)
                {
                    MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListViewLoaded");
                    await App.Current.MainPage.Navigation.PopAsync();
                }
                else
                {
                    MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
                    await App.Current.MainPage.Navigation.PopAsync();
                }
                await ClosePopups();                          
            }
            catch (Exception ex)
            {
                await ClosePopups();
                DeviceExceptionModel deviceexception = new DeviceExceptionModel()
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec enregistrement formulaire Escalade",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Formulaire Escalade",
                    Code_ER = "0127"
                };
                await _iDeviceExceptionRepository.Insert(deviceexception);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }
        }

        /// <summary>
        /// Has three rules. With the PB picker visible, it needs type and detail. With the
        /// identifier field visible, it also needs idTechnique. Otherwise it needs type and detail.
        /// For example, type "PA", detail "x" and an empty idTechnique give false and the invalid
        /// color. The color is set as a side effect of every call.
        /// </summary>
        bool IsValideForm()
        {
            if (IsVisiblePickerPB == true)
            {
                if ( !string.IsNullOrEmpty(SelectedTypeEscalade) && !string.IsNullOrEmpty(DetailEscalade))
                {
                    BtnColor = "#58ACFA";
                    return true;
                }
            }
            else if (IsVisibleIdTechnique == true)
            {
                if (!string.IsNullOrEmpty(SelectedTypeEscalade) && !string.IsNullOrEmpty(idTechnique) && !string.IsNullOrEmpty(DetailEscalade))
                {
                    BtnColor = "#58ACFA";
                    return true;
                }
            }
            else if (!string.IsNullOrEmpty(SelectedTypeEscalade)  && !string.IsNullOrEmpty(DetailEscalade))
            {
                BtnColor = "#58ACFA";
                return true;
            }

            BtnColor = "#BDBDBD";
            return false;
        }

        /// <summary>
        /// Reads the SelectedTypeEscalade property rather than its parameter, so it works on the
        /// value current when it runs. For "PB" with task PBs A and B and device PB C, the list
        /// becomes A, B, C and the remove button appears. Exceptions only close popups.
        /// </summary>
        async Task FillPickerPb(string selectedTypeEscalade)
        {
            try
            {
                if (!string.IsNullOrEmpty(SelectedTypeEscalade) && SelectedTypeEscalade.Equals("PB"))
                {
                    // Filters on the task only, unlike the query in Accepted, which also filters
                    // on the user.
                    List<PbTacheDeviceModel> pbdeviceadded = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);
                    if (pbdeviceadded.Count > 0)
                    {
                        var listresult = (from pb in await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache)
                                          select pb.IPON_PT).ToList().Concat((from pb in pbdeviceadded
                                                                              select pb.ID_PB).ToList()
                                          );
                        ListPbs = new ObservableCollection<string>(listresult);
                        if (listresult == null)
                        {
                            IsVisiblePickerPB = false;
                        }
                        IsVisibleRemoveBtn = true;

                    }
                    else
                    {
                        var listresult = (from pb in await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache)
                                          select pb.IPON_PT).ToList();
                        ListPbs = new ObservableCollection<string>(listresult);
                        if (listresult == null)
                        {
                            IsVisiblePickerPB = false;
                        }
                    }

                    // Hides and clears the technical identifier before showing the PB picker. The
                    // idTechnique setter re-validates with the previous picker flag, and the
                    // IsValideForm call at the end of the method settles the final state.
                    IsVisibleIdTechnique = false;
                    idTechnique = string.Empty;
                    IsVisiblePickerPB = true;
                }
                // A separate if, not an else: for "PB" neither this branch nor the empty-type
                // branch runs.
                if (!string.IsNullOrEmpty(SelectedTypeEscalade) && !SelectedTypeEscalade.Equals("PB"))
                {
                    IsVisiblePickerPB = false;
                    IsVisibleRemoveBtn = false;
                    SelectedTypePB = string.Empty;
                    // Runs only for non-empty types other than "PB", so the PA, FOA or default
                    // label is always the one chosen here.
                    await FillIdentifiant(SelectedTypeEscalade);
                }
                else if (string.IsNullOrEmpty(SelectedTypeEscalade))
                {
                    IsVisiblePickerPB = false;
                    IsVisibleRemoveBtn = false;
                    SelectedTypePB = string.Empty;
                }
                IsValideForm();
            }
            catch (Exception ex)
            {
                await ClosePopups();
            }
        }

        /// <summary>
        /// Every non-empty type shows the identifier field. Only the label changes: "PA" gives
        /// "Identifiant PA", "FOA" gives "Identifiant FOA" and any other type, such as "Laser",
        /// gives "Identifiant technique".
        /// </summary>
        async Task FillIdentifiant(string selectedTypeEscalade)
        {
            try
            {
                if (!string.IsNullOrEmpty(SelectedTypeEscalade))
                {
                    switch (SelectedTypeEscalade)
                    {
                        case "PA":
                            {
                                IsVisibleIdTechnique = true;
                                Identifiant = "Identifiant PA";
                                break;
                            }
                        case "FOA":
                            {
                                IsVisibleIdTechnique = true;
                                Identifiant = "Identifiant FOA";
                                break;
                            }
                        default:
                            {
                                IsVisibleIdTechnique = true;
                                Identifiant = "Identifiant technique";
                                break;
                            }
                    }

                }
                else if (string.IsNullOrEmpty(SelectedTypeEscalade))
                {
                    IsVisibleIdTechnique = false;
                    idTechnique = string.Empty;
                    Identifiant = string.Empty;
                }
            }
            catch (Exception ex)
            {
                await ClosePopups();
            }

        }

        /// <summary>
        /// Confirm passes PBToAdd as it stands when the command runs. Cancel clears it through
        /// CancelAddPb.
        /// </summary>
        async Task AddPB()
        {
            await ShowPopupPB(string.Empty, "Saisir PB", "Confirmer", "Annuler", new Command(async () => await AcceptedPB(PBToAdd)),
                          new Command(async () => await CancelAddPb()));
        }

        /// <summary>
        /// Empty input only clears the field and leaves the popup open. An ID already in ListPbs,
        /// matched by exact string comparison, is logged and reported. A new ID is appended, stored
        /// with Statut 0 and IsSynchronized false, selected, and the popup is closed.
        /// </summary>
        async Task AcceptedPB(string pbToSave)
        {
            try
            {
                if (string.IsNullOrEmpty(pbToSave)) {
                    PBToAdd = null;
                }
                else if(ListPbs.Contains(pbToSave))
                {
                    PBToAdd = null;
                    DeviceExceptionModel deviceexception = new DeviceExceptionModel()
                    {
                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "ID PB déjà existant",
                        Explication = "ID PB saisi existe dans la liste déroulante",
                        Message = "125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.",
                        Interface = "Formulaire Escalade",
                        Code_ER = "0148"
                    };
                    await _iDeviceExceptionRepository.Insert(deviceexception);
                    await ShowPopup("125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.", "ID PB déjà existant", new Command(async () => await ClosePopups()));
                }
                else
                {
                    // The ID is added to the picker before the insert, so the picker shows it even
                    // if the insert then throws.
                    ListPbs.Add(pbToSave);
                    PbTacheDeviceModel pbtacheDevice = new PbTacheDeviceModel()
                    {
                        Statut = 0,
                        IdTache = currenttache.Id_tache,
                        Iduser = currentuserid,
                        ID_PB = pbToSave,
                        IsSynchronized = false
                    };
                    await _iActionPbDeviceRepository.Insert(pbtacheDevice);
                    IsVisibleRemoveBtn = true;
                    SelectedTypePB = pbToSave;
                    await ClosePopups();
                    PBToAdd = null;
                }               
            }
            catch (Exception ex)
            {
                // Fills the inherited deviceException instance rather than building a new model as
                // the other handlers do.
                deviceException.Libelle = "Probléme validation PB";
                deviceException.Explication = ex.ToString();
                deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                deviceException.Code_ER = "0125";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }
        }

        /// <summary>
        /// Clearing PBToAdd makes the next AddPB popup start empty.
        /// </summary>
        async Task CancelAddPb()
        {
            await ClosePopups();
            PBToAdd = null;
        }

        /// <summary>
        /// Visibility follows the repository count for the task: one or more device PBs show the
        /// remove button, zero hide it.
        /// </summary>
        async Task ShowDeleteIcon()
        {
            List<PbTacheDeviceModel> pbdeviceadded = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);
            if (pbdeviceadded.Count>0)
            {
                IsVisibleRemoveBtn = true;
            }
            else
            {
                IsVisibleRemoveBtn = false;
            }
        }

        /// <summary>
        /// Removes only the first matching ID from the picker, then deletes the row. SelectedTypePB
        /// is cleared, so no deleted ID stays selected, and the remove button is re-evaluated from
        /// what the repository still holds.
        /// </summary>
        async Task RemovePB(PbTacheDeviceModel pbDevice)
        {
            ListPbs.Remove(pbDevice.ID_PB);
            await _iActionPbDeviceRepository.Delete(pbDevice);
            SelectedTypePB = null;
            await ShowDeleteIcon();
            await ClosePopups();
        }

        async Task ShowPBDeviceList()
        {
            // This empty list is replaced on the next line by the query result.
            ListPBDevice = new List<PbTacheDeviceModel>();
            ListPBDevice = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);
            // Sizes the popup list at 50 per row, so four device PBs give 200.
            height = ListPBDevice.Count * 50;
            await ShowPopupPbDevice("Veuillez sélectionner l'ID PB que vous souhaitez supprimer totalement. Uniquement PB rajoutés depuis le mobile.", ListPBDevice, new Command(async () => await ClosePopups()));
        }
        #endregion Methods

    }
}
