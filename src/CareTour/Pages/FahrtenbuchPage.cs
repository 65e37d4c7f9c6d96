/*
 * Records one trip in a vehicle logbook. The user picks a vehicle, sets business or private use,
 * and adjusts a start and an end odometer reading. Leaving the page writes these as a Fahrtenbuch
 * row and as the vehicle's new kmStand. FillFields loads the vehicle's stored reading into both
 * fields, and the plus/minus buttons and the entry handler keep the end at or above the start.
 * EnableFields re-parses the entries after each change to decide what the back button offers.
 * SaveFields runs from both the back button and OnPopped, and clearing dirty after a write keeps
 * the second call from writing again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CareTour.Data;
using Xamarin.Forms;

namespace CareTour.Pages
{

  public class FahrtenbuchPage : ResizablePage
  {
    private Button fahrzeugButton;
    private Label typLabel;
    private Switch typSwitch;
    private Button anfangMinusButton;
    private Entry anfangEntry;
    private Button anfangPlusButton;
    private Button endeMinusButton;
    private Entry endeEntry;
    private Button endePlusButton;
    private Button backButton;

    /// <summary>
    /// Values written to the Typ column: DIENSTLICH while the switch is on, PRIVAT while it is off.
    /// </summary>
    private static readonly string PRIVAT = "P";
    private static readonly string DIENSTLICH = "D";

    /// <summary>
    /// buttonPressed is cleared on release; pressCount numbers each press, so the repeat loop of an
    /// earlier press stops as soon as a newer press begins.
    /// </summary>
    private bool buttonPressed;
    private int pressCount;

    private Guid fahrzeugID = Guid.Empty;
    private string mTyp = DIENSTLICH;
    /// <summary>
    /// Reading loaded from the vehicle row; SaveFields compares the start value against it to
    /// decide whether the vehicle's kmStand must be updated.
    /// </summary>
    private int mStand = 0;
    /// <summary>
    /// Start and end readings; each EnableFields call overwrites them with the parsed entry texts,
    /// or with 0 when no vehicle is chosen.
    /// </summary>
    private int mAnfang = 0;
    private int mEnde = 0;

    private Arguments args;
    /// <summary>
    /// Set by any entry text change and cleared after loading or saving; SaveFields writes nothing
    /// while it is false.
    /// </summary>
    private bool dirty;

    public FahrtenbuchPage(Arguments args)
    {
      this.args = args;

      this.Title = "Fahrtenbuch";

      var fahrzeugLabel = new Label { Text = "Fahrzeug", FontSize = Theme.LabelFontSize };

      fahrzeugButton = new Button { Text = "Fahrzeug wählen..." };
      fahrzeugButton.Clicked += FahrzeugButton_Clicked;

      typLabel = new Label { Text = "Dienstlich", FontSize = Theme.LabelFontSize, HeightRequest=42, HorizontalOptions = LayoutOptions.StartAndExpand, VerticalTextAlignment=TextAlignment.Center };
      // Starts on, matching the DIENSTLICH default of mTyp.
      typSwitch = new Switch { IsToggled = true, HorizontalOptions = LayoutOptions.End };
      typSwitch.Toggled += TypSwitch_Toggled;

      var typGrid = new StackLayout
      {
        Orientation = StackOrientation.Horizontal,
        Children = {
          typLabel,
          typSwitch
        }
      };

      var anfangLabel = new Label { Text = "Anfangswert", FontSize = Theme.LabelFontSize, VerticalTextAlignment = TextAlignment.Center };

      anfangMinusButton = new Button { Text = "-" };
      anfangMinusButton.Pressed += Button_Pressed;
      anfangMinusButton.Released += Button_Released;

      anfangEntry = new Entry { Keyboard = Keyboard.Numeric };
      anfangEntry.TextChanged += Entry_TextChanged;

      anfangPlusButton = new Button { Text = "+" };
      anfangPlusButton.Pressed += Button_Pressed;
      anfangPlusButton.Released += Button_Released;

      var endeLabel = new Label { Text = "Endwert", FontSize = Theme.LabelFontSize, VerticalTextAlignment = TextAlignment.Center };

      endeMinusButton = new Button { Text = "-" };
      endeMinusButton.Pressed += Button_Pressed;
      endeMinusButton.Released += Button_Released;

      endeEntry = new Entry { Keyboard = Keyboard.Numeric };
      endeEntry.TextChanged += Entry_TextChanged;

      endePlusButton = new Button { Text = "+" };
      endePlusButton.Pressed += Button_Pressed;
      endePlusButton.Released += Button_Released;

      var fb = new Grid { VerticalOptions = LayoutOptions.StartAndExpand };
      fb.AddChild(anfangLabel, 0, 0, 1, 2);
      fb.Children.Add(anfangMinusButton, 2, 0);
      fb.AddChild(anfangEntry, 0, 3, 1, 2);
      fb.Children.Add(anfangPlusButton, 5, 0);
      fb.AddChild(endeLabel, 1, 0, 1, 2);
      fb.Children.Add(endeMinusButton, 2, 1);
      fb.AddChild(endeEntry, 1, 3, 1, 2);
      fb.Children.Add(endePlusButton, 5, 1);

      backButton = new Button { Text = Common.BACK };
      backButton.Clicked += BackButton_Clicked;

      var buttonGrid = new Grid { VerticalOptions = LayoutOptions.End };
      buttonGrid.Children.Add(backButton, 2, 0);

      var vStack = new StackLayout
      {
        Orientation = StackOrientation.Vertical,
        VerticalOptions = LayoutOptions.FillAndExpand,
        Children = {
					fahrzeugLabel,
					fahrzeugButton,
					typGrid,
          fb,
					buttonGrid
				}
      };

      this.Content = new ScrollView { Content = vStack };

      this.Appearing += FahrtenbuchPage_Appearing;
      // Unless inResize is set, re-assigns the back button's text through null, so a text change
      // is raised even though the value is the same.
      this.SizeChanged += (s, e) =>
      {
        if (inResize) return;
        var txt = backButton.Text;
        backButton.Text = null;
        backButton.Text = txt;
      };

    }

    /// <summary>
    /// The hardware back key takes the same save-and-close path, and returning true stops the
    /// platform from popping the page itself.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
      BackButton_Clicked(null, null);
      return true;
    }

    /// <summary>
    /// Saves when the page is left by other means; if the back button already saved, dirty is false
    /// and nothing is written twice.
    /// </summary>
    protected override void OnPopped()
    {
      SaveFields();
    }

    private async void FahrtenbuchPage_Appearing(object sender, EventArgs e)
    {
      anfangMinusButton.TextColor = backButton.TextColor;
      anfangPlusButton.TextColor = backButton.TextColor;
      await FillFields();
    }

    /// <summary>
    /// Offers every vehicle by its Text1 name, sorted. Rows with the same name collapse into one
    /// key, and the last such row wins. Cancel or an empty choice leaves the current vehicle
    /// unchanged.
    /// </summary>
    private async void FahrzeugButton_Clicked(object sender, EventArgs e)
    {
      string cmd = @"
SELECT FahrzeugID, Text1
FROM Fahrzeuge
ORDER BY Text1
";
      var items = await Database.Default.List(cmd);
      var dict = new Dictionary<string, ReaderItem>();
      foreach (var item in items)
      {
        string key = nz.String(item, "Text1");
        dict[key] = item;
      }

      string txt = await DisplayActionSheet("Fahrzeug",
        Common.CANCEL, null, dict.Keys.ToArray());
      if (txt == Common.CANCEL) return;
      if (string.IsNullOrEmpty(txt)) return;

      if (dict.ContainsKey(txt))
      {
        var fahrzeugID = nz.Guid(dict[txt], "FahrzeugID");
        await FillFields(fahrzeugID);
      }
    }

    private void TypSwitch_Toggled(object sender, ToggledEventArgs e)
    {
      // Only the type changes here; dirty is not set, so a switch change alone does not trigger a
      // save.
      mTyp = typSwitch.IsToggled ? DIENSTLICH : PRIVAT;
      typLabel.Text = typSwitch.IsToggled ? "Dienstlich" : "Privat";
    }

    /// <summary>
    /// Auto-repeat while held: one step at once, then steps after waits of 500, 250, 125, 62, 31
    /// and 15 ms, and from then on every 10 ms, because Math.Max(10, 15 / 2) is 10.
    /// </summary>
    private async void Button_Pressed(object sender, EventArgs e)
    {
      buttonPressed = true;
      var press = ++pressCount;
      var delay = 500;
      // A new press ends the loop of the one before.
      while (buttonPressed && press == pressCount)
      {
        Button_Clicked(sender, e);
        await Task.Delay(delay);
        delay = Math.Max(10, delay / 2);
      }
    }

    private void Button_Released(object sender, EventArgs e)
    {
      buttonPressed = false;
    }

    /// <summary>
    /// Start minus has no lower bound. Start plus pushes the end along when it would fall below the
    /// start, and both end buttons clamp the end to at least the start. For example, start 100 and
    /// end 100, then end minus, leaves end 100.
    /// </summary>
    private void Button_Clicked(object sender, EventArgs e)
    {
      if (sender == anfangMinusButton)
      {
        mAnfang--;
        anfangEntry.Text = $"{mAnfang}";
      }
      if (sender == anfangPlusButton)
      {
        mAnfang++;
        anfangEntry.Text = $"{mAnfang}";
        if (mEnde < mAnfang)
        {
          mEnde = mAnfang;
          endeEntry.Text = $"{mEnde}";
        }
      }
      if (sender == endeMinusButton)
      {
        mEnde = Math.Max(mAnfang, mEnde - 1);
        endeEntry.Text = $"{mEnde}";
      }
      if (sender == endePlusButton)
      {
        mEnde = Math.Max(mAnfang, mEnde + 1);
        endeEntry.Text = $"{mEnde}";
      }
      EnableFields();
    }

    private async void BackButton_Clicked(object sender, EventArgs e)
    {
      SaveFields();
      await Close();
    }

    /// <summary>
    /// Also fires when the buttons set Text, so stepping marks the page dirty too. EnableFields
    /// runs first so that mAnfang and mEnde hold the parsed texts before the end is raised to the
    /// start.
    /// </summary>
    private void Entry_TextChanged(object sender, TextChangedEventArgs e)
    {
      dirty = true;
      EnableFields();
      if (sender == anfangEntry && mAnfang > mEnde)
      {
        mEnde = mAnfang;
        endeEntry.Text = $"{mEnde}";
      }
    }

    private void EnableFields()
    {
      // Inputs stay disabled until a vehicle has been loaded.
      bool isAblauf = (this.fahrzeugID != Guid.Empty);
      anfangMinusButton.IsEnabled = isAblauf;
      anfangEntry.IsEnabled = isAblauf;
      anfangPlusButton.IsEnabled = isAblauf;
      endeMinusButton.IsEnabled = isAblauf;
      endeEntry.IsEnabled = isAblauf;
      endePlusButton.IsEnabled = isAblauf;

      // OK is enabled only for valid readings with a nonzero distance. Otherwise the button is
      // either a disabled OK, when NAVIGATION_BACK is set, or plain back text.
      if (string.IsNullOrEmpty(ReadFieldsAndGetErrorText())
        && (mAnfang != mEnde))
      {
        backButton.Text = Common.OK;
        backButton.IsEnabled = true;
      }
      else
      if (Common.NAVIGATION_BACK)
      {
        backButton.Text = Common.OK;
        backButton.IsEnabled = false;
      }
      else
      {
        backButton.Text = Common.BACK;
      }
    }

    /// <summary>
    /// Keeps an already chosen vehicle when the page reappears, and only loads the last used
    /// vehicle the first time.
    /// </summary>
    private async Task FillFields()
    {
      if (this.fahrzeugID != Guid.Empty)
      {
        return;
      }
      await FillFields(Core.LastFahrzeugID);
    }
    /// <summary>
    /// Inputs are disabled while loading. If no row matches, the fields and fahrzeugID keep their
    /// previous values, but the type is still reset and the ID is still remembered as the last
    /// vehicle.
    /// </summary>
    private async Task FillFields(Guid fahrzeugID)
    {
      try
      {
        mStand = 0;

        anfangMinusButton.IsEnabled = false;
        anfangEntry.IsEnabled = false;
        anfangPlusButton.IsEnabled = false;
        endeMinusButton.IsEnabled = false;
        endeEntry.IsEnabled = false;
        endePlusButton.IsEnabled = false;

        string cmd = @"
SELECT FahrzeugID, kmStand, Text1
FROM Fahrzeuge
WHERE FahrzeugID=@fahrzeugID
";
        var p = Database.P("@fahrzeugID", fahrzeugID);
        var args = new List<object> { p };
        var item = await Database.Default.Item(cmd, args.ToArray());
        if (item != null)
        {
          fahrzeugButton.Text = nz.String(item, "Text1");
          // kmStand is read as a double and rounded to the nearest int, for example 1234.6 becomes
          // 1235.
          mStand = Convert.ToInt32(nz.Double(item, "kmStand"));
          mAnfang = mStand;
          anfangEntry.Text = $"{mAnfang}";
          mEnde = mStand;
          endeEntry.Text = $"{mEnde}";
          this.fahrzeugID = fahrzeugID;
        }
        typSwitch.IsToggled = true;
        mTyp = DIENSTLICH;

        Core.LastFahrzeugID = fahrzeugID;

        // Setting the entry texts above marked the page dirty; clearing it here means merely
        // loading a vehicle saves nothing.
        dirty = false;
        EnableFields();

      }
      catch (Exception ex)
      {
        await DisplayAlert("Fehler", ex.Message, Common.OK);
      }
    }

    /// <summary>
    /// Parses both entries into mAnfang and mEnde and joins all messages with spaces. For example,
    /// when both entries are unreadable it returns "Anfangswert nicht lesbar! Endewert nicht
    /// lesbar!", and it returns null when everything is readable and the end is not below the
    /// start.
    /// </summary>
    private string ReadFieldsAndGetErrorText()
    {
      mAnfang = 0;
      mEnde = 0;

      if (fahrzeugID == Guid.Empty)
      {
        return "Kein Fahrzeug gewählt!";
      }

      string err = null;
      int i;
      if (int.TryParse(anfangEntry.Text, out i))
      {
        mAnfang = i;
      }
      else
      {
        err = (err + " Anfangswert nicht lesbar!").Trim();
      }
      if (int.TryParse(endeEntry.Text, out i))
      {
        mEnde = i;
      }
      else
      {
        err = (err + " Endewert nicht lesbar!").Trim();
      }
      if (mEnde < mAnfang)
      {
        err = (err + " Keine Strecke!").Trim();
      }
      return err;
    }

    /// <summary>
    /// Writes only when there is a valid unsaved change. With a stored reading of 1000, start 1000
    /// and end 1042, it inserts the trip 1000–1042 and sets kmStand to 1042. With start 1005 and
    /// end 1005, no trip is inserted but kmStand becomes 1005.
    /// </summary>
    private void SaveFields()
    {
      if (!dirty) return;
      if (!string.IsNullOrEmpty(ReadFieldsAndGetErrorText())) return;

      object accountID = null;
      // An empty account or an unset date fall back to a null account and the current time.
      // DatumBis is always the save time.
      if (args.AccountID != Guid.Empty) accountID = args.AccountID;
      var datumVon = DateTime.Now;
      if (args.Datum != DateTime.MinValue) datumVon = args.Datum;
      var datumBis = DateTime.Now;

      if (mAnfang < mEnde)
      {
        string cmd = @"
INSERT INTO Fahrtenbuch
(FahrzeugID, MitarbeiterID, AccountID, Typ, DatumVon, DatumBis, kmVon, kmBis)
VALUES (@fahrzeugID, @mitarbeiterID, @accountID, @typ, @datumVon, @datumBis, @kmVon, @kmBis)
";
        Database.Default.Execute(cmd,
          Database.P("@fahrzeugID", fahrzeugID),
          Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
          Database.P("@accountID", accountID),
          Database.P("@typ", mTyp),
          Database.P("@datumVon", datumVon),
          Database.P("@datumBis", datumBis),
          Database.P("@kmVon", mAnfang),
          Database.P("@kmBis", mEnde));
      }

      if ((mAnfang != mStand) || (mAnfang < mEnde))
      {
        int kmStand = Math.Max(mAnfang, mEnde);
        string cmd = @"
UPDATE Fahrzeuge
SET kmStand=@kmStand
WHERE FahrzeugID=@fahrzeugID
";
        Database.Default.Execute(cmd,
          Database.P("@fahrzeugID", fahrzeugID),
          Database.P("@kmStand", kmStand));
      }

      dirty = false;
    }

  }
}
