/*
 * A single page shows one of many database-backed lists, chosen by args.Ansicht, and lets the user
 * act on its rows. Each time the page appears, FillFields dispatches to a FillFields method for
 * that view. That method resets the controls, runs its query and keeps the raw rows in
 * itemsSource. It then binds a filtered and sorted copy built by PrepareList. The nested
 * ListeViewCell draws each row from its Text1, Text2 and Text3 columns and calls back into the
 * page for per-view styling and the row button. The tap, row-button, OK and action-button handlers
 * all branch on args.Ansicht. Depending on the view they write to the database, open other pages,
 * or change args.Ansicht and args.Datum and refill the same page. Because args is shared and
 * mutated, a handler that moves to another view must set every args field the target fill method
 * reads before calling it.
 */
using CareTour.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CareTour.Pages
{
    /// <summary>
    /// Derives from ResizablePage, whose inResize flag the SizeChanged handler in the constructor
    /// checks. Button captions, visibility and ShowItemButton are rewritten by every fill method,
    /// so they describe only the current view.
    /// </summary>
    public class ListePage : ResizablePage
    {
        /// <summary>
        /// The value lives in args.Ansicht and decides the query, title, buttons and handler
        /// branch. Several handlers assign a new value at runtime to move the same page instance to
        /// another list.
        /// </summary>
        public enum Ansichten
        {
            /// <summary>
            /// FillFields answers this value by calling OnBackButtonPressed, so a page opened with
            /// it closes as soon as it appears.
            /// </summary>
            Schliessen,

            // ListeArtDerVersorgung
            AuswahlVersorgung,

            // ListeArtDerLeistung
            AuswahlLeistungen,

            // ListeLeistungenNoetig
            HausbesuchLeistungen,

            //ListeKontakte
            KundenKontakte,

            // ListePatienten
            ListeKunden,

            // ListeMitarbeiter
            ListeMitarbeiter,

            // ListeTouren
            ListeTouren,

            // ListeAerzte
            ListeAerzte,

            // ListeTourenplan
            Tourenplan,

            // ListeUebergabe
            Uebergabe,

            // TourInfo
            TourInfo,

            // ListeZeitung
            Zeitung,

            // ListeVertretung
            VertretungMitarbeiter,
            /// <summary>
            /// Only reached by tapping an employee in VertretungMitarbeiter, which stores that
            /// employee in args.MitarbeiterID before filling this view.
            /// </summary>
            VertretungTourenplan,

            // ListeFormulareKunde
            PflegedokuKunde,
        }

        // ListeViewCell
        class ListeViewCell : ViewCell
		{
            /// <summary>
            /// Internal rather than private so that the outer page's FormatCell can restyle these
            /// two labels for note views.
            /// </summary>
            internal Label text1Label;
            internal Label text2Label;
            Label text3Label;
            Image imgImage;
            Image imgCake;
            Image imgMore;

            /// <summary>
            /// The owning page, found by walking up the element tree in OnParentSet; it stays null
            /// until the cell is attached inside a ListePage.
            /// </summary>
            ListePage page;
            /// <summary>
            /// Static, so one value serves every cell. FillFields sets it to args.Datum, or to the
            /// current date when Datum is unset, before rows are bound. Birthday icons therefore
            /// follow the day being viewed: paging to the next day marks customers whose GebDat
            /// falls on that day.
            /// </summary>
            public static DateTime today = DateTime.Today;

            public ListeViewCell()
            {
                // Default fixed height for every row. FormatCell overrides it with -1 for
                // Uebergabe and TourInfo, which only works because the ListView has uneven rows
                // enabled.
                Height = ROW_HEIGHT;

                // Expands and truncates at the tail, so a long Text1 never pushes text3Label off
                // the first line.
                text1Label = new Label
                {
                    FontSize = Theme.LabelFontSize,
                    MinimumWidthRequest = 200,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    LineBreakMode = LineBreakMode.TailTruncation
                };

                // Right-aligned hint shown after text1Label on the same line; it is filled from
                // the Text3 column, which only some queries provide.
                text3Label = new Label
                {
                    FontSize = Theme.LabelFontSize,
                    MinimumWidthRequest = 50,
                    TextColor = Theme.Hint,
                    HorizontalTextAlignment = TextAlignment.End,
                    HorizontalOptions = LayoutOptions.Fill,
                    LineBreakMode = LineBreakMode.TailTruncation
                };

                // Stays on one line by default; FormatCell switches it to word wrap for views
                // whose Text2 holds note text.
                text2Label = new Label
                {
                    FontSize = Theme.LabelFontSize,
                    LineBreakMode = LineBreakMode.NoWrap
                };

                // First line of the row: Text1 on the left, Text3 on the right. stack1 below
                // places it above Text2 and centres both vertically.
                var stack0 = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0,
                    Children = { text1Label, text3Label },
                };

                var stack1 = new StackLayout
                {
                    Spacing = 0,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    Children = { stack0, text2Label },
                };

                // Icon slot whose image is chosen in OnBindingContextChanged from the Sex, Auswahl
                // or Fertig column.
                imgImage = new Image
                {
                    HeightRequest = 42,
                    WidthRequest = 42,
                };

                // Hidden until OnBindingContextChanged finds a GebDat matching today's month and
                // day.
                imgCake = new Image
                {
                    Source = "baseline_cake_black.png",
                    WidthRequest = 24,
                    IsVisible = false,
                    HorizontalOptions = LayoutOptions.End,
                };

                // Hidden unless the page's ShowItemButton is set when the cell is parented; it
                // then opens the row's action handler.
                imgMore = new Image
                {
                    Source = "ic_more_vert_black",
                    WidthRequest = 24,
                    IsVisible = false,
                    HorizontalOptions = LayoutOptions.End,
                };

                // Row layout from left to right: icon, two-line text block, birthday icon, row
                // button and a fixed 12-unit spacer on the right edge.
                var stack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0,
                    Children =
                        {
                            imgImage, stack1, imgCake, imgMore,
                            new BoxView
                            {
                                WidthRequest = 12,
                            }
                        }
                };
                View = stack;
            }

            /// <summary>
            /// Runs whenever a row object is bound to this cell, including when a scrolled-away
            /// cell is reused for another row. Every label and icon decision is therefore made
            /// again on each call.
            /// </summary>
            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();

                var item = BindingContext as ReaderItem;
                // A binding context that is not a ReaderItem leaves the cell's previous contents
                // untouched.
                if (item == null)
                {
                    return;
                }

                text1Label.Text = nz.String(item["Text1"]);
                text2Label.Text = nz.String(item["Text2"]);
                text3Label.Text = nz.String(item["Text3"]);

                // Columns are checked case-insensitively in the order Sex, Auswahl, Fertig, and
                // only the first present column decides the icon. The check is on presence, not
                // value, so a query that selects a constant 0 AS Auswahl still gets the checkbox
                // icon.
                if (item.Fields.Contains("Sex", StringComparer.CurrentCultureIgnoreCase))
                {
                    var sex = nz.String(item["Sex"]);
                    // "M" selects Common.Blue and "F" selects Common.Marron. Any other value,
                    // including an empty one, selects Common.Gray.
                    imgImage.Source = sex == "M" ? Common.Blue : (sex == "F" ? Common.Marron : Common.Gray);
                }
                else if (item.Fields.Contains("Auswahl", StringComparer.CurrentCultureIgnoreCase))
                {
                    var value = nz.Bool(item["Auswahl"]);
                    imgImage.Source = value ? Common.Checked : Common.Unchecked;
                }
                else if (item.Fields.Contains("Fertig", StringComparer.CurrentCultureIgnoreCase))
                {
                    var value = nz.Bool(item["Fertig"]);
                    imgImage.Source = value ? Common.Checked : Common.Unchecked;
                }
                else
                {
                    // Rows without any of the three columns, such as contacts or handover notes,
                    // show no icon.
                    imgImage.IsVisible = false;
                }

                // Only month and day are compared, so the birth year is irrelevant. Rows from
                // queries without a GebDat column never show the cake.
                var hasGeburtstag = false;
                if (item.Fields.Contains("GebDat", StringComparer.CurrentCultureIgnoreCase))
				{
                    var value = nz.DateTime(item["GebDat"]);
                    if (value.Month == today.Month && value.Day == today.Day)
					{
                        hasGeburtstag = true;
					}
                }
                // Assigned on every bind so a reused cell does not keep the cake from the row it
                // showed before.
                imgCake.IsVisible = hasGeburtstag;
            }

            /// <summary>
            /// Hooks the cell to its page once it is placed in the list; it applies the per-view
            /// formatting and, where the view allows it, the row button.
            /// </summary>
            protected override void OnParentSet()
            {
                base.OnParentSet();

                page = this.GetParent<ListePage>();

                // Outside a ListePage the cell keeps its default layout and no row button.
                if (page != null)
                {
                    page.FormatCell(this);
                    // ShowItemButton is read at this moment. Fill methods therefore set it before
                    // assigning listView.ItemsSource, so new cells see the current view's setting.
                    if (page.ShowItemButton)
                    {
                        imgMore.IsVisible = true;
                        // The handler receives the image as sender and climbs back to this cell to
                        // find the row, so nothing row-specific needs to be captured here.
                        this.imgMore.Clicked(page.ListView_ItemButtonClicked);
                    }
                }
            }
        }

        /// <summary>
        /// Default height given to every cell in its constructor.
        /// </summary>
        const int ROW_HEIGHT = 56; // 10% height padding

        /// <summary>
        /// Set by each fill method to say whether rows get the trailing action icon; read by
        /// ListeViewCell.OnParentSet.
        /// </summary>
        bool ShowItemButton;

        /// <summary>
        /// The current view, date and IDs. It is replaced by the constructor argument and then
        /// mutated by handlers such as day paging, tour selection and Vertretung, so later fills
        /// read the changed values.
        /// </summary>
        Arguments args = new Arguments();

        SearchBar searchBar;
        ListView listView;
        Label emptyLabel;
        Button okButton, actionButton, backButton;

        /// <summary>
        /// The unfiltered rows of the current view. SearchBar_TextChanged filters from this list,
        /// so removing characters from the search restores rows, while listView.ItemsSource holds
        /// only the filtered and sorted result.
        /// </summary>
        IEnumerable<ReaderItem> itemsSource;

        /// <summary>
        /// Builds the controls once; their content is loaded later, on every Appearing, by
        /// FillFields.
        /// </summary>
        public ListePage(Arguments args)
        {
            this.args = args;

            searchBar = new SearchBar
            {
                IsVisible = false,
                VerticalOptions = LayoutOptions.Start,
            };
            // Refilters on every keystroke; see SearchBar_TextChanged for the visibility guard.
            searchBar.TextChanged += SearchBar_TextChanged;

            // Uneven rows are required for the -1 height that FormatCell gives note cells; fixed
            // rows use ROW_HEIGHT.
            listView = new ListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                ItemTemplate = new DataTemplate(typeof(ListeViewCell))
            };

            // The tap handler branches on args.Ansicht and may toggle a flag, write to the
            // database, open another page or refill this one.
            listView.ItemTapped += ListView_ItemTapped;
            listView.EnableFastScroll(true);

            // During loading every fill method shows this label with null text. It is replaced by
            // a view-specific message when a query returns nothing, and hidden once rows are
            // bound.
            emptyLabel = new Label
            {
                Text = "Keine Daten",
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // okButton and actionButton are generic slots. Fill methods set their captions, for
            // example PREV_DAY and NEXT_DAY for date paging, "Alle" and "Hinzu" for services, or
            // "Vertreten" and "Alle" for Vertretung.
            okButton = new Button
            {
                Text = Common.OK
            };
            okButton.Clicked += OkButton_Clicked;

            actionButton = new Button
            {
                Text = "?"
            };
            actionButton.Clicked += ActionButton_Clicked;

            // Shown only when Common.NAVIGATION_BACK is false; hardware back still reaches the
            // same close path through OnBackButtonPressed.
            backButton = new Button
            {
                Text = Common.BACK,
                IsVisible = !Common.NAVIGATION_BACK
            };
            backButton.Clicked += BackButton_Clicked;

            // One auto-height row with the three buttons in columns 0, 1 and 2; a hidden button
            // leaves its column empty.
            var bbGrid = new Grid
            {
                VerticalOptions = LayoutOptions.End,
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };
            bbGrid.Children.Add(okButton, 0, 0);
            bbGrid.Children.Add(actionButton, 1, 0);
            bbGrid.Children.Add(backButton, 2, 0);

            // --------------------
            var grid = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { searchBar, listView, emptyLabel, bbGrid }
            };

            // Vertical order: search bar, list, empty-state label, then the button bar at the
            // bottom.
            Content = grid;

            // The search toolbar item exists only when the caller asks for it, for example when
            // the Hinzu button opens the AuswahlVersorgung list.
            if (args.ShowSearch)
			{
                var tbMedikamente = new ToolbarItem
                {
                    Text = "Suchen",
                    Icon = "search.png",
                    Order = ToolbarItemOrder.Primary,
                };

                // Clearing the text while the bar is still visible fires TextChanged with an empty
                // filter, which rebinds the full list before the bar is hidden. Opening only shows
                // and focuses the bar, because the text is already null.
                tbMedikamente.Clicked += (s, e) =>
                {
                    searchBar.Text = null;
                    if (searchBar.IsVisible)
                    {
                        searchBar.IsVisible = false;
                        searchBar.Text = null;
                        return;
                    }

                    searchBar.IsVisible = true;
                    searchBar.Focus();
                };
                ToolbarItems.Add(tbMedikamente);
            }

            Appearing += ListePage_Appearing;
            // Setting the caption to null and back raises two property changes, where reassigning
            // the same string would raise none. The button then lays out its text again for the
            // new page size. This is skipped while inResize is set.
            SizeChanged += (s, e) =>
            {
                if (inResize)
				{
                    return;
				}
                var text = backButton.Text;
                backButton.Text = null;
                backButton.Text = text;
            };
        }
        /// <summary>
        /// Hardware back and the code's own OnBackButtonPressed calls both go through
        /// BackButton_Clicked. Returning true stops the platform from also popping the page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            BackButton_Clicked(null, null);
            return true;
        }
        /// <summary>
        /// Refilling on every appearance means that returning from DetailPage, UebergabePage,
        /// FormularPage or a child list shows data they changed. FillFields reads args.Ansicht at
        /// that moment, so a view switched earlier by a handler is the one reloaded.
        /// </summary>
        async void ListePage_Appearing(object sender, EventArgs e)
        {
            await FillFields();
        }

        /// <summary>
        /// Handles the icon at the end of a row. In HausbesuchLeistungen it edits the row's Anzahl.
        /// Elsewhere it offers an action sheet with the row's phone numbers, and where available a
        /// Maps or TOURINFO entry.
        /// </summary>
        async void ListView_ItemButtonClicked(object sender, EventArgs e)
		{
            try
            {
                // The sender is the image inside the cell, so the row object is taken from the
                // enclosing ViewCell's binding context.
                var vc = (sender as Element).GetParent<ViewCell>();
                if (vc == null)
                {
                    return;
                }

                var item = vc.BindingContext as ReaderItem;
                if (item == null)
                {
                    return;
                }

                // A negative _id stops here, before the Leistungen update can run against it.
                var id = nz.Int(item, "_id");
                if (id < 0)
                {
                    return;
                }

                string action = null;

                // For services the row button edits the amount through an InputPage instead of
                // showing actions.
                if (args.Ansicht == Ansichten.HausbesuchLeistungen)
				{
                    var anzahl = nz.Double(item, "Anzahl");
                    var input = new InputPage();
                    input.Text = nz.String(item, "Text2");
                    input.DoubleValue = anzahl;
                    await input.ShowAsync();

                    // The update runs only if OK was chosen, the value is a number and it differs
                    // from the old one. For example, Anzahl 1 re-entered as 1 writes nothing,
                    // while 2 writes Anzahl 2.
                    action = input.Result;
                    if (action != Common.OK)
					{
                        return;
					}

                    var anzahlNeu = input.DoubleValue;
                    if (double.IsNaN(anzahlNeu))
					{
                        return;
					}

                    if (anzahlNeu == anzahl)
					{
                        return;
					}

                    anzahl = anzahlNeu;

                    // Changing the amount also sets Fertig=1 for that service row.
                    var sql = @"
UPDATE Leistungen
SET Anzahl=@anzahl, Fertig=1
WHERE _id=@id
";
                    Database.Default.Execute(sql,
                        Database.P("@id", id),
                        Database.P("@anzahl", anzahl));

                    // Updates the bound row so the checkbox icon can follow without a reload.
                    // Text1 was concatenated by the query, so it shows the new Anzahl only after
                    // the next fill.
                    item["Anzahl"] = anzahl;
                    item["fertig"] = true;

                    return;
                }

                // Holds the address row looked up for the Maps action. It is filled only for
                // customer, doctor and tour-plan rows when maps are allowed.
                ReaderItem mapsItem = null;
                var actions = new List<string>();

                // Builds the sheet's entries per view. Phone columns are added in a fixed order
                // even when empty, and empty ones are removed after the switch.
                switch (args.Ansicht)
				{
                    case Ansichten.KundenKontakte:
                        {
                            actions.Add(nz.String(item, "Tel1"));
                            actions.Add(nz.String(item, "Tel2"));
                            actions.Add(nz.String(item, "Mobil"));
                        }
                        break;
                    case Ansichten.ListeKunden:
                    case Ansichten.ListeAerzte:
                    case Ansichten.Tourenplan:
                        {
                            actions.Add(nz.String(item, "Tel1"));
                            actions.Add(nz.String(item, "Tel2"));
                            actions.Add(nz.String(item, "Mobil"));
                            // Maps is offered only when the options allow it and the looked-up
                            // address has a non-empty Strasse. Doctors are looked up in Aerzte by
                            // ArztID, while customers and tour-plan rows are looked up in
                            // Patienten by AccountID.
                            if (Database.Default.Options.AllowMaps)
                            {
                                var accountID = nz.Guid(item, "AccountID");
                                var sql = @"
SELECT Strasse, PLZ, Ort
FROM Patienten
WHERE AccountID=@accountID
";
                                if (args.Ansicht == Ansichten.ListeAerzte)
								{
                                    accountID = nz.Guid(item, "ArztID");
                                    sql = @"
SELECT Strasse, PLZ, Ort
FROM Aerzte
WHERE ArztID=@accountID
";
                                }

                                // This database lookup finishes before the sheet is shown, so the
                                // address is ready if Maps is chosen.
                                mapsItem = await Database.Default.Item(sql, Database.P("@accountID", accountID));

                                var strasse = nz.String(mapsItem, "Strasse");
                                if (!string.IsNullOrEmpty(strasse))
                                {
                                    actions.Add(Common.MAPS);
                                }
                            }
                        }
                        break;
                    // Tour rows offer the tour phone, the employee's phones and then the TOURINFO
                    // entry, which switches this page to the tour's handover notes.
                    case Ansichten.ListeTouren:
                        {
                            actions.Add(nz.String(item, "TourHandy"));
                            actions.Add(nz.String(item, "Mobil"));
                            actions.Add(nz.String(item, "Tel1"));
                            actions.Add(Common.TOURINFO);
                        }
                        break;
                    case Ansichten.ListeMitarbeiter:
                    case Ansichten.VertretungMitarbeiter:
                        {
                            actions.Add(nz.String(item, "Mobil"));
                            actions.Add(nz.String(item, "Tel1"));
                        }
                        break;
                    // Note views, and every view not listed above, have no row actions and return
                    // without showing a sheet.
                    case Ansichten.TourInfo:
                    case Ansichten.Uebergabe:
                    case Ansichten.Zeitung:
                        return;
                    default:
                        return;
                }

                // Drops null and empty numbers. A contact with only Mobil set gives a one-entry
                // sheet, and a row with no numbers and no extra entries shows nothing.
                actions.RemoveAll(string.IsNullOrEmpty);
				if (actions.Count < 1)
				{
                    return;
				}
                // The sheet returns the chosen label itself: a phone number, Common.MAPS or
                // Common.TOURINFO. It returns Common.CANCEL or an empty value when nothing was
                // chosen.
                action = await this.DisplayActionSheet("Aktionen", Common.CANCEL, null, actions.ToArray());
                if (action == Common.CANCEL)
                {
                    return;
                }

                if (string.IsNullOrEmpty(action))
                {
                    return;
                }

                // Hands the looked-up address row to Core.Maps.
                if (action == Common.MAPS)
                {
                    await Core.Maps(this, mapsItem, false);
                    return;
                }

                // Switches this page in place to TourInfo for the tapped tour. MitarbeiterID is
                // cleared so the TourInfo query selects visits by the tour rather than by an
                // employee. The date stays the one being viewed.
                if (action == Common.TOURINFO)
                {
                    var tourID = nz.Guid(item, "TourID");
                    args.Ansicht = Ansichten.TourInfo;
                    args.MitarbeiterID = Guid.Empty;
                    args.TourID = tourID;
                    await FillFieldsTourInfo();
                    return;
                }

                // Any remaining choice is one of the phone numbers, so it is passed to
                // PlatformService.Dial unchanged.
                PlatformService.Dial(action);
            }
            catch (Exception ex)
            {
                // The handler is async void, so failures are caught and shown here rather than
                // escaping the event.
                await this.DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        /// <summary>
        /// ID of the tour-plan entry or handover note opened last. Fill methods scroll back to it
        /// after reloading, and the new-entry button clears it so a fresh note does not scroll to
        /// an old one.
        /// </summary>
        Guid selectedID = Guid.Empty;
        /// <summary>
        /// Row tap dispatcher; its meaning depends entirely on args.Ansicht at the moment of the
        /// tap.
        /// </summary>
        async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                // Clearing the selection removes the highlight and lets the same row be tapped
                // again.
                listView.SelectedItem = null;

                var item = e.Item as ReaderItem;
                if (item == null)
                {
                    return;
                }

                switch (args.Ansicht)
                {
                    // ListeArtDerVersorgung
                    case Ansichten.AuswahlVersorgung:
                        {
                            args.Ansicht = Ansichten.AuswahlLeistungen;
                            var lex = nz.Int(item, "LEX");
                            var key_av = nz.String(item, "KEY_AV");
                            await FillFieldsAuswahlLeistungen(lex, key_av);
                        }
                        break;

                    // ListeArtDerLeistung
                    case Ansichten.AuswahlLeistungen:
                        {
                            // The selection lives only in the row object until the OK button
                            // inserts every selected service.
                            var flag = nz.Bool(item, "Auswahl");
                            flag = !flag;
                            item["Auswahl"] = flag;
                        }
                        break;

                    // ListeVertretung
                    case Ansichten.VertretungTourenplan:
                        {
                            // Rows arrive with Auswahl 1 from the query, so a tap here removes an
                            // entry from the takeover set.
                            var flag = nz.Bool(item, "Auswahl");
                            flag = !flag;
                            item["Auswahl"] = flag;
                        }
                        break;

                    // ListeLeistungenNoetig
                    case Ansichten.HausbesuchLeistungen:
                        {
                            // A read-only visit ignores taps, so Fertig cannot change.
                            if (args.ReadOnly)
							{
                                return;
							}

                            // Toggles Fertig in the database at once. It also sets Neu=1 and fills
                            // an empty Anzahl with 1, so a service with NULL Anzahl that is tapped
                            // once becomes Fertig 1 with Anzahl 1.
                            var id = nz.Int(item, "_id");
                            var fertig = nz.Bool(item, "Fertig");
                            fertig = !fertig;

                            var sql = @"
UPDATE Leistungen
SET Fertig=@fertig, Neu=1, Anzahl=COALESCE(Anzahl, 1)
WHERE _id=@id";
                            Database.Default.Execute(sql,
                                Database.P("@id", id),
                                Database.P("@fertig", fertig));

                            item["Fertig"] = fertig;
                        }
                        break;

                    // ListePatienten
                    case Ansichten.ListeKunden:
                        {
                            // Opens the customer's detail for today; once it closes, this list
                            // closes as well.
                            var accountID = nz.Guid(item, "AccountID");
                            var page = new DetailPage(new Arguments { AccountID = accountID, Datum = DateTime.Today });
                            await page.ShowAsync();
                            this.OnBackButtonPressed();
                        }
                        break;

                    // ListeMitarbeiter
                    case Ansichten.ListeMitarbeiter:
                        {
                            // Only the signed-in employee's own row opens the logged-times
                            // summary; taps on other employees do nothing.
                            var mitarbeiterID = nz.Guid(item, "MitarbeiterID");
                            if (mitarbeiterID == Core.CurrentMitarbeiterID)
                            {
                                await ShowMitarbeiterZeiten(mitarbeiterID);
                            }
                        }
                        break;

                    // ListeAerzte
                    case Ansichten.ListeAerzte:
                        {
                            // Builds a three-part address alert: the displayed Text1 and Text2
                            // (salutation with Name1, and Name2), then Strasse, then PLZ and Ort
                            // from Aerzte.
                            var vorname = nz.String(item, "Text1");
                            var nachname = nz.String(item, "Text2");

                            var arztID = nz.Guid(item, "ArztID");
                            var sql = @"
SELECT Strasse, PLZ, Ort
FROM Aerzte
WHERE ArztID=@arztID
";
                            var arzt = await Database.Default.Item(sql, Database.P("@arztID", arztID));
                            var strasse = nz.String(arzt, "Strasse");
                            var plz = nz.String(arzt, "PLZ");
                            var ort = nz.String(arzt, "Ort");

                            var text = $"{vorname} {nachname}" +
                                "\r\n\r\n" +
                                $"{strasse}" +
                                "\r\n" +
                                $"{plz} {ort}";

                            await this.DisplayAlert("Adresse", text, Common.OK);
                        }
                        break;

                    // Switches in place to the tapped tour's plan for the same date.
                    // FillFieldsTourenplan sees the non-empty TourID and lists the tour instead of
                    // the current employee.
                    case Ansichten.ListeTouren:
                        {
                            args.Ansicht = Ansichten.Tourenplan;
                            args.TourID = nz.Guid(item, "TourID");
                            await FillFields();
                        }
                        break;

                    // ListeTourenplan
                    case Ansichten.Tourenplan:
                        {
                            // Remembered so the reload on return scrolls back to this entry.
                            var tourenplanID = nz.Guid(item, "TourenplanID");
                            selectedID = tourenplanID;
                            var page = new DetailPage(new Arguments { TourenplanID = tourenplanID });
                            await page.ShowAsync();
                        }
                        break;

                    // ListeUebergabe
                    // ListeZeitung
                    case Ansichten.Uebergabe:
                    case Ansichten.Zeitung:
                        {
                            // Notes are opened only when a customer is set, the note is no older
                            // than UebergabePage.EDIT_MAX_AGE_HOURS, and it was written by the
                            // signed-in employee. For example, a colleague's note or an old own
                            // note does nothing when tapped.
                            if (args.AccountID == Guid.Empty)
                            {
                                return;
                            }

                            var ro = false;
                            if (nz.DateTime(item, "Datum") < DateTime.Now.AddHours(-UebergabePage.EDIT_MAX_AGE_HOURS))
							{
                                ro = true;
							}

                            var mitarbeiterID = nz.Guid(item, "MitarbeiterID");
                            if (mitarbeiterID != Core.CurrentMitarbeiterID)
							{
                                ro = true;
							}

                            if (ro)
							{
                                return;
							}

                            // Only editable notes get this far. The ID is remembered so the list
                            // can scroll back to it after editing.
                            var uebergabeID = nz.Guid(item, "UebergabeID");
                            selectedID = uebergabeID;
                            var page = new UebergabePage(
                                new Arguments
                                {
                                    AccountID = args.AccountID,
                                    UebergabeID = uebergabeID,
                                    ReadOnly = ro,
                                    Trace = $"ItemTapped:AccountID={args.AccountID}"
                                });
                            await page.ShowAsync();
                        }
                        break;

                    // ListeVertretung
                    case Ansichten.VertretungMitarbeiter:
                        {
                            // Picks the colleague whose plan for args.Datum is shown next, with
                            // every entry preselected for takeover.
                            args.MitarbeiterID = nz.Guid(item, "MitarbeiterID");
                            args.Ansicht = Ansichten.VertretungTourenplan;
                            await FillFieldsVertretungTourenplan();
                        }
                        break;

                    // ListeFormulareKunde
                    case Ansichten.PflegedokuKunde:
                        {
                            // Opens the tapped form by its Kennung and reloads the form list once
                            // it closes.
                            var kennung = nz.String(item, "Kennung");
                            var page = new FormularPage(new Arguments { AccountID = args.AccountID, Kennung = kennung });
                            await page.ShowAsync();
                            await FillFieldsPflegedokuKunde();
                        }
                        break;

                    // ListeKontakte
                    case Ansichten.KundenKontakte:
                        // Contact rows do nothing on tap; their phone numbers are reached through
                        // the row button.
                        break;
                }
            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }
        #region OK Button Clicked

        /// <summary>
        /// The OK button means "previous day" in date-paged views. In selection views it commits
        /// the current choice.
        /// </summary>
        async void OkButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                switch (args.Ansicht)
                {
                    case Ansichten.ListeTouren:
                    case Ansichten.Tourenplan:
                    case Ansichten.TourInfo:
                    case Ansichten.VertretungMitarbeiter:
                        {
                            // Steps args.Datum back one day and reloads the same view; the action
                            // button steps forward. TourInfo keeps its MitarbeiterID and TourID,
                            // so it pages through days of the same tour.
                            args.Datum = args.Datum.AddDays(-1);
                            await FillFields();
                            break;
                        }

                    default:
                        // Works on the list as displayed. When a search filter is active, rows
                        // hidden by it are neither inserted nor reassigned.
                        var items = listView.ItemsSource as IEnumerable<ReaderItem>;
                        if (items == null)
                        {
                            return;
                        }

                        switch (args.Ansicht)
                        {
                            // ListeArtDerLeistung
                            case Ansichten.AuswahlLeistungen:
                                {
                                    // Each selected service becomes a new Leistungen row for
                                    // args.TourenplanID with Anzahl 1, Fertig 1, Neu 1 and no
                                    // LFNR. The page then closes, and the calling services list
                                    // refills when it reappears.
                                    foreach (var item in items)
                                    {
                                        var flag = nz.Bool(item, "Auswahl");
                                        if (flag)
                                        {
                                            var sql = @"
INSERT INTO Leistungen
(TourenplanID, LEX, KEY_AV, KEY_AL, LFNR, Anzahl, Fertig, Neu)
VALUES (@tourenplanID, @lex, @key_av, @key_al, NULL, 1, 1, 1)
";
                                            Database.Default.Execute(sql,
                                                Database.P("@tourenplanID", args.TourenplanID),
                                                Database.P("@lex", item["LEX"]),
                                                Database.P("@key_av", item["KEY_AV"]),
                                                Database.P("@key_al", item["KEY_AL"]));
                                        }
                                    }

                                    // back to ListeArtDerVersorgung
                                    this.OnBackButtonPressed();
                                }
                                break;

                            // ListeLeistungenNoetig
                            case Ansichten.HausbesuchLeistungen:
                                {
                                    // Toggles all services of the visit together. If any row is
                                    // still Fertig=0, all become done; if none are, all become not
                                    // done. For example, three services with one open give count
                                    // 1, so all are set to 1, and pressing again sets all to 0.
                                    var sql = @"
SELECT COUNT(*)
FROM Leistungen
WHERE TourenplanID=@tourenplanID
AND Fertig=0
";
                                    var count = Database.Default.Value<int>(sql, Database.P("@tourenplanID", args.TourenplanID));
                                    var fertig = false;
                                    if (count > 0)
                                    {
                                        fertig = true;
                                    }

                                    sql = @"
UPDATE Leistungen
SET Fertig=@fertig, Neu=1, Anzahl=COALESCE(Anzahl, 1)
WHERE TourenplanID=@tourenplanID
";
                                    Database.Default.Execute(sql,
                                        Database.P("@tourenplanID", args.TourenplanID),
                                        Database.P("@fertig", fertig));

                                    // Mirrors the new flag onto the bound rows so the checkbox
                                    // icons change without a reload.
                                    foreach (var item in items)
                                    {
                                        item["Fertig"] = fertig;
                                    }
                                }
                                break;

                            // ListeVertretung
                            case Ansichten.VertretungTourenplan:
                                {
                                    // column Tourenplan.Fix
                                    var fields = Database.Default.TableInfo("Tourenplan");
                                    // Makes sure Tourenplan has a Fix column before the select
                                    // further down reads it. TableInfo's column names are compared
                                    // case-insensitively, and a missing column is added without a
                                    // type.
                                    if (fields != null)
                                    {
                                        var exists = false;
                                        foreach (var field in fields)
                                        {
                                            if (string.Equals(field, "Fix", StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                exists = true;
                                                break;
                                            }
                                        }

                                        if (!exists)
                                        {
                                            var sql = @"
ALTER TABLE Tourenplan ADD COLUMN Fix
";
                                            Database.Default.Execute(sql);
                                        }
                                    }

                                    // letzten Eintrag des Tages suchen
                                    var tourEnde = DateTime.MinValue;

                                    // Finds the signed-in employee's last entry on the chosen day.
                                    // Its start plus Dauer minutes becomes tourEnde, where
                                    // taken-over entries are appended. For example, a last entry
                                    // at 16:00 with Dauer 30 gives 16:30. Without such an entry
                                    // tourEnde stays MinValue and taken-over entries keep their
                                    // times.
                                    var sql2 = @"
SELECT TourenplanID, DatumUhr, Dauer
FROM Tourenplan
WHERE DATE(DatumUhr)=@datum
AND MitarbeiterID=@mitarbeiterID
ORDER BY DatumUhr DESC
LIMIT 1
";                                  var item2 =
                                        await Database.Default.Item(sql2,
                                            Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
                                            Database.P("@datum", Common.SQL_DATE(args.Datum)));
									if (item2 != null)
									{
                                        tourEnde = nz.DateTime(item2, "DatumUhr");
                                        var dauer = nz.Int(item2, "Dauer");
                                        tourEnde = tourEnde.AddMinutes(dauer);
                                    }

									// Rows are handled in PrepareList order. The query has no Sort
									// column and Text1 begins with zero-padded HH:MM, so entries
									// are processed by start time and the appended ones keep their
									// original order.
									foreach (var item in items)
                                    {
                                        var flag = nz.Bool(item, "Auswahl");
                                        if (flag)
                                        {
                                            // The selected entry is first reassigned to the
                                            // signed-in employee, whether or not its time changes.
                                            var tourenplanID = nz.Guid(item, "TourenplanID");
                                            var sql = @"
UPDATE Tourenplan
SET MitarbeiterID=@mitarbeiterID
WHERE TourenplanID=@tourenplanID
";
                                            Database.Default.Execute(sql,
                                                Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
                                                Database.P("@tourenplanID", tourenplanID));

                                            // Times are adjusted only when the employee already
                                            // had an entry that day.
                                            if (tourEnde > DateTime.MinValue)
											{
                                                sql = @"
SELECT TourenplanID, DatumUhr, Dauer, Fix, KEY_Zeittyp
FROM Tourenplan
WHERE TourenplanID=@tourenplanID
";
                                                var item3 =
                                                    await Database.Default.Item(sql,
                                                        Database.P("@tourenplanID", tourenplanID));
                                                var datum = nz.DateTime(item3, "DatumUhr");
                                                var anzahl = nz.Int(item3, "Dauer");

                                                // Fixtermine ändern nicht ihr Datum
                                                if (nz.Bool(item3, "Fix"))
												{
                                                    datum = datum.AddMinutes(anzahl);
                                                    if (datum > tourEnde)
													{
                                                        tourEnde = datum;
													}
                                                }
                                                else if (datum > tourEnde) 
												{
												    tourEnde = datum.AddMinutes(anzahl);
												}
												else
												{
                                                    // Any other entry is moved to start at tourEnde, and
                                                    // tourEnde advances by its Dauer. For example, with
                                                    // tourEnde 16:30, an entry at 09:00 with Dauer 45
                                                    // moves to 16:30 and tourEnde becomes 17:15.
                                                    sql = @"
UPDATE Tourenplan
SET DatumUhr=@datumUhr
WHERE TourenplanID=@tourenplanID
";
                                                    Database.Default.Execute(sql,
                                                        Database.P("@tourenplanID", tourenplanID),
                                                        Database.P("@datumUhr", tourEnde));

                                                    tourEnde = tourEnde.AddMinutes(anzahl);
                                                }

												// When advancing crosses midnight, for example 23:40
												// plus 45 minutes, tourEnde is set to args.Datum
												// plus 23.99 hours, which is 23:59:24. Later entries
												// are then placed at that time on the same date.
												if (tourEnde.Date != args.Datum)
												{
												    // Tour geht bis 23:59
												    tourEnde = args.Datum.AddHours(23.99);
												}
											}
                                        }
                                    }

                                    // back to ListeMitarbeiter
                                    this.OnBackButtonPressed();
                                }
                                break;


                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        #endregion

        #region Action Button Clicked

        /// <summary>
        /// Called from each cell's OnParentSet. It uses args.Ansicht at that moment: note views get
        /// content-sized rows, extra vertical padding, a bold first line and wrapped Text2, and
        /// every other view keeps the cell defaults.
        /// </summary>
        void FormatCell(ListeViewCell cell)
        {
            switch (args.Ansicht)
            {
                case Ansichten.Uebergabe:
                case Ansichten.TourInfo:
                    {
                        // -1 removes the fixed height so the uneven-row list sizes the cell to its
                        // wrapped text.
                        cell.Height = -1;
                        var sl = cell.View as StackLayout;
                        if (sl != null)
                        {
                            sl.Padding = new Thickness(0, 10, 0, 20);
                        }
                        cell.text1Label.FontAttributes = FontAttributes.Bold;
                        cell.text2Label.LineBreakMode = LineBreakMode.WordWrap;
                    }
                    break;
            }
        }

        /// <summary>
        /// The action button's meaning per view: open the service picker, next day, new note, or
        /// select all or none. Views without a case do nothing.
        /// </summary>
        async void ActionButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                switch (args.Ansicht)
                {
                    // ListeArtDerVersorgung
                    case Ansichten.HausbesuchLeistungen:
                        {
                            // Opens a second list page on the care-type picker for the same visit,
                            // with search enabled. When it closes, this page reappears and refills
                            // with the newly inserted services.
                            var page = new ListePage(
                                new Arguments
                                {
                                    Ansicht = Ansichten.AuswahlVersorgung,
                                    TourenplanID = args.TourenplanID,
                                    ShowSearch = true
                                });
                            await page.ShowAsync();
                        }
                        break;
                    case Ansichten.ListeTouren:
                    case Ansichten.Tourenplan:
                    case Ansichten.TourInfo:
                    case Ansichten.VertretungMitarbeiter:
                        {
                            // Steps args.Datum forward one day and reloads; OK steps back.
                            args.Datum = args.Datum.AddDays(1);
                            await FillFields();
                        }
                        break;

                    // ListeUebergabe
                    case Ansichten.Uebergabe:
                    case Ansichten.Zeitung:
                        {
                            // A new note needs a customer. selectedID is cleared so the reload
                            // afterwards does not scroll to an old note, and the visit, HB and
                            // tour context are passed on.
                            if (args.AccountID == Guid.Empty)
                            {
                                return;
                            }

                            selectedID = Guid.Empty;
                            var page = new UebergabePage(
                                new Arguments
                                {
                                    AccountID = args.AccountID,
                                    TourenplanID = args.TourenplanID,
                                    HB = args.HB,
                                    TourID = args.TourID,
                                    Trace = $"ActionButton:AccountID={args.AccountID}"
                                });
                            await page.ShowAsync();
                        }
                        break;

                    // ListeVertretung
                    case Ansichten.VertretungTourenplan:
                        {
                            // "Alle" toggle over the displayed rows. If every row is selected, all
                            // are cleared; otherwise all are selected. For example, four of five
                            // selected gives five selected, and a second press gives none.
                            var items = listView.ItemsSource as IEnumerable<ReaderItem>;
                            if (items == null)
                            {
                                return;
                            }

                            var flag = true;
                            foreach (var item in items)
                            {
                                var value = nz.Bool(item, "Auswahl");
                                if (!value)
                                {
                                    flag = false;
                                    break;
                                }
                            }

                            foreach (var item in items)
                            {
                                item["Auswahl"] = !flag;
                            }
                        }
                        break;

                    case Ansichten.KundenKontakte:  // no action (+)
                        break;

                    case Ansichten.ListeKunden:     // no action (+)
                        break;

                    case Ansichten.ListeMitarbeiter:    // no action (+)
                        break;

                    case Ansichten.ListeAerzte: // no action (+)
                        break;
                }
            }
            catch (Exception ex)
            {
                await this.DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        #endregion

        /// <summary>
        /// Both the bottom button and hardware back end here by awaiting Close.
        /// </summary>
        async void BackButton_Clicked(object sender, EventArgs e)
        {
            await Close();
        }

        /// <summary>
        /// Filters only while the search bar is visible. It rebuilds from the unfiltered
        /// itemsSource, so both narrowing and widening the search work.
        /// </summary>
        void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (searchBar.IsVisible)
            {
                listView.ItemsSource = PrepareList(itemsSource, searchBar.Text);
            }
        }

        /// <summary>
        /// Totals the logged working time per Datum for one employee and shows each day's total in
        /// a single alert.
        /// </summary>
        async Task ShowMitarbeiterZeiten(Guid mitarbeiterID)
        {
            try
            {
                var sql = @"
SELECT *
FROM Log
WHERE MitarbeiterID=@mitarbeiterID
ORDER BY Datum, Anfang
";
                // Loads every Log row of the employee, ordered by Datum and then Anfang.
                var items = await Database.Default.List(sql,
                    Database.P("@mitarbeiterID", mitarbeiterID),
                    Database.P("@datum", Common.SQL_DATE(DateTime.Today)));

                if (items == null || items.Count < 1)
                {
                    return;
                }

                // Datum/Dauer
                var data = new Dictionary<DateTime, TimeSpan>();
                foreach (var item in items)
                {
                    // Rows whose KEY_Zeittyp equals eZeittyp.Pause are left out of every total.
                    if (nz.Int(item, "KEY_Zeittyp") == (int)eZeittyp.Pause)
                    {
                        // Ausgleich
                        continue;
                    }

                    var datum = nz.DateTime(item, "Datum");
                    var anfang = nz.DateTime(item, "Anfang");
                    var ende = nz.DateTime(item, "Ende");
                    TimeSpan ts;
                    // An entry without Ende counts only if its Anfang lies within two seconds of
                    // Core.StartDateTime, in either direction; it then runs up to now. An open
                    // entry from one second after that start counts, while one started ten minutes
                    // earlier is skipped.
                    if (ende == DateTime.MinValue)
                    {
                        ts = anfang - Core.StartDateTime;
                        ts = ts.Duration();

                        if (!(ts.TotalSeconds < 2))
						{
                            // Zeiterfassung ohne Ende nur zählen, wenn
                            // Beginn beim Start der App erfolgte
                            continue;
						}
                        ende = DateTime.Now;
                    }

                    // Spans with Ende before Anfang are skipped instead of lowering the day's
                    // total.
                    ts = ende - anfang;
                    if (ts.TotalSeconds < 0)
                    {
                        continue;
                    }

                    // neu aufnehmen oder zum Tag addieren
                    if (data.ContainsKey(datum))
                    {
                        ts += data[datum];
                    }
                    // Totals are keyed by the exact Datum value. For example, two rows on the same
                    // Datum of 2 hours and 1.5 hours produce one line of 3.5 hours.
                    data[datum] = ts;
                }

                // Zeiten ausgeben
                var text = "";
                // Builds one line per day as the formatted date followed by the formatted total.
                foreach (var datum in data.Keys)
                {
                    text += $"{Common.TXT_DATE(datum)} {Common.TXT_TIMESPAN(data[datum])}" + Environment.NewLine;
                }

                await this.DisplayAlert("Erfasste Zeiten", text, Common.OK);
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        #region FillFields

        /// <summary>
        /// Central reload used on every appearance and after paging or tour selection. It first
        /// sets the birthday reference day and then calls the fill method for args.Ansicht.
        /// </summary>
        async Task FillFields()
        {
            ListeViewCell.today = DateTime.Today;
            // An unset date (MinValue) falls back to today, so birthdays are still marked.
            if (args != null && args.Datum != DateTime.MinValue)
			{
                ListeViewCell.today = args.Datum;
			}

            switch (args.Ansicht)
            {
                // Closing by view value lets a caller or handler make the page close on its next
                // appearance.
                case Ansichten.Schliessen:
                    this.OnBackButtonPressed();
                    break;

                // ListeArtDerVersorgung
                case Ansichten.AuswahlVersorgung:
                    await FillFieldsAuswahlVersorgung();
                    break;

                // ListeKontakte
                case Ansichten.KundenKontakte:
                    await FillFieldsKundenKontakte();
                    break;

                // ListeLeistungenNoetig
                case Ansichten.HausbesuchLeistungen:
                    await FillFieldsHausbesuchLeistungen();
                    break;

                case Ansichten.ListeKunden:
                    await FillFieldsListeKunden();
                    break;

                // ListeMitarbeiter
                case Ansichten.ListeMitarbeiter:
                    await FillFieldsListeMitarbeiter();
                    break;

                // ListeTouren
                case Ansichten.ListeTouren:
                    await FillFieldsListeTouren();
                    break;

                // ListeAerzte
                case Ansichten.ListeAerzte:
                    await FillFieldsListeAerzte();
                    break;

                // ListeTourenplan
                case Ansichten.Tourenplan:
                    await FillFieldsTourenplan();
                    break;

                // ListeUebergabe
                // ListeZeitung
                case Ansichten.Uebergabe:
                case Ansichten.Zeitung:
                    await FillFieldsUebergabeZeitung();
                    break;

                // TourInfo
                case Ansichten.TourInfo:
                    await FillFieldsTourInfo();
                    break;

                // ListeVertretung
                case Ansichten.VertretungMitarbeiter:
                    await FillFieldsVertretungMitarbeiter();
                    break;

                // ListeFormulareKunde
                case Ansichten.PflegedokuKunde:
                    await FillFieldsPflegedokuKunde();
                    break;

                // AuswahlLeistungen and VertretungTourenplan have no case here because their tap
                // handlers fill them directly. Reaching this branch leaves an empty page with no
                // buttons.
                default:
                    this.Title = "Liste";
                    itemsSource = null;
                    emptyLabel.Text = "Keine Daten";
                    emptyLabel.IsVisible = true;
                    this.listView.ItemsSource = null;
                    listView.IsVisible = false;
                    okButton.IsVisible = false;
                    actionButton.IsVisible = false;
                    searchBar.IsVisible = false;
                    searchBar.Text = null;
                    break;
            }
        }

        // ListeArtDerVersorgung
        async Task FillFieldsAuswahlVersorgung()
        {
            // All fill methods share one pattern. They set the title, hide the list and show an
            // empty label while loading, set ShowItemButton before binding, run the query, and on
            // null or zero rows put a message in the label and return with the list hidden.
            try
            {
                this.Title = "Art der Versorgung";

                // Clearing both the raw and bound lists first means a failed query never leaves
                // the previous view's rows on screen.
                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = false;

                // Only care types with Selected=1 are listed. The constant Auswahl column gives
                // each row a checkbox icon, KEY_AV is shown as the main text, and the table's
                // Text1 is shown underneath. Without a Sort column, rows are ordered by that main
                // text.
                var sql = @"
SELECT _id, 0 AS Auswahl, LEX, KEY_AV, KEY_AV AS Text1, Text1 AS Text2
FROM ArtDerVersorgung
WHERE Selected=1
";
                var items = await Database.Default.List(sql);
                if (items == null)
                {
                    emptyLabel.Text = "Keine Daten";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Daten";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        // ListeArtDerLeistung
        async Task FillFieldsAuswahlLeistungen(int lex, string key_av)
        {
            try
            {
                this.Title = "Leistungen";

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = false;

                // Text1 joins KEY_AV and KEY_AL. Sort is the same KEY_AV for every row because of
                // the filter, so the order effectively comes from Text1. All rows start
                // unselected.
                var sql = @"
SELECT _id, 0 AS Auswahl, LEX, KEY_AV, KEY_AL, KEY_AV || KEY_AL AS Text1, Text1 AS Text2,
KEY_AV AS Sort
FROM ArtDerLeistung
WHERE LEX=@lex
AND KEY_AV=@key_av
AND Selected=1
";
                var items = await Database.Default.List(sql,
                    Database.P("@lex", lex),
                    Database.P("@key_av", key_av));
                if (items == null)
                {
                    emptyLabel.Text = "Keine Daten";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Daten";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
                // OK appears only when there are rows; it inserts the selected services and closes
                // the page.
                okButton.IsVisible = true;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        // ListeLeistungenNoetig
        async Task FillFieldsHausbesuchLeistungen()
        {
            try
            {
                this.Title = "Leistungen";

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                // The row button edits Anzahl, so it is offered only when the visit is editable.
                ShowItemButton = !args.ReadOnly;

                // Titel
                var sql = @"
SELECT t.DatumUhr, t.HB,
p.Name1, p.Name2
FROM Tourenplan t
LEFT JOIN Patienten p
ON p.AccountID=t.AccountID
WHERE t.TourenplanID=@tourenplanID
";
                // Builds the title from the visit's HB, its time of day and the customer's names.
                // TimeOfDay is formatted with hh and mm, so a visit at 8:05 shows as "08:05".
                var item1 = await Database.Default.Item(sql,
                    Database.P("@tourenplanID", args.TourenplanID));
                if (item1 != null)
                {
                    var datum = nz.DateTime(item1, "DatumUhr");
                    this.Title = $"Leistungen HB {item1["HB"]}, {datum.TimeOfDay:hh}:{datum.TimeOfDay:mm} {item1["Name1"]} {item1["Name2"]}";
                }

                // Text1 is KEY_AV, KEY_AL, a space and Anzahl as text, with an empty string when
                // Anzahl is NULL. The Fertig column switches on the checkbox icon, and rows are
                // sorted by KEY_AV and then by Text1.
                sql = @"
SELECT DISTINCT l._id, l.Fertig, l.Anzahl,
l.KEY_AV || l.KEY_AL || ' ' || COALESCE(CAST(l.Anzahl AS TEXT), '') AS Text1,
al.Text1 AS Text2,
l.KEY_AV AS Sort
FROM Leistungen l
LEFT JOIN ArtDerLeistung al
ON al.KEY_AL=l.KEY_AL AND al.KEY_AV=l.KEY_AV
WHERE l.TourenplanID=@tourenplanID;
";
                var items = await Database.Default.List(sql,
                    Database.P("@tourenplanID", args.TourenplanID));
                if (items == null)
                {
                    emptyLabel.Text = "Keine Leistungen!";
                    return;
                }

                // Unlike the other views, an empty result still binds and falls through to the
                // buttons below, so the Hinzu button can add the first service.
                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Leistungen!";
                }
				else
				{
                    listView.IsVisible = true;
                    emptyLabel.IsVisible = false;
				}

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);

                // OK becomes the all-done toggle and the action button opens the service picker;
                // both are hidden for read-only visits.
                okButton.Text = "Alle";
                okButton.IsVisible = !args.ReadOnly;
                actionButton.Text = "Hinzu";
                actionButton.IsVisible = !args.ReadOnly;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        // ListeKontakte
        async Task FillFieldsKundenKontakte()
        {
            try
            {
                this.Title = "Kontakte";

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = true;

                // Contacts of the current customer. With no Sex, Auswahl or Fertig column, rows
                // show no icon, and the row button offers their phone numbers.
                var sql = @"
SELECT _id, Text1, Tel1, Tel2, Mobil
FROM Kontakte
WHERE AccountID=@accountID
";
                var items = await Database.Default.List(sql,
                    Database.P("@accountID", args.AccountID));
                if (items == null)
                {
                    emptyLabel.Text = "Keine Kontakte";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Kontakte";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        // ListeAerzte
        async Task FillFieldsListeAerzte()
        {
            try
            {
                this.Title = "Ärzte";

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = true;

                // Text1 is Anrede, a space and Name1, left-trimmed. When Anrede is NULL the
                // COALESCE yields an empty prefix, so Text1 is just Name1. Sort is Name1 followed
                // by Name2.
                var sql = @"
SELECT a._id, a.ArztID, a.Sex, LTRIM(COALESCE(a.Anrede || ' ', '') || a.Name1) AS Text1, COALESCE(a.Name2, '') AS Text2, a.Mobil, a.Tel1, a.Tel2,
a.Name1 || COALESCE(a.Name2, '') AS Sort
FROM Aerzte a
";
                var items = await Database.Default.List(sql);
                if (items == null)
                {
                    emptyLabel.Text = "Keine Ärzte";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Ärzte";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        async Task FillFieldsListeKunden()
        {
            try
            {
                this.Title = "Kunden";

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = true;

                // Only customers with an AccountID are listed. The Sex<>'X' test also drops rows
                // whose Sex is NULL, because SQL comparisons with NULL are not true. Text3 shows
                // Schluessel with a leading space, and GebDat drives the birthday icon.
                var sql = @"
SELECT _id, AccountID, Name1 AS Text1, Name2 AS Text2, Sex,
COALESCE(' ' || Schluessel, '') AS Text3 /* Hinweis */,
Tel1, Tel2, Mobil, GebDat
FROM Patienten
WHERE AccountID IS NOT NULL
AND Sex<>'X'
";
                var items = await Database.Default.List(sql);
                if (items == null)
                {
                    emptyLabel.Text = "Keine Kunden!";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Kunden!";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        // ListeMitarbeiter
        async Task FillFieldsListeMitarbeiter()
        {
            try
            {
                this.Title = "Mitarbeiter";

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = true;

                // Sort groups employees by Sex: 'X' gets '0' and lists first, NULL or empty gets
                // '2' and lists last, and every other value gets '1'. Within each group rows are
                // ordered by Text1.
                var sql = @"
SELECT m._id, m.MitarbeiterID, m.Sex, m.Name1 AS Text1, COALESCE(m.Name2, '') || COALESCE(' (' || m.Kuerzel || ')', '') AS Text2, m.Mobil, m.Tel1,
CASE COALESCE(m.Sex, '') WHEN 'X' THEN '0' WHEN '' THEN '2' ELSE '1' END AS Sort
FROM Mitarbeiter m
";
                var items = await Database.Default.List(sql);
                if (items == null)
                {
                    emptyLabel.Text = "Keine Mitarbeiter";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Mitarbeiter";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        async Task FillFieldsListeTouren()
        {
            try
            {
                this.Title = "Touren " + Common.TXT_DATE(args.Datum);

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.Text = Common.PREV_DAY;
                okButton.IsVisible = true;
                actionButton.Text = Common.NEXT_DAY;
                actionButton.IsVisible = true;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = true;

                // One row per distinct combination of tour and assigned employee with a plan entry
                // on the date. Text1 is the tour code, name and phone, and Text2 is the employee's
                // name with Kuerzel. TourID is kept for the tap and TOURINFO actions.
                var sql = @"
SELECT DISTINCT tt._id AS _id,
tt.Kuerzel || ' ' || tt.Text1 || COALESCE(' ' || tt.mobil, '') AS Text1,
m.Name1 || ' ' || m.Name2 || COALESCE(' (' || m.Kuerzel || ')', '') AS Text2,
tt.mobil AS TourHandy, m.Mobil, m.Tel1, tt.TourID
FROM Tourenplan t
INNER JOIN Mitarbeiter m
ON m.MitarbeiterID=t.MitarbeiterID
INNER JOIN Touren tt
ON tt.TourID=t.TourID
WHERE DATE(t.DatumUhr)=@datum
";
                var items = await Database.Default.List(sql, 
                    Database.P("@datum", Common.SQL_DATE(args.Datum)));
                if (items == null)
                {
                    emptyLabel.Text = "Keine Touren";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Touren";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }
        
        async Task FillFieldsTourenplan()
        {
            try
            {
                // Without a TourID the plan is the signed-in employee's. With a TourID the
                // employee filter is cleared and the title becomes the tour's code and name, so
                // the query's OR condition selects the tour's entries.
                var mitarbeiterID = Core.CurrentMitarbeiterID;
                this.Title = "Tourenplan " + Common.TXT_DATE(args.Datum);

                if (args.TourID != Guid.Empty)
                {
                    mitarbeiterID = Guid.Empty;
                    var sql = @"
SELECT tt.Kuerzel || ' ' || tt.Text1
FROM Touren tt
WHERE TourID=@tourID
";
                    var tour = Database.Default.Value<string>(sql, Database.P("@tourID", args.TourID));
                    this.Title = tour + " " + Common.TXT_DATE(args.Datum);
                }

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.Text = Common.PREV_DAY;
                okButton.IsVisible = true;
                actionButton.Text = Common.NEXT_DAY;
                actionButton.IsVisible = true;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = true;

                // Text1 is "HH:MM (Dauer)" plus Schluessel, so an entry at 08:30 with Dauer 20
                // reads "08:30 (20)". Text2 is the customer's name, otherwise Freitext, otherwise
                // the Zeittyp label or 'unbekannt'. Without a Sort column, rows are ordered by
                // start time.
                var sql1 = @"
SELECT t._id AS _id, t.TourenplanID, t.AccountID, t.Fertig, t.Hinweis AS Text3,
STRFTIME('%H:%M', t.DatumUhr) || ' (' || Dauer || ')' || COALESCE(' ' || p.Schluessel, '') AS Text1 /* ZeitDauerSchluessel */,
CASE WHEN p.AccountID IS NOT NULL THEN COALESCE(p.Name1 || COALESCE(' ' || p.Name2, ''), t.Freitext)
ELSE CASE WHEN LENGTH(Freitext)>0 THEN Freitext ELSE COALESCE(" + Common.CASE_KEY_ZEITTYP + @", 'unbekannt') END
END AS Text2 /* Einsatz */,
Tel1, Tel2, Mobil, GebDat
FROM Tourenplan t
LEFT JOIN Patienten p
ON p.AccountID=t.AccountID
WHERE DATE(t.DatumUhr)=@datum
AND (
  t.MitarbeiterID=@mitarbeiterID
  OR t.TourID=@tourID
)
";
                var items = await Database.Default.List(sql1,
                    Database.P("@mitarbeiterID", mitarbeiterID),
                    Database.P("@tourID", args.TourID),
                    Database.P("@datum", Common.SQL_DATE(args.Datum)));
                if (items == null)
                {
                    emptyLabel.Text = "Kein Tourenplan";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Kein Tourenplan";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;

				// After a return from DetailPage, this scrolls to the entry opened last so the
				// user lands where they left.
				foreach (var item in items)
				{
					var id = nz.Guid(item["TourenplanID"]);
					if (id == selectedID)
					{
						listView.ScrollTo(item, ScrollToPosition.Start, false);
						break;
					}
				}
			}
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        async Task FillFieldsUebergabeZeitung()
        {
            try
            {
                // One method serves both note views; only the title word differs.
                var title = args.Ansicht == Ansichten.Zeitung ? "Zeitung" : "Übergabe";
                this.Title = title;

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.Text = Common.NEW;
                // The new-note button appears only when a customer is set, matching the check in
                // ActionButton_Clicked.
                actionButton.IsVisible = args.AccountID != Guid.Empty;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = false;

                var patient = await Core.GetPatientItem(args.AccountID);
                if (patient != null)
                {
                    this.Title = string.Format("{0} {1}, {2}", title, patient["Name1"], patient["Name2"]).Trim();
                }

                // Lists the customer's notes that are not empty, with Text2 cut to
                // UebergabePage.LIMIT_LISTE characters. Sort is the day count from Datum to
                // 9999-12-31, so a newer note gives a smaller number and is listed first.
                var sql = $@"
SELECT u._id, u.UebergabeID, u.Datum, u.MitarbeiterID, u.Neu,
STRFTIME('%d.%m.%Y %H:%M', u.Datum) || COALESCE(' (' || m.Kuerzel || ')', '') AS Text1,
SUBSTR(u.Notizen, 1, {UebergabePage.LIMIT_LISTE}) AS Text2,
CAST(JULIANDAY('9999-12-31')-JULIANDAY(u.Datum) AS TEXT) AS Sort /* neueste zuerst */
FROM Uebergabe u
LEFT JOIN Mitarbeiter m
ON m.MitarbeiterID=u.MitarbeiterID
WHERE u.AccountID=@accountID
AND LENGTH(u.Notizen)>0 /* leere auslassen */
";
                var items = await Database.Default.List(sql,
                    Database.P("@accountID", args.AccountID));
                if (items == null)
                {
                    emptyLabel.Text = "Keine Einträge";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Einträge";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;

                // Scrolls back to the note edited last, if it is still in the result.
                foreach (var item in items)
                {
                    var id = nz.Guid(item["UebergabeID"]);
                    if (id == selectedID)
                    {
                        listView.ScrollTo(item, ScrollToPosition.Start, false);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        async Task FillFieldsTourInfo()
        {
            try
            {
                this.Title = "Tour-Info " + Common.TXT_DATE(args.Datum);

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.Text = Common.PREV_DAY;
                okButton.IsVisible = true;
                actionButton.Text = Common.NEXT_DAY;
                actionButton.IsVisible = true;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = false;

                // For each customer on the day's tour (by employee or TourID), this lists up to
                // UebergabePage.LIMIT_TOURINFO newest notes dated on or before that day. Sort is
                // the customer's first visit time and Sort2 puts newer notes first, so PrepareList
                // groups notes in visit order. Empty notes are removed after the limit is applied,
                // so a customer can show fewer notes.
                var sql = $@"
SELECT u._id, u.UebergabeID, u.Datum, u.MitarbeiterID, u.Neu,
COALESCE(p.Name1 || ' ', '') || COALESCE(p.Name2 || ' ', '')
|| STRFTIME('%d.%m.%Y %H:%M', u.Datum)
/*|| COALESCE(' ' || m.Name1, '') || COALESCE(' ' || m.Name2, '')*/ || COALESCE(' (' || m.Kuerzel || ')', '')
AS Text1,
SUBSTR(u.Notizen, 1, {UebergabePage.LIMIT_LISTE}) AS Text2,
DATETIME(x.MinDatumUhr) AS Sort, CAST(JULIANDAY('9999-12-31')-JULIANDAY(u.Datum) AS TEXT) AS Sort2 /* neueste zuerst */
FROM Uebergabe u
INNER JOIN (
  SELECT t.AccountID, MIN(t.DatumUhr) AS MinDatumUhr
  FROM Tourenplan t
  WHERE DATE(t.DatumUhr)=@datum
  AND (
    t.MitarbeiterID=@mitarbeiterID
    OR t.TourID=@tourID
  )
  GROUP BY t.AccountID
) x
ON x.AccountID=u.AccountID
AND u.UebergabeID IN (
  SELECT v.UebergabeID
  FROM Uebergabe v
  WHERE v.AccountID=u.AccountID
  AND DATE(v.Datum)<=@datum
  ORDER BY v.Datum DESC /* je Kunde die neuesten */
  LIMIT {UebergabePage.LIMIT_TOURINFO}
)
LEFT JOIN Patienten p
ON p.AccountID=u.AccountID
LEFT JOIN Mitarbeiter m
ON m.MitarbeiterID=u.MitarbeiterID
WHERE LENGTH(u.Notizen)>0 /* leere auslassen */
ORDER BY x.MinDatumUhr /* Reihenfolge in der Tour */, u.Datum DESC /* neueste zuerst */
";
                // args.MitarbeiterID is cleared by the TOURINFO action, so a tour-started view
                // matches visits by TourID alone.
                var items = await Database.Default.List(sql,
                    Database.P("@mitarbeiterID", args.MitarbeiterID),
                    Database.P("@tourID", args.TourID),
                    Database.P("@datum", Common.SQL_DATE(args.Datum)));
                if (items == null)
                {
                    emptyLabel.Text = "Keine Einträge";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Einträge";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;

                foreach (var item in items)
                {
                    var id = nz.Guid(item["UebergabeID"]);
                    if (id == selectedID)
                    {
                        listView.ScrollTo(item, ScrollToPosition.Start, false);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        async Task FillFieldsVertretungMitarbeiter()
        {
            try
            {
                this.Title = "Vertretung Mitarbeiter " + Common.TXT_DATE(args.Datum);

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.Text = Common.NEXT_DAY;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = true;

                // Colleagues other than the signed-in employee who have plan entries on the date.
                // OK stays hidden, so only the next-day button pages the date, and it is shown
                // only when rows exist.
                var sql = @"
SELECT m._id, m.MitarbeiterID, m.Sex, m.Name1 AS Text1, COALESCE(m.Name2, '') || COALESCE(' (' || m.Kuerzel || ')', '') AS Text2, m.Mobil, m.Tel1
FROM Mitarbeiter m
WHERE m.MitarbeiterID<>@mitarbeiterID
AND m.MitarbeiterID IN (
    SELECT DISTINCT t.MitarbeiterID
    FROM Tourenplan t
    WHERE DATE(t.DatumUhr)=@datum
)
";
                var items = await Database.Default.List(sql,
                    Database.P("@mitarbeiterID", Core.CurrentMitarbeiterID),
                    Database.P("@datum", Common.SQL_DATE(args.Datum)));
                if (items == null)
                {
                    emptyLabel.Text = "Keine Mitarbeiter";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Mitarbeiter";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
                actionButton.IsVisible = true;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        async Task FillFieldsVertretungTourenplan()
		{
            try
            {
                this.Title = "Vertretung Tourenplan " + Common.TXT_DATE(args.Datum);

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.Text = "Vertreten";
                okButton.IsVisible = false;
                actionButton.Text = "Alle";
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = false;

                // Every entry of the chosen colleague on the date comes back with Auswahl 1, so
                // all are preselected. The Vertreten and Alle buttons are revealed only when there
                // are rows to take over.
                var sql = @"
SELECT t._id AS _id, t.TourenplanID, t.AccountID, 1 AS Auswahl, t.Hinweis AS Text3,
STRFTIME('%H:%M', t.DatumUhr) || ' (' || Dauer || ')' || COALESCE(' ' || p.Schluessel, '') AS Text1 /* ZeitDauerSchluessel */,
CASE WHEN p.AccountID IS NOT NULL THEN COALESCE(p.Name1 || COALESCE(' ' || p.Name2, ''), t.Freitext)
ELSE CASE WHEN LENGTH(Freitext)>0 THEN Freitext ELSE COALESCE(" + Common.CASE_KEY_ZEITTYP + @", 'unbekannt') END
END AS Text2 /* Einsatz */, Tel1, Tel2, Mobil
FROM Tourenplan t
LEFT JOIN Patienten p
ON p.AccountID=t.AccountID
WHERE DATE(t.DatumUhr)=@datum
AND t.MitarbeiterID=@mitarbeiterID
";
                var items = await Database.Default.List(sql,
                    Database.P("@mitarbeiterID", args.MitarbeiterID),
                    Database.P("@datum", Common.SQL_DATE(args.Datum)));
                if (items == null)
                {
                    emptyLabel.Text = "Kein Tourenplan";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Kein Tourenplan";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;

                okButton.IsVisible = true;
                actionButton.IsVisible = true;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        async Task FillFieldsPflegedokuKunde()
        {
            try
            {
                this.Title = "Pflegedokumentation";

                itemsSource = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;
                okButton.IsVisible = false;
                actionButton.Text = Common.NEW;
                actionButton.IsVisible = false;
                searchBar.IsVisible = false;
                searchBar.Text = null;
                ShowItemButton = false;

                // The title gets the customer's names when Core.GetPatientItem finds the customer.
                var patient = await Core.GetPatientItem(args.AccountID);
                if (patient != null)
				{
                    this.Title = string.Format("Pflegedokumentation {0}, {1}", patient["Name1"], patient["Name2"]);
                }

                // Rows come from Formulare.GetList; each row's Kennung chooses the form opened on
                // tap.
                var items = await Formulare.GetList(args.AccountID);
                if (items == null)
                {
                    emptyLabel.Text = "Keine Einträge";
                    return;
                }

                if (items.Count < 1)
				{
                    emptyLabel.Text = "Keine Einträge";
                    return;
                }

                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
            }
            catch (Exception e)
            {
                await this.DisplayAlert("Fehler", e.Message, Common.OK);
            }
        }

        #endregion

        #region Helper

        /// <summary>
        /// Returns null for null input. Otherwise it applies an optional case-insensitive substring
        /// filter on Text1 or Text2, sorts, and wraps the result in a new
        /// ObservableCollectionWithItemNotify. For example, filter "Mo" is lowered to "mo" and
        /// keeps a row whose Text2 contains "MO".
        /// </summary>
        static IEnumerable<ReaderItem> PrepareList(IEnumerable<ReaderItem> items, string filter = null)
        {
            if (items == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(filter))
            {
                filter = filter.ToLower();
                items = items.Where(item =>
                    nz.String(item, "Text1").ToLower().Contains(filter)
                    || nz.String(item, "Text2").ToLower().Contains(filter));
            }

            // Keys are compared as strings in the order Sort, Sort2, Text1, Text2. Zero-padded
            // times therefore sort correctly: "09:30" comes before "10:00".
            items = items.OrderBy(item => nz.String(item, "Sort"))
                .ThenBy(item => nz.String(item, "Sort2"))
                .ThenBy(item => nz.String(item, "Text1"))
                .ThenBy(item => nz.String(item, "Text2"));

            return new ObservableCollectionWithItemNotify<ReaderItem>(items);
        }

        #endregion
    }
}
