/*
 * Runs one sync per page instance. On first appearance it calls Sync.DoSync with its own Status
 * method as the progress callback and shows each message as a status line and in an auto-scrolled
 * log. The started and done flags keep the run from starting twice. While the activity indicator
 * runs, the navigation back button is hidden and the hardware back key cancels the sync instead of
 * leaving. When the sync ends, a result image and the button grid appear.
 */
using CareTour.Data;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CareTour.Pages
{
    public class SyncPage : AwaitablePage
    {
        private const bool SHOW_LOG = true;
        public SyncPage()
        {
            statusLabel = new Label { FontSize = Theme.LabelFontSizeLarge, HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Fill };
            logLabel = new Label { IsVisible = SHOW_LOG };
            logScroll = new ScrollView { Content = logLabel, VerticalOptions = LayoutOptions.FillAndExpand };
            // Shown only when Common.NAVIGATION_BACK is false, so the page offers either this
            // button or the navigation back arrow that DoSync restores, not both.
            backButton = new Button { Text = Common.BACK, IsVisible = !Common.NAVIGATION_BACK };
            backButton.Clicked += BackButton_Clicked;
            updateButton = new Button { Text = "UPDATE", IsVisible = false };
            updateButton.Clicked += UpdateButton_Clicked;
            // Hidden until DoSync's finally block, so neither update nor back can be pressed while
            // the sync runs.
            buttonsGrid = new Grid { MinimumHeightRequest = 100, VerticalOptions = LayoutOptions.End, IsVisible = false};
            buttonsGrid.Children.Add(updateButton);
            buttonsGrid.Children.Add(backButton, 2, 0);

            var grid = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 15,
                Children =
                {
                    statusLabel,
                    logScroll,
                    buttonsGrid
                }
            };

            indicator = new ActivityIndicator();

            resultImage = new Image { Scale = 3, IsVisible = false };

            var layout = new AbsoluteLayout
            {
                Children =
                {
                    resultImage,
                    indicator,
                    grid
                }
            };

            // The grid fills the whole page proportionally, while the indicator and the 3× result
            // image are centered at their natural size.
            AbsoluteLayout.SetLayoutFlags(grid, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(grid, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(indicator, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(indicator, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(resultImage, AbsoluteLayoutFlags.PositionProportional);
            AbsoluteLayout.SetLayoutBounds(resultImage, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            Content = layout;
            Title = "Sync";
            Appearing += SyncPage_Appearing;
            NavigationPage.SetHasBackButton(this, false);
        }

        /// <summary>
        /// The flags make a second appearance do nothing. Before starting, it polls IsVisible every
        /// 250 ms for up to 10 seconds, which is at most about 40 waits, then syncs even if the
        /// page is still not visible.
        /// </summary>
        private async void SyncPage_Appearing(object sender, EventArgs e)
        {
            if (started || done)
            {
                return;
            }
            var timeout = DateTime.Now.AddSeconds(10);
            while (IsVisible == false && timeout > DateTime.Now)
            {
                await Task.Delay(250);
            }
            await DoSync();
        }

        /// <summary>
        /// Returning true consumes the hardware back press while the indicator runs; the sync is
        /// asked to cancel and the page stays until DoSync finishes.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if(indicator.IsRunning)
            {
                Sync.Cancel();
                Status("Wird abgebrochen...");
                return true;
            }

            return base.OnBackButtonPressed();
        }

        #region layout

        private Label statusLabel;
        private Image resultImage;
        private Label logLabel;
        private ScrollView logScroll;
        private Button updateButton;
        private Button backButton;
        private Grid buttonsGrid;
        private ActivityIndicator indicator;

        #endregion

        #region handlers

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Close();
        }

        /// <summary>
        /// A PlatformNotSupportedException from the install call tells the user to install
        /// manually; any other exception shows its message.
        /// </summary>
        private async void UpdateButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                PlatformService.InstallUpdate();
            }
            catch(PlatformNotSupportedException)
            {
                await DisplayAlert("Update installieren nicht möglich", "Bitte manuell installieren", Common.OK);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        #endregion

        #region methods

        /// <summary>
        /// started is set when DoSync begins and done when it ends; SyncPage_Appearing checks both
        /// so a page instance syncs only once.
        /// </summary>
        private bool started;
        private bool done;

        /// <summary>
        /// The finally block always marks the page done, restores navigation and shows the result,
        /// even when Sync.DoSync throws; the exception's message is shown as a status line.
        /// </summary>
        private async Task DoSync()
        {
            // Starts false, so an exception from Sync.DoSync leads to the x.png image and the
            // "fehlerhaft" status line.
            bool success = false;
            try
            {
                started = true;

                indicator.IsRunning = true;
                indicator.IsVisible = true;
                NavigationPage.SetHasBackButton(this, false);
                
                buttonsGrid.IsVisible = false;
                resultImage.IsVisible = false;

                // Clears the log so it shows only this run's messages.
                logLabel.Text = null;

                success = await Sync.DoSync(this, Status);
            }
            catch (Exception ex)
            {
                Status(ex.Message);
            }
            finally
            {
                done = true;

                indicator.IsRunning = false;
                indicator.IsVisible = false;
                NavigationPage.SetHasBackButton(this, Common.NAVIGATION_BACK);

                resultImage.Source = success ? "v.png" : "x.png";
                resultImage.IsVisible = true;

                buttonsGrid.IsVisible = true;

                Status("Sync " + (success ? "erfolgreich" : "fehlerhaft") + " abgeschlossen");
            }
        }

        /// <summary>
        /// Passed to Sync.DoSync as the progress callback. Every message except Sync.UPDATE
        /// replaces the status line, and with writeLog it is also appended to the log.
        /// </summary>
        private async void Status(string message, bool writeLog = true)
        {
            // Sync.UPDATE is a signal, not text: it swaps the back button for the update button
            // and is neither shown nor logged.
            if (message == Sync.UPDATE)
            {
                updateButton.IsVisible = true;
                backButton.IsVisible = false;
                return;
            }
            statusLabel.Text = message;
            if (writeLog)
            {
                logLabel.Text += (message + Environment.NewLine);
                // Scrolls to the label's height so the newest log line stays in view.
                await logScroll.ScrollToAsync(0, logLabel.Height, true);
            }
        }

        #endregion

    }
}
