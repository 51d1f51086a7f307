/*
 * Records a comment against the current task, with a type from a fixed list, a free-text detail,
 * an optional PB identifier or technical identifier, and the GPS coordinates held in Settings.
 * Setting the comment type starts FillPickerPb, which loads PB identifiers from two repositories
 * and chooses which extra input is visible. Each input setter re-runs IsValideForm, which both
 * answers validity and recolours the save button. Done checks validity and location permission,
 * stores a fresh fix in Settings and asks for confirmation. Accepted then stamps the task's
 * device-added PBs, inserts the comment, bumps the task's comment counter and navigates back,
 * while refusals and failures are logged as DeviceExceptionModel rows before a popup is shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using VELTAREX.Helpers;
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Utils;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Depends on state and helpers not declared in this class, such as currenttache,
    /// currentuserid, the popup methods and the pending-sync lists. Every save and logging path
    /// reads currenttache.Id_tache, so a task must be current before any command runs.
    /// </summary>
    public class CommentViewModel : BaseViewModel
    {

        #region Lists


        /// <summary>
        /// Holds the last fix taken by Done. It is set to null when the lookup throws, and in that
        /// case the Settings coordinates keep their earlier values.
        /// </summary>
        private Position positionuser;

        /// <summary>
        /// "PB" is the only entry that switches the form to the PB picker. Every other non-empty
        /// entry shows the technical identifier field through FillIdentifiant.
        /// </summary>
        private readonly List<string> _Typecommnent = new List<string>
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

        public List<string> TypesComment
        {
            get { return _Typecommnent; }
        }
        #endregion

        #region binding



        /// <summary>
        /// True only while the type is "PB". While it is true, IsValideForm requires a selected PB.
        /// </summary>
        private bool _IsVisiblePickerPB;


        /// <summary>
        /// Shown for every non-empty type other than "PB". While it is true, IsValideForm requires
        /// idTechnique.
        /// </summary>
        private bool _IsVisibleIdTechnique;



        /// <summary>
        /// Picker items: IPON_PT values from the task's PbTacheModel rows, followed by ID_PB values
        /// of rows added on this device. AcceptedPB checks this list for duplicates and appends to
        /// it, and RemovePB removes from it.
        /// </summary>
        private ObservableCollection<string> _ListPbs;

        public ObservableCollection<string> ListPbs
        {
            get => _ListPbs;
            set
            {
                _ListPbs = value;
                OnPropertyChanged(nameof(ListPbs));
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

        public bool IsVisibleIdTechnique
        {
            get { return _IsVisibleIdTechnique; }
            set
            {
                _IsVisibleIdTechnique = value ;
                OnPropertyChanged(nameof(IsVisibleIdTechnique));
            }
        }

        private string _SelectedTypeComment;

        /// <summary>
        /// IsValideForm runs before FillPickerPb, and FillPickerPb is not awaited. So the validity
        /// check here uses the visibility flags of the previous type. It runs again at the end of
        /// FillPickerPb, and when SelectedTypePB or idTechnique change afterwards.
        /// </summary>
        public string SelectedTypeComment
        {
            get { return _SelectedTypeComment; }
            set {
                // Unlike SelectedTypePB, there is no equality check here, so reassigning the same
                // type still reloads the PB list and re-validates. Init relies on this when it
                // assigns null.
                _SelectedTypeComment = value; 
                OnPropertyChanged(nameof(SelectedTypeComment));
                IsValideForm();
                FillPickerPb(_SelectedTypeComment);
            }
        }
        private string _SelectedTypePB = string.Empty;

        public string SelectedTypePB
        {
            get { return _SelectedTypePB; }
            set
            {
                // The guard stops repeated identical assignments, such as FillPickerPb setting
                // string.Empty on every non-PB type, from raising change notifications and
                // re-validating each time.
                if (_SelectedTypePB != value)
                {
                    _SelectedTypePB = value;
                    OnPropertyChanged(nameof(SelectedTypePB));
                    IsValideForm();

                }
            }
        }

        
        private string _AddPBIcon = "AddEnabled.png";

        public string AddPBIcon
        {
            get { return _AddPBIcon; }
            set
            {
                _AddPBIcon = value;
                OnPropertyChanged(nameof(AddPBIcon));
            }
        }
        private string _DetailComment;
        public string DetailComment
        {
            get { return _DetailComment; }
            // Each edit re-runs IsValideForm, so the button colour follows the typing.
            set { _DetailComment = value; OnPropertyChanged(nameof(DetailComment)); IsValideForm(); }
        }
        /// <summary>
        /// Written only by IsValideForm: "#58ACFA" when the form passes, "#BDBDBD" otherwise. The
        /// initial value matches the failing state, which is the state of an empty form.
        /// </summary>
        private string _BtnColor = "#BDBDBD";
        public string BtnColor
        {
            get { return _BtnColor; }
            set
            {
                _BtnColor = value;
                OnPropertyChanged(nameof(BtnColor));
            }
        }


        private string _IdTechnique = string.Empty;

        /// <summary>
        /// Each change re-validates. FillPickerPb clears this field when the type becomes "PB", and
        /// Init clears it on load, so a PB comment is saved with an empty technical ID.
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
        /// Label text for the technical identifier field, chosen by FillIdentifiant from the
        /// comment type.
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

        private string _PBToAdd;

        /// <summary>
        /// Bound to the entry in the add-PB popup. AcceptedPB and CancelAddPb reset it to null once
        /// they have used it.
        /// </summary>
        public string PBToAdd
        {
            get { return _PBToAdd; }
            set
            {
                _PBToAdd = value;
                OnPropertyChanged(nameof(PBToAdd));
            }
        }

        private bool _IsVisibleRemoveBtn;

        /// <summary>
        /// Meant to be true while the task has at least one PB added from the device.
        /// ShowDeleteIcon recomputes it from the repository after a removal.
        /// </summary>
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
            get { return _AddDeleteIcon; }
            set
            {
                _AddDeleteIcon = value;
                OnPropertyChanged(nameof(AddDeleteIcon));
            }
        }

        private ObservableCollection<string> _ListPbsDevice;

        public ObservableCollection<string> ListPbsDevice
        {
            get => _ListPbsDevice;
            set
            {
                _ListPbsDevice = value;
                OnPropertyChanged(nameof(ListPbsDevice));
            }
        }

        private List<PbTacheDeviceModel> _PbDevice;

        public List<PbTacheDeviceModel> PbDevice
        {
            get => _PbDevice;
            set
            {
                _PbDevice = value;
                OnPropertyChanged(nameof(PbDevice));
            }
        }

        /// <summary>
        /// Set by ShowPBDeviceList to 50 per device-added PB, sizing the removal popup. For
        /// example, 3 rows give 150 and none give 0.
        /// </summary>
        private int _height;
        public int height
        {
            get { return _height; }
            set { _height = value; OnPropertyChanged(nameof(height)); }
        }


        #endregion

        #region COMMANDS

        public ICommand DoneCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand AcceptedCommand { get; set; }

        public ICommand AddPBCommand { get; set; }

        public ICommand ShowPBDevice { get; set; }
        public ICommand RemovePBCommand { get; set; }

        #endregion

        #region Constructor

        public CommentViewModel(INavigationService _iNavigationService, IRepository<PbTacheModel> _iActionPbRepository, IRepository<AppointmentSql> _iActionsRepository, IRepository<DeviceExceptionModel> _iDeviceExceptionRepository, IRepository<PbTacheDeviceModel> _iActionPbDeviceRepository, IRepository<ActionCommentModel> _iActionCommentRepository)
        {

            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iNavigationService = _iNavigationService;
            this._iActionsRepository = _iActionsRepository;
            this._iActionCommentRepository = _iActionCommentRepository;
            this._iActionPbRepository = _iActionPbRepository;
            this._iActionPbDeviceRepository = _iActionPbDeviceRepository;

            // AcceptedCommand runs Accepted directly, skipping the form and GPS checks that Done
            // performs first.
            DoneCommand = new Command(async () => await Done());
            CancelCommand = new Command(async () => await Cancel());
            AcceptedCommand = new Command(async () => await Accepted());

            AddPBCommand = new Command(async () => await AddPB());
            // The parameter is the PbTacheDeviceModel row to delete. It must be non-null, because
            // RemovePB reads its ID_PB without a guard.
            RemovePBCommand = new Command<PbTacheDeviceModel>(async (PbTacheDeviceModel pbDevice) => await RemovePB(pbDevice));

            ShowPBDevice = new Command(async () => await ShowPBDeviceList());

            // The subscription is keyed on this instance, so the form is reset each time the view
            // posts CommentDetailsLoaded.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this,
                "CommentDetailsLoaded", m =>
                {
                    Init();
                });
        }

        /// <summary>
        /// With a null type, FillPickerPb reaches no await and finishes inside the setter: it hides
        /// the picker and remove button and empties SelectedTypePB. The lines after that repeat
        /// those flags and also hide and clear the technical ID.
        /// </summary>
        private void Init()
        {
            DetailComment = null;
            SelectedTypeComment = null;
            idTechnique = string.Empty;
            IsVisiblePickerPB = false;
            IsVisibleIdTechnique = false;
            IsVisibleRemoveBtn = false;
        }
        #endregion

        #region MethodImplementation

        [Obsolete]
        public async Task Done()
        {
            // There are four outcomes, each ending in a popup. An invalid form logs code 0146. A
            // refused location permission logs 0144. Disabled GPS logs 0145 and still leads to
            // confirmation through OkPressedGPSDisable. Otherwise a fix is attempted and the
            // confirmation popup leads to Accepted.
            try
            {
                await ShowLoadingPopup(string.Empty);
                if (IsValideForm())
                {
                    if (await PermissionsUtils.CheckPermissions(Permission.Location))
                    {
                        var locator = CrossGeolocator.Current;
                        locator.DesiredAccuracy = 50;

                        if (locator.IsGeolocationEnabled)
                        {
                            try
                            {
                                // Waits at most five seconds. A timeout or any other failure
                                // leaves positionuser null, and the flow still goes on to
                                // confirmation with the coordinates already in Settings.
                                positionuser =
                                    await CrossGeolocator.Current.GetPositionAsync(TimeSpan.FromSeconds(5));
                            }
                            catch (Exception)
                            {
                               
                                positionuser = null;
                            }


                            if (positionuser != null)
                            {
                                // Invariant culture keeps a dot as the decimal separator, for
                                // example 48.85 rather than 48,85 under a French locale, because
                                // Accepted copies these strings straight into the comment row.
                                // Altitude is stored here, but Accepted reads only latitude and
                                // longitude.
                                Settings.GeneralSettingsGpsLatitude =
                                    positionuser.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                Settings.GeneralSettingsGpsLongitude =
                                    positionuser.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                Settings.GeneralSettingsGpsAltitude =
                                    positionuser.Altitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            }

                            // Confirm runs Accepted. Cancel only closes the popups and leaves the
                            // form filled.
                            await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler",
                                new Command(async () => await Accepted()), new Command(async () => await ClosePopups()));

                        }
                        else
                        {
                            // GPS is switched off. The row is logged with the current task, user
                            // and device, and acknowledging the popup still leads to the save
                            // confirmation.
                            var deviceException = new DeviceExceptionModel()
                            {
                                Id_tache_trav = currenttache.Id_tache,
                                Date_exception = DateTime.Now,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Id_user = currentuserid,
                                Libelle = "Problème accès GPS",
                                Explication = "GPS non activé",
                                Message = "105 – VELTAREX ne peut pas accéder à votre position GPS.",
                                Interface = "Formulaire Commentaire",
                                Code_ER = "0145"
                            };

                            await _iDeviceExceptionRepository.Insert(deviceException);

                            await ShowPopup(AppResources.msg105, "Problème accès GPS",
                                new Command(async () => await OkPressedGPSDisable()));
                        }
                    }
                    else
                    {
                        // Location permission is refused. The row is logged, the popup only
                        // closes, and nothing is saved on this path.
                        var deviceException = new DeviceExceptionModel()
                        {
                            Id_tache_trav = currenttache.Id_tache,
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Problème accès GPS",
                            Explication = "GPS non activé",
                            Message = "108-VELTAREX Device n'a pas le droit d'accéder au GPS. Mettez à jour vos paramètres",
                            Interface = "Formulaire commentaire",
                            Code_ER = "0144"
                        };

                        await _iDeviceExceptionRepository.Insert(deviceException);

                        await ShowPopup(AppResources.msg108, "Problème accès GPS", new Command(async ()=>await ClosePopups()));
                    }
                }
                else
                {
                    // IsValideForm returned false and has already set the button to the failing
                    // colour.
                    var deviceException = new DeviceExceptionModel()
                    {
                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Informations incomplétes",
                        Explication = "Les informations sont incomplétes",
                        Message = "106 – Les informations sont incomplètes.",
                        Interface = "Formulaire Commentaire",
                        Code_ER = "0146"
                    };

                    await _iDeviceExceptionRepository.Insert(deviceException);
                    await ShowPopup(AppResources.msg106, "Attention !", new Command(async () => await ClosePopups()));
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above lands here, including one thrown by the logging
                // inserts themselves. The full exception text is kept in Explication.
                var deviceException = new DeviceExceptionModel
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme enregistrement commentaire",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Formulaire commentaire",
                    Code_ER = "0125"
                };

                await _iDeviceExceptionRepository.Insert(deviceException);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));

            }
        }

        /// <summary>
        /// Reached after the GPS-disabled warning. It offers the same confirmation as the normal
        /// path, so the comment is saved with whatever coordinates Settings already holds.
        /// </summary>
        private async Task OkPressedGPSDisable()
        {
            await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler",
                                new Command(async () => await Accepted()), new Command(async () => await ClosePopups()));
        }

        private async Task Cancel()
        {
            // Asks before discarding. Only the confirm button reaches AcceptedCancel and leaves
            // the page.
            await ShowConfirmPopup(AppResources.msg302, "Annulation", "Confirmer", "Annuler", new Command(async () => await AcceptedCancel()), new Command(async () => await ClosePopups()));
        }

        private async Task AcceptedCancel()
        {
            // Recomputes both counters from the pending lists before leaving. ActionToSyncNumbers
            // sums six lists: for example, 2 actions, 1 photo and 3 comments with the others empty
            // give 6.
            ActionNumbers = actionsToValidate.Count;
            ActionToSyncNumbers = actionsToSync.Count + actionsToSyncPhoto.Count + actionsToSyncPlan.Count + actionsToSyncEscalade.Count
                                  + actionsToSyncComment.Count + FichierMesureToSych.Count;



            await ClosePopups();
            await Application.Current.MainPage.Navigation.PopAsync();
        }


        private async Task
            Accepted()
        {

            // The steps run in sequence with no rollback: device PBs are updated, then the comment
            // is inserted, then the task counter is raised. An exception partway through leaves
            // the earlier writes in place.
            await ShowLoadingPopup(string.Empty);
            try
            {

                // Every device-added PB row for this task and user gets the declaration time and
                // Statut 1, whether or not it is the PB chosen in the form. AcceptedPB creates
                // these rows with Statut 0.
                var pbTacheDevices = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb =>
                    pb.IdTache == currenttache.Id_tache && pb.Iduser == currentuserid);
                foreach (var pbTacheDevice in pbTacheDevices)
                {
                    pbTacheDevice.Date_declaration = DateTime.Now;
                    pbTacheDevice.Statut = 1;
                    await _iActionPbDeviceRepository.Update(pbTacheDevice);
                }

                // Coordinates come from Settings rather than positionuser, so a failed fix reuses
                // the previous values. PB is empty for non-PB types and id_Technique is empty for
                // PB, because FillPickerPb clears the unused field.
                var actionComment = new ActionCommentModel
                {
                    Statut = 1,
                    Date_comment = DateTime.Now,
                    Id_tache_trav = currenttache.Id_tache,
                    Id_resp_comment = currenttache.Id_user_device,
                    Type_comment = SelectedTypeComment,
                    Comment = DetailComment,
                    Latitude = Settings.GeneralSettingsGpsLatitude,
                    Longitude = Settings.GeneralSettingsGpsLongitude,
                    PB = SelectedTypePB,
                    id_Technique = idTechnique

                };
                await _iActionCommentRepository.Insert(actionComment);

                // Only the first task row with this Id_tache is read and updated.
                var actionToUpdate = (await _iActionsRepository.Get<AppointmentSql>(action =>
                    action.Id_tache == actionComment.Id_tache_trav)).FirstOrDefault();
                actionToUpdate.ActionCommentaireCount++;

                await _iActionsRepository.Update(actionToUpdate);
                // Reloads the whole comment table, so the pending list now includes the row just
                // inserted. ActionToSyncNumbers is raised by one instead of being recomputed.
                actionsToSyncComment = await _iActionCommentRepository.Get<ActionCommentModel>();

                ActionToSyncNumbers++;



                // Tells the actions list view to reload before this page is popped.
                MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");

                await ClosePopups();
                await Application.Current.MainPage.Navigation.PopAsync();

            }
            catch (Exception ex)
            {


                // The loading popup is closed first, then the failure is logged and the error
                // popup is shown.
                await ClosePopups();

                var deviceException = new DeviceExceptionModel
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec enregistrement formulaire Commentaire",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Formulaire Commentaire",
                    Code_ER = "0125"
                };

                await _iDeviceExceptionRepository.Insert(deviceException);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }

        }

        /// <summary>
        /// Enables saving in one of three cases: (1) the PB picker is visible and type, detail and
        /// PB are set; (2) the ID field is visible and type, ID and detail are set; (3) neither is
        /// visible and type and detail are set.
        /// </summary>
        private bool IsValideForm()
        {
            // Checked first, so a PB comment passes only once a PB is selected.
            if (IsVisiblePickerPB
                && !string.IsNullOrEmpty(SelectedTypeComment)
                && !string.IsNullOrEmpty(DetailComment)
                && !string.IsNullOrEmpty(SelectedTypePB))
            {
                BtnColor = "#58ACFA";
                return true;
            }
            else
            {
                // With the ID field visible, idTechnique is required. If it is empty, control
                // falls through to the failing exit even when the type and detail are set.
                if (IsVisibleIdTechnique)
                {
                    if (!string.IsNullOrEmpty(SelectedTypeComment)
                        && !string.IsNullOrEmpty(idTechnique)
                        && !string.IsNullOrEmpty(DetailComment))
                    {
                        BtnColor = "#58ACFA";
                        return true;
                    }
                }
                else if (!IsVisiblePickerPB)
                {
                    // Reached only when neither extra field is visible, for example while
                    // FillPickerPb is still loading for a new type.
                    if (!string.IsNullOrEmpty(SelectedTypeComment)
                        && !string.IsNullOrEmpty(DetailComment))
                    {
                        BtnColor = "#58ACFA";
                        return true;
                    }
                }
                // Shared failing exit. For example, type "PB" with detail set, the picker visible
                // and no PB chosen fails the first test, skips the ID branch, and skips the last
                // branch because the picker is visible, landing here.
                BtnColor = "#BDBDBD";
                return false;
            }
        }

        private async Task FillPickerPb(string selectedTypeComment)
        {

            try
            {
                // Branches on the current SelectedTypeComment property. If the type changes during
                // a repository await, the later checks read the newer value.
                if (!string.IsNullOrEmpty(SelectedTypeComment) && SelectedTypeComment.Equals("PB"))
                {
                    // Device-added PBs are counted for the task across all users, while Accepted
                    // stamps only the current user's rows.
                    var pbdeviceadded = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb =>
                        pb.IdTache == currenttache.Id_tache);

                    if (pbdeviceadded.Count > 0)
                    {
                        var pbTache = await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache);
                        // The picker lists task PBs first, then device PBs. Concat keeps
                        // duplicates: task PBs [A, B] plus device PB [B] give [A, B, B].
                        var pbTacheIds = pbTache.Select(pb => pb.IPON_PT).ToList();
                        var pbDeviceIds = pbdeviceadded.Select(pb => pb.ID_PB).ToList();

                        var listresult = pbTacheIds.Concat(pbDeviceIds);

                        ListPbs = new ObservableCollection<string>(listresult);


                        if (ListPbs == null)
                        {
                            IsVisiblePickerPB = false;
                        }

                        // The remove button is turned on only when device-added PBs exist. The
                        // else branch leaves it unchanged.
                        IsVisibleRemoveBtn = true;
                    }
                    else
                    {
                        var listresult = (await _iActionPbRepository.Get<PbTacheModel>(pb =>
                            pb.IdTache == currenttache.Id_tache)).Select(pb => pb.IPON_PT).ToList();
                        ListPbs = new ObservableCollection<string>(listresult);

                        if (ListPbs == null)
                        {
                            IsVisiblePickerPB = false;
                        }
                    }

                    // PB mode: the ID field is hidden and cleared, then the picker is shown.
                    IsVisibleIdTechnique = false;
                    idTechnique = string.Empty;
                    IsVisiblePickerPB = true;
                }

                // Any other non-empty type hides the picker and remove button and empties the PB
                // choice. FillIdentifiant then shows the ID field with a label suited to the type.
                if (!string.IsNullOrEmpty(SelectedTypeComment) && !SelectedTypeComment.Equals("PB"))
                {
                    IsVisiblePickerPB = false;
                    SelectedTypePB = string.Empty;
                    IsVisibleRemoveBtn = false;
                    await FillIdentifiant(SelectedTypeComment);
                }
                else
                {
                    // Null or empty type, as set by Init: the PB controls are hidden and the PB
                    // choice is cleared. The ID field flags are left to the caller.
                    if (string.IsNullOrEmpty(SelectedTypeComment))
                    {
                        IsVisiblePickerPB = false;
                        IsVisibleRemoveBtn = false;
                        SelectedTypePB = string.Empty;
                    }
                }
                // Final check, now that the visibility flags match the type.
                IsValideForm();
            }
            catch (Exception)
            {
                // A repository failure only closes popups. The flags keep whatever values they had
                // reached before the exception.
                await ClosePopups();
            }

        }

        private async Task FillIdentifiant(string selectedTypeComment)
        {
            try
            {
                if (!string.IsNullOrEmpty(SelectedTypeComment))
                {
                    // Every type reaching this switch shows the ID field and only the label
                    // differs. "PA" and "FOA" get their own labels; every other type, such as
                    // "Poteau" or "Autre", gets the generic one.
                    switch (SelectedTypeComment)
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

                if (string.IsNullOrEmpty(SelectedTypeComment))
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

        private async Task AddPB()
        {
            // The confirm command reads PBToAdd when it is pressed, not when this popup opens, so
            // it receives the text typed into the popup.
            await ShowPopupPB(string.Empty, "Saisir PB", "Confirmer", "Annuler", new Command(async () => await AcceptedPB(PBToAdd)), new Command(async () => await CancelAddPb()));
        }

        private async Task AcceptedPB(string pbToSave)
        {
            try
            {
                // An empty entry is ignored: nothing is saved or logged, and this path does not
                // close the popup.
                if (string.IsNullOrEmpty(pbToSave))
                {
                    PBToAdd = null;
                    return;
                }

                // ListPbs must already be filled, which FillPickerPb does for type "PB". The
                // duplicate test is an exact, case-sensitive match against both task and device
                // PBs.
                if (ListPbs.Contains(pbToSave))
                {
                    PBToAdd = null;

                    var existingPbException = new DeviceExceptionModel()
                    {
                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "ID PB déjà existant",
                        Explication = "ID PB saisi existe dans la liste déroulante",
                        Message = "125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.",
                        Interface = "Formulaire Commentaire",
                        Code_ER = "0148"
                    };

                    await _iDeviceExceptionRepository.Insert(existingPbException);

                    await ShowPopup("125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.", "ID PB déjà existant", new Command(async () => await ClosePopups()));
                }
                else
                {
                    // The new PB is added to the picker and stored as an unsynchronized device row
                    // with Statut 0, which Accepted later changes to 1. Selecting it re-runs
                    // validation.
                    ListPbs.Add(pbToSave);

                    var actionpbdevice = new PbTacheDeviceModel
                    {
                        Statut = 0,
                        IdTache = currenttache.Id_tache,
                        Iduser = currentuserid,
                        ID_PB = pbToSave,
                        IsSynchronized = false
                    };
                    await _iActionPbDeviceRepository.Insert(actionpbdevice);
                    IsVisibleRemoveBtn = true;

                    SelectedTypePB = pbToSave;

                    IsVisibleRemoveBtn = true;
                    await ClosePopups();
                    PBToAdd = null;
                }

            }
            catch (Exception e)
            {
                // Fills four fields of the shared deviceException instance before inserting it,
                // whereas the other handlers build a new object. Its task, user and device fields
                // keep whatever values it already held.
                deviceException.Libelle = "Probléme validation PB";
                deviceException.Explication = e.ToString();
                deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                deviceException.Code_ER = "0125";

                await _iDeviceExceptionRepository.Insert(deviceException);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }


        }

        private async Task CancelAddPb()
        {
            await ClosePopups();
            PBToAdd = null;
        }

        private async Task ShowDeleteIcon()
        {
            // Counts only device rows for the task, because ListPbs also holds task PBs that this
            // view never deletes.
            var pbdeviceadded = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);

            if (pbdeviceadded.Count > 0)
            {
                IsVisibleRemoveBtn = true;
            }
            else
            {
                IsVisibleRemoveBtn = false;
            }
        }

        private async Task RemovePB(PbTacheDeviceModel pbDevice)
        {

            // Remove drops only the first matching string, so when the picker holds duplicates one
            // copy stays. The selection is then cleared, since it may have been the deleted PB,
            // and validation re-runs.
            ListPbs.Remove(pbDevice.ID_PB);
            await _iActionPbDeviceRepository.Delete(pbDevice);
            SelectedTypePB = null;
            await ShowDeleteIcon();

            await ClosePopups();

        }

        private async Task ShowPBDeviceList()
        {
            ListPBDevice = new List<PbTacheDeviceModel>();

            // Replaces the list with the task's device rows from all users. The height then sizes
            // the popup at 50 per row; for example, 4 rows give 200.
            ListPBDevice = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);

            height = ListPBDevice.Count * 50;

            // Closing is the only command passed in. Deletion itself goes through RemovePBCommand
            // with the chosen row.
            await ShowPopupPbDevice("Veuillez sélectionner l'ID PB que vous souhaitez supprimer totalement. Uniquement PB rajoutés depuis le mobile.", ListPBDevice, new Command(async () => await ClosePopups()));
        }
        #endregion
    }
}
