/*
 * Keeps a three-column grid of photos whose first cell holds the camera button, and drives it
 * entirely from MessagingCenter messages. A photo message places the Image it carries in the next
 * free cell, starting a new row when a row is full. The two image-loaded messages remove every
 * Image from the grid and reset the placement cursor, and one of them also clears the plan's
 * detail text and type selection. Exceptions in each handler are caught and discarded.
 */
using VELTAREX.Messages;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlanView : ContentView
    {
        /// <summary>
        /// Columns per row; a photo moves to the next row once its column index would pass
        /// MaxColumns - 1, which is 2.
        /// </summary>
        const int MaxColumns = 3;

        double _rowHeight;
        /// <summary>
        /// _currentRow and _currentColumn hold the cell of the last item placed; 0/0 is the camera
        /// button, so each photo goes one column past them.
        /// </summary>
        int _currentRow;
        int _currentColumn;

        public PlanView()
        {
            try
            {
                InitializeComponent();

                // Both image-loaded messages clear the photos; only "ImagePlanDataLoaded" also
                // resets the detail and type inputs.
                MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "ImagePlanDataLoaded", (m) =>
                {
                    SetImageView();
                });

                MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "ImagePlanProbLoaded", (m) =>
                {
                    SetImageViewProb();
                });

                MessagingCenter.Subscribe<ViewsLoadedMessages>(this, "PhotoPLanDataLoaded", async (m) =>
                {
                    await SetPhotoView(m.Data);
                });

                //add the Camera button to the 0/0 cell
                ImageGridContainer.Children.Add(addPhotoButton, 0, 0);

                //set height for the cell to fit the button
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // 110 fits the camera button; rows added later reuse the first row definition
                    // and so share this height.
                    _rowHeight = 110;

                    ImageGridContainer.RowDefinitions[0].Height = _rowHeight;

                    await ImageGridContainer.FadeTo(1, 250);
                });


            }
            catch (Exception ex)
            {
            }
        }


        private void SetImageViewProb()
        {
            try
            {
                int childIndex = 0;

                // The count is taken once before the loop, so it runs exactly once per child;
                // childIndex advances only past non-images, so after a removal the next child
                // slides into that index and is checked next.
                for (int limit = ImageGridContainer.Children.Count, i = 0; i < limit; i++)
                {
                    var imageToRemove = ImageGridContainer.Children[childIndex] as Image;

                    if (imageToRemove != null)
                    {
                        ImageGridContainer.Children.RemoveAt(childIndex);
                        imageToRemove.ScaleTo(-1, 250, Easing.SpringOut);

                        //Reset decal
                        _currentColumn = 0;
                        // With both back at zero, the next photo lands at column 1 of row 0,
                        // beside the button.
                        _currentRow = 0;
                    }
                    else
                    {
                        childIndex = childIndex + 1;
                    }
                }
            }
            catch (Exception ex)
            {
            }

        }


        private void SetImageView()
        {
            try
            {
                int childIndex = 0;

                for (int limit = ImageGridContainer.Children.Count, i = 0; i < limit; i++)
                {
                    var imageToRemove = ImageGridContainer.Children[childIndex] as Image;

                    if (imageToRemove != null)
                    {
                        ImageGridContainer.Children.RemoveAt(childIndex);
                        imageToRemove.ScaleTo(-1, 250, Easing.SpringOut);

                        //Reset decal
                        _currentColumn = 0;
                        _currentRow = 0;
                    }
                    else
                    {
                        childIndex = childIndex + 1;
                    }
                }
                // Unlike SetImageViewProb, this pass also empties the plan's detail text and type
                // selection.
                detailPlan.Text = string.Empty;
                typePlan.SelectedItem = string.Empty;
            }
            catch (Exception ex)
            {

            }

        }

        private async Task SetPhotoView(object data)
        {
            try
            {
                // Trace: the first photo goes to column 1 and the second to column 2, while the
                // third sees column 3, wraps to column 0 of row 1 and adds that row.
                _currentColumn++;

                if (_currentColumn > MaxColumns - 1)
                {
                    _currentColumn = 0;
                    _currentRow++;

                    //Create a new cell for the image
                    ImageGridContainer.RowDefinitions.Add(ImageGridContainer.RowDefinitions[0]);
                }

                // The message payload is cast to Image, so it must carry one.
                ImageGridContainer.Children.Add((Image)data, _currentColumn, _currentRow);

                await ((Image)data).ScaleTo(1, 250, Easing.SpringOut);

            }
            catch (Exception ex)
            {

            }

        }
    }
}
