/*
 * Bindable photo row whose IsChecked changes notify both data bindings and MessagingCenter
 * subscribers. The other properties are plain auto-properties that raise no change events.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace VELTAREX.Models
{
    public class PhotoPlanModel : INotifyPropertyChanged
    {
        private bool isChecked;
        public event PropertyChangedEventHandler PropertyChanged;
        public int id { get; set; }

        public string NomPhoto { get; set; }
        public string TypePhoto { get; set; }
        public string IdentifiantTechnique { get; set; }
        public string Unit { get; set; }
        public string Color { get; set; }
        public string color { get; set; }
        public string imageSource { get; set; }
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                // The equality check keeps a repeated assignment of the same value from raising
                // PropertyChanged or sending a message.
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged("IsChecked");
                    // Broadcasts the new state as the string True or False under
                    // IsCheckedPhotoUpdated; the sender is that string, not this model, so
                    // subscribers cannot tell which photo changed.
                    MessagingCenter.Send(isChecked.ToString(), "IsCheckedPhotoUpdated");
                }
            }
        }
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
