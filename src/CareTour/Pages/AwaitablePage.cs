/*
 * Shows a content page on top of the application's main NavigationPage and lets the caller await
 * its dismissal, not just its arrival. ShowAsync pushes the page without animation and blanks the
 * parent page's title while the page is shown. It then waits on a completion source that a
 * one-shot Popped handler completes when this page is popped. That handler restores the title and
 * calls OnPopped. Close pops the page only when it is the topmost page. Result is only writable
 * from derived pages and can be read after the await returns.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CareTour.Pages
{
    public class AwaitablePage : ContentPage
    {
        public string Result { get; protected set; }
        protected virtual void OnPopped()
        {
        }
        public async Task Close()
        {
            var stack = Navigation.NavigationStack;
            // Only the topmost page is popped, so calling Close while another page covers this one
            // does nothing.
            if (stack[stack.Count - 1] == this)
            {
                await Navigation.PopAsync(false);
                IsVisible = false; // remove from the screen
            }
        }
        public async Task ShowAsync()
        {
            NavigationPage.SetHasBackButton(this, Common.NAVIGATION_BACK);

            // When the main page is not a NavigationPage, the method returns at once without
            // showing anything.
            if (Application.Current.MainPage is NavigationPage navigationPage)
            {
                var parentPage = navigationPage.CurrentPage;
                string parentTitle = null;
                if (parentPage != null)
                {
                    parentTitle = parentPage.Title;
                    parentPage.Title = string.Empty;
                }
                var tcs = new TaskCompletionSource<bool>();
                EventHandler<NavigationEventArgs> popped = null;
                popped = (s, e) =>
                {
                    if (e.Page == this)
                    {
                        // The handler removes itself first, so it runs once and the navigation
                        // page stops referencing this page.
                        navigationPage.Popped -= popped;
                        OnPopped();
                        if (parentPage != null)
                            parentPage.Title = parentTitle;
                        tcs.SetResult(true);
                        IsVisible = false; // remove from the screen
                    }
                };
                navigationPage.Popped += popped;
                await navigationPage.Navigation.PushAsync(this, false);
                // Awaiting the completion source, not the push, is what makes callers wait until
                // the page has been popped.
                await tcs.Task;
            }
        }
    }
}
