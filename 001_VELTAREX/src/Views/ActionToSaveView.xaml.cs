/*
 * A page that loads its XAML, then sets a code-built row template on its list view, so each item
 * shows its IPON_PT text in bold beside a read-only check box for IsRealised.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{ 
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ActionToSaveView : ContentPage
	{
		public ActionToSaveView ()
		{
			// This must run first, because listView only exists after it and is given its template
			// at the end of the constructor.
			InitializeComponent ();

            // The factory runs for each row, so rows never share controls.
            var dataTemplate = new DataTemplate(() =>
            {
                var label = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    VerticalTextAlignment = TextAlignment.Center,
                };
                // Being disabled, the box only shows IsRealised and cannot be toggled by the user.
                var checkBox = new Telerik.XamarinForms.Primitives.RadCheckBox
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    IsEnabled = false,
                };
                checkBox.SetBinding(Telerik.XamarinForms.Primitives.RadCheckBox.IsCheckedProperty, "IsRealised");
                label.SetBinding(Label.TextProperty, "IPON_PT");

                StackLayout panel = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = Color.White,
                    Orientation = StackOrientation.Horizontal,
                    Children =
                {
                    label,
                    checkBox
                }
                 };

                return new ViewCell { View = panel };
            });

            listView.ItemTemplate = dataTemplate;
        }
	}
}
