/*
 * Drives the device's sign-in and its startup synchronisation. Login validates the form, checks
 * connectivity and the client name, asks the server with GetUserByLogin, and then branches on the
 * returned MsgId. InitLoginViewModel runs when the login view reports itself loaded. It resumes a
 * stored user, routes on that user's Statut, and usually ends in VerifVersionAndSynchro, which
 * leads to SynchroTaches. The sync chain shares the counter ActionToSyncNumbers and the lists
 * tacheConflits, tachesAnnulees and listActionsAnnulees, which the popup chains consume one item
 * per popup. Almost every failure is first stored as a DeviceExceptionModel and then shown as a
 * popup, and SychDeviceException later uploads the stored records.
 */
using VELTAREX.Models;
using VELTAREX.Resources;
using VELTAREX.Services;
using VELTAREX.Repositories;
using VELTAREX.Messages;
using VELTAREX.Utils;
using VELTAREX.Views;
using Plugin.Connectivity;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Net;
using System.Linq;
using VELTAREX.Exceptions;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Rg.Plugins.Popup.Extensions;
using static Xamarin.Forms.Application;

namespace VELTAREX.ViewModels
{
    public class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing field of PasswordText. Login passes this text to Config.Instance.SetUrl and
        /// stores it as the local user's Password, and InitLoginViewModel feeds it back into SetUrl
        /// on the next start.
        /// </summary>
        private string _passwordText;
        /// <summary>
        /// Backing field of LoginText. The text is sent as the login to GetUserByLogin and also
        /// forms the first part of the cle value built in Login.
        /// </summary>
        private string _loginText;
        /// <summary>
        /// Backing field of IsLoading. It is set to true when InitLoginViewModel starts, and the
        /// last statement of that method is the only reset in this class.
        /// </summary>
        private Boolean _isLoading;
        /// <summary>
        /// Filled by SyncCustomActions with one entry for each task whose server reply has Statut 1
        /// to 4. ShowPopConflitTaches removes one entry per popup until the list is empty.
        /// </summary>
        private List<TacheConflitModel> tacheConflits;
        /// <summary>
        /// Rebuilt by VerifIfTacheAnnule on each call, holding the already synced tasks that the
        /// server reports with Statut 4. ShowPopAnnulTaches drains it one popup at a time.
        /// </summary>
        private List<TacheConflitModel> tachesAnnulees;
        /// <summary>
        /// Rebuilt by CheckAnnulAfterSync from the server's cancelled actions that match a locally
        /// stored task. ShowMsgAnnulation drains it one popup at a time.
        /// </summary>
        private List<AppointmentSql> listActionsAnnulees;
        /// <summary>
        /// Reassigned in GetRealizedTaches for each downloaded task, so after the loop it holds the
        /// problem rows of the last task in the server result.
        /// </summary>
        private List<PbTacheModel> listOfPbs;
        /// <summary>
        /// Like listOfPbs, but for device problem rows. It is replaced only when a downloaded task
        /// carries at least one such row.
        /// </summary>
        private List<PbTacheDeviceModel> listOfPbsDevice;

        #region Properties

        /// <summary>
        /// Bound to the login entry. Each set raises PropertyChanged, even when the value is
        /// unchanged.
        /// </summary>
        public string LoginText
        {
            get { return _loginText; }
            set
            {
                _loginText = value;
                OnPropertyChanged("LoginText");
            }
        }

        public string PasswordText
        {
            get { return _passwordText; }
            set
            {
                _passwordText = value;
                OnPropertyChanged("PasswordText");
            }
        }

        /// <summary>
        /// Bound by the view so it can show progress while InitLoginViewModel inspects the stored
        /// user.
        /// </summary>
        public Boolean IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        /// <summary>
        /// Assigned once in the constructor. Its body runs Login inside RunIsBusyTaskAsync, so a
        /// second tap made while a login is still being awaited is ignored.
        /// </summary>
        public ICommand LoginCommand { get; private set; }
        /// <summary>
        /// The CanExecute predicate of ConfirmPressedCommand reads this flag. Nothing in this class
        /// changes it, so that command stays enabled.
        /// </summary>
        private Boolean canExecute = true;

        #endregion

        /// <summary>
        /// Receives the user, task, problem, photo, plan, measure, comment, escalation and
        /// device-exception repositories plus the service and navigation abstractions, and keeps
        /// them for the whole login and sync flow. No work beyond wiring happens here: the
        /// stored-user check waits for the "LoginViewLoaded" message.
        /// </summary>
        public LoginViewModel(
            IRepository<UserModel> _iUserRepository,
            IVELTAREXService _iVELTAREXService,
            INavigationService _iNavigationService,
              IRepository<AppointmentSql> _iActionsRepository,
            IRepository<PbTacheModel> _iActionPbRepository,
           IRepository<ActionPhotoModel> _iActionPhotoRepository,
           IRepository<ActionPlanModel> _iActionPlanRepository,
          IRepository<ProbPhotoModel> _iProbPhotoRepository,
          IRepository<ProbMesureModel> _iProbMesureRepository,
          IRepository<PbTacheDeviceModel> _iActionPbDeviceRepository,
          IRepository<FichierMesureModel> _iFichierMesureRepository,
           IRepository<DeviceExceptionModel> _iDeviceExceptionRepository,
            IRepository<ActionCommentModel> _iActionCommentRepository,
         IRepository<ActionEscaladeModel> _iActionEscaladeRepository)
        {
            // _islogin stays false until InitLoginViewModel finds a stored user. The drawer flags
            // keep the side menu closed and disabled on the login screen.
            _islogin = false;
            IsDrawerOpen = false;
            IsDrawerEnabled = false;
            this._iUserRepository = _iUserRepository;
            this._iVELTAREXService = _iVELTAREXService;

            this._iProbPhotoRepository = _iProbPhotoRepository;
            this._iProbMesureRepository = _iProbMesureRepository;
            this._iDeviceExceptionRepository = _iDeviceExceptionRepository;
            this._iNavigationService = _iNavigationService;
            this._iActionsRepository = _iActionsRepository;
            this._iActionPbRepository = _iActionPbRepository;
            this._iActionPlanRepository = _iActionPlanRepository;
            this._iFichierMesureRepository = _iFichierMesureRepository;
            this._iActionPhotoRepository = _iActionPhotoRepository;
            this._iActionCommentRepository = _iActionCommentRepository;
            this._iActionPbDeviceRepository = _iActionPbDeviceRepository;
            this._iActionEscaladeRepository = _iActionEscaladeRepository;

            // The command wraps Login in RunIsBusyTaskAsync, so an exception from Login still
            // resets IsBusy in the finally block before it propagates.
            LoginCommand = new Command(async () =>
            {
                await RunIsBusyTaskAsync(async () =>
                {
                    await Login();
                });
            });

            // Each LoginViewModel instance subscribes itself to "LoginViewLoaded". The handler
            // runs InitLoginViewModel again every time that message is sent, so the startup checks
            // repeat on each load of the login view.
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "LoginViewLoaded", async (m) =>
            {
                await InitLoginViewModel();
            });

            // Invokes ConfirmChoicePopupA with null login and cle. That method only acts on a
            // checked choice with id 1 or 2, and it then passes these nulls to GetUserByLogin.
            ConfirmPressedCommand = new Command(async () => await ConfirmChoicePopupA(null, null), () => canExecute);


        }

        /// <summary>
        /// Tests run in a fixed order: network, empty login, empty password, client name, then the
        /// server answer. The first one that fails stores a DeviceExceptionModel and shows its
        /// popup, so at most one rejection popup comes from a single call. Only the successful
        /// MsgId paths store a local user or start the task download.
        /// </summary>
        private async Task Login()
        {
            // The loading popup goes up before any check. Every branch below replaces it with its
            // own ShowPopup, except a MsgId that no branch handles.
            await ShowLoadingPopup(string.Empty);
            string OldClientName;
            // Connectivity is tested before the fields, so with no network even an empty login
            // produces message 104 with code "0142".
            if (!CrossConnectivity.Current.IsConnected)
            {
                DeviceExceptionModel devicemsg104 = new DeviceExceptionModel
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Transmission DATA",
                    Explication = "connexion DATA n’a pas aboutie",
                    Message = "104 – Votre connexion DATA n’a pas aboutie. Vérifiez votre connexion au réseau DATA et relancez votre demande.",
                    Interface = "Identification",
                    Code_ER = "0142"
                };

                await _iDeviceExceptionRepository.Insert(devicemsg104);

                await ShowPopup(AppResources.msg104, "Transmission DATA", new Command(async () =>
                {
                    await ClosePopups();
                }));

            }
            else
            {
                // Only null or empty text is rejected here. A login made of spaces passes on to
                // the server lookup.
                if (LoginText == string.Empty || LoginText == null)
                {
                    DeviceExceptionModel devicemsg102 = new DeviceExceptionModel
                    {
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Date_exception = DateTime.Now,
                        Id_user = currentuserid,
                        Libelle = "Echec identification user",
                        Explication = "User non trouvé",
                        Message = "102 – Un problème est survenu lors de l’activation de votre VELTAREX. Contacter votre référent en indiquant vos Nom Prénom et Login.",
                        Interface = "Identification",
                        Code_ER = "0136"
                    };

                    await _iDeviceExceptionRepository.Insert(devicemsg102);

                    await ShowPopup(AppResources.msg102, "Identification refusée", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }
                else if (PasswordText == string.Empty || PasswordText == null)
                {
                    // Same check for the password. A missing password is recorded as a wrong
                    // activation key with code "0143" and message 101.
                    DeviceExceptionModel device101 = new DeviceExceptionModel
                    {
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Date_exception = DateTime.Now,
                        Id_user = currentuserid,
                        Libelle = "Identification refusé",
                        Explication = "Clé d'activation incorrecte",
                        Message = "101 – Vérifiez votre clé d’activation et relancez votre demande.",
                        Interface = "Identification",
                        Code_ER = "0143"
                    };


                    await _iDeviceExceptionRepository.Insert(device101);

                    await ShowPopup(AppResources.msg101, "Problème d’activation", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }
                else
                {
                    // cle is the login, an underscore and the current local time as text from
                    // DateTime.ToString, so with login "abc" it is "abc_" followed by that time
                    // text. It is sent to GetUserByLogin and passed on to the confirmation popups.
                    var cle = LoginText + "_" + DateTime.Now.ToString();
                    // SetUrl receives the typed password before any comparison. ClientName is read
                    // on the next line from the same shared Config instance, so the comparison
                    // uses whatever state SetUrl left there.
                    Config.Instance.SetUrl(PasswordText);
                    // The client name previously saved in the app settings, compared below with
                    // the one now held by Config.Instance.
                    OldClientName = Helpers.Settings.GeneralSettingsClientName;

                    // A difference between the two client names rejects the login before any
                    // server call. It is recorded with code "0137" and shown as message 102.
                    if (!Config.Instance.ClientName.Equals(OldClientName))
                    {
                        DeviceExceptionModel device102 = new DeviceExceptionModel
                        {
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Date_exception = DateTime.Now,
                            Id_user = currentuserid,
                            Libelle = "Echec identification user",
                            Explication = "Clé d'activation ne correspond pas au nom de client",
                            Message = "102 – Un problème est survenu lors de l’activation de votre VELTAREX. Contacter votre référent en indiquant vos Nom Prénom et Login.",
                            Interface = "Identification",
                            Code_ER = "0137"
                        };

                        await _iDeviceExceptionRepository.Insert(device102);

                        await ShowPopup(AppResources.msg102, "Identification refusée", new Command(async () =>
                        {
                            await ClosePopups();
                        }));

                    }
                    else
                    {
                        try
                        {
                            // The third argument 0 marks the first lookup. The confirmation
                            // methods later call the same service with the id of the option the
                            // user checked.
                            UserModel user = await _iVELTAREXService.GetUserByLogin(LoginText, cle, 0);

                            // MsgId is compared with 0, -1, 4, 5, 1, 2 and 7 in that order. Both 0
                            // and -1 are treated as an unknown user with code "0136". Any other
                            // value matches no branch, and Login ends with only the loading popup
                            // shown.
                            if (user.MsgId == 0 || user.MsgId == -1)
                            {
                                DeviceExceptionModel device102 = new DeviceExceptionModel
                                {
                                    Marque = DeviceInfo.Name,
                                    Version_android = DeviceInfo.VersionString,
                                    Date_exception = DateTime.Now,
                                    Id_user = currentuserid,
                                    Libelle = "Echec identification user",
                                    Explication = "User non trouvé",
                                    Message = "102 – Un problème est survenu lors de l’activation de votre VELTAREX. Contacter votre référent en indiquant vos Nom Prénom et Login.",
                                    Interface = "Identification",
                                    Code_ER = "0136"
                                };


                                await _iDeviceExceptionRepository.Insert(device102);

                                await ShowPopup(AppResources.msg102, "Identification refusée", new Command(async () =>
                                {
                                    await ClosePopups();
                                }));
                            }


                            else if (user.MsgId == 4)
                            {

                                // MsgId 4 stores no local user. It writes a server history entry
                                // with action code "0206" through AddHisto and then shows msg126.
                                await AddHisto(user, "0206");

                                await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                                {
                                    await ClosePopups();
                                }));

                            }

                            else if (user.MsgId == 5)
                            {
                                // MsgId 5 follows the same path as 4, but with action code "0207"
                                // and message msg127.
                                await AddHisto(user, "0207");

                                await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                                {
                                    await ClosePopups();
                                }));
                            }

                            else if (user.MsgId == 1)
                            {
                                // MsgId 1 is the direct-acceptance path. Its own try keeps a local
                                // insert failure under code "0125" instead of the outer "0135".
                                try
                                {
                                    // The local user copies the server's id, login, status,
                                    // activation date and device id, and keeps the typed password
                                    // so InitLoginViewModel can call SetUrl with it on later
                                    // starts.
                                    var usertoinsert = new UserModel
                                    {
                                        Id_user = user.Id_user,
                                        Cle_activation = cle,
                                        Login = user.Login,
                                        Is_login = true,
                                        Statut = user.Statut,
                                        Password = PasswordText,
                                        Date_activation = user.Date_activation,
                                        Id_device = user.Id_device,
                                    };

                                    // The shared current-user fields are set before the insert,
                                    // because the later sync and logging code reads them rather
                                    // than the stored row.
                                    currentuserid = user.Id_user;
                                    curentcleActiv = user.Cle_activation;
                                    curentlogin = user.Login;
                                    // The initializer put cle into Cle_activation, but this line
                                    // replaces it with the server's Cle_activation, so the stored
                                    // row and curentcleActiv hold the server value.
                                    usertoinsert.Cle_activation = curentcleActiv;
                                    curentstatut = user.Statut;

                                    // Setting canSynchronize to false makes
                                    // VerifyIfUpdateAvailable skip SynchronisationFromHomePage in
                                    // this session, because the tasks are downloaded fresh by
                                    // GetTaches instead.
                                    canSynchronize = false;
                                    await _iUserRepository.Insert(usertoinsert);
                                    // Tasks are not fetched until the user presses OK on msg315.
                                    // OkPressed then closes the popups and runs GetTaches with the
                                    // user just inserted.
                                    await ShowPopup(AppResources.msg315, "Identification user", new Command(() =>
                                    {
                                        OkPressed(usertoinsert);
                                    }));
                                }

                                catch (Exception ex)
                                {
                                    // An exception while building or inserting the user is stored
                                    // with its full text and code "0125", and message 124 is
                                    // shown.
                                    DeviceExceptionModel device = new DeviceExceptionModel
                                    {
                                        Date_exception = DateTime.Now,
                                        Marque = DeviceInfo.Name,
                                        Version_android = DeviceInfo.VersionString,
                                        Id_user = currentuserid,
                                        Libelle = "Probléme Insertion user ",
                                        Explication = ex.ToString(),
                                        Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                                        Interface = "Identification",
                                        Code_ER = "0125"
                                    };

                                    await _iDeviceExceptionRepository.Insert(device);

                                    await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));

                                }
                            }
                            else if (user.MsgId == 2)
                            {
                                // MsgId 2 asks the user to choose an option through msg312.
                                // Confirmer opens the "popupA" confirmation with the server's
                                // login and the locally built cle.
                                await ShowChoicePopup(AppResources.msg312, "Identification user", "Confirmer", new Command(() =>
                                {
                                    ShowConfirmationPopup(user.Login, cle, "popupA");
                                }),"popupA");
                            }

                            else if (user.MsgId == 7)
                            {
                                // MsgId 7 works like MsgId 2 but shows msg316 under the "popupF"
                                // tag, which leads to ConfirmChoicePopupF and its choice ids 5 and
                                // 6.
                                await ShowChoicePopup(AppResources.msg316, "Identification user", "Confirmer", new Command(() =>
                                {
                                    ShowConfirmationPopup(user.Login, cle, "popupF");
                                }),"popupF");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception escaping the lookup or the branches above lands here.
                            // It is stored with code "0135" and shown as message 107.
                            DeviceExceptionModel device102 = new DeviceExceptionModel
                            {
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Date_exception = DateTime.Now,
                                Id_user = currentuserid,
                                Libelle = "Echec identification user",
                                Explication = ex.ToString(),
                                Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                                Interface = "Identification",
                                Code_ER = "0135"
                            };


                            await _iDeviceExceptionRepository.Insert(device102);

                            await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                            {
                                await ClosePopups();
                            }));

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called from popup commands with a tag naming the pending choice. A tag is acted on only
        /// while color differs from "#BDBDBD". This method then sets color to that value and
        /// disables isEnabledBtn after its popup call returns, so a repeated call shows nothing
        /// until color is changed elsewhere. For example, a first call with "popupA" shows the
        /// confirmation, and a second call with "popupA" only sets the two fields again.
        /// </summary>
        private async void ShowConfirmationPopup(string login, string cle, string popup)
        {
            if(popup== "popupA" && color!= "#BDBDBD")
            {
                // Confirmer runs ConfirmChoicePopupA under RunIsBusyTaskAsync, so it is skipped if
                // another busy task is still running. Annuler only closes the popups.
                await ShowConfirmPopup(AppResources.msg314, "Confirmation", "Confirmer", "Annuler", new Command(async () => await RunIsBusyTaskAsync(async () => await ConfirmChoicePopupA(login, cle))), new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
            if (popup == "popupC" && color != "#BDBDBD")
            {
                // For "popupC", Annuler does not close the popups. It reopens the msg313 choice
                // popup, whose Confirmer calls this method again with curentlogin and
                // curentcleActiv, and that call is still gated by color.
                await ShowConfirmPopup(AppResources.msg314, "Confirmation", "Confirmer", "Annuler", new Command(async () => await RunIsBusyTaskAsync(async () => await ConfirmChoicePopupC(login, cle))), new Command(async () =>
                {
                    await ShowChoicePopup(AppResources.msg313, "Identification user", "Confirmer", new Command(() =>
                    {
                        ShowConfirmationPopup(curentlogin, curentcleActiv, "popupC");
                    }), "popupC");
                }));
            }
            // "popupF" mirrors "popupA", but its confirmation runs ConfirmChoicePopupF.
            if (popup == "popupF" && color != "#BDBDBD")
            {
                await ShowConfirmPopup(AppResources.msg314, "Confirmation", "Confirmer", "Annuler", new Command(async () => await RunIsBusyTaskAsync(async () => await ConfirmChoicePopupF(login, cle))), new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
            // These two assignments run after whichever branch ran, and also when no branch
            // matched.
            color = "#BDBDBD";
            isEnabledBtn = false;
        }

        /// <summary>
        /// Handles the choice made after MsgId 2. Ids 1 and 2 run identical bodies that differ only
        /// in the id sent to the server: store the returned user locally and download its tasks.
        /// -1, meaning nothing checked, and any other id do nothing.
        /// </summary>
        private async Task ConfirmChoicePopupA(string login, string cle)
        {
            int actionId;
            // GetChoiceId returns the ChoiceId of the last checked entry in ListChoices.
            actionId = GetChoiceId();
            if (actionId != -1)
            {

                if (actionId == 1)
                {
                    try
                    {
                        // The chosen id goes as the third argument, so the server applies that
                        // choice and returns the user record to store.
                        var user = await _iVELTAREXService.GetUserByLogin(login, cle, actionId);

                        var usertoinsert = new UserModel
                        {
                            Id_user = user.Id_user,
                            Cle_activation = cle,
                            Login = user.Login,
                            Is_login = true,
                            Statut = user.Statut,
                            Password = PasswordText,
                            Date_activation = user.Date_activation,
                            Id_device = user.Id_device,
                        };


                        currentuserid = user.Id_user;
                        curentcleActiv = user.Cle_activation;
                        curentlogin = user.Login;
                        // As in Login, the server's Cle_activation replaces the cle given to this
                        // method in the stored row and in curentcleActiv.
                        usertoinsert.Cle_activation = curentcleActiv;
                        curentstatut = user.Statut;
                        canSynchronize = false;
                        await _iUserRepository.Insert(usertoinsert);
                        // GetTaches stores the planned tasks and navigates to HomeView. If its
                        // download fails, its popup's OK still leads home.
                        await GetTaches(usertoinsert);
                    }

                    catch (Exception ex)
                    {
                        // A failure in the lookup, the insert or GetTaches's own failure popups
                        // ends here, with code "0125" and message 124.
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Probléme Insertion user ",
                            Explication = ex.ToString(),
                            Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                            Interface = "Identification",
                            Code_ER = "0125"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                        {
                            await ClosePopups();
                        }));

                    }


                }
                else if (actionId == 2)
                {
                    try
                    {
                        // Same sequence as choice 1. The server receives 2 as the action id.
                        var user = await _iVELTAREXService.GetUserByLogin(login, cle, actionId);

                        var usertoinsert = new UserModel
                        {
                            Id_user = user.Id_user,
                            Cle_activation = cle,
                            Login = user.Login,
                            Is_login = true,
                            Statut = user.Statut,
                            Password = PasswordText,
                            Date_activation = user.Date_activation,
                            Id_device = user.Id_device,
                        };

                        currentuserid = user.Id_user;
                        curentcleActiv = user.Cle_activation;
                        curentlogin = user.Login;
                        usertoinsert.Cle_activation = curentcleActiv;
                        curentstatut = user.Statut;
                        canSynchronize = false;
                        await _iUserRepository.Insert(usertoinsert);
                        await GetTaches(usertoinsert);
                    }
                    catch (Exception ex)
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Probléme Insertion user ",
                            Explication = ex.ToString(),
                            Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                            Interface = "Identification",
                            Code_ER = "0125"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                        {
                            await ClosePopups();
                        }));

                    }
                }
            }
        }


        /// <summary>
        /// Handles the choice made after MsgId 7. Id 5 stores the user and downloads tasks exactly
        /// like ConfirmChoicePopupA. Id 6 only notifies the server and closes the popups, leaving
        /// the login screen in place with no local user stored. Any other id does nothing.
        /// </summary>
        private async Task ConfirmChoicePopupF(string login, string cle)
        {
            int actionId;
            actionId = GetChoiceId();


            if (actionId != -1)
            {

                if (actionId == 5)
                {
                    try
                    {
                        var user = await _iVELTAREXService.GetUserByLogin(login, cle, actionId);

                        var usertoinsert = new UserModel
                        {
                            Id_user = user.Id_user,
                            Cle_activation = cle,
                            Login = user.Login,
                            Is_login = true,
                            Statut = user.Statut,
                            Password = PasswordText,
                            Date_activation = user.Date_activation,
                            Id_device = user.Id_device,
                        };

                        currentuserid = user.Id_user;
                        curentcleActiv = user.Cle_activation;
                        curentlogin = user.Login;
                        usertoinsert.Cle_activation = curentcleActiv;
                        curentstatut = user.Statut;
                        canSynchronize = false;
                        await _iUserRepository.Insert(usertoinsert);
                        await GetTaches(usertoinsert);
                    }
                    catch (Exception ex)
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Probléme Insertion user ",
                            Explication = ex.ToString(),
                            Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                            Interface = "Identification",
                            Code_ER = "0125"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                        {
                            await ClosePopups();
                        }));

                    }


                }
                else if (actionId == 6)
                {
                    try
                    {
                        // The returned user is discarded. Only the server-side effect of action id
                        // 6 matters here.
                        await _iVELTAREXService.GetUserByLogin(login, cle, actionId);
                        await ClosePopups();
                    }
                    catch (Exception ex)
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Probléme Insertion user ",
                            Explication = ex.ToString(),
                            Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                            Interface = "Identification",
                            Code_ER = "0125"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                        {
                            await ClosePopups();
                        }));

                    }
                }
            }
        }

        /// <summary>
        /// Reached from the startup path for a stored user with Statut 2 after the server answered
        /// MsgId 3. Id 3 notifies the server and then runs the version check and sync. Id 4
        /// notifies the server and closes the popups. Failures here are recorded under the
        /// "Synchronisation" interface.
        /// </summary>
        private async Task ConfirmChoicePopupC(string login, string cle)
        {
            int actionId;
            actionId = GetChoiceId();
            if (actionId != -1)
            {
                if (actionId == 3)
                {
                    try
                    {
                        await _iVELTAREXService.GetUserByLogin(login, cle, actionId);
                        // VerifVersionAndSynchro can end in SynchroTaches, so choice 3 may trigger
                        // a full upload. That only happens when canSynchronize is still true and
                        // this is the first launch of the installed version.
                        await VerifVersionAndSynchro();

                    }
                    catch (Exception ex)
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Date_exception = DateTime.Now,
                            Id_user = currentuserid,
                            Libelle = "Echec récuperation user par login ",
                            Explication = ex.ToString(),
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                        {
                            await ClosePopups();
                        }));

                    }
                }
                else if (actionId == 4)
                {
                    try
                    {
                        // For choice 4 the server is told and the popups close. No sync or version
                        // check follows.
                        await _iVELTAREXService.GetUserByLogin(login, cle, actionId);
                        await ClosePopups();
                    }
                    catch (Exception ex)
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Date_exception = DateTime.Now,
                            Id_user = currentuserid,
                            Libelle = "Echec récuperation user par login ",
                            Explication = ex.ToString(),
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Synchronisation",
                            Code_ER = "0135"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                    }
                }
            }
        }


        /// <summary>
        /// The last checked entry in ListChoices wins. With no checked entry it gives -1, which the
        /// callers ignore.
        /// </summary>
        private int GetChoiceId()
        {
            SelectedChoiceModel actionChoise = null;
            foreach (var item in ListChoices)
            {
                if (item.IsChecked)
                {
                    actionChoise = item;
                }
            }

            return actionChoise != null ? actionChoise.ChoiceId : -1;
        }

        /// <summary>
        /// A re-entrancy guard. When IsBusy is already true the given task is skipped entirely
        /// rather than queued. The finally block clears IsBusy even when the task throws, and the
        /// exception still propagates to the caller. The popup chains in this class wrap their
        /// "show next" commands in this method, so a press made while another busy task is running
        /// shows nothing.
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
        /// <summary>
        /// Downloads the user's tasks with GetActionPbByUserId, keeps only those with Statut_tache
        /// 0 together with their problem rows, reloads the realized tasks, then navigates to
        /// HomeView. A null result is stored as code "0135". An exception is stored as code "0117".
        /// In both failure cases the popup's OK still goes home through OkPressedhome.
        /// </summary>
        private async Task GetTaches(UserModel user)
        {
            try
            {             
                List<TacheTravauxModel> actions = await _iVELTAREXService.GetActionPbByUserId(user.Id_user, user.Cle_activation);
                if (actions != null)
                {
                    if (actions.Count > 0)
                    {
                        // Only tasks whose Tache.Statut_tache is 0 are stored. If the server
                        // returns three tasks with statuses 0, 1 and 0, two tasks and their
                        // problem rows are inserted.
                        var actionListPlanned = new ObservableCollection<TacheTravauxModel>(actions.Where(action => action.Tache.Statut_tache == 0));
                        foreach (var item in actionListPlanned)
                        {
                            var tache = item.Tache;
                            var listPbs = item.PbTaches;
                            await _iActionsRepository.Insert(tache);
                            // Problem rows are added with Insert, while UpdateTaches and
                            // GetRealizedTaches use InsertOrUpdate for the same repository.
                            foreach (PbTacheModel pb in listPbs)
                            {
                                await _iActionPbRepository.Insert(pb);
                            }
                        }
                    }
                    // This runs for an empty list too. GetRealizedTaches first deletes every
                    // stored task flagged IsSynchronized and reloads the realized ones from the
                    // server, and only then does the app navigate home.
                    await GetRealizedTaches();            
                    await _iNavigationService.NavigateTo(new HomeView());
                    await ClosePopups();
                }
                else
                {
                    DeviceExceptionModel device = new DeviceExceptionModel
                    {
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Date_exception = DateTime.Now,
                        Id_user = currentuserid,
                        Libelle = "Echec récuperation tâches",
                        Explication = "Echec récuperation tâches",
                        Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                        Interface = "Identification",
                        Code_ER = "0135"
                    };

                    await _iDeviceExceptionRepository.Insert(device);

                    await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(() =>
                    {
                        OkPressedhome();
                    }));
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Insertion tâches",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Identification",
                    Code_ER = "0117"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(() =>
                {
                    OkPressedhome();
                }));
            }


        }

        /// <summary>
        /// Command target of the msg315 popup in Login. It is async void, so the popup command does
        /// not wait for the task download, and it closes the popups before GetTaches starts.
        /// </summary>
        private async void OkPressed(UserModel usertoinsert)
        {
            await ClosePopups();
            await GetTaches(usertoinsert);
        }

        /// <summary>
        /// Sends one history entry to the server. The request fields (_dde) and the actual fields
        /// (_act) receive the same user values, and the status before equals the status after. A
        /// failure is stored with code "0135" under "Accueil" and shown as message 124. It is not
        /// rethrown, so the caller still shows its own popup afterwards.
        /// </summary>
        private async Task AddHisto(UserModel user, string code_action)
        {
            try
            {
                HistoriqueModel laction = new HistoriqueModel
                {
                    Id_user = user.Id_user,
                    Cle_activation_dde = user.Cle_activation,
                    Date_activation_dde = user.Date_activation,
                    Id_device_dde = user.Id_device,
                    Date_demande = DateTime.Now,
                    Cle_activation_act = user.Cle_activation,
                    Date_activation_act = user.Date_activation,
                    Id_device_act = user.Id_device,
                    Statut_avant_action = user.Statut,
                    Statut_après_action = user.Statut,
                    Code_action = code_action
                };
                await _iVELTAREXService.InsertHisto(laction);
            }
            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Probléme Insertion historique ",
                    Explication = ex.ToString(),
                    Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                    Interface = "Accueil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                {
                    await ClosePopups();
                }));

            }

        }




        /// <summary>
        /// Runs on each "LoginViewLoaded" message. With no stored user it only clears IsLoading and
        /// leaves the form for manual login. With a stored user it copies that user into the shared
        /// fields, reapplies its saved password through SetUrl, navigates to HomeView, and then
        /// either shows a status popup or starts the version check and sync.
        /// </summary>
        public async Task InitLoginViewModel()
        {
            IsLoading = true;
            // InitDatabase is called without await, before the user table is read.
            _iUserRepository.InitDatabase();
            var allusers = await _iUserRepository.Get();
            // Only the first stored user row is used. Login inserts a row on each accepted
            // sign-in, so this depends on the repository's Get order.
            UserModel CurrentUser = allusers.FirstOrDefault();
            if (CurrentUser != null )
            {
                // A user with status 1 has its status refreshed from the server by key first. The
                // change is logged as action "0201", with 1 as the status before. If the refresh
                // or that log fails, startup stops here, on the login view.
                if(CurrentUser.Statut == 1)
                {
                    // SetUrl must run before GetUserByCle so the refresh goes through the
                    // configuration chosen by the saved password, as Login does with the typed
                    // one.
                    Config.Instance.SetUrl(CurrentUser.Password);
                    try
                    {
                        var user = await _iVELTAREXService.GetUserByCle(CurrentUser.Cle_activation);
                        CurrentUser.Statut = user.Statut;
                        await _iUserRepository.Update(CurrentUser);
                        var laction = new HistoriqueModel
                        {
                            Id_user = CurrentUser.Id_user,
                            Cle_activation_dde = CurrentUser.Cle_activation,
                            Date_activation_dde = user.Date_activation,
                            Id_device_dde = user.Id_device,
                            Date_demande = DateTime.Now,
                            Cle_activation_act = CurrentUser.Cle_activation,
                            Date_activation_act = user.Date_activation,
                            Id_device_act = user.Id_device,
                            Statut_avant_action = 1,
                            Statut_après_action = CurrentUser.Statut,
                            Code_action = "0201"
                        };
                        await _iVELTAREXService.InsertHisto(laction);
                    }
                    catch (Exception ex)
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Probléme Insertion historique ",
                            Explication = ex.ToString(),
                            Message = "124– Un problème non identifié est survenu. Veuillez contacter votre référent",
                            Interface = "Accueil",
                            Code_ER = "0135"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup("124– Un problème non identifié est survenu. Veuillez contacter votre référent.", "Action non connue", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                        return;
                    }
                }
                // For Statut 1, CurrentUser already carries the refreshed status, so curentstatut
                // receives the server value and the routing below uses it.
                curentlogin = CurrentUser.Login;
                curentstatut = CurrentUser.Statut;
                curentcleActiv = CurrentUser.Cle_activation;
                currentuserid = CurrentUser.Id_user;
                // SetUrl is applied again for every stored user, including those that skipped the
                // Statut 1 refresh.
                Config.Instance.SetUrl(CurrentUser.Password);
                _islogin = true;
                // Navigation happens before the network and status checks, so every later popup in
                // this method appears over HomeView.
                await _iNavigationService.NavigateTo(new HomeView());
                // The finally block runs SychDeviceException on every exit from this try,
                // including each early return below. Records stored on any of these paths, offline
                // ones included, are therefore tried for upload in the same pass.
                try
                {
                   
                    await ShowLoadingPopup(string.Empty);
                    // The connectivity state becomes a string. When it is "No Connection", code
                    // "0142" is stored, message 104 is shown, and the status checks and sync are
                    // skipped.
                    var connectionState = CrossConnectivity.Current.IsConnected ? "Connected" : "No Connection";
                    if (connectionState == "No Connection")
                    {
                        DeviceExceptionModel devicemsg104 = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Transmission DATA",
                            Explication = "connexion DATA n’a pas aboutie",
                            Message = "104 – Votre connexion DATA n’a pas aboutie. Vérifiez votre connexion au réseau DATA et relancez votre demande.",
                            Interface = "Acceuil",
                            Code_ER = "0142"
                        };

                        await _iDeviceExceptionRepository.Insert(devicemsg104);

                        await ShowPopup(AppResources.msg104, "Transmission DATA", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                        return;
                    }
                    else
                    {
                        // Statut 4 asks the server again. MsgId 5 updates the stored status to the
                        // server's value, logs history "0207" and shows msg127. Any other MsgId
                        // logs "0206" for the unchanged user and shows msg126. Both outcomes, and
                        // the failure popup, end at the return below without syncing.
                        if (curentstatut == 4)
                        {
                            try
                            {
                                var user = await _iVELTAREXService.GetUserByLogin(curentlogin, curentcleActiv, 0);

                                if (user.MsgId == 5)
                                {
                                    // The stored user is reread rather than reusing CurrentUser,
                                    // and only that reread row is updated.
                                    allusers = await _iUserRepository.Get();
                                    var CurrentUserToUpdate = allusers.FirstOrDefault();
                                    curentstatut = user.Statut;
                                    CurrentUserToUpdate.Statut = curentstatut;
                                    // Clearing canSynchronize matches the other status-change
                                    // paths, although this branch returns before
                                    // VerifVersionAndSynchro.
                                    canSynchronize = false;
                                    await _iUserRepository.Update(CurrentUserToUpdate);
                                    await AddHisto(CurrentUserToUpdate, "0207");

                                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));
                                }
                                else
                                {
                                    await AddHisto(CurrentUser, "0206");

                                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));
                                }
                            }
                            catch (Exception ex)
                            {
                                DeviceExceptionModel device = new DeviceExceptionModel
                                {
                                    Marque = DeviceInfo.Name,
                                    Version_android = DeviceInfo.VersionString,
                                    Date_exception = DateTime.Now,
                                    Id_user = currentuserid,
                                    Libelle = "Echec récuperation user par login ",
                                    Explication = ex.ToString(),
                                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                                    Interface = "Acceuil",
                                    Code_ER = "0135"
                                };

                                await _iDeviceExceptionRepository.Insert(device);

                                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                                {
                                    await ClosePopups();
                                }));

                            }
                            return;
                        }
                        else if (curentstatut == 5)
                        {
                            // Statut 5 needs no server call: history "0207" is logged and msg127
                            // is shown, and the method returns without syncing.
                            await AddHisto(CurrentUser, "0207");

                            await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                            {
                                await ClosePopups();
                            }));
                            return;
                        }
                        else if (curentstatut == 2)
                        {

                            // Statut 2 asks the server. MsgId 3 opens the "popupC" choice. MsgId 4
                            // and 5 store the new status, log "0206" or "0207" and show the
                            // matching popup. MsgId -1 is reported as an unknown user with code
                            // "0136". Any other MsgId leaves the if chain and reaches
                            // VerifVersionAndSynchro below.
                            try
                            {
                                var user = await _iVELTAREXService.GetUserByLogin(curentlogin, curentcleActiv, 0);

                                if (user.MsgId == 3)
                                {
                                    // The choice popup carries curentlogin and curentcleActiv, so
                                    // ConfirmChoicePopupC later sends the stored user's key, not a
                                    // newly built cle.
                                    await ShowChoicePopup(AppResources.msg313, "Identification user", "Confirmer", new Command(() =>
                                    {
                                        ShowConfirmationPopup(curentlogin, curentcleActiv, "popupC");
                                    }),"popupC");
                                    return;
                                }
                                else if (user.MsgId == 4)
                                {
                                    allusers = await _iUserRepository.Get();
                                    var CurrentUserToUpdate = allusers.FirstOrDefault();
                                    curentstatut = user.Statut;
                                    CurrentUserToUpdate.Statut = curentstatut;
                                    canSynchronize = false;
                                    await _iUserRepository.Update(CurrentUserToUpdate);
                                    await AddHisto(CurrentUserToUpdate, "0206");

                                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));
                                    return;
                                }
                                else if (user.MsgId == 5)
                                {
                                    allusers = await _iUserRepository.Get();
                                    var CurrentUserToUpdate = allusers.FirstOrDefault();
                                    curentstatut = user.Statut;
                                    CurrentUserToUpdate.Statut = curentstatut;
                                    canSynchronize = false;
                                    await _iUserRepository.Update(CurrentUserToUpdate);
                                    await AddHisto(CurrentUserToUpdate, "0207");
                                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));
                                    return;
                                }
                                else if (user.MsgId == -1)
                                {
                                    DeviceExceptionModel device102 = new DeviceExceptionModel
                                    {
                                        Marque = DeviceInfo.Name,
                                        Version_android = DeviceInfo.VersionString,
                                        Date_exception = DateTime.Now,
                                        Id_user = currentuserid,
                                        Libelle = "Echec identification user",
                                        Explication = "User non trouvé",
                                        Message = "102 – Un problème est survenu lors de l’activation de votre VELTAREX. Contacter votre référent en indiquant vos Nom Prénom et Login.",
                                        Interface = "Accueil",
                                        Code_ER = "0136"
                                    };


                                    await _iDeviceExceptionRepository.Insert(device102);

                                    await ShowPopup(AppResources.msg102, "Identification refusée", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));
                                    return;
                                }
                            }

                            catch (Exception ex)
                            {
                                DeviceExceptionModel device = new DeviceExceptionModel
                                {
                                    Marque = DeviceInfo.Name,
                                    Version_android = DeviceInfo.VersionString,
                                    Date_exception = DateTime.Now,
                                    Id_user = currentuserid,
                                    Libelle = "Echec récuperation user par login ",
                                    Explication = ex.ToString(),
                                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                                    Interface = "Acceuil",
                                    Code_ER = "0135"
                                };

                                await _iDeviceExceptionRepository.Insert(device);

                                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                                {
                                    await ClosePopups();
                                }));
                                return;
                            }



                        }
                        else if (curentstatut == 3)
                        {
                            // Statut 3 is handled like Statut 2 without the MsgId 3 branch. MsgId
                            // 4 and 5 update the stored status with a popup, -1 reports code
                            // "0136", and any other value falls through to the sync.
                            try
                            {
                                var user = await _iVELTAREXService.GetUserByLogin(curentlogin, curentcleActiv, 0);

                                if (user.MsgId == 4)
                                {
                                    allusers = await _iUserRepository.Get();
                                    var CurrentUserToUpdate = allusers.FirstOrDefault();
                                    curentstatut = user.Statut;
                                    CurrentUserToUpdate.Statut = curentstatut;
                                    canSynchronize = false;
                                    await _iUserRepository.Update(CurrentUserToUpdate);
                                    await AddHisto(CurrentUserToUpdate, "0206");

                                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));
                                    return;
                                }
                                else if (user.MsgId == 5)
                                {
                                    allusers = await _iUserRepository.Get();
                                    var CurrentUserToUpdate = allusers.FirstOrDefault();
                                    curentstatut = user.Statut;
                                    CurrentUserToUpdate.Statut = curentstatut;
                                    canSynchronize = false;
                                    await _iUserRepository.Update(CurrentUserToUpdate);
                                    await AddHisto(CurrentUserToUpdate, "0207");

                                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));
                                    return;
                                }
                                else if (user.MsgId == -1)
                                {
                                    DeviceExceptionModel device102 = new DeviceExceptionModel
                                    {
                                        Marque = DeviceInfo.Name,
                                        Version_android = DeviceInfo.VersionString,
                                        Date_exception = DateTime.Now,
                                        Id_user = currentuserid,
                                        Libelle = "Echec identification user",
                                        Explication = "User non trouvé",
                                        Message = "102 – Un problème est survenu lors de l’activation de votre VELTAREX. Contacter votre référent en indiquant vos Nom Prénom et Login.",
                                        Interface = "Accueil",
                                        Code_ER = "0136"
                                    };


                                    await _iDeviceExceptionRepository.Insert(device102);

                                    await ShowPopup(AppResources.msg102, "Identification refusée", new Command(async () =>
                                    {
                                        await ClosePopups();
                                    }));
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                DeviceExceptionModel device = new DeviceExceptionModel
                                {
                                    Marque = DeviceInfo.Name,
                                    Version_android = DeviceInfo.VersionString,
                                    Date_exception = DateTime.Now,
                                    Id_user = currentuserid,
                                    Libelle = "Echec récuperation user par login ",
                                    Explication = ex.ToString(),
                                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                                    Interface = "Acceuil",
                                    Code_ER = "0135"
                                };

                                await _iDeviceExceptionRepository.Insert(device);

                                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                                {
                                    await ClosePopups();
                                }));
                                return;
                            }
                        }
                        // Reached for statuses other than 2, 3, 4 and 5, such as 1 after its
                        // refresh or 0, and for Statut 2 or 3 when the server's MsgId matched no
                        // branch.
                        await VerifVersionAndSynchro();
                    }
                }
                finally
                {
                    await SychDeviceException();
                }
            }
            // Reached when no user is stored, or when the try above completed without one of its
            // return statements.
            IsLoading = false;
        }




        /// <summary>
        /// Three outcomes. A null version means VerifVersion already reported the failure, so
        /// nothing more happens. A Hors_Ligne server blocks the sync with message 114 and code
        /// "0107". Otherwise the installed version is compared with the server's.
        /// </summary>
        private async Task VerifVersionAndSynchro()
        {

            VersionModel versionserveur = await VerifVersion();
            if (versionserveur != null)
            {
                if (versionserveur.Hors_Ligne)
                {

                    DeviceExceptionModel device = new DeviceExceptionModel
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Synchronisation non possible",
                        Explication = "une intervention en cours, la synchronisation n’est pas possible",
                        Message = "114 – Suite à une intervention en cours, la synchronisation n’est pas possible. Veuillez réessayer ultérieurement. Contactez votre référent pour plus de précisions.",
                        Interface = "Synchronisation",
                        Code_ER = "0107"
                    };

                    await _iDeviceExceptionRepository.Insert(device);

                    await ShowPopup("114 – Suite à une intervention en cours, la synchronisation n’est pas possible. Veuillez réessayer ultérieurement. Contactez votre référent pour plus de précisions.", "Synchronisation non possible", new Command(async () =>
                    {
                        await ClosePopups();
                    }));

                }
                else
                    await VerifyIfUpdateAvailable(versionserveur);
            }
        }


        /// <summary>
        /// Shows the msg401 loading popup and returns the server's version record. On an exception
        /// it stores code "0134", shows message 107 and returns null, which VerifVersionAndSynchro
        /// treats as "stop".
        /// </summary>
        private async Task<VersionModel> VerifVersion()
        {
            await ShowLoadingPopup(AppResources.msg401);
            try
            {
                return await _iVELTAREXService.GetLastVersion();
            }
            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Récupération version serveur",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Accueil",
                    Code_ER = "0134"
                };


                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
                return null;
            }
        }

        /// <summary>
        /// Calls VersionTracking.Track and then compares VersionTracking.CurrentVersion with the
        /// server's Version as plain strings. Any difference prompts an update, including text that
        /// differs only in format: "1.2.0" against "1.2" counts as different. Equal versions close
        /// the popups and start the sync only while canSynchronize is still true.
        /// </summary>
        private async Task VerifyIfUpdateAvailable(VersionModel versionServeur)
        {
            VersionTracking.Track();
            versionDevice = VersionTracking.CurrentVersion;

            if (versionDevice != versionServeur.Version)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Mise à jour VELTAREX Device",
                    Explication = "Mise à jour",
                    Message = "208 – Une nouvelle version de VELTAREX Device est disponible. Le système va lancer la mise à jour.",
                    Interface = "Accueil",
                    Code_ER = "0148"
                };


                await _iDeviceExceptionRepository.Insert(device);


                await ShowPopup(AppResources.msg208, "Mise à jour VELTAREX Device", new Command(async () =>
               {
                   // OK on the update popup opens the store and closes the app through
                   // OkPressedCommandversion, so the sync is not attempted.
                   await OkPressedCommandversion();
               }));
            }
            else
            {
                await ClosePopups();
                if (canSynchronize)
                    await SynchronisationFromHomePage();
            }
        }

        /// <summary>
        /// Resolves the platform services through DependencyService, opens the store page and then
        /// closes the app. If either call throws, code "0116" is stored and message 119 is shown
        /// instead.
        /// </summary>
        public async Task OkPressedCommandversion()
        {
            try
            {
                DependencyService.Get<IAppStoreService>().OpenStore();
                DependencyService.Get<IAndroidMethods>().CloseApp();
            }
            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Mise à jour",
                    Explication = ex.ToString(),
                    Message = "119 – Un problème est survenu lors de mise à jour. Contacter votre référent",
                    Interface = "Accueil",
                    Code_ER = "0116"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup("119 – Un problème est survenu lors de mise à jour. Contacter votre référent", "Mise à jour refusée ", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// VersionTracking.IsFirstLaunchForCurrentVersion is true only on the first launch of the
        /// installed version, so the automatic sync runs once per installed version.
        /// BeginInvokeOnMainThread does not wait, so this method returns before SynchroTaches
        /// finishes. canSynchronize is cleared only once that sync completes without throwing.
        /// </summary>
        private async Task SynchronisationFromHomePage()
        {
            if (VersionTracking.IsFirstLaunchForCurrentVersion)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await SynchroTaches();
                    canSynchronize = false;
                });
            }
        }
        /// <summary>
        /// Collects every pending local item, counts the ones that affect the flow, and picks a
        /// path. With nothing pending it only checks for cancelled tasks. Otherwise it posts a sync
        /// history entry, uploads everything, and then sends completed tasks or checks
        /// cancellations according to what is left in the counter.
        /// </summary>
        private async Task SynchroTaches()
        {
            await ShowLoadingPopup(AppResources.msg402);


            List<ActionPlanModel> actionsPlanToSync = await _iActionPlanRepository.Get();
            List<ActionPhotoModel> actionsPhotoToSync = await _iActionPhotoRepository.Get();
            List<ActionCommentModel> actionsCommentToSync = await _iActionCommentRepository.Get();
            List<ActionEscaladeModel> actionsEscaladeToSync = await _iActionEscaladeRepository.Get();
            // Only measure files with Statut 1 are queued.
            List<FichierMesureModel> fichierMesureToSych = await _iFichierMesureRepository.Get<FichierMesureModel>(x => x.Statut == 1);
            // Device problem rows are uploaded only when Statut is 1 and they are not yet
            // synchronized. GetRealizedTaches writes downloaded device rows as synchronized, so
            // those rows are excluded here.
            List<PbTacheDeviceModel> pbDeviceToSync = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(x => x.Statut == 1 && x.IsSynchronized == false);
            // Completed tasks not yet sent. CheckConflits sends them through SyncCustomActions.
            List<AppointmentSql> customActionsToSync = await _iActionsRepository.Get<AppointmentSql>(x => x.Statut_tache == 1 && x.IsSynchronized == false);
            // Completed tasks already sent. CheckAnnul asks the server whether any of them has
            // been cancelled since.
            List<AppointmentSql> customActionsSync = await _iActionsRepository.Get<AppointmentSql>(x => x.Statut_tache == 1 && x.IsSynchronized == true);
            // The counter counts escalations, comments, photos, plans, unsent tasks and measure
            // files, but not device problem rows. For example, 2 comments, 1 photo and 3 unsent
            // tasks give 6.
            ActionToSyncNumbers = actionsEscaladeToSync.Count + actionsCommentToSync.Count + actionsPhotoToSync.Count + actionsPlanToSync.Count + customActionsToSync.Count + fichierMesureToSych.Count;
            // Zero pending items skips the history post and uploads and goes straight to the
            // cancellation check.
            if (ActionToSyncNumbers == 0)
                await CheckAnnulAfterSync();

            else
            {
                // The history entry with Type_Synchro 2 is posted before any upload, so it is sent
                // even when every upload later fails.
                HistoriqueSynchroModel histo = new HistoriqueSynchroModel
                {
                    Id_user = currentuserid,
                    Cle_activation = curentcleActiv,
                    Type_Synchro = 2
                };

                await _iVELTAREXService.PostHistoSynchro(histo);
                await SyncAllActions(actionsPlanToSync, actionsPhotoToSync, actionsCommentToSync, actionsEscaladeToSync, pbDeviceToSync, fichierMesureToSych);
                // SyncAllActions lowers the counter once per successful upload but never for
                // tasks, so it reaches zero only when there are no unsent tasks and every other
                // item went through. For example, 2 comments plus 1 unsent task give 3. After both
                // comments succeed the counter is 1, so CheckConflits sends the task.
                if (ActionToSyncNumbers == 0)
                    await CheckAnnul(customActionsSync);
                else
                    await CheckConflits(customActionsToSync);
            }
        }


        /// <summary>
        /// Uploads in a fixed order: comments, escalations, device problems, measure files, photos,
        /// plans. Each helper receives a clone, and except for device problems the stored item is
        /// first stamped with curentcleActiv so the clone carries it. Each helper catches its own
        /// errors, so one failed item does not stop the loop. This catch only sees exceptions
        /// raised outside those helpers.
        /// </summary>
        private async Task SyncAllActions(List<ActionPlanModel> actionsPlanToSync, List<ActionPhotoModel> actionsPhotoToSync, List<ActionCommentModel> actionsCommentToSync, List<ActionEscaladeModel> actionsEscaladeToSync, List<PbTacheDeviceModel> pbDeviceToSync, List<FichierMesureModel> fichierMesureToSych)
        {
            try
            {
                foreach (var item in actionsCommentToSync)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadCommentTask((ActionCommentModel)item.Clone());
                }

                foreach (var item in actionsEscaladeToSync)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadEscaladeTask((ActionEscaladeModel)item.Clone());
                }

                foreach (var item in pbDeviceToSync)
                {
                    await UploadPB((PbTacheDeviceModel)item.Clone());
                }


                foreach (var item in fichierMesureToSych)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadFileAndAction((FichierMesureModel)item.Clone());
                }


                foreach (var item in actionsPhotoToSync)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadPhotoAndAction((ActionPhotoModel)item.Clone());
                }

                foreach (var item in actionsPlanToSync)
                {
                    item.curentcleActiv = curentcleActiv;
                    await UploadPhotoAndActionPlan((ActionPlanModel)item.Clone());
                }
                GC.Collect();
            }
            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi formulaire",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));

            }
        }

        /// <summary>
        /// A true reply marks the clone IsSynchronized and writes it back, which takes it out of
        /// the device-problem queue. A false reply changes nothing, so the row is retried on the
        /// next sync. An exception stores code "0135" with task id IdTache and shows message 107.
        /// The counter is not touched because device rows are not counted.
        /// </summary>
        private async Task UploadPB(PbTacheDeviceModel item)
        {
            try
            {
                if (await _iVELTAREXService.SavePBDevice(item))
                {
                    item.IsSynchronized = true;
                    await _iActionPbDeviceRepository.Update(item);
                }
            }

            catch (Exception ex)
            {

                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Id_tache_trav = item.IdTache,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Libelle = "Echec envoi PB device",
                    Explication = "Echec appel web API",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));

            }
        }

        /// <summary>
        /// A true reply deletes the queued comment and lowers ActionToSyncNumbers by one. A false
        /// reply keeps it for the next sync without any popup. An exception stores code "0135" with
        /// the task id and shows message 107.
        /// </summary>
        private async Task UploadCommentTask(ActionCommentModel item)
        {
            try
            {
                if (await _iVELTAREXService.SaveTacheComment(item))
                {
                    await _iActionCommentRepository.Delete(item);
                    ActionToSyncNumbers = ActionToSyncNumbers - 1;
                }
            }

            catch (Exception ex)
            {

                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Echec envoi formulaire comentaire",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);


                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));

            }
        }
        /// <summary>
        /// Same contract as UploadCommentTask, for escalation rows.
        /// </summary>
        private async Task UploadEscaladeTask(ActionEscaladeModel item)
        {
            try
            {
                if (await _iVELTAREXService.SaveTacheEscalade(item))
                {
                    await _iActionEscaladeRepository.Delete(item);
                    ActionToSyncNumbers = ActionToSyncNumbers - 1;
                }
            }

            catch (Exception ex)
            {

                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Echec envoi formulaire Escalade",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };


                await _iDeviceExceptionRepository.Insert(device);


                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));

            }
        }
        /// <summary>
        /// Reads the photo file named by Nom_photo, uploads it, replaces Nom_photo with the name
        /// the server returned, then sends the photo form. Only when that form reply is non-empty
        /// are the queued row and the local file deleted and the counter lowered. A missing file or
        /// a typed upload failure becomes a local ProbPhotoModel, which CheckConflits later
        /// reports, rather than a popup.
        /// </summary>
        private async Task UploadPhotoAndAction(ActionPhotoModel item)
        {

            try
            {
                // The original name is kept because Nom_photo is overwritten with the server's
                // name before the local file is deleted.
                string nomphoto = item.Nom_photo;
                byte[] photo = DependencyService.Get<IFileManager>().ReadFileStream(nomphoto);
                if (photo != null)
                {
                    var nomactionphoto = await _iVELTAREXService.UploadPhoto(photo, nomphoto, item.curentcleActiv);
                    if (!string.IsNullOrEmpty(nomactionphoto))
                    {
                        // The returned name can arrive wrapped in double quotes. "\"abc.jpg\""
                        // becomes abc.jpg before it is stored on the item.
                        nomactionphoto = nomactionphoto.Replace("\"", "");
                        item.Nom_photo = nomactionphoto;
                        if (!string.IsNullOrEmpty(await _iVELTAREXService.SaveTachePhoto(item)))
                        {
                            await _iActionPhotoRepository.Delete(item);
                            ActionToSyncNumbers = ActionToSyncNumbers - 1;
                            DependencyService.Get<IFileManager>().DeleteFilename(nomphoto);
                        }
                    }
                }
                else
                {
                    // No readable bytes: a report of type "0101" is stored with the photo's id and
                    // date. Message holds "213", the number that begins the photo anomaly popup.
                    ProbPhotoModel probphoto = new ProbPhotoModel
                    {
                        Id = item.Id_photo,
                        Date_synchro = DateTime.Now,
                        Id_tache_trav = item.Id_tache_trav,
                        Id_resp_photo = item.Id_resp_photo,
                        Nom_photo = item.Nom_photo,
                        Type_erreur = "0101",
                        Libelle = "Photo non existante",
                        Active = true,
                        Date_photo = item.Date_photo,
                        Message="213"
                    };

                    await _iProbPhotoRepository.Insert(probphoto);
                }
            }

            catch (UploadPhotoException e)
            {
                // UploadPhotoException means the file transfer failed, recorded as type "0102".
                // UploadActionException means the form failed, recorded as "0103". C# requires
                // these specific catches to precede catch (Exception).
                ProbPhotoModel probphoto = new ProbPhotoModel
                {
                    Id = item.Id_photo,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_photo = item.Id_resp_photo,
                    Nom_photo = item.Nom_photo,
                    Type_erreur = "0102",
                    Libelle = "Echec envoi photo",
                    Active = true,
                    Date_photo = item.Date_photo,
                    Message="213"
                };
                await _iProbPhotoRepository.Insert(probphoto);
            }

            catch (UploadActionException e)
            {
                ProbPhotoModel probphoto = new ProbPhotoModel
                {
                    Id = item.Id_photo,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_photo = item.Id_resp_photo,
                    Nom_photo = item.Nom_photo,
                    Type_erreur = "0103",
                    Libelle = "Echec envoi formulaire",
                    Active = true,
                    Date_photo = item.Date_photo,
                    Message="213"
                };

                await _iProbPhotoRepository.Insert(probphoto);
            }

            catch (Exception ex)
            {
                // Any other exception is not turned into a photo report. It is stored as a device
                // exception with code "0135" and shown as message 107.
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Probléme envoi photo",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Same flow as UploadPhotoAndAction, for measure files. The file is read with
        /// ReadFileMesureStream and its Type_fichier is passed to UploadFile. Failures become
        /// ProbMesureModel rows: "0110" for a missing file, "0108" for a failed transfer, "0109"
        /// for a failed form, each with Message "214".
        /// </summary>
        private async Task UploadFileAndAction(FichierMesureModel item)
        {

            try
            {
                // Kept before Nom_fichier is replaced by the server's name, so the local file can
                // still be deleted under its original name.
                string nametodelete = item.Nom_fichier;
                byte[] fichier = DependencyService.Get<IFileManager>().ReadFileMesureStream(item.Nom_fichier);
                if (fichier != null)
                {
                    // The server's reply is the stored file name. A null or empty reply leaves the
                    // queued row and the counter unchanged for a later sync.
                    var nomfichier = await _iVELTAREXService.UploadFile(fichier, item.Nom_fichier, item.curentcleActiv, item.Type_fichier);
                    if (!string.IsNullOrEmpty(nomfichier))
                    {
                        nomfichier = nomfichier.Replace("\"", "");
                        item.Nom_fichier = nomfichier;
                        if (!string.IsNullOrEmpty(await _iVELTAREXService.SaveTacheFile(item)))
                        {
                            await _iFichierMesureRepository.Delete(item);
                            ActionToSyncNumbers = ActionToSyncNumbers - 1;

                            DependencyService.Get<IFileManager>().DeleteFileMesurename(nametodelete);

                        }
                    }
                }
                else
                {
                    ProbMesureModel probfichier = new ProbMesureModel
                    {
                        Id = item.Id,
                        Date_synchro = DateTime.Now,
                        Id_tache_trav = item.Id_tache_trav,
                        Id_resp_fichier = item.Id_resp_fichier,
                        Nom_fichier = item.Nom_fichier,
                        Type_erreur = "0110",
                        Libelle = "Fichier mesure non existant",
                        Active = true,
                        Date_fichier = item.Date_fichier,
                        Message = "214"
                    };
                    await _iProbMesureRepository.Insert(probfichier);
                }
            }

            catch (UploadFileMesureException e)
            {
                ProbMesureModel probfichier = new ProbMesureModel
                {
                    Id = item.Id,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_fichier = item.Id_resp_fichier,
                    Nom_fichier = item.Nom_fichier,
                    Type_erreur = "0108",
                    Libelle = "Echec envoi fichier",
                    Active = true,
                    Date_fichier = item.Date_fichier,
                    Message = "214"
                };

                await _iProbMesureRepository.Insert(probfichier);
            }
            catch (UploadFileMesureActionException e)
            {
                ProbMesureModel probfichier = new ProbMesureModel
                {
                    Id = item.Id,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_fichier = item.Id_resp_fichier,
                    Nom_fichier = item.Nom_fichier,
                    Type_erreur = "0109",
                    Libelle = "Echec envoi formulaire mesure",
                    Active = true,
                    Date_fichier = item.Date_fichier,
                    Message = "214"
                };

                await _iProbMesureRepository.Insert(probfichier);
            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Probléme envoi fichier mesure",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };


                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Same flow as UploadPhotoAndAction for plan photos. Plans are read from Nom_photo_plan,
        /// uploaded with UploadPhotoPlan and sent with SaveTachePlan. Their problems are stored as
        /// ProbPhotoModel rows using the plan's id, responsible id and date.
        /// </summary>
        private async Task UploadPhotoAndActionPlan(ActionPlanModel item)
        {

            try
            {

                string nomphoto = item.Nom_photo_plan;
                byte[] photo = DependencyService.Get<IFileManager>().ReadFileStream(nomphoto);
                if (photo != null)
                {
                    var nomactionphoto = await _iVELTAREXService.UploadPhotoPlan(photo, nomphoto, item.curentcleActiv);
                    if (!string.IsNullOrEmpty(nomactionphoto))
                    {
                        nomactionphoto = nomactionphoto.Replace("\"", "");
                        item.Nom_photo_plan = nomactionphoto;
                        if (!string.IsNullOrEmpty(await _iVELTAREXService.SaveTachePlan(item)))
                        {
                            await _iActionPlanRepository.Delete(item);
                            ActionToSyncNumbers = ActionToSyncNumbers - 1;
                            DependencyService.Get<IFileManager>().DeleteFilename(nomphoto);
                        }
                    }
                }
                else
                {
                    // A plan whose file cannot be read is reported as type "0101", so it joins the
                    // photo reports counted and sent by CheckPhotoErreur.
                    ProbPhotoModel probphoto = new ProbPhotoModel
                    {
                        Id = item.Id_plan,
                        Date_synchro = DateTime.Now,
                        Id_tache_trav = item.Id_tache_trav,
                        Id_resp_photo = item.Id_resp_plan,
                        Nom_photo = item.Nom_photo_plan,
                        Type_erreur = "0101",
                        Libelle = "Photo non existante",
                        Active = true,
                        Date_photo = item.Date_plan
                    };
                    await _iProbPhotoRepository.Insert(probphoto);
                }
            }

            catch (UploadPhotoException e)
            {
                ProbPhotoModel probphoto = new ProbPhotoModel
                {
                    Id = item.Id_plan,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_photo = item.Id_resp_plan,
                    Nom_photo = item.Nom_photo_plan,
                    Type_erreur = "0102",
                    Libelle = "Echec envoi photo",
                    Active = true,
                    Date_photo = item.Date_plan
                };

                await _iProbPhotoRepository.Insert(probphoto);
            }
            catch (UploadActionException e)
            {
                ProbPhotoModel probphoto = new ProbPhotoModel
                {
                    Id = item.Id_plan,
                    Date_synchro = DateTime.Now,
                    Id_tache_trav = item.Id_tache_trav,
                    Id_resp_photo = item.Id_resp_plan,
                    Nom_photo = item.Nom_photo_plan,
                    Type_erreur = "0103",
                    Libelle = "Echec envoi formulaire",
                    Active = true,
                    Date_photo = item.Date_plan
                };

                await _iProbPhotoRepository.Insert(probphoto);
            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = item.Id_tache_trav,
                    Libelle = "Probléme envoi plan",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Used when only already-sent tasks remain after the uploads. A non-null result, even an
        /// empty list, goes to ShowPopAnnulTaches, which goes on to UpdateTableActionsAfterSync
        /// once its list is empty. A null result means the check failed and was already reported,
        /// and the tables are refreshed directly.
        /// </summary>
        private async Task CheckAnnul(List<AppointmentSql> tacheSync)
        {
            try
            {
                if (await VerifIfTacheAnnule(tacheSync) != null)
                {
                    await ShowPopAnnulTaches();
                }
                else
                    await UpdateTableActionsAfterSync(true);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends the unsent completed tasks. A non-null result, even an empty list, goes through
        /// the conflict popups, whose empty-list branch repeats the checks below. A null result
        /// means SyncCustomActions failed. Then a counter at zero refreshes the task tables, and
        /// anything still pending is reported from the stored photo and measure problems.
        /// </summary>
        private async Task CheckConflits(List<AppointmentSql> tachetoSync)
        {

            try
            {
                if (await SyncCustomActions(tachetoSync) != null)
                {
                    await ShowPopConflitTaches();
                }
                else
                {
                    if (ActionToSyncNumbers == 0)
                        await UpdateTableActionsAfterSync(true);

                    else
                    {
                        List<ProbPhotoModel> allphotoserreur = await _iProbPhotoRepository.Get();

                        // Each photo name counts once: GroupBy keeps the last stored row for each
                        // Nom_photo. Rows a.jpg "0102", a.jpg "0103" and b.jpg "0102" give two
                        // entries, the a.jpg "0103" row and b.jpg.
                        List<ProbPhotoModel> photoErreurServeur = allphotoserreur
                            .Where(x => x.Type_erreur == "0103" || x.Type_erreur == "0102")
                            .GroupBy(p => p.Nom_photo, (_, g) => g.Last())
                            .ToList();

                        List<ProbPhotoModel> photoErreurtel = allphotoserreur
                            .Where(x => x.Type_erreur == "0101")
                            .GroupBy(p => p.Nom_photo, (_, g) => g.Last())
                            .ToList();

                        List<ProbMesureModel> allfichiermesureserreur = await _iProbMesureRepository.Get();

                        // Measure problems are deduplicated the same way, by Nom_fichier, with
                        // "0108" and "0109" as server-side failures and "0110" as missing files.
                        List<ProbMesureModel> mesureErreurServeur = allfichiermesureserreur
                          .Where(x => x.Type_erreur == "0108" || x.Type_erreur == "0109")
                          .GroupBy(p => p.Nom_fichier, (_, g) => g.Last())
                          .ToList();

                        List<ProbMesureModel> mesureErreurtel = allfichiermesureserreur
                            .Where(x => x.Type_erreur == "0110")
                            .GroupBy(p => p.Nom_fichier, (_, g) => g.Last())
                            .ToList();
                        // Photo problems take precedence. When photoscount is above zero, the
                        // measure problems are neither sent nor shown in this pass.
                        var photoscount = photoErreurServeur.Count + photoErreurtel.Count;
                        var mesurescount = mesureErreurServeur.Count + mesureErreurtel.Count;

                        if (photoscount > 0)
                        {
                            await CheckPhotoErreur(photoErreurServeur, photoErreurtel);
                            await ShowPopup(String.Format("213 – {0} photos ont une anomalie. Veuillez relancer la synchronisation.", photoscount), "Synchro - Photo", new Command(async () =>
                            {
                                await ClosePopups();
                            }));
                        }
                        else if (mesurescount > 0)
                        {
                            await CheckMesureErreur(mesureErreurServeur, mesureErreurtel);

                            await ShowPopup(String.Format("214 – {0}  fichiers mesures ont une anomalie. Veuillez relancer la synchronisation.", mesurescount), "Synchro – Fichiers mesures", new Command(async () =>
                            {
                                await ClosePopups();
                            }));
                        }

                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// For each unsent completed task, the local problem rows are replaced with the server's
        /// rows marked IsRealised, and the task is sent with them. Pending device problems are then
        /// uploaded. Only an OK reply updates the task. Any exception stores code "0135", shows
        /// message 107 and returns null, and the caller treats null as failure even though
        /// tacheConflits may already hold entries.
        /// </summary>
        private async Task<List<TacheConflitModel>> SyncCustomActions(List<AppointmentSql> actions)
        {
            tacheConflits = new List<TacheConflitModel>();
            try
            {

                foreach (var action in actions)
                {
                    // Stored so that failure records made elsewhere, such as in SynchTelErreur,
                    // can name the task being processed.
                    currenttacheid = action.Id_tache;
                    // The local problem rows of the task are deleted before the server's rows are
                    // fetched, so the task is stored with only what the server returns.
                    var listpbs = await _iActionPbRepository.Get<PbTacheModel>(pb => pb.IdTache == action.Id_tache);
                    foreach (var pb in listpbs)
                    {
                        await _iActionPbRepository.Delete(pb);
                    }
                    var listPbsServeur = await _iVELTAREXService.GetPbByIdTaches(action.Id_tache);
                    foreach (var item in listPbsServeur)
                    {
                        item.IsRealised = true;
                        await _iActionPbRepository.InsertOrUpdate(item);
                    }
                    // DateSynchro and the key are set before sending. After an OK reply
                    // DateSynchro is stamped again, and DeleteTacheAsync later compares it with
                    // the 14-day limit.
                    action.DateSynchro = DateTime.Now;
                    action.curentcleActiv = curentcleActiv;
                    TacheTravauxModel tacheTravaux = new TacheTravauxModel
                    {
                        Tache = action,
                        PbTaches = listPbsServeur
                    };


                    var response = await _iVELTAREXService.SaveTacheAsync(tacheTravaux);
                    // Pending device problems are queried again on each iteration. Rows uploaded
                    // in an earlier iteration are marked IsSynchronized, so later iterations only
                    // send what is still pending.
                    List<PbTacheDeviceModel> listPbDevice = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(x => x.Statut == 1 && x.IsSynchronized == false);
                    if (listPbDevice.Count > 0)
                    {
                        foreach (var pb in listPbDevice)
                        {
                            await UploadPB((PbTacheDeviceModel)pb.Clone());
                        }
                    }

                    // Any other status code leaves the task unsynchronized, so the next sync sends
                    // it again.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {

                        var responseServiceapi = response.Data as PostActionResponse;
                        // Server statuses 1 to 4 are the conflict cases that ShowPopConflitTaches
                        // displays. Any other status is accepted without a popup.
                        if (responseServiceapi.Statut == 1 || responseServiceapi.Statut == 2 || responseServiceapi.Statut == 3 || responseServiceapi.Statut == 4)
                        {
                            tacheConflits.Add(new TacheConflitModel
                            {
                                Statut = responseServiceapi.Statut,
                                TacheName = responseServiceapi.Title,
                                Idtache = responseServiceapi.Idtache
                            });
                        }

                        // The task takes the server's status as its own Statut_tache and is
                        // flagged IsSynchronized, which removes it from the next sync's
                        // unsent-task query.
                        action.Statut_tache = responseServiceapi.Statut;
                        action.DateSynchro = DateTime.Now;
                        action.IsSynchronized = true;
                        await _iActionsRepository.Update(action);
                        // The guard keeps the counter from going below zero.
                        if (ActionToSyncNumbers > 0)
                            ActionToSyncNumbers = ActionToSyncNumbers - 1;



                    }

                }
                return tacheConflits;

            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception=DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi tâche réalisée",
                    Explication = "Probléme envoi tache ou probléme mise à jour des pb",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
                return null;
            }
        }

        /// <summary>
        /// Shows one cancelled task per call. Its record uses code "0153" and the task id, and the
        /// popup's OK calls this method again through RunIsBusyTaskAsync. The shown entry is
        /// removed after ShowPopup returns. With cancelled tasks T1 and T2, the first call shows
        /// T1, OK shows T2, and the next OK finds the list empty and refreshes the tables.
        /// </summary>
        private async Task ShowPopAnnulTaches()
        {
            if (tachesAnnulees.Count > 0)
            {
                var tacheAnnulee = tachesAnnulees.FirstOrDefault();
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Id_user = currentuserid,
                    Marque = DeviceInfo.Name,
                    Date_exception=DateTime.Now,
                    Version_android = DeviceInfo.VersionString,
                    Interface = "Synchronisation",
                    Libelle = "Synchro – Tâche annulée",
                    Explication = "Tâche annulée",
                    Message = string.Format("216 – La tâche {0} a été annulée. Vos documents ont bien été enregistrés et sont consultables sur cette tache depuis VELTAREX.", tacheAnnulee.TacheName),
                    Id_tache_trav = tacheAnnulee.Idtache,
                    Code_ER = "0153"
                };
                await _iDeviceExceptionRepository.Insert(device);
                await ShowPopup(string.Format("216 – La tâche {0} a été annulée. Vos documents ont bien été enregistrés et sont consultables sur cette tache depuis VELTAREX.", tacheAnnulee.TacheName), "Synchro – Tâche annulée", new Command(async () =>
                {
                    await RunIsBusyTaskAsync(async () =>
                    {
                        await ShowPopAnnulTaches();
                    });
                }));
                tachesAnnulees.Remove(tacheAnnulee);
            }
            else
                await UpdateTableActionsAfterSync(true);

        }

        /// <summary>
        /// Asks the server, task by task, whether each already-sent task was cancelled, and
        /// collects those with Statut 4. The task name is the server Title without its first seven
        /// characters, so a ten-character title keeps its last three. A Title shorter than seven
        /// characters throws inside the try, which makes this method return null.
        /// </summary>
        private async Task<List<TacheConflitModel>> VerifIfTacheAnnule(List<AppointmentSql> tacheSync)
        {

            tachesAnnulees = new List<TacheConflitModel>();
            try
            {
                foreach (var tache in tacheSync)
                {

                    var response = await _iVELTAREXService.CheckIfTacheAnnulee(tache.Id_tache);
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var responseServiceapi = response.Data as PostActionResponse;
                        if (responseServiceapi.Statut == 4)
                        {
                            tachesAnnulees.Add(new TacheConflitModel
                            {
                                Statut = responseServiceapi.Statut,
                                TacheName = responseServiceapi.Title.Substring(7),
                                Idtache = responseServiceapi.Idtache
                            });
                        }
                    }
                }
                return tachesAnnulees;
            }
            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Echec récuperation tâches",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Synchronisation",
                    Code_ER = "0117"
                };

                await _iDeviceExceptionRepository.Insert(device);

                // On failure the OK button also navigates home through OkPressedhome, after the
                // 107 popup and the "0117" record.
                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(() =>
                {
                    OkPressedhome();
                }));
                return null;
            }
        }

        /// <summary>
        /// Shows the msg402 loading popup, downloads the user's tasks with no status filter and
        /// stores a clone of each through UpdateTaches. The downloaded list is returned so the
        /// caller can decide on navigation or messages. On failure it stores code "0135", shows
        /// message 212 and returns null.
        /// </summary>
        private async Task<List<TacheTravauxModel>> UpdateTableActions()
        {
            await ShowLoadingPopup(AppResources.msg402);
            try
            {
                var actionsTravaux = await _iVELTAREXService.GetActionPbByUserId(currentuserid, curentcleActiv);

                if (actionsTravaux != null)
                {
                    foreach (var item in actionsTravaux)
                    {
                        await UpdateTaches((TacheTravauxModel)item.Clone());
                    }
                }


                return actionsTravaux;


            }
            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec récuperation tâches",
                    Explication = ex.ToString(),
                    Message = "212 – Les nouvelles actions n’ont pas pu être synchronisées. Vous devez relancer la synchronisation.",
                    Interface = "Synchronisation",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg212, "Echec récupération actions à réaliser", new Command(async () =>
                {
                    await ClosePopups();
                }));
                return null;
            }



        }

        /// <summary>
        /// Inserts the task, then upserts copies of its problem rows that carry only Id, IPON_PT,
        /// IsRealised, Ordre and IdTache, so no other field of the server's rows is stored by this
        /// path. ActionNumbers rises by one per task, starting from the zero set by
        /// DeleteTacheAsync.
        /// </summary>
        private async Task UpdateTaches(TacheTravauxModel item)
        {
            var tache = item.Tache;
            var listPbs = item.PbTaches;
            await _iActionsRepository.Insert(tache);
            foreach (PbTacheModel pb in listPbs)
            {
                var newPb = new PbTacheModel
                {
                    Id = pb.Id,
                    IPON_PT = pb.IPON_PT,
                    IsRealised = pb.IsRealised,
                    Ordre = pb.Ordre,
                    IdTache = pb.IdTache
                };
                await _iActionPbRepository.InsertOrUpdate(newPb);
            }
            ActionNumbers++;
        }

        /// <summary>
        /// Shows one conflict per call, chosen by the server status. Status 1 uses message 205 and
        /// code "0149", 2 uses 206 and "0150", 3 uses 207 and "0151", 4 uses 218 and "0154". OK
        /// shows the next conflict through RunIsBusyTaskAsync. Once the list is empty, the same
        /// counter and problem-report checks as CheckConflits run.
        /// </summary>
        private async Task ShowPopConflitTaches()
        {

            if (tacheConflits.Count > 0)
            {
                var tacheConfli = tacheConflits.FirstOrDefault();
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Id_user = currentuserid,
                    Marque = DeviceInfo.Name,
                    Date_exception=DateTime.Now,
                    Version_android = DeviceInfo.VersionString,
                    Interface = "Acceuil",
                };
                // The switch has no default. SyncCustomActions only adds statuses 1 to 4, so each
                // entry reaches one of these cases before it is removed.
                switch (tacheConfli.Statut)
                {

                    case 1:
                        device.Libelle = "Action refusée";
                        device.Explication = "Tâche en conflit";
                        // For statuses 1 and 2 the stored Message has no task name, while the
                        // popup text includes it. Statuses 3 and 4 put the name in both.
                        device.Message = "205 – La tâche a déjà été réalisée. Un conflit est déclaré.";
                        device.Id_tache_trav = tacheConfli.Idtache;
                        device.Code_ER = "0149";
                        await _iDeviceExceptionRepository.Insert(device);
                        await ShowPopup(string.Format("205 – La tâche {0} a déjà été réalisée. Un conflit est déclaré.", tacheConfli.TacheName), "Action refusée", new Command(async () =>
                        {
                            await RunIsBusyTaskAsync(async () =>
                            {
                                await ShowPopConflitTaches();
                            });
                        }));
                        break;
                    case 2:
                        device.Libelle = "Action refusée";
                        device.Explication = "Tâche en conflit";
                        device.Message = "206 – Le RGT de la tâche est suspendu. Un conflit est déclaré.";
                        device.Id_tache_trav = tacheConfli.Idtache;
                        device.Code_ER = "0150";
                        await _iDeviceExceptionRepository.Insert(device);
                        await ShowPopup(string.Format("206 – Le RGT de la tâche {0} est suspendu. Un conflit est déclaré.", tacheConfli.TacheName), "Action refusée", new Command(async () =>
                        {
                            await RunIsBusyTaskAsync(async () =>
                            {
                                await ShowPopConflitTaches();
                            });
                        }));

                        break;
                    case 3:
                        device.Libelle = "Action refusée";
                        device.Explication = "Tâche en conflit";
                        device.Message = string.Format("207 – La tâche {0} a été interrompue. Un conflit est déclaré.", tacheConfli.TacheName);
                        device.Id_tache_trav = tacheConfli.Idtache;
                        device.Code_ER = "0151";
                        await _iDeviceExceptionRepository.Insert(device);
                        await ShowPopup(string.Format("207 – La tâche {0} a été interrompue. Un conflit est déclaré.", tacheConfli.TacheName), "Action refusée", new Command(async () =>
                        {
                            await RunIsBusyTaskAsync(async () =>
                            {
                                await ShowPopConflitTaches();
                            });
                        }));

                        break;
                    case 4:
                        device.Libelle = "Synchro – Tâche annulée";
                        device.Explication = "Tâche en conflit";
                        device.Message = string.Format("218 – La tâche {0} a été annulée. Un conflit a été déclaré. Vos documents ont bien été enregistrés et sont consultables sur cette tache depuis VELTAREX.", tacheConfli.TacheName);
                        device.Id_tache_trav = tacheConfli.Idtache;
                        device.Code_ER = "0154";
                        await _iDeviceExceptionRepository.Insert(device);
                        await ShowPopup(string.Format("218 – La tâche {0} a été annulée. Un conflit a été déclaré. Vos documents ont bien été enregistrés et sont consultables sur cette tache depuis VELTAREX.", tacheConfli.TacheName), "Synchro – Tâche annulée", new Command(async () =>
                        {
                            await RunIsBusyTaskAsync(async () =>
                            {
                                await ShowPopConflitTaches();
                            });
                        }));

                        break;

                }
                tacheConflits.Remove(tacheConfli);
            }
            else
            {
                // A counter at zero means every counted item and task went through, so the local
                // tables are rebuilt from the server. Otherwise the stored problem reports explain
                // what is still pending.
                if (ActionToSyncNumbers == 0)
                    await UpdateTableActionsAfterSync(true);
                else
                {
                    List<ProbPhotoModel> allphotoserreur = await _iProbPhotoRepository.Get();

                    List<ProbPhotoModel> photoErreurServeur = allphotoserreur
                        .Where(x => x.Type_erreur == "0103" || x.Type_erreur == "0102")
                        .GroupBy(p => p.Nom_photo, (_, g) => g.Last())
                        .ToList();

                    List<ProbPhotoModel> photoErreurtel = allphotoserreur
                        .Where(x => x.Type_erreur == "0101")
                        .GroupBy(p => p.Nom_photo, (_, g) => g.Last())
                        .ToList();


                    List<ProbMesureModel> allfichiermesureserreur = await _iProbMesureRepository.Get();

                    List<ProbMesureModel> mesureErreurServeur = allfichiermesureserreur
                      .Where(x => x.Type_erreur == "0108" || x.Type_erreur == "0109")
                      .GroupBy(p => p.Nom_fichier, (_, g) => g.Last())
                      .ToList();

                    List<ProbMesureModel> mesureErreurtel = allfichiermesureserreur
                        .Where(x => x.Type_erreur == "0110")
                        .GroupBy(p => p.Nom_fichier, (_, g) => g.Last())
                        .ToList();
                    var photoscount = photoErreurServeur.Count + photoErreurtel.Count;
                    var mesurescount = mesureErreurServeur.Count + mesureErreurtel.Count;

                    if (photoscount > 0)
                    {
                        await CheckPhotoErreur(photoErreurServeur, photoErreurtel);
                        await ShowPopup(String.Format("213 – {0} photos ont une anomalie. Veuillez relancer la synchronisation.", photoscount), "Synchro - Photo", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                    }
                    else if (mesurescount > 0)
                    {
                        await CheckMesureErreur(mesureErreurServeur, mesureErreurtel);

                        await ShowPopup(String.Format("214 – {0}  fichiers mesures ont une anomalie. Veuillez relancer la synchronisation.", mesurescount), "Synchro – Fichiers mesures", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                    }

                }
            }
        }

        /// <summary>
        /// Server-side failures ("0102" and "0103") are sent before missing-file reports ("0101").
        /// Each list is skipped when empty.
        /// </summary>
        private async Task CheckPhotoErreur(List<ProbPhotoModel> photoErreurServeur, List<ProbPhotoModel> photoErreurtel)
        {
            if (photoErreurServeur.Count > 0)
            {
                await SynchServerErreur(photoErreurServeur);
            }

            if (photoErreurtel.Count > 0)
            {
                await SynchTelErreur(photoErreurtel);
            }
        }

        /// <summary>
        /// Sends each missing-photo report with its Message set to the number of reports. The first
        /// false reply stores code "0135", shows message 107 and stops the loop, leaving that
        /// report and the remaining ones stored for the next sync. After a true reply, every queued
        /// photo and plan whose name matches any report in the list is deleted, then this report
        /// row.
        /// </summary>
        private async Task SynchTelErreur(List<ProbPhotoModel> photoErreurtel)
        {
            try
            {
                foreach (var item in photoErreurtel)
                {
                    // The count goes into the report itself: with three deduplicated reports, each
                    // carries "213 –3 photos ont une anomalie…".
                    item.Message = String.Format("213 –{0} photos ont une anomalie. Veuillez relancer la synchronisation.", photoErreurtel.Count.ToString());
                    currenttacheid = item.Id_tache_trav;

                    if (!await _iVELTAREXService.SaveProbPhoto(item))
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Id_tache_trav = item.Id_tache_trav,
                            Libelle = "Echec envoi erreur photo",
                            Explication = "Echec envoi erreur photo",
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Acceuil",
                            Code_ER = "0135"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                        break;
                    }
                    else
                    {
                        // The match is against every report in photoErreurtel, not only the
                        // current item, so with reports for a.jpg and b.jpg the first successful
                        // send already removes the queued rows for both names.
                        var phototodelete = (await _iActionPhotoRepository.Get()).Where(tp => photoErreurtel.Any(pp => pp.Nom_photo.Equals(tp.Nom_photo)));
                        if (phototodelete != null)
                            foreach (var photo in phototodelete)
                            {
                                await _iActionPhotoRepository.Delete(photo);
                            }

                        var plantodelete = (await _iActionPlanRepository.Get()).Where(tp => photoErreurtel.Any(pp => pp.Nom_photo.Equals(tp.Nom_photo_plan)));
                        if (plantodelete != null)
                        {
                            foreach (var plan in plantodelete)
                            {
                                await _iActionPlanRepository.Delete(plan);
                            }
                        }
                    }
                    await _iProbPhotoRepository.Delete(item);
                }
            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = currenttacheid,
                    Libelle = "Echec envoi erreur photo",
                    Explication = "Echec envoi erreur photo",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Sends each server-side photo report and deletes it after a true reply. The first false
        /// reply stores code "0135", shows message 107 and stops, keeping the rest for the next
        /// sync. A thrown exception is recorded with the task id last stored in currenttacheid.
        /// </summary>
        private async Task SynchServerErreur(List<ProbPhotoModel> photoErreurServeur)
        {
            try
            {
                foreach (var item in photoErreurServeur)
                {
                    item.Message = String.Format("213 – {0} photos ont une anomalie. Veuillez relancer la synchronisation.", photoErreurServeur.Count.ToString());
                    currenttacheid = item.Id_tache_trav;
                    if (!await _iVELTAREXService.SaveProbPhoto(item))
                    {

                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_tache_trav = item.Id_tache_trav,
                            Id_user = currentuserid,
                            Libelle = "Echec envoi erreur serveur photo",
                            Explication = "Echec envoi erreur serveur photo",
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Acceuil",
                            Code_ER = "0135"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                        break;
                    }
                    await _iProbPhotoRepository.Delete(item);
                }
            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Id_tache_trav = currenttacheid,
                    Libelle = "Echec envoi erreur serveur photo",
                    Explication = "Echec envoi erreur serveur photo",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Shows an empty loading popup, then sends the server-side measure reports before the
        /// missing-file ones. Both callers invoke it only when mesurescount is above zero, so their
        /// calls take the first branch.
        /// </summary>
        private async Task CheckMesureErreur(List<ProbMesureModel> mesureErreurServeur, List<ProbMesureModel> mesureErreurtel)
        {
            await ShowLoadingPopup(string.Empty);

            if (mesureErreurServeur.Count > 0 || mesureErreurtel.Count > 0)
            {
                if (mesureErreurServeur.Count > 0)
                {
                    await SynchServerMesureErreur(mesureErreurServeur);
                }
                if (mesureErreurtel.Count > 0)
                {
                    await SynchTelMesureErreur(mesureErreurtel);
                }
            }
            else
            {


                await UpdateTableActionsAfterSync(true);
            }
        }

        /// <summary>
        /// Uploads each stored device exception with Date_synchro stamped and deletes it after a
        /// true reply. The first false reply stores a new record and stops. Since the list was read
        /// before the loop, that new record is sent on a later call. Called from the finally block
        /// of InitLoginViewModel.
        /// </summary>
        private async Task SychDeviceException()
        {
            try
            {
                List<DeviceExceptionModel> deviceExceptions = await _iDeviceExceptionRepository.Get();
                if (deviceExceptions.Count > 0)
                {
                    foreach (var item in deviceExceptions)
                    {
                        item.Date_synchro = DateTime.Now;
                        if (!await _iVELTAREXService.SaveExceptionDevice(item))
                        {
                            DeviceExceptionModel device = new DeviceExceptionModel
                            {
                                Date_exception = DateTime.Now,
                                Marque = DeviceInfo.Name,
                                Version_android = DeviceInfo.VersionString,
                                Id_user = currentuserid,
                                Id_tache_trav = item.Id_tache_trav,
                                Libelle = "Echec envoi device exception",
                                Explication = "Echec envoi device exception",
                                Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                                Interface = "Acceuil",
                                Code_ER = "0135"
                            };

                            await _iDeviceExceptionRepository.Insert(device);

                            await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                            {
                                await ClosePopups();
                            }));
                            break;
                        }
                        await _iDeviceExceptionRepository.Delete(item);
                        var final = (await _iDeviceExceptionRepository.Get()).ToList();
                    }

                }
            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi device exception",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Sends each missing-measure-file report with its Message set to the number of reports.
        /// The first false reply stores code "0135", shows message 107 and stops the loop.
        /// </summary>
        private async Task SynchTelMesureErreur(List<ProbMesureModel> mesureErreurtel)
        {
            try
            {
                foreach (var item in mesureErreurtel)
                {
                    item.Message = String.Format("214 –{0} fichiers mesures ont une anomalie. Veuillez relancer la synchronisation.", mesureErreurtel.Count.ToString());

                    if (!await _iVELTAREXService.SaveProbMesure(item))
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Id_tache_trav = item.Id_tache_trav,
                            Libelle = "Echec envoi erreur mesure",
                            Explication = "Echec envoi erreur mesure",
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Acceuil",
                            Code_ER = "0135"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                        break;
                    }
                    else
                    {
                        // Queued measurement files named in the reported problems are removed,
                        // because their local file is missing, then the reported problem's rows.
                        var mesuretodelete = (await _iFichierMesureRepository.Get()).Where(tp => mesureErreurtel.Any(pp => pp.Nom_fichier.Equals(tp.Nom_fichier)));
                        if (mesuretodelete != null)
                            foreach (var mesure in mesuretodelete)
                            {
                                await _iFichierMesureRepository.Delete(mesure);
                            }
                        // Every stored report with the same file name and error type is deleted,
                        // including duplicates that the grouping in CheckConflits folded into this
                        // one.
                        foreach (ProbMesureModel reported in await _iProbMesureRepository.Get<ProbMesureModel>(p => p.Nom_fichier == item.Nom_fichier && p.Type_erreur == item.Type_erreur))
                        {
                            await _iProbMesureRepository.Delete(reported);
                        }

                    }
                }
            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi erreur mesure",
                    Explication = "Echec envoi erreur mesure",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Mirrors SynchServerErreur for measure files. Each "0108" or "0109" report is sent with
        /// the count in its Message and deleted after a true reply, and the first false reply stops
        /// the loop.
        /// </summary>
        private async Task SynchServerMesureErreur(List<ProbMesureModel> mesureErreurServeur)
        {
            try
            {
                foreach (var item in mesureErreurServeur)
                {
                    item.Message = String.Format("214 – {0} fichiers mesures ont une anomalie. Veuillez relancer la synchronisation.", mesureErreurServeur.Count.ToString());
                    if (!await _iVELTAREXService.SaveProbMesure(item))
                    {

                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Id_tache_trav = item.Id_tache_trav,
                            Libelle = "Echec envoi erreur serveur mesure",
                            Explication = "Echec envoi erreur serveur mesure",
                            Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                            Interface = "Acceuil",
                            Code_ER = "0135"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                        {
                            await ClosePopups();
                        }));
                        break;
                    }
                    await _iProbMesureRepository.Delete(item);
                }
            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Date_exception = DateTime.Now,
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Id_user = currentuserid,
                    Libelle = "Echec envoi erreur serveur mesure",
                    Explication = "Echec envoi erreur serveur mesure",
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Rebuilds the local task tables in this order: DeleteTacheAsync drops unsent tasks and
        /// those sent more than 14 days ago, GetRealizedTaches replaces every sent task with the
        /// server's realized list, GetUserByCle refreshes the user's status, and UpdateTableActions
        /// downloads the current tasks. The flag then selects what the user sees.
        /// </summary>
        private async Task UpdateTableActionsAfterSync(bool isAfterAsyncAction)
        {
            await DeleteTacheAsync();
            await GetRealizedTaches();
            await GetUserByCle();
            var newactionsTravaux = await UpdateTableActions();


            // isAfterAsyncAction is true when this is reached after local items were uploaded or
            // checked. It is false when reached from CheckAnnulAfterSync or ShowMsgAnnulation. The
            // false path shows message 202 instead of navigating to the home page.
            if (isAfterAsyncAction)
            {
                // A null list means UpdateTableActions already showed message 212, so nothing more
                // is shown. A non-empty list with a counter above zero also ends silently.
                if (newactionsTravaux != null)
                {
                    if (newactionsTravaux.Count > 0 && ActionToSyncNumbers == 0)
                    {
                        ActionNumbers = newactionsTravaux.Count;
                        await ClosePopups();
                        // This push goes through Application.Current.MainPage's Navigation, while
                        // the other paths to HomeView go through _iNavigationService.
                        await Current.MainPage.Navigation.PushAsync(new HomeView());
                    }
                    // An empty download means the user has no current actions. Code "0139" is
                    // stored and message 103 is shown.
                    if (newactionsTravaux.Count == 0)
                    {
                        DeviceExceptionModel device = new DeviceExceptionModel
                        {
                            Date_exception = DateTime.Now,
                            Marque = DeviceInfo.Name,
                            Version_android = DeviceInfo.VersionString,
                            Id_user = currentuserid,
                            Libelle = "Synchronisation ",
                            Explication = "Le user n'a pas des actions en cours",
                            Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                            Interface = "Acceuil",
                            Code_ER = "0139"
                        };

                        await _iDeviceExceptionRepository.Insert(device);

                        await ShowPopup(AppResources.msg103, "Synchronisation", new Command(async () =>
                        {
                            await ClosePopups();
                        }));

                    }

                }
            }
            else if (newactionsTravaux != null)
            {
                // On the path with nothing uploaded, a non-empty download stores code "0140" and
                // shows message 202, whose OK goes home. An empty download shows message 103 as on
                // the other path.
                if (newactionsTravaux.Count > 0)
                {
                    ActionNumbers = newactionsTravaux.Count;
                    DeviceExceptionModel device = new DeviceExceptionModel
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Action refusée ",
                        Explication = "Le user n'a pas de tâche réalisée non synchronisée.",
                        Message = "202 – Vous n'avez pas de tâche réalisée non synchronisée.",
                        Interface = "Synchronisation",
                        Code_ER = "0140"
                    };


                    await _iDeviceExceptionRepository.Insert(device);

                    await ShowPopup(AppResources.msg202, "Action refusée", new Command(() =>
                    {
                        OkPressedhome();
                    }));
                }
                if (newactionsTravaux.Count == 0)
                {
                    DeviceExceptionModel device = new DeviceExceptionModel
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Synchronisation ",
                        Explication = "Le user n'a pas des actions en cours",
                        Message = "103 – Vous n'avez pas d'actions en cours. Veuillez contacter votre référent.",
                        Interface = "Synchronisation",
                        Code_ER = "0139"
                    };

                    await _iDeviceExceptionRepository.Insert(device);

                    await ShowPopup(AppResources.msg103, "Synchronisation", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }
            }


        }

        /// <summary>
        /// Used when nothing was pending. If tasks are stored locally, it asks the server for the
        /// user's cancelled actions and keeps those whose Id_tache matches a stored task, copying
        /// that task's Title onto them before ShowMsgAnnulation runs. An empty local table goes
        /// straight to UpdateTableActionsAfterSync(false).
        /// </summary>
        private async Task CheckAnnulAfterSync()
        {
            listActionsAnnulees = new List<AppointmentSql>();
            var actions = await _iActionsRepository.Get();

            if (actions != null && actions.Count > 0)
            {
                try
                {
                    var result = await _iVELTAREXService.GetActionsAnnuleesByUser(currentuserid);
                    if (result != null && result.Count > 0)
                    {
                        foreach (var action in result)
                        {
                            // A server action is added once for each stored task with the same
                            // Id_tache, so two local rows for one task give two entries.
                            foreach (var oldaction in actions)
                            {
                                if (oldaction.Id_tache == action.Id_tache)
                                {
                                    action.Title = oldaction.Title;
                                    listActionsAnnulees.Add(action);
                                }
                            }
                        }
                    }
                    await ShowMsgAnnulation();
                }
                catch (Exception ex)
                {
                    DeviceExceptionModel device = new DeviceExceptionModel
                    {
                        Date_exception = DateTime.Now,
                        Marque = DeviceInfo.Name,
                        Version_android = DeviceInfo.VersionString,
                        Id_user = currentuserid,
                        Libelle = "Echec envoi tâches annulées",
                        Explication = ex.ToString(),
                        Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                        Interface = "Synchronisation",
                        Code_ER = "0135"
                    };

                    await _iDeviceExceptionRepository.Insert(device);

                    await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }
            }
            else
                await UpdateTableActionsAfterSync(false);
        }

        /// <summary>
        /// Shows one cancelled action per call, with no device record stored, and OK calls this
        /// method again through RunIsBusyTaskAsync. The shown entry is removed after ShowPopup
        /// returns. Once the list is empty the tables are refreshed with the flag set to false.
        /// </summary>
        private async Task ShowMsgAnnulation()
        {
            if (listActionsAnnulees.Count > 0)
            {
                var actionAnnulee = listActionsAnnulees.FirstOrDefault();

                await ShowPopup(string.Format("217 – La tâche {0} a été annulée et a été remplacée par la tache {1}", actionAnnulee.Title, actionAnnulee.Title), "Synchro – Tâche annulée", new Command(async () =>
                {
                    await RunIsBusyTaskAsync(async () =>
                    {
                        await ShowMsgAnnulation();
                    });
                }));
                listActionsAnnulees.Remove(actionAnnulee);
            }
            else
                await UpdateTableActionsAfterSync(false);
        }

        /// <summary>
        /// Deletes every unsent task and every sent task whose DateSynchro is before today's
        /// midnight minus 14 days, each with its problem rows. A task sent 15 days ago goes, one
        /// sent 10 days ago stays. ActionNumbers is reset to zero here, and UpdateTaches counts it
        /// back up.
        /// </summary>
        private async Task DeleteTacheAsync()
        {
            List<AppointmentSql> tachetodelete = (await _iActionsRepository.Get()).Where(x => (x.IsSynchronized == true && (x.DateSynchro < DateTime.Today.AddDays(-14))) || x.IsSynchronized == false).ToList();
            if (tachetodelete != null && tachetodelete.Count > 0)
            {
                foreach (AppointmentSql tache in tachetodelete)
                {
                    var pbToDelete = await _iActionPbRepository.Get<PbTacheModel>(x => x.IdTache == tache.Id_tache);
                    if (pbToDelete != null && pbToDelete.Count > 0)
                    {
                        foreach (var pb in pbToDelete)
                        {
                            await _iActionPbRepository.Delete(pb);
                        }
                    }
                    await _iActionsRepository.Delete(tache);
                }
            }
            ActionNumbers = 0;
        }
        /// <summary>
        /// Reads the user's status from the server by curentcleActiv. Only statuses 5 and 4 change
        /// anything: the stored user and curentstatut take that value, and msg127 or msg126 is
        /// shown. Any other status leaves the stored user as it is. Failures store code "0135" and
        /// show message 107.
        /// </summary>
        private async Task GetUserByCle()
        {
            try
            {
                var user = await _iVELTAREXService.GetUserByCle(curentcleActiv);
                if (user.Statut == 5)
                {
                    var CurrentUserToUpdate = (await _iUserRepository.Get()).FirstOrDefault();
                    curentstatut = 5;
                    CurrentUserToUpdate.Statut = curentstatut;
                    await _iUserRepository.Update(CurrentUserToUpdate);

                    await ShowPopup(AppResources.msg127, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }
                else if (user.Statut == 4)
                {
                    var CurrentUserToUpdate = (await _iUserRepository.Get()).FirstOrDefault();
                    curentstatut = 4;
                    CurrentUserToUpdate.Statut = curentstatut;
                    await _iUserRepository.Update(CurrentUserToUpdate);

                    await ShowPopup(AppResources.msg126, "Droits d’accès", new Command(async () =>
                    {
                        await ClosePopups();
                    }));
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Echec récuperation user par clé ",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Acceuil",
                    Code_ER = "0135"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(async () =>
                {
                    await ClosePopups();
                }));
            }
        }

        /// <summary>
        /// Deletes the stored sent tasks, then stores every realized task from the server. Each
        /// task is marked IsSynchronized, each problem row is upserted as IsRealised, and each
        /// device problem row is upserted as synchronized with Statut 1. A null result stores
        /// nothing. Failures store code "0117" and show message 107, whose OK goes home.
        /// </summary>
        private async Task GetRealizedTaches()
        {
            await DeleteRealizedTaches();
            try
            {

                var result = await _iVELTAREXService.GetRealizedTachesByUser(currentuserid);
                listOfPbs = new List<PbTacheModel>();
                listOfPbsDevice = new List<PbTacheDeviceModel>();
                if (result != null)
                {
                    foreach (var action in result)
                    {
                        // The IsSynchronized flag lets the next call to DeleteRealizedTaches find
                        // and remove these rows before they are loaded again.
                        action.Tache.IsSynchronized = true;
                        await _iActionsRepository.Insert(action.Tache);
                        listOfPbs = action.PbTaches;
                        foreach (var pb in listOfPbs)
                        {
                            pb.IsRealised = true;
                            await _iActionPbRepository.InsertOrUpdate(pb);
                        }
                        if (action.PbTachesDevice.Count > 0)
                        {
                            listOfPbsDevice = action.PbTachesDevice;
                            foreach (var pbdevice in listOfPbsDevice)
                            {
                                // Written as synchronized with Statut 1 so that SynchroTaches's
                                // device queue, which takes Statut 1 rows not yet synchronized,
                                // does not send these rows back.
                                pbdevice.IsSynchronized = true;
                                pbdevice.Statut = 1;
                                await _iActionPbDeviceRepository.InsertOrUpdate(pbdevice);
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                DeviceExceptionModel device = new DeviceExceptionModel
                {
                    Marque = DeviceInfo.Name,
                    Version_android = DeviceInfo.VersionString,
                    Date_exception = DateTime.Now,
                    Id_user = currentuserid,
                    Libelle = "Insertion tâches",
                    Explication = ex.ToString(),
                    Message = "107 – Tentative de mise à jour impossible. Veuillez contacter votre référent métier.",
                    Interface = "Identification",
                    Code_ER = "0117"
                };

                await _iDeviceExceptionRepository.Insert(device);

                await ShowPopup(AppResources.msg107, "Echec envoi infos", new Command(() =>
                {
                    OkPressedhome();
                }));
            }
        }

        /// <summary>
        /// Removes every task flagged IsSynchronized along with its problem rows and its device
        /// problem rows, so GetRealizedTaches can reload them without leaving older copies behind.
        /// </summary>
        private async Task DeleteRealizedTaches()
        {
            List<AppointmentSql> tachetodelete = (await _iActionsRepository.Get()).Where(x => x.IsSynchronized == true).ToList();

            if (tachetodelete != null && tachetodelete.Count > 0)
            {
                foreach (AppointmentSql tache in tachetodelete)
                {
                    var pbToDelete = await _iActionPbRepository.Get<PbTacheModel>(x => x.IdTache == tache.Id_tache);
                    var pbdevicetodelete = await _iActionPbDeviceRepository.Get<PbTacheDeviceModel>(x => x.IdTache == tache.Id_tache);
                    if (pbToDelete != null && pbToDelete.Count > 0)
                    {
                        foreach (var pb in pbToDelete)
                        {
                            await _iActionPbRepository.Delete(pb);
                        }
                    }
                    if (pbdevicetodelete != null && pbdevicetodelete.Count > 0)
                    {
                        foreach (var pb in pbdevicetodelete)
                        {

                            await _iActionPbDeviceRepository.Delete(pb);
                        }
                    }
                    await _iActionsRepository.Delete(tache);

                }
            }
        }


        /// <summary>
        /// Command target of several failure popups. It is async void, so the popup command does
        /// not wait: it closes the popups and then navigates to HomeView through the navigation
        /// service.
        /// </summary>
        private async void OkPressedhome()
        {
            await ClosePopups();
            await _iNavigationService.NavigateTo(new HomeView());
        }
    }
}
