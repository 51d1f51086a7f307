/*
 * Drives an information page for one work task: it copies the current task's fields into bindable
 * text and number properties and offers three commands to go back, to open the task's online
 * documents, and to list photos and plans stored on the device. The page is filled when a
 * "FicheInfoViewLoaded" message arrives, not by the constructor. InitAsync must therefore run
 * before the documents command, which reads the Appointment snapshot that InitAsync sets. The
 * documents and photo commands handle failures the same way: they build a DeviceExceptionModel
 * with device, user and error code, insert it through the exception repository, then show a popup
 * whose button only closes popups.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using VELTAREX.Exceptions;
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Utils;
using VELTAREX.Views;
using Plugin.Connectivity;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Reads task and user context through currenttache, currentTacheTravaux, currentuserid and
    /// curentcleActiv, which this class uses but never assigns.
    /// </summary>
    public class FicheInfoViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing fields for the bindable properties below; all hold display text except
        /// _nb_el_zt, and each is written only through its property so every change raises a
        /// notification.
        /// </summary>
        private int _nb_el_zt;
        private string _titleinfo;
        private string _numeroFciAcces;
        private string _nom_rgt;
        private string _localite;
        private string _adresse;
        private string _type_tache;
        private string _type_production;
        private string _departement;
        private string _id_rgt;
        private string _endDate;
        private string _startDate;
        private string _heuredebut;
        private string _heurefin;
        private string _debutzt;
        private string _finzt;
        private string _iconephoto;

        /// <summary>
        /// Every property here has this shape: the setter stores the value and raises
        /// OnPropertyChanged with the property name as a literal string, with no equality check, so
        /// assigning the same value still notifies the view and renaming a property means changing
        /// the literal too.
        /// </summary>
        public string TitleInfo
        {
            get { return _titleinfo; }
            set
            {
                _titleinfo = value;
                OnPropertyChanged("TitleInfo");
            }
        }

        /// <summary>
        /// Snapshot of the task taken in InitAsync; until then it is null, and GetDocsAsync reading
        /// Id_tache_parent from it would throw a NullReferenceException that its general catch
        /// turns into the 107 popup.
        /// </summary>
        private AppointmentSql Appointment { get; set; }

        public string Departement
        {
            get { return _departement; }
            set
            {
                _departement = value;
                OnPropertyChanged("Departement");
            }
        }

        public string NumeroFciAcces
        {
            get { return _numeroFciAcces; }
            set
            {
                _numeroFciAcces = value;
                OnPropertyChanged("NumeroFciAcces");
            }
        }

        public string IDRGT
        {
            get { return _id_rgt; }
            set
            {
                _id_rgt = value;
                OnPropertyChanged("IDRGT");
            }
        }

        public string Type_production
        {
            get { return _type_production; }
            set
            {
                _type_production = value;
                OnPropertyChanged("Type_production");
            }
        }

        public string Nom_rgt
        {
            get { return _nom_rgt; }
            set
            {
                _nom_rgt = value;
                OnPropertyChanged("Nom_rgt");
            }
        }

        public string Localite
        {
            get { return _localite; }
            set
            {
                _localite = value;
                OnPropertyChanged("Localite");
            }
        }

        public string Adresse
        {
            get { return _adresse; }
            set
            {
                _adresse = value;
                OnPropertyChanged("Adresse");
            }
        }

        public string Type_tache
        {
            get { return _type_tache; }
            set
            {
                _type_tache = value;
                OnPropertyChanged("Type_tache");
            }
        }

        /// <summary>
        /// The only numeric display value; it is copied from the task without any formatting.
        /// </summary>
        public int Nb_el_zt
        {
            get { return _nb_el_zt; }
            set
            {
                _nb_el_zt = value;
                OnPropertyChanged("Nb_el_zt");
            }
        }

        /// <summary>
        /// Holds only the time text of StartDate from DateTimeToStringTime, while StartDate itself
        /// holds the text from DateTimeToStringWS; Heurefin splits EndDate the same way.
        /// </summary>
        public string Heuredebut
        {
            get { return _heuredebut; }
            set
            {
                _heuredebut = value;
                OnPropertyChanged("Heuredebut");
            }
        }

        public string Heurefin
        {
            get { return _heurefin; }
            set
            {
                _heurefin = value;
                OnPropertyChanged("Heurefin");
            }
        }

        public string Debutzt
        {
            get { return _debutzt; }
            set
            {
                _debutzt = value;
                OnPropertyChanged("Debutzt");
            }
        }

        public string Finzt
        {
            get { return _finzt; }
            set
            {
                _finzt = value;
                OnPropertyChanged("Finzt");
            }
        }

        public string StartDate
        {
            get { return _startDate; }
            set
            {
                _startDate = value;
                OnPropertyChanged("StartDate");
            }
        }

        public string EndDate
        {
            get { return _endDate; }
            set
            {
                _endDate = value;
                OnPropertyChanged("EndDate");
            }
        }

        public string Iconphoto
        {
            get { return _iconephoto; }
            set
            {
                _iconephoto = value;
                OnPropertyChanged("Iconphoto");
            }
        }

        /// <summary>
        /// Commands bound from the view: TapCommand goes back, DocsCommand opens the online
        /// documents and PhotoCommand opens the local photos and plans.
        /// </summary>
        public ICommand TapCommand { get; set; }
        public ICommand DocsCommand { get; set; }
        public ICommand PhotoCommand { get; set; }

        /// <summary>
        /// The injected services and repositories are only stored here; nothing is loaded until the
        /// message subscribed below arrives.
        /// </summary>
        public FicheInfoViewModel(
            INavigationService _iNavigationService,
            IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
            IRepository<ActionPhotoModel> _iActionPhotoRepository,
            IRepository<ActionPlanModel> _iActionPlanRepository,
            IVELTAREXService _iVELTAREXService
        )
        {
            this._iNavigationService = _iNavigationService;
            this._iVELTAREXService = _iVELTAREXService;
            // The handlers are async void, so Command starts them without awaiting, and an
            // exception that escapes a handler never reaches the command.
            TapCommand = new Command(OnTapped);
            DocsCommand = new Command(GetDocsAsync);
            PhotoCommand = new Command(GetPhotos);
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iActionPlanRepository = _iActionPlanRepository;
            // The page is refilled each time this message arrives; the Task from InitAsync is
            // discarded, so the callback returns before the repository lookups in
            // SetIconphotoColor finish, and any exception they raise is not observed here.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "FicheInfoViewLoaded",
                (ViewsLoadedMessages m) => { InitAsync(); });
        }

        /// <summary>
        /// Copies the task from currentTacheTravaux.Tache into the properties, formatting dates
        /// with DateTimeToStringWS, the start and end times with DateTimeToStringTime, and the task
        /// type with TypeTacheToString. If currentTacheTravaux or its Tache is null, the first two
        /// lines throw before any property is set.
        /// </summary>
        public async Task InitAsync()
        {
            Appointment = currentTacheTravaux.Tache;
            TitleInfo = Appointment.Title;
            NumeroFciAcces = Appointment.NumeroFciAcces;
            Type_production = Appointment.Type_production;
            Nom_rgt = Appointment.Nom_rgt;
            Departement = Appointment.Departement;
            IDRGT = Appointment.ID_RGT;
            Debutzt = DateTimeToStringWS(Appointment.DateDebutZT);
            Finzt = DateTimeToStringWS(Appointment.DateFinZT);
            Localite = Appointment.Localite;
            Adresse = Appointment.Adresse;
            Type_tache = TypeTacheToString(Appointment.Type_tache);
            Nb_el_zt = Appointment.Nb_el_zt;
            StartDate = DateTimeToStringWS(Appointment.StartDate);
            EndDate = DateTimeToStringWS(Appointment.EndDate);
            Heuredebut = DateTimeToStringTime(Appointment.StartDate);
            Heurefin = DateTimeToStringTime(Appointment.EndDate);
            // ResizeFile is replaced with an empty list on every load, so nothing gathered for an
            // earlier task carries over.
            ResizeFile = new List<byte[]>();
            // Runs last, after every text property is set, so the details are already bound while
            // the icon lookup is pending.
            await SetIconphotoColor();
        }

        /// <summary>
        /// Chooses the photo icon from what is stored locally for the task: both repositories are
        /// queried for rows whose Id_tache_trav equals currenttache.Id_tache. The grey icon is used
        /// only when both lists are empty; for example 0 photos and 2 plans gives "photo24.png".
        /// </summary>
        private async Task SetIconphotoColor()
        {
            var listPhotos = await _iActionPhotoRepository.Get<ActionPhotoModel>(x =>
                x.Id_tache_trav == currenttache.Id_tache);
            var listPlans = await _iActionPlanRepository.Get<ActionPlanModel>(x =>
                x.Id_tache_trav == currenttache.Id_tache);
            if (listPhotos.Count == 0 && listPlans.Count == 0)
            {
                Iconphoto = "photogris24.png";
            }
            else
            {
                Iconphoto = "photo24.png";
            }
        }

        /// <summary>
        /// Fetches project documents, photos and plans for the task from the service and opens
        /// DocumentsListView with them. The connectivity check runs before any request and outside
        /// the try, and the loading popup is shown even when the device turns out to be offline.
        /// </summary>
        private async void GetDocsAsync(object obj)
        {
            await ShowLoadingPopup(string.Empty);
            if (!CrossConnectivity.Current.IsConnected)
            {
                // Offline record; unlike the other records in this class it sets no Id_tache_trav.
                var err = new DeviceExceptionModel
                {
                    Date_exception = System.DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme connexion DATA",
                    Explication = "connexion DATA n’a pas aboutie",
                    Message = "104 – Votre connexion DATA n’a pas aboutie. Vérifiez votre connexion au réseau DATA et relancez votre demande.",
                    Interface = "Fiche info",
                    Code_ER = "0142"
                };
                // The record is awaited into the repository before the popup is shown, and the
                // method then returns, so no service call is attempted while offline.
                await _iDeviceExceptionRepository.Insert(err);
                await ShowPopup(AppResources.msg104, "Transmission DATA", new Command(async () => { await ClosePopups(); }));
                return;
            }

            try
            {
                // Documents are requested with the parent task id and the "ZT" type, while photos
                // and plans are requested with currenttache.Id_tache, so the lookups use different
                // identifiers.
                var idactiv = Appointment.Id_tache_parent.ToString();
                var listdocprojet =
                    await _iVELTAREXService.GetDocumentsAsync(idactiv, "ZT", currentuserid, curentcleActiv);
                var listphotos =
                    await _iVELTAREXService.GetPhotosByIdTaches(currenttache.Id_tache);
                var listplans =
                    await _iVELTAREXService.GetPlansByIdTaches(currenttache.Id_tache);

                // The project list is tested for being empty, but photos and plans only for null,
                // so an empty but non-null photo or plan list still opens the documents view. A
                // null project list makes Count throw, which lands in the general catch.
                if (listdocprojet.Count == 0 && listphotos == null && listplans == null)
                {
                    var err = new DeviceExceptionModel
                    {
                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = System.DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Liste documents",
                        Explication = "Pas de document disponible pour cette ZT",
                        Message = "307 – Pas de document disponible pour cette ZT",
                        Interface = "Fiche info",
                        Code_ER = "0134"
                    };
                    await _iDeviceExceptionRepository.Insert(err);
                    await ShowPopup(AppResources.msg307, "Liste documents",
                        new Command(async () =>
                        {
                            await ClosePopups();
                        }));

                    return;
                }

                // The downloader folder is cleared only once something is available, just before
                // the new list view is created.
                DependencyService.Get<IDownloader>().ClearFolder();
                // The three lists travel together in one model, so DocumentsListView receives them
                // as a single argument.
                var listdocs = new ListDocumentsModel {
                    ListDocumentsProjets = listdocprojet,
                    ListPhotos = listphotos,
                    ListPlans = listplans
                };
                // Popups are closed only after navigation has completed.
                await _iNavigationService.NavigateTo(new DocumentsListView(listdocs));
                await ClosePopups();
            }
            catch (GetDocumentException)
            {
                // GetDocumentException must be caught before the general catch; this record stores
                // a fixed explanation, while the general one stores e.ToString(), and both report
                // code 0105 with message 107.
                var err = new DeviceExceptionModel
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = System.DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Liste documents",
                    Explication = "Pas des docs disponible",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Fiche Info",
                    Code_ER = "0105"
                };
                await _iDeviceExceptionRepository.Insert(err);
                await ShowPopup(AppResources.msg107, "Echec envoi infos",
                    new Command(async () =>
                    {
                        await ClosePopups();
                    }));
            }
            catch (System.Exception e)
            {
                // Any other failure, including a null Appointment or a null project list, is
                // logged with the full exception text in Explication.
                var err = new DeviceExceptionModel
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = System.DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Liste documents",
                    Explication = e.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Fiche Info",
                    Code_ER = "0105"
                };
                await _iDeviceExceptionRepository.Insert(err);
                await ShowPopup(AppResources.msg107, "Echec envoi infos",
                    new Command(async () =>
                    {
                        await ClosePopups();
                    }));
            }
        }

        /// <summary>
        /// Goes back to the previous page. MessagingCenter.Send runs its subscribers before
        /// returning, so whatever listens for "ActionsListSavedViewLoaded" runs before PopAsync
        /// removes this page.
        /// </summary>
        private async void OnTapped(object s)
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
                await Application.Current.MainPage.Navigation.PopAsync();
                await ClosePopups();
            }
            catch (System.Exception)
            {
                // On failure the popups are closed and the exception is dropped with no logged
                // record, unlike the other commands.
                await ClosePopups();
            }
        }

        /// <summary>
        /// Lists the photos and plans saved locally for the task, with no network call. Storage
        /// permission is checked first; without it an error is logged and only a popup is shown.
        /// </summary>
        private async void GetPhotos()
        {
            try
            {
                if (!await PermissionsUtils.CheckPermissions(Permission.Storage))
                {
                    var err = new DeviceExceptionModel
                    {
                        Id_tache_trav = currenttache.Id_tache,
                        Date_exception = System.DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Problème accès Stockage",
                        Explication = "VELTAREX Device n'a pas le droit d'accéder au Stockage",
                        Message = "110-VELTAREX Device n'a pas le droit d'accéder au Stockage. Mettez à jour vos paramètres.",
                        Interface = "Fiche Info",
                        Code_ER = "0135"
                    };
                    await _iDeviceExceptionRepository.Insert(err);
                    await ShowPopup(AppResources.msg110, "Problème accès Stockage",
                        new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                }
                else
                {
                    await ShowLoadingPopup(string.Empty);
                    List<PhotoPlanModel> photosPlans = new List<PhotoPlanModel>();
                    PhotoPlanModel pphoto;
                    PhotoPlanModel pplan;
                    var listPhotos = await _iActionPhotoRepository.Get<ActionPhotoModel>(x =>
                        x.Id_tache_trav == currenttache.Id_tache);
                    var listPlans = await _iActionPlanRepository.Get<ActionPlanModel>(x =>
                        x.Id_tache_trav == currenttache.Id_tache);

                    // With neither photos nor plans, an information popup is shown, its text
                    // written inline rather than taken from AppResources, and nothing is logged.
                    if (listPlans.Count == 0 && listPhotos.Count == 0)
                    {
                        await ShowPopup("128 - Aucune photo non synchronisée pour cette tache.",
                            "Photos",
                            new Command(async () =>
                            {
                                await ClosePopups();
                            }));
                    }
                    else
                    {
                        // Photos are added before plans, so the list view receives all photos
                        // first, marked with Unit "Photos", followed by plans marked "Plans".
                        if (listPhotos.Count > 0)
                        {
                            foreach (var ph in listPhotos)
                            {
                                // The image source is the path IFileManager resolves from the
                                // stored file name; IdentifiantTechnique combines PB and the
                                // technical id with the + operator, which joins them as text when
                                // either operand is a string.
                                pphoto = new PhotoPlanModel {
                                    id = ph.Id_photo,
                                    NomPhoto = ph.Nom_photo,
                                    IdentifiantTechnique = ph.PB + ph.id_Technique,
                                    TypePhoto = ph.Type_photo,
                                    Unit = "Photos",
                                    imageSource =
                                        DependencyService.Get<IFileManager>().ReadFilePath(ph.Nom_photo)
                                };
                                photosPlans.Add(pphoto);
                            }
                        }

                        if (listPlans.Count > 0)
                        {
                            foreach (var plan in listPlans)
                            {
                                pplan = new PhotoPlanModel {
                                    id = plan.Id_plan,
                                    NomPhoto = plan.Nom_photo_plan,
                                    IdentifiantTechnique = plan.PB + plan.Id_technique,
                                    TypePhoto = plan.Type_plan,
                                    Unit = "Plans",
                                    imageSource =
                                        DependencyService.Get<IFileManager>().ReadFilePath(plan.Nom_photo_plan)
                                };
                                photosPlans.Add(pplan);
                            }
                        }

                        // Navigation happens once the combined list is built, and popups close
                        // afterwards.
                        await _iNavigationService.NavigateTo(new PhotosListView(photosPlans));
                        await ClosePopups();
                    }
                }
            }
            catch (System.Exception err)
            {
                // Any error in the permission check, the lookups or navigation is logged under
                // code 0125 with the full exception text.
                var error = new DeviceExceptionModel
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = System.DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Liste Photos et Plans",
                    Explication = err.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Fiche Info",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(error);
                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue",
                    new Command(async () =>
                    {
                        await ClosePopups();
                    }));
            }
        }
    }
}
