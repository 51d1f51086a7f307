using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Services;
using VELTAREX.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Backs ActionToSaveView: the unrealised PBs of currenttache are ticked, then the task is
    /// saved as done on the phone. PBs left unticked go on to the escalation tab.
    /// </summary>
    public class ActionToSaveViewModel : BaseViewModel
    {
        private ObservableCollection<PbTacheModel> _listPbs;
        public ObservableCollection<PbTacheModel> ListPbs
        {
            get { return _listPbs; }
            set
            {
                _listPbs = value;
                OnPropertyChanged("ListPbs");
            }
        }

        private string _color = "#58ACFA";
        public string Color
        {
            get { return _color; }
            set
            {
                _color = value;
                OnPropertyChanged("Color");
            }
        }

        public ICommand CheckPbCommand { get; set; }
        public ICommand DoneCommand { get; set; }
        public ICommand CancelCommand { get; set; }

        public ActionToSaveViewModel(IRepository<AppointmentSql> _iActionsRepository, IRepository<PbTacheModel> _iActionPbRepository,
            IRepository<DeviceExceptionModel> _iDeviceExceptionRepository, INavigationService _iNavigationService)
        {
            _islogin = true;
            IsDrawerEnabled = true;
            this._iActionsRepository = _iActionsRepository;
            this._iActionPbRepository = _iActionPbRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iNavigationService = _iNavigationService;

            CheckPbCommand = new Command<PbTacheModel>(CheckPb);
            DoneCommand = new Command(async () => await Done());
            CancelCommand = new Command(async () => await Application.Current.MainPage.Navigation.PopAsync());

            // Sent by the screens that open ActionToSaveView, once currenttache is set.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "PbsToSaveViewLoaded", async (m) => await Init());
        }

        public async Task Init()
        {
            ListPbs = new ObservableCollection<PbTacheModel>(await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache && pb.IsRealised == false));
        }

        /// <summary>
        /// Only the tick in memory changes; nothing is stored before Enregistrer.
        /// </summary>
        private void CheckPb(PbTacheModel pb)
        {
            pb.IsRealised = !pb.IsRealised;
            // PbTacheModel raises no change notification, so the list is rebuilt to show the tick.
            ListPbs = new ObservableCollection<PbTacheModel>(ListPbs);
        }

        /// <summary>
        /// The task becomes done and waits for synchronisation (Statut_tache 1, IsSynchronized
        /// false), which is what HomeViewModel counts and SynchronisationViewModel sends.
        /// </summary>
        private async Task Done()
        {
            await ShowLoadingPopup(string.Empty);
            try
            {
                List<PbTacheModel> pbsNonRealises = new List<PbTacheModel>();
                foreach (PbTacheModel pb in ListPbs)
                {
                    if (pb.IsRealised)
                    {
                        await _iActionPbRepository.Update(pb);
                    }
                    else
                    {
                        pbsNonRealises.Add(pb);
                    }
                }

                currenttache.Statut_tache = 1;
                currenttache.IsSynchronized = false;
                currenttache.DateRealisation = DateTime.Now;
                currenttache.Date_enr_tache_device = currenttache.DateRealisation;
                await _iActionsRepository.Update(currenttache);

                if (pbsNonRealises.Count > 0)
                {
                    // The escalation tab is pre-filled with the PBs that could not be realised;
                    // its save then leads home.
                    isEscaladePbClic = true;
                    await _iNavigationService.NavigateTo(new ActionSavedView());
                    MessagingCenter.Send(new ViewsLoadedMessages { Data = string.Join("\n", pbsNonRealises.Select(pb => pb.IPON_PT)) }, "EscaladeDetailLoaded");
                }
                else
                {
                    await _iNavigationService.NavigateTo(new HomeView());
                }
                await ClosePopups();
            }
            catch (Exception ex)
            {
                DeviceExceptionModel deviceExceptionModel = new DeviceExceptionModel
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme enregistrement tâche",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Enregistrer une tâche",
                    Code_ER = "0125"
                };
                await _iDeviceExceptionRepository.Insert(deviceExceptionModel);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () => await ClosePopups()));
            }
        }
    }
}
