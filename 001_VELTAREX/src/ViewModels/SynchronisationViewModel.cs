/*
 * Runs one synchronisation pass of the device against the VELTAREX web service, started from a
 * bound command. The pass checks network access and the stored user status, asks the server for
 * the current app version, then uploads every locally queued comment, escalation, problem-device
 * row, measure file, photo and plan before sending finished tasks and reporting conflicts,
 * cancellations and per-file anomalies. When nothing is left pending, the local task tables are
 * emptied and refilled from the server. Most failures are written as DeviceExceptionModel rows and
 * shown in a popup, and the command's finally block uploads those rows. Several steps continue
 * from popup button commands, each popup handing the next step or the next queued item to its OK
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using VELTAREX.Exceptions;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Views;
using Plugin.Connectivity;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Tracks a run's progress through fields and inherited counters. ActionToSyncNumbers holds the
    /// number of uploads still pending and decides which branch follows an upload pass.
    /// tacheConflits, tachesAnnulees and listActionsAnnulees are queues that are drained one popup
    /// at a time. The repository and service fields assigned in the constructor are not declared in
    /// this class, so they come from BaseViewModel, as do curentstatut, curentlogin, curentcleActiv
    /// and currentuserid.
    /// </summary>
    public class SynchronisationViewModel : BaseViewModel
    {
        /// <summary>
        /// Queue of conflict results. SyncCustomActions creates a new list for it on every call and
        /// fills it, and ShowPopConflitTaches empties it one entry per popup.
        /// </summary>
        List<TacheConflitModel> tacheConflits;
        public ICommand SyncActionPressedCommand { get; set; }
        /// <summary>
        /// Backing flag for the command's can-execute delegate; it is false while a run is in
        /// progress and true again once the finally block of SyncActionPressed has run.
        /// </summary>
        bool canExecute = true;
        readonly string TAG = "SynchronisationViewModel";
        IList<Task> tasks = new List<Task>();
        /// <summary>
        /// Cancelled tasks found by VerifIfTacheAnnule; ShowPopAnnulTaches removes the first entry
        /// each time it raises a popup.
        /// </summary>
        List<TacheConflitModel> tachesAnnulees;
        /// <summary>
        /// Locally known tasks that the server lists as cancelled. CheckAnnulAfterSync creates and
        /// fills this list on each call, and ShowMsgAnnulation drains it.
        /// </summary>
        List<AppointmentSql> listActionsAnnulees;
        /// <summary>
        /// Working lists reassigned for each task in GetRealizedTaches, so after a reload they hold
        /// the rows of the last task processed.
        /// </summary>
        List<PbTacheModel> listOfPbs;
        List<PbTacheDeviceModel> listOfPbsDevice;

        /// <summary>
        /// Stores every repository and the service in inherited fields, marks the session as logged
        /// in and enables the drawer. Nothing is read here; all reads happen when the command runs.
        /// </summary>
        public SynchronisationViewModel(
      IVELTAREXService _iVELTAREXService,
      INavigationService _iNavigationService,
      IRepository<UserModel> _iUserRepository,
      IRepository<PbTacheModel> _iActionPBRepository,
      IRepository<AppointmentSql> _iActionsRepository,
      IRepository<ProbPhotoModel> _iProbPhotoRepository,
      IRepository<ProbMesureModel> _iProbMesureRepository,
      IRepository<ActionPlanModel> _iActionPlanRepository,
      IRepository<ActionPhotoModel> _iActionPhotoRepository,
      IRepository<ActionCommentModel> _iActionCommentRepository,
      IRepository<FichierMesureModel> _iFichierMesureRepository,
      IRepository<PbTacheDeviceModel> _iActionPbDeviceRepository,
      IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
      IRepository<ActionEscaladeModel> _iActionEscaladeRepository)
        {

            this._iUserRepository = _iUserRepository;
            this._iVELTAREXService = _iVELTAREXService;
            this._iNavigationService = _iNavigationService;
            this._iActionsRepository = _iActionsRepository;
            this._iProbPhotoRepository = _iProbPhotoRepository;
            this._iProbMesureRepository = _iProbMesureRepository;
            _iActionPbRepository = _iActionPBRepository;
            this._iActionPlanRepository = _iActionPlanRepository;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iActionPbDeviceRepository = _iActionPbDeviceRepository;
            this._iActionCommentRepository = _iActionCommentRepository;
            this._iFichierMesureRepository = _iFichierMesureRepository;
            this._iActionEscaladeRepository = _iActionEscaladeRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            // Session flags set on the base view model; the sync command itself never reads them.
            _islogin = true;
            IsDrawerEnabled = true;

            // The can-execute delegate reads canExecute, so SyncActionPressed can turn the button
            // off for the length of a run.
            SyncActionPressedCommand = new Command(async () => await SyncActionPressed(), () => canExecute);
        }

        /// <summary>
        /// Entry point of the command. It disables the command, then walks a chain of guards: first
        /// the network, then the stored status value. Only when none of the guards returns does the
        /// run reach the version check and the upload. The finally block runs on every exit,
        /// including each early return and any exception, so queued exception rows are always
        /// offered to the server and the button is always switched back on.
        /// </summary>
        async Task SyncActionPressed()
        {
            // The assignment inside the argument sets canExecute to false before
            // CanInitiateExecute is called, and the call's result is written back to the same
            // field. Task.Run moves the call off the calling thread, and the await holds the run
            // until it returns.
            await Task.Run(() => canExecute = CanInitiateExecute(canExecute = false, SyncActionPressedCommand));

            try
            {
                await ShowLoadingPopup(string.Empty);
                // Connectivity is read from the Plugin.Connectivity singleton, turned into a label
                // and compared as a string, so only the exact "No Connection" text takes the
                // offline branch.
                var networkAccess = CrossConnectivity.Current.IsConnected ? "Connected" : "No Connection";
                if (networkAccess == "No Connection")
                {

                    // Offline case: the failure is stored locally with code 0142 before the popup.
                    // SychDeviceException in the finally block then tries to send every queued
                    // row, this one included, on the way out.
                    DeviceExceptionModel historique = new DeviceExceptionModel()
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Transmission DATA",
                        Explication = "connexion DATA n’a pas aboutie",
                        Message = "104 – Votre connexion DATA n’a pas aboutie. Vérifiez votre connexion au réseau DATA et relancez votre demande.",
                        Interface = "Synchronisation",
                        Code_ER = "0142"
                    };
                    await _iDeviceExceptionRepository.Insert(historique);
                    await ShowPopup(AppResources.msg104, "Transmission DATA", new Command(async () => await ClosePopups()));

                    return;
                }

                // The user table is read once here. CurrentUser is the first row, or null when the
                // table is empty, and it is used only by the AddHisto calls below.
                List<UserModel> user = await _iUserRepository.Get();
                UserModel CurrentUser = user.FirstOrDefault();

                // Status 4: the server is asked again with choice id 0. Only MsgId 5 updates the
                // stored status; every other answer records action 0206 and stops. Every path in
                // this block returns, so a user with stored status 4 never reaches the upload.
                if (curentstatut == 4)
                {
                    try
                    {
                        // A null answer would throw on the MsgId read, and that exception lands in
                        // the catch below like a failed call.
                        UserModel userconnected = await _iVELTAREXService.GetUserByLogin(curentlogin, curentcleActiv, 0);
                        if (userconnected.MsgId == 5)
                        {
                            // The user row is read again rather than reusing CurrentUser. The
                            // server's status is then copied into both the shared curentstatut and
                            // the stored row, and canSynchronize is cleared before the row is
                            // updated.
                            user = await _iUserRepository.Get();
                            UserModel CurrentUserToUpdate = user.FirstOrDefault();
                            curentstatut = userconnected.Statut;
                            CurrentUserToUpdate.Statut = curentstatut;
                            canSynchronize = false;
                            await _iUserRepository.Update(CurrentUserToUpdate);
                            // AddHisto receives the row after its status was changed, so both the
                            // before and after status fields in the history carry the new value.
                            await AddHisto(CurrentUserToUpdate, "0207");
                            await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () => await ClosePopups()));

                            return;

                        }
                        else
                        {
                            // CurrentUser is the row read before this call, with the status
                            // unchanged.
                            await AddHisto(CurrentUser, "0206");
                            await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () => await ClosePopups()));
                            return;
                        }


                    }
                    catch (Exception e)
                    {
                        // Any failure of the status call, whether network, parsing or server
                        // error, is logged as 0135 with the full exception text in Explication,
                        // and the run ends with popup 107.
                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Date_exception = DateTime.Now,
                            Id_user = currentuserid,
                            Libelle = "Echec récuperation user par login ",
                            Explication = e.ToString(),
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                        return;
                    }

                }

                // Status 5 ends every run without asking the server: only history entry 0207 and
                // popup 127 are produced.
                if (curentstatut == 5)
                {
                    await AddHisto(CurrentUser, "0207");
                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () => await ClosePopups()));

                    return;
                }

                // Status 2: MsgId 3 hands control to the choice popup, MsgId 4 and 5 store the
                // server's status and stop, and MsgId -1 logs 0136 and stops. Any other MsgId
                // leaves this block with curentstatut still 2, skips the status 3 block and
                // continues to the version check.
                if (curentstatut == 2)
                {
                    try
                    {
                        UserModel userconnected = await _iVELTAREXService.GetUserByLogin(curentlogin, curentcleActiv, 0);


                        if (userconnected.MsgId == 3)
                        {
                            // The run ends here. The sync resumes only if the user picks choice 3
                            // and confirms, through ShowConfirmationPopup and ConfirmChoicePopupC.
                            await ShowChoicePopup(AppResources.msg313, "Identification user", "Confirmer", new Command(() => ShowConfirmationPopup(curentlogin, curentcleActiv, "popupC")), "popupC");
                            return;
                        }
                        else if (userconnected.MsgId == 4)
                        {
                            // Same update sequence as in the status 4 block, but it records action
                            // 0206 and popup 126.
                            user = await _iUserRepository.Get();
                            UserModel CurrentUserToUpdate = user.FirstOrDefault();
                            curentstatut = userconnected.Statut;
                            CurrentUserToUpdate.Statut = curentstatut;
                            canSynchronize = false;
                            await _iUserRepository.Update(CurrentUserToUpdate);
                            await AddHisto(CurrentUserToUpdate, "0206");
                            await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () => await ClosePopups()));

                            return;

                        }
                        else if (userconnected.MsgId == 5)
                        {
                            user = await _iUserRepository.Get();
                            UserModel CurrentUserToUpdate = user.FirstOrDefault();
                            curentstatut = userconnected.Statut;
                            CurrentUserToUpdate.Statut = curentstatut;
                            canSynchronize = false;
                            await _iUserRepository.Update(CurrentUserToUpdate);
                            await AddHisto(CurrentUserToUpdate, "0207");
                            await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () => await ClosePopups()));
                            return;

                        }
                        else if (userconnected.MsgId == -1)
                        {
                            // MsgId -1 is logged with Interface "Identification" rather than
                            // "Synchronisation", under code 0136. The stored user is left
                            // untouched.
                            DeviceExceptionModel historique = new DeviceExceptionModel()
                            {
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Date_exception = DateTime.Now,
                                Id_user = currentuserid,
                                Libelle = "Echec identification user",
                                Explication = "User non trouvé",
                                Message = "102 – Un problème est survenu lors de l’activation de votre VELTAREX. Contacter votre référent en indiquant vos Nom Prénom et Login.",
                                Interface = "Identification",
                                Code_ER = "0136"
                            };
                            await _iDeviceExceptionRepository.Insert(historique);
                            await ShowPopup(AppResources.msg102, "Identification refusée", new Command(async () => await ClosePopups()));


                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // Same logging as the status 4 catch: code 0135, the exception text and
                        // popup 107, then the run stops.
                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Date_exception = DateTime.Now,
                            Id_user = currentuserid,
                            Libelle = "Echec récuperation user par login ",
                            Explication = e.ToString(),
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));

                        return;
                    }

                }

                // Status 3 uses the same MsgId table as status 2, except that MsgId 3 has no
                // branch. It therefore falls through to the version check, like any unlisted
                // value.
                if (curentstatut == 3)
                {
                    try
                    {
                        UserModel userconnected = await _iVELTAREXService.GetUserByLogin(curentlogin, curentcleActiv, 0);

                        if (userconnected.MsgId == 4)
                        {
                            user = await _iUserRepository.Get();
                            UserModel CurrentUserToUpdate = user.FirstOrDefault();
                            curentstatut = userconnected.Statut;
                            CurrentUserToUpdate.Statut = curentstatut;
                            canSynchronize = false;
                            await _iUserRepository.Update(CurrentUserToUpdate);
                            await AddHisto(CurrentUserToUpdate, "0206");
                            await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () => await ClosePopups()));

                            return;

                        }
                        else if (userconnected.MsgId == 5)
                        {
                            user = await _iUserRepository.Get();
                            UserModel CurrentUserToUpdate = user.FirstOrDefault();
                            curentstatut = userconnected.Statut;
                            CurrentUserToUpdate.Statut = curentstatut;
                            canSynchronize = false;
                            await _iUserRepository.Update(CurrentUserToUpdate);
                            await AddHisto(CurrentUserToUpdate, "0207");
                            await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () => await ClosePopups()));
                            return;

                        }
                        else if (userconnected.MsgId == -1)
                        {
                            DeviceExceptionModel historique = new DeviceExceptionModel()
                            {
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Date_exception = DateTime.Now,
                                Id_user = currentuserid,
                                Libelle = "Echec identification user",
                                Explication = "User non trouvé",
                                Message = "102 – Un problème est survenu lors de l’activation de votre VELTAREX. Contacter votre référent en indiquant vos Nom Prénom et Login.",
                                Interface = "Identification",
                                Code_ER = "0136"
                            };
                            await _iDeviceExceptionRepository.Insert(historique);
                            await ShowPopup(AppResources.msg102, "Identification refusée", new Command(async () => await ClosePopups()));


                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Date_exception = DateTime.Now,
                            Id_user = currentuserid,
                            Libelle = "Echec récuperation user par login ",
                            Explication = e.ToString(),
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                        return;
                    }
                }

                // Reached when the stored status is none of 2 to 5, or when status 2 or 3 got an
                // unlisted MsgId from the server.
                await VerifVersionAndSynchro();
            }
            finally
            {
                // Uploads every queued exception row, including those written during this run. The
                // command is then re-enabled with the same assignment-in-argument pattern used at
                // the start.
                await SychDeviceException();
                await Task.Run(() => canExecute = CanInitiateExecute(canExecute = true, SyncActionPressedCommand));
            }
        }

        /// <summary>
        /// Gets the server version. A null result means VerifVersion has already logged the failure
        /// and shown popup 107, so nothing else happens. Hors_Ligne set to true blocks the run with
        /// message 114 and code 0107; otherwise the installed version is compared.
        /// </summary>
        async Task VerifVersionAndSynchro()
        {
            var versionServeur = await VerifVersion();
            if (versionServeur != null)
            {
                if (versionServeur.Hors_Ligne)
                {
                    DeviceExceptionModel historique = new DeviceExceptionModel()
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Synchronisation non possible",
                        Explication = "une intervention en cours, la synchronisation n’est pas possible",
                        Message = "114 – Suite à une intervention en cours, la synchronisation n’est pas possible. Veuillez réessayer ultérieurement. Contactez votre référent pour plus de précisions.",
                        Interface = "Synchronisation",
                        Code_ER = "0107"
                    };
                    await _iDeviceExceptionRepository.Insert(historique);

                    // The popup shows the literal 114 text that was stored in Message above, not
                    // an AppResources entry.
                    await ShowPopup("114 – Suite à une intervention en cours, la synchronisation n’est pas possible. Veuillez réessayer ultérieurement. Contactez votre référent pour plus de précisions.", "Synchronisation non possible", new Command(async () => await ClosePopups()));
                }
                else
                {
                    // Only this path leads on to the upload: VerifyIfUpdateAvailable starts
                    // SynchroTaches when the versions match.
                    await VerifyIfUpdateAvailable(versionServeur);
                }
            }
            return;
        }

        /// <summary>
        /// Handler for the Confirmer button of the choice popup tagged "popupC". The confirmation
        /// is shown only while color is not the grey value. color and isEnabledBtn are set in every
        /// case, so the first press greys the button and later presses do nothing unless color is
        /// reset elsewhere.
        /// </summary>
        async void ShowConfirmationPopup(string login, string cle, string popup)
        {

            if (popup == "popupC" && color != "#BDBDBD")
            {
                // Confirmer runs ConfirmChoicePopupC under the IsBusy guard, so rapid repeated
                // taps start at most one confirmation at a time. Annuler shows the choice popup
                // again with the same callback, passing the shared login and key rather than the
                // parameters.
                await ShowConfirmPopup(AppResources.msg314, "Confirmation", "Confirmer", "Annuler", new Command(async () =>
                {
                    await RunIsBusyTaskAsync(async () => { await ConfirmChoicePopupC(login, cle); });
                }), new Command(async () => await ShowChoicePopup(AppResources.msg313, "Identification user", "Confirmer", new Command(() => ShowConfirmationPopup(curentlogin, curentcleActiv, "popupC")), "popupC")));
            }
            color = "#BDBDBD";
            isEnabledBtn = false;

        }

        /// <summary>
        /// Sends the checked choice to the server through GetUserByLogin with that id. Choice 3
        /// continues the normal sync from the version check, choice 4 only closes the popups, and
        /// any other id does nothing. A service failure is logged as 0135 and shown as popup 107.
        /// </summary>
        async Task ConfirmChoicePopupC(string login, string cle)
        {
            // The id comes from the checked entry in ListChoices, read through GetChoiceId.
            int id = GetChoiceId();
            if (id == 3)
            {
                try
                {
                    // The returned user is not inspected; only an exception changes the flow.
                    // Exceptions raised later inside VerifVersionAndSynchro are also caught here
                    // and logged with the same user-fetch text.
                    await _iVELTAREXService.GetUserByLogin(login, cle, id);
                    await VerifVersionAndSynchro();
                }
                catch (Exception e)
                {
                    DeviceExceptionModel historique = new DeviceExceptionModel()
                    {
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Date_exception = DateTime.Now,
                        Id_user = currentuserid,
                        Libelle = "Echec récuperation user par login ",
                        Explication = e.ToString(),
                        Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                        Interface = "Synchronisation",
                        Code_ER = "0135"
                    };
                    await _iDeviceExceptionRepository.Insert(historique);
                    await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                    return;
                }
            }
            if (id == 4)
            {
                try
                {
                    // Choice 4 sends the choice and closes the popups; no upload follows.
                    await _iVELTAREXService.GetUserByLogin(login, cle, id);
                    await ClosePopups();
                    return;
                }
                catch (Exception e)
                {
                    DeviceExceptionModel historique = new DeviceExceptionModel()
                    {
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Date_exception = DateTime.Now,
                        Id_user = currentuserid,
                        Libelle = "Echec récuperation user par login ",
                        Explication = e.ToString(),
                        Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                        Interface = "Synchronisation",
                        Code_ER = "0135"
                    };
                    await _iDeviceExceptionRepository.Insert(historique);
                    await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                }
            }
        }

        /// <summary>
        /// Returns the ChoiceId of the last checked entry in ListChoices, so when several entries
        /// are checked the last one in list order wins. Example: entries with ids 3 and 4, both
        /// checked, give 4.
        /// </summary>
        int GetChoiceId()
        {
            SelectedChoiceModel selectedchoice = null;
            foreach (SelectedChoiceModel ch in ListChoices)
            {
                if (ch.IsChecked)
                {
                    selectedchoice = ch;
                }

            }
            return selectedchoice.ChoiceId;
        }
        /// <summary>
        /// Re-entry guard around popup callbacks. A call made while IsBusy is true returns at once
        /// without running the task. The finally block resets IsBusy even when the task throws, and
        /// the exception still propagates to the caller.
        /// </summary>
        protected async Task RunIsBusyTaskAsync(Func<Task> awaitableTask)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;

            try
            {
                await awaitableTask.Invoke();
            }
            finally
            {
                IsBusy = false;

            }
        }
        #region Envoi histo

        /// <summary>
        /// Sends a history record for the given action code to the server. The requested and actual
        /// fields are all copied from the same user row, and the before and after statuses are both
        /// user.Statut, so the record shows the status as stored at the time of the call. A failure
        /// is logged as 0135 with popup 124 and is not passed on, so the calling branch goes on to
        /// show its own popup.
        /// </summary>
        async Task AddHisto(UserModel user, string code_action)
        {


            try
            {
                // user is null when the user table was empty at the first read; the resulting
                // exception is caught below like a failed send.
                HistoriqueModel histo = new HistoriqueModel()
                {
                    Id_user = user.Id_user,
                    Cle_activation_dde = user.Cle_activation,
                    Date_activation_dde = user.Date_activation,
                    Id_device_dde = user.Id_device,
                    Date_demande = DateTime.Now,
                    Cle_activation_act = user.Cle_activation,
                    Date_activation_act = user.Date_activation,
                    Id_device_act = user.Id_device,
                    Statut_avant_action = user.Statut,
                    Statut_après_action = user.Statut,
                    Code_action = code_action
                };

                await _iVELTAREXService.InsertHisto(histo);
            }
            catch (Exception ex)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme Insertion historique ",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }
        }

        #endregion

        #region Synchronisation des tâches

        /// <summary>
        /// First step of the upload. It reads every pending row from the local queues, counts them
        /// into ActionToSyncNumbers and chooses the path. With nothing pending, the run only checks
        /// cancellations and reloads. Otherwise a sync-history record is posted and the files and
        /// forms are uploaded; the remaining count then decides between the cancellation check and
        /// the task upload.
        /// </summary>
        async Task SynchroTaches()
        {
            // Loading message 402 stays up while the queues are read and uploaded.
            await ShowLoadingPopup(AppResources.msg402);
            List<ActionPlanModel> actionsPlanToSync = await _iActionPlanRepository.Get<ActionPlanModel>();
            List<ActionPhotoModel> actionsPhotoToSync = await _iActionPhotoRepository.Get<ActionPhotoModel>();
            List<ActionCommentModel> actionsCommentToSync = await _iActionCommentRepository.Get<ActionCommentModel>();
            List<ActionEscaladeModel> actionsEscaladeToSync = await _iActionEscaladeRepository.Get<ActionEscaladeModel>();
            // Measure files count only with Statut 1, problem-device rows need Statut 1 and not
            // yet synchronized, and tasks need Statut_tache 1. Comments, escalations, photos and
            // plans are taken whole.
            List<FichierMesureModel> fichierMesureToSych = await _iFichierMesureRepository.Get<FichierMesureModel>(x => x.Statut == 1);
            List<PbTacheDeviceModel> pbDeviceToSync = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(x => x.Statut == 1 && x.IsSynchronized == false);
            List<AppointmentSql> customActionsToSync = await _iActionsRepository.Get<AppointmentSql>(x => x.Statut_tache == 1 && x.IsSynchronized == false);
            // Finished tasks that are already synchronized are read before any upload, so the
            // cancellation check later works on the list as it stood at the start of the run.
            List<AppointmentSql> customActionsSync = await _iActionsRepository.Get<AppointmentSql>(x => x.Statut_tache == 1 && x.IsSynchronized == true);
            // Problem-device rows are left out of the count and never decrement it. Example: 2
            // comments, 1 photo and 1 finished task give 4. If both comments and the photo are
            // sent, 1 remains, held by the task.
            ActionToSyncNumbers = actionsEscaladeToSync.Count + actionsCommentToSync.Count + actionsPhotoToSync.Count + actionsPlanToSync.Count + customActionsToSync.Count + fichierMesureToSych.Count;
            if (ActionToSyncNumbers == 0)
            {
                // Nothing was queued, so CheckAnnulAfterSync takes over and finishes with
                // UpdateTableActionsAfterSync(false).
                await CheckAnnulAfterSync();
            }
            else
            {
                try
                {
                    // Type_Synchro 2 is posted as given; the record is sent before any item is
                    // uploaded, and a failure here skips every upload.
                    HistoriqueSynchroModel sync = new HistoriqueSynchroModel
                    {
                        Id_user = currentuserid,
                        Cle_activation = curentcleActiv,
                        Type_Synchro = 2
                    };
                    await _iVELTAREXService.PostHistoSynchro(sync);

                    await SyncAllActions(actionsPlanToSync, actionsPhotoToSync, actionsCommentToSync, actionsEscaladeToSync, pbDeviceToSync, fichierMesureToSych);
                    // SyncAllActions never touches tasks, so the count can be zero here only if
                    // the list of unsent tasks was empty from the start and every other upload
                    // succeeded. In that case the already synchronized tasks are checked for
                    // cancellation. Any remainder, whether unsent tasks or failed uploads, goes to
                    // CheckConflits.
                    if (ActionToSyncNumbers == 0)
                    {
                        await CheckAnnul(customActionsSync);

                    }
                    else
                    {
                        await CheckConflits(customActionsToSync);
                    }
                }
                catch (Exception e)
                {
                    // Failures of the history post and exceptions rethrown by CheckAnnul end up
                    // here as 0135 with popup 107.
                    DeviceExceptionModel historique = new DeviceExceptionModel()
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Echec envoi historique synchronisation",
                        Explication = e.ToString(),
                        Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                        Interface = "Synchronisation",
                        Code_ER = "0135"
                    };
                    await _iDeviceExceptionRepository.Insert(historique);
                    await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                    return;
                }

            }

        }

        /// <summary>
        /// Uploads the six queues one item at a time in a fixed order: comments, escalations,
        /// problem-device rows, measure files, photos, then plans. Each upload method catches its
        /// own exceptions, so a failing item is logged and the loop moves on to the next one. The
        /// catch here sees only exceptions raised outside those methods.
        /// </summary>
        async Task SyncAllActions(List<ActionPlanModel> actionsPlanToSync, List<ActionPhotoModel> actionsPhotoToSync, List<ActionCommentModel> actionsCommentToSync, List<ActionEscaladeModel> actionsEscaladeToSync, List<PbTacheDeviceModel> pbDeviceToSync, List<FichierMesureModel> fichierMesureToSych)
        {
            try
            {

                foreach (ActionCommentModel item in actionsCommentToSync)
                {
                    // The activation key is set on the stored item before cloning, so the clone
                    // passed to the upload carries it. The upload methods then rename and delete
                    // the clone, not the list entry.
                    item.curentcleActiv = curentcleActiv;
                    await UploadCommentTask((ActionCommentModel)item.Clone());
                }
                foreach (ActionEscaladeModel item in actionsEscaladeToSync)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadEscaladeTask((ActionEscaladeModel)item.Clone());
                }
                // Problem-device rows carry no activation key and are sent as plain clones.
                foreach (PbTacheDeviceModel item in pbDeviceToSync)
                {
                    await UploadPB((PbTacheDeviceModel)item.Clone());
                }
                foreach (FichierMesureModel item in fichierMesureToSych)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadFileAndAction((FichierMesureModel)item.Clone());
                }
                foreach (ActionPhotoModel item in actionsPhotoToSync)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadPhotoAndAction((ActionPhotoModel)item.Clone());
                }

                foreach (ActionPlanModel item in actionsPlanToSync)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadPhotoAndActionPlan((ActionPlanModel)item.Clone());
                }
                // Requests a full garbage collection once every loop has finished. This runs after
                // the photo and file contents have been read into byte arrays and only when no
                // exception escaped to this method.
                GC.Collect();
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi formulaire",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Sends one problem-device row. On a true answer the row is kept but flagged
        /// IsSynchronized, which removes it from the Statut 1 and not-synchronized query used by
        /// SynchroTaches and SyncCustomActions. A false answer leaves the row queued without any
        /// log. The counter is never touched here.
        /// </summary>
        async Task UploadPB(PbTacheDeviceModel item)
        {
            try
            {
                if (await _iVELTAREXService.SavePBDevice(item))
                {
                    item.IsSynchronized = true;
                    await _iActionPbDeviceRepository.Update(item);

                }
            }
            catch (Exception e)
            {

                // Unlike the other upload handlers, this log carries a fixed explanation rather
                // than the exception text, and it names the task through IdTache.
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Id_tache_trav = item.IdTache,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Libelle = "Echec envoi PB device",
                    Explication = "Echec appel web API",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Sends one comment. Only a true answer deletes the local row and lowers
        /// ActionToSyncNumbers. A false answer keeps the row for the next run and leaves the count
        /// raised, which later sends the flow to CheckConflits.
        /// </summary>
        async Task UploadCommentTask(ActionCommentModel item)
        {
            try
            {
                var isTaskUploaded = await _iVELTAREXService.SaveTacheComment(item);
                if (isTaskUploaded)
                {
                    await _iActionCommentRepository.Delete(item);
                    ActionToSyncNumbers--;
                }
            }
            catch (Exception e)
            {
                // The task id is attached so the exception row points at the task whose comment
                // failed; the comment row stays queued.
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Echec envoi formulaire comentaire",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Same contract as UploadCommentTask, for an escalation row: delete and decrement only on
        /// a true answer, keep the row otherwise.
        /// </summary>
        async Task UploadEscaladeTask(ActionEscaladeModel item)
        {
            try
            {
                var isTaskUploaded = await _iVELTAREXService.SaveTacheEscalade(item);
                if (isTaskUploaded)
                {
                    await _iActionEscaladeRepository.Delete(item);
                    ActionToSyncNumbers--;
                }
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Echec envoi formulaire Escalade",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Sends one photo in two calls: the file bytes first, then the form carrying the name the
        /// server returned. Only when both answers are non-empty are the local row, its unit of the
        /// counter and the file on disk removed. A file that cannot be read is recorded as problem
        /// 0101, and the typed upload exceptions as 0102 or 0103. These problem rows are the ones
        /// CheckConflits and ShowPopConflitTaches count and report later.
        /// </summary>
        async Task UploadPhotoAndAction(ActionPhotoModel item)
        {
            try
            {
                // The local file name is kept aside because Nom_photo is overwritten with the
                // server's name before the file on disk is deleted.
                string nomphoto = item.Nom_photo;
                // The file is read through the platform file manager registered with
                // DependencyService; a null result is treated as a missing file.
                byte[] photo = DependencyService.Get<IFileManager>().ReadFileStream(nomphoto);

                if (photo != null)
                {
                    var photouploadedname = await _iVELTAREXService.UploadPhoto(photo, nomphoto, item.curentcleActiv);

                    if (!string.IsNullOrEmpty(photouploadedname))
                    {
                        // All double quotes are stripped from the returned name, so a reply
                        // holding x.jpg wrapped in quote characters becomes x.jpg before it goes
                        // into the form.
                        photouploadedname = photouploadedname.Replace("\"", "");
                        item.Nom_photo = photouploadedname;
                        var saveResponse = await _iVELTAREXService.SaveTachePhoto(item);
                        if (!string.IsNullOrEmpty(saveResponse))
                        {
                            // Deletion happens only after both server calls succeeded. An empty
                            // form answer leaves the row, the counter and the local file
                            // unchanged.
                            await _iActionPhotoRepository.Delete(item);
                            ActionToSyncNumbers--;
                            DependencyService.Get<IFileManager>().DeleteFilename(nomphoto);
                        }
                    }
                }
                else
                {
                    // A null read is recorded as problem 0101 under the local name. The action row
                    // itself stays in the queue and the counter is not lowered.
                    ProbPhotoModel probPhoto = new ProbPhotoModel()
                    {
                        Id = item.Id_photo,
                        Date_synchro = DateTime.Now,
                        Id_tache_trav = item.Id_tache_trav,
                        Id_resp_photo = item.Id_resp_photo,
                        Nom_photo = item.Nom_photo,
                        Type_erreur = "0101",
                        Libelle = "Photo non existante",
                        Active = true,
                        Date_photo = item.Date_photo,
                        Message = "213"
                    };
                    await _iProbPhotoRepository.Insert(probPhoto);
                }
            }
            catch (UploadPhotoException ex)
            {
                // Problem rows reuse the action's Id_photo as their Id, and one is added for every
                // failed attempt. Repeated runs can therefore leave several rows for the same
                // photo name; the later reports group them by name.
                ProbPhotoModel probPhoto = new ProbPhotoModel()
                {
                    Id = item.Id_photo,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_photo = item.Id_resp_photo,
                    Nom_photo = item.Nom_photo,
                    Type_erreur = "0102",
                    Libelle = "Echec envoi photo",
                    Active = true,
                    Date_photo = item.Date_photo,
                    Message = "213"
                };
                await _iProbPhotoRepository.Insert(probPhoto);
            }
            catch (UploadActionException ex)
            {
                // Nom_photo is whatever the item held when the exception was raised, which is the
                // server's name if the exception came after the rename above.
                ProbPhotoModel probPhoto = new ProbPhotoModel()
                {
                    Id = item.Id_photo,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_photo = item.Id_resp_photo,
                    Nom_photo = item.Nom_photo,
                    Type_erreur = "0103",
                    Libelle = "Echec envoi formulaire",
                    Active = true,
                    Date_photo = item.Date_photo,
                    Message = "213"
                };
                await _iProbPhotoRepository.Insert(probPhoto);
            }
            catch (Exception ex)
            {
                // Any other exception is not recorded as a photo problem. It is logged as device
                // exception 0135 with popup 107, and the action row stays queued.
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Probléme envoi photo",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Same two-step pattern as UploadPhotoAndAction, for a measure file. The file type is
        /// passed to the upload, and the problem codes are 0110 for an unreadable file, 0108 for a
        /// failed file upload and 0109 for a failed form.
        /// </summary>
        async Task UploadFileAndAction(FichierMesureModel item)
        {
            try
            {
                // Captured before Nom_fichier is replaced by the server's name, so the local file
                // that was read is the one deleted afterwards.
                string nametodelete = item.Nom_fichier;
                byte[] fichier = DependencyService.Get<IFileManager>().ReadFileMesureStream(item.Nom_fichier);

                if (fichier != null)
                {
                    // Measure files have their own read, upload and delete calls, separate from
                    // the photo ones.
                    var fichieruploadedname = await _iVELTAREXService.UploadFile(fichier, item.Nom_fichier, item.curentcleActiv, item.Type_fichier);

                    if (!string.IsNullOrEmpty(fichieruploadedname))
                    {
                        fichieruploadedname = fichieruploadedname.Replace("\"", "");
                        item.Nom_fichier = fichieruploadedname;
                        var saveResponse = await _iVELTAREXService.SaveTacheFile(item);
                        if (!string.IsNullOrEmpty(saveResponse))
                        {
                            await _iFichierMesureRepository.Delete(item);
                            ActionToSyncNumbers--;
                            DependencyService.Get<IFileManager>().DeleteFileMesurename(nametodelete);
                        }
                    }
                }
                else
                {
                    // Measure problem rows take the measure record's Id and message code 214,
                    // mirroring the photo rows.
                    ProbMesureModel probfichier = new ProbMesureModel()
                    {
                        Id = item.Id,
                        Date_synchro = DateTime.Now,
                        Id_tache_trav = item.Id_tache_trav,
                        Id_resp_fichier = item.Id_resp_fichier,
                        Nom_fichier = item.Nom_fichier,
                        Type_erreur = "0110",
                        Libelle = "Fichier mesure non existant",
                        Active = true,
                        Date_fichier = item.Date_fichier,
                        Message = "214"
                    };
                    await _iProbMesureRepository.Insert(probfichier);
                }
            }
            catch (UploadFileMesureException ex)
            {
                ProbMesureModel probfile = new ProbMesureModel()
                {
                    Id = item.Id,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_fichier = item.Id_resp_fichier,
                    Nom_fichier = item.Nom_fichier,
                    Type_erreur = "0108",
                    Libelle = "Echec envoi fichier",
                    Active = true,
                    Date_fichier = item.Date_fichier,
                    Message = "214"
                };
                await _iProbMesureRepository.Insert(probfile);
            }
            catch (UploadFileMesureActionException ex)
            {
                ProbMesureModel probfile = new ProbMesureModel()
                {
                    Id = item.Id,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_fichier = item.Id_resp_fichier,
                    Nom_fichier = item.Nom_fichier,
                    Type_erreur = "0109",
                    Libelle = "Echec envoi formulaire mesure",
                    Active = true,
                    Date_fichier = item.Date_fichier,
                    Message = "214"
                };
                await _iProbMesureRepository.Insert(probfile);
            }
            catch (Exception ex)
            {
                // Untyped exceptions are logged as 0135 with popup 107, and the measure record
                // stays queued.
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Probléme envoi fichier mesure",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Plan photos follow the photo path, with plan fields mapped onto ProbPhotoModel: Id_plan
        /// becomes Id, Id_resp_plan the responder id and Date_plan the photo date. These rows set
        /// no Message, while photo rows set 213. The report methods overwrite Message before
        /// sending, so both kinds end up with the same text.
        /// </summary>
        async Task UploadPhotoAndActionPlan(ActionPlanModel item)
        {
            try
            {
                string nomphoto = item.Nom_photo_plan;
                // Plan photos are read and deleted with the same ReadFileStream and DeleteFilename
                // calls as ordinary photos, while the upload goes through UploadPhotoPlan and
                // SaveTachePlan.
                byte[] photo = DependencyService.Get<IFileManager>().ReadFileStream(nomphoto);

                if (photo != null)
                {
                    var photouploadedname = await _iVELTAREXService.UploadPhotoPlan(photo, nomphoto, item.curentcleActiv);

                    if (!string.IsNullOrEmpty(photouploadedname))
                    {
                        photouploadedname = photouploadedname.Replace("\"", "");
                        item.Nom_photo_plan = photouploadedname;
                        var saveResponse = await _iVELTAREXService.SaveTachePlan(item);
                        if (!string.IsNullOrEmpty(saveResponse))
                        {
                            await _iActionPlanRepository.Delete(item);
                            ActionToSyncNumbers--;
                            DependencyService.Get<IFileManager>().DeleteFilename(nomphoto);
                        }
                    }
                }
                else
                {

                    ProbPhotoModel probPhoto = new ProbPhotoModel()
                    {
                        Id = item.Id_plan,
                        Date_synchro = DateTime.Now,
                        Id_tache_trav = item.Id_tache_trav,
                        Id_resp_photo = item.Id_resp_plan,
                        Nom_photo = item.Nom_photo_plan,
                        Type_erreur = "0101",
                        Libelle = "Photo non existante",
                        Active = true,
                        Date_photo = item.Date_plan
                    };
                    await _iProbPhotoRepository.Insert(probPhoto);

                }
            }
            catch (UploadPhotoException ex)
            {
                ProbPhotoModel probPhoto = new ProbPhotoModel()
                {
                    Id = item.Id_plan,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_photo = item.Id_resp_plan,
                    Nom_photo = item.Nom_photo_plan,
                    Type_erreur = "0102",
                    Libelle = "Echec envoi photo",
                    Active = true,
                    Date_photo = item.Date_plan

                };
                await _iProbPhotoRepository.Insert(probPhoto);
            }
            catch (UploadActionException ex)
            {
                ProbPhotoModel probPhoto = new ProbPhotoModel()
                {
                    Id = item.Id_plan,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_photo = item.Id_resp_plan,
                    Nom_photo = item.Nom_photo_plan,
                    Type_erreur = "0103",
                    Libelle = "Echec envoi formulaire",
                    Active = true,
                    Date_photo = item.Date_plan

                };
                await _iProbPhotoRepository.Insert(probPhoto);
            }
            catch (Exception ex)
            {
                // Untyped exceptions are logged with the plan's task id, and the plan row stays
                // queued.
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Probléme envoi plan",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        #endregion

        #region Gestion des annulations


        /// <summary>
        /// Runs once every queue has been emptied and checks each already synchronized task for
        /// cancellation. A non-null list, even an empty one, goes to ShowPopAnnulTaches, which
        /// reloads when it finds nothing to show. A null result, returned after a logged failure,
        /// leads straight to the reload.
        /// </summary>
        async Task CheckAnnul(List<AppointmentSql> tacheSync)
        {
            try
            {
                // VerifIfTacheAnnule also stores its list in the tachesAnnulees field, which
                // ShowPopAnnulTaches reads.
                var tachesAnnulees = await VerifIfTacheAnnule(tacheSync);
                if (tachesAnnulees != null)
                {
                    await ShowPopAnnulTaches();
                }
                else
                {
                    await UpdateTableActionsAfterSync(true);
                }
            }
            catch (Exception e)
            {
                // Rethrown unchanged, so the catch in SynchroTaches logs it as a failed
                // sync-history send.
                throw;
            }

        }

        /// <summary>
        /// Shows one cancelled task per call and removes it from the queue. The popup's OK action
        /// calls this method again under the IsBusy guard, so each press shows the next entry, and
        /// the call that finds the queue empty starts the reload. Example: two cancelled tasks give
        /// two popups, and the press on the second popup triggers
        /// UpdateTableActionsAfterSync(true).
        /// </summary>
        async Task ShowPopAnnulTaches()
        {
            if (tachesAnnulees.Count > 0)
            {
                var tacheAnnulee = tachesAnnulees.FirstOrDefault();
                // Each cancellation is stored with code 0153 and the task id before its popup, so
                // it is uploaded with the other exception rows.
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Id_user = currentuserid,
                    Marque = DeviceInfo.Name,
                    Date_exception = DateTime.Now,
                    Version_android = DeviceInfo.VersionString,
                    Interface = "Synchronisation",
                    Libelle = "Synchro – Tâche annulée",
                    Explication = "Tâche annulée",
                    Message = string.Format("216 – La tâche {0} a été annulée. Vos documents ont bien été enregistrés et sont consultables sur cette tache depuis VELTAREX.", tacheAnnulee.TacheName),
                    Id_tache_trav = tacheAnnulee.Idtache,
                    Code_ER = "0153"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(string.Format("216 – La tâche {0} a été annulée. Vos documents ont bien été enregistrés et sont consultables sur cette tache depuis VELTAREX.", tacheAnnulee.TacheName), "Synchro – Tâche annulée", new Command(async () => await RunIsBusyTaskAsync(async () => await ShowPopAnnulTaches())));
                // The entry is removed after its popup is raised, so the OK action's re-entry
                // finds the next entry.
                tachesAnnulees.Remove(tacheAnnulee);
            }
            else
            {
                await UpdateTableActionsAfterSync(true);
            }
        }

        /// <summary>
        /// Asks the server about each task in turn and keeps those answered with OK and Statut 4,
        /// with the title cut by its first seven characters. The list is stored in the field before
        /// the loop, so after a failure the field still holds the entries found so far while null
        /// is returned. A title shorter than seven characters throws inside the loop and takes the
        /// failure path.
        /// </summary>
        async Task<List<TacheConflitModel>> VerifIfTacheAnnule(List<AppointmentSql> tacheSync)
        {
            tachesAnnulees = new List<TacheConflitModel>();
            try
            {
                foreach (AppointmentSql tache in tacheSync)
                {
                    ResponseServiceApi response = await _iVELTAREXService.CheckIfTacheAnnulee(tache.Id_tache);
                    // Non-OK answers are skipped silently, so that task counts as not cancelled.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        // The payload is cast with as; any other payload type gives null, and the
                        // Statut read then throws into the catch.
                        var action = response.Data as PostActionResponse;
                        if (action.Statut == 4)
                        {
                            tachesAnnulees.Add(new TacheConflitModel()
                            {

                                Statut = action.Statut,
                                TacheName = action.Title.Substring(7),
                                Idtache = action.Idtache
                            }
                            );
                        }
                    }
                }
                return tachesAnnulees;
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Echec récuperation tâches",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0117"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                // The OK action here goes home instead of only closing the popups. CheckAnnul then
                // receives null and starts the reload as well.
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(() => OkPressedhome()));

                return null;
            }
        }

        /// <summary>
        /// Sends the unsent tasks, then either walks the conflict queue or reports file problems. A
        /// non-null result, even an empty one, always goes to ShowPopConflitTaches, which repeats
        /// the two other branches itself. The branches below therefore run only when
        /// SyncCustomActions returned null after a logged failure. An exception escaping here is
        /// swallowed with no record and no popup.
        /// </summary>
        async Task CheckConflits(List<AppointmentSql> tachetoSync)
        {
            try
            {
                var tachesConflits = await SyncCustomActions(tachetoSync);
                if (tachesConflits != null)
                {

                    await ShowPopConflitTaches();

                }
                else if (ActionToSyncNumbers == 0)
                {

                    await UpdateTableActionsAfterSync(true);

                }
                else
                {
                    // Problem rows are split into server-side failures (0102 and 0103) and
                    // unreadable files (0101), then grouped by file name keeping the last row of
                    // each group, so a photo that failed in three runs counts once. Example: rows
                    // a.jpg 0102, a.jpg 0103 and b.jpg 0101 give one server entry and one file
                    // entry, for a count of 2.
                    List<ProbPhotoModel> probPhotos = await _iProbPhotoRepository.Get<ProbPhotoModel>();
                    var photoErreurServeur = probPhotos.Where(x => x.Type_erreur == "0103" || x.Type_erreur == "0102").GroupBy(p => p.Nom_photo)
                              .Select(g => g.Last())
                              .ToList();
                    var photoErreurtel = probPhotos.Where(x => x.Type_erreur == "0101").GroupBy(p => p.Nom_photo)
                                 .Select(g => g.Last())
                                 .ToList();
                    List<ProbMesureModel> probMesures = await _iProbMesureRepository.Get<ProbMesureModel>();
                    var mesureErreurServeur = probMesures.Where(x => x.Type_erreur == "0108" || x.Type_erreur == "0109").GroupBy(p => p.Nom_fichier).Select(g => g.Last()).ToList();
                    var mesureErreurtel = probMesures.Where(x => x.Type_erreur == "0110").GroupBy(p => p.Nom_fichier).Select(g => g.Last()).ToList();
                    int photoscount = photoErreurServeur.Count + photoErreurtel.Count;
                    int mesurescount = mesureErreurServeur.Count + mesureErreurtel.Count;
                    // Photo problems take priority: measure problems are reported only in a run
                    // that has no photo problems.
                    if (photoscount > 0)
                    {

                        await CheckPhotoErreur(photoErreurServeur, photoErreurtel);
                        await ShowPopup(string.Format("213 – {0} photos ont une anomalie. Veuillez relancer la synchronisation.", photoscount), "Synchro - Photo", new Command(async () => await ClosePopups()));

                    }
                    else if (mesurescount > 0)
                    {

                        await CheckMesureErreur(mesureErreurServeur, mesureErreurtel);
                        await ShowPopup(string.Format("214 – {0}  fichiers mesures ont une anomalie. Veuillez relancer la synchronisation.", mesurescount), "Synchro – Fichiers mesures", new Command(async () => await ClosePopups()));
                    }
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Handles each unsent finished task in turn. It replaces the task's local problem rows
        /// with the server's list marked realised, sends the task with those rows and pushes any
        /// waiting problem-device rows. On an OK answer it records conflict statuses 1 to 4, marks
        /// the task synchronized and lowers the counter. A non-OK answer leaves the task
        /// unsynchronized and still counted. The method returns the conflict list, or null after a
        /// logged failure.
        /// </summary>
        async Task<List<TacheConflitModel>> SyncCustomActions(List<AppointmentSql> actions)
        {
            tacheConflits = new List<TacheConflitModel>();
            try
            {
                foreach (AppointmentSql action in actions)
                {
                    // The shared current task id lets the catch below name the task that was being
                    // sent when the failure occurred.
                    BaseViewModel.currenttacheid = action.Id_tache;

                    // The task's local problem rows are deleted before the server copy is
                    // inserted, so rows the server no longer lists do not survive.
                    List<PbTacheModel> pbToDelete = await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == action.Id_tache);
                    foreach (PbTacheModel pb in pbToDelete)
                    {
                        await _iActionPbRepository.Delete(pb);
                    }
                    List<PbTacheModel> listPbs = await _iVELTAREXService.GetPbByIdTaches(action.Id_tache);

                    foreach (var item in listPbs)
                    {
                        // Every row from the server is stored as realised, and that same list is
                        // sent back with the task.
                        item.IsRealised = true;
                        await _iActionPbRepository.InsertOrUpdate(item);
                    }

                    // DateSynchro is set before the send and again after an OK answer.
                    // DeleteTacheAsync later compares this date against its fourteen-day cutoff.
                    action.DateSynchro = DateTime.Now;
                    action.curentcleActiv = curentcleActiv;

                    TacheTravauxModel tache = new TacheTravauxModel { Tache = action, PbTaches = listPbs };
                    ResponseServiceApi response = await _iVELTAREXService.SaveTacheAsync(tache);
                    // The pending problem-device query runs once per task. Rows sent successfully
                    // are flagged synchronized by UploadPB and drop out of the next query, while
                    // rows that fail are retried with each later task.
                    List<PbTacheDeviceModel> pbDeviceToSync = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(x => x.Statut == 1 && x.IsSynchronized == false);
                    if (pbDeviceToSync.Count > 0)
                    {
                        foreach (PbTacheDeviceModel item in pbDeviceToSync)
                        {
                            await UploadPB((PbTacheDeviceModel)item.Clone());
                        }
                    }
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var resultatapi = response.Data as PostActionResponse;
                        if (resultatapi.Statut == 1 || resultatapi.Statut == 2 || resultatapi.Statut == 3 || resultatapi.Statut == 4)
                        {
                            // Conflict entries keep the full title, unlike VerifIfTacheAnnule,
                            // which drops seven characters. Statuses outside 1 to 4 count as
                            // accepted.
                            tacheConflits.Add(new TacheConflitModel() { Statut = resultatapi.Statut, TacheName = resultatapi.Title, Idtache = resultatapi.Idtache });
                        }
                        action.DateSynchro = DateTime.Now;
                        action.IsSynchronized = true;
                        // A conflicted task is still marked synchronized, so it is not sent again
                        // on the next run.
                        await _iActionsRepository.Update(action);
                        // Guarded so the shared counter never goes below zero.
                        if (ActionToSyncNumbers > 0)
                        {
                            ActionToSyncNumbers--;
                        }

                    }

                }

                return tacheConflits;
            }
            catch (Exception e)
            {
                // The task id comes from the shared field set at the top of the loop, so it names
                // the task being handled when the exception was raised.
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = BaseViewModel.currenttacheid,
                    Libelle = "Echec envoi tâche réalisée",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return null;
            }

        }

        /// <summary>
        /// Fetches the tasks assigned to the user and stores each one through UpdateTaches, which
        /// adds one to ActionNumbers per task. It returns the server list, or null after logging
        /// 212; the caller treats null as neither empty nor filled.
        /// </summary>
        async Task<List<TacheTravauxModel>> UpdateTableActions()
        {
            await ShowLoadingPopup(AppResources.msg402);
            try
            {
                List<TacheTravauxModel> actionsTravaux = await _iVELTAREXService.GetActionPbByUserId(currentuserid, curentcleActiv);

                if (actionsTravaux != null)
                {
                    foreach (TacheTravauxModel action in actionsTravaux)
                    {
                        // Each task is cloned before it is stored, so the returned list keeps the
                        // objects as received from the server.
                        await UpdateTaches((TacheTravauxModel)action.Clone());
                    }
                }
                return actionsTravaux;
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec récuperation tâches",
                    Explication = e.ToString(),
                    Message = "212 – Les nouvelles actions n’ont pas pu être synchronisées. Vous devez relancer la synchronisation.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg212, "Echec récupération actions à réaliser", new Command(async () => await ClosePopups()));
                return null;
            }
        }

        /// <summary>
        /// Inserts the task row, then rebuilds each problem row from five fields only (Id, IPON_PT,
        /// IsRealised, Ordre, IdTache) before InsertOrUpdate, so other properties of the server
        /// object are not stored.
        /// </summary>
        async Task UpdateTaches(TacheTravauxModel item)
        {
            var action = item.Tache;
            var listPbs = item.PbTaches;
            await _iActionsRepository.Insert(action);
            foreach (PbTacheModel pb in listPbs)
            {
                PbTacheModel pbTacheModel = new PbTacheModel()
                {
                    Id = pb.Id,
                    IPON_PT = pb.IPON_PT,
                    IsRealised = pb.IsRealised,
                    Ordre = pb.Ordre,
                    IdTache = pb.IdTache
                };
                await _iActionPbRepository.InsertOrUpdate(pbTacheModel);
            }

            // Since DeleteTacheAsync resets ActionNumbers to zero earlier in the reload, after the
            // loop the counter equals the number of tasks inserted.
            ActionNumbers++;

        }

        /// <summary>
        /// Shows one conflict per call, with the message and error code chosen by the status: 1
        /// gives 205 and 0149, 2 gives 206 and 0150, 3 gives 207 and 0151, and 4 gives 218 and
        /// 0154. The OK action calls this method again under the IsBusy guard. Once the queue is
        /// empty it reloads if nothing is left to send; otherwise it reports grouped photo or
        /// measure problems the same way CheckConflits does.
        /// </summary>
        async Task ShowPopConflitTaches()
        {
            if (tacheConflits.Count > 0)
            {
                var tacheConfli = tacheConflits.FirstOrDefault();
                // Fields shared by the four cases are filled once; each case adds its own text,
                // task id and code.
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Id_user = currentuserid,
                    Marque = DeviceInfo.Name,
                    Date_exception = DateTime.Now,
                    Version_android = DeviceInfo.VersionString,
                    Interface = "Synchronisation"
                };
                // SyncCustomActions queues only statuses 1 to 4, so one of these cases always
                // matches.
                switch (tacheConfli.Statut)
                {
                    case 1:
                        historique.Libelle = "Action refusée";
                        historique.Explication = "Tâche en conflit";
                        // For statuses 1 and 2 the stored message leaves out the task name that
                        // the popup shows.
                        historique.Message = "205 – La tâche a déjà été réalisée. Un conflit est déclaré.";
                        historique.Id_tache_trav = tacheConfli.Idtache;
                        historique.Code_ER = "0149";
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(string.Format("205 – La tâche {0} a déjà été réalisée. Un conflit est déclaré.", tacheConfli.TacheName), "Action refusée", new Command(async () => await RunIsBusyTaskAsync(async () => await ShowPopConflitTaches())));
                        break;
                    case 2:
                        historique.Libelle = "Action refusée";
                        historique.Explication = "Tâche en conflit";
                        historique.Message = "206 – Le RGT de la tâche est suspendu. Un conflit est déclaré.";
                        historique.Id_tache_trav = tacheConfli.Idtache;
                        historique.Code_ER = "0150";
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(string.Format("206 – Le RGT de la tâche {0} est suspendu. Un conflit est déclaré.", tacheConfli.TacheName), "Action refusée", new Command(async () => await RunIsBusyTaskAsync(async () => await ShowPopConflitTaches())));
                        break;
                    case 3:
                        historique.Libelle = "Action refusée";
                        historique.Explication = "Tâche en conflit";
                        historique.Message = string.Format("207 – La tâche {0} a été interrompue. Un conflit est déclaré.", tacheConfli.TacheName);
                        historique.Id_tache_trav = tacheConfli.Idtache;
                        historique.Code_ER = "0151";
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(string.Format("207 – La tâche {0} a été interrompue. Un conflit est déclaré.", tacheConfli.TacheName), "Action refusée", new Command(async () => await RunIsBusyTaskAsync(async () => await ShowPopConflitTaches())));
                        break;
                    case 4:
                        historique.Libelle = "Synchro – Tâche annulée";
                        historique.Explication = "Tâche en conflit";
                        historique.Message = string.Format("218 – La tâche {0} a été annulée. Un conflit a été déclaré. Vos documents ont bien été enregistrés et sont consultables sur cette tache depuis VELTAREX.", tacheConfli.TacheName);
                        historique.Id_tache_trav = tacheConfli.Idtache;
                        historique.Code_ER = "0154";
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(string.Format("218 – La tâche {0} a été annulée. Un conflit a été déclaré. Vos documents ont bien été enregistrés et sont consultables sur cette tache depuis VELTAREX.", tacheConfli.TacheName), "Synchro – Tâche annulée", new Command(async () => await RunIsBusyTaskAsync(async () => await ShowPopConflitTaches())));
                        break;

                }
                // The entry is removed after its popup is raised, so the OK action's re-entry
                // finds the next entry.
                tacheConflits.Remove(tacheConfli);
            }
            else if (ActionToSyncNumbers == 0)
            {
                // A zero counter here means every upload and every task send succeeded, so the
                // tables are rebuilt and Home can open.
                await UpdateTableActionsAfterSync(true);
            }
            else
            {
                // Same grouping as in CheckConflits: the last row per file name, split by error
                // type, with photos reported before measures.
                List<ProbPhotoModel> probPhotos = await _iProbPhotoRepository.Get<ProbPhotoModel>();
                var photoErreurServeur = probPhotos.Where(x => x.Type_erreur == "0103" || x.Type_erreur == "0102").GroupBy(p => p.Nom_photo)
                          .Select(g => g.Last())
                          .ToList();
                var photoErreurtel = probPhotos.Where(x => x.Type_erreur == "0101").GroupBy(p => p.Nom_photo)
                             .Select(g => g.Last())
                             .ToList();
                List<ProbMesureModel> probMesures = await _iProbMesureRepository.Get<ProbMesureModel>();
                var mesureErreurServeur = probMesures.Where(x => x.Type_erreur == "0108" || x.Type_erreur == "0109").GroupBy(p => p.Nom_fichier).Select(g => g.Last()).ToList();
                var mesureErreurtel = probMesures.Where(x => x.Type_erreur == "0110").GroupBy(p => p.Nom_fichier).Select(g => g.Last()).ToList();
                int photoscount = photoErreurServeur.Count + photoErreurtel.Count;
                int mesurescount = mesureErreurServeur.Count + mesureErreurtel.Count;
                if (photoscount > 0)
                {
                    await CheckPhotoErreur(photoErreurServeur, photoErreurtel);
                    await ShowPopup(string.Format("213 – {0} photos ont une anomalie. Veuillez relancer la synchronisation.", photoscount), "Synchro - Photo", new Command(async () => await ClosePopups()));
                }
                else if (mesurescount > 0)
                {
                    await CheckMesureErreur(mesureErreurServeur, mesureErreurtel);
                    await ShowPopup(string.Format("214 – {0}  fichiers mesures ont une anomalie. Veuillez relancer la synchronisation.", mesurescount), "Synchro – Fichiers mesures", new Command(async () => await ClosePopups()));
                }
            }
        }

        /// <summary>
        /// Server-side failures are sent first, then unreadable-file entries; each sender stops at
        /// its first failure.
        /// </summary>
        async Task CheckPhotoErreur(List<ProbPhotoModel> photoErreurServeur, List<ProbPhotoModel> photoErreurtel)
        {
            if (photoErreurServeur.Count > 0)
            {
                await SynchServerErreur(photoErreurServeur);
            }
            if (photoErreurtel.Count > 0)
            {
                await SynchTelErreur(photoErreurtel);
            }
        }

        /// <summary>
        /// Sends each unreadable-photo problem to the server. After each successful send, every
        /// photo and plan action whose local name matches any entry in the list is deleted, so the
        /// missing file is not retried, and then the sent problem row is removed. A false answer
        /// logs 0135 and stops the loop, leaving the remaining entries for a later run.
        /// </summary>
        async Task SynchTelErreur(List<ProbPhotoModel> photoErreurtel)
        {
            try
            {
                foreach (ProbPhotoModel item in photoErreurtel)
                {
                    // Message is rewritten with the list size; for example, three entries give
                    // "213 –3 photos ...".
                    item.Message = string.Format("213 –{0} photos ont une anomalie. Veuillez relancer la synchronisation.", photoErreurtel.Count.ToString());

                    // Kept in the shared field so the catch below can name the task.
                    BaseViewModel.currenttacheid = item.Id_tache_trav;

                    if (!await _iVELTAREXService.SaveProbPhoto(item))
                    {

                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Id_tache_trav = item.Id_tache_trav,
                            Libelle = "Echec envoi erreur photo",
                            Explication = "Echec envoi erreur photo",
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                        return;
                    }
                    else
                    {

                        var listActionsPhoto = await _iActionPhotoRepository.Get<ActionPhotoModel>();
                        // Matching uses every entry of the list, not only the current one, so the
                        // first successful send already removes the actions of all listed photos;
                        // later iterations find nothing more to delete.
                        var actionPhotoErreur = listActionsPhoto.Where(tp => photoErreurtel.Any(pp => pp.Nom_photo.Equals(tp.Nom_photo)));
                        if (actionPhotoErreur != null)
                        {
                            foreach (ActionPhotoModel photoErreur in actionPhotoErreur)
                            {
                                await _iActionPhotoRepository.Delete(photoErreur);
                            }
                        }

                        var listActionsPlan = await _iActionPlanRepository.Get<ActionPlanModel>();
                        var actionPlanErreur = listActionsPlan.Where(tp => photoErreurtel.Any(pp => pp.Nom_photo.Equals(tp.Nom_photo_plan)));
                        if (actionPlanErreur != null)
                        {
                            foreach (ActionPlanModel planErreur in actionPlanErreur)
                            {
                                await _iActionPlanRepository.Delete(planErreur);
                            }
                        }

                        // Only this grouped row is deleted; older rows for the same photo name,
                        // which the grouping dropped, stay in the table.
                        await _iProbPhotoRepository.Delete(item);
                    }
                }
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = BaseViewModel.currenttacheid,
                    Libelle = "Echec envoi erreur photo",
                    Explication = "Echec envoi erreur photo",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Sends each server-side photo problem and deletes its row on success. The action rows
        /// stay queued, so the photo is uploaded again on the next run. A false answer logs 0135
        /// and stops the loop.
        /// </summary>
        async Task SynchServerErreur(List<ProbPhotoModel> photoErreurServeur)
        {
            try
            {
                foreach (ProbPhotoModel item in photoErreurServeur)
                {
                    // Each message carries the size of the server list, not the combined count
                    // shown in the popup.
                    item.Message = string.Format("213 – {0} photos ont une anomalie. Veuillez relancer la synchronisation.", photoErreurServeur.Count.ToString());
                    BaseViewModel.currenttacheid = item.Id_tache_trav;

                    if (!await _iVELTAREXService.SaveProbPhoto(item))
                    {
                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Id_tache_trav = item.Id_tache_trav,
                            Libelle = "Echec envoi erreur serveur photo",
                            Explication = "Echec envoi erreur serveur photo",
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };

                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                        return;
                    }
                    else
                    {
                        await _iProbPhotoRepository.Delete(item);
                    }
                }
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = BaseViewModel.currenttacheid,
                    Libelle = "Echec envoi erreur serveur photo",
                    Explication = "Echec envoi erreur serveur photo",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Shows a loading popup, then sends server-side measure problems followed by missing-file
        /// problems. Only when both lists are empty does it reload the task tables instead.
        /// </summary>
        async Task CheckMesureErreur(List<ProbMesureModel> mesureErreurServeur, List<ProbMesureModel> mesureErreurtel)
        {
            await ShowLoadingPopup(string.Empty);

            if (mesureErreurServeur.Count > 0 || mesureErreurtel.Count > 0)
            {
                if (mesureErreurServeur.Count > 0)
                {
                    await SynchServerMesureErreur(mesureErreurServeur);
                }
                if (mesureErreurtel.Count > 0)
                {
                    await SynchTelMesureErreur(mesureErreurtel);
                }
            }
            else
            {
                await UpdateTableActionsAfterSync(true);
            }

        }

        /// <summary>
        /// Uploads every stored exception row, stamping Date_synchro, and deletes each row the
        /// server accepts. A false answer writes a new exception row and stops, so that row and the
        /// unsent ones stay for the next call. An exception does the same from the catch.
        /// </summary>
        async Task SychDeviceException()
        {
            try
            {
                // The list is read once, so rows inserted during the loop, including a failure
                // row, are not sent in the same call.
                List<DeviceExceptionModel> deviceExceptions = await _iDeviceExceptionRepository.Get<DeviceExceptionModel>();
                if (deviceExceptions.Count > 0)
                {

                    foreach (DeviceExceptionModel item in deviceExceptions)
                    {
                        // The date is set on the object being sent; a rejected row is not updated
                        // in the repository with this date.
                        item.Date_synchro = DateTime.Now;
                        if (!await _iVELTAREXService.SaveExceptionDevice(item))
                        {

                            DeviceExceptionModel historique = new DeviceExceptionModel()
                            {
                                Date_exception = DateTime.Now,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Id_user = currentuserid,
                                Id_tache_trav = item.Id_tache_trav,
                                Libelle = "Echec envoi device exception",
                                Explication = "Echec envoi device exception",
                                Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                                Interface = "Synchronisation",
                                Code_ER = "0135"
                            };

                            await _iDeviceExceptionRepository.Insert(historique);
                            await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                            return;
                        }
                        else
                        {
                            await _iDeviceExceptionRepository.Delete(item);
                            var listerreurs = (await _iDeviceExceptionRepository.Get()).ToList();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi device exception",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// On success, deletes the measurement file records named in the list, then the reported
        /// problem's rows (one per run that found the file missing).
        /// </summary>
        async Task SynchTelMesureErreur(List<ProbMesureModel> mesureErreurtel)
        {
            try
            {
                // Each entry is sent separately, and the first false answer ends the loop.
                foreach (ProbMesureModel item in mesureErreurtel)
                {
                    // Message is rewritten with the list size before each send, the same way as
                    // for photos.
                    item.Message = string.Format("214 –{0} fichiers mesures ont une anomalie. Veuillez relancer la synchronisation.", mesureErreurtel.Count.ToString());
                    if (!await _iVELTAREXService.SaveProbMesure(item))
                    {
                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Id_tache_trav = item.Id_tache_trav,
                            Libelle = "Echec envoi erreur mesure",
                            Explication = "Echec envoi erreur mesure",
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                        return;
                    }
                    else
                    {

                        var listFiles = await _iFichierMesureRepository.Get<FichierMesureModel>();
                        // As for photos, the match is against every listed name, so the first
                        // accepted send deletes the measure records of all listed files.
                        var fichierMesureErreur = listFiles.Where(tp => mesureErreurtel.Any(pp => pp.Nom_fichier.Equals(tp.Nom_fichier)));
                        if (fichierMesureErreur != null)
                        {
                            foreach (FichierMesureModel fileErreur in fichierMesureErreur)
                            {
                                await _iFichierMesureRepository.Delete(fileErreur);
                            }
                        }
                        foreach (ProbMesureModel reported in await _iProbMesureRepository.Get<ProbMesureModel>(p => p.Nom_fichier == item.Nom_fichier && p.Type_erreur == item.Type_erreur))
                        {
                            await _iProbMesureRepository.Delete(reported);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi erreur mesure",
                    Explication = "Echec envoi erreur mesure",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Sends each server-side measure problem and deletes only that row on success. The measure
        /// records stay queued for another upload. A false answer logs 0135 and stops the loop.
        /// </summary>
        async Task SynchServerMesureErreur(List<ProbMesureModel> mesureErreurServeur)
        {
            try
            {
                foreach (ProbMesureModel item in mesureErreurServeur)
                {
                    item.Message = string.Format("214 – {0} fichiers mesures ont une anomalie. Veuillez relancer la synchronisation.", mesureErreurServeur.Count.ToString());

                    if (!await _iVELTAREXService.SaveProbMesure(item))
                    {

                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Id_tache_trav = item.Id_tache_trav,
                            Libelle = "Echec envoi erreur serveur mesure",
                            Explication = "Echec envoi erreur serveur mesure",
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                        return;
                    }
                    else
                    {

                        await _iProbMesureRepository.Delete(item);
                    }
                }
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi erreur serveur mesure",
                    Explication = "Echec envoi erreur serveur mesure",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// Rebuilds the local task tables from the server, then decides what the user sees.
        /// DeleteTacheAsync removes unsynchronized rows and old synchronized ones, and
        /// GetRealizedTaches removes all remaining synchronized rows, so between them every task
        /// row is deleted before the realised and assigned tasks are inserted again. The flag
        /// selects the messages: true after an upload pass, false when there was nothing to send.
        /// </summary>
        async Task UpdateTableActionsAfterSync(bool isAfterAsyncAction)
        {
            await DeleteTacheAsync();
            // Realised tasks are inserted before the assigned ones, all marked synchronized, so
            // the synchronized-only filters used by later runs see them.
            await GetRealizedTaches();
            // Status refresh: a status of 4 or 5 only updates the stored user and shows a popup,
            // and the reload below continues either way.
            await GetUserByCle();
            var newactionsTravaux = await UpdateTableActions();
            if (isAfterAsyncAction)
            {
                if (newactionsTravaux != null)
                {
                    // Home opens only when nothing is left pending; with a remainder and a
                    // non-empty list, no popup or navigation happens here.
                    if (newactionsTravaux.Count > 0 && ActionToSyncNumbers == 0)
                    {
                        // ActionNumbers already counts the tasks inserted by UpdateTaches; it is
                        // set to the list size again.
                        ActionNumbers = newactionsTravaux.Count;
                        await ClosePopups();
                        await Application.Current.MainPage.Navigation.PushAsync(new HomeView());
                    }
                    if (newactionsTravaux.Count == 0)
                    {
                        // This record uses Interface "Acceuil", while the false branch below uses
                        // "Synchronisation".
                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Synchronisation ",
                            Explication = "Le user n'a pas des actions en cours",
                            Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                            Interface = "Acceuil",
                            Code_ER = "0139"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg103, "Synchronisation", new Command(async () => { await ClosePopups(); }));
                    }
                }
            }
            else
            {
                if (newactionsTravaux != null)
                {
                    // Nothing was sent, so a non-empty list gets message 202, and its OK action
                    // goes home, which also re-sends the HomeViewLoaded message.
                    if (newactionsTravaux.Count > 0)
                    {
                        ActionNumbers = newactionsTravaux.Count;

                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Action refusée ",
                            Explication = "Le user n'a pas de tâche réalisée non synchronisée.",
                            Message = "202 – Vous n'avez pas de tâche réalisée non synchronisée.",
                            Interface = "Synchronisation",
                            Code_ER = "0140"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg202, "Action refusée", new Command(() => OkPressedhome()));
                    }
                    if (newactionsTravaux.Count == 0)
                    {
                        DeviceExceptionModel historique = new DeviceExceptionModel()
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Synchronisation ",
                            Explication = "Le user n'a pas des actions en cours",
                            Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                            Interface = "Synchronisation",
                            Code_ER = "0139"
                        };
                        await _iDeviceExceptionRepository.Insert(historique);
                        await ShowPopup(AppResources.msg103, "Synchronisation", new Command(async () => await ClosePopups()));


                    }
                }
            }

        }

        /// <summary>
        /// Path taken when nothing was queued for upload. With no local tasks it goes straight to
        /// the reload. Otherwise it asks the server for the user's cancelled actions, keeps those
        /// whose task id is present locally, copies the local title onto them and starts the popup
        /// chain in ShowMsgAnnulation.
        /// </summary>
        async Task CheckAnnulAfterSync()
        {
            listActionsAnnulees = new List<AppointmentSql>();
            List<AppointmentSql> actions = await _iActionsRepository.Get<AppointmentSql>();
            if (actions != null && actions.Count > 0)
            {
                try
                {
                    var actionsAnnulees = await _iVELTAREXService.GetActionsAnnuleesByUser(currentuserid);
                    if (actionsAnnulees != null && actionsAnnulees.Count > 0)
                    {
                        foreach (var actionAnnulee in actionsAnnulees)
                        {
                            foreach (var action in actions)
                            {
                                // In this nested loop a cancelled action is added once per local
                                // row with the same task id, so duplicate local rows give
                                // duplicate popups.
                                if (action.Id_tache == actionAnnulee.Id_tache)
                                {
                                    actionAnnulee.Title = action.Title;
                                    listActionsAnnulees.Add(actionAnnulee);
                                }
                            }
                        }

                    }
                    // Runs even when no cancellation matched; ShowMsgAnnulation then finds an
                    // empty list and starts the reload directly.
                    await ShowMsgAnnulation();
                }
                catch (Exception e)
                {
                    // A failure here shows popup 107, and no reload follows.
                    DeviceExceptionModel historique = new DeviceExceptionModel()
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Echec envoi tâches annulées",
                        Explication = e.ToString(),
                        Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                        Interface = "Synchronisation",
                        Code_ER = "0135"
                    };
                    await _iDeviceExceptionRepository.Insert(historique);
                    await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                }
            }
            else
            {
                await UpdateTableActionsAfterSync(false);
            }
        }

        /// <summary>
        /// Shows one cancellation per call and removes it from the queue. The OK action calls this
        /// method again under the IsBusy guard, and the call that finds the queue empty starts
        /// UpdateTableActionsAfterSync(false).
        /// </summary>
        async Task ShowMsgAnnulation()
        {
            if (listActionsAnnulees.Count > 0)
            {
                var actionAnnulee = listActionsAnnulees.FirstOrDefault();
                await ShowPopup(string.Format("217 – La tâche {0} a été annulée et a été remplacée par la tache {1}", actionAnnulee.Title, actionAnnulee.Title), "Synchro – Tâche annulée", new Command(async () => await RunIsBusyTaskAsync(async () => await ShowMsgAnnulation())));
                // Removed after the popup is raised, so the next press shows the following entry.
                listActionsAnnulees.Remove(actionAnnulee);
            }
            else
            {
                await UpdateTableActionsAfterSync(false);
            }
        }

        /// <summary>
        /// Deletes unsynchronized tasks and synchronized ones older than fourteen days, together
        /// with their problem rows, then resets ActionNumbers to zero. Example: on the 15th the
        /// cutoff is midnight on the 1st, so a row synchronized on the 1st at 10:00 is kept and one
        /// from the previous day is deleted.
        /// </summary>
        async Task DeleteTacheAsync()
        {
            var tachesList = (await _iActionsRepository.Get<AppointmentSql>()).Where(x => !x.IsSynchronized || x.DateSynchro < DateTime.Today.AddDays(-14)).ToList();
            if (tachesList != null)
            {
                if (tachesList.Count > 0)
                {
                    foreach (AppointmentSql tache in tachesList)
                    {
                        // Problem rows are removed before their task row, one query per task.
                        List<PbTacheModel> pbTachesDelete = await _iActionPbRepository.Get<PbTacheModel>(x => x.IdTache == tache.Id_tache);
                        if (pbTachesDelete != null)
                        {
                            if (pbTachesDelete.Count > 0)
                            {

                                foreach (PbTacheModel itempbtache in pbTachesDelete)
                                {
                                    await _iActionPbRepository.Delete(itempbtache);
                                }
                            }
                        }
                        // Problem-device rows are not touched here; only DeleteRealizedTaches
                        // removes them, and only for synchronized tasks.
                        await _iActionsRepository.Delete(tache);
                    }
                }
            }
            ActionNumbers = 0;
        }

        /// <summary>
        /// Refreshes the status by activation key. A status of 5 or 4 is copied into curentstatut
        /// and the stored user, with popup 127 or 126; any other status changes nothing. A failure
        /// logs 0135 and shows popup 107.
        /// </summary>
        async Task GetUserByCle()
        {
            try
            {
                // A null answer throws on the Statut read and lands in the catch.
                var userfetched = await _iVELTAREXService.GetUserByCle(curentcleActiv);
                if (userfetched.Statut == 5)
                {
                    var user = (await _iUserRepository.Get()).FirstOrDefault();
                    curentstatut = 5;
                    user.Statut = curentstatut;
                    await _iUserRepository.Update(user);
                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () => await ClosePopups()));
                    return;

                }
                else if (userfetched.Statut == 4)
                {
                    var user = (await _iUserRepository.Get()).FirstOrDefault();
                    curentstatut = 4;
                    user.Statut = curentstatut;
                    await _iUserRepository.Update(user);
                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () => await ClosePopups()));
                    return;
                }
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Echec récuperation user par clé ",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return;
            }
        }

        /// <summary>
        /// OK action of popup 202 and of some failure popups: closes the popups, then navigates to
        /// a new HomeView.
        /// </summary>
        async void OkPressedhome()
        {
            await ClosePopups();
            await _iNavigationService.NavigateTo(new HomeView());
            // The reload gave the tasks new rows: Home's lists are read again even when Home is already on top.
            MessagingCenter.Send(new Messages.ViewsLoadedMessages(), "HomeViewLoaded");
        }
        #endregion

        #region Verif version app

        /// <summary>
        /// Shows loading message 401 and returns the server's version record, or null after logging
        /// 0134 and showing popup 107.
        /// </summary>
        async Task<VersionModel> VerifVersion()
        {
            await ShowLoadingPopup(AppResources.msg401);
            try
            {
                return await _iVELTAREXService.GetLastVersion();
            }
            catch (Exception ex)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Récupération version serveur",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0134"
                };
                await _iDeviceExceptionRepository.Insert(historique);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () => await ClosePopups()));
                return null;
            }
        }

        /// <summary>
        /// Compares the installed version string with the server's by plain string inequality, so
        /// any difference counts, whether the device is behind or ahead; for example, "1.2" and
        /// "1.2.0" differ. A difference stops the run with popup 208, whose OK opens the store and
        /// closes the app. Equal versions start the upload.
        /// </summary>
        async Task VerifyIfUpdateAvailable(VersionModel versionServeur)
        {

            // VersionTracking.Track is called before CurrentVersion is read, and the value is also
            // kept in the shared versionDevice.
            Xamarin.Essentials.VersionTracking.Track();
            BaseViewModel.versionDevice = VersionTracking.CurrentVersion;
            if (BaseViewModel.versionDevice != versionServeur.Version)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Mise à jour VELTAREX Device",
                    Explication = "Mise à jour",
                    Message = "208 – Une nouvelle version de VELTAREX Device est disponible. Le système va lancer la mise à jour.",
                    Interface = "Synchronisation",
                    Code_ER = "0148"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                // The run stops here; the only way forward is the OK action, which leaves the app.
                await ShowPopup(AppResources.msg208, "Mise à jour VELTAREX Device", new Command(async () => await OkPressedCommandversion()));           
            }
            else
            {
                await SynchroTaches();
            }
        }


        /// <summary>
        /// OK action of the update popup: opens the store page through one platform service, then
        /// closes the app through another. If either call throws, code 0116 is logged and popup 119
        /// is shown, and the app stays open.
        /// </summary>
        public async Task OkPressedCommandversion()
        {
            try
            {
                DependencyService.Get<IAppStoreService>().OpenStore();
                DependencyService.Get<IAndroidMethods>().CloseApp();
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Mise à jour",
                    Explication = e.ToString(),
                    Message = "119 – Un problème est survenu lors de mise à jour. Contacter votre référent",
                    Interface = "Synchronisation",
                    Code_ER = "0116"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                await ShowPopup("119 – Un problème est survenu lors de mise à jour. Contacter votre référent", "Mise à jour refusée ", new Command(async () => await ClosePopups()));

            }

        }

        #endregion

        #region Récupération des Travaux
        /// <summary>
        /// Empties the synchronized task rows through DeleteRealizedTaches, then inserts every task
        /// the server lists as realised, marked synchronized. Its problem rows are marked realised,
        /// and its problem-device rows are marked synchronized with Statut 1. Those markings keep
        /// the rows out of the upload queries in SynchroTaches on later runs.
        /// </summary>
        async Task GetRealizedTaches()
        {
            await DeleteRealizedTaches();

            try
            {
                List<TacheTravauxModel> tacheRealized = await _iVELTAREXService.GetRealizedTachesByUser(currentuserid);
                listOfPbs = new List<PbTacheModel>();
                listOfPbsDevice = new List<PbTacheDeviceModel>();
                if (tacheRealized != null)
                {
                    foreach (var action in tacheRealized)
                    {
                        // Setting IsSynchronized keeps these tasks out of the unsent-task query
                        // and inside the fourteen-day retention of DeleteTacheAsync.
                        action.Tache.IsSynchronized = true;
                        await _iActionsRepository.Insert(action.Tache);
                        listOfPbs = action.PbTaches;

                        foreach (var pb in listOfPbs)
                        {
                            pb.IsRealised = true;
                            await _iActionPbRepository.InsertOrUpdate(pb);
                        }
                        // Problem-device rows are written only when the list is non-empty;
                        // listOfPbsDevice then keeps the last non-empty list.
                        if (action.PbTachesDevice.Count > 0)
                        {
                            listOfPbsDevice = action.PbTachesDevice;
                            foreach (var pb in listOfPbsDevice)
                            {
                                pb.IsSynchronized = true;
                                pb.Statut = 1;
                                await _iActionPbDeviceRepository.InsertOrUpdate(pb);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DeviceExceptionModel historique = new DeviceExceptionModel()
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Insertion tâches",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0117"
                };
                await _iDeviceExceptionRepository.Insert(historique);
                // The OK action goes home, while the caller, UpdateTableActionsAfterSync, carries
                // on with the status refresh and the task fetch regardless.
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(() => OkPressedhome()));
                return;
            }
        }


        /// <summary>
        /// Deletes every synchronized task with its problem and problem-device rows, removing the
        /// child rows first and the task row last.
        /// </summary>
        async Task DeleteRealizedTaches()
        {
            var tachesList = (await _iActionsRepository.Get<AppointmentSql>(x => x.IsSynchronized == true)).ToList();
            if (tachesList != null)
            {
                if (tachesList.Count > 0)
                {
                    foreach (var tache in tachesList)
                    {
                        var pbToDelete = await _iActionPbRepository.Get<PbTacheModel>(x => x.IdTache == tache.Id_tache);
                        var pbdevicetodelete = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(x => x.IdTache == tache.Id_tache);
                        if (pbToDelete != null)
                        {
                            if (pbToDelete.Count > 0)
                            {
                                foreach (var itempbtache in pbToDelete)
                                {
                                    await _iActionPbRepository.Delete(itempbtache);
                                }
                            }
                        }
                        if (pbdevicetodelete != null)
                        {
                            if (pbdevicetodelete.Count > 0)
                            {
                                foreach (var itempbtache in pbdevicetodelete)
                                {
                                    await _iActionPbDeviceRepository.Delete(itempbtache);
                                }

                            }
                        }
                        // The task row goes last, after both child tables for its id have been
                        // cleared.
                        await _iActionsRepository.Delete(tache);
                    }
                }
            }
        }

        #endregion

    }
}
