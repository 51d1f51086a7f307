using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using VELTAREX.Models;
using VELTAREX.PopupPages;
using VELTAREX.Repositories;
using VELTAREX.Services;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Base of every view model: the session shared by all of them (static), the services each
    /// one is given (per instance) and the popups they open. Each Show... method replaces the
    /// popups on screen with its own.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        #region Services and repositories (set by each view model's constructor)

        protected IVELTAREXService _iVELTAREXService;
        protected INavigationService _iNavigationService;
        protected IRepository<UserModel> _iUserRepository;
        protected IRepository<AppointmentSql> _iActionsRepository;
        protected IRepository<PbTacheModel> _iActionPbRepository;
        protected IRepository<PbTacheDeviceModel> _iActionPbDeviceRepository;
        protected IRepository<ActionPhotoModel> _iActionPhotoRepository;
        protected IRepository<ActionPlanModel> _iActionPlanRepository;
        protected IRepository<ActionCommentModel> _iActionCommentRepository;
        protected IRepository<ActionEscaladeModel> _iActionEscaladeRepository;
        protected IRepository<FichierMesureModel> _iFichierMesureRepository;
        protected IRepository<DeviceExceptionModel> _iDeviceExceptionRepository;
        protected IRepository<LibellePhotoModel> _iLibellePhotoRepository;
        protected IRepository<ProbPhotoModel> _iProbPhotoRepository;
        protected IRepository<ProbMesureModel> _iProbMesureRepository;

        #endregion

        #region Session shared by all view models

        public static int currentuserid;
        public static string curentcleActiv;
        public static string curentlogin;
        public static int curentstatut;
        public static string versionDevice;
        public static bool canSynchronize = true;
        public static DeviceExceptionModel deviceException = new DeviceExceptionModel();

        public static AppointmentSql currenttache;
        public static int currenttacheid;
        public static TacheTravauxModel currentTacheTravaux;
        public static string currentEscaladeComment;

        public static List<AppointmentSql> actionsAll;
        public static List<AppointmentSql> actionsAllRealised;
        public static List<AppointmentSql> actionsToValidate;
        public static List<AppointmentSql> actionsToSync;
        public static List<ActionPhotoModel> actionsToSyncPhoto;
        public static List<ActionPlanModel> actionsToSyncPlan;
        public static List<ActionEscaladeModel> actionsToSyncEscalade;
        public static List<ActionCommentModel> actionsToSyncComment;
        public static List<FichierMesureModel> FichierMesureToSych;

        public static bool isActionclic;
        public static bool isEscaladeclic;
        public static bool isEscaladePbClic;
        public static bool isPlaningclic;

        public static Image PhotoImagePhoto;
        public static List<byte[]> ResizeFile;

        // The counters are shown on the pages (bindings need instance properties), so a change is
        // told to every view model.
        private static event Action<string> StaticPropertyChanged;

        private static int _actionNumbers;
        public int ActionNumbers
        {
            get { return _actionNumbers; }
            set
            {
                _actionNumbers = value;
                StaticPropertyChanged?.Invoke("ActionNumbers");
            }
        }

        private static int _actionToSyncNumbers;
        public int ActionToSyncNumbers
        {
            get { return _actionToSyncNumbers; }
            set
            {
                _actionToSyncNumbers = value;
                StaticPropertyChanged?.Invoke("ActionToSyncNumbers");
            }
        }

        #endregion

        #region Per view model

        protected bool _islogin;

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        private bool _isDrawerOpen;
        public bool IsDrawerOpen
        {
            get { return _isDrawerOpen; }
            set
            {
                _isDrawerOpen = value;
                OnPropertyChanged("IsDrawerOpen");
            }
        }

        private bool _isDrawerEnabled;
        public bool IsDrawerEnabled
        {
            get { return _isDrawerEnabled; }
            set
            {
                _isDrawerEnabled = value;
                OnPropertyChanged("IsDrawerEnabled");
            }
        }

        // Measurement files (FichiersMesuresViewModel and its view).
        private int _txtNumbers;
        public int TxtNumbers
        {
            get { return _txtNumbers; }
            set
            {
                _txtNumbers = value;
                OnPropertyChanged("TxtNumbers");
            }
        }

        private int _sorNumbers;
        public int SorNumbers
        {
            get { return _sorNumbers; }
            set
            {
                _sorNumbers = value;
                OnPropertyChanged("SorNumbers");
            }
        }

        protected IEnumerable<MediaFile> Newfilestxttosave;
        protected IEnumerable<MediaFile> Newfilessortosave;
        protected FichierMesureModel fichiermesure;
        protected string filenametosave;

        public List<PbTacheDeviceModel> ListPBDevice { get; set; }

        // Choice popup: its list, the colour and state of its confirm button.
        private List<SelectedChoiceModel> _listChoices;
        public List<SelectedChoiceModel> ListChoices
        {
            get { return _listChoices; }
            set
            {
                _listChoices = value;
                OnPropertyChanged("ListChoices");
            }
        }

        private string _color;
        public string color
        {
            get { return _color; }
            set
            {
                _color = value;
                OnPropertyChanged("color");
            }
        }

        private bool _isEnabledBtn;
        public bool isEnabledBtn
        {
            get { return _isEnabledBtn; }
            set
            {
                _isEnabledBtn = value;
                OnPropertyChanged("isEnabledBtn");
            }
        }

        // Bound by the popup pages.
        public ICommand OkPressedCommand { get; set; }
        public ICommand ConfirmPressedCommand { get; set; }
        public ICommand CancelPressedCommand { get; set; }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public BaseViewModel()
        {
            StaticPropertyChanged += name => OnPropertyChanged(name);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Popups

        public async Task ShowLoadingPopup(string text)
        {
            await ShowPopupPage(() => new PopupLoadingPage(text));
        }

        public async Task ShowPopup(string text, string title, Command ok)
        {
            OkPressedCommand = ok;
            await ShowPopupPage(() => new PopupOkPage(text, title) { BindingContext = this });
        }

        public async Task ShowConfirmPopup(string text, string title, string acceptText, string cancelText, Command onAccept, Command onCancel)
        {
            await ShowPopupPage(() => new PopupConfirmPage(text, title, acceptText, cancelText, onAccept, onCancel));
        }

        /// <summary>
        /// Popup A offers choices 1 and 2, C offers 3 and 4, F offers 5 and 6. The confirm button
        /// stays grey and disabled until a choice is ticked.
        /// </summary>
        public async Task ShowChoicePopup(string text, string title, string acceptText, Command onAccept, string popupName)
        {
            switch (popupName)
            {
                case "popupA":
                    ListChoices = new List<SelectedChoiceModel>
                    {
                        new SelectedChoiceModel { ChoiceId = 1, Choice = "Remplacer l'ancien mobile par celui-ci" },
                        new SelectedChoiceModel { ChoiceId = 2, Choice = "Garder aussi l'ancien mobile" }
                    };
                    break;
                case "popupC":
                    ListChoices = new List<SelectedChoiceModel>
                    {
                        new SelectedChoiceModel { ChoiceId = 3, Choice = "Garder VELTAREX sur ce mobile et synchroniser" },
                        new SelectedChoiceModel { ChoiceId = 4, Choice = "Laisser VELTAREX au nouveau mobile" }
                    };
                    break;
                case "popupF":
                    ListChoices = new List<SelectedChoiceModel>
                    {
                        new SelectedChoiceModel { ChoiceId = 5, Choice = "Activer VELTAREX sur ce mobile" },
                        new SelectedChoiceModel { ChoiceId = 6, Choice = "Ne pas activer VELTAREX sur ce mobile" }
                    };
                    break;
            }
            color = "#BDBDBD";
            isEnabledBtn = false;

            MessagingCenter.Unsubscribe<string>(this, "IsCheckedChoiceUpdated");
            MessagingCenter.Subscribe<string>(this, "IsCheckedChoiceUpdated", (s) =>
            {
                isEnabledBtn = ListChoices.Any(c => c.IsChecked);
                color = isEnabledBtn ? "#58ACFA" : "#BDBDBD";
            });

            await ShowPopupPage(() => new PopupChoicePage(text, title, acceptText, onAccept) { BindingContext = this });
        }

        /// <summary>
        /// The page binds PBToAdd of the view model that opens it.
        /// </summary>
        public async Task ShowPopupPB(string text, string title, string acceptText, string cancelText, Command onAccept, Command onCancel)
        {
            ConfirmPressedCommand = onAccept;
            CancelPressedCommand = onCancel;
            await ShowPopupPage(() => new PopupPBPage(text, title, acceptText, cancelText) { BindingContext = this });
        }

        /// <summary>
        /// A tapped row runs the opener's RemovePBCommand with that PB.
        /// </summary>
        public async Task ShowPopupPbDevice(string text, List<PbTacheDeviceModel> list, Command onClose)
        {
            await ShowPopupPage(() => new PopupPbDevicePage(text, list, onClose) { BindingContext = this });
        }

        public async Task ShowImagePopup(string imageSource)
        {
            await ShowPopupPage(() => new PopupShowImagePage(imageSource));
        }

        public async Task ClosePopups()
        {
            await Device.InvokeOnMainThreadAsync(PopAll);
        }

        private async Task ShowPopupPage(Func<PopupPage> createPage)
        {
            await Device.InvokeOnMainThreadAsync(async () =>
            {
                await PopAll();
                await PopupNavigation.Instance.PushAsync(createPage());
            });
        }

        private static async Task PopAll()
        {
            if (PopupNavigation.Instance.PopupStack.Count > 0)
            {
                await PopupNavigation.Instance.PopAllAsync();
            }
        }

        #endregion

        /// <summary>
        /// Returns the flag the caller stores as its canExecute and refreshes the command's state.
        /// </summary>
        public bool CanInitiateExecute(bool canExecute, ICommand command)
        {
            Device.BeginInvokeOnMainThread(() => (command as Command)?.ChangeCanExecute());
            return canExecute;
        }

        public string DateTimeToStringWS(DateTime date)
        {
            return date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        public string DateTimeToStringTime(DateTime date)
        {
            return date.ToString("HH:mm");
        }

        public string TypeTacheToString(int typeTache)
        {
            return typeTache.ToString();
        }
    }
}
