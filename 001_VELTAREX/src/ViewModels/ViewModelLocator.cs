/*
 * Registers the view models, the service and navigation interfaces, and one generic repository per
 * model type in MVVM Light's SimpleIoc default container. It exposes one property per view model
 * that resolves it from that container. SimpleIoc creates each default instance on first request
 * and returns it afterwards, so every caller of a property shares one view model object. The
 * constructor must run before any property is read, since the container can only resolve types
 * that were registered.
 */
using GalaSoft.MvvmLight.Ioc;
using VELTAREX.Models;
using VELTAREX.Repositories;
using VELTAREX.Services;

namespace VELTAREX.ViewModels
{
    /// <summary>
    /// Keeps no state of its own: every registration lives in SimpleIoc.Default, a static container
    /// shared with any other code that uses it.
    /// </summary>
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // Concrete view models are registered under their own class, so they are resolved by
            // that class with no interface in between.
            SimpleIoc.Default.Register<HomeViewModel>();
            SimpleIoc.Default.Register<PlanViewModel>();
            SimpleIoc.Default.Register<LoginViewModel>();
            SimpleIoc.Default.Register<PhotoViewModel>();
            SimpleIoc.Default.Register<CommentViewModel>();
            SimpleIoc.Default.Register<PlaningViewModel>();
            SimpleIoc.Default.Register<EscaladeViewModel>();
            SimpleIoc.Default.Register<ActionToSaveViewModel>();
            SimpleIoc.Default.Register<FicheInfoViewModel>();
            SimpleIoc.Default.Register<PhotosListViewModel>();
            SimpleIoc.Default.Register<ActionMapsViewModel>();
            SimpleIoc.Default.Register<ActionSavedViewModel>();
            SimpleIoc.Default.Register<ActionsListViewModel>();
            SimpleIoc.Default.Register<DocumentsListViewModel>();
            SimpleIoc.Default.Register<SynchronisationViewModel>();
            SimpleIoc.Default.Register<ActionsListSavedViewModel>();
            SimpleIoc.Default.Register<FichiersMesuresViewModel>();
            SimpleIoc.Default.Register<ActionPlaningSelectedViewModel>();
            // Mapping an interface to a class lets SimpleIoc build VELTAREXService or
            // NavigationService wherever a constructor of a registered type asks for
            // IVELTAREXService or INavigationService.
            SimpleIoc.Default.Register<IVELTAREXService, VELTAREXService>();
            SimpleIoc.Default.Register<INavigationService, NavigationService>();
            // Each model type gets its own closed generic mapping, so IRepository<UserModel> and
            // IRepository<PbTacheModel> resolve to separate Repository objects. A model type
            // without a line here has no repository in the container.
            SimpleIoc.Default.Register<IRepository<UserModel>, Repository<UserModel>>();
            SimpleIoc.Default.Register<IRepository<PbTacheModel>, Repository<PbTacheModel>>();
            SimpleIoc.Default.Register<IRepository<ProbPhotoModel>, Repository<ProbPhotoModel>>();
            SimpleIoc.Default.Register<IRepository<ProbMesureModel>, Repository<ProbMesureModel>>();
            SimpleIoc.Default.Register<IRepository<AppointmentSql>, Repository<AppointmentSql>>();
            SimpleIoc.Default.Register<IRepository<ActionPlanModel>, Repository<ActionPlanModel>>();
            SimpleIoc.Default.Register<IRepository<ActionPhotoModel>, Repository<ActionPhotoModel>>();
            SimpleIoc.Default.Register<IRepository<ActionCommentModel>, Repository<ActionCommentModel>>();
            SimpleIoc.Default.Register<IRepository<FichierMesureModel>, Repository<FichierMesureModel>>();
            SimpleIoc.Default.Register<IRepository<ActionEscaladeModel>, Repository<ActionEscaladeModel>>();
            SimpleIoc.Default.Register<IRepository<PbTacheDeviceModel>, Repository<PbTacheDeviceModel>>();
            SimpleIoc.Default.Register<IRepository<LibellePhotoModel>, Repository<LibellePhotoModel>>();
            SimpleIoc.Default.Register<IRepository<DeviceExceptionModel>, Repository<DeviceExceptionModel>>();
        }

        /// <summary>
        /// Every read asks the container again rather than caching in a field. It still returns the
        /// same PhotoViewModel each time because SimpleIoc holds one default instance per type, and
        /// the properties below work the same way.
        /// </summary>
        public PhotoViewModel PhotoViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PhotoViewModel>();
            }
        }
        public DocumentsListViewModel DocumentsListViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<DocumentsListViewModel>();
            }
        }

        public FichiersMesuresViewModel FichiersMesuresViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<FichiersMesuresViewModel>();
            }
        }
        public FicheInfoViewModel FicheInfoViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<FicheInfoViewModel>();
            }
        }
        public PhotosListViewModel PhotosListViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PhotosListViewModel>();
            }
        }
        public PlanViewModel PlanViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PlanViewModel>();
            }
        }

        public LoginViewModel LoginViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<LoginViewModel>();
            }
        }

        public HomeViewModel HomeViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<HomeViewModel>();
            }
        }
        public ActionPlaningSelectedViewModel ActionPlaningSelectedViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ActionPlaningSelectedViewModel>();
            }
        }
        public SynchronisationViewModel SynchronisationViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<SynchronisationViewModel>();
            }
        }

        public PlaningViewModel PlaningViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<PlaningViewModel>();
            }
        }

        public CommentViewModel CommentViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<CommentViewModel>();
            }
        }

        public ActionsListViewModel ActionsListViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ActionsListViewModel>();
            }
        }

        public ActionSavedViewModel ActionSavedViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ActionSavedViewModel>();
            }
        }
        public ActionsListSavedViewModel ActionsListSavedViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ActionsListSavedViewModel>();
            }
        }

        public ActionToSaveViewModel ActionToSaveViewModel
        {
            get
            {
                return SimpleIoc.Default.GetInstance<ActionToSaveViewModel>();
            }
        }

        public EscaladeViewModel EscaladeViewModel
            {
                get
                {
                    return SimpleIoc.Default.GetInstance<EscaladeViewModel>();
                }
            }

            public ActionMapsViewModel ActionMapsViewModel
            {
                get
                {
                    return SimpleIoc.Default.GetInstance<ActionMapsViewModel>();
                }
            }

        public static void Cleanup()
        {
        }
    }
}
