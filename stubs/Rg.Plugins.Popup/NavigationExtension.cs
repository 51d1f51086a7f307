// Stands in for Rg.Plugins.Popup's namespace Rg.Plugins.Popup.Extensions, which LoginViewModel imports; none of its
// INavigation extension methods is called (popups go through PopupNavigation.Instance).
namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
    }
}
