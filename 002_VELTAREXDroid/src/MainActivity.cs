/*
 * Android entry activity: it registers the platform services and the CircleView renderer with
 * Xamarin.Forms, starts the shared App and publishes itself through the static Instance. A caller
 * that wants picked media sets mediaPickedTcs and then starts an activity with
 * MultiMediaPickerService.MultiPickerResultCode. OnActivityResult then turns each returned URI
 * into a MediaFile holding the file's bytes and completes that source.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Plugin.CurrentActivity;
using VELTAREX.Droid.CustomRenderer;
using VELTAREX.Droid.Helpers;
using VELTAREX.Droid.Services;
using VELTAREX.Models;

[assembly: Xamarin.Forms.Dependency(typeof(FileManager))]
[assembly: Xamarin.Forms.Dependency(typeof(MediaService))]
[assembly: Xamarin.Forms.Dependency(typeof(MultiMediaPickerService))]
[assembly: Xamarin.Forms.Dependency(typeof(SQLite_Android))]
[assembly: Xamarin.Forms.ExportRenderer(typeof(VELTAREX.CustomRenderer.CircleView), typeof(CircleViewRenderer))]

namespace VELTAREX.Droid
{
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        public static MainActivity Instance { get; private set; }

        public TaskCompletionSource<IList<MediaFile>> mediaPickedTcs { get; set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Assigned before LoadApplication so that code run while App is built can already
            // reach this activity.
            Instance = this;
            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            // Forms and maps must be initialised before LoadApplication creates the App and its
            // pages.
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            global::Xamarin.FormsMaps.Init(this, savedInstanceState);
            LoadApplication(new App());
        }

        /// <summary>
        /// Completes the picker's completion source with the chosen files; a cancelled pick gives
        /// an empty list.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Results for other request codes, or with no waiting caller, are ignored.
            if (requestCode != MultiMediaPickerService.MultiPickerResultCode || mediaPickedTcs == null)
            {
                return;
            }
            var uris = new List<Android.Net.Uri>();
            if (resultCode == Result.Ok && data != null)
            {
                // Several picked items arrive in ClipData and a single one in Data, so ClipData is
                // checked first.
                if (data.ClipData != null)
                {
                    for (int i = 0; i < data.ClipData.ItemCount; i++)
                    {
                        uris.Add(data.ClipData.GetItemAt(i).Uri);
                    }
                }
                else if (data.Data != null)
                {
                    uris.Add(data.Data);
                }
            }
            var files = new List<MediaFile>();
            foreach (var uri in uris)
            {
                // Name and Extension come from the URI path, e.g. /x/photo.jpg gives photo and
                // .jpg.
                files.Add(new MediaFile
                {
                    Name = Path.GetFileNameWithoutExtension(uri.Path),
                    Extension = Path.GetExtension(uri.Path),
                    Path = uri.Path,
                    Byte = FilesHelper.Getfile(ContentResolver.OpenInputStream(uri))
                });
            }
            // TrySetResult does not throw if the source is already completed.
            mediaPickedTcs.TrySetResult(files);
        }
    }
}
