/*
 * Drives a tabbed detail screen for one saved task. Five boolean selection flags each swap their
 * tab's icon between a normal image and a "Selected" image, and when a flag is set true it
 * broadcasts a MessagingCenter message so the matching subview loads its content. Two subscribed
 * messages, "SavedViewLoaded" and "EscaladeDetailLoaded", prepare the screen: both take the title
 * from the shared currenttache, but they set IsEscaladeSession and the escalation comment
 * differently. TapCommand leaves the screen by asking the right list page to reload and then
 * popping the navigation stack.
 */
using System.Windows.Input;
using Xamarin.Forms;
using VELTAREX.Repositories;
using VELTAREX.Models;
using VELTAREX.Views;
using VELTAREX.Services;
using VELTAREX.Messages;
using Xamarin.Essentials;
using System;

namespace VELTAREX.ViewModels
{
    public class ActionSavedViewModel : BaseViewModel
    {
        /// <summary>
        /// Selection state for the five tabs; each flag has a matching icon field below that holds
        /// the image currently shown.
        /// </summary>
        private bool isSelectedPhoto;
        private bool isSelectedPlan;
        private bool isSelectedComment;
        private bool isSelectedEscalad;
        private bool isSelectedFichier;
        private string title;
        private bool _isEscaladeSession;

        /// <summary>
        /// Each initial icon equals the false branch of its selection setter, so every tab shows as
        /// unselected before any flag is set.
        /// </summary>
        private string iconPhoto = "photo.png";
        private string iconPlan = "agenda.png";
        private string iconComment = "comments.png";
        private string iconEscalad = "attention.png";
        private string iconFichier = "MesureIconDesabled.png";

        public bool IsEscaladeSession
        {
            get { return _isEscaladeSession; }
            set
            {
                _isEscaladeSession = value;
                OnPropertyChanged(nameof(IsEscaladeSession));
            }
        }

        public bool IsSelectedPhoto
        {
            get => isSelectedPhoto;
            set
            {
                isSelectedPhoto = value;
                OnPropertyChanged(nameof(IsSelectedPhoto));
                // Setting true shows "photoSelected.png"; setting false puts back "photo.png" and
                // sends no message.
                IconPhoto = isSelectedPhoto ? "photoSelected.png" : "photo.png";
                if (isSelectedPhoto)
                {
                    // ResizeFile, which is not declared in this class, travels as DataLoaded so
                    // the photo subview gets it together with the load signal.
                    MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages
                    {
                        DataLoaded = ResizeFile
                    }, "ImageDetailsLoaded");
                }
            }
        }

        public bool IsSelectedFichier
        {
            get => isSelectedFichier;
            set
            {
                isSelectedFichier = value;
                OnPropertyChanged(nameof(IsSelectedFichier));
                IconFichier = isSelectedFichier ? "MesureEnabledIcon.png" : "MesureIconDesabled.png";
                if (isSelectedFichier)
                {
                    // The message carries no payload; subscribers react to the
                    // "MesureDetailsLoaded" key alone.
                    MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages
                    {
                    }, "MesureDetailsLoaded");
                }
            }
        }

        public bool IsSelectedPlan
        {
            get => isSelectedPlan;
            set
            {
                isSelectedPlan = value;
                OnPropertyChanged(nameof(IsSelectedPlan));
                IconPlan = isSelectedPlan ? "agendaSelected.png" : "agenda.png";
                if (IsSelectedPlan)
                {
                    // PhotoImagePhoto is sent as Data, so the plan subview receives the current
                    // image with its load request.
                    MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages
                    {
                        Data = PhotoImagePhoto
                    }, "ImagePlanDataLoaded");
                }
            }
        }

        public bool IsSelectedComment
        {
            get => isSelectedComment;
            set
            {
                isSelectedComment = value;
                OnPropertyChanged(nameof(IsSelectedComment));
                IconComment = isSelectedComment ? "commentsSelected.png" : "comments.png";
                if (isSelectedComment)
                {
                    MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages
                    {
                    }, "CommentDetailsLoaded");
                }
            }
        }

        public bool IsSelectedEscalad
        {
            get => isSelectedEscalad;
            set
            {
                isSelectedEscalad = value;
                OnPropertyChanged(nameof(IsSelectedEscalad));
                IconEscalad = isSelectedEscalad ? "attentionSelected.png" : "attention.png";
                // isEscaladePbClic decides which escalation view loads: false sends
                // "EscaladeViewLoaded", true sends "EscaladeViewPbLoaded", and deselecting sends
                // neither.
                if (isSelectedEscalad && !isEscaladePbClic)
                {
                    MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages(), "EscaladeViewLoaded");
                }
                else if (isSelectedEscalad && isEscaladePbClic)
                {
                    MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages(), "EscaladeViewPbLoaded");
                }
            }
        }



        public string IconPhoto
        {
            get => iconPhoto;
            set
            {
                iconPhoto = value;
                OnPropertyChanged(nameof(IconPhoto));
            }
        }

        public string IconPlan
        {
            get => iconPlan;
            set
            {
                iconPlan = value;
                OnPropertyChanged(nameof(IconPlan));
            }
        }

        public string IconComment
        {
            get => iconComment;
            set
            {
                iconComment = value;
                OnPropertyChanged(nameof(IconComment));
            }
        }

        public string IconEscalad
        {
            get => iconEscalad;
            set
            {
                iconEscalad = value;
                OnPropertyChanged(nameof(IconEscalad));
            }
        }

        public string IconFichier
        {
            get => iconFichier;
            set
            {
                iconFichier = value;
                OnPropertyChanged(nameof(IconFichier));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public ICommand TapCommand { get; set; }

        /// <summary>
        /// The two subscriptions are what fill the screen; until one of these messages arrives,
        /// Title stays null and IsEscaladeSession stays false.
        /// </summary>
        public ActionSavedViewModel()
        {
            TapCommand = new Command(OnTapped);
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "EscaladeDetailLoaded", (m) =>
            {
                InitSavedView(m.Data);
            }, null);
            MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "SavedViewLoaded", (m) =>
            {
                Init();
            }, null);
        }

        /// <summary>
        /// Entry from an escalation detail: it hides the escalation session and keeps the message
        /// payload's text as the current escalation comment; the payload must be non-null because
        /// ToString is called on it.
        /// </summary>
        private void InitSavedView(object data)
        {
            IsEscaladeSession = false;
            currentEscaladeComment = data.ToString();
            Title = currenttache.Title;
        }

        /// <summary>
        /// Entry from the saved-task list: IsEscaladeSession is the inverse of isEscaladeclic. The
        /// list page sets isEscaladeclic to false before sending "SavedViewLoaded", so the flag
        /// becomes true here, and any earlier escalation comment is cleared.
        /// </summary>
        private void Init()
        {
            IsEscaladeSession = !isEscaladeclic;
            currentEscaladeComment = string.Empty;
            Title = currenttache.Title;
        }

        /// <summary>
        /// The reload message goes out before PopAsync, so the list page is asked to refresh before
        /// it reappears. isEscaladeclic picks the target: true sends "ActionsListViewLoaded", false
        /// sends "ActionsListSavedViewLoaded".
        /// </summary>
        private async void OnTapped(object s)
        {
            try
            {
                await ShowLoadingPopup(string.Empty);
                if (isEscaladeclic)
                {
                    MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages(), "ActionsListViewLoaded");
                }
                else
                {
                    MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
                }
                await Application.Current.MainPage.Navigation.PopAsync();
                await ClosePopups();

            }
            catch (Exception ex)
            {
                // Any failure while sending or navigating only closes the loading popup; nothing
                // is recorded or shown to the user.
                await ClosePopups();
            }
        }
    }
}
