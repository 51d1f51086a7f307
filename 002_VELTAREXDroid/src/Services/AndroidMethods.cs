/*
 * Closes the app by finishing the current activity along with those below it in its task that
 * share its affinity.
 */
using Plugin.CurrentActivity;
using VELTAREX.Services;

[assembly: Xamarin.Forms.Dependency(typeof(VELTAREX.Droid.Services.AndroidMethods))]

namespace VELTAREX.Droid.Services
{
    public class AndroidMethods : IAndroidMethods
    {
        public void CloseApp()
        {
            CrossCurrentActivity.Current.Activity.FinishAffinity();
        }
    }
}
