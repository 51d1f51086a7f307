/*
 * Shows photo plan items in a Telerik list view, grouped under collapsible headers. The
 * constructor sends a MessagingCenter message carrying the given data, hides the navigation bar
 * and installs a delegate group descriptor. Once the native list control has loaded, every group
 * is collapsed.
 */
using System;
using System.Threading.Tasks;
using VELTAREX.Helpers;
using VELTAREX.Messages;
using VELTAREX.Models;
using MvvmHelpers;
using Telerik.XamarinForms.DataControls.ListView;
using Telerik.XamarinForms.DataControls.ListView.DataSources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotosListView : ContentPage
    {
        public PhotosListView(object data)
        {
            this.InitializeComponent();

            // The message is sent after InitializeComponent, so subscribers of
            // "PhotosListViewLoaded" receive the caller's data once the page's controls exist.
            MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages() { Data = data }, "PhotosListViewLoaded");
            listView.NativeControlLoaded += ListView_NativeControlLoaded;
            NavigationPage.SetHasNavigationBar(this, false);


            var groupDescriptor = new DelegateGroupDescriptor()
            {
                KeyExtractor = KeyExtractor
            };

            // Grouping uses the KeyExtractor below for each item.
            listView.GroupDescriptors.Add(groupDescriptor);

        }
        private object KeyExtractor(object arg)
        {
            var photo = arg as PhotoPlanModel;
            /*if title are different for same selected unit only header change
             * in this case i used combination of Unit,TypePhoto,IdentifiantTechnique
             * */
            return photo.TypePhoto + photo.IdentifiantTechnique + photo.Unit;

        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
        void ListView_NativeControlLoaded(object sender, EventArgs e)
        {
            Task.Delay(1000);
            // Collapsing all groups leaves only the headers visible until the user expands one.
            listView.GetDataView().CollapseAll();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            // The page content is cleared before the base back-button handling runs, and that
            // handling's result is returned unchanged.
            Content = null;
            return base.OnBackButtonPressed();
        }
    }





}
