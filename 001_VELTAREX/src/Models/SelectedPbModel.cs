/*
 * Bindable wrapper that holds a PbTacheModel, a PbTacheDeviceModel, a flag saying which kind it
 * stands for, and a checked state. Both references raise PropertyChanged on every assignment,
 * while the two flags raise it only when their value really changes. Only IsChecked also sends a
 * MessagingCenter message, so selection changes reach listeners outside the binding. Nothing here
 * ties IsPbTacheDevice to which of the two references is actually set, so the code that fills
 * these objects must keep them consistent.
 */
using System.ComponentModel;
using Xamarin.Forms;

namespace VELTAREX.Models
{
    public class SelectedPbModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The two references are independent fields; either, both or neither may be null.
        /// </summary>
        private PbTacheModel pbTache;
        private PbTacheDeviceModel pbTacheDevice;
        private bool isPbTacheDevice;
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public PbTacheModel PbTache
        {
            get { return pbTache; }
            // Every assignment raises PropertyChanged, even when the same instance is set again.
            set
            {
                pbTache = value;
                OnPropertyChanged("PbTache");
            }
        }
        public PbTacheDeviceModel PbTacheDevice
        {
            get { return pbTacheDevice; }
            set
            {
                pbTacheDevice = value;
                OnPropertyChanged("PbTacheDevice");
            }
        }
        public bool IsPbTacheDevice
        {
            get { return isPbTacheDevice; }
            set
            {
                // Changing this flag sends no message, so only bound views learn of it.
                if (isPbTacheDevice != value)
                {
                    isPbTacheDevice = value;
                    OnPropertyChanged("IsPbTacheDevice");
                }
            }
        }
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged("IsChecked");
                    // Sends True or False as text under IsCheckedUpdated, a message name distinct
                    // from the photo and choice models, so subscribers to one do not receive the
                    // others.
                    MessagingCenter.Send(isChecked.ToString(), "IsCheckedUpdated");
                }
            }
        }
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
