/*
 * Shows documents in a Telerik list grouped on two levels: first into project or device documents,
 * with a count in the key, then by a device key. The constructor broadcasts the incoming data,
 * then installs both group descriptors. Once the native control has loaded, its handler sets which
 * groups start expanded or collapsed.
 */
using VELTAREX.Messages;
using System.Linq;
using Telerik.XamarinForms.DataControls.ListView;
using Telerik.XamarinForms.Common;
using Xamarin.Essentials;
using Xamarin.Forms;
using VELTAREX.Models;

namespace VELTAREX.Views
{
    public partial class DocumentsListView : ContentPage
    {
        public DocumentsListView(object data)
        {
            InitializeComponent();

            // The data is broadcast under "DocumentDataLoaded" before any grouping is configured.
            MessagingCenter.Send<ViewsLoadedMessages>(new ViewsLoadedMessages() { Data = data }, "DocumentDataLoaded");

            DelegateGroupDescriptor groupedFirstDescriptor = new DelegateGroupDescriptor
            {
                KeyExtractor = FirstKeyExtractor,
                SortOrder = SortOrder.Descending
            };

            DelegateGroupDescriptor groupedSecondDescriptor = new DelegateGroupDescriptor
            {
                KeyExtractor = SecondKeyExtractor
            };

            // The order in which descriptors are added sets the nesting, so the first descriptor
            // forms the outer level.
            this.listView.GroupDescriptors.Add(groupedFirstDescriptor);
            this.listView.GroupDescriptors.Add(groupedSecondDescriptor);

            this.listView.NativeControlLoaded += ListView_NativeControlLoaded;
        }

        private void ListView_NativeControlLoaded(object sender, System.EventArgs e)
        {
            var dataView = listView.GetDataView();
            var groups = dataView.GetGroups(null).ToList();

            if (groups.Count() > 0)
            {
                foreach (var group in groups)
                {
                    // An empty key comes from SecondKeyExtractor for project documents, so that
                    // inner group is expanded while its parent is collapsed.
                    if (group.Key.ToString() == "")
                    {
                        dataView.ExpandGroup(group);
                        dataView.CollapseGroup(group.ParentGroup);
                    }
                    else
                    {
                        dataView.CollapseGroup(group);
                    }
                }
            }
        }

        object FirstKeyExtractor(object arg)
        {
            // Every list item is expected to be a DocumentModel.
            DocumentModel document = arg as DocumentModel;

            if (document.IsDocDevice == false)
            {
                // A project document with QuantiteDocProjet 3 gives "Documents Projets - QT: 3",
                // so documents with different counts land in separate groups.
                return "Documents Projets - QT: " + document.QuantiteDocProjet.ToString();
            }
            else
            {
                return "Documents Device - QT: " + document.QuantiteDocDevice.ToString();
            }
        }

        object SecondKeyExtractor(object arg)
        {
            DocumentModel document = arg as DocumentModel;

            if (document.IsDocDevice == false)
            {
                return string.Empty;
            }
            else
            {
                // The three values are joined with no separator.
                return document.DocDeviceType + document.DocDeviceIdTechnique + document.DocDeviceUnit;
            }
        }
    }
}
