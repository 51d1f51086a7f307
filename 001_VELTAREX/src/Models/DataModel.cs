/*
 * Internal class with no members, visible only within this assembly.
 */
using Telerik.XamarinForms.Input;
using Color = Xamarin.Forms.Color;
namespace VELTAREX.Models
{
    class DataModel
    {
    }
}
