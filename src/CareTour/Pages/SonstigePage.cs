/*
 * Starts and stops a time entry of a chosen type through Core.Start. Pressing one of six type
 * buttons starts an entry, then disables all of them, starts a one-second timer for the elapsed
 * time and renames the back button to Stopp. The started flag links the handlers: the back button,
 * the hardware back key and popping the page all call Core.Start again with SonstigeArbeitszeit
 * and clear it. The Bemerkung button edits the remark of the open Log row for the current
 * employee, start time and type, offering templates.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using CareTour.Data;

namespace CareTour.Pages
{
	public class SonstigePage : AwaitablePage
	{
		#region fields
		readonly Label startDate;
		readonly Label dauerLabel;
		readonly Label zeittypLabel;
		readonly Button backButton;
		readonly Button bemerkungButton;
		/// <summary>
		/// Filled by the newButton lambda, so all six type buttons can be disabled together once
		/// one has started.
		/// </summary>
		readonly List<Button> sonstigeButtonList = new List<Button>();

		/// <summary>
		/// True from a successful start until a later successful stop; tells back and popping
		/// whether the entry must be stopped.
		/// </summary>
		bool started;
		#endregion


		#region construction
		public SonstigePage()
		{
			Title = "Sonstige Zeiten";


			// INFO GRID
			var startLabel = new Label
			{
				Text = "Startzeit:",
				FontSize = Theme.LabelFontSize
			};
			startDate = new Label { FontSize = Theme.LabelFontSize };
			var dauerTextLabel = new Label
			{
				Text = "Dauer:",
				FontSize = Theme.LabelFontSize
			};
			dauerLabel = new Label { FontSize = Theme.LabelFontSize };
			var zeittypTextLabel = new Label
			{
				Text = "Zeittyp",
				FontSize = Theme.LabelFontSize
			};
			zeittypLabel = new Label { FontSize = Theme.LabelFontSize };
			var infoGrid = new Grid();
			infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
			infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

			infoGrid.Children.Add(startLabel, 0, 0);
			infoGrid.Children.Add(startDate, 1, 0);
			infoGrid.Children.Add(dauerTextLabel, 0, 1);
			infoGrid.Children.Add(dauerLabel, 1, 1);
			infoGrid.Children.Add(zeittypTextLabel, 0, 2);
			infoGrid.Children.Add(zeittypLabel, 1, 2);


			// BUTTON GRID
			Func<string, int, Button> newButton = (string text, int typ) =>
			{
				var button = new Button
				{
					Text = text,
					CommandParameter = typ,
					HeightRequest = 72
				};
				button.Clicked += Button_Clicked;
				sonstigeButtonList.Add(button);

				return button;
			};

			var sonstigeGrid = new Grid
			{
				VerticalOptions = LayoutOptions.Start
			};
			sonstigeGrid.Children.Add(newButton("Pause", (int)eZeittyp.Pause), 0, 0);
			sonstigeGrid.Children.Add(newButton("Übergabezeit", (int)eZeittyp.UebergabezeitSonstige), 1, 0);
			sonstigeGrid.Children.Add(newButton("Dienst-\r\nbesprechung", (int)eZeittyp.Dienstbesprechung), 0, 1);
			sonstigeGrid.Children.Add(newButton("Büro", (int)eZeittyp.Buero), 1, 1);
			sonstigeGrid.Children.Add(newButton("Wegezeit", (int)eZeittyp.Wegezeit), 0, 2);
			sonstigeGrid.Children.Add(newButton("sonstige Arbeitszeit", (int)eZeittyp.SonstigeArbeitszeit), 1, 2);


			// COMMAND GRID
			backButton = new Button
			{
				Text = Common.BACK,
				IsVisible = !Common.NAVIGATION_BACK
			};
			backButton.Clicked += BackButton_Clicked;
			// Enabled only after a start, because the remark goes to the open Log row of the
			// running entry.
			bemerkungButton = new Button
			{
				Text = "Bemerkung",
				IsEnabled = false
			};
			bemerkungButton.Clicked += BemerkungButton_Clicked;

			var commandGrid = new Grid { VerticalOptions = LayoutOptions.EndAndExpand };
			commandGrid.Children.Add(bemerkungButton, 1, 0);
			commandGrid.Children.Add(backButton, 2, 0);


			// LAYOUT
			var layout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				VerticalOptions = LayoutOptions.FillAndExpand,
				Children =
				{
					infoGrid,
					sonstigeGrid,
					commandGrid,
				}
			};

			Content = layout;
		}
		#endregion


		#region overrides
		protected override bool OnBackButtonPressed()
		{
			// The hardware back key takes the same path as Stopp, and returning true leaves
			// closing to Close.
			BackButton_Clicked(null, null);
			return true;
		}

		protected override async void OnPopped()
		{
			// Stops an entry that is still running when the page is popped another way; errors are
			// ignored here.
			if (started)
			{
				try
				{
					await Core.Start(Guid.Empty, -1, (int)eZeittyp.SonstigeArbeitszeit);
					started = false;
				}
				catch (Exception) { }
			}
		}
		#endregion


		#region eventHandlers
		async void Button_Clicked(object sender, EventArgs e)
		{
			var button = sender as Button;
			if (button == null)
				return;

			if (!(button.CommandParameter is int))
				return;

			int key_zeittyp = (int)button.CommandParameter;

			try
			{
				// If Core.Start throws, started stays false, the buttons stay enabled and no timer
				// starts.
				await Core.Start(Guid.Empty, -1, key_zeittyp);
				started = true;

				zeittypLabel.Text = button.Text;
				startDate.Text = Common.TXT_DATE_TIME(Core.StartDateTime);

				// With every type button disabled no second start can happen, so one timer runs
				// per page.
				foreach (var b in sonstigeButtonList)
					b.IsEnabled = false;
				bemerkungButton.IsEnabled = true;
				backButton.Text = "Stopp";

				// Only a successful start starts the timer.
				Device.StartTimer(new TimeSpan(0, 0, 1), TimerFunction);
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}
		}

		async void BackButton_Clicked(object sender, EventArgs e)
		{
			if (started)
			{
				try
				{
					await Core.Start(Guid.Empty, -1, (int)eZeittyp.SonstigeArbeitszeit);
					started = false;
				}
				catch (Exception ex)
				{
					await DisplayAlert("Fehler", ex.Message, Common.OK);
				}
			}
			await Close();
		}
		async void BemerkungButton_Clicked(object sender, EventArgs e)
		{
			var inputPage = new InputPage(typeof(string));
			inputPage.AllowSpeech = Database.Default.Options.AllowSpeech;
			inputPage.SaveOnBack = true;
			inputPage.Text = "Bemerkung zur Zeiterfassung";
			try
			{
				var sql = @"
SELECT Bemerkung
FROM Log
WHERE MitarbeiterID=@mitarbeiterID
AND Anfang=@anfang
AND KEY_Zeittyp=@key_zeittyp
AND Ende IS NULL
";
				// Preloads the input with any remark already saved on the matching open row, the
				// one whose Ende is null.
				var gespeicherteBemerkung = Database.Default.Value<string>(sql,
					Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
					Database.P("@anfang", Core.StartDateTime),
					Database.P("@key_zeittyp", Core.CurrentKey_Zeittyp)
					);
				inputPage.StringValue = gespeicherteBemerkung;
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}

			try
			{
				var tableInfo = Database.Default.TableInfo("Zeiterfassung");
				// If the Zeiterfassung table exists with columns, its Text1 values become the
				// templates. Otherwise a fixed list is chosen by the current type key.
				if (tableInfo != null && tableInfo.Count > 0)
				{
					var sql = @"
SELECT *
FROM Zeiterfassung
";
					var list = await Database.Default.List(sql);
					var vorlagen = new List<string>();
					foreach (var r in list)
					{
						var bezeichnung = nz.String(r, "Text1");
						vorlagen.Add(bezeichnung);
					}

					inputPage.Vorlagen = vorlagen;
				}
				else if (Core.CurrentKey_Zeittyp == 3)
				{
					var vorlagen = new List<string>
					{
						"Warten auf Arzt",
						"Schlechter Zustand"
					};
					inputPage.Vorlagen = vorlagen;
				}
				else
				{
					var vorlagen = new List<string>
					{
						"Tanken",
						"Autowaschen",
						"Apotheke",
						"Arzt Rezept holen",
						"Arzt VO holen",
						"Einkaufen"
					};
					inputPage.Vorlagen = vorlagen;
				}
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}

			await inputPage.ShowAsync();
			// Only OK with a non-empty text writes to the database; cancelling or clearing the
			// field leaves the stored remark as it was.
			if (inputPage.Result != Common.OK)
				return;

			var bemerkung = inputPage.StringValue;
			if (string.IsNullOrEmpty(bemerkung))
				return;

			try
			{
				// Updates the same open row read above, matched by employee, start time and type.
				var sql = @"
UPDATE Log
SET Bemerkung=@bemerkung
WHERE MitarbeiterID=@mitarbeiterID
AND Anfang=@anfang
AND KEY_Zeittyp=@key_zeittyp
AND Ende IS NULL
";
				Database.Default.Execute(sql,
					Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
					Database.P("@anfang", Core.StartDateTime),
					Database.P("@key_zeittyp", Core.CurrentKey_Zeittyp),
					Database.P("@bemerkung", bemerkung)
					);
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}
		}
		#endregion


		#region internals
		bool TimerFunction()
		{
			try
			{
				var span = DateTime.Now.Subtract(Core.StartDateTime);
				dauerLabel.Text =
					$"{span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}";
				dauerLabel.TextColor = Color.Default;
				// Example: 1 day, 2 h, 3 min and 4 s after the start shows "001 02:03:04" in
				// yellow; under a day shows "02:03:04" in the default color.
				if (span.Days > 0)
				{
					dauerLabel.Text = $"{span.Days:000} {dauerLabel.Text}";
					dauerLabel.TextColor = Color.Yellow;
				}
				Core.Tick();
			}
			catch (Exception ex)
			{
				// A failure shows its message in the duration label, and the timer keeps running.
				dauerLabel.Text = ex.Message;
			}

			// Returning false ends the Device timer, so ticking and Core.Tick stop once the page
			// is no longer visible.
			return IsVisible;
		}
		#endregion
	}
}
