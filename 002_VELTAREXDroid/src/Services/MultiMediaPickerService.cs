using Android.Content;
using VELTAREX.Models;
using VELTAREX.Services;
using Plugin.CurrentActivity;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VELTAREX.Droid.Services
{
    public class MultiMediaPickerService : IMultiMediaPickerService
    {
        /// <summary>
        /// The same request code is used for both pickers. MainActivity completes the shared
        /// completion source when the result comes back.
        /// </summary>
        private int MultiPickerResultCode = 9793;
        public async Task<IList<MediaFile>> PickTxtFilesAsync()
        {
            IList<MediaFile> result = await PickMediaAsync("text/plain", "Sélectionner fichiers", MultiPickerResultCode);
            return result;
        }

        public async Task<IList<MediaFile>> PickSorFilesAsync()
        {
            IList<MediaFile> result = await PickMediaAsync("application/octet-stream", "Sélectionner fichiers", MultiPickerResultCode);
            return result;
        }

        private async Task<IList<MediaFile>> PickMediaAsync(string type, string title, int resultCode)
        {
            try
            {                
                // Opens a chooser that allows multiple selection of the given MIME type.
                var imageIntent = new Intent(Intent.ActionGetContent);
                imageIntent.SetType(type);
                imageIntent.PutExtra(Intent.ExtraAllowMultiple, true);                
                CrossCurrentActivity.Current.Activity.StartActivityForResult(Intent.CreateChooser(imageIntent, title), resultCode);
                // The completion source is replaced on every call. A pick that overlaps an earlier
                // one leaves the earlier task waiting forever.
                MainActivity.Instance.mediaPickedTcs = new TaskCompletionSource<IList<MediaFile>>();
                IList<MediaFile> result = await MainActivity.Instance.mediaPickedTcs.Task;
                return result;
            }
            catch (Exception e)
            {
                // Rethrowing this way resets the stack trace.
                throw e;
            }
        }
    }
}
