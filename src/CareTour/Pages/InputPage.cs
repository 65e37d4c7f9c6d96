/*
 * A modal editor for a single value, in numeric mode (entry plus +/- buttons) or text mode (entry
 * with an optional template picker and speech input), chosen once by the constructor's type. Text,
 * Vorlagen, AllowSpeech and SaveOnBack are applied in InputPage_Appearing, so they must be set
 * before the page appears. User edits set dirty through TextChanged, while writes through
 * StringValue are muted by quiet. Closing by OK, Enter or, in SaveOnBack mode, Back sets Result to
 * Common.OK only when dirty; otherwise the page closes without setting Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using CareTour.Views;

namespace CareTour.Pages {
	public class InputPage : ResizablePage {
		public bool AllowSpeech { get; set; }
		public bool SaveOnBack { get; set; }
		/// <summary>
		/// Templates offered by the Vorlage button; a null list becomes empty on appearing, and
		/// null or empty entries are removed.
		/// </summary>
		public List<string> Vorlagen;
		public bool Numeric { get; private set; }
		public string Text { get; set; }
		public string StringValue {
			get {
				return inputEntry.Text;
			}
			set {
				// Wrapping the write in quiet keeps an initial or programmatic value from counting
				// as an edit.
				quiet = true;
				inputEntry.Text = value; ;
				quiet = false;
			}
		}
		public double DoubleValue {
			get {
				// Commas become dots and spaces are removed before an invariant parse, so "1,5"
				// reads 1.5 and "1 000,5" reads 1000.5, while "1.000,5" fails and yields NaN. A
				// null entry throws inside Replace, is caught and also gives NaN.
				try {
					if (double.TryParse(StringValue.Replace(",", ".").Replace(" ", ""), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var d)) {
						return d;
					}
				} catch { }
				return double.NaN;
			}
			set {
				// NaN clears the entry. Other values are written in the current culture with at
				// most two decimals, so 2.5 shows as "2,5" under a comma-decimal culture and 3.456
				// is rounded to 3.46.
				if (double.IsNaN(value)) {
					StringValue = null;
				} else {
					StringValue = value.ToString("0.##", NumberFormatInfo.CurrentInfo);
				}
			}
		}


		/// <summary>
		/// Set while StringValue writes the entry, so InputEntry_TextChanged ignores that change.
		/// </summary>
		private bool quiet;
		/// <summary>
		/// Becomes true once the user types or uses +/-, and decides whether closing sets Result.
		/// </summary>
		private bool dirty;

		private Label textLabel;
		private Button plusButton;
		private Entry inputEntry;
		private Button minusButton;
		private Button addButton;
		private IconView micImage;
		private Button okButton;
		private Button backButton;


		/// <summary>
		/// A null or double type selects numeric mode, which uses NumericEntry; any other type
		/// selects text mode.
		/// </summary>
		public InputPage(Type inputType = null) {
			AllowSpeech = false;
			if (inputType == null) {
				inputType = typeof(double);
			}
			Numeric = inputType == typeof(double);
			Title = Numeric ? "Menge ändern" : "Text eingeben";

			textLabel = new Label() { FontSize = Theme.LabelFontSizeLarge, HorizontalOptions = LayoutOptions.FillAndExpand };
			plusButton = new Button() { Text = "+", FontSize = Theme.ButtonFontSizeLarge, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = Numeric };
			plusButton.Clicked += PlusButton_Clicked;
			if (Numeric) {
				inputEntry = new NumericEntry() { FontSize = Theme.EntryFontSizeLarge, HorizontalOptions = LayoutOptions.FillAndExpand };
			} else {
				inputEntry = new Entry() { FontSize = Theme.EntryFontSizeLarge, HorizontalOptions = LayoutOptions.FillAndExpand };
			}
			inputEntry.Completed += InputEntry_Completed;
			inputEntry.TextChanged += InputEntry_TextChanged;
			minusButton = new Button() { Text = "-", FontSize = Theme.ButtonFontSizeLarge, HorizontalOptions = LayoutOptions.FillAndExpand, IsVisible = Numeric };
			minusButton.Clicked += MinusButton_Clicked;

			okButton = new Button { Text = Common.OK };
			okButton.Clicked += OkButton_Clicked;
			addButton = new Button() { Text = "Vorlage" };
			addButton.Clicked += AddButton_Clicked;
			micImage = new IconView() { IsVisible = false, HeightRequest = 32, WidthRequest = 32, Margin = new Thickness(0, 4), Source = "white_speak", ForegroundColor = Theme.InactiveMic };
			micImage.Clicked(MicImage_Clicked);
			var midGrid = new Grid() {
				ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) } },
				Children = {
					{ addButton, 0,0 },
					{ micImage, 1,0 },
				},
			};
			backButton = new Button { Text = Common.CANCEL };
			backButton.Clicked += BackButton_Clicked;
			var endGrid = new Grid() {
				VerticalOptions = LayoutOptions.End,
				Children = {
					{ okButton },
					{ midGrid, 1,0 },
					{ backButton, 2,0 },
				},
			};

			var comm = new StackLayout() {
				Orientation = StackOrientation.Vertical,
				Children = {
					new StackLayout() {
						Orientation = StackOrientation.Vertical,
						VerticalOptions = LayoutOptions.FillAndExpand,
						Spacing =15,
						Children = {
							textLabel,
							plusButton,
							inputEntry,
							minusButton,
						},
					},
					endGrid,
				},
			};
			Content = new ScrollView() { Content = comm };
			Appearing += InputPage_Appearing;
			// Clearing and restoring the back button text after a resize makes it re-measure its
			// label; this is skipped while inResize is set.
			SizeChanged += (s, e) => {
				if (inResize) {
					return;
				}
				var text = backButton.Text;
				backButton.Text = null;
				backButton.Text = text;
			};
		}
		private void InputPage_Appearing(object sender, EventArgs e) {
			// The mic appears only when AllowSpeech is set, the page is in text mode and the
			// platform reports speech input; the template button then shortens its label to make
			// room.
			micImage.IsVisible = AllowSpeech && !Numeric && PlatformService.IsSpeechInputAvailable();
			addButton.Text = micImage.IsVisible ? "Vorl." : "Vorlage";
			// In SaveOnBack mode the back button doubles as save: OK is hidden, and the label
			// switches to Common.SAVE after the first edit.
			if (SaveOnBack) {
				okButton.IsVisible = false;
				backButton.Text = Common.BACK;
			}
			if (Vorlagen == null) {
				Vorlagen = new List<string>();
			}
			// Removing null and empty templates here means the Vorlage button hides when nothing
			// usable is left.
			Vorlagen.RemoveAll(string.IsNullOrEmpty);
			addButton.IsVisible = Vorlagen.Count > 0;
			textLabel.Text = Text;
			inputEntry.Focus();
		}
		protected override bool OnBackButtonPressed() {
			BackButton_Clicked(null, null);
			return true;
		}
		private async void BackButton_Clicked(object sender, EventArgs e) {
			// Without SaveOnBack, or without an edit, Back closes without setting Result.
			if (SaveOnBack && dirty) {
				StringValue = inputEntry.Text;
				Result = Common.OK;
			}
			await Close();
		}
		private void InputEntry_Completed(object sender, EventArgs e) {
			// Pressing Enter in the entry acts exactly like OK.
			OkButton_Clicked(sender, e);
		}
		private void InputEntry_TextChanged(object sender, TextChangedEventArgs e) {
			if (quiet) {
				return;
			}
			if (SaveOnBack) {
				backButton.Text = Common.SAVE;
			}
			dirty = true;
		}
		private async void OkButton_Clicked(object sender, EventArgs e) {
			// Input that was never changed closes without setting Result.
			if (dirty) {
				StringValue = inputEntry.Text;
				Result = Common.OK;
			}
			await Close();
		}
		private async void AddButton_Clicked(object sender, EventArgs e) {
			try {
				var vor = Vorlagen;
				vor.RemoveAll(string.IsNullOrEmpty);
				if (vor.Count < 1) {
					return;
				}
				// Cancel, or an empty or null choice, leaves the text unchanged.
				var vorlage = await DisplayActionSheet("Vorlagen", Common.CANCEL, null, vor.ToArray());
				if (vorlage == Common.CANCEL) {
					return;
				}
				if (string.IsNullOrEmpty(vorlage)) {
					return;
				}
				// The template goes on a new line after trailing whitespace is trimmed, so "Hallo
				// " plus "Gruß" gives "Hallo\r\nGruß", and an empty entry takes the template
				// alone. Writing inputEntry.Text outside quiet fires TextChanged and marks the
				// page dirty.
				var txt = inputEntry.Text;
				if (!string.IsNullOrEmpty(txt)) {
					txt = txt.TrimEnd() + "\r\n";
				}
				txt += vorlage;
				inputEntry.Text = txt;
			} catch (Exception x) {
				await DisplayAlert("Fehler", x.Message, Common.OK);
			}
		}
		private void PlusButton_Clicked(object sender, EventArgs e) {
			// An empty or whitespace entry counts as 0, so + gives 1, while unparsable text is
			// left as it is. dirty is set explicitly because DoubleValue writes are muted by
			// quiet.
			var v = DoubleValue;
			if (double.IsNaN(v) && string.IsNullOrWhiteSpace(inputEntry.Text)) {
				v = 0;
			}
			if (!double.IsNaN(v)) {
				DoubleValue = v + 1;
				dirty = true;
			}
		}
		private void MinusButton_Clicked(object sender, EventArgs e) {
			// Same rules as the plus button, stepping down: an empty entry gives -1, and 0.5 gives
			// -0.5.
			var v = DoubleValue;
			if (double.IsNaN(v) && string.IsNullOrWhiteSpace(inputEntry.Text)) {
				v = 0;
			}
			if (!double.IsNaN(v)) {
				DoubleValue = v - 1;
				dirty = true;
			}
		}

		private void MicImage_Clicked(object sender, EventArgs e) {
			// The mic colour serves as the listening state: while it shows the active colour, a
			// click stops recognition.
			if (micImage.ForegroundColor == Theme.ActiveMic) {
				PlatformService.StopSpeechInput();
				micImage.ForegroundColor = Theme.InactiveMic;
				return;
			}
			// The text is captured once, so each result replaces the previous partial result
			// instead of piling up. With "Termin" in the entry, partial "morgen" followed by
			// "morgen früh" leaves "Termin morgen früh".
			var original = inputEntry.Text;
			PlatformService.StartSpeechInput((result, final) => {
				// A final result stops recognition and resets the mic to inactive.
				if (final) {
					PlatformService.StopSpeechInput();
					micImage.ForegroundColor = Theme.InactiveMic;
				}
				if (!string.IsNullOrEmpty(result)) {
					if (!string.IsNullOrEmpty(original)) {
						result = " " + result;
					}
					inputEntry.Text = original + result;
				}
			},
			async (error) => {
				// An error ends recognition. Timeout errors are ignored silently; other errors are
				// shown to the user.
				micImage.ForegroundColor = Theme.InactiveMic;
				if (!string.IsNullOrEmpty(error) && error.IndexOf("timeout", StringComparison.CurrentCultureIgnoreCase) < 0) {
					await DisplayAlert("Spracherkennung", error, Common.OK);
				}
			});
			// Marks recognition as running, so the next click stops it.
			micImage.ForegroundColor = Theme.ActiveMic;
		}
	}
}
