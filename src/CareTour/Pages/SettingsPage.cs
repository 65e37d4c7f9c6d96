/*
 * Edits the server name, port and auto-sync flag kept in AppSettings. It loads them each time the
 * page appears and saves them on OK, on the port entry's Completed event, after a usable QR scan
 * and when the page is popped. The QR button swaps the page content for a camera view and waits on
 * a TaskCompletionSource that a scan result or the back key completes. It then restores the form
 * and parses the scanned URL into server, port and PIN. The PIN is only held in a public field and
 * is not written to AppSettings here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace CareTour.Pages
{
	public class SettingsPage : ResizablePage
	{
		#region fields/properties
		readonly Entry serverEntry;
		readonly Entry portEntry;
		readonly Switch autoSyncSwitch;
		/// <summary>
		/// Set only by a scan that passes every parsing check; it holds the text after '#'.
		/// </summary>
		public string PIN;
		/// <summary>
		/// Recreated for each scan, then completed with the scanned text or, from the back key,
		/// with null.
		/// </summary>
		TaskCompletionSource<string> tcs;
		#endregion


		#region construction
		public SettingsPage()
		{
			Title = "Einstellungen";

			var serverLabel = new Label
			{
				FontSize = Theme.LabelFontSize,
				Text = "Servername"
			};
			serverEntry = new Entry
			{
				Keyboard = Keyboard.Url,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			serverEntry.Completed += ServerEntry_Completed;

			var portLabel = new Label
			{
				FontSize = Theme.LabelFontSize,
				Text = "Port"
			};
			portEntry = new Entry
			{
				Text = "7834",
				Keyboard = Keyboard.Numeric,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			portEntry.Completed += PortEntry_Completed;

			var autoSyncLabel = new Label
			{
				Text = "Übergabe automatisch synchronisieren",
				FontSize = Theme.LabelFontSize,
				HeightRequest = 42,
				HorizontalOptions = LayoutOptions.StartAndExpand,
				VerticalTextAlignment = TextAlignment.Center
			};
			autoSyncSwitch = new Switch
			{
				IsToggled = false,
				HorizontalOptions = LayoutOptions.End
			};
			var autoSyncLayout = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Children =
				{
					autoSyncLabel, autoSyncSwitch
				}
			};

			var okButton = new Button
			{
				Text = Common.OK,
				IsVisible = false
			};
			okButton.Clicked += OkButton_Clicked;

			var scanButton = new Button { Text = "QR" };
			scanButton.Clicked += ScanButton_Clicked;

			// With navigation back the button stays hidden; otherwise it is shown as OK and only
			// closes the page.
			var backButton = new Button
			{
				Text = Common.NAVIGATION_BACK ? Common.BACK : Common.OK,
				IsVisible = !Common.NAVIGATION_BACK
			};
			backButton.Clicked += BackButton_Clicked;

			var layout1 = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Spacing = 15,
				Children =
				{
					serverLabel,
					serverEntry,
					portLabel,
					portEntry,
					autoSyncLayout
				}
			};
			var grid = new Grid
			{
				VerticalOptions = LayoutOptions.End,
				RowDefinitions =
				{
					new RowDefinition { Height = GridLength.Auto}
				}
			};
			// Goes to column 0 by default; since that OK button is hidden, only columns 1 and 2
			// show buttons.
			grid.Children.Add(okButton);
			grid.Children.Add(scanButton, 1, 0);
			grid.Children.Add(backButton, 2, 0);

			var layout = new StackLayout
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Orientation = StackOrientation.Vertical,
				Children =
				{
					new ScrollView
					{
						VerticalOptions = LayoutOptions.FillAndExpand,
						Content = layout1
					},
					grid
				}
			};

			Content = layout;
			Appearing += SettingsPage_Appearing;
			SizeChanged += (object s, EventArgs e) =>
			{
				// Skips size changes caused by Resize itself. Other changes set the OK button's
				// text to null and back, so the button sees a text change.
				if (inResize)
					return;
				var tmp = okButton.Text;
				okButton.Text = null;
				okButton.Text = tmp;
			};
		}
		#endregion


		#region overrides
		protected override void OnPopped()
		{
			SaveSettings();
		}

		/// <summary>
		/// Back while the camera shows ends the scan without a code and brings the form back.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			if (Content is ZXingScannerView zxing)
			{
				zxing.IsScanning = false;
				// TrySetResult does not throw if a scan result has already completed the task,
				// unlike SetResult.
				tcs.TrySetResult(null);
				return true;
			}
			return base.OnBackButtonPressed();
		}
		#endregion


		#region eventHandlers
		void SettingsPage_Appearing(object sender, EventArgs e)
		{
			LoadSettings();
			serverEntry.Focus();
			// The switch can only be changed when Sync reports auto sync as possible, but its
			// stored value is still loaded.
			autoSyncSwitch.IsEnabled = Sync.IsAutoSyncPossible;
		}

		void LoadSettings()
		{
			serverEntry.Text = AppSettings.Server;
			portEntry.Text = AppSettings.Port;
			autoSyncSwitch.IsToggled = AppSettings.AutoSyncEnabled;
		}

		async void ScanButton_Clicked(object sender, EventArgs e)
		{
			try
			{
				tcs = new TaskCompletionSource<string>();

				var barCodeScanningOptions = MobileBarcodeScanningOptions.Default;
				barCodeScanningOptions.PossibleFormats = new List<ZXing.BarcodeFormat>
				{
					ZXing.BarcodeFormat.QR_CODE
				};

				var zxing = new ZXingScannerView
				{
					AutomationId = "ZXingScannerView",
					HorizontalOptions = LayoutOptions.FillAndExpand,
					VerticalOptions = LayoutOptions.FillAndExpand,
					Options = barCodeScanningOptions
				};
				zxing.OnScanResult += (ZXing.Result result) =>
				{
					zxing.IsScanning = false;
					tcs.SetResult(result.Text);
				};

				var savedContent = Content;
				Content = zxing;
				zxing.IsScanning = true;

				// A scan result or back completes this task; back gives no code.
				var uri = await tcs.Task;

				Content = savedContent;

				if (string.IsNullOrEmpty(uri))
					return;

				if (!uri.StartsWith("http"))
					return;

				var ix = uri.IndexOf("://");
				if (ix < 0)
					return;

				uri = uri.Substring(ix + 3);
				ix = uri.IndexOf(":");
				// A missing colon (-1) or one before index 3 rejects the code, so the server name
				// needs at least three characters.
				if (ix < 3)
					return;

				var server = uri.Substring(0, ix);

				uri = uri.Substring(ix + 1);
				ix = uri.IndexOf("/");
				if (ix < 0)
					return;

				var portStr = uri.Substring(0, ix);
				// The port must parse as an integer, but the entry receives the text portStr
				// rather than the parsed value.
				if (!int.TryParse(portStr, out int port))
					return;

				// '#' is searched only in the text after the port colon; everything after it
				// becomes the PIN, even if that is empty.
				ix = uri.IndexOf("#");
				if (ix < 0)
					return;

				PIN = uri.Substring(ix + 1);
				serverEntry.Text = server;
				portEntry.Text = portStr;
				SaveSettings();

				await Close();
			}
			catch (Exception ex)
			{
				// Any failure, scanner errors included, is shown with its stack trace, and the
				// page is not closed.
				await DisplayAlert("Fehler", ex.Message + "\r\n" + ex.StackTrace, Common.OK);
			}
		}

		async void BackButton_Clicked(object sender, EventArgs e)
		{
			await Close();
		}
		void PortEntry_Completed(object sender, EventArgs e)
		{
			OkButton_Clicked(sender, e);
		}

		async void OkButton_Clicked(object sender, EventArgs e)
		{
			SaveSettings();
			await Close();
		}

		void SaveSettings()
		{
			AppSettings.Server = serverEntry.Text;
			AppSettings.Port = portEntry.Text;
			AppSettings.AutoSyncEnabled = autoSyncSwitch.IsToggled;
		}

		void ServerEntry_Completed(object sender, EventArgs e)
		{
			portEntry.Focus();
		}
		#endregion
	}
}
