/*
 * Shows a sorted list of photos and plans for the current task and lets the user select and delete
 * some of them. The list comes in through the "PhotosListViewLoaded" message, and Init sorts it
 * and gives each row alternating colours by group. Checkbox changes arrive as
 * "IsCheckedPhotoUpdated" messages, which switch the delete and cancel button colours. That colour
 * then gates the confirm popup. A confirmed delete removes each checked row from the list, its
 * repository record and its file, lowers the counters on the owning actions row, and logs one
 * DeviceExceptionModel for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using VELTAREX.Services;
using VELTAREX.Repositories;
using VELTAREX.Models;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Essentials;
using VELTAREX.Messages;

namespace VELTAREX.ViewModels
{
    public class PhotosListViewModel : BaseViewModel
    {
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

        private ObservableCollection<PhotoPlanModel> _listphoto;
        public ObservableCollection<PhotoPlanModel> Listphoto
        {
            get { return _listphoto; }
            set
            {
                _listphoto = value;
                OnPropertyChanged("Listphoto");
            }
        }
        private string _btnSuppColor;
        public string BtnSuppColor
        {
            get { return _btnSuppColor; }
            set
            {
                _btnSuppColor = value;
                OnPropertyChanged("BtnSuppColor");
            }
        }

        private string _btnAnnuleColor;
        public string BtnAnnuleColor
        {
            get { return _btnAnnuleColor; }
            set
            {
                _btnAnnuleColor = value;
                OnPropertyChanged("BtnAnnuleColor");
            }
        }

        private string _colorrow;
        public string ColorRow
        {
            get { return _colorrow; }
            set
            {
                _colorrow = value;
                OnPropertyChanged("ColorRow");
            }
        }

        private string _coloricon;
        public string Coloricon
        {
            get { return _coloricon; }
            set
            {
                _coloricon = value;
                OnPropertyChanged("Coloricon");
            }
        }

        public ICommand TapCommand { get; set; }
        public ICommand TapImageCommand { get; set; }
        public ICommand DeleteCommand { get; set; }
        public ICommand CancelCommand { get; set; }

        public PhotosListViewModel(
            INavigationService _iNavigationService,
            IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
            IRepository<ActionPhotoModel> _iActionPhotoRepository,
            IRepository<ActionPlanModel> _iActionPlanRepository,
            IRepository<AppointmentSql> _iActionsRepository,
            IVELTAREXService _iVELTAREXService)
        {
            this._iNavigationService = _iNavigationService;
            this._iVELTAREXService = _iVELTAREXService;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iActionPlanRepository = _iActionPlanRepository;
            this._iActionsRepository = _iActionsRepository;

            TapCommand = new Command(OnTapped);
            // Delete only opens a confirmation popup; the actual removal runs from that popup's
            // confirm command.
            DeleteCommand = new Xamarin.Forms.Command(async () => await ConfirmSuppressionAsync());
            CancelCommand = new Xamarin.Forms.Command(async () => await AnnuleDeletePhotos());
            TapImageCommand = new Command<PhotoPlanModel>(async (photoplan) => await DisplayPhotoAsync(photoplan));

            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;


            // Both subscriptions use this instance as subscriber, so Init and the button refresh
            // run only when the view posts these messages.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "PhotosListViewLoaded", m =>
            {
                Init(m.Data);
            });
            MessagingCenter.Subscribe<String>(this, "IsCheckedPhotoUpdated", m =>
            {
                IsCheckedPhotoChangedEvent(m);
            });
        }

        public void Init(object data)
        {
            // currenttache must already be set before the load message arrives, since Title is
            // read from it.
            Title = currenttache.Title;
            BtnAnnuleColor = "#BDBDBD";
            BtnSuppColor = "#BDBDBD";
            ResizeFile = new List<byte[]>();

            // Any other payload type leaves Listphoto as it was and gives no row colours.
            if (data is List<PhotoPlanModel>)
            {

                // Sorting by TypePhoto, then IdentifiantTechnique, then Unit keeps rows of the
                // same group next to each other, so alternating colours form visible bands.
                var listphoto = ((List<PhotoPlanModel>)data).OrderBy(x => x.TypePhoto).ThenBy(x => x.IdentifiantTechnique).ThenBy(x => x.Unit).ToList();
                Listphoto = new ObservableCollection<PhotoPlanModel>(listphoto);

                // Distinct works here because anonymous types compare by member values, so each
                // (TypePhoto, IdentifiantTechnique, Unit) triple appears once, in sorted order.
                var groups = Listphoto.Select(i => new { i.TypePhoto, i.IdentifiantTechnique, i.Unit }).Distinct().ToList();
                foreach (var photo in Listphoto)
                {
                    foreach (var p in groups)
                    {
                        // A group's index parity picks the colour pair: with groups 0, 1 and 2,
                        // group 0 gets row "#FFFFFF" and icon "#BBD2E1", group 1 the reverse, and
                        // group 2 matches group 0. The photo keeps only the pair of the group it
                        // matches.
                        ColorRow = (groups.IndexOf(p) % 2) == 0 ? "#FFFFFF" : "#BBD2E1";
                        Coloricon = (groups.IndexOf(p) % 2) == 0 ? "#BBD2E1" : "#FFFFFF";
                        if ((p.IdentifiantTechnique == photo.IdentifiantTechnique) && (p.TypePhoto == photo.TypePhoto) && (p.Unit == photo.Unit))
                        {
                            photo.Color = ColorRow;
                            photo.color = Coloricon;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checked items are collected first because DeleteListPhotosAsync removes them from
        /// Listphoto, and removing from a collection while enumerating it would throw.
        /// </summary>
        async Task DeletePhotosAsync()
        {
            List<PhotoPlanModel> itemsToDelete = new List<PhotoPlanModel>();

            foreach (var item in Listphoto)
            {
                if (item.IsChecked)
                {
                    itemsToDelete.Add(item);
                }
            }
            await DeleteListPhotosAsync(itemsToDelete);
        }

        async Task DeleteListPhotosAsync(List<PhotoPlanModel> itemsToDelete)
        {
            // The count is taken before the loop so the log text reports the number that was
            // requested.
            var nbItemsToDelete = itemsToDelete.Count;

            // With nothing to delete, no loading popup and no log entry are made, but the buttons
            // are still greyed and popups closed.
            if (nbItemsToDelete > 0)
            {
                await ShowLoadingPopup(String.Empty);
                foreach (var item in itemsToDelete)
                {
                    // Unit selects the repository. Items whose Unit is neither "Photos" nor
                    // "Plans" are skipped, yet they still count in nbItemsToDelete.
                    if (item.Unit.Equals("Photos"))
                    {
                        // The record is found by item.id. It is removed from the list and the
                        // database, the pending sync count drops by one, and its file is deleted
                        // by its stored name.
                        var photoToDelete = await _iActionPhotoRepository.Get(x => x.Id_photo == item.id);
                        Listphoto.Remove(item);
                        await _iActionPhotoRepository.Delete(photoToDelete);
                        ActionToSyncNumbers--;

                        DependencyService.Get<IFileManager>().DeleteFilename(photoToDelete.Nom_photo);
                        string recherche = string.Format("SELECT * FROM actions where Id_tache = {0}", photoToDelete.Id_tache_trav);
                        // The first actions row whose Id_tache equals the record's Id_tache_trav
                        // has its photo count lowered by one and is saved back.
                        var action = (await _iActionsRepository.ExecuteQuery(recherche)).FirstOrDefault();
                        action.ActionPhotoCount--;
                        await _iActionsRepository.Update(action);
                    }
                    else if (item.Unit.Equals("Plans"))
                    {
                        // Same steps as for photos, but through the plan repository, with the plan
                        // file name and ActionPlanCount.
                        var planToDelete = await _iActionPlanRepository.Get(x => x.Id_plan == item.id);
                        Listphoto.Remove(item);
                        await _iActionPlanRepository.Delete(planToDelete);
                        ActionToSyncNumbers--;

                        DependencyService.Get<IFileManager>().DeleteFilename(planToDelete.Nom_photo_plan);
                        string recherche = string.Format("SELECT * FROM actions where Id_tache = {0}", planToDelete.Id_tache_trav);
                        var action = (await _iActionsRepository.ExecuteQuery(recherche)).FirstOrDefault();
                        action.ActionPlanCount--;
                        await _iActionsRepository.Update(action);
                    }
                }

                // One log entry per batch, not per item, records the device, the user, the task
                // and how many items were deleted.
                var device_exception = new DeviceExceptionModel
                {
                    Id_tache_trav = currenttache.Id_tache,
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Photos supprimées",
                    Explication = "Suppression sur le telephone de " + nbItemsToDelete.ToString() + " photos",
                    Message = "201 - Confirmez-vous la suppression de la sélection",
                    Interface = "Fiche Info",
                    Code_ER = "0201"
                };

                await _iDeviceExceptionRepository.Insert(device_exception);
            }
        
            // Greying the delete button also disables ConfirmSuppressionAsync, which checks for
            // the blue colour.
            BtnSuppColor = "#BDBDBD";
            BtnAnnuleColor = "#BDBDBD";
            await ClosePopups();
        }

        async Task DisplayPhotoAsync(PhotoPlanModel photoPlanModel)
        {
            await ShowImagePopup(photoPlanModel.imageSource);
        }

        /// <summary>
        /// The message payload must parse as a bool, but its value is ignored; the button state is
        /// recomputed from IsChecked across the whole list.
        /// </summary>
        private void IsCheckedPhotoChangedEvent(string value)
        {
            bool isBoolean = bool.TryParse(value, out _);
            var checkedPhotos = Listphoto.Where(x => x.IsChecked == true).ToList();
            if (!isBoolean)
                return;

            // Any checked row turns delete blue and cancel orange; none turns both grey.
            if(checkedPhotos.Count() > 0 )
            {
                BtnSuppColor = "#58ACFA";
                BtnAnnuleColor = "#f0ad4e";
            }
            else
            {
                BtnSuppColor = "#BDBDBD";
                BtnAnnuleColor = "#BDBDBD";
            }

        }

        /// <summary>
        /// Guards against reentry: a call made while IsBusy is set returns at once without running
        /// its task. The finally block clears IsBusy even if the task throws.
        /// </summary>
        protected async Task RunIsBusyTaskAsync(Func<Task> awaitableTask)
        {
            if (IsBusy)
                return;

            IsBusy = true;
            try
            {
                await awaitableTask();
            }
            finally
            {
                IsBusy = false;
            }
        }

        async Task ConfirmSuppressionAsync()
        {
            // The button colour acts as the selection state, since only IsCheckedPhotoChangedEvent
            // sets "#58ACFA", and only while at least one row is checked.
            if (BtnSuppColor == "#58ACFA")
            {
                // Confirm runs the deletion under the busy guard, so a double tap cannot delete
                // twice. Cancel clears the selection.
                await ShowConfirmPopup("201 - Confirmez-vous la suppression de la sélection?", "Confirmation", "Confirmer", "Annuler",
                    new Command(async () => await RunIsBusyTaskAsync(async () => {
                        await DeletePhotosAsync();

                    })),
                    new Command(async () => await AnnuleDeletePhotos())
                );

            }
        }

        /// <summary>
        /// Unchecks every selected row and closes any open popup without deleting anything.
        /// </summary>
        async Task AnnuleDeletePhotos()
        {
            foreach (var item in Listphoto)
            {
                if (item.IsChecked)
                {
                    item.IsChecked = false;
                }
            }
            await ClosePopups();
        }

        /// <summary>
        /// async void matches Command's Action&lt;object&gt; signature. The catch makes sure popups
        /// are closed even if navigation fails.
        /// </summary>
        async void OnTapped(object s)
        {
            try
            {
                await ShowLoadingPopup(String.Empty);
                // "FicheInfoViewLoaded" is sent before the page is popped, so the previous screen
                // reloads its data as it becomes visible.
                MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages(), "FicheInfoViewLoaded");
                await Application.Current.MainPage.Navigation.PopAsync();
                await ClosePopups();
            }
            catch (Exception ex)
            {
                await ClosePopups();
            }
        }
    }
}
