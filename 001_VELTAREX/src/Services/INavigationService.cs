/*
 * Declares async Xamarin.Forms navigation to a Page, to a child modal Page, and hiding of the
 * modal page.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace VELTAREX.Services
{
    public interface INavigationService
    {
        Task NavigateTo(Page page);
        Task NavigateToChildModalPage(Page page);
        Task HideModalPage();
    }
}
