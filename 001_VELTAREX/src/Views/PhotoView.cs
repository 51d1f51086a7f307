/*
 * Lays out photos in a three-column grid that starts with an add-photo button in its top-left
 * cell, driven by messages sent through MessagingCenter. "PhotoDataLoaded" places the next image
 * in the cell after the last one, while "ImageDetailsLoaded" and "ImageProbLoaded" take every
 * image out of the grid. The row and column counters are shared between adding and clearing:
 * clearing resets them so the next image lands beside the button again.
 */
using VELTAREX.Messages;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoView : ContentView
    {
        private const int MaxColumns = 3;
        private double _rowHeight;
        /// <summary>
        /// Row and column of the most recent image; starting at 0,0 means the button's cell counts
        /// as filled.
        /// </summary>
        private int _currentRow;
        private int _currentColumn;

        public PhotoView()
        {
            try
            {
                InitializeComponent();

                MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "ImageDetailsLoaded", (m) =>
                {
                    SetImageView();
                });

                MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "ImageProbLoaded", (m) =>
                {
                    SetImageViewProb();
                });

                MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "PhotoDataLoaded", async (m) =>
                {
                    await SetPhotoView(m.Data);
                });

                // The button takes cell 0,0, so the first image goes to column 1 of row 0.
                ImageGridContainer.Children.Add(addPhotoButton, 0, 0);

                Device.BeginInvokeOnMainThread(async () =>
                {
                    _rowHeight = 110;
                    // Only the first row's height is set here; rows added later take over that
                    // row's definition.
                    ImageGridContainer.RowDefinitions[0].Height = _rowHeight;
                    await ImageGridContainer.FadeTo(1, 250);
                });
            }
            catch (Exception)
            {

            }
        }

        private void SetImageView()
        {
            try
            {
                var childIndex = 0;
                var limit = ImageGridContainer.Children.Count;

                //Do not remove type button / id technique
                for (int i = 0; i < limit; i++)
                {
                    // Indexes by childIndex, not i: after a RemoveAt the next child shifts into
                    // the same slot, so only non-image children advance the index. The loop runs
                    // once per original child, which covers every slot.
                    var imageToRemove = ImageGridContainer.Children[childIndex] as Image;

                    if (imageToRemove != null)
                    {
                        ImageGridContainer.Children.RemoveAt(childIndex);
                        imageToRemove.ScaleTo(-1, 250, Easing.SpringOut);
                        // Resetting the counters here makes the next added image land at column 1,
                        // row 0, next to the button.
                        _currentColumn = 0;
                        _currentRow = 0;
                    }
                    else
                        childIndex++;
                }

                detailPhoto.Text = string.Empty;
                // This reset of the detail text and type picker is the only difference from the
                // "ImageProbLoaded" handler.
                typePhoto.SelectedItem = string.Empty;
            }
            catch (Exception)
            {

            }
        }

        private void SetImageViewProb()
        {
            try
            {
                var childIndex = 0;
                var limit = ImageGridContainer.Children.Count;

                //Do not remove type button / id technique
                for (int i = 0; i < limit; i++)
                {
                    var imageToRemove = ImageGridContainer.Children[childIndex] as Image;

                    if (imageToRemove != null)
                    {
                        ImageGridContainer.Children.RemoveAt(childIndex);
                        imageToRemove.ScaleTo(-1, 250, Easing.SpringOut);
                        _currentColumn = 0;
                        _currentRow = 0;
                    }
                    else
                        childIndex++;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The message data must be an Image, since both casts below depend on it.
        /// </summary>
        private async Task SetPhotoView(object data)
        {
            _currentColumn++;

            // Past the third column, the next image wraps to column 0 of a new row. For example,
            // the images fill (1,0) and (2,0), then the third goes to (0,1).
            if (_currentColumn > MaxColumns - 1)
            {
                _currentColumn = 0;
                _currentRow++;

                //Increase grid container
                ImageGridContainer.RowDefinitions.Add(ImageGridContainer.RowDefinitions[0]);
            }

            ImageGridContainer.Children.Add((Image)data, _currentColumn, _currentRow);
            // Scales the image to full size after it is placed, so it animates into its cell.
            await ((Image)data).ScaleTo(1, 250, Easing.SpringOut);
        }
    }
}
