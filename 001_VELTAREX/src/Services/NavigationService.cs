/*
 * Pushes pages onto the current main page's navigation stack. NavigateTo skips a page whose type
 * is already on top, and the modal methods queue a push or pop on the main thread.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace VELTAREX.Services
{
    public class NavigationService : INavigationService
    {

        public async Task NavigateTo(Page page)
        {
            // An empty stack gives count = 0, and the index count - 1 then throws.
            var count = Application.Current.MainPage.Navigation.NavigationStack.Count;

            // Only the type is compared, so a new instance of the page already on top is never
            // pushed.
            if (Application.Current.MainPage.Navigation.NavigationStack[count - 1].GetType() != page.GetType())
            {
                await Application.Current.MainPage.Navigation.PushAsync(page);
            }
        }

        public async Task NavigateToChildModalPage(Page page)
        {

            Device.BeginInvokeOnMainThread(async () => {
                await Application.Current.MainPage.Navigation.PushModalAsync(page);
            });

            // The push has only been queued here, so callers resume before the modal page is
            // shown.
            await Task.CompletedTask;

        }
        //Cacher page modal
        public async Task HideModalPage()
        {

            Device.BeginInvokeOnMainThread(async () => {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });

            await Task.CompletedTask;

        }

    }
}
