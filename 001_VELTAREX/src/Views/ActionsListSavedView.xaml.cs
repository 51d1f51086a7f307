/*
 * Shows saved appointments in a Telerik list view, grouped in two levels: first by synchronization
 * status under two French titles, then by a date for synchronized items (newest first) or by an
 * empty key for unsynchronized ones. When the native control has loaded, the data view is polled
 * every 500 ms until it holds items. Then the status groups and the empty-key subgroups are
 * expanded and the date subgroups collapsed. The constructor also sends a loaded message through
 * MessagingCenter, and the back button is swallowed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VELTAREX.Messages;
using VELTAREX.Models;
using Telerik.XamarinForms.Common;
using Telerik.XamarinForms.Common.Data;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;

namespace VELTAREX.Views
{
    public partial class ActionsListSavedView : ContentPage
    {
        public ActionsListSavedView()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
            this.listView.GroupDescriptors.Add(new DelegateGroupDescriptor()
            {
                KeyExtractor = FirstKeyExtractor
            });

            // The second descriptor nests under the first, so each status group is split by this
            // key.
            this.listView.GroupDescriptors.Add(new DelegateGroupDescriptor()
            {
                KeyExtractor = SecondKeyExtractor,
                SortOrder = SortOrder.Descending
            });
            MessagingCenter.Send(new ViewsLoadedMessages(), "ActionsListSavedViewLoaded");
            this.listView.NativeControlLoaded += listView_NativeControlLoaded;
        }

        private void listView_NativeControlLoaded(object sender, System.EventArgs e)
        {
            CollapseList();
        }

        private async void CollapseList()
        {
            // The data view can still be empty right after the native control loads, so the method
            // retries itself after a delay.
            IDataViewCollection dv = this.listView.GetDataView();

            if (dv != null && dv.Items.Count > 0)
            {
                var groups = dv.GetGroups().ToList();
                if (groups.Count() > 0)
                {
                    foreach (var group in groups)
                    {
                        switch (group.Key.ToString())
                        {
                            // An empty key only comes from unsynchronized items, so this and its
                            // status parent are opened.
                            case "":
                                dv.ExpandGroup(group);
                                dv.ExpandGroup(group.ParentGroup);
                                break;
                            case "Liste des tâches réalisées et synchronisées":
                                dv.ExpandGroup(group);
                                break;
                            case "Liste des tâches réalisées":
                                dv.ExpandGroup(group);
                                break;
                            default:
                                dv.CollapseGroup(group);
                                break;
                        }
                    }
                }
            }
            else
            {
                await Task.Delay(500);
                CollapseList();
            }          
        }

        private object FirstKeyExtractor(object arg)
        {
            if (!(arg as AppointmentSql).IsSynchronized)
            {
                return "Liste des tâches réalisées";
            }
            return "Liste des tâches réalisées et synchronisées";
        }

        private object SecondKeyExtractor(object arg)
        {
            var item = arg as AppointmentSql;
            // Starts at default(DateTime), so a synchronized item with neither date falls under
            // that value.
            DateTime? dateToOrder = default(DateTime);

            if (item.IsSynchronized)
            {
                if (item.DateRealisation != null)
                    dateToOrder = item.DateRealisation.Value.Date;

                if (item.Date_enr_tache_device != null)
                    dateToOrder = item.Date_enr_tache_device.Value.Date;

                // When both dates are set, DateRealisation wins over the device save date.
                if (item.DateRealisation != null && item.Date_enr_tache_device != null)
                    dateToOrder = item.DateRealisation.Value.Date;

                return dateToOrder;
            }

            return string.Empty;
            
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the press, so the page is not popped.
            return true;
        }
    }
}
