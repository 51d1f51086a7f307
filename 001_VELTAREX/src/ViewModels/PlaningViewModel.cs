/*
 * Builds the planning calendar's appointment list from the shared actionsToValidate collection
 * each time a "PlaningViewLoaded" message arrives. Init first counts actions and pending sync
 * items. When there are no actions, it records a device exception, shows a popup and sends the
 * user home on OK. Otherwise each action becomes a coloured Appointment, and any action lasting
 * more than 24 hours is replaced by one slice per day, clipped to the 08:00–16:59:59.999 working
 * window. Tapping an appointment looks its action up again by Id_tache and stores it in
 * currenttache before opening the selected-action view.
 */
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Services;
using VELTAREX.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Xamarin.Essentials;

using VELTAREX.Resources;
using VELTAREX.Messages;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using System.Windows.Input;
using System.Collections.ObjectModel;
using DeviceInfo = Xamarin.Essentials.DeviceInfo;

namespace VELTAREX.ViewModels
{
    public class PlaningViewModel:BaseViewModel
    {
        private List<Appointment> _appointments;
        /// <summary>
        /// Raises change notification only when a different list instance is assigned, so edits
        /// inside the current list do not refresh the view; Init always assigns a new list.
        /// </summary>
        public List<Appointment> Appointments
        {
            get { return _appointments; }
            set
            {
                if (_appointments != value)
                {
                    _appointments = value;
                    OnPropertyChanged(nameof(Appointments));
                }
            }

        }

        public ICommand CalendarTappedCommand { get; set; }

        /// <summary>
        /// Palette used by Init; it is filled there, so it stays empty until Init gets past the
        /// no-actions check.
        /// </summary>
        IList<Color> colors = new List<Color>();
        public PlaningViewModel(IVELTAREXService _iVELTAREXService, INavigationService _iNavigationService,
            IRepository<UserModel> _iUserRepository,
            IRepository<AppointmentSql> _iActionsRepository,
            IRepository<ActionPhotoModel> _iActionPhotoRepository,
            IRepository<FichierMesureModel> _iFichierMesureRepository,
            IRepository<ActionPlanModel> _iActionPlanRepository,
            IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
            IRepository<ActionCommentModel> _iActionCommentRepository,
            IRepository<ActionEscaladeModel> _iActionEscaladeRepository)
        {
            this._iUserRepository = _iUserRepository;
            this._iVELTAREXService = _iVELTAREXService;
            this._iNavigationService = _iNavigationService;
            this._iActionsRepository = _iActionsRepository;
            this._iActionPlanRepository = _iActionPlanRepository;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iFichierMesureRepository = _iFichierMesureRepository;
            this._iActionCommentRepository = _iActionCommentRepository;
            this._iActionEscaladeRepository = _iActionEscaladeRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            _islogin = true;
            IsDrawerEnabled = true;
            // The tapped Appointment arrives as the command parameter for SelectActionItem.
            CalendarTappedCommand = new Command<Appointment>(SelectActionItem);

            // Init reruns on every PlaningViewLoaded message, so the list is rebuilt from current
            // data each time the view loads; this instance is the subscriber key.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "PlaningViewLoaded", async (m) =>
            {
                await Init();
            });
        }

        private async void SelectActionItem(Appointment obj)
        {
            // Looks the tapped slice up by Id_tache, so every slice of a split task leads to the
            // same action; SingleOrDefault gives null when nothing matches and throws if several
            // actions share the id.
            currenttache = actionsToValidate.Where(x => x.Id_tache == obj.Id_tache).SingleOrDefault();
            // currenttache is set before navigating, so it is already in place when the new view
            // opens.
            await _iNavigationService.NavigateTo(new ActionPlaningSelected());
        }

        public async System.Threading.Tasks.Task Init()
        {
            ActionNumbers = actionsToValidate.Count();
            // Sum of the six pending-sync queues: actions, photos, plans, escalations, comments
            // and measure files.
            ActionToSyncNumbers = BaseViewModel.actionsToSync.Count +
                                  BaseViewModel.actionsToSyncPhoto.Count +
                                  BaseViewModel.actionsToSyncPlan.Count +
                                  BaseViewModel.actionsToSyncEscalade.Count +
                                  BaseViewModel.actionsToSyncComment.Count +
                                  BaseViewModel.FichierMesureToSych.Count;

            //If there is no data on the database
            if (ActionNumbers == 0)
            {
                // An empty list still replaces any appointments shown by a previous load.
                Appointments = new List<Appointment>();

                DeviceExceptionModel deviceexeption = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = BaseViewModel.currentuserid,
                    Libelle = "Synchronisation ",
                    Explication = "Le user n'a pas des actions en cours",
                    Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                    Interface = "Planning des tâches",
                    Code_ER = "0139"
                };
                // The exception record is stored before the popup is shown.
                await _iDeviceExceptionRepository.Insert(deviceexeption);

                await ShowPopup(AppResources.msg103, "Synchronisation", new Command(() =>
                {
                    OkPressedhome();
                }));
                // Stops here so the calendar build below never runs on an empty set.
                return;
            }

            try
            {
                //If there is some tache on the local database
                var actions = new ObservableCollection<AppointmentSql>(actionsToValidate);
                // Four colours; an action's position modulo 4 picks one, so the fifth action
                // reuses the first colour.
                colors = new List<Color>() { Color.FromHex("0cb1b3"), Color.FromHex("f8a727"), Color.FromHex("b0c929"), Color.FromHex("336797") };
                // Sized from ActionNumbers, which was counted from the same actionsToValidate
                // collection as actions, giving one index per action.
                var arrayofIndexColor = GenerateArrayofIndexColor();

                var listTaches = actions.Select((item, i) => new Appointment
                {
                    Color = colors.ElementAt(arrayofIndexColor.ElementAt(i)),
                    Title = item.Title,
                    StartDate = item.StartDate,
                    EndDate = item.EndDate,
                    IsManyDay = IsManyDays(item.StartDate, item.EndDate),
                    Id_tache = item.Id_tache,
                    Statut_tache = item.Statut_tache,
                    Id_chef_equipe = item.Id_chef_equipe,
                    Id_user_device = item.Id_user_device,
                    IsPlaning = true
                }).ToList();

                List<Appointment> listTachesToAdd = new List<Appointment>();
                // Example: a task from Monday 10:00 to Wednesday 12:00 lasts 50 hours and is split
                // into Monday 10:00–16:59:59.999, Tuesday 08:00–16:59:59.999 and Wednesday
                // 08:00–12:00, each keeping the parent's colour and ids.
                listTaches.Where(item => item.IsManyDay).ToList()
                    .ForEach((item) =>
                    {
                        var endDateTache = item.EndDate;
                        var startDate = item.StartDate;
                        // The first slice runs from the task's own start to the end of that day's
                        // working window.
                        var endDate = EndOfDay(item.StartDate);
                        int resultCompare = DateTime.Compare(endDate, endDateTache);
                        // The slice is added at the top of the loop only while that day's end is
                        // still before the task end. The last slice is added inside the if, once
                        // the next day's end goes past the task end, and that also ends the loop.
                        // A slice that would end before it starts (a task starting after 16:59,
                        // or ending at 17:00 or later on its last day) is not added.
                        while (resultCompare < 0)
                        {
                            if (startDate < endDate)
                            {
                                listTachesToAdd
                                    .Add(CreateNewAppointment(item, startDate,
                                    MinTwoDate(endDate, endDateTache)));
                            }

                            // Later slices start at 08:00 on the next calendar day.
                            startDate = StartOfDay(startDate.AddDays(1));
                            endDate = EndOfDay(startDate);
                            resultCompare = DateTime.Compare(endDate, endDateTache);
                            if (resultCompare > 0 && startDate < endDateTache)
                            {
                                listTachesToAdd.Add(CreateNewAppointment(item, startDate,
                                MinTwoDate(endDate, endDateTache)));
                            }
                        }
                    });

                // Tasks of 24 hours or less are kept whole, even if they cross midnight; multi-day
                // originals are dropped and only their slices are shown.
                var list = listTaches.Where(item => !item.IsManyDay).ToList();
                list.AddRange(listTachesToAdd);

                // A single assignment, so the view gets one change notification for the finished
                // list.
                Appointments = list;
            }
            catch (Exception e)
            {
                // Any failure in the build is logged with the full exception text, and
                // Appointments keeps its previous value.
                DeviceExceptionModel deviceexeption = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = BaseViewModel.currentuserid,
                    Libelle = "Probléme affichage planing",
                    Explication = e.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Planning des tâches ",
                    Code_ER = "0125",
                };
                await _iDeviceExceptionRepository.Insert(deviceexeption);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command( async() =>
                {
                    // OK only closes the popup and stays on the planning view.
                    await ClosePopups();
                }));
            }
        }


        /// <summary>
        /// Runs when OK is pressed on the no-actions popup.
        /// </summary>
        private async void OkPressedhome()
        {
            await _iNavigationService.NavigateTo(new HomeView());
        }

        /// <summary>
        /// True only for spans strictly longer than 24 hours; a span of exactly 24 hours counts as
        /// one day.
        /// </summary>
        private bool IsManyDays(DateTime startDate, DateTime endDate)
        {
            return (endDate - startDate).TotalDays > 1;
        }

        /// <summary>
        /// Last instant of the working window, 16:59:59.999 on the given date; the time part of the
        /// input is discarded.
        /// </summary>
        public DateTime EndOfDay(DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, 16, 59, 59, 999);
        }

        /// <summary>
        /// The working window opens at 08:00 on the given date.
        /// </summary>
        public DateTime StartOfDay(DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, 8, 0, 0, 0);
        }

        /// <summary>
        /// Returns the earlier of the two; on a tie it returns the second argument, which is the
        /// same instant.
        /// </summary>
        public DateTime MinTwoDate(DateTime startDate, DateTime endDate)
        {
            if (DateTime.Compare(startDate, endDate) < 0)
            {
                return startDate;
            }
            else
            {
                return endDate;
            }
        }

        private Color ConvertStringToClor(string colorString)
        {
           // Parses the text with the Xamarin.Forms ColorTypeConverter using the invariant
           // culture.
           return (Color)new ColorTypeConverter().ConvertFromInvariantString(colorString);           
        }

        /// <summary>
        /// Yields 0,1,2,3,0,1,… with one entry per action; for 6 actions it is [0,1,2,3,0,1].
        /// </summary>
        private List<int> GenerateArrayofIndexColor()
        {
            List<int> arrayofIndexColor = new List<int>();
            for (int i = 0; i < ActionNumbers; i++)
            {
                arrayofIndexColor.Add(i % 4);
            }
            return arrayofIndexColor;
        }

        /// <summary>
        /// Copies every field of the parent task except the dates and IsManyDay, so a slice is
        /// never split again and shares its Id_tache with its sibling slices.
        /// </summary>
        private Appointment CreateNewAppointment(Appointment item, DateTime startDate, DateTime endDate)
        {
            return new Appointment
            {
                Color = item.Color,
                Title = item.Title,
                StartDate = startDate,
                EndDate = endDate,
                IsManyDay = false,
                Id_tache = item.Id_tache,
                Statut_tache = item.Statut_tache,
                Id_chef_equipe = item.Id_chef_equipe,
                Id_user_device = item.Id_user_device,
                IsPlaning = true
            };
        }
    }
}
