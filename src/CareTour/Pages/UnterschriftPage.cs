/*
 * Captures a signature on a pad in landscape and hands it back through Points, ImageData and
 * Result. A caller that sets Points before showing the page gets that signature displayed on a
 * disabled pad, which Clear unlocks for a new drawing. Drawing or clearing switches the back
 * button to OK. Pressing it then stores the strokes and a PNG of the pad and sets Result to OK;
 * otherwise Result stays CANCEL. Leaving the page by either path restores the default orientation.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using SignaturePad.Forms;

namespace CareTour.Pages
{
    public class UnterschriftPage : AwaitablePage
    {
        SignaturePadCanvasView signature;

        Button backButton;
        Button clearButton;

        public IEnumerable<Point> Points { get; set; }
        public byte[] ImageData { get; private set; }

        public UnterschriftPage()
        {
            // The orientation switches when the page is built, not when it appears.
            Core.SetLandscape();

            this.Title = "Leistungen bestätigen";

            this.signature = new SignaturePadCanvasView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                MinimumHeightRequest = 250,
                WidthRequest = 250,
                BackgroundColor = Color.White,
                StrokeColor = Color.Black,
                StrokeWidth = 5,
            };
            this.signature.StrokeCompleted += Signature_StrokeCompleted;

            this.clearButton = new Button
            {
                Text = "Löschen",
                IsVisible = false,
            };
            this.clearButton.Clicked += ClearButton_Clicked;

            this.backButton = new Button
            {
                Text = Common.BACK,
            };
            this.backButton.Clicked += BackButton_Clicked;

            Grid actionView = new Grid
            {
                VerticalOptions = LayoutOptions.End,
            };
            actionView.AddChild(this.clearButton, 0, 0);
            actionView.AddChild(this.backButton, 0, 2);

            StackLayout panel = new StackLayout
            {
                HorizontalOptions= LayoutOptions.FillAndExpand,
                VerticalOptions= LayoutOptions.FillAndExpand,
                Children =
                {
                    this.signature,
                    actionView
                }
            };

            this.Content = panel;

            this.Appearing += UnterschriftPage_Appearing;
        }

        private void UnterschriftPage_Appearing(object sender, EventArgs e)
        {
            // Keinen Zurück-Button
            NavigationPage.SetHasBackButton(this, false);

            // Reset on every appearance, so a page left without confirming reports CANCEL.
            this.Result = Common.CANCEL;

            if (this.Points != null)
            {
                this.signature.Points = this.Points;
                // The pad is locked so the earlier signature cannot be drawn over until Clear is
                // used.
                this.signature.IsEnabled = false;
                this.clearButton.IsVisible = true;
                this.backButton.Text = Common.BACK;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            this.BackButton_Clicked (null, null);

            return true;
        }

        protected override void OnPopped()
        {
            Core.SetDefaultOrientation();
        }

        private void Signature_StrokeCompleted(object sender, EventArgs e)
        {
            // Any finished stroke turns the back button into a confirm button.
            this.backButton.Text = Common.OK;
            this.clearButton.IsVisible = true;
        }

        private async void ClearButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                this.signature.Clear();

                // After clearing, the button reads OK with an empty point list, so confirming at
                // once takes the OK branch with no strokes.
                this.signature.Points = new List<Point>();
                this.signature.IsEnabled = true;

                this.backButton.Text = Common.OK;
            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            // A disabled pad still shows the earlier signature, and a button still reading back
            // means nothing was drawn or cleared, so the result stays CANCEL and Points and
            // ImageData are left unchanged.
            if (this.signature.IsEnabled == true && this.backButton.Text == Common.OK)
            {
                try
                {
                    // Both are cleared first. If the export below throws, Points already holds the
                    // new strokes, ImageData stays null and Result stays CANCEL.
                    this.Points = null;
                    this.ImageData = null;

                    this.Points = this.signature.Points;

                    using var stream = await this.signature.GetImageStreamAsync(SignatureImageFormat.Png, true, true);
                    if (stream != null)
                    {
                        // The buffer is sized from the stream length and filled with a single
                        // read.
                        byte[] bytes = new byte[stream.Length];
                        stream.Read(bytes, 0, bytes.Length);

                        this.ImageData = bytes;
                    }

                    this.Result = Common.OK;
                }
                catch (Exception ex)
                {
                    await this.DisplayAlert("Fehler", ex.Message, Common.OK);
                }
            }

            // Restored here as well as in OnPopped.
            Core.SetDefaultOrientation();

            await this.Close();
        }
    }
}
