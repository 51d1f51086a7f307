/*
 * Bindable choice item: Choice and ChoiceId raise PropertyChanged on every assignment, while
 * IsChecked raises it only on a real change and also sends a MessagingCenter message. Views bound
 * to a list of these can react to selection either through bindings or through the message.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace VELTAREX.Models
{
    public class SelectedChoiceModel : INotifyPropertyChanged
    {
        private string choice;
        private int choiceId;
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Choice
        {
            get { return choice; }
            // There is no equality check here, so assigning the same text still raises
            // PropertyChanged.
            set
            {
                choice = value;
                OnPropertyChanged("Choice");
            }
        }
        public int ChoiceId
        {
            get { return choiceId; }
            set
            {
                choiceId = value;
                OnPropertyChanged("ChoiceId");
            }
        }
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // Skips notification when the value is unchanged, so setting true twice sends one
                // message, not two.
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged("IsChecked");
                    // The payload is True or False as text under IsCheckedChoiceUpdated, with no
                    // reference to this item, so a subscriber has to re-read the list to find
                    // which choice changed.
                    MessagingCenter.Send(isChecked.ToString(), "IsCheckedChoiceUpdated");
                }
            }
        }
        /// <summary>
        /// Virtual, so a subclass can add work on each notification while keeping the event raise.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
