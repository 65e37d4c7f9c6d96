/*
 * Shows one planned visit for a patient, or lets the user pick or create one for a patient and
 * date, and drives the time tracking for it. The constructor builds the layout and opens the
 * MessagingCenter link to an external documentation app. Each Appearing runs FillFields, which
 * reloads the plan entry and patient from the database and enables buttons to match.
 * HausbesuchButton_Clicked or AddHB fills args with the chosen entry. StartButton_Clicked then
 * calls Core.Start and runs a one-second TimerFunction until BackButton_Clicked or OnPopped stops
 * the entry. The handlers share args, started, key_zeittyp, planDatumUhr, nextBeep and the cached
 * signature fields, so their call order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using CareTour.Data;

namespace CareTour.Pages
{
	public class DetailPage : AwaitablePage
	{
		/// <summary>
		/// Minutes between repeat beeps: after the first due beep, TimerFunction re-arms nextBeep
		/// this far ahead.
		/// </summary>
		public static readonly int BEEPMINUTES = 5;
		/// <summary>
		/// Used both as the last action-sheet entry and as a marker: picking it puts this text on
		/// hausbesuchButton, and StartButton_Clicked compares the button text with it to decide
		/// whether AddHB must create the entry first.
		/// </summary>
		private static readonly string NEW_HB = "neuer Hausbesuch";

		private Label startDate;
		private Label startDelta;
		private Label startDauer;

		private Image imgMore;
		private Label adresseLabel;
		private Label tel1Label;
		private Label mobilLabel;
		private Label pflegegradLabel;
		private Label schluesselLabel;
		private Label geburtsdatumLabel;
		private Label arztLabel;
		private Label arztTel1Label;
		private Label arztTel2Label;

		private Button pflegedokuButton;
		private Button externalDokuButton;

		private Button notizenButton;
		private Button kontakteButton;
		private Button fahrtenbuchButton;
		private Label hausbesuchLabel;
		private Button hausbesuchButton;
		private Button uebergabeButton;
		private Button bemerkungButton;
		private Button unterschriftButton;
		private Button startButton;
		private Button leistungenButton;
		private Button backButton;

		/// <summary>
		/// Current selection. FillFields, HausbesuchButton_Clicked and AddHB overwrite its
		/// TourenplanID, AccountID, HB, Datum, Dauer and TourID, and the other handlers read them
		/// at click time.
		/// </summary>
		private Arguments args = new Arguments();
		/// <summary>
		/// Set only after Core.Start succeeds and cleared by a successful stop. While it is set,
		/// FillFields keeps the shown visit instead of reloading it, and the services list opens
		/// editable.
		/// </summary>
		private bool started;
		/// <summary>
		/// True while a Device timer is scheduled, so that neither StartButton_Clicked nor
		/// FillFields schedules a second one.
		/// </summary>
		private bool timerRunning;
		/// <summary>
		/// Planned start of the selected entry; MinValue means unknown, and then no early or late
		/// hint is shown.
		/// </summary>
		private DateTime planDatumUhr = DateTime.MinValue;
		/// <summary>
		/// Points of the stored signature as JSON. FillFields loads it and a save replaces it, so
		/// reopening the signature dialog redraws the latest strokes.
		/// </summary>
		private string punkteJSON;

		/// <summary>
		/// Stays -1 until an entry is chosen or loaded; FillFields copies KEY_Zeittyp from the plan
		/// row. StartButton_Clicked passes it as the third argument of Core.Start.
		/// </summary>
		private int key_zeittyp = -1; // wird in HausbesuchButton_Clicked gesetzt

		/// <summary>
		/// Time of the next beep. MaxValue, and MinValue too, mean no beep is armed.
		/// </summary>
		DateTime nextBeep = DateTime.MaxValue;

		/// <summary>
		/// Empty until a signature row exists. The first save inserts a row under a new id, and
		/// later saves update that same row.
		/// </summary>
		Guid unterschriftID = Guid.Empty;

		DetailPage()
		{
			Label lblStartDate = new Label { Text = "Startzeit:", FontSize = Theme.LabelFontSize };
			startDate = new Label { FontSize = Theme.LabelFontSize };
			startDelta = new Label { FontSize = Theme.LabelFontSize };
			StackLayout stackLayout1 = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Children =
						{
							startDate,
							startDelta
						}
			};
			Label lblStartDauer = new Label { Text = "Dauer:", FontSize = Theme.LabelFontSize };
			startDauer = new Label { FontSize = Theme.LabelFontSize };
			// Header with two rows: start time plus the early/late hint, then the running
			// duration. The auto-width first column holds the captions.
			Grid grid0 = new Grid
			{
				MinimumHeightRequest = 100,
				VerticalOptions = LayoutOptions.Start,
				ColumnDefinitions = {
						new ColumnDefinition { Width = new GridLength(2, GridUnitType.Auto) },
						new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
					}
			};
			grid0.Children.Add(lblStartDate, 0, 0);
			grid0.Children.Add(stackLayout1, 1, 0);
			grid0.Children.Add(lblStartDauer, 0, 1);
			grid0.Children.Add(startDauer, 1, 1);

			adresseLabel = new Label { Text = "adresse", FontSize = Theme.LabelFontSize, HorizontalOptions = LayoutOptions.FillAndExpand };
			// The menu icon opens LblMore_Clicked; FillFields shows it only once a patient is
			// loaded.
			imgMore = new Image { Source = "ic_more_vert_black", WidthRequest = 24, IsVisible = true, HorizontalOptions = LayoutOptions.End };
			imgMore.Clicked(LblMore_Clicked);

			StackLayout stackLayout2 = new StackLayout
			{
				Orientation = StackOrientation.Horizontal,
				Spacing = 0,
				Children =
					{
						adresseLabel,
						imgMore,
						new BoxView { WidthRequest = 12 }
					}
			};

			// All four phone labels share TelLabel_Clicked, which dials whatever text the tapped
			// label currently shows.
			tel1Label = new Label { Text = "tel1", TextColor = Theme.Telephone, FontSize = Theme.LabelFontSize };
			tel1Label.Clicked(TelLabel_Clicked);
			mobilLabel = new Label { Text = "mobil", TextColor = Theme.Telephone, FontSize = Theme.LabelFontSize };
			mobilLabel.Clicked(TelLabel_Clicked);
			pflegegradLabel = new Label { Text = "pflegegrad", FontSize = Theme.LabelFontSize };

			schluesselLabel = new Label { Text = "schluessel", TextColor = Theme.Hint, FontSize = Theme.LabelFontSize };
			geburtsdatumLabel = new Label { Text = "geburtsdatum", FontSize = Theme.LabelFontSize };
			arztLabel = new Label { Text = "arzt", FontSize = Theme.LabelFontSize };
			arztTel1Label = new Label { Text = "arztTel1", TextColor = Theme.Telephone, FontSize = Theme.LabelFontSize };
			arztTel1Label.Clicked(TelLabel_Clicked);
			arztTel2Label = new Label { Text = "arztTel2", TextColor = Theme.Telephone, FontSize = Theme.LabelFontSize };
			arztTel2Label.Clicked(TelLabel_Clicked);

			// Patient block: address with menu, key note, phones, care level and birth date, then
			// doctor and doctor phones.
			Grid grid1 = new Grid();
			grid1.AddChild(stackLayout2, 0, 0, 1, 2);
			grid1.AddChild(schluesselLabel, 1, 0, 1, 2);
			grid1.Children.Add(tel1Label, 0, 2);
			grid1.Children.Add(mobilLabel, 1, 2);
			grid1.Children.Add(pflegegradLabel, 0, 3);
			grid1.Children.Add(geburtsdatumLabel, 1, 3);
			grid1.AddChild(arztLabel, 4, 0, 1, 2);
			grid1.Children.Add(arztTel1Label, 0, 5);
			grid1.Children.Add(arztTel2Label, 1, 5);

			ScrollView scroll1 = new ScrollView
			{
				VerticalOptions = LayoutOptions.FillAndExpand,
				Content = grid1
			};

			pflegedokuButton = new Button { Text = "Pflegedoku" };
			pflegedokuButton.Clicked += PflegedokuButton_Clicked;

			externalDokuButton = new Button { Text = "Formulare" };
			// Stays disabled until the external app answers the CHECK_DOCUMENTATION query sent
			// from CheckExternalApp.
			externalDokuButton.IsEnabled = false;
			externalDokuButton.Clicked += ExternalDokuButton_Clicked;

			notizenButton = new Button { Text = "Notizen" };
			notizenButton.Clicked += NotizenButton_Clicked;

			kontakteButton = new Button { Text = "Kontakte" };
			kontakteButton.Clicked += KontakteButton_Clicked;

			fahrtenbuchButton = new Button { Text = "Fahrtenb." };
			fahrtenbuchButton.Clicked += FahrtenbuchButton_Clicked;

			hausbesuchLabel = new Label { Text = "  Hausb.", FontSize = Theme.LabelFontSize, VerticalTextAlignment = TextAlignment.Center };
			hausbesuchButton = new Button { Text = "Einsatz" };
			hausbesuchButton.Clicked += HausbesuchButton_Clicked;

			uebergabeButton = new Button { Text = "Ü-Buch" };
			uebergabeButton.Clicked += UebergabeButton_Clicked;

			bemerkungButton = new Button { Text = "Bemerkung" };
			bemerkungButton.Clicked += BemerkungButton_Clicked;

			unterschriftButton = new Button { Text = "Unterschr." };
			unterschriftButton.Clicked += UnterschriftButton_Clicked;

			startButton = new Button { Text = "Start" };
			startButton.Clicked += StartButton_Clicked;

			leistungenButton = new Button { Text = "Leistungen" };
			leistungenButton.Clicked += LeistungenButton_Clicked;

			backButton = new Button { Text = Common.BACK };
			backButton.Clicked += BackButton_Clicked;

			Grid grid2 = new Grid
			{
				VerticalOptions = LayoutOptions.End,
				MinimumHeightRequest = 300,
			};

			grid2.Children.Add(notizenButton, 0, 1);
			grid2.Children.Add(kontakteButton, 1, 1);
			grid2.Children.Add(fahrtenbuchButton, 2, 1);
			grid2.Children.Add(hausbesuchLabel, 0, 2);
			grid2.AddChild(hausbesuchButton, 2, 1, 1, 2);
			grid2.Children.Add(uebergabeButton, 0, 3);
			grid2.Children.Add(bemerkungButton, 1, 3);
			grid2.Children.Add(unterschriftButton, 2, 3);
			grid2.Children.Add(startButton, 0, 4);
			grid2.Children.Add(leistungenButton, 1, 4);
			grid2.Children.Add(backButton, 2, 4);
			// Children.Add takes column then row, so on desktop the two documentation buttons fill
			// row 0. Elsewhere that row gets height 0 and collapses.
			if (Device.Idiom == TargetIdiom.Desktop)
			{
				grid2.Children.Add(externalDokuButton, 1, 0);
				grid2.Children.Add(pflegedokuButton, 2, 0);
			}
			else
			{
				grid2.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
			}

			StackLayout layout = new StackLayout
			{
				Orientation = StackOrientation.Vertical,
				Children = { grid0, scroll1, grid2 }
			};

			Content = layout;

			// FillFields runs on every appearance, including the return from child pages; the
			// started check inside it keeps a running visit from being reset.
			Appearing += DetailPage_Appearing;

			// Subscriptions are made once here and removed in OnPopped.
			CheckExternalApp();
		}

		/// <summary>
		/// The private constructor runs first and builds the whole layout, then the given arguments
		/// replace the empty default.
		/// </summary>
		public DetailPage(Arguments args) : this()
		{
			this.args = args;
		}

		/// <summary>
		/// Hardware back goes through the same stop-then-close path as the on-screen button.
		/// Returning true suppresses the default navigation, so the page is closed only by Close.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			BackButton_Clicked(null, null);
			return true;
		}

		protected async override void OnPopped()
		{
			// A closed page no longer takes the answers of the page opened after it.
			MessagingCenter.Unsubscribe<Application, bool>(this, Common.CHECK_DOCUMENTATION);
			MessagingCenter.Unsubscribe<Application, string>(this, Common.EXTRA_JSON);
			if (started)
			{
				// Leaving the page while tracking stops the running entry. Passing an empty
				// account, -1 and 18 is the same stop call used by the Stop button. A failure
				// leaves started set.
				try
				{
					await Core.Start(Guid.Empty, -1, 18);
					started = false;
				}
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Subscribes before sending the query, so an answer that arrives during Send is not
		/// missed. Both subscriptions expect an Application as sender, while the query itself goes
		/// out with this page as sender.
		/// </summary>
		void CheckExternalApp()
		{
			MessagingCenter.Subscribe(this, Common.CHECK_DOCUMENTATION, new Action<Application, bool>((app, value) =>
			{
				externalDokuButton.IsEnabled = value;
			}));
			// The query carries no payload; only the answer's bool matters.
			MessagingCenter.Send<Page, string>(this, Common.CHECK_DOCUMENTATION, null);

			MessagingCenter.Subscribe(this, Common.EXTRA_JSON, new Action<Application, string>((app, json) =>
			{
				// Parsing first means a payload that is not valid JSON throws here and no alert is
				// shown.
				JsonConvert.DeserializeObject(json);

				var title = "result from external call";
				var message = json;
				var cancel = Common.OK;

				DisplayAlert(title, message, cancel);
			}));
		}

		async void DetailPage_Appearing(object sender, EventArgs e)
		{
			await FillFields();
		}

		/// <summary>
		/// Builds the action list from the options. Maps is offered only when AllowMaps is set, and
		/// nothing is shown when the list ends up empty or no patient is known.
		/// </summary>
		async void LblMore_Clicked(object sender, EventArgs e)
		{
			if (args.AccountID == Guid.Empty) return;

			var list = new List<string>();
			if (Database.Default.Options.AllowMaps) list.Add(Common.MAPS);
			// Drops null or empty labels so the action sheet gets no blank entries.
			list.RemoveAll(string.IsNullOrEmpty);

			if (list.Count < 1) return;
			var action = await DisplayActionSheet("Aktionen", Common.CANCEL, null, list.ToArray());
			if (action == Common.CANCEL) return;

			// A dismissed sheet can yield no text, which is handled like cancel.
			if (string.IsNullOrEmpty(action)) return;

			if (action == Common.MAPS) await Core.Maps(this, args.AccountID, false);
		}

		/// <summary>
		/// Dials the tapped label's text. A sender that is not a Label passes null, and any error
		/// from dialling is shown as an alert.
		/// </summary>
		async void TelLabel_Clicked(object sender, EventArgs e)
		{
			try
			{
				string telnumber = null;
				var lbl = sender as Label;
				if (lbl != null)
				{
					telnumber = lbl.Text;
				}

				PlatformService.Dial(telnumber);
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}
		}

		/// <summary>
		/// Lists every plan entry of the patient on args.Datum, ordered by time, plus the entry for
		/// a new visit. Picking an entry loads it into args and the fields.
		/// </summary>
		async void HausbesuchButton_Clicked(object sender, EventArgs e)
		{
			try
			{
				var sql = @"
SELECT t.TourenplanID, t.DatumUhr, t.Dauer, t.HB, t.TourID, m.Kuerzel
FROM Tourenplan t
LEFT JOIN Mitarbeiter m
ON m.MitarbeiterID=t.MitarbeiterID
WHERE t.AccountID=@accountID
AND DATE(t.DatumUhr)=@datum
ORDER BY t.DatumUhr
";
				var result = await Database.Default.List(sql,
					Database.P("@accountID", args.AccountID),
					Database.P("@datum", Common.SQL_DATE(args.Datum)));

				var dict = new Dictionary<string, ReaderItem>();
				foreach (var item in result)
				{
					var id = nz.Guid(item, "TourenplanID");
					var uhr = nz.DateTime(item, "DatumUhr");
					var hb = nz.Int(item, "HB");
					var dauer = nz.Int(item, "Dauer");
					var kuerzel = nz.String(item, "Kuerzel");
					if (!string.IsNullOrEmpty(kuerzel)) kuerzel = ", " + kuerzel;
					// TimeSpan hh and mm give two-digit hours and minutes. HB 2 at 14:05, 25
					// minutes, initials AB gives "HB 2 14:05 (25, AB)"; without initials it gives
					// "HB 2 14:05 (25)".
					var key = string.Format("HB {0} {1:hh}:{1:mm} ({2}{3})", hb, uhr.TimeOfDay, dauer, kuerzel);
					// Entries with identical text collapse into the earliest one, because rows
					// arrive ordered by DatumUhr.
					if (!dict.ContainsKey(key)) dict.Add(key, item);
				}

				dict.Add(NEW_HB, null);

				var action = await DisplayActionSheet("Hausbesuch wählen", Common.CANCEL, null, dict.Keys.ToArray());
				if (action == Common.CANCEL) return;

				if (string.IsNullOrEmpty(action)) return;
				if (dict.ContainsKey(action))
				{
					var item = dict[action];

					args.TourenplanID = nz.Guid(item, "TourenplanID");
					args.TourID = nz.Guid(item, "TourID");
					key_zeittyp = 3; // HB, s.a. Start()
					planDatumUhr = nz.DateTime(item, "DatumUhr");
					args.HB = nz.Int(item, "HB");
					args.Dauer = nz.Int(item, "Dauer");

					hausbesuchButton.Text = action;
					// Tracking can start only for today's entries; a past or future date only
					// allows viewing.
					startButton.IsEnabled = args.Datum == DateTime.Today;
				}
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}
		}

		/// <summary>
		/// Editable only after Start; before that the services list opens read-only.
		/// </summary>
		async void LeistungenButton_Clicked(object sender, EventArgs e)
		{
			var page = new ListePage(new Arguments() { Ansicht = ListePage.Ansichten.HausbesuchLeistungen, TourenplanID = args.TourenplanID, ReadOnly = !started });
			await page.ShowAsync();
		}

		/// <summary>
		/// Merges the patient's notes and the plan entry's notes into one alert. A leading "MRSA"
		/// is cut from both, but only the patient's marker puts MRSA as the first line.
		/// </summary>
		async void NotizenButton_Clicked(object sender, EventArgs e)
		{
			var sql = @"
SELECT Notizen
FROM Patienten
WHERE AccountID=@accountID
";
			var result = await Database.Default.Item(sql, Database.P("@accountID", args.AccountID));
			var notizKunde = nz.String(result, "Notizen");

			var mrsakk = "MRSA";
			var mrsa = notizKunde.StartsWith(mrsakk);
			if (mrsa) notizKunde = notizKunde.Substring(mrsakk.Length);
			notizKunde = notizKunde.Trim();

			sql = @"
SELECT Notizen, Hinweis
FROM Tourenplan
WHERE TourenplanID=@tourenplanID
";
			result = await Database.Default.Item(sql, Database.P("@tourenplanID", args.TourenplanID));
			var notizPlan = nz.String(result, "Notizen");
			if (notizPlan.StartsWith(mrsakk)) notizPlan = notizPlan.Substring(mrsakk.Length);
			notizPlan = notizPlan.Trim();

			var hinweis = nz.String(result, "Hinweis");
			hinweis = null; // 20180806 nicht benoetigt (Hinweis steht auch in Notizen)

			var text = string.Format("{0}\r\n{1}\r\n{2}\r\n{3}",
				mrsa ? mrsakk : string.Empty, hinweis, notizPlan, notizKunde);

			// Normalises line ends, then one Replace pass turns each pair of newlines into one.
			// Empty parts therefore shrink but do not vanish: with MRSA set and an empty plan
			// note, three newlines in a row become two.
			text = text.Replace("\r\n", "\n");
			text = text.Replace("\n\n", "\n");
			text = text.Trim();

			await DisplayAlert("Notizen", text, Common.OK);
		}

		async void FahrtenbuchButton_Clicked(object sender, EventArgs e)
		{
			// The log book opens for the time tracking's start date, Core.StartDateTime, not for
			// args.Datum.
			var page = new FahrtenbuchPage(new Arguments() { AccountID = args.AccountID, Datum = Core.StartDateTime });
			await page.ShowAsync();
		}

		/// <summary>
		/// As "Stopp" while tracking, this first stops the entry with the same call as OnPopped and
		/// disarms the beep. If the stop fails, started stays set, the error is shown, and the page
		/// still closes.
		/// </summary>
		async void BackButton_Clicked(object sender, EventArgs e)
		{
			if (started)
			{
				try
				{
					await Core.Start(Guid.Empty, -1, 18);
					started = false;
					nextBeep = DateTime.MaxValue;
				}
				catch (Exception ex)
				{
					await DisplayAlert("Fehler", ex.Message, Common.OK);
				}
			}
			await Close();
		}

		async void KontakteButton_Clicked(object sender, EventArgs e)
		{
			var page = new ListePage(new Arguments() { Ansicht = ListePage.Ansichten.KundenKontakte, AccountID = args.AccountID, ShowSearch = true });
			await page.ShowAsync();
		}

		/// <summary>
		/// Opens the signature pad with any saved strokes. Unreadable saved JSON aborts before the
		/// pad opens. After OK, the strokes and image are stored on the signature row for this
		/// patient and date.
		/// </summary>
		async void UnterschriftButton_Clicked(object sender, EventArgs e)
		{
			var page = new UnterschriftPage();
			if (!string.IsNullOrEmpty(punkteJSON))
			{
				try
				{
					var points = JsonConvert.DeserializeObject<IEnumerable<Point>>(punkteJSON);
					page.Points = points;
				}
				catch (Exception ex)
				{
					await DisplayAlert("Fehler", ex.Message, Common.OK);
					return;
				}
			}

			await page.ShowAsync();
			if (page.Result != Common.OK) return;

			try
			{
				if (page.Points != null)
				{
					// Coordinates are narrowed to float pairs before serialising.
					var points = page.Points.Select(p => new Pair<float, float>((float)p.X, (float)p.Y)); // points with float coordinates for json
					string json = null;
					// An empty stroke list is stored as null, not as an empty JSON array.
					if (points.Count() > 0) json = JsonConvert.SerializeObject(points);
					var image = page.ImageData;
					var base64 = default(string);
					if (image != null) base64 = Convert.ToBase64String(image);
					if (unterschriftID == Guid.Empty)
					{
						unterschriftID = Guid.NewGuid();
						var sql_ins = @"
INSERT INTO Unterschrift
(UnterschriftID, AccountID, Datum, Neu)
VALUES (@unterschriftID, @accountID, @datum, 1)
";
						Database.Default.Execute(sql_ins,
							Database.P("@unterschriftID", unterschriftID),
							Database.P("@accountID", args.AccountID),
							Database.P("@datum", Common.SQL_DATE(args.Datum)));
					}

					// Every save rewrites HB, employee, points, image and time, and sets Neu=1
					// again.
					var sql_upd = @"
UPDATE Unterschrift
SET HB=@hb, MitarbeiterID=@mitarbeiterID, PunkteJSON=@punkteJSON, BildBASE64=@bildBase64, LastUpdate=@lastUpdate, Neu=1
WHERE UnterschriftID=@unterschriftID
";
					Database.Default.Execute(sql_upd,
						Database.P("@unterschriftID",unterschriftID),
						Database.P("@hb", args.HB),
						Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
						Database.P("@punkteJSON", json),
						Database.P("@bildBase64", base64),
						Database.P("@lastUpdate", DateTime.Now));

					punkteJSON = json;
				}
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
				return;
			}
		}

		/// <summary>
		/// Edits the remark on the open log entry, matched by current employee, Core.StartDateTime,
		/// Core.CurrentKey_Zeittyp and a missing end time. Lookup errors are shown, but the dialog
		/// still opens.
		/// </summary>
		async void BemerkungButton_Clicked(object sender, EventArgs e)
		{
			var inputPage = new InputPage(typeof(string))
			{
				AllowSpeech = Database.Default.Options.AllowSpeech,
				SaveOnBack = true,
				Text = "Bemerkung zur Zeiterfassung"
			};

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
				var txt = Database.Default.Value<string>(sql,
					Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
					Database.P("@anfang", Core.StartDateTime),
					Database.P("@key_zeittyp", Core.CurrentKey_Zeittyp));

				inputPage.StringValue = txt;
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}

			try
			{
				// Null or empty table info counts as no Zeiterfassung table. Then built-in
				// templates are used: two visit-related ones for type 3, errand ones otherwise.
				var t = Database.Default.TableInfo("Zeiterfassung");
				if (t == null || t.Count == 0)
				{
					if (Core.CurrentKey_Zeittyp == 3)
					{
						inputPage.Vorlagen = new List<string>() { "Warten auf Arzt", "Schlechter Zustand" };
					}
					else
					{
						inputPage.Vorlagen = new List<string>() { "Tanken", "Autowaschen", "Apotheke", "Arzt Rezept holen", "Arzt VO holen", "Einkaufen" };
					}
				}
				else
				{
					var sql = @"
SELECT *
FROM Zeiterfassung
";
					var reader = await Database.Default.List(sql);

					var list = new List<string>();
					foreach (var item in reader)
					{
						// With the table present, each row's Text1 becomes one template, in query
						// order.
						var text1 = nz.String(item, "Text1");
						list.Add(text1);
					}
					inputPage.Vorlagen = list;
				}
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}

			await inputPage.ShowAsync();
			if (inputPage.Result != Common.OK) return;

			var value = inputPage.StringValue;
			// An empty input leaves the stored remark as it was, so a remark cannot be cleared
			// here.
			if (string.IsNullOrEmpty(value)) return;

			try
			{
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
					Database.P("@bemerkung", value));
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}
		}

		async void UebergabeButton_Clicked(object sender, EventArgs e)
		{
			// The handover list gets the whole current selection, so it reflects the entry chosen
			// at the time of the click.
			var page = new ListePage(new Arguments() { Ansicht = ListePage.Ansichten.Uebergabe, AccountID = args.AccountID, TourenplanID = args.TourenplanID, HB = args.HB, TourID = args.TourID });
			await page.ShowAsync();
		}

		async void PflegedokuButton_Clicked(object sender, EventArgs e)
		{
			var page = new ListePage(new Arguments() { Ansicht = ListePage.Ansichten.PflegedokuKunde, AccountID = args.AccountID });
			await page.ShowAsync();
		}

		private async void ExternalDokuButton_Clicked(object sender, EventArgs e)
		{
            // Newtonsoft writes a Tuple as an object with properties Item1 to Item4: patient,
            // employee and the two fixed strings. Any answer comes back through the EXTRA_JSON
            // subscription.
            var request = new Tuple<Guid, Guid, string, string>(args.AccountID, Core.CurrentMitarbeiterID, "1202", "[]");
            var json = JsonConvert.SerializeObject(request);
            MessagingCenter.Send<Page, string>(this, Common.ACTION_DOCUMENTATION, json);

            await Task.Delay(0);
        }

        #region private auxilliary methods

        /// <summary>
        /// Creates a new home-visit plan row for the patient, starting now, with duration 0. Its
        /// number is one above the highest HB on any date: with a highest of 4 the new one is 5,
        /// and with no rows it is 1. The chooser is then locked to this row. Without a patient it
        /// returns and leaves args untouched.
        /// </summary>
        async Task AddHB()
        {
			try
			{
				if (args.AccountID == Guid.Empty) return;

				var sql = @"
SELECT COALESCE(MAX(HB), 0)
FROM Tourenplan
WHERE AccountID=@accountID
";
				int hb = Database.Default.Value<int>(sql, Database.P("@accountID", args.AccountID)) + 1;
				var id = Guid.NewGuid();
				var now = DateTime.Now;
				sql = @"
INSERT INTO Tourenplan
(TourenplanID, MitarbeiterID, AccountID, HB, DatumUhr, Dauer, Neu, KEY_Zeittyp)
VALUES (@tourenplanID, @mitarbeiterID, @accountID, @hb, @datumUhr, 0, 1, 3)
";
				Database.Default.Execute(sql,
					Database.P("@tourenplanID", id),
					Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
					Database.P("@accountID", args.AccountID),
					Database.P("@hb", hb),
					Database.P("@datumUhr", now));

				args.TourenplanID = id;
				args.TourID = Guid.Empty;
				key_zeittyp = 3; // HB, s.a. Start()
				args.HB = hb;
				hausbesuchButton.Text = string.Format("HB {0} {1:hh}:{1:mm} ({2})", args.HB, now.TimeOfDay, 0);
				hausbesuchButton.IsEnabled = false;
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}
		}

		/// <summary>
		/// Order matters: create the entry if needed, require a selection, start tracking, mark the
		/// plan done, then update the screen. started is set right after Core.Start, so a later
		/// failure still leaves the entry to be stopped on back.
		/// </summary>
		async void StartButton_Clicked(object sender, EventArgs e)
		{
			try
			{
				if (hausbesuchButton.Text == NEW_HB) await AddHB();
				if (args.TourenplanID == Guid.Empty) { await DisplayAlert("Start", "Nichts ausgewählt!", Common.OK); return; }

				await Core.Start(args.AccountID, args.HB, key_zeittyp);
				started = true;

				var sql = @"
UPDATE Tourenplan
SET Fertig=1, Neu=1
WHERE TourenplanID=@tourenplanID
";
				Database.Default.Execute(sql, Database.P("@tourenplanID", args.TourenplanID));

				if (Database.Default.Options.AutoLeistungen)
				{
					// zuvor noch keine Leistungen vorhanden (Neu=0)
					sql = @"
UPDATE Leistungen
SET Fertig=1, Neu=1
WHERE TourenplanID=@tourenplanID
AND Neu=0 /* die noch nicht gesetzt waren */
AND COALESCE(Anzahl, 0)<>0
";
					Database.Default.Execute(sql, Database.P("@tourenplanID", args.TourenplanID));
				}

				startDate.Text = Common.TXT_DATE_TIME(Core.StartDateTime);
				if (planDatumUhr != DateTime.MinValue)
				{
					// Plan minus actual start, so positive means early. Plan 08:00 with start
					// 07:40 gives +20 and "früh -20". Start 09:30 gives -90 and "spät 01:30",
					// because custom TimeSpan formats drop the sign. Within ±15 minutes no hint is
					// shown.
					var span = planDatumUhr.Subtract(Core.StartDateTime);
					string key = null;
					if (span.TotalMinutes > 15)
					{
						if (span.TotalMinutes > 60)
							key = "früh -{0:hh}:{0:mm}";
						else
							key = "früh -{0:mm}";
					}
					else if (span.TotalMinutes < -15)
					{
						if (span.TotalMinutes < -60)
							key = "spät {0:hh}:{0:mm}";
						else
							key = "spät {0:mm}";
					}
					if (!string.IsNullOrEmpty(key))
					{
						startDelta.Text = string.Format(key, span);
						startDelta.TextColor = Theme.Hint;
					}
				}

				startButton.IsEnabled = false;
				backButton.Text = "Stopp";
				backButton.IsVisible = true;
				// A signature needs a patient, so entries without an account leave it disabled.
				unterschriftButton.IsEnabled = args.AccountID != Guid.Empty;
				bemerkungButton.IsEnabled = true;

				// Duration 25 puts the first beep 25 minutes after start; TimerFunction then
				// repeats it every BEEPMINUTES.
				if (args.Dauer > 0 && Database.Default.Options.BeepOnTime)
				{
					nextBeep = DateTime.Now.AddMinutes(args.Dauer);
				}
				else
				{
					nextBeep = DateTime.MaxValue;
				}

				// One timer at a time; it ends itself through TimerFunction returning IsVisible.
				if (!timerRunning) Device.StartTimer(new TimeSpan(0, 0, 1), TimerFunction);
				timerRunning = true;

				if (!Database.Default.Options.AutoLeistungen)
				{
					// Without automatic services, the list opens at once and is editable, because
					// started is already true.
					LeistungenButton_Clicked(leistungenButton, EventArgs.Empty);
				}
			}
			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}
		}

		/// <summary>
		/// Reloads everything from the current args unless tracking runs; in that case it only
		/// restores the Stopp button and the timer. Otherwise it clears all fields and disables the
		/// actions, then re-enables each one as its data is found.
		/// </summary>
		async Task FillFields()
		{
			if (started)
			{
				backButton.Text = "Stopp";
				backButton.IsVisible = true;
				if (!timerRunning) Device.StartTimer(new TimeSpan(0, 0, 1), TimerFunction);
				timerRunning = true;
				return;
			}

			try
			{
				hausbesuchButton.IsEnabled = false;
				args.HB = -1;

				startDate.Text = null;
				startDelta.Text = null;
				planDatumUhr = DateTime.MinValue;

				startButton.IsEnabled = false;
				kontakteButton.IsEnabled = false;
				leistungenButton.IsEnabled = false;
				bemerkungButton.IsEnabled = false;
				unterschriftButton.IsEnabled = false;
				unterschriftButton.IsVisible = false;
				unterschriftButton.TextColor = Xamarin.Forms.Color.Default;
				punkteJSON = null;

				adresseLabel.Text = null;
				tel1Label.Text = null;
				mobilLabel.Text = null;
				pflegegradLabel.Text = null;

				geburtsdatumLabel.Text = null;
				arztLabel.Text = null;
				arztTel1Label.Text = null;
				arztTel2Label.Text = null;

				hausbesuchButton.Text = null;

				int notizenTourenplan = 0;
				int hinweisTourenplan = 0;
				int notizenKunde = 0;

				if (args.TourenplanID != Guid.Empty)
				{
					var sql = @"
SELECT t.AccountID, t.DatumUhr, t.Dauer, t.HB, t.KEY_Zeittyp, t.TourID, t.Freitext,
COALESCE(LENGTH(t.Notizen), 0) AS NotizenLen, COALESCE(LENGTH(t.Hinweis), 0) AS HinweisLen,
m.Kuerzel
FROM Tourenplan t
LEFT JOIN Mitarbeiter m
ON m.MitarbeiterID=t.MitarbeiterID
WHERE t.TourenplanID=@tourenplanID
";
					var result = await Database.Default.Item(sql, Database.P("@tourenplanID", args.TourenplanID));

					// A missing plan row leaves the page cleared with every action disabled.
					if (result == null) return;
					args.AccountID = nz.Guid(result, "AccountID");
					notizenTourenplan = nz.Int(result, "NotizenLen");
					hinweisTourenplan = nz.Int(result, "HinweisLen");
					var uhr = nz.DateTime(result, "DatumUhr");
					planDatumUhr = uhr;
					args.Datum = uhr.Date;
					args.Dauer = nz.Int(result, "Dauer");
					var kuerzel = nz.String(result, "Kuerzel");
					if (!string.IsNullOrEmpty(kuerzel)) kuerzel = ", " + kuerzel;
					key_zeittyp = nz.Int(result, "KEY_Zeittyp");
					// For home visits HB is read and shown with time, duration and initials. Other
					// types keep HB at -1 and show the TimeSpan's default text, e.g. "08:30:00
					// (25)", with Freitext as title.
					if (key_zeittyp == 3) // HB, s.a. Start()
                    {
						args.HB = nz.Int(result, "HB");
						hausbesuchButton.Text = string.Format("HB {0} {1:hh}:{1:mm} ({2}{3})", args.HB, uhr.TimeOfDay, args.Dauer, kuerzel);
					}
					else
                    {
						hausbesuchButton.Text = string.Format("{0} ({1})", uhr.TimeOfDay, args.Dauer);
						Title = nz.String(result, "Freitext");
                    }
					args.TourID = nz.Guid(result, "TourID");
				}

				// With only patient and date known, the user must pick or create an entry through
				// the chooser.
				if (args.TourenplanID == Guid.Empty && args.AccountID != Guid.Empty && args.Datum != DateTime.MinValue)
				{
					hausbesuchButton.IsEnabled = true;

					hausbesuchButton.Text = "wählen";
				}

				// The menu icon, key note and birthday colour are reset only here, before the
				// patient load.
				imgMore.IsVisible = false;
				adresseLabel.Text = null;
				schluesselLabel.Text = null;
				tel1Label.Text = null;
				mobilLabel.Text = null;
				pflegegradLabel.Text = null;

				geburtsdatumLabel.Text = null;
				geburtsdatumLabel.TextColor = Xamarin.Forms.Color.Default;
				arztLabel.Text = null;
				arztTel1Label.Text = null;
				arztTel2Label.Text = null;

				if (args.AccountID != Guid.Empty)
				{
					var sql = @"
SELECT Anrede, Name1, Name2,
Strasse, PLZ, Ort,
Schluessel,
Tel1, Mobil,
KEY_PS, GebDat,
Arzt, ArztTel1, ArztTel2,
COALESCE(LENGTH(Notizen), 0) AS NotizenLen
FROM Patienten
WHERE AccountID=@accountID
";
					var result = await Database.Default.Item(sql, Database.P("@accountID", args.AccountID));

					if (result != null)
					{
						// Trim removes the gap left by an empty salutation.
						Title = string.Format("{0} {1}, {2}", result["Anrede"], result["Name1"], result["Name2"]).Trim();

						imgMore.IsVisible = true;
						kontakteButton.IsEnabled = true;

						adresseLabel.Text = string.Format("{0} {1} {2}", result["Strasse"], result["PLZ"], result["Ort"]);

						schluesselLabel.Text = string.Format("{0}", result["Schluessel"]);

						tel1Label.Text = string.Format("{0}", result["Tel1"]);
						mobilLabel.Text = string.Format("{0}", result["Mobil"]);
						pflegegradLabel.Text = string.Format("Pflegegrad {0}", result["KEY_PS"]);

						var v = nz.DateTime(result["GebDat"]);
						if (v != DateTime.MinValue)
						{
							geburtsdatumLabel.Text = Common.TXT_DATE(v);
							// Birthdays are matched on month and day only and shown in the hint
							// colour.
							if (v.Month == DateTime.Today.Month && v.Day == DateTime.Today.Day) geburtsdatumLabel.TextColor = Theme.Hint;
						}

						arztLabel.Text = string.Format("{0}", result["Arzt"]);
						arztTel1Label.Text = string.Format("{0}", result["ArztTel1"]);
						arztTel2Label.Text = string.Format("{0}", result["ArztTel2"]);

						notizenKunde = nz.Int(result, "NotizenLen");
					}

					leistungenButton.IsEnabled = true;
				}

				// The notes button is enabled when any of the three note lengths is non-zero, and
				// coloured when the plan entry has a Hinweis.
				notizenButton.IsEnabled = (notizenTourenplan + hinweisTourenplan + notizenKunde) > 0;
				notizenButton.TextColor = hinweisTourenplan > 0 ? Theme.NotizenIndicator : Xamarin.Forms.Color.Default;

				uebergabeButton.IsEnabled = false;
				if (args.AccountID != Guid.Empty)
				{
					// Handover is offered only when the Uebergabe table exists locally.
					var t = Database.Default.TableInfo("Uebergabe");
					if (t != null && t.Count > 0)
					{
						uebergabeButton.IsEnabled = true;
                    }
				}

				if (args.AccountID != Guid.Empty)
				{
					var t = Database.Default.TableInfo("Unterschrift");
					if (t != null && t.Count > 0)
					{
						// Takes the most recently updated signature for patient, date and HB.
						// Non-HB entries query with HB -1.
						var sql = @"
SELECT UnterschriftID, PunkteJSON
FROM Unterschrift
WHERE AccountID=@accountID
AND DATE(Datum)=@datum
AND HB=@hb
ORDER BY LastUpdate DESC
LIMIT 1
";
						var result = await Database.Default.Item(sql,
							Database.P("@accountID", args.AccountID),
							Database.P("@datum", Common.SQL_DATE(args.Datum)),
							Database.P("@hb", args.HB));

						punkteJSON = nz.String(result, "PunkteJSON");
						unterschriftID = nz.Guid(result, "UnterschriftID");

						// Visible once the table exists, but enabled only by StartButton_Clicked.
						unterschriftButton.IsVisible = true;
					}
				}

				startButton.IsEnabled = args.TourenplanID != Guid.Empty && args.Datum == DateTime.Today;
			}

			catch (Exception ex)
			{
				await DisplayAlert("Fehler", ex.Message, Common.OK);
			}
		}

		/// <summary>
		/// Runs every second on the UI thread. It shows the elapsed time since Core.StartDateTime,
		/// sounds a due beep and calls Core.Tick.
		/// </summary>
		bool TimerFunction()
		{
			try
			{
				var span = DateTime.Now.Subtract(Core.StartDateTime);
				startDauer.Text = string.Format("{0:00}:{1:00}:{2:00}", span.Hours, span.Minutes, span.Seconds);
				startDauer.TextColor = Xamarin.Forms.Color.Default;
				if (span.Days > 0)
				{
					// After a day the count is prefixed and highlighted: 1 day 2:03:04 shows as
					// "001 02:03:04".
					startDauer.Text = string.Format("{0:000} {1}", span.Days, startDauer.Text);
					startDauer.TextColor = Theme.Hint;
				}

				// Once a beep is due it sounds and nextBeep moves BEEPMINUTES ahead, so it keeps
				// repeating until the entry is stopped.
				if (nextBeep != DateTime.MinValue && nextBeep != DateTime.MaxValue && nextBeep < DateTime.Now)
				{
					nextBeep = DateTime.Now.AddMinutes(BEEPMINUTES);
					PlatformService.Beep();
				}

				Core.Tick();
			}
			catch (Exception ex)
			{
				// Errors are shown in the duration label instead of ending the timer.
				startDauer.Text = ex.Message;
			}

			// Returning IsVisible keeps the timer running until the page is closed; FillFields
			// starts one again only when none runs.
			return timerRunning = IsVisible;
		}

		#endregion private auxilliary methods
	}
}
