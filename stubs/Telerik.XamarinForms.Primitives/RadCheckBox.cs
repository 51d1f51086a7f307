// Stands in for Telerik UI for Xamarin's RadCheckBox (Telerik.XamarinForms.Primitives): a Xamarin.Forms
// CheckBox (IsChecked / IsCheckedProperty, two-way by default) plus the colours the pages set.
using Xamarin.Forms;

namespace Telerik.XamarinForms.Primitives
{
    public class RadCheckBox : CheckBox
    {
        public Color CheckedColor { get; set; }

        public Color CheckedSymbolColor { get; set; }

        public Color UncheckedColor { get; set; }

        public Color IndeterminateColor { get; set; }

        public Color IndeterminateSymbolColor { get; set; }
    }
}
