/*
 * Drives the home screen: it counts locally stored appointments and pending sync records, and
 * turns four button commands into guarded navigations. Init fills the appointment lists and two
 * counters from the repositories, and it runs again each time a ViewsLoadedMessages message named
 * "HomeViewLoaded" arrives. Each press handler shows a loading popup and stops with an access
 * popup when curentstatut is 5 or 4. It then checks a count that Init loaded: at zero it stores a
 * DeviceExceptionModel and shows a popup, otherwise it opens a view and sets click flags along the
 * way. An exception in the guarded block is stored as a DeviceExceptionModel with code 0125 and
 * shown to the user.
 */
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Views;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Holds ten injected services and repositories. The constructor only stores them and wires the
    /// commands, so no data is read until Init runs.
    /// </summary>
    public class HomeViewModel:BaseViewModel
    {
        private readonly string TAG = "HomeViewModel";

        #region Methodes Constructeur
        public HomeViewModel
        (
            IVELTAREXService _iVELTAREXService,
            INavigationService _iNavigationService,
            IRepository<UserModel> _iUserRepository,
            IRepository<AppointmentSql> _iActionsRepository,
            IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
            IRepository<ActionPhotoModel> _iActionPhotoRepository,
            IRepository<ActionPlanModel> _iActionPlanRepository,
            IRepository<FichierMesureModel> _iFichierMesureRepository,
            IRepository<ActionCommentModel> _iActionCommentRepository,
            IRepository<ActionEscaladeModel> _iActionEscaladeRepository
        )
        {
            // Marks the session as logged in, and below enables the drawer, as soon as the view
            // model is built and before any data is loaded.
            _islogin = true;
            this._iVELTAREXService = _iVELTAREXService;
            this._iActionsRepository = _iActionsRepository;
            this._iUserRepository = _iUserRepository;
            this._iNavigationService = _iNavigationService;
            this._iActionPlanRepository = _iActionPlanRepository;
            this._iFichierMesureRepository = _iFichierMesureRepository;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iActionCommentRepository = _iActionCommentRepository;
            this._iActionEscaladeRepository = _iActionEscaladeRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            IsDrawerEnabled = true;

            // Each command wraps an async void handler. Command does not await it, so a press
            // returns at the handler's first await and the rest runs on its own; two quick presses
            // can therefore run two handlers side by side.
            PlaningCommand = new Command(PlaningPressed);
            ActionlisteCommand = new Command(ActionlistePressed);
            EscaladelisteCommand = new Command(EscaladelistePressed);
            ActionoptionCommand = new Command(ActionoptionPressed);

            // The subscription is tied to this instance. Every later HomeViewLoaded message
            // reloads all lists and counts, so each return to the home view refreshes them. The
            // message payload m is not read.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "HomeViewLoaded", async (m) =>
            {
                await Init();


            });
        }

        /// <summary>
        /// Reads every local table again on each call. The navigation handlers test ActionNumbers
        /// and actionsAllRealised, so they see whatever this method last loaded. Before the first
        /// run, actionsAllRealised has no value assigned.
        /// </summary>
        public async Task Init()
        {

            actionsAll = await _iActionsRepository.Get<AppointmentSql>();
            // Statut_tache splits the appointments: 1 goes to actionsAllRealised and 0 goes to
            // actionsToValidate, while any other value appears only in actionsAll. For five
            // appointments with statuses 0,0,0,1,1 the two lists hold 3 and 2.
            actionsAllRealised = await _iActionsRepository.Get<AppointmentSql>(x => x.Statut_tache == 1);
            actionsToValidate = await _iActionsRepository.Get<AppointmentSql>(x => x.Statut_tache == 0);
            // Only realised appointments still marked IsSynchronized == false count as pending
            // sync. Realised ones that are already synchronized are left out here but stay in
            // actionsAllRealised.
            actionsToSync = await _iActionsRepository.Get<AppointmentSql>(x => (x.Statut_tache == 1) && (x.IsSynchronized == false));
            // Photos, plans, escalades and comments are read with no filter, so every stored row
            // counts as pending.
            actionsToSyncPhoto = await _iActionPhotoRepository.Get<ActionPhotoModel>();
            actionsToSyncPlan = await _iActionPlanRepository.Get<ActionPlanModel>();
            actionsToSyncEscalade = await _iActionEscaladeRepository.Get<ActionEscaladeModel>();

            // A measure file counts as pending only when its Statut equals 1.
            FichierMesureToSych = await _iFichierMesureRepository.Get<FichierMesureModel>(x => x.Statut == 1);
            actionsToSyncComment = await _iActionCommentRepository.Get<ActionCommentModel>();

            // ActionNumbers is the gate for the planning, action-list and escalade-list presses.
            ActionNumbers = actionsToValidate.Count;
            // For example, 2 unsynchronized realised appointments, 1 photo, 0 plans, 0 escalades,
            // 3 comments and 1 measure file with Statut 1 give 2+1+0+0+3+1 = 7.
            ActionToSyncNumbers = actionsToSync.Count + actionsToSyncPhoto.Count + actionsToSyncPlan.Count + actionsToSyncEscalade.Count + actionsToSyncComment.Count
                + FichierMesureToSych.Count;
        }


        #endregion

        #region Methodes Commandes

        public ICommand PlaningCommand { get; set; }
        public ICommand ActionlisteCommand { get; set; }
        public ICommand EscaladelisteCommand { get; set; }
        public ICommand ActionoptionCommand { get; set; }

        /// <summary>
        /// Opens the planning view when at least one appointment awaits validation.
        /// </summary>
        public async void PlaningPressed()
        {

            // The loading popup is shown before try. Every path below then ends in ShowPopup or
            // ClosePopups.
            await ShowLoadingPopup(string.Empty);
            try
            {
                // Status 5 is tested before status 4. Both show an access-rights popup and return
                // before any flag changes or any exception record is written, and the popup button
                // only closes popups.
                if (curentstatut == 5)
                {
                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();

                    }));
                    return;
                }
                if (curentstatut == 4)
                {
                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                    return;
                }

                // These flags are set before the ActionNumbers check, so they change even when the
                // zero branch keeps the user on the home screen. isEscaladeclic and
                // isEscaladePbClic keep their earlier values.
                isPlaningclic = true;
                isActionclic = false;

                // The count is whatever the last Init call loaded. No new read happens here.
                if (ActionNumbers == 0)
                {
                    // The empty case is recorded with code 0139 before the popup. If that Insert
                    // throws, control jumps to the catch block, and the 0125 record and popup
                    // replace the 103 popup.
                    DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Synchronisation ",
                        Explication = "Le user n'a pas des actions en cours",
                        Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                        Interface = "Accueil",
                        Code_ER = "0139"
                    };

                    await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                    await ShowPopup(AppResources.msg103, "Synchronisation", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }

                else
                {
                    // Navigation comes before ClosePopups, so the loading popup stays up until
                    // NavigateTo completes.
                    await _iNavigationService.NavigateTo(new PlaningView());
                    await ClosePopups();
                }
            }
            catch (Exception ex)
            {
                // Explication keeps ex.ToString(), so the stored record holds the exception type,
                // message and stack trace. Libelle names the navigation that failed, and all four
                // handlers share Code_ER 0125.
                DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme navigation planning",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Accueil",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                // This popup text is a literal, while the other popups read AppResources strings.
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                {
                    await ClosePopups();

                }));
            }

        }
        /// <summary>
        /// Opens the action list in its plain mode. Unlike the other handlers, this one shows the
        /// loading popup inside try, so a failure there is also logged with code 0125.
        /// </summary>
        public async void ActionlistePressed()
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                if (curentstatut == 5)
                {
                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();

                    }));
                    return;
                }
                if (curentstatut == 4)
                {
                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                    return;
                }

                if (ActionNumbers == 0)
                {
                    DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Synchronisation ",
                        Explication = "Le user n'a pas des actions en cours",
                        Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                        Interface = "Accueil",
                        Code_ER = "0139"
                    };

                    await _iDeviceExceptionRepository.Insert(deviceExceptionModel);
                    await ShowPopup(AppResources.msg103, "Synchronisation", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }

                else
                {
                    // Exactly one of the four click flags ends up true. Unlike PlaningPressed,
                    // this handler sets them only when navigation is about to happen.
                    isActionclic = true;
                    isEscaladeclic = false;
                    isEscaladePbClic = false;
                    isPlaningclic = false;
                    await _iNavigationService.NavigateTo(new ActionsListView());
                    await ClosePopups();
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme navigation au liste  des tâches",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Accueil",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                {
                    await ClosePopups();

                }));


            }
        }

        /// <summary>
        /// Opens the same ActionsListView as ActionlistePressed with the same gates. Only the flags
        /// differ, so whatever tells the two lists apart has to read isActionclic and
        /// isEscaladeclic.
        /// </summary>
        public async void EscaladelistePressed()
        {
            await ShowLoadingPopup(string.Empty);
            try
            {
                if (curentstatut == 5)
                {
                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();

                    }));
                    return;
                }
                if (curentstatut == 4)
                {
                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                    return;
                }

                if (ActionNumbers == 0)
                {
                    DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Synchronisation ",
                        Explication = "Le user n'a pas des actions en cours",
                        Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                        Interface = "Accueil",
                        Code_ER = "0139"
                    };

                    await _iDeviceExceptionRepository.Insert(deviceExceptionModel);
                    await ShowPopup(AppResources.msg103, "Synchronisation", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }

                else
                {
                    // Mirrors ActionlistePressed but sets isEscaladeclic instead of isActionclic.
                    isActionclic = false;
                    isEscaladeclic = true;
                    isEscaladePbClic = false;
                    isPlaningclic = false;
                    await _iNavigationService.NavigateTo(new ActionsListView());
                    await ClosePopups();
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme navigation tâches escalade",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Accueil",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                {
                    await ClosePopups();

                }));


            }
        }

        /// <summary>
        /// Opens the saved-tasks view. The gate here is the realised appointments, not
        /// ActionNumbers.
        /// </summary>
        public async void ActionoptionPressed()
        {

            await ShowLoadingPopup(string.Empty);
            try
            {
                if (curentstatut == 5)
                {
                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                    return;
                }
                if (curentstatut == 4)
                {
                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                    return;
                }

                // actionsAllRealised counts every appointment with Statut_tache 1, whether
                // synchronized or not. With statuses 0,0,1 the count is 1, and navigation goes
                // ahead even if that one appointment is already synchronized.
                if (actionsAllRealised.Count == 0)
                {
                    // Code 0140 with message 202 sets this refusal apart from the 0139 records
                    // written by the other handlers.
                    DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Action refusée ",
                        Explication = "Le user n'a pas de tâche réalisée non synchronisée.",
                        Message = "202 – Vous n'avez pas de tâche réalisée non synchronisée.",
                        Interface = "Accueil",
                        Code_ER = "0140"
                    };

                    await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                    await ShowPopup(AppResources.msg202, "Action refusée", new Command(async () =>
                    {
                        await ClosePopups();
                    }));


                }

                else
                {
                    // Only isEscaladePbClic is cleared. isActionclic, isEscaladeclic and
                    // isPlaningclic keep the values left by the last press of another button.
                    isEscaladePbClic = false;
                    await _iNavigationService.NavigateTo(new ActionsListSavedView());
                    await ClosePopups();
                }
            }
            catch (Exception ex)
            {
                // Same failure record as in the other handlers, with a Libelle that names the
                // saved-tasks navigation.
                DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme navigation aux tâches réalisées",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Accueil",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                {
                    await ClosePopups();

                }));
            }

            #endregion
        }
    }

}
