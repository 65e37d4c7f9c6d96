/*
 * Shows one Uebergabe note for a patient account and, unless it is read-only, lets the user edit
 * it by typing, appending text templates or dictating. On the first Appearing, FillFields loads
 * the patient name, the stored date and notes, and the templates. It sets quiet while doing so, so
 * that filling the editor does not count as a change. Any later edit sets dirty and relabels the
 * back button to save. The back button, the hardware back key and OnPopped all run SaveFields,
 * which inserts the row on first save, updates its notes and queues it for sync.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading.Tasks;
using CareTour.Data;
using CareTour.Views;

namespace CareTour.Pages
{
    public class UebergabePage : ResizablePage
    {
        Arguments args = new Arguments();
        bool firstLoad = true;

        Label notizenLabel;
        ScrollView notizenView;
        Editor notizenEditor;

        Button cancelButton;
        Button addButton;
        Button backButton;

        IconView micImage;

        bool quiet;
        bool dirty;

        List<string> vorlagen;

        /// <summary>
        /// Character count above which a stored note is only shown, cut to this length, instead of
        /// being loaded into the editor.
        /// </summary>
        public static readonly int LIMIT = 10000000;
        public static readonly int LIMIT_LISTE = 5000000;
        public static readonly int LIMIT_TOURINFO = 3;

        public static readonly int EDIT_MAX_AGE_HOURS = 12;

        public UebergabePage(Arguments args)
        {
            this.args = args;
            this.Title = "Eintrag";

            this.notizenLabel = new Label
            {
                Text = "Notizen",
                FontSize = Theme.LabelFontSize,
                LineBreakMode = LineBreakMode.WordWrap,
            };
            // Read-only display; FillFields makes exactly one of this view and the editor visible.
            this.notizenView = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                IsVisible = false,
                Content = this.notizenLabel,
            };

            this.notizenEditor = new Editor
            {
                Text = "Notizen",
                VerticalOptions = LayoutOptions.FillAndExpand,
            };
            // Subscribed after the initializer, so the placeholder text set above does not mark
            // the page dirty.
            this.notizenEditor.TextChanged += NotizenEditor_TextChanged;

            this.cancelButton = new Button
            {
                Text = Common.CANCEL,
                IsVisible = false,
            };
            this.cancelButton.Clicked += CancelButton_Clicked;

            this.addButton = new Button
            {
                Text = "Vorlage"
            };
            this.addButton.Clicked += AddButton_Clicked;

            this.micImage = new IconView
            {
                IsVisible = false,
                HeightRequest = 32,
                WidthRequest = 32,
                Margin = new Thickness(0, 4, 0, 4),
                Source = "white_speak",
                ForegroundColor = Theme.InactiveMic,
            };
            this.micImage.Clicked(this.MicImage_Clicked);

            Grid actionView = new Grid()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition
                    {
                        Width = new GridLength (1, GridUnitType.Star),
                    },
                    new ColumnDefinition
                    {
                        Width = new GridLength (1, GridUnitType.Auto),
                    }
                }
            };
            actionView.AddChild(this.addButton, 0, 0);
            actionView.AddChild(this.micImage, 0, 1);

            this.backButton = new Button
            {
                Text = Common.BACK,
                IsVisible = Common.NAVIGATION_BACK == false,
            };
            this.backButton.Clicked += BackButton_Clicked;

            Grid view = new Grid
            {
                VerticalOptions = LayoutOptions.End,
                RowDefinitions =
                {
                    new RowDefinition
                    {
                        Height = GridLength.Auto,
                    },
                }
            };
            view.AddChild(this.cancelButton, 0, 0);
            view.AddChild(actionView, 0, 1);
            view.AddChild(this.backButton, 0, 2);

            StackLayout panel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children =
                {
                    this.notizenView,
                    this.notizenEditor,
                    view
                }
            };

            this.Content = panel;

            this.Appearing += UebergabePage_Appearing;

            this.SizeChanged += (s, e) =>
            {
                // Bugfix: Bei App-Resize wird Placeholder statt Text angezeigt :-(
                if (inResize) // Unwichtig, Resize wird ignoriert
                    return;

                string t = this.backButton.Text;
                this.backButton.Text = null;
                this.backButton.Text = t;
            };

            notizenView.IsClippedToBounds = true;
        }

        /// <summary>
        /// Returning true stops the default pop; the page's own back path saves before it closes.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            this.BackButton_Clicked(null, null);

            return true;
        }

        /// <summary>
        /// Runs whenever the page is removed. A successful save resets dirty, so a pop that follows
        /// BackButton_Clicked writes nothing again.
        /// </summary>
        protected override async void OnPopped()
        {
            PlatformService.StopSpeechInput();

            await this.SaveFields();
        }

        private async void UebergabePage_Appearing(object sender, EventArgs e)
        {
            // Appearing fires again when the user returns from other pages, so the fields are
            // loaded only once to keep unsaved edits.
            if (this.firstLoad == true)
            {
                this.firstLoad = false;
                await this.FillFields();
            }
        }

        private async void AddButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                // vorlagen is only filled on editable pages, the only ones where this button can
                // be visible. A dismissed sheet yields the cancel label or null.
                string vorlage = await this.DisplayActionSheet("Vorlagen", Common.CANCEL, null, this.vorlagen.ToArray());
                if (vorlage == Common.CANCEL)
                    return;

                if (string.IsNullOrEmpty(vorlage))
                    return;

                string text = this.notizenEditor.Text;
                if (string.IsNullOrEmpty(text) == false)
                {
                    // Trailing whitespace is dropped and a line break added, so "abc  " with
                    // template "X" becomes "abc\r\nX"; an empty editor just gets "X".
                    text = text.TrimEnd() + "\r\n";
                }

                text = text + vorlage;

                this.notizenEditor.Text = text;

            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        private async void BackButton_Clicked(object sender, EventArgs e)
        {
            // Dictation is stopped first so that no late result changes the text after it has been
            // saved.
            PlatformService.StopSpeechInput();

            await this.SaveFields();

            this.CancelButton_Clicked(null, null);
        }

        private async void CancelButton_Clicked(object sender, EventArgs e)
        {
            PlatformService.StopSpeechInput();

            await this.Close();
        }

        private void MicImage_Clicked(object sender, EventArgs e)
        {
            // The icon color is the only record of whether dictation is running.
            if (this.micImage.ForegroundColor == Theme.ActiveMic)
            {
                PlatformService.StopSpeechInput();

                this.micImage.ForegroundColor = Theme.InactiveMic;
            }
            else
            {
                // Each result replaces whatever followed this text rather than adding to it. With
                // original "Hallo", a partial "gut" and then "gut heute" leave "Hallo gut heute".
                // Anything typed in the editor during dictation is overwritten by the next result.
                string original = this.notizenEditor.Text;

                PlatformService.StartSpeechInput((result, final) =>
                {
                    if (final == true)
                    {
                        PlatformService.StopSpeechInput();

                        this.micImage.ForegroundColor = Theme.InactiveMic;
                    }

                    if (string.IsNullOrEmpty(result) == false)
                    {
                        if (string.IsNullOrEmpty(original) == false)
                        {
                            result = " " + result;
                        }

                        this.notizenEditor.Text = original + result;
                    }

                }, async (error) =>
                {
                    // An error ends dictation. Timeout errors come from silence and are not shown.
                    this.micImage.ForegroundColor = Theme.InactiveMic;
                    if (string.IsNullOrEmpty(error) == false &&
                        error.IndexOf("timeout", StringComparison.CurrentCultureIgnoreCase) < 0) // Timeouts ignorieren (Stille)
                    {
                        string msg = error;
                        await this.DisplayAlert("Spracherkennung", msg, Common.OK);
                    }
                });
                
                // Marks dictation as running for the next click; the final result or an error sets
                // it back to inactive.
                this.micImage.ForegroundColor = Theme.ActiveMic;
            }
        }

        private void NotizenEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // quiet is set while FillFields writes the fields and stays set on read-only pages, so
            // only user edits mark the page as changed.
            if (this.quiet)
                return;

            this.dirty = true;
            this.backButton.Text = Common.SAVE;
        }

        private async Task FillFields()
        {
            // Read-only is also forced below when the stored note is too long.
            bool readOnly = false;
            if (this.args.ReadOnly)
            {
                readOnly = true;
            }

            try
            {
                this.quiet = true;

                string kunde = null;
                DateTime datum = DateTime.Now;
                string notizen = null;

                ReaderItem item;

                item = (await Core.GetPatientItem(this.args.AccountID));
                if (item != null)
                {
                    // The title shows the patient as "Name1, Name2".
                    kunde = item["Name1"] + ", " + item["Name2"];
                }

                if (this.args.UebergabeID != Guid.Empty)
                {
                    string sql;

                    sql = @"
SELECT length(Notizen)
FROM Uebergabe
WHERE UebergabeID=@uebergabeID
";
                    // SQLite's length counts the characters of text, so this check matches the
                    // substr limit below.
                    var len = Database.Default.Value <int>(sql, Database.P("@uebergabeID", this.args.UebergabeID));

                    sql = @"
SELECT Datum, Notizen
FROM Uebergabe
WHERE UebergabeID=@uebergabeID
";
                    if (len > LIMIT)
                    {
                        readOnly = true;
                        // Keeps the first LIMIT characters (substr is 1-based) behind a marker
                        // line. Such a page leaves args.ReadOnly false, but it still never saves:
                        // quiet stays set, so dirty never becomes true.
                        sql = $@"
SELECT Datum, '[Notiz zu lang, nur Anzeige]\r\n' || substr(Notizen, 1, {LIMIT}) as Notizen
FROM Uebergabe
WHERE UebergabeID=@uebergabeID
";
                    }

                    item = await Database.Default.Item(sql,
                        Database.P("@uebergabeID", this.args.UebergabeID));

                    // If no row matches, Item yields null and these calls give DateTime.MinValue
                    // and an empty string.
                    datum = nz.DateTime(item, "Datum");
                    notizen = nz.String(item, "Notizen");
                }

                // A new entry has no row yet, so its title shows the current time.
                this.Title = ($"Übergabe {datum} {kunde}").Trim();

                this.notizenView.IsVisible = readOnly;
                this.notizenLabel.Text = notizen;

                this.notizenEditor.IsVisible = !readOnly;
                this.notizenEditor.Text = notizen;

                if (readOnly)
                {
                    this.addButton.IsVisible = false;
                    this.micImage.IsVisible = false;
                }
                else
                {
                    this.vorlagen = new List<string>();
                    string sql2 = @"
SELECT *
FROM Textbausteine
";
                    List<ReaderItem> list = await Database.Default.List(sql2);
                    foreach (var ritem in list)
                    {
                        string text = nz.String(ritem, "Text1");
                        this.vorlagen.Add(text);
                    }
                    // Rows whose Text1 is null or empty are dropped, so the add button shows only
                    // when at least one usable template exists.
                    this.vorlagen.RemoveAll(string.IsNullOrEmpty); // remove all Nulls, Empty

                    this.micImage.IsVisible = Database.Default.Options.AllowSpeech && PlatformService.IsSpeechInputAvailable();
                    // The shorter label leaves room for the microphone icon beside the button.
                    this.addButton.Text = (this.micImage.IsVisible == true ? "Vorl." : "Vorlage");

                    this.addButton.IsVisible = this.vorlagen.Count > 0;

                    // Maus gleich rein
                    if (this.args.UebergabeID == Guid.Empty)
                    {
                        this.notizenEditor.Focus();
                    }
                }
            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Fehler", ex.Message, Common.OK);
            }

            // Also reached after a failure: the page is then clean, and only read-only pages stay
            // quiet.
            this.quiet = readOnly;
            this.dirty = false;
        }

        private async Task SaveFields()
        {
            // Keine Änderungen vorhanden?
            if (this.dirty == false)
                return;

            // Wird nicht gebraucht
            if (this.args.ReadOnly)
                return;

            try
            {
                string sql;

                // The first save of a new entry creates the row and stores its new id in args, so
                // later saves update that same row.
                if (this.args.UebergabeID == Guid.Empty)
                {
                    this.args.UebergabeID = Guid.NewGuid();

                    sql = @"
INSERT INTO Uebergabe
(UebergabeID, AccountID, MitarbeiterID, TourID, Datum, HB, Trace)
VALUES (@uebergabeID, @accountID, @mitarbeiterID, @tourID, @datum, @hb, @trace)
";
                    // An empty TourID and a negative HB are stored as NULL.
                    object tourID = null;
                    if (this.args.TourID != Guid.Empty)
                    {
                        tourID = this.args.TourID;
                    }

                    object hb = null;
                    if (this.args.HB >= 0)
                    {
                        hb = this.args.HB;
                    }

                    Database.Default.Execute(sql,
                        Database.P("@uebergabeID", this.args.UebergabeID),
                        Database.P("@accountID", this.args.AccountID),
                        Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
                        Database.P("@tourID", tourID),
                        Database.P("@datum", DateTime.Now),
                        Database.P("@hb", hb),
                        Database.P("@trace", this.args.Trace));
                }

                // Notes are trimmed, and text that is empty or only whitespace is stored as NULL.
                object notizen = this.notizenEditor.Text;
                if (string.IsNullOrEmpty(notizen as string) == false)
                {
                    notizen = (notizen as string).Trim();
                }
                if (string.IsNullOrEmpty(notizen as string))
                {
                    notizen = null;
                }

                // The row gets Neu=1 and a fresh LastUpdate, and is then queued with Sync.Queue
                // under its table name and id.
                sql = @"
UPDATE Uebergabe
SET Neu=1, Notizen=@notizen, LastUpdate=@lastUpdate, Trace=@trace
WHERE UebergabeID=@uebergabeID
";
                Database.Default.Execute(sql,
                    Database.P("@uebergabeID", this.args.UebergabeID),
                    Database.P("@notizen", notizen),
                    Database.P("@lastUpdate", DateTime.Now),
                    Database.P("@trace", this.args.Trace));
                Sync.Queue("Uebergabe", this.args.UebergabeID);

                // Cleared only after both statements succeed, so a failed save is tried again on
                // the next back or pop.
                this.dirty = false;
            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }
    }
}
