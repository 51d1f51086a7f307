using Android.Content;
using Plugin.CurrentActivity;
using VELTAREX.Services;

[assembly: Xamarin.Forms.Dependency(typeof(VELTAREX.Droid.Services.AppStoreService))]

namespace VELTAREX.Droid.Services
{
    public class AppStoreService : IAppStoreService
    {
        /// <summary>
        /// Opens the app's page in the store, found by its package name.
        /// </summary>
        public void OpenStore()
        {
            var uri = Android.Net.Uri.Parse($"market://details?id={Android.App.Application.Context.PackageName}");
            CrossCurrentActivity.Current.Activity.StartActivity(new Intent(Intent.ActionView, uri));
        }
    }
}
