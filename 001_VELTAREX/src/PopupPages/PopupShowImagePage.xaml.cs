/*
 * Popup page that shows one image. Xamarin.Forms turns the given string into an ImageSource, as a
 * URI if it is an absolute non-file URI and otherwise as a file.
 */
using Rg.Plugins.Popup.Pages;


using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PopupShowImagePage : PopupPage
    {
        public PopupShowImagePage(string imageSource)
        {
            // Must run first so that the imagesource element named in XAML exists before its
            // Source is set.
            InitializeComponent();
            imagesource.Source = imageSource;
        }
    }
}
