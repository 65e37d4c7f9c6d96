/*
 * Shows a numeric keypad that builds a PIN in a disabled, masked entry and hands it back through
 * the PIN property. Digit buttons append to the entry and the delete key clears it. The OK key or
 * the entry's Completed event stores the text in PIN and then closes the page.
 */
using System;
using Xamarin.Forms;

namespace CareTour.Pages
{
	public class PinPage : AwaitablePage
	{
		#region fields
		readonly Entry pinEntry;
		/// <summary>
		/// Text of the delete key. Button_Clicked tells keys apart by their text alone, so this
		/// must differ from every digit and from Common.OK.
		/// </summary>
		static readonly string DELETE = "<<";
		#endregion


		#region properties
		public string PIN { get; private set; }
		#endregion


		#region construction
		public PinPage()
		{
			Title = "PIN eingeben";

			// Disabled, so the text changes only through the keypad buttons below.
			pinEntry = new Entry
			{
				IsEnabled = false,
				Placeholder = "PIN",
				Keyboard = Keyboard.Numeric,
				FontSize = Theme.EntryFontSizeLarge * 1.5,
				IsPassword = true,
				HorizontalTextAlignment = TextAlignment.Center,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			pinEntry.Completed += PinEntry_Completed;

			Func<string, Button> newButton = (string text) =>
			{
				var button = new Button
				{
					Text = text,
					FontSize = Theme.ButtonFontSizeLarge * 1.5,
					HeightRequest = 75
				};
				button.Clicked += Button_Clicked;

				return button;
			};

			var grid = new Grid
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				VerticalOptions = LayoutOptions.CenterAndExpand
			};
			grid.Children.Add(newButton("1"), 0, 0);
			grid.Children.Add(newButton("2"), 1, 0);
			grid.Children.Add(newButton("3"), 2, 0);
			grid.Children.Add(newButton("4"), 0, 1);
			grid.Children.Add(newButton("5"), 1, 1);
			grid.Children.Add(newButton("6"), 2, 1);
			grid.Children.Add(newButton("7"), 0, 2);
			grid.Children.Add(newButton("8"), 1, 2);
			grid.Children.Add(newButton("9"), 2, 2);
			grid.Children.Add(newButton(DELETE), 0, 3);
			grid.Children.Add(newButton("0"), 1, 3);
			grid.Children.Add(newButton(Common.OK), 2, 3);

			var stackLayout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Children =
				{
					pinEntry,
					grid
				}
			};

			Content = stackLayout;
		}
		#endregion


		#region eventHandlers
		void Button_Clicked(object sender, EventArgs e)
		{
			var button = sender as Button;

			// The OK key takes the same path as completing the entry.
			if (button.Text == Common.OK)
			{
				PinEntry_Completed(sender, e);
				return;
			}

			if (button.Text == DELETE)
			{
				// Clears the whole PIN, not only the last digit.
				pinEntry.Text = null;
				return;
			}

			pinEntry.Text += button.Text;
		}

		async void PinEntry_Completed(object sender, EventArgs e)
		{
			// PIN is set before Close, so it already holds the entered text, or null after the
			// delete key, when closing finishes.
			PIN = pinEntry.Text;
			await Close();
		}
		#endregion
	}
}
