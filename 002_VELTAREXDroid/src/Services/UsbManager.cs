using System.Linq;
using VELTAREX.Services;

[assembly: Xamarin.Forms.Dependency(typeof(VELTAREX.Droid.Services.UsbManager))]

namespace VELTAREX.Droid.Services
{
    public class UsbManager : IUsbManager
    {
        /// <summary>
        /// The name of the first USB device Android's USB service sees attached, or null when none is.
        /// </summary>
        public string IsdetectedUSB()
        {
            var usb = (Android.Hardware.Usb.UsbManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.UsbService);
            return usb.DeviceList.Values.FirstOrDefault()?.DeviceName;
        }
    }
}
