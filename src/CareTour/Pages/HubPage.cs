/*
 * Shows the logged-in employee's login time and a live elapsed duration, above a button menu that
 * opens list and detail pages. Each time the page appears, FillFields runs. It loads the employee
 * record for the title, fills in the login time and starts a one-second timer if none is running.
 * The timer refreshes the duration and calls Core.Tick until the page is no longer visible, then
 * clears timerRunning so the next appearance starts a fresh timer. The logout button and the
 * hardware back button both log out through Core and close the page, and OnPopped calls the same
 * logout.
 */
using CareTour.Data;
using System;
using Xamarin.Forms;

namespace CareTour.Pages {
	public class HubPage : AwaitablePage {
		private Label loginDate;
		private Label loginDauer;
		/// <summary>
		/// True from the moment FillFields starts the timer until TimerFunction returns false, so
		/// appearing again does not stack a second one-second timer.
		/// </summary>
		private bool timerRunning;

		private Button tourenplanButton;
		private Button tourinfoButton;
		private Button fahrtenbuchButton;
		private Button kundenButton;
		private Button zeitungButton;
		private Button mitarbeiterButton;
		private Button aerzteButton;
		private Button vertretungButton;
		private Button tourenButton;
		private Button sonstigeButton;
		private Button logoutButton;


		public HubPage() {
			var loginDateCaption = new Label { Text = "Angemeldet:", FontSize = Theme.LabelFontSize };
			loginDate = new Label { FontSize = Theme.LabelFontSize };
			var loginDauerCaption = new Label { Text = "Dauer:", FontSize = Theme.LabelFontSize };
			loginDauer = new Label { FontSize = Theme.LabelFontSize };
			// The first column is sized to the captions' content and the second takes the
			// remaining width for the values.
			var grid = new Grid {
				ColumnDefinitions = { new ColumnDefinition { Width=new GridLength(2, GridUnitType.Auto) }, new ColumnDefinition { Width=new GridLength(1, GridUnitType.Star) } },
			};
			grid.Children.Add(loginDateCaption, 0, 0);
			grid.Children.Add(loginDate, 1, 0);
			grid.Children.Add(loginDauerCaption, 0, 1);
			grid.Children.Add(loginDauer, 1, 1);

			tourenplanButton = new Button() { Text = "Tourenpl." };
			tourenplanButton.Clicked += TourenplanButton_Clicked;
			tourinfoButton = new Button() { Text = Common.TOURINFO };
			tourinfoButton.Clicked += TourinfoButton_Clicked;
			fahrtenbuchButton = new Button() { Text = "Fahrtenb." };
			fahrtenbuchButton.Clicked += FahrtenbuchButton_Clicked;
			kundenButton = new Button() { Text = "Kunden" };
			kundenButton.Clicked += KundenButton_Clicked;
			zeitungButton = new Button() { Text = "Zeitung" };
			zeitungButton.Clicked += ZeitungButton_Clicked;
			vertretungButton = new Button() { Text = "Vertetung" };
			vertretungButton.Clicked += VertretungButton_Clicked;
			mitarbeiterButton = new Button() { Text = "Mitarbeiter" };
			mitarbeiterButton.Clicked += MitarbeiterButton_Clicked;
			aerzteButton = new Button() { Text = "Ärzte" };
			aerzteButton.Clicked += AerzteButton_Clicked;
			// The Ärzte button is shown only when table info for "Aerzte" exists and its Count is
			// above zero; a null result hides the button instead of throwing.
			var ti = Database.Default.TableInfo("Aerzte");
			aerzteButton.IsVisible = (ti != null) && (ti.Count > 0);
			tourenButton = new Button() { Text = "Touren" };
			tourenButton.Clicked += TourenButton_Clicked;
			sonstigeButton = new Button() { Text = "Sonstige" };
			sonstigeButton.Clicked += SonstigeButton_Clicked;
			logoutButton = new Button() { Text = "Abmelden" };
			logoutButton.Clicked += LogoutButton_Clicked;

			// This is a three-column menu with no spacing, pushed to the bottom of the page by
			// EndAndExpand. The entry without coordinates lands in column 0, row 0, and the cell
			// at column 1, row 2 holds no button.
			var menu = new Grid {
				ColumnSpacing = 0,
				RowSpacing = 0,
				VerticalOptions = LayoutOptions.EndAndExpand,
				Children = {
					{ tourenplanButton },
					{ tourinfoButton, 1, 0 },
					{ fahrtenbuchButton, 2, 0 },
					{ kundenButton, 0, 1 },
					{ zeitungButton, 1, 1 },
					{ vertretungButton, 2, 1 },
					{ mitarbeiterButton, 0, 2 },
					{ tourenButton, 2, 2 },
					{ aerzteButton, 0, 3 },
					{ sonstigeButton, 1, 3 },
					{ logoutButton, 2, 3 },
				},
			};

			Content = new StackLayout {
				Orientation = StackOrientation.Vertical,
				Children = { grid, menu },
			};

			Appearing += HubPage_Appearing;
		}
		/// <summary>
		/// Hardware back takes the same logout-and-close path; returning true suppresses the
		/// default navigation, so the page leaves only through Close.
		/// </summary>
		protected override bool OnBackButtonPressed() {
			LogoutButton_Clicked(null, null);
			return true;
		}
		/// <summary>
		/// Calls Core.LogoutMitarbeiter whenever the page is popped, whichever way it was closed.
		/// </summary>
		protected override async void OnPopped() {
			await Core.LogoutMitarbeiter(this);
		}
		private void HubPage_Appearing(object sender, EventArgs e) {
			FillFields();
		}
		private async void AerzteButton_Clicked(object sender, EventArgs e) {
			var p = new ListePage(new Arguments { Ansicht = ListePage.Ansichten.ListeAerzte, ShowSearch = true });
			await p.ShowAsync();
		}
		private async void SonstigeButton_Clicked(object sender, EventArgs e) {
			var p = new SonstigePage();
			await p.ShowAsync();
		}
		private async void MitarbeiterButton_Clicked(object sender, EventArgs e) {
			var p = new ListePage(new Arguments { Ansicht = ListePage.Ansichten.ListeMitarbeiter, ShowSearch = true });
			await p.ShowAsync();
		}
		/// <summary>
		/// Vertretung, Tourenplan, TourInfo and Touren all open for today's date.
		/// </summary>
		private async void VertretungButton_Clicked(object sender, EventArgs e) {
			var p = new ListePage(new Arguments { Ansicht = ListePage.Ansichten.VertretungMitarbeiter, Datum = DateTime.Today, ShowSearch = true });
			await p.ShowAsync();
		}
		private async void KundenButton_Clicked(object sender, EventArgs e) {
			var p = new ListePage(new Arguments { Ansicht = ListePage.Ansichten.ListeKunden, ShowSearch = true });
			await p.ShowAsync();
		}
		private async void ZeitungButton_Clicked(object sender, EventArgs e) {
			// The Zeitung list is scoped by passing the MandantID from the database options as
			// AccountID.
			var p = new ListePage(new Arguments { Ansicht = ListePage.Ansichten.Zeitung, AccountID = Database.Default.Options.MandantID, ShowSearch = true });
			await p.ShowAsync();
		}
		private async void FahrtenbuchButton_Clicked(object sender, EventArgs e) {
			var p = new FahrtenbuchPage(new Arguments());
			await p.ShowAsync();
		}
		private async void LogoutButton_Clicked(object sender, EventArgs e) {
			await Core.LogoutMitarbeiter(this);
			await Close();
		}
		private async void TourenplanButton_Clicked(object sender, EventArgs e) {
			// Unlike most lists here, Tourenplan opens without a search field.
			var p = new ListePage(new Arguments { Ansicht = ListePage.Ansichten.Tourenplan, Datum = DateTime.Today });
			await p.ShowAsync();
		}
		private async void TourinfoButton_Clicked(object sender, EventArgs e) {
			// TourInfo is additionally restricted to the currently logged-in employee.
			var p = new ListePage(new Arguments { Ansicht = ListePage.Ansichten.TourInfo, Datum = DateTime.Today, MitarbeiterID = Core.CurrentMitarbeiterID });
			await p.ShowAsync();
		}
		private async void TourenButton_Clicked(object sender, EventArgs e) {
			var p = new ListePage(new Arguments { Ansicht = ListePage.Ansichten.ListeTouren, Datum = DateTime.Today, ShowSearch = true });
			await p.ShowAsync();
		}
		/// <summary>
		/// Runs on every appearance, so returning from a sub page refreshes the title; the one second
		/// timer is started only when none runs.
		/// </summary>
		private async void FillFields() {
			try {
				// If no record comes back, the previous title stays. Any exception from the lookup
				// or the date formatting is shown as an alert, and the timer is still started
				// below.
				var m = await Core.GetMitarbeiterItem(Core.CurrentMitarbeiterID);
				if (m != null) {
					Title = string.Format("{0}, {1} ({2})", m["Name1"], m["Name2"], m["Kuerzel"]);
				}
				loginDate.Text = Common.TXT_DATE_TIME(Core.LoginDateTime);
			} catch (Exception x) {
				await DisplayAlert("Fehler", x.Message, Common.OK);
			}
			// This check sits after the try, so a failed lookup does not stop the duration
			// display.
			if (!timerRunning) Device.StartTimer(new TimeSpan(0, 0, 1), TimerFunction);
			timerRunning = true;
		}
		private bool TimerFunction() {
			try {
				// TimeSpan.Hours holds only the hours within a day, so the day count is prefixed
				// and the text turns yellow once a day has passed. For example, 1 day 2 h 3 min 4
				// s shows "001 02:03:04" in yellow, while 2 h 3 min 4 s shows "02:03:04" in the
				// default colour.
				var duration = DateTime.Now.Subtract(Core.LoginDateTime);
				loginDauer.Text = string.Format("{0:00}:{1:00}:{2:00}", duration.Hours, duration.Minutes, duration.Seconds);
				loginDauer.TextColor = Color.Default;
				if (duration.Days > 0) {
					loginDauer.Text = string.Format("{0:000} {1}", duration.Days, loginDauer.Text);
					loginDauer.TextColor = Color.Yellow;
				}
				// Core.Tick is driven by this timer, so it runs while the hub is open.
				Core.Tick();
			} catch (Exception x) {
				// An error puts its message into the duration label, and the timer keeps running.
				loginDauer.Text = x.Message;
			}
			// Returning false stops Device.StartTimer from firing again. Storing the same value in
			// timerRunning lets FillFields start a new timer on the next appearance.
			return timerRunning = IsVisible;
		}
	}
}
