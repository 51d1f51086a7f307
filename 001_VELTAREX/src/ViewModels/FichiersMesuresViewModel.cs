/*
 * Drives a form that attaches measurement files, either txt or sor/msor, picked from a USB key, to
 * one chosen point (PB) of the current task. Each pick inserts fichier_mesure rows with Statut 0
 * and remembers the picked files in the inherited pending lists. Accepted writes their bytes to
 * storage and flips the rows to Statut 1, while AcceptedCancel and Init delete any rows still at
 * Statut 0. Points added on the device follow the same 0-then-1 pattern in pbTacheDevice. The
 * txt/sor counters and the shared deviceException record are inherited state that every step below
 * reads and updates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Every command handler here is asynchronous and started without awaiting from a relay
    /// command. Popups are the only sequencing: a handler opens a popup, and the popup's buttons
    /// carry the next step as a Command.
    /// </summary>
    public class FichiersMesuresViewModel : BaseViewModel
    {
        /// <summary>
        /// Starts with the colour of an invalid form; IsValideForm switches it between #BDBDBD and
        /// #58ACFA on each call.
        /// </summary>
        private string _BtnColor = "#BDBDBD";
        private string iconAdd = "AddIcon.png";
        private string _AddPBIcon = "AddIcon.png";

        private bool _IsEnabledPb;
        /// <summary>
        /// Gates adding a new PB: AddPB opens its popup only while this is true. The picking and
        /// loading paths set it false as soon as a file is pending or confirmed for the selected
        /// point.
        /// </summary>
        public bool IsEnabledPb
        {
            get => _IsEnabledPb;
            set
            {
                _IsEnabledPb = value;
                OnPropertyChanged("IsEnabledPb");
                // The icon follows the flag, so false gives "AddIcon.png" and true gives
                // "AddEnabled.png".
                AddPBIcon = IsEnabledPb == false? "AddIcon.png" : "AddEnabled.png";

            }
        }

        /// <summary>
        /// Starts as the empty string, so the first assignment of string.Empty in Init is equal to
        /// it and does not run GetFile.
        /// </summary>
        private string _SelectedTypePB = string.Empty;
        private string _DetailFichier;
        private string _PBToAdd;
        private ObservableCollection<string> _ListPbs;
        private bool _IsVisibleRemoveBtn;
        private string _AddDeleteIcon = "cancel.png";
        private ObservableCollection<string> _ListPbsDevice;
        private List<PbTacheDeviceModel> _PbDevice;
        /// <summary>
        /// Set by ShowPBDeviceList to 50 per device-added PB, so the popup list can size itself to
        /// its rows.
        /// </summary>
        private int _height;

        public string PBToAdd
        {
            get => _PBToAdd;
            set
            {
                _PBToAdd = value;
                OnPropertyChanged("PBToAdd");
            }
        }

        public string AddIcon
        {
            get => iconAdd;
            set
            {
                iconAdd = value;
                OnPropertyChanged("AddIcon");
            }
        }

        public string AddPBIcon
        {
            get => _AddPBIcon;
            set
            {
                _AddPBIcon = value;
                OnPropertyChanged("AddPBIcon");
            }
        }

        /// <summary>
        /// Selecting a point recomputes the picker flag, reloads that point's confirmed-file counts
        /// and swaps the add icon. Nearly every other step reads this value when it builds its
        /// queries and new rows.
        /// </summary>
        public string SelectedTypePB
        {
            get => _SelectedTypePB;
            set
            {
                // Reassigning the current value does nothing. For example, setting "" again after
                // a cancel does not reload the counts.
                if (_SelectedTypePB != value)
                {
                    _SelectedTypePB = value;
                    OnPropertyChanged("SelectedTypePB");
                    // A non-empty point with any txt or sor count above zero locks the picker. An
                    // empty or null point, or a point with no files, unlocks it.
                    if (SelectedTypePB != null && SelectedTypePB != string.Empty)
                    {
                        if (TxtNumbers > 0 || SorNumbers > 0)
                        {
                            IsEnabledPb = false;
                        }
                        else
                        {
                            IsEnabledPb = true;
                        }

                    }
                    else
                    {
                        IsEnabledPb = true;
                    }
                    // GetFile is started but not awaited, so the counts and IsEnabledPb it sets
                    // arrive after this setter returns and replace the flag chosen just above.
                    GetFile(SelectedTypePB);
                    // Only null gives the plain icon; an empty string still counts as a selection
                    // for the icon.
                    AddIcon = SelectedTypePB != null ? "AddEnabled.png" : "AddIcon.png";
                }

            }
        }

        public ObservableCollection<string> ListPbs
        {
            get => _ListPbs;
            set
            {
                _ListPbs = value;
                OnPropertyChanged("ListPbs");
            }
        }


        /// <summary>
        /// The detail text is copied into each row by SaveALLFilestxt, SaveALLFilesSor and
        /// Accepted.
        /// </summary>
        public string DetailFichier
        {
            get => _DetailFichier;
            set
            {
                _DetailFichier = value;
                OnPropertyChanged("DetailFichier");
                // Called for its side effect of recolouring the save button; the returned bool is
                // ignored here.
                IsValideForm();
            }
        }

        public string BtnColor
        {
            get => _BtnColor;
            set
            {
                _BtnColor = value;
                OnPropertyChanged("BtnColor");

            }
        }

        public bool IsVisibleRemoveBtn
        {
            get => _IsVisibleRemoveBtn;
            set
            {
                _IsVisibleRemoveBtn = value;
                OnPropertyChanged("IsVisibleRemoveBtn");
            }
        }

        public string AddDeleteIcon
        {
            get => _AddDeleteIcon;
            set
            {
                _AddDeleteIcon = value;
                OnPropertyChanged("AddDeleteIcon");
            }
        }


        public ObservableCollection<string> ListPbsDevice
        {
            get => _ListPbsDevice;
            set
            {
                _ListPbsDevice = value;
                OnPropertyChanged("ListPbsDevice");
            }
        }


        public List<PbTacheDeviceModel> PbDevice
        {
            get => _PbDevice;
            set
            {
                _PbDevice = value;
                OnPropertyChanged("PbDevice");
            }
        }

        /// <summary>
        /// Lowercase property name; the popup view binds to it by this exact string.
        /// </summary>
        public int height
        {
            get => _height;
            set
            {
                _height = value;
                OnPropertyChanged("height");
            }
        }

        public ICommand AddPBCommand { get; set; }
        public ICommand SaveCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand AcceptedCommand { get; set; }
        public ICommand AddPressedCommand { get; set; }
        public ICommand AddPressedSorCommand { get; set; }
        public ICommand ShowPBDevice { get; set; }
        public ICommand RemovePBCommand { get; set; }

        /// <summary>
        /// Stores the six repositories, wires every command, and subscribes to the load message
        /// that runs Init. No data is read here; all loading waits for that message.
        /// </summary>
        public FichiersMesuresViewModel(INavigationService _iNavigationService,
            IRepository<PbTacheModel> _iActionPbRepository, IRepository<AppointmentSql> _iActionsRepository,
            IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
            IRepository<PbTacheDeviceModel> _iActionPbDeviceRepository,
            IRepository<FichierMesureModel> _iFichierMesureRepository) 
        {
            this._iActionsRepository = _iActionsRepository;
            this._iNavigationService = _iNavigationService;
            this._iActionPbRepository = _iActionPbRepository;
            this._iFichierMesureRepository = _iFichierMesureRepository;
            this._iActionPbDeviceRepository = _iActionPbDeviceRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;


            // RelayCommand takes an Action, so each async lambda runs fire-and-forget and
            // exceptions escape only through the handlers' own catches.
            AddPBCommand = new RelayCommand(async () => await AddPB());
            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(async () => await Cancel());
            AcceptedCommand = new RelayCommand(async () => await Accepted());
            AddPressedCommand = new RelayCommand(async () => await AddFichierTxt());
            AddPressedSorCommand = new RelayCommand(async () => await AddFichierSor());
            // The popup passes the tapped PbTacheDeviceModel row as the command parameter.
            RemovePBCommand = new Command<PbTacheDeviceModel>(async (pbDevice) => await RemovePB(pbDevice));
            ShowPBDevice = new Command(async () => await ShowPBDeviceList());
            // Init runs on every "MesureDetailsLoaded" message while this instance stays
            // subscribed, so reopening the page resets the form each time.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "MesureDetailsLoaded", async (m) => await Init());
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal. For example,
        /// PB'1 becomes PB''1. A null stays null and is written as nothing by string interpolation,
        /// giving ''.
        /// </summary>
        private static string EscapeSql(string value) => value?.Replace("'", "''");

        /// <summary>
        /// The counters are zeroed before the picker is filled, and pending Statut 0 rows left by
        /// an abandoned visit are deleted before the fields are cleared. ShowDeleteIcon runs last,
        /// so it sees the final PB table.
        /// </summary>
        private async Task Init()
        {
            TxtNumbers = 0;
            SorNumbers = 0;
            BtnColor = "#BDBDBD";
            await FillPickerPb();
            await DeleteNotSavedFile();
            DetailFichier = string.Empty;
            SelectedTypePB = string.Empty;
            await ShowDeleteIcon();

        }

        /// <summary>
        /// Declared async void to fit the RelayCommand Action. The loading popup is shown first and
        /// is replaced by the confirm popup or the warning popup.
        /// </summary>
        public async void Save()
        {
            await ShowLoadingPopup(string.Empty);
            if (IsValideForm())
            {
                // Confirming runs Accepted, which commits the pending rows. Cancelling only closes
                // the popups and keeps everything pending.
                await ShowConfirmPopup(AppResources.msg301, "Confirmation", "Confirmer", "Annuler", new Command(async () => await Accepted()), new Command(async () => await ClosePopups()));
            }
            else
            {
                // An incomplete form is logged as a device exception with code 0146 before msg106
                // is shown. This record is built fresh and does not touch the shared
                // deviceException.
                var e = new DeviceExceptionModel()
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Attention !",
                    Explication = "Les informations sont incomplétes",
                    Message = "106 – Les informations sont incomplètes.",
                    Interface = "Formulaire mesure",
                    Code_ER = "0146"
                };
                await _iDeviceExceptionRepository.Insert(e);
                await ShowPopup(AppResources.msg106, "Attention !", new Command(async () => await ClosePopups()));
            }
        }

        /// <summary>
        /// The actual cleanup happens only if the user confirms, in AcceptedCancel.
        /// </summary>
        private async Task Cancel() 
        {
            await ShowConfirmPopup(AppResources.msg302, "Annulation", "Confirmer", "Annuler", new Command(async () => await AcceptedCancel()), new Command(async () => await ClosePopups()));
        }
        /// <summary>
        /// Rolls back the session: every Statut 0 file row and Statut 0 device PB row of the task
        /// is deleted, whichever point it belongs to. The synchronisation list is then refreshed,
        /// the list page is notified, the fields are cleared and the page is popped.
        /// </summary>
        private async Task AcceptedCancel()
        {
            var query = $"SELECT * FROM fichier_mesure where Id_tache_trav = {currenttache.Id_tache} and Statut = 0";
            var filetodelete = (await _iFichierMesureRepository.ExecuteQuery(query)).ToList();
            if (filetodelete.Count > 0)
            {
                foreach (var filemesure in filetodelete)
                {
                    await _iFichierMesureRepository.Delete(filemesure);
                }
            }

            var queryPB = $"SELECT * FROM pbTacheDevice where IdTache = {currenttache.Id_tache} and Statut = 0";
            var pbtodelete = (await _iActionPbDeviceRepository.ExecuteQuery(queryPB)).ToList();
            if (pbtodelete.Count > 0)
            {
                foreach (var pb in pbtodelete)
                {
                    await _iActionPbDeviceRepository.Delete(pb);
                }
               
            }

            // The refreshed list holds every Statut 1 file row in the table, not only this task's.
            FichierMesureToSych = await _iFichierMesureRepository.Get<FichierMesureModel>(x => x.Statut == 1);
            // Tells the actions list view to reload now that the file rows have changed.
            MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
            await ClosePopups();
            // Both fields are cleared before the page is popped.
            SelectedTypePB = string.Empty;
            DetailFichier = string.Empty;

            await Application.Current.MainPage.Navigation.PopAsync();
        }
        /// <summary>
        /// Commits the session. Device PB rows are confirmed first, then each pending file is
        /// written to storage and its row is flipped to Statut 1. Any exception is logged with code
        /// 0133 and leaves the page open.
        /// </summary>
        private async Task Accepted()
        {
            try
            {

                // The query has no Statut filter, so PB rows confirmed in an earlier visit are
                // updated again and get a fresh Date_declaration.
                var query = $"SELECT *  FROM pbTacheDevice where IdTache =  {currenttache.Id_tache} and Iduser = {currentuserid}";
                var pbdeviceadded = (await _iActionPbDeviceRepository.ExecuteQuery(query)).ToList();
                foreach (PbTacheDeviceModel pb in pbdeviceadded)
                {
                    pb.Date_declaration = DateTime.Now;
                    pb.Statut = 1;
                    await _iActionPbDeviceRepository.Update(pb);
                }

                // Joins the pending sor files and the pending txt files, with sor first. With only
                // one list set, that list is used alone. With both null the expression is null and
                // ToList throws, which lands in the catch below.
                var files = (Newfilessortosave != null ? (Newfilestxttosave != null ? Newfilessortosave.Concat(Newfilestxttosave) : Newfilessortosave) : (Newfilestxttosave != null ? Newfilestxttosave : null)).ToList();
                foreach (var item in files)
                {
                    // A file is committed only if a Statut 0 row with the same name+extension
                    // exists for this task and the currently selected point. Files whose row was
                    // deleted, or that were picked under another point, are skipped silently.
                    var fileQuery = $"SELECT *  FROM fichier_mesure where Libelle_fichier = '{EscapeSql(item.Name + item.Extension)}' and Id_tache_trav = {currenttache.Id_tache} AND PB ='{EscapeSql(SelectedTypePB)}' AND Statut = 0 ";
                    var filetosave = (await _iFichierMesureRepository.ExecuteQuery(fileQuery)).FirstOrDefault();

                    if (filetosave != null)
                    {
                        // The stored name is a timestamp with milliseconds (yyyyMMdd_HHmmssfff),
                        // then "_MES", then the original extension, so a .msor file stays .msor.
                        // Only the row keeps the original name in Libelle_fichier.
                        filenametosave = DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + "_MES" + item.Extension;
                        var resultat = await DependencyService.Get<IFileManager>().SaveFileMesureAsync(item.Byte, filenametosave);
                        // On a failed write the method logs code 0112, shows msg116 and returns.
                        // Rows committed in earlier iterations stay at Statut 1, this row and the
                        // later ones stay at 0, and the page remains open.
                        if (!resultat)
                        {
                            DeviceExceptionModel e = new DeviceExceptionModel()
                            {
                                Id_tache_trav = currenttache.Id_tache,
                                Date_exception = DateTime.Now,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Id_user = currentuserid,
                                Libelle = "Echec chargement fichier",
                                Explication = "Echec chargement fichier",
                                Message = "116 - Un problème est survenu à l'enregistrement du fichier.Veuillez charger un nouveau fichier.",
                                Interface = "Formulaire mesure",
                                Code_ER = "0112"
                            };
                            await _iDeviceExceptionRepository.Insert(e);
                            await ShowPopup(AppResources.msg116, "Echec chargement fichier", new Command(async () => await ClosePopups()));
                            return;
                        }
                        // The detail text entered on the form overwrites whatever was copied into
                        // the row at pick time.
                        filetosave.Date_fichier = DateTime.Now;
                        filetosave.Statut = 1;
                        filetosave.Detail_fichier = DetailFichier;
                        filetosave.Nom_fichier = filenametosave;
                        await _iFichierMesureRepository.Update(filetosave);

                        // One action row per task is expected. Both counters rise once per
                        // committed file, so two txt files and one sor file raise each of them by
                        // 3.
                        var queryAction = $"SELECT * FROM actions where Id_tache = {filetosave.Id_tache_trav}";
                        var actionItem = (await _iActionsRepository.ExecuteQuery(queryAction)).FirstOrDefault();
                        ActionToSyncNumbers++;
                        actionItem.ActionFilesCount++;

                        await _iActionsRepository.Update(actionItem);

                    }
                }

                // The result of Get() is discarded; only the filtered list on the next line is
                // kept.
                await _iFichierMesureRepository.Get();
                FichierMesureToSych = await _iFichierMesureRepository.Get<FichierMesureModel>(x => x.Statut == 1);
                MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
                await ClosePopups();
                // The page is popped before the form is reset. Setting SelectedTypePB to "" still
                // goes through its setter, which runs GetFile unless the value is already empty.
                await Application.Current.MainPage.Navigation.PopAsync();
                SelectedTypePB = string.Empty;
                DetailFichier = string.Empty;
                SorNumbers = 0;
                TxtNumbers = 0;
            }
            catch (Exception e)
            {
                // Only the message fields are overwritten. The task, user and device fields are
                // whatever AddFichierTxt or AddFichierSor last put into the shared record.
                deviceException.Libelle = "Echec enregistrement formulaire Mesure";
                deviceException.Explication = e.ToString();
                deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                deviceException.Code_ER = "0133";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));

                return;
            }
        }

        /// <summary>
        /// The form is valid when a non-empty point is selected and at least one txt or sor file is
        /// counted, pending or confirmed. For example, PB "X" with TxtNumbers 0 and SorNumbers 2
        /// returns true and turns the button #58ACFA.
        /// </summary>
        private bool IsValideForm()
        {
            if (SelectedTypePB != null && SelectedTypePB != string.Empty && (TxtNumbers > 0 || SorNumbers > 0))
            {
                BtnColor = "#58ACFA";
                return true;
            }
            else
            {
                BtnColor = "#BDBDBD";
                return false;
            }
        }

        /// <summary>
        /// Handles the txt add button. It starts a fresh shared exception record with the task,
        /// user and device fields, which the helpers below complete with their own code and
        /// message. The checks run in a fixed order: selected point, then USB key, then storage
        /// permission. The first failure shows its popup and stops.
        /// </summary>
        [Obsolete]
        private async Task AddFichierTxt()
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                deviceException = new DeviceExceptionModel()
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Id_user = currentuserid,
                    Marque = DeviceInfo.Name,
                    Date_exception = DateTime.Now,
                    Version_android = DeviceInfo.VersionString,
                    Interface = "Formulaire mesure",
                };

                if (!await VerifyExistPB())
                {
                    await ShowPopup(AppResources.msg112, "Sélection rattachement", new Command(async () => await ClosePopups()));
                    return;
                }

                if (!await DetectUSB())
                {
                    await ShowPopup(AppResources.msg113, "Clé USB non détectée", new Command(async () => await ClosePopups()));
                    return;
                }
                if (!await VerifyPermission())
                {
                    await ShowPopup(AppResources.msg110, "Problème accès Stockage", new Command(async () => await ClosePopups()));
                    return;
                }
                // The picker is reached only after all three checks pass.
                await SelectMultiFileTxt();
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Same sequence as AddFichierTxt, ending in the sor picker, which accepts both .sor and
        /// .msor.
        /// </summary>
        private async Task AddFichierSor()
        {
            try
            {
                await ShowLoadingPopup(string.Empty);

                deviceException = new DeviceExceptionModel()
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Id_user = currentuserid,
                    Marque = DeviceInfo.Name,
                    Date_exception = DateTime.Now,
                    Version_android = DeviceInfo.VersionString,
                    Interface = "Formulaire mesure",
                };
                if (!await VerifyExistPB())
                {
                    await ShowPopup(AppResources.msg112, "Sélection rattachement", new Command(async () => await ClosePopups()));
                    return;
                }

                if (!await DetectUSB())
                {
                    await ShowPopup(AppResources.msg113, "Clé USB non détectée", new Command(async () => await ClosePopups()));
                    return;
                }
                if (!await VerifyPermission())
                {
                    await ShowPopup(AppResources.msg110, "Problème accès Stockage", new Command(async () => await ClosePopups()));
                    return;
                }
                await SelectMultiFileSor();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Decides between a fresh pick and a merged pick for txt files. When pending txt rows
        /// exist for this point, Confirmer deletes them and picks anew, and Annuler keeps them and
        /// merges the next pick with them. Without pending rows the pick is fresh.
        /// </summary>
        private async Task SelectMultiFileTxt()
        {
            try
            {
                // TxtNumbers can be above zero from confirmed rows alone, so the Statut 0 query
                // below is what really decides whether the question is asked.
                if (TxtNumbers > 0)
                {

                    var query = $"SELECT *  FROM fichier_mesure where Id_tache_trav = {currenttache.Id_tache} AND PB ='{EscapeSql(SelectedTypePB)}' AND Statut = 0 AND Type_fichier = 'txt'";
                    var existedfiletosave = (await _iFichierMesureRepository.ExecuteQuery(query)).ToList();
                    if (existedfiletosave != null && existedfiletosave.Count > 0)
                    {

                        deviceException.Code_ER = "0152";
                        deviceException.Libelle = "Téléchargement";
                        deviceException.Explication = "Supprimer la sélection de fichiers non enregistrés, ou  enregistrer la dernière sélection de fichiers et faire une autre sélection.";
                        deviceException.Message = "311 - Si vous cliquez sur Confirmez votre action, vous allez supprimer votre sélection de fichiers non enregistrés. Si vous cliquez sur Annuler, vous pourrez enregistrer votre dernière sélection de fichiers et faire une autre sélection.";
                        // The prompt is also logged, with code 0152, before it is shown.
                        await _iDeviceExceptionRepository.Insert(deviceException);
                        await ShowConfirmPopup(deviceException.Message, deviceException.Libelle, "Confirmer", "Annuler"
                            , new Command(async () => await DeleteExistedFilesTxt(existedfiletosave)),
                            new Command(async () => await ALLSelectTxtFiles()));

                    }
                    else
                    {
                        await NewSelectTxtFiles();
                    }

                }
                else
                {
                    await NewSelectTxtFiles();

                }
            }
            catch (Exception)
            {
            }

        }


        /// <summary>
        /// Sor counterpart of SelectMultiFileTxt, using the Statut 0 rows with Type_fichier 'sor'.
        /// </summary>
        private async Task SelectMultiFileSor()
        {
            try
            {
                if (SorNumbers > 0)
                {
                    var query = $"SELECT *  FROM fichier_mesure where Id_tache_trav = {currenttache.Id_tache} AND PB ='{EscapeSql(SelectedTypePB)}' AND Statut = 0 AND Type_fichier = 'sor'";
                    var existedfiletosave = (await _iFichierMesureRepository.ExecuteQuery(query)).ToList();
                    if (existedfiletosave != null && existedfiletosave.Count > 0)
                    {

                        deviceException.Code_ER = "0152";
                        deviceException.Libelle = "Téléchargement";
                        deviceException.Explication = "Supprimer la sélection de fichiers non enregistrés, ou  enregistrer la dernière sélection de fichiers et faire une autre sélection.";
                        deviceException.Message = "311 - Si vous cliquez sur Confirmez votre action, vous allez supprimer votre sélection de fichiers non enregistrés. Si vous cliquez sur Annuler, vous pourrez enregistrer votre dernière sélection de fichiers et faire une autre sélection.";
                        await _iDeviceExceptionRepository.Insert(deviceException);
                        await ShowConfirmPopup(deviceException.Message, deviceException.Libelle, "Confirmer", "Annuler"
                            , new Command(async () => await DeleteExistedFilesSor(existedfiletosave)),
                            new Command(async () => await ALLSelectSorFiles()));
                    }
                    else
                    {
                        await NewSelectSorFiles();
                    }

                }
                else
                {
                    await NewSelectSorFiles();

                }
               
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs from the Confirmer button: closes the prompt, deletes each pending txt row of the
        /// point and lowers TxtNumbers once per row. For example, 1 confirmed and 2 pending gives
        /// 3, then 1. A fresh txt pick then starts.
        /// </summary>
        private async Task DeleteExistedFilesTxt(List<FichierMesureModel> filesmesuretodelete)
        {
            await ClosePopups();
            try
            {
                foreach (FichierMesureModel file in filesmesuretodelete)
                {
                    await _iFichierMesureRepository.Delete(file);
                    TxtNumbers--;
                }
                await NewSelectTxtFiles();
            }
            catch (Exception e)
            {
                // Rethrowing ends inside the command lambda; nothing above it catches.
                throw e;
            }

        }

        /// <summary>
        /// Sor counterpart of DeleteExistedFilesTxt, lowering SorNumbers once per deleted row.
        /// </summary>
        private async Task DeleteExistedFilesSor(List<FichierMesureModel> filesmesuretodelete)
        {
            await ClosePopups();
            try
            {
                foreach (FichierMesureModel file in filesmesuretodelete)
                {
                    await _iFichierMesureRepository.Delete(file);
                    SorNumbers--;
                }
                await NewSelectSorFiles();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Fresh txt pick with no duplicate check against stored rows. Any wrong extension is
        /// reported first, with code 0113. The popup's button then saves the valid files through
        /// AcceptedALLExistFileVerfi, which recounts from the database. A clean pick goes straight
        /// to SaveFilestxt, and an empty pick does nothing.
        /// </summary>
        private async Task NewSelectTxtFiles()
        {
            var (filesToSave, notSupportedExtensionFiles) = await SelectTxtFiles();
            if (notSupportedExtensionFiles.Count() >= 1)
            {
                deviceException.Code_ER = "0113";
                deviceException.Libelle = "Format fichier ";
                deviceException.Explication = notSupportedExtensionFiles.Count() == 1 ? "Le fichier sélectionné n’est pas un fichier texte" : "Les fichiers sélectionné ne sont pas des fichiers texte";
                // For one wrong file "a.pdf" the message reads "117 – Le fichier sélectionné a.pdf
                // n’est pas un fichier texte."; two or more names are joined with ", " in the
                // plural wording.
                deviceException.Message = notSupportedExtensionFiles.Count() == 1 ? "117 – Le fichier sélectionné " + string.Join(", ", notSupportedExtensionFiles) + "  n’est pas un fichier texte." : "117 – Les fichiers sélectionnés " + string.Join(", ", notSupportedExtensionFiles) + "  ne sont pas des fichiers textes.";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup(deviceException.Message, deviceException.Libelle, new Command(async () => await AcceptedALLExistFileVerfi(filesToSave)));
            }
            else if (filesToSave.Count() > 0)
            {
                await SaveFilestxt(filesToSave);
            }
        }

        /// <summary>
        /// Fresh sor pick with three outcomes, checked in this order: wrong extensions, then names
        /// already stored for this point and task at any Statut, then a plain save. Each of the
        /// first two logs its code, and its popup button saves the remaining valid files.
        /// </summary>
        private async Task NewSelectSorFiles()
        {
            var (existFiles, filesToSave, notSupportedExtensionFiles) = await SelectFilesSor();
            if (notSupportedExtensionFiles.Count() >= 1)
            {
                deviceException.Code_ER = "0113";
                deviceException.Libelle = "Format fichier ";
                deviceException.Explication = notSupportedExtensionFiles.Count() == 1 ? "Fichier déjà existant" : "Fichiers déjà existants";
                deviceException.Message = notSupportedExtensionFiles.Count() == 1 ? "117 – Le fichier sélectionné " + string.Join(", ", notSupportedExtensionFiles) + "  n’est pas un fichier sor." : "117 – Les fichiers sélectionnés " + string.Join(", ", notSupportedExtensionFiles) + "  ne sont pas des fichiers sor.";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup(deviceException.Message, deviceException.Libelle, new Command(async () => await AcceptedALLExistFileVerfi(filesToSave)));
            }
            else if (existFiles.Count() >= 1)
            {
                deviceException.Code_ER = "0111";
                deviceException.Libelle = existFiles.Count() == 1 ? "Fichier déjà existant" : "Fichiers déjà existants";
                deviceException.Explication = existFiles.Count() == 1 ? "Fichier déjà existant" : "Fichiers déjà existants";
                deviceException.Message = existFiles.Count() == 1 ? "115 –Le fichier  " + string.Join(", ", existFiles.Select(f => f.Libelle_fichier)) + "  déjà sélectionné." : "115 – Les fichiers  " + string.Join(", ", existFiles.Select(f => f.Libelle_fichier)) + "  déjà sélectionnés.";
                await _iDeviceExceptionRepository.Insert(deviceException);
                // From this popup the valid files go through AcceptedNotSupportedExtensionVerfi,
                // which adds to SorNumbers instead of recounting.
                await ShowPopup(deviceException.Message, deviceException.Libelle, new Command(async () => await AcceptedNotSupportedExtensionVerfi(filesToSave)));
            }
            else if (filesToSave.Count() > 0)
            {
                await SaveFilesSor(filesToSave);
            }
        }

        /// <summary>
        /// Runs from the Annuler button of the pending-files prompt. It uses the same three-way
        /// check as NewSelectSorFiles, but over the merged list from AllSelectedTxtFiles.
        /// </summary>
        private async Task ALLSelectTxtFiles()
        {
            await ClosePopups();
            // Here the new pick is joined to the previous pending selection (Newfilestxttosave);
            // SaveALLFilestxt inserts rows only for the files that are not in that selection.
            var (existFiles, filestxtToSave, notSupportedExtensionFiles) = await AllSelectedTxtFiles();
            if (notSupportedExtensionFiles.Count() >= 1)
            {
                deviceException.Code_ER = "0113";
                deviceException.Libelle = "Format fichier ";
                deviceException.Explication = notSupportedExtensionFiles.Count() == 1 ? "Le fichier sélectionné n’est pas un fichier texte" : "Les fichiers sélectionné ne sont pas des fichiers texte";
                deviceException.Message = notSupportedExtensionFiles.Count() == 1 ? "117 – Le fichier sélectionné " + string.Join(", ", notSupportedExtensionFiles) + "  n’est pas un fichier texte." : "117 – Les fichiers sélectionnés " + string.Join(", ", notSupportedExtensionFiles) + "  ne sont pas des fichiers textes.";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup(deviceException.Message, deviceException.Libelle, new Command(async () => await AcceptedNotSupportedExtensionVerfiTXT(filestxtToSave)));
            }
            else if (existFiles.Count() >= 1)
            {
                deviceException.Code_ER = "0111";
                deviceException.Libelle = existFiles.Count() == 1 ? "Fichier déjà existant" : "Fichiers déjà existants";
                deviceException.Explication = existFiles.Count() == 1 ? "Fichier déjà existant" : "Fichiers déjà existants";
                deviceException.Message = existFiles.Count() == 1 ? "115 –Le fichier  " + string.Join(", ", existFiles.Select(f => f.Libelle_fichier)) + "  déjà sélectionné." : "115 – Les fichiers  " + string.Join(", ", existFiles.Select(f => f.Libelle_fichier)) + "  déjà sélectionnés.";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup(deviceException.Message, deviceException.Libelle, new Command(async () => await AcceptedALLExistFileVerfi(filestxtToSave)));
            }
            else if (filestxtToSave.Count() > 0)
            {
                await SaveALLFilestxt(filestxtToSave);
            }
        }

        /// <summary>
        /// Sor counterpart of ALLSelectTxtFiles. Its filesSorToSave already includes the previous
        /// pending sor files.
        /// </summary>
        private async Task ALLSelectSorFiles()
        {
            await ClosePopups();
            var (existFiles, filesSorToSave, notSupportedExtensionFiles) = await AllSelectedSorFiles();
            if (notSupportedExtensionFiles.Count() >= 1)
            {
                deviceException.Code_ER = "0113";
                deviceException.Libelle = "Format fichier ";
                deviceException.Explication = notSupportedExtensionFiles.Count() == 1 ? "Le fichier sélectionné n’est pas un fichier sor" : "Les fichiers sélectionné ne sont pas des fichiers sor";
                deviceException.Message = notSupportedExtensionFiles.Count() == 1 ? "118 – Le fichier sélectionné " + string.Join(", ", notSupportedExtensionFiles) + "  n’est pas un fichier sor." : "118 – Les fichiers sélectionnés " + string.Join(", ", notSupportedExtensionFiles) + "  ne sont pas des fichiers sor.";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup(deviceException.Message, deviceException.Libelle, new Command(async () => await AcceptedNotSupportedExtensionVerfiSOR(filesSorToSave)));
            }
            else if (existFiles.Count() >= 1)
            {
                deviceException.Code_ER = "0111";
                deviceException.Libelle = existFiles.Count() == 1 ? "Fichier déjà existant" : "Fichiers déjà existants";
                deviceException.Explication = existFiles.Count() == 1 ? "Fichier déjà existant" : "Fichiers déjà existants";
                deviceException.Message = existFiles.Count() == 1 ? "115 –Le fichier  " + string.Join(", ", existFiles.Select(f => f.Libelle_fichier)) + "  déjà sélectionné." : "115 – Les fichiers  " + string.Join(", ", existFiles.Select(f => f.Libelle_fichier)) + "  déjà sélectionnés.";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup(deviceException.Message, deviceException.Libelle, new Command(async () => await AcceptedALLExistFileVerfi(filesSorToSave)));
            }
            else if (filesSorToSave.Count() > 0)
            {
                await SaveALLFilesSor(filesSorToSave);
            }
        }

        /// <summary>
        /// Picks files and closes the loading popup, then splits the pick into valid .txt files (a
        /// materialised list) and the names of the rest. The extension test is an exact,
        /// case-sensitive comparison, so ".TXT" is reported as not supported. Any exception returns
        /// null.
        /// </summary>
        private async Task<Tuple<IEnumerable<MediaFile>, IEnumerable<string>>> SelectTxtFiles()
        {
            try
            {
                IList<MediaFile> selectedFiles = await DependencyService.Get<IMultiMediaPickerService>().PickTxtFilesAsync();
                await ClosePopups();
                // This sequence is lazy and filters selectedFiles again on every Count or Join the
                // caller makes.
                var notTXTExtensionFiles = selectedFiles.Where(f => f.Extension != ".txt").Select(f => f.Name + f.Extension);
                return Tuple.Create<IEnumerable<MediaFile>, IEnumerable<string>>(selectedFiles.Where(sf => !notTXTExtensionFiles.Contains(sf.Name + sf.Extension) && sf.Extension.Equals(".txt")).ToList(), notTXTExtensionFiles);
            }
            catch (Exception)
            {
                await ClosePopups();
                return null;
            }
        }

        /// <summary>
        /// Picks sor files and finds which picked names already have a row for this point and task.
        /// The valid list excludes those names and anything other than .sor or .msor.
        /// </summary>
        private async Task<Tuple<IList<FichierMesureModel>, IEnumerable<MediaFile>, IEnumerable<string>>> SelectFilesSor()
        {
            try
            {
                IList<MediaFile> selectedFilessor = await DependencyService.Get<IMultiMediaPickerService>().PickSorFilesAsync();
                await ClosePopups();
                // The picked names form an IN list. For example, a.sor and b'x.sor give IN
                // ('a.sor','b''x.sor'). DISTINCT on point, task and name returns one entry per
                // stored name.
                var queryFiles = $"SELECT DISTINCT PB,Id_tache_trav, Libelle_fichier FROM fichier_mesure where Libelle_fichier IN ('{string.Join("','", selectedFilessor.Select(f => EscapeSql(f.Name + f.Extension)))}') AND PB ='{EscapeSql(SelectedTypePB)}'AND Id_tache_trav = {currenttache.Id_tache}";

                IList<FichierMesureModel> existFiles = await _iFichierMesureRepository.ExecuteQuery(queryFiles);
                var notSorExtensionFiles = selectedFilessor.Where(f => f.Extension != ".sor" && f.Extension != ".msor").Select(f => f.Name + f.Extension);
                List<MediaFile> filesToSave = selectedFilessor.Where(sf => !existFiles.Select(ef => ef.Libelle_fichier).Contains(sf.Name + sf.Extension) && !notSorExtensionFiles.Contains(sf.Name + sf.Extension) && (sf.Extension.Equals(".sor") || sf.Extension.Equals(".msor"))).ToList();
                return Tuple.Create<IList<FichierMesureModel>, IEnumerable<MediaFile>, IEnumerable<string>>(existFiles, filesToSave, notSorExtensionFiles);
            }
            catch (Exception)
            {
                await ClosePopups();
                return null;
            }

        }

        /// <summary>
        /// Same split as SelectFilesSor, for txt files. The previous pending selection is appended
        /// to the valid list. Those earlier files already have Statut 0 rows, so picking one again
        /// lands it in existFiles.
        /// </summary>
        private async Task<Tuple<IList<FichierMesureModel>, IEnumerable<MediaFile>, IEnumerable<string>>> AllSelectedTxtFiles()
        {
            try
            {
                IList<MediaFile> selectedFiles = await DependencyService.Get<IMultiMediaPickerService>().PickTxtFilesAsync();
                var queryFiles = $"SELECT DISTINCT PB,Libelle_fichier, Id_tache_trav FROM fichier_mesure where Libelle_fichier IN ('{string.Join("','", selectedFiles.Select(f => EscapeSql(f.Name + f.Extension)))}') AND PB ='{EscapeSql(SelectedTypePB)}' AND Id_tache_trav = {currenttache.Id_tache}";

                IList<FichierMesureModel> existFiles = await _iFichierMesureRepository.ExecuteQuery(queryFiles);
                var notTXTExtensionFiles = selectedFiles.Where(f => f.Extension != ".txt").Select(f => f.Name + f.Extension);
                // Concat keeps the very MediaFile objects of Newfilestxttosave, which is what lets
                // SaveALLFilestxt skip them with Except.
                List<MediaFile> filesToSave = selectedFiles.Where(sf => !existFiles.Select(ef => ef.Libelle_fichier).Contains(sf.Name + sf.Extension) && !notTXTExtensionFiles.Contains(sf.Name + sf.Extension) && sf.Extension.Equals(".txt")).Concat(Newfilestxttosave).ToList();
                return Tuple.Create<IList<FichierMesureModel>, IEnumerable<MediaFile>, IEnumerable<string>>(existFiles, filesToSave, notTXTExtensionFiles);
            }
            catch (Exception)
            {
                await ClosePopups();
                return null;
            }

        }

        /// <summary>
        /// Sor counterpart of AllSelectedTxtFiles, appending Newfilessortosave to the valid list.
        /// </summary>
        private async Task<Tuple<IList<FichierMesureModel>, IEnumerable<MediaFile>, IEnumerable<string>>> AllSelectedSorFiles()
        {
            try
            {
                IList<MediaFile> selectedFilessor = await DependencyService.Get<IMultiMediaPickerService>().PickSorFilesAsync();

                var queryFiles = $"SELECT DISTINCT PB,Id_tache_trav, Libelle_fichier FROM fichier_mesure where Libelle_fichier IN ('{string.Join("','", selectedFilessor.Select(f => EscapeSql(f.Name + f.Extension)))}') AND PB ='{EscapeSql(SelectedTypePB)}'AND Id_tache_trav = {currenttache.Id_tache}";

                IList<FichierMesureModel> existFiles = await _iFichierMesureRepository.ExecuteQuery(queryFiles);
                var notSorExtensionFiles = selectedFilessor.Where(f => f.Extension != ".sor" && f.Extension != ".msor").Select(f => f.Name + f.Extension);
                List<MediaFile> filesToSave = selectedFilessor.Where(sf => !existFiles.Select(ef => ef.Libelle_fichier).Contains(sf.Name + sf.Extension) && !notSorExtensionFiles.Contains(sf.Name + sf.Extension) && (sf.Extension.Equals(".sor") || sf.Extension.Equals(".msor"))).Concat(Newfilessortosave).ToList();

                return Tuple.Create<IList<FichierMesureModel>, IEnumerable<MediaFile>, IEnumerable<string>>(existFiles, filesToSave, notSorExtensionFiles);
            }
            catch (Exception)
            {
                await ClosePopups();
                return null;
            }
        }

        /// <summary>
        /// Dispatches on the first file's extension: ".txt" goes to the recounting txt save, and
        /// anything else to the sor one. Each caller passes files of a single kind. An empty list
        /// only closes the popups. Errors are logged with code 0125.
        /// </summary>
        private async Task AcceptedALLExistFileVerfi(IEnumerable<MediaFile> filesToSave)
        {
            try
            {
                if (filesToSave.Count() > 0)
                {
                    if (filesToSave.First().Extension == ".txt")
                    {
                        await SaveALLFilestxt(filesToSave);
                    }
                    else
                    {
                        await SaveALLFilesSor(filesToSave);
                    }
                }
                else
                {
                    await ClosePopups();
                }
            }
            catch (Exception e)
            {
                deviceException.Libelle = "Probléme vérification extension des fichiers mesures";
                deviceException.Explication = e.ToString();
                deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                deviceException.Code_ER = "0125";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Same dispatch as AcceptedALLExistFileVerfi, but into the additive saves SaveFilestxt and
        /// SaveFilesSor, which insert a row for every file given.
        /// </summary>
        private async Task AcceptedNotSupportedExtensionVerfi(IEnumerable<MediaFile> filestosave)
        {
            try
            {
                if (filestosave.Count() > 0)
                {
                    if (filestosave.First().Extension == ".txt")
                    {
                        await SaveFilestxt(filestosave);
                    }
                    else
                    {
                        await SaveFilesSor(filestosave);
                    }

                }
                else
                {
                    await ClosePopups();
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Confirms a merged txt pick after the wrong-extension popup. Rows are inserted only for
        /// files that are new since the last selection.
        /// </summary>
        private async Task AcceptedNotSupportedExtensionVerfiTXT(IEnumerable<MediaFile> filestosave)
        {
            try
            {
                if (filestosave.Count() > 0)
                {
                    await SaveALLFilestxt(filestosave);
                }
                else
                {
                    await ClosePopups();
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sor counterpart of AcceptedNotSupportedExtensionVerfiTXT.
        /// </summary>
        private async Task AcceptedNotSupportedExtensionVerfiSOR(IEnumerable<MediaFile> filestosave)
        {
            try
            {
                if (filestosave.Count() > 0)
                {
                    await SaveALLFilesSor(filestosave);
                }
                else
                {
                    await ClosePopups();
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Saves a merged txt selection. TxtNumbers is rebuilt as this selection plus the point's
        /// confirmed txt rows. For example, 2 confirmed, a previous selection {a} and a new pick
        /// {b} give the list {b, a}, TxtNumbers 4, and a row inserted only for b.
        /// </summary>
        private async Task SaveALLFilestxt(IEnumerable<MediaFile> listoffiles)
        {
            try
            {
                // This replaces the remembered txt selection; Accepted later confirms only files
                // in these lists. Files of the previous selection already have their rows.
                var filesWithRows = Newfilestxttosave ?? Enumerable.Empty<MediaFile>();
                Newfilestxttosave = listoffiles;
                var query = $"SELECT *  FROM fichier_mesure where Id_tache_trav = {currenttache.Id_tache} AND PB ='{EscapeSql(SelectedTypePB)}' AND Statut = 1 AND Type_fichier = 'txt'";
                List<FichierMesureModel> listoffilesSaved = (await _iFichierMesureRepository.ExecuteQuery(query)).ToList();
                if (listoffilesSaved != null && listoffilesSaved.Count > 0)
                {
                    // Counted from the database rather than incremented, so files carried over
                    // from the previous selection are not counted twice.
                    TxtNumbers = listoffiles.Count() + listoffilesSaved.Count();
                }
                else
                {
                    TxtNumbers = listoffiles.Count();
                }

                // A row is inserted per new file with Statut 0 and is only confirmed by Accepted;
                // the popups are closed on every loop.
                foreach (MediaFile file in listoffiles.Except(filesWithRows))
                {
                    // Any pending file locks the point picker until the session ends.
                    IsEnabledPb = false;
                    fichiermesure = new FichierMesureModel()
                    {
                        Statut = 0,
                        Libelle_fichier = file.Name + file.Extension,
                        Type_fichier = file.Extension.Replace(".", ""),
                        PB = SelectedTypePB,
                        Detail_fichier = DetailFichier,
                        Id_tache_trav = currenttache.Id_tache,
                        Id_resp_fichier = currenttache.Id_user_device

                    };
                    // The Get() result is discarded; IsValideForm then recolours the save button
                    // for the new count.
                    await this._iFichierMesureRepository.Insert(fichiermesure);
                    await this._iFichierMesureRepository.Get();
                    IsValideForm();
                    await ClosePopups();
                }
                // Also when every file already had its row.
                await ClosePopups();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sor counterpart of SaveALLFilestxt. SorNumbers is rebuilt from this selection plus the
        /// confirmed 'sor' rows of the point.
        /// </summary>
        private async Task SaveALLFilesSor(IEnumerable<MediaFile> listoffiles)
        {
            try
            {

                var filesWithRows = Newfilessortosave ?? Enumerable.Empty<MediaFile>();
                Newfilessortosave = listoffiles;
                var query = $"SELECT *  FROM fichier_mesure where Id_tache_trav = {currenttache.Id_tache} AND PB ='{EscapeSql(SelectedTypePB)}' AND Statut = 1 AND Type_fichier = 'sor'";
                List<FichierMesureModel> listoffilesSaved = (await _iFichierMesureRepository.ExecuteQuery(query)).ToList();
                if (listoffilesSaved != null && listoffilesSaved.Count > 0)
                {
                    SorNumbers = listoffiles.Count() + listoffilesSaved.Count();
                }
                else
                {
                    SorNumbers = listoffiles.Count();
                }
                foreach (MediaFile file in listoffiles.Except(filesWithRows))
                {
                    IsEnabledPb = false;
                    fichiermesure = new FichierMesureModel()
                    {
                        Statut = 0,
                        Libelle_fichier = file.Name + file.Extension,
                        Type_fichier = file.Extension.Replace(".", ""),
                        PB = SelectedTypePB,
                        Detail_fichier = DetailFichier,
                        Id_tache_trav = currenttache.Id_tache,
                        Id_resp_fichier = currenttache.Id_user_device
                    };
                    await this._iFichierMesureRepository.Insert(fichiermesure);
                    await this._iFichierMesureRepository.Get();
                    IsValideForm();
                    await ClosePopups();
                }
                // Also when every file already had its row.
                await ClosePopups();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Saves a fresh txt pick. It replaces the pending list and inserts a Statut 0 row per
        /// file, without the detail text, which Accepted writes later. TxtNumbers grows by one per
        /// file on top of the count GetFile loaded, so 1 confirmed and 2 picked gives 3.
        /// </summary>
        private async Task SaveFilestxt(IEnumerable<MediaFile> listoffiles)
        {
            try
            {
                Newfilestxttosave = listoffiles;
                foreach (MediaFile file in listoffiles)
                {
                    IsEnabledPb = false;
                    fichiermesure = new FichierMesureModel()
                    {
                        Statut = 0,
                        Libelle_fichier = file.Name + file.Extension,
                        Type_fichier = file.Extension.Replace(".", ""),
                        PB = SelectedTypePB,
                        Id_tache_trav = currenttache.Id_tache,
                        Id_resp_fichier = currenttache.Id_user_device

                    };
                    await this._iFichierMesureRepository.Insert(fichiermesure);
                    TxtNumbers++;
                    await this._iFichierMesureRepository.Get();
                    IsValideForm();
                    await ClosePopups();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sor counterpart of SaveFilestxt. The counter rises before each insert, and no Get()
        /// follows it.
        /// </summary>
        private async Task SaveFilesSor(IEnumerable<MediaFile> listoffiles)
        {
            try
            {
                Newfilessortosave = listoffiles;
                foreach (MediaFile file in listoffiles)
                {
                    IsEnabledPb = false;
                    SorNumbers++;
                    FichierMesureModel mesureModel = new FichierMesureModel()
                    {
                        Statut = 0,
                        Libelle_fichier = file.Name + file.Extension,
                        Type_fichier = file.Extension.Replace(".", ""),
                        PB = SelectedTypePB,
                        Id_tache_trav = currenttache.Id_tache,
                        Id_resp_fichier = currenttache.Id_user_device
                    };
                    await this._iFichierMesureRepository.Insert(mesureModel);
                    IsValideForm();
                    await ClosePopups();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The first check of an add: an unset or empty point is logged with code 0149 and fails.
        /// The loading popup is opened again here and stays up until the caller shows its message
        /// popup.
        /// </summary>
        private async Task<bool> VerifyExistPB()
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                if (SelectedTypePB == null || SelectedTypePB == "")
                {
                    deviceException.Libelle = "Aucun PB n’est rattaché sur la tâche";
                    deviceException.Explication = "Aucun PB n’est rattaché sur la tâche";
                    deviceException.Message = "112 – Aucun PB n’est rattaché sur la tâche, vous ne pouvez pas enregistrer de fichiers de mesure.";
                    deviceException.Code_ER = "0149";
                    await _iDeviceExceptionRepository.Insert(deviceException);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Checks the storage permission through Plugin.Permissions. A refusal is logged with code
        /// 0135 before returning false, and the caller then shows msg110.
        /// </summary>
        [Obsolete]
        private async Task<bool> VerifyPermission()
        {
            try
            {
                if (!await PermissionsUtils.CheckPermissions(Plugin.Permissions.Abstractions.Permission.Storage))
                {
                    deviceException.Libelle = "Problème accès Stockage";
                    deviceException.Explication = "VELTAREX Device n'a pas le droit d'accéder au Stockage";
                    deviceException.Message = "110-VELTAREX Device n'a pas le droit d'accéder au Stockage. Mettez à jour vos paramètres.";
                    deviceException.Code_ER = "0135";
                    await _iDeviceExceptionRepository.Insert(deviceException);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// A null result from the platform USB service means no key is present. That case is logged
        /// with code 0150, and the caller shows msg113.
        /// </summary>
        private async Task<bool> DetectUSB()
        {
            try
            {
                if (DependencyService.Get<IUsbManager>().IsdetectedUSB() == null)
                {
                    deviceException.Libelle = "Clé USB non détectée";
                    deviceException.Explication = "Clé USB non détectée.";
                    deviceException.Message = "113 - Clé USB non détectée. Veuillez brancher une clé USB.";
                    deviceException.Code_ER = "0150";
                    await _iDeviceExceptionRepository.Insert(deviceException);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Loads the confirmed (Statut 1) rows of the given point for this task and turns them into
        /// the two counters. For example, 2 txt and 1 msor give TxtNumbers 2 and SorNumbers 1,
        /// which locks the picker. A null or empty point queries PB = ''. Errors are logged with
        /// code 0125.
        /// </summary>
        private async Task GetFile(string selecteditem)
        {
            try
            {
                var query = $"SELECT *  FROM fichier_mesure where PB = '{EscapeSql(selecteditem)}' and Id_tache_trav = {currenttache.Id_tache} and Statut = 1";
                var filedevice = (await _iFichierMesureRepository.ExecuteQuery(query)).ToList();
                var filestxt = filedevice.Where(x => x.Type_fichier == "txt").ToList();
                // Both 'sor' and 'msor' rows count toward SorNumbers.
                var filessor = filedevice.Where(x => x.Type_fichier == "sor" || x.Type_fichier == "msor").ToList();
                // Counts are set for every point, so a point with no confirmed files shows 0 and
                // leaves the picker enabled.
                TxtNumbers = filestxt.Count;
                SorNumbers = filessor.Count;
                // The picker is unlocked only when the point has no confirmed file of either kind.
                IsEnabledPb = filestxt.Count == 0 && filessor.Count == 0;
                IsValideForm();

            }
            catch (Exception e)
            {
                deviceException.Libelle = "Probléme récuperation fichiers à synchroniser";
                deviceException.Explication = e.ToString();
                deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                deviceException.Code_ER = "0125";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }
        }

        /// <summary>
        /// Fills the point picker. The task's own points (IPON_PT) come first, followed by the
        /// points added on the device (ID_PB). The remove button is shown when device-added points
        /// exist. When isEscaladeclic is set, the list is left as it is. Duplicates across the two
        /// sources are kept.
        /// </summary>
        private async Task FillPickerPb()
        {
            try
            {
                if (isEscaladeclic)
                {
                    return;
                }

                // Every device-added row of the task counts here, whether pending or confirmed.
                List<PbTacheDeviceModel> pbdeviceadded =  await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);
                if (pbdeviceadded.Count > 0)
                {
                    IEnumerable<string> listpb = (await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache)).Select(pb => pb.IPON_PT).ToList()
                    .Concat(pbdeviceadded.Select(pb => pb.ID_PB).ToList());
                    ListPbs = new ObservableCollection<string>(listpb);

                    IsVisibleRemoveBtn = true;
                }
                else
                {
                    List<string> listpb = (await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache)).Select(pb => pb.IPON_PT).ToList();
                    ListPbs = new ObservableCollection<string>(listpb);
                }
            }
            catch (Exception e)
            {
                deviceException.Libelle = "Probléme récuperation PB";
                deviceException.Explication = e.ToString();
                deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                deviceException.Code_ER = "0125";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }

        }

        /// <summary>
        /// Clears the file rows an earlier visit left at Statut 0, across every point of the task.
        /// Device PB rows are left in place. Errors are logged with code 0125.
        /// </summary>
        private async Task DeleteNotSavedFile()
        {
            try
            {
                var query = $"SELECT * FROM fichier_mesure where Id_tache_trav = {currenttache.Id_tache} and Statut = 0";
                var filetodelete = (await _iFichierMesureRepository.ExecuteQuery(query)).ToList();
                if (filetodelete.Count > 0)
                {
                    foreach (var filemesure in filetodelete)
                    {
                        await _iFichierMesureRepository.Delete(filemesure);
                    }
                }
            }
            catch (Exception e)
            {
                deviceException.Libelle = "Probléme suppresion des fichiers non enregistrés";
                deviceException.Explication = e.ToString();
                deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                deviceException.Code_ER = "0125";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));

            }
        }

        /// <summary>
        /// Opens the entry popup only while IsEnabledPb is true; otherwise the tap does nothing.
        /// </summary>
        private async Task AddPB()
        {
            if (IsEnabledPb)
            {
                // The lambda reads PBToAdd when the button runs, so it gets the text typed into
                // the popup that binds to that property.
                await ShowPopupPB(string.Empty, "Saisir PB", "Confirmer", "Annuler", new Command(async () => await AcceptedPB(PBToAdd)), new Command(async () => await CancelAddPb()));
            }

        }

        /// <summary>
        /// Adds a point typed on the device: the entry is checked against the picker list, stored
        /// as a pending pbTacheDevice row and selected. Accepted later confirms the row, and
        /// AcceptedCancel deletes it while still pending.
        /// </summary>
        private async Task AcceptedPB(string pbToSave)
        {
            try
            {
                // Empty input clears the field and returns without closing the popup.
                if (string.IsNullOrEmpty(pbToSave))
                {
                    PBToAdd = null;
                    return;
                }

                // The lookup is an exact, case-sensitive string match, so "pb1" and "PB1" are
                // different points.
                if (ListPbs.Contains(pbToSave))
                {
                    PBToAdd = null;
                    var e = new DeviceExceptionModel()
                    {
                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "ID PB déjà existant",
                        Explication = "ID PB saisi existe dans la liste déroulante",
                        Message = "125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.",
                        Interface = "Formulaire mesure",
                        Code_ER = "0148"
                    };
                    await _iDeviceExceptionRepository.Insert(e);
                    await ShowPopup("125 – ID PB déjà existant. Veuillez le sélectionner dans la liste déroulante.", "ID PB déjà existant", new Command(async () => await ClosePopups()));
                    return;
                }
                // The picker list is updated in memory before the row is inserted.
                ListPbs.Add(pbToSave);
                var pbDevice = new PbTacheDeviceModel()
                {
                    Statut = 0,
                    IdTache = currenttache.Id_tache,
                    Iduser = currentuserid,
                    ID_PB = pbToSave,
                    IsSynchronized = false
                };
                await _iActionPbDeviceRepository.Insert(pbDevice);
                IsVisibleRemoveBtn = true;
                // Selecting the new point runs GetFile for it, which finds no files and leaves the
                // picker unlocked.
                SelectedTypePB = pbToSave;
                await ClosePopups();
                PBToAdd = null;
            }
            catch (Exception e)
            {
                deviceException.Libelle = "Probléme validation PB";
                deviceException.Explication = e.ToString();
                deviceException.Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.";
                deviceException.Code_ER = "0125";
                await _iDeviceExceptionRepository.Insert(deviceException);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }


        }

        /// <summary>
        /// Discards the typed text; no row is written.
        /// </summary>
        private async Task CancelAddPb() 
        {
            await ClosePopups();
            PBToAdd = null;
        }

        /// <summary>
        /// Shows the remove button when the task has any device-added point, whether pending or
        /// confirmed.
        /// </summary>
        private async Task ShowDeleteIcon()
        {
            var pbdeviceaddedcount = (await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache)).Count;
            if (pbdeviceaddedcount > 0)
            {
                IsVisibleRemoveBtn = true;
            }
            else
            {
                IsVisibleRemoveBtn = false;
            }
        }
        /// <summary>
        /// Removes the first matching id from the picker and deletes its row. The selection is then
        /// set to null, which unlocks the picker, restores the plain add icon and runs GetFile with
        /// an empty point.
        /// </summary>
        private async Task RemovePB(PbTacheDeviceModel pbDevice)
        {
            ListPbs.Remove(pbDevice.ID_PB);
            await _iActionPbDeviceRepository.Delete(pbDevice);
            SelectedTypePB = null;
            await ShowDeleteIcon();
            await ClosePopups();

        }
        /// <summary>
        /// Lists every device-added point of the task in a popup, sizing it at 50 per row, so 3
        /// rows give a height of 150. Each row's button sends it to RemovePBCommand.
        /// </summary>
        private async Task ShowPBDeviceList()
        {
            ListPBDevice = new List<PbTacheDeviceModel>();
            ListPBDevice = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(pb => pb.IdTache == currenttache.Id_tache);
            height = ListPBDevice.Count * 50;
            await ShowPopupPbDevice("Veuillez sélectionner l'ID PB que vous souhaitez supprimer totalement. Uniquement PB rajoutés depuis le mobile.", ListPBDevice, new Command(async () => await ClosePopups()));

        }
    }
}
