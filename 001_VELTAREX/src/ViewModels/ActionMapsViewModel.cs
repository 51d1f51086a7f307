/*
 * Shows the tasks waiting for validation as pins on a map and fills a detail panel when a pin is
 * tapped. Two MessagingCenter subscriptions drive it. MapViewLoaded runs Init, which checks
 * location permission, keeps only tasks with a full address and geocodes them into Locations.
 * PinClicked looks the tapped pin up in Locations and copies that task's fields into the bound
 * properties. Each failure path stores a DeviceExceptionModel through the exception repository,
 * then shows a popup whose command either closes popups or, when permission is refused, returns to
 * the actions list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using VELTAREX.Messages;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Utils;
using VELTAREX.Views;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Command = Xamarin.Forms.Command;
using Location = VELTAREX.Models.Location;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Each property raises OnPropertyChanged with its own name so the map page's bindings refresh,
    /// and IsVisibleFiche decides whether the detail panel is shown.
    /// </summary>
    public class ActionMapsViewModel : BaseViewModel
    {
        readonly string TAG = "ActionMapsViewModel";

        /// <summary>
        /// Both handlers are registered during construction, so this instance must exist before the
        /// view posts MapViewLoaded or PinClicked. The pin handler expects the message's Data to be
        /// a Pin, and anything else reaches Pin_Clicked as null through the as cast.
        /// </summary>
        public ActionMapsViewModel(IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,INavigationService _iNavigationService)
        {
            _islogin = true;
            IsDrawerEnabled = true;
            IsVisibleFiche = false;
            this._iNavigationService = _iNavigationService;     
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;                              
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, MessagesNames.MapViewLoaded, async (m) =>
            {
                await Init();
            });
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, MessagesNames.PinClicked, async (m) =>
            {
                await Pin_Clicked(m.Data as Pin);
            });
        }
        /// <summary>
        /// Becomes true only when a tapped pin matches a stored Location, and Init resets it to
        /// false on every map load.
        /// </summary>
        public bool IsVisibleFiche
        {
            get { return isVisibleFiche; }
            set
            {
                isVisibleFiche = value;
                OnPropertyChanged("IsVisibleFiche");
            }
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
        /// <summary>
        /// This is the backing field of Nom_rgt, not of IDRGT, which reads and writes _id_rgt
        /// declared further down.
        /// </summary>
        private string _nom_rgt;
        public string IDRGT
        {
            get { return _id_rgt; }
            set
            {
                _id_rgt = value;
                OnPropertyChanged("IDRGT");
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
        private string _localite;
        public string Localite
        {
            get { return _localite; }
            set
            {
                _localite = value;
                OnPropertyChanged("Localite");
            }
        }

        private string _adresse;
        public string Adresse
        {
            get { return _adresse; }
            set
            {
                _adresse = value;
                OnPropertyChanged("Adresse");
            }
        }

        private string _id_rgt;
        private bool isVisibleFiche;



        /// <summary>
        /// A new collection is assigned each time a non-empty task list is geocoded, so the map
        /// binding receives a new Locations instance rather than a cleared one.
        /// </summary>
        private ObservableCollection<Location> _locations;
        public ObservableCollection<Location> Locations
        {

            get { return _locations; }
            set
            {
                _locations = value;
                OnPropertyChanged("Locations");
            }
        }
        public ICommand ScreenMapCommand { get; set; }
        [Obsolete]
        public async Task Init()
        {
            // The panel is hidden before reloading so that details from the previous load are not
            // shown over the new pins.
            IsVisibleFiche = false;
            await GetPinsLatLng();
        }


        /// <summary>
        /// Each task is geocoded from "{Adresse} {CodeInsee} " (note the trailing space), and a
        /// Location is added holding a Pin at the first returned position plus the fields the
        /// detail panel reads. With an empty sequence the method only closes popups and keeps the
        /// previous Locations. When no address resolves, Locations ends up empty and MapDataLoaded
        /// is never sent.
        /// </summary>
        public async System.Threading.Tasks.Task TâcheAffiched(IEnumerable<AppointmentSql> taches)
        {
            // Count() enumerates the sequence once and the foreach enumerates it again. Because
            // the caller passes a deferred Where query, both passes re-filter actionsToValidate.
            if (taches.Count() > 0)
            {
                Locations = new ObservableCollection<Location>();
                var geocoder = new Geocoder();
                foreach (var tache in taches)
                {
                    var address = string.Format("{0} {1} ", tache.Adresse, tache.CodeInsee);
                    var positions = await geocoder.GetPositionsForAddressAsync(address);
                    // An address the geocoder cannot place gets no pin.
                    if (!positions.Any())
                    {
                        await ClosePopups();
                        continue;
                    }

                    Locations.Add(new Location()
                    {
                        Marker = new Pin
                        {
                            Position = positions.FirstOrDefault(),
                            Label = tache.Title
                        },
                        Id_tache=tache.Id_tache,
                        ID_RGT=tache.ID_RGT,
                        Title=tache.Title,
                        Nom_rgt=tache.Nom_rgt,
                        Detail=tache.Detail,
                        Adresse=tache.Adresse,                       
                        Departement=tache.Departement,
                        Localite=tache.Localite
                        
                    });
                    // After every added pin, popups are closed and MapDataLoaded is sent with the
                    // first Location's position, not the one just added. With three resolved tasks
                    // the same position is therefore sent three times.
                    await ClosePopups();
                    MessagingCenter.Send(new ViewsLoadedMessages()
                    {
                        Data = Locations.FirstOrDefault().Marker.Position
                    }, MessagesNames.MapDataLoaded);
                }
            }
            else
            {
                await ClosePopups();
            }
        }

        #region Private methods  
        /// <summary>
        /// Get List of Location model along with MapPin  
        /// </summary>
        /// <returns></returns>
        [Obsolete]
        private async System.Threading.Tasks.Task GetPinsLatLng()
        {
            // The loading popup stays up until TâcheAffiched closes it or a failure popup follows.
            // Any exception from the permission check, geocoding or the repository lands in the
            // catch and is logged as code 0120.
            try
            {
                await ShowLoadingPopup(string.Empty);
                // Waits three seconds after the loading popup appears before checking permission.
                await Task.Delay(3000);
                if (await PermissionsUtils.CheckPermissions(Permission.Location))
                {
                    var locator = CrossGeolocator.Current;
                    // DesiredAccuracy is given in meters. The IsGeolocationEnabled value is read
                    // and discarded, so a disabled location service does not change the flow here.
                    locator.DesiredAccuracy = 50;
                    _ = locator.IsGeolocationEnabled;
                            // Only tasks with both Adresse and CodeInsee are kept. The query is
                            // deferred, so it is evaluated when TâcheAffiched enumerates it, which
                            // on the popup path is when the user confirms.
                            var taches = actionsToValidate.Where(t => string.IsNullOrEmpty(t.Adresse) == false && string.IsNullOrEmpty(t.CodeInsee)==false);

                        // If even one task lacks either field, an exception record is stored and
                        // the user must confirm the popup before the complete tasks are shown. For
                        // example, five tasks with one missing CodeInsee give four pins after
                        // confirmation.
                        if (actionsToValidate.Where(t => string.IsNullOrEmpty(t.Adresse) == true || string.IsNullOrEmpty(t.CodeInsee) == true).Count() > 0)
                        {
                      
                          var exception = new DeviceExceptionModel()
                            {
                              
                                Date_exception = DateTime.Now,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Id_user = currentuserid,
                                Libelle = "Echec identification position",
                                Explication = "Position non identifiée",
                                Message = "121 – Position non identifiée. Veuillez réessayer.",
                                Interface = "Affichage Map",
                                Code_ER = "0119"
                            };
                            await _iDeviceExceptionRepository.Insert(exception);

                            await ShowPopup("121 – Au moins une tache avec une position non identifiée. Veuillez réessayer.", "Non identification position", new Command(async () =>
                            {
                                await TâcheAffiched(taches);
                            }));
                        }
                        else
                        {
                            await TâcheAffiched(taches);
                        }
                }
                else
                {
                    // A refused location permission is logged, and the popup's command leaves the
                    // map for the actions list through CloseGpsPopups.
                    var exception = new DeviceExceptionModel()
                    {

                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Problème accès GPS",
                        Explication = "Permission GPS non activé",
                        Message = "108-VELTAREX Device n'a pas le droit d'accéder au GPS. Mettez à jour vos paramètres",
                        Interface = "Affichage Map",
                        Code_ER = "0144"
                    };
                 

                    await _iDeviceExceptionRepository.Insert(exception);

                    await ShowPopup(Resources.AppResources.msg108, "Problème accès GPS", new Command(async () =>
                    {
                        await CloseGpsPopups();
                    }));
                }
               
               
            }
            catch (Exception exp)
            {
                // Explication stores the full exception text, while the user sees only the generic
                // message.
                var exception = new DeviceExceptionModel()
                {

                  
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec affichage carte",
                    Explication = exp.ToString(),
                    Message = "111 – L’affichage de la carte est temporairement indisponible, merci de réessayer ultérieurement. Si le non affichage persiste, veuillez éteindre et rallumer le téléphone.",
                    Interface = "Affichage Map",
                    Code_ER = "0120"
                };

                     await _iDeviceExceptionRepository.Insert(exception);

                    await ShowPopup("111 – L’affichage de la carte est temporairement indisponible, merci de réessayer ultérieurement. Si le non affichage persiste, veuillez éteindre et rallumer le téléphone.", "Echec affichage carte", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
               
            }

            return ;
          
        }
        /// <summary>
        /// Closes popups first and then navigates to the actions list. Only the permission-refused
        /// popup uses it.
        /// </summary>
        private  async System.Threading.Tasks.Task CloseGpsPopups()
        {
            await ClosePopups();
            await _iNavigationService.NavigateTo(new ActionsListView());
        }
        /// <summary>
        /// Finds the Location whose Marker compares equal to the tapped pin under ==. If no
        /// Location matches, the panel's fields and visibility stay as they were. If Locations is
        /// still null, Where throws and the catch logs code 0121.
        /// </summary>
        public async System.Threading.Tasks.Task Pin_Clicked(Pin pin)
        {

           
            try
            {
                Location location = Locations.Where(x => x.Marker == pin).FirstOrDefault();
                if (location != null)
                {
                    Localite = location.Localite;
                    Adresse = location.Adresse;
                    IDRGT = location.ID_RGT;
                    Nom_rgt = location.Nom_rgt;
                    IsVisibleFiche = true;
                }
            }
            catch (Exception exp)
            {
                var exception = new DeviceExceptionModel()
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec affichage info",
                    Explication = exp.ToString(),
                    Message = "122 – Non affichage des infos de la tâche. Veuillez réessayer.",
                    Interface = "Affichage Map",
                    Code_ER = "0121"
                };
              

                await _iDeviceExceptionRepository.Insert(exception);

                await ShowPopup("122 – Non affichage des infos de la tâche. Veuillez réessayer.", "Echec affichage info", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        #endregion

 



    }
}
