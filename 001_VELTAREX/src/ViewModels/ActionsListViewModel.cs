/*
 * View model for the list of tasks ("actions") to carry out: it shows them, lets the user filter
 * them by locality and sort them, and opens a task's detail, save or info screen. Init runs when
 * the view sends the "ActionsListViewLoaded" message. It copies actionsToValidate into two
 * collections: AllItems keeps the full set, and Actions is what the list binds to. Setting
 * SelectedFilter or SelectedOrder rebuilds Actions from AllItems using both current values, then
 * re-applies the alternating row colours. Every failure path writes a DeviceExceptionModel through
 * the exception repository and then shows a popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Utils;
using VELTAREX.Views;
using MvvmHelpers;
using Plugin.Connectivity;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Depends on shared state (actionsToValidate, the pending-sync lists, currenttache, the click
    /// flags) that other screens set before this list loads, so Init must run after that state is
    /// filled.
    /// </summary>
    public class ActionsListViewModel : BaseViewModel
    {
        #region Properties
        private string _title;
        private string _SelectedOrder;
        private string _SelectedFilter;
        private bool isVisibleIcone;
        private List<string> _FilterOptions;
        private ObservableRangeCollection<AppointmentSql> _actions;
        private ObservableRangeCollection<AppointmentSql> _AllItems;



        #region Setters & Getters

        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }
        /// <summary>
        /// Sort key chosen in the picker, either "Date fin" or "Libellé"; an empty value means no
        /// explicit order.
        /// </summary>
        public string SelectedOrder
        {
            get => this._SelectedOrder;
            set
            {
                this._SelectedOrder = value;
                OnPropertyChanged("SelectedOrder");
                this.OrderItems();
            }
        }
        /// <summary>
        /// Locality chosen in the picker, or "Tous" to match every locality.
        /// </summary>
        public string SelectedFilter
        {
            get => this._SelectedFilter;
            set
            {
                this._SelectedFilter = value;
                OnPropertyChanged("SelectedFilter");
                this.FilterItems();
            }
        }

        /// <summary>
        /// Init sets this to the inverse of isEscaladeclic, so the icon is hidden while the list
        /// was opened for escalation.
        /// </summary>
        public bool IsVisibleIcone
        {
            get => isVisibleIcone;
            set
            {
                isVisibleIcone = value;
                OnPropertyChanged("IsVisibleIcone");
            }
        }

        /// <summary>
        /// Filled by Init with the distinct Localite values of the tasks, followed by the "Tous"
        /// entry.
        /// </summary>
        public List<string> FilterOptions
        {
            get => _FilterOptions;
            set
            {
                _FilterOptions = value;
                OnPropertyChanged("FilterOptions");
            }
        }

        /// <summary>
        /// The getter builds a new two-item collection on every read. The strings must stay
        /// identical to the ones compared in FilterItems and OrderItems, or the chosen order will
        /// match no branch.
        /// </summary>
        public ObservableRangeCollection<string> OrderOptions
        {
            get
            {
                ObservableRangeCollection<string> coll = new ObservableRangeCollection<string>();
                coll.Add("Date fin");
                coll.Add("Libellé");
                return coll;
            }
        }
        /// <summary>
        /// Bound list shown on screen. Filtering and sorting refill it with ReplaceRange, so
        /// observers get one reset notification instead of one per item.
        /// </summary>
        public ObservableRangeCollection<AppointmentSql> Actions
        {
            get => _actions;
            set
            {
                _actions = value;
                OnPropertyChanged(nameof(Actions));
            }
        }
        /// <summary>
        /// Unfiltered source for every filter and sort. It is set only in Init and is never changed
        /// by the picker handlers.
        /// </summary>
        public ObservableRangeCollection<AppointmentSql> AllItems
        {
            get => _AllItems;
            set
            {
                _AllItems = value;
                OnPropertyChanged(nameof(AllItems));
            }
        }
        #endregion
        #endregion

        #region Commands
        public ICommand InfoPressedCommand { get; set; }
        public ICommand OpenActionItemCommand { get; set; }
        public ICommand OpenMapsCommand { get; set; }
        #endregion
        #region Constructor
        /// <summary>
        /// The constructor only stores dependencies, wires commands and subscribes to the load
        /// message. No data is read until Init runs.
        /// </summary>
        public ActionsListViewModel(IRepository<UserModel> _iUserRepository, INavigationService _iNavigationService
            , IRepository<PbTacheModel> _iActionPbRepository
            , IRepository<AppointmentSql> _iActionsRepository
            , IRepository<ActionPhotoModel> _iActionPhotoRepository
            , IRepository<FichierMesureModel> _iFichierMesureRepository
            , IRepository<ActionPlanModel> _iActionPlanRepository
            , IRepository<DeviceExceptionModel> _iDeviceExceptionRepository
            , IRepository<ActionCommentModel> _iActionCommentRepository
            , IRepository<ActionEscaladeModel> _iActionEscaladeRepository
            , IVELTAREXService _iVELTAREXService)
        {

            // Marks the session as logged in and enables the navigation drawer for this screen.
            _islogin = true;
            IsDrawerEnabled = true;
            this._iUserRepository = _iUserRepository;
            this._iVELTAREXService = _iVELTAREXService;
            this._iActionsRepository = _iActionsRepository;
            this._iActionPbRepository = _iActionPbRepository;
            this._iNavigationService = _iNavigationService;
            this._iActionPlanRepository = _iActionPlanRepository;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iActionCommentRepository = _iActionCommentRepository;
            this._iFichierMesureRepository = _iFichierMesureRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iActionEscaladeRepository = _iActionEscaladeRepository;
            #region Initialize Commands
            OpenMapsCommand = new Command(async () => await OpenActionMaps());
            InfoPressedCommand = new Command<AppointmentSql>(async (AppointmentSql tache) => await OpenFicheInfo(tache));
            OpenActionItemCommand = new Command<AppointmentSql>(async (AppointmentSql tache) => await OpenActionItem(tache));
            #endregion
            #region Messages Center        
            // Subscribes with this instance as the subscriber, so each "ActionsListViewLoaded"
            // message sent to it reloads the list through Init.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "ActionsListViewLoaded", async (m) => await Init());
            #endregion
        }

        #endregion
        #region Methods
        /// <summary>
        /// Initialisation des Actions et actions à synchroniser
        /// </summary>
        public async Task Init()
        {
            try
            {
                // Clearing the order goes through the setter, which calls OrderItems on the
                // AllItems left by the previous load; the list is rebuilt a few lines below.
                if (!string.IsNullOrEmpty(SelectedOrder))
                    SelectedOrder = string.Empty;
                // The icon is visible only when isEscaladeclic is false.
                IsVisibleIcone = isEscaladeclic ? false : true;
                ActionNumbers = actionsToValidate.Count();
                // The pending-sync badge is the sum of six queues: actions, photos, plans,
                // escalations, comments and measure files. For example, 2 actions, 3 photos and 1
                // comment give 6.
                ActionToSyncNumbers = actionsToSync.Count + actionsToSyncPhoto.Count + actionsToSyncPlan.Count + actionsToSyncEscalade.Count + actionsToSyncComment.Count + BaseViewModel.FichierMesureToSych.Count;
                // With nothing to validate, the empty case is logged with code 0139 and message
                // 103. The user gets a popup whose OK button goes to HomeView, and the method
                // returns before any collection is built.
                if (ActionNumbers == 0)
                {
                    var exceptionModel = new DeviceExceptionModel()
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Pas des tâches disponible",
                        Explication = "Le user n'a pas des actions en cours",
                        Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                        Interface = "Liste des tâches à réaliser",
                        Code_ER = "0139"
                    };
                    await _iDeviceExceptionRepository.Insert(exceptionModel);
                    await ShowPopup(AppResources.msg103, "Synchronisation", new Command(async () => await OkPressedhome()));
                    return;
                }
                // Distinct localities in the order they first appear. For example, A, B, A becomes
                // [A, B], and then "Tous" is appended to give [A, B, Tous].
                FilterOptions = actionsToValidate.Select(e => e.Localite).Distinct().ToList();
                FilterOptions.Add("Tous");
                // Adding to a List raises no change notification. Assigning a fresh copy through
                // the setter makes the picker see the list that now includes "Tous".
                FilterOptions = new List<string>(FilterOptions);
                Actions = new ObservableRangeCollection<AppointmentSql>(actionsToValidate);
                // Rows alternate white for even indexes and light blue for odd ones: row 0 is
                // white, row 1 blue, row 2 white. The same loop runs again after every filter or
                // sort so the stripes follow the new order.
                foreach (var action in Actions)
                {
                    action.Color = Actions.IndexOf(action) % 2 == 0 ? "#FFFFFF" : "#BBD2E1";
                }

                // AllItems is a separate collection over the same task objects. ReplaceRange on
                // Actions therefore never empties the source list used for later filters.
                AllItems = new ObservableRangeCollection<AppointmentSql>(actionsToValidate);

            }
            catch (Exception ex)
            {
                var exceptionModel = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme d'affichage de la liste des tâches à réaliser",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Liste des tâches à réaliser",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(exceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));

            }
        }
        /// <summary>
        /// Ouverture des Actions dans une map 
        /// </summary>
        async Task OpenActionMaps()
        {
            // The loading popup is shown first, so every exit path must either replace it with a
            // message popup or close it.
            await ShowLoadingPopup("");
            try
            {
                // Location permission is checked before connectivity. Without permission, the
                // failure is logged with code 0144 and message 108.
                if (await PermissionsUtils.CheckPermissions(Plugin.Permissions.Abstractions.Permission.Location))
                {
                    await ShowLoadingPopup("");
                    // The map screen needs a data connection. When offline, the failure is logged
                    // with code 0142, message 104 is shown, and the method returns without
                    // navigating.
                    if (!CrossConnectivity.Current.IsConnected)
                    {
                        var exceptionModel = new DeviceExceptionModel()
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Transmission DATA",
                            Explication = "connexion DATA n’a pas aboutie à l'ouverture de map",
                            Message = "104 – Votre connexion DATA n’a pas aboutie. Vérifiez votre connexion au réseau DATA et relancez votre demande.",
                            Interface = "Liste des tâches à réaliser",
                            Code_ER = "0142"
                        };
                        await _iDeviceExceptionRepository.Insert(exceptionModel);
                        await ShowPopup(AppResources.msg104, "Transmission DATA", new Command(async () => await ClosePopups()));
                        return;
                    }

                    // Opens the map screen in a new ActionMapsView instance.
                    await _iNavigationService.NavigateTo(new ActionMapsView());
                }

                else
                {
                    var exceptionModel = new DeviceExceptionModel()
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Problème accès GPS",
                        Explication = "Permission GPS non activé",
                        Message = "108-VELTAREX Device n'a pas le droit d'accéder au GPS. Mettez à jour vos paramètres",
                        Interface = "Liste des tâches",
                        Code_ER = "0144"
                    };
                    await _iDeviceExceptionRepository.Insert(exceptionModel);
                    await ShowPopup(AppResources.msg108, "Problème accès GPS", new Command(async () => await ClosePopups()));
                    return;
                }
                // Reached only after a successful navigation, because both failure branches return
                // before this line.
                await ClosePopups();
            }
            catch (Exception ex)
            {
                var exceptionModel = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme Map",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Liste des tâches",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(exceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));

                return;
            }
        }
        /// <summary>
        /// method to open Action Item and navigate
        /// </summary>
        public async Task OpenActionItem(AppointmentSql action)
        {
            try
            {
                await ShowLoadingPopup("");
                if (BaseViewModel.isEscaladeclic)
                {
                    // currenttache is set before navigating so the target view can read the
                    // selected task when it handles the load message.
                    currenttache = action;
                    isEscaladePbClic = false;
                    await _iNavigationService.NavigateTo(new ActionSavedView());
                    // The load message is sent after NavigateTo returns, so the new view is
                    // already in place to receive "SavedViewLoaded".
                    MessagingCenter.Send(new ViewsLoadedMessages { Data = null }, "SavedViewLoaded");
                }
                else if (BaseViewModel.isActionclic)
                {
                    currenttache = action;
                    // Loads only the problems of this task that are not yet realised (IsRealised
                    // false). An empty result means there is nothing left to save.
                    var pbTache = await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache && pb.IsRealised == false);
                    if (pbTache.Count > 0)
                    {
                        isEscaladePbClic = false;
                        await _iNavigationService.NavigateTo(new ActionToSaveView());
                        MessagingCenter.Send(new ViewsLoadedMessages(), "PbsToSaveViewLoaded");
                    }
                    else
                    {
                        var exceptionModel = new DeviceExceptionModel()
                        {
                            Id_tache_trav = currenttache.Id_tache,
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Echec récupération des Pbs",
                            Explication = "Problème récupération des Pbs",
                            Message = "215– Anomalie dans l’affichage des PB. Veuillez contacter votre référent.",
                            Interface = "Liste des tâches",
                            Code_ER = "0122"
                        };
                        await _iDeviceExceptionRepository.Insert(exceptionModel);
                        await ShowPopup("215– Anomalie dans l’affichage des PB. Veuillez contacter votre référent.", "Echec affichage PB", new Command(async () => await ClosePopups()));
                        return;
                    }
                }
                await ClosePopups();
            }
            catch (Exception ex)
            {
                var exceptionModel = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme navigation au formulaires des info complémentaires",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Liste des tâches",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(exceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
                return;
            }
        }
        #region Actions Commands
        /// <summary>
        /// method to open fiche information
        /// </summary>
        public async Task OpenFicheInfo(AppointmentSql tacheSql)
        {
            try
            {
                await ShowLoadingPopup("");
                currenttache = tacheSql;
                // Only the Id and IPON_PT columns are selected, and the task id is inserted into
                // the SQL text directly. The query returns every problem of the task, whether
                // realised or not.
                var query = $"SELECT Id, IPON_PT FROM pbsTache where IdTache = {tacheSql.Id_tache}";
                var pbTache = await _iActionPbRepository.ExecuteQuery(query);
                var tacheToNext = new TacheTravauxModel
                {
                    Tache = currenttache,
                    PbTaches = pbTache.ToList(),
                };
                if (tacheToNext != null)
                {
                    // Stored in shared state before navigating, so other screens reached from the
                    // info sheet can find the same model.
                    currentTacheTravaux = tacheToNext;
                    await _iNavigationService.NavigateTo(new FicheInfoView(tacheToNext));
                }
                await ClosePopups();
            }
            catch (Exception ex)
            {
                var exceptionModel = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Fiche Info",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Fiche Info",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(exceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
                return;
            }
        }
        #endregion
        /// <summary>
        /// method to open New Home page
        /// </summary>
        async Task OkPressedhome()
        {
            await ClosePopups();
            await _iNavigationService.NavigateTo(new HomeView());
        }
        /// <summary>
        /// method to filter actions list
        /// </summary>
        void FilterItems()
        {
            try
            {
                if (string.IsNullOrEmpty(SelectedFilter))
                {
                    this.Actions = new ObservableRangeCollection<AppointmentSql>(actionsToValidate);
                }
                else
                {
                    // With a filter but no order, the matching items are shown in their stored
                    // order. If an order is set, one of the two branches below replaces them with
                    // the sorted result.
                    if (string.IsNullOrEmpty(SelectedOrder))
                    {
                        // "Tous" passes the Where clause for every item, because the second half
                        // of the condition ignores the item. For example, filter "A" keeps only
                        // the items whose Localite is A.
                        this.Actions.ReplaceRange(AllItems.Where(a => a.Localite == SelectedFilter || SelectedFilter == "Tous"));
                    }
                    if (SelectedOrder == "Date fin")
                    {
                        this.Actions.ReplaceRange(AllItems.Where(a => a.Localite == SelectedFilter || SelectedFilter == "Tous").OrderBy(o => o.EndDate));
                    }
                    else if (SelectedOrder == "Libellé")
                    {
                        this.Actions.ReplaceRange(AllItems.Where(a => a.Localite == SelectedFilter || SelectedFilter == "Tous").OrderBy(o => o.Title));
                    }
                }
                foreach (var action in Actions)
                {
                    action.Color = Actions.IndexOf(action) % 2 == 0 ? "#FFFFFF" : "#BBD2E1";
                }
            }
            catch (Exception) { }


        }
        /// <summary>
        /// method to order Actions list
        /// </summary>
        void OrderItems()
        {
            try
            {
                if (string.IsNullOrEmpty(SelectedOrder))
                {
                    this.Actions.ReplaceRange(AllItems.OrderBy(o => o.EndDate));
                }
                else
                {
                    // Without a filter, AllItems is sorted directly. An order value other than the
                    // two known strings leaves Actions unchanged.
                    if (string.IsNullOrEmpty(SelectedFilter))
                    {
                        if (SelectedOrder == "Libellé")
                        {
                            this.Actions.ReplaceRange(AllItems.OrderBy(o => o.Title));
                        }
                        else if (SelectedOrder == "Date fin")
                        {
                            this.Actions.ReplaceRange(AllItems.OrderBy(o => o.EndDate));
                        }
                    }
                    else
                    {
                        if (SelectedOrder == "Date fin")
                        {
                            // With a filter, the same locality test as FilterItems is applied
                            // before sorting, so "Tous" again keeps every item.
                            this.Actions.ReplaceRange(AllItems.Where(a => a.Localite == SelectedFilter || SelectedFilter == "Tous").OrderBy(o => o.EndDate));
                        }
                        else if (SelectedOrder == "Libellé")
                        {
                            this.Actions.ReplaceRange(AllItems.Where(a => a.Localite == SelectedFilter || SelectedFilter == "Tous").OrderBy(o => o.Title));
                        }
                    }
                }
                // Stripes are recomputed from the new positions, because the sort moves items away
                // from their earlier indexes.
                foreach (var action in Actions)
                {
                    action.Color = Actions.IndexOf(action) % 2 == 0 ? "#FFFFFF" : "#BBD2E1";
                }
            }
            catch (Exception) { }

        }
        #endregion
    }
}
