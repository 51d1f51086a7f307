/*
 * Lists the tasks stored locally with Statut_tache equal to 1, newest first, and sends a tap on a
 * row either to the saved-task detail screen or to an information sheet. Init runs each time
 * "ActionsListSavedViewLoaded" arrives, for example when the detail screen's TapCommand leaves. It
 * refreshes the pending-sync counters and rebuilds ActionsToDisplay. Both commands store the
 * chosen task in the shared currenttache before navigating, and the next screen reads it from
 * there. Each of the three methods catches its own errors, saves a DeviceExceptionModel through
 * the local repository and shows the same popup to the user.
 */
using VELTAREX.Models;
using VELTAREX.Repositories;

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using VELTAREX.Messages;
using VELTAREX.Services;
using VELTAREX.Views;


using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    public class ActionsListSavedViewModel : BaseViewModel
    {
        private const string TAG = nameof(ActionsListSavedViewModel);

        private ObservableCollection<AppointmentSql> _actions;
        private string _title;

        public ObservableCollection<AppointmentSql> ActionsToDisplay
        {
            get => _actions;
            set
            {
                _actions = value;
                OnPropertyChanged(nameof(ActionsToDisplay));
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public ICommand InfoPressedCommand { get; set; }

        public ICommand OpenActionSavedItemCommand { get; set; }

        /// <summary>
        /// Every repository and service arrives through the constructor and is copied into a field
        /// that is not declared in this class, so Init and both commands use these injected
        /// instances.
        /// </summary>
        public ActionsListSavedViewModel( IRepository<UserModel> _iUserRepository, INavigationService _iNavigationService,
                                         IVELTAREXService _iVELTAREXService, IRepository<AppointmentSql> _iActionsRepository, IRepository<ActionPhotoModel> _iActionPhotoRepository
                                         , IRepository<PbTacheModel> _iActionPbRepository, IRepository<FichierMesureModel> _iFichierMesureRepository, IRepository<ActionPlanModel> _iActionPlanRepository
                                         , IRepository<ActionCommentModel> _iActionCommentRepository, IRepository<DeviceExceptionModel> _iDeviceExceptionRepository
                                         , IRepository<ActionEscaladeModel> _iActionEscaladeRepository)
        {

            // Marks the session as logged in and turns on the drawer for this page.
            _islogin = true;
            IsDrawerEnabled = true;
            this._iNavigationService = _iNavigationService;
            this._iUserRepository = _iUserRepository;
            this._iVELTAREXService = _iVELTAREXService;
            this._iActionsRepository = _iActionsRepository;
            this._iActionPbRepository = _iActionPbRepository;
            this._iFichierMesureRepository = _iFichierMesureRepository;
            this._iActionPlanRepository = _iActionPlanRepository;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iActionCommentRepository = _iActionCommentRepository;
            this._iActionEscaladeRepository = _iActionEscaladeRepository;
            InfoPressedCommand = new Command<AppointmentSql>(InfoPressed);
            OpenActionSavedItemCommand = new Command<AppointmentSql>(OpenActionSavedItem);
            // The constructor does not load the list; ActionsToDisplay stays null until this
            // message triggers Init.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "ActionsListSavedViewLoaded", async (m) =>
            {
                await Init();
            }, null);
        }

        public async Task Init()
        {
            try
            {

                await ShowLoadingPopup(string.Empty);
                // Only the photo and plan queues are read again from storage here; the other
                // queues that feed the counter are used as they already stand.
                actionsToSyncPhoto = await _iActionPhotoRepository.Get<ActionPhotoModel>(null, null);
                actionsToSyncPlan = await _iActionPlanRepository.Get<ActionPlanModel>(null, null);
                ActionNumbers = actionsToValidate.Count;
                // Example: 2 actions, 3 photos, 1 plan, 0 escalations, 1 comment and 0 measurement
                // files give ActionToSyncNumbers = 7.
                ActionToSyncNumbers = actionsToSync.Count + actionsToSyncPhoto.Count + actionsToSyncPlan.Count + actionsToSyncEscalade.Count + actionsToSyncComment.Count + FichierMesureToSych.Count;
                // The sort key is DateRealisation when it has a value, otherwise DateSynchro. A
                // task done at 10:00 therefore comes before one with no realisation date that was
                // synced at 09:00.
                List<AppointmentSql> actionsSaved = (await _iActionsRepository.Get<AppointmentSql>(x => x.Statut_tache == 1, null))
                            .OrderByDescending(x => x.DateRealisation ?? x.DateSynchro).ToList();
                foreach (var item in actionsSaved)
                {
                    // Rows alternate by position: indexes 0, 2 and 4 get "#FFFFFF", and indexes 1,
                    // 3 and 5 get "#BBD2E1".
                    item.Color = actionsSaved.IndexOf(item) % 2 == 0 ? "#FFFFFF" : "#BBD2E1";
                }
                // A new collection is assigned instead of editing the old one, so the setter
                // raises the property change and the view binds again.
                ActionsToDisplay = new ObservableCollection<AppointmentSql>(actionsSaved);
            }
            catch (Exception ex)
            {
               // The record keeps the device name, OS version, user id and the full exception
               // text, along with a fixed code and message for this screen.
               DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                {
                    Date_exception = System.DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme d'affichage de la liste des tâches réalisées",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Liste des tâches réalisées",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => {
                        await ClosePopups();
                    }));
                // Returning here skips the final ClosePopups; the popups close only when the user
                // taps the error popup's command.
                return;
            }
            await ClosePopups();
        }

        /// <summary>
        /// currenttache and isEscaladeclic must be set before "SavedViewLoaded" is sent, because
        /// ActionSavedViewModel reads both when it handles that message to set the title and the
        /// session flag.
        /// </summary>
        public async void OpenActionSavedItem(AppointmentSql actionSaved)
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                isEscaladeclic = false;
                currenttache = actionSaved;
                await _iNavigationService.NavigateTo(new ActionSavedView());
                MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages
                {
                    Data = null
                }, "SavedViewLoaded");
                await ClosePopups();
            }
            catch (Exception ex)
            {
                DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                {
                    Date_exception = System.DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme navigation au formulaires",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "lIste des tâches réalisées",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceExceptionModel);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => {
                        await ClosePopups();
                    }));
            }
        }

        /// <summary>
        /// Builds a TacheTravauxModel from the tapped task and its problem rows, keeps it in
        /// currentTacheTravaux and opens FicheInfoView with it.
        /// </summary>
        public async void InfoPressed(AppointmentSql tacheSql)
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                currenttache = tacheSql;
                // The task's Id_tache is formatted into the query, so only pbsTache rows linked to
                // this task return, with just the Id and IPON_PT columns.
                string sql = string.Format("SELECT Id, IPON_PT FROM pbsTache where IdTache = {0}", tacheSql.Id_tache);  
               var  pbTachesList = await _iActionPbRepository.ExecuteQuery(sql);
                TacheTravauxModel tacheTravauxModel = new TacheTravauxModel()
                {
                    Tache = currenttache,
                    PbTaches = pbTachesList.ToList(),
                };

                if (tacheTravauxModel != null)
                {
                   
                    currentTacheTravaux = tacheTravauxModel;

                    await _iNavigationService.NavigateTo(new FicheInfoView(tacheTravauxModel));

                }
                await ClosePopups();
            }
            catch (Exception ex)
            {
               // The Interface and Libelle values set this failure apart from the list's own
               // errors, although Code_ER is the same "0125".
               DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                {
                    Date_exception = System.DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme affichage Fiche Info",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Fiche Info",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent." , "Action non connue", new Command(async () => {
                        await ClosePopups();
                    }));
            }
        }

    }
}
