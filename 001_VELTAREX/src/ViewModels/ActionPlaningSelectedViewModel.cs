/*
 * Backs the page for a single planned task held in currenttache. When the page signals it has
 * loaded, Init shows the task's title and sets isPlaningclic. OpenActionItemCommand opens the save
 * view only if the task still has PB records not yet realised; otherwise it logs code 0122 and
 * shows an error popup. InfoPressedCommand gathers all of the task's PB records into a
 * TacheTravauxModel, stores it as currentTacheTravaux and opens the info page. Each handler shows
 * a loading popup first, then either closes it or, on failure, logs a DeviceExceptionModel and
 * shows an error popup.
 */
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Messages;
using VELTAREX.Services;
using VELTAREX.Views;
using Plugin.Connectivity;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Command = Xamarin.Forms.Command;

namespace VELTAREX.ViewModels
{
    public class ActionPlaningSelectedViewModel : BaseViewModel
    {
        public ICommand InfoPressedCommand { get; set; }

        /// <summary>
        /// Init runs each time ActionPlaningSelectedViewLoaded is sent, so currenttache must be set
        /// before the page posts that message, otherwise reading its Title throws.
        /// </summary>
        public ActionPlaningSelectedViewModel(IRepository<AppointmentSql> _iActionsRepository,
            IRepository<PbTacheModel> _iActionPbRepository,IRepository<DeviceExceptionModel> _iDeviceExceptionRepository, INavigationService _iNavigationService, IVELTAREXService _iVELTAREXService)
        {
            _islogin = true;
            IsDrawerEnabled = true;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iNavigationService = _iNavigationService;
            this._iVELTAREXService = _iVELTAREXService;

            this._iActionsRepository = _iActionsRepository;
            this._iActionPbRepository = _iActionPbRepository;
            OpenActionItemCommand = new Command(OpenActionItem);
            InfoPressedCommand = new Command(InfoPressed);
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, MessagesNames.ActionPlaningSelectedViewLoaded, async (m) =>
            {

                await Init();

            });
        }
        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged("Title");
            }
        }
        public ICommand OpenActionItemCommand { get; set; }

        /// <summary>
        /// Records that the task was reached from the planning and shows its title. Nothing here is
        /// awaited, so the method completes synchronously.
        /// </summary>
        public async Task Init()
        {
            isPlaningclic = true;
            Title = currenttache.Title;
           
        }
        /// <summary>
        /// This is async void, so callers cannot await it. All of its work sits inside the try, so
        /// failures end in the logged popup.
        /// </summary>
        public async void OpenActionItem()
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                    // With no current task, nothing is queried and the loading popup is simply
                    // closed.
                    if (currenttache != null)
                    {
                        // Only this task's PB records with IsRealised false are counted. One or
                        // more opens ActionToSaveView, while none is handled as an error with code
                        // 0122.
                        if ((await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache && pb.IsRealised == false)).Count > 0)
                        {

                            await _iNavigationService.NavigateTo(new ActionToSaveView());
                            // The message is sent after NavigateTo returns, uses a literal name
                            // rather than a MessagesNames constant, and carries no data.
                            MessagingCenter.Send(new ViewsLoadedMessages(), "PbsToSaveViewLoaded");
                        }
                        else
                        {
                            var exception = new DeviceExceptionModel()
                            {

                                Date_exception = DateTime.Now,
                                Id_user = currentuserid,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Libelle = "Echec récupération des Pbs",
                                Explication = "Problème récupération des Pbs",
                                Message = "215– Problème récupération des Pbs.Réessayez ou contactez votre référent.",
                                Interface = "Tâche planning selectionnée",
                                Code_ER = "0122"
                            };
                            await _iDeviceExceptionRepository.Insert(exception);
                            await ShowPopup("215– Anomalie dans l’affichage des PB. Veuillez contacter votre référent.", "Echec affichage PB", new Command(async () =>
                            {
                                await ClosePopups();
                            }));
                            // Returns before the final ClosePopups so the error popup stays open
                            // until its own command closes it.
                            return;
                        }
                    }
                    await ClosePopups();
            }
            catch (Exception exp)
            {

                var exception = new DeviceExceptionModel()
                {

                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme navigation à l'enregistrement tâche",
                    Explication = exp.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Planning des tâches ",
                    Code_ER = "0125"
                };
             

                await _iDeviceExceptionRepository.Insert(exception);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                {
                    await ClosePopups();

                }));
            }
        }
        /// <summary>
        /// Unlike OpenActionItem, this loads every PB record of the task, realised or not.
        /// </summary>
        public async void InfoPressed()
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                List<PbTacheModel> pbTaches = await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == currenttache.Id_tache);
                var tacheTravaux = new TacheTravauxModel()
                {
                    Tache = currenttache,
                    PbTaches = pbTaches
                };

                if (tacheTravaux != null)
                {
                    // currentTacheTravaux is set before navigation, and the same model instance is
                    // passed to FicheInfoView.
                    currentTacheTravaux = tacheTravaux;
                    await _iNavigationService.NavigateTo(new FicheInfoView(tacheTravaux));
                }
                await ClosePopups();
            }
            catch (Exception exp)
            {

                // Uses the same code 0125 and user message as the OpenActionItem failure, so only
                // Libelle distinguishes the two stored records.
                var exception = new DeviceExceptionModel()
                {

                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme affichage Fiche Info",
                    Explication = exp.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent.",
                    Interface = "Planning des tâches ",
                    Code_ER = "0125"
                };


                await _iDeviceExceptionRepository.Insert(exception);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                {
                    await ClosePopups();

                }));
            }
            return;
        }
    }
}
