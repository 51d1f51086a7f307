/*
 * Opens the system chooser so the user can select several files of one MIME type. It then waits on
 * a TaskCompletionSource stored on MainActivity.Instance. The returned task finishes only when
 * that source is completed with the picked files.
 */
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
        /// Passed as the request code to StartActivityForResult, so the returning result can be
        /// matched to this picker.
        /// </summary>
        internal const int MultiPickerResultCode = 9793;
        public async Task<IList<MediaFile>> PickTxtFilesAsync()
        {
            return await PickMediaAsync("text/plain", "Sélectionner fichiers", MultiPickerResultCode);
        }

        public async Task<IList<MediaFile>> PickSorFilesAsync()
        {
            return await PickMediaAsync("application/octet-stream", "Sélectionner fichiers", MultiPickerResultCode);
        }

        private async Task<IList<MediaFile>> PickMediaAsync(string type, string title, int resultCode)
        {
            try
            {                
                var pickIntent = new Intent(Intent.ActionGetContent);
                pickIntent.SetType(type);
                pickIntent.PutExtra(Intent.ExtraAllowMultiple, true);                
                CrossCurrentActivity.Current.Activity.StartActivityForResult(Intent.CreateChooser(pickIntent, title), resultCode);
                // StartActivityForResult returns at once and the result arrives later through the
                // activity, so the source is in place first. Each call replaces it, and an earlier
                // pending pick is then never completed.
                MainActivity.Instance.mediaPickedTcs = new TaskCompletionSource<IList<MediaFile>>();
                return await MainActivity.Instance.mediaPickedTcs.Task;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
