using VELTAREX.Services;

[assembly: Xamarin.Forms.Dependency(typeof(VELTAREX.Droid.Services.UsbManager))]

namespace VELTAREX.Droid.Services
{
    public class UsbManager : IUsbManager
    {
        /// <summary>
        /// The name of the attached USB key (the phone's PHONE_USB), or null when none is attached.
        /// </summary>
        public string IsdetectedUSB()
        {
            var name = System.Environment.GetEnvironmentVariable("PHONE_USB");
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }
}
