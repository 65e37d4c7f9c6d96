/*
 * Builds the start screen, which lists Mitarbeiter rows from the local database and logs one in
 * when its row is tapped. Each time the page appears, FillFields reloads the list into
 * itemsSource. The search bar's TextChanged handler then filters that cached list through
 * PrepareList instead of querying again. The static FillFieldsDone timestamp is shared by all
 * instances: it starts Sync.InitAutoSync on the first appearance only and feeds the start-time
 * line of the about dialog. Toolbar items and the bottom buttons open the settings, sync, about
 * and history views or shut the app down.
 */
using CareTour.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CareTour.Pages
{
    public class StartPage : ResizablePage
    {
        public StartPage()
        {
            Title = "MELTARO " + PlatformService.VersionName;
                
            // Stays hidden until FillFields finds a non-empty name for it.
            mandantLabel = new Label { VerticalOptions = LayoutOptions.Start, HorizontalOptions = LayoutOptions.FillAndExpand, FontSize = Theme.LabelFontSizeLarge, IsVisible = false };
            // The bar's visibility is the switch SearchBar_TextChanged checks, so text changes
            // made while it is hidden never refilter the list.
            searchBar = new SearchBar { IsVisible = false, VerticalOptions = LayoutOptions.Start };
            searchBar.TextChanged += SearchBar_TextChanged;

            listView = new ListView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                ItemTemplate = new DataTemplate(typeof(MitarbeiterViewCell)),
                HasUnevenRows = true,
            };
            listView.ItemTapped += MitarbeiterList_ItemTapped;
            listView.EnableFastScroll(true);
            emptyLabel = new Label
            {
                Text = EmptyMessage,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                IsVisible = false,
            };

            syncButton = new Button { Text = "Sync" };
            syncButton.Clicked += SyncButton_Clicked;

            exitButton = new Button { Text = "Ende", IsVisible = false };
            exitButton.Clicked += ExitButton_Clicked;

            // The grid has no column definitions, so adding children at columns 1 and 2 creates
            // the columns and leaves column 0 empty.
            var syncGrid = new Grid
            {
                VerticalOptions = LayoutOptions.End,
                RowDefinitions =
                {
                    new RowDefinition{ Height = GridLength.Auto },
                }
            };
            syncGrid.Children.Add(syncButton, 1, 0);
            syncGrid.Children.Add(exitButton, 2, 0);

            // Created hidden; when shown, it sets a fixed current Mitarbeiter ID, opens a
            // ListePage for a fixed account and reports any exception in an alert.
            var testButton = new Button { IsVisible = false, Text = "Test" }; testButton.Clicked += async (s, e) =>
            {
                try
                {
                    Core.CurrentMitarbeiterID = Guid.Parse("4f693b04-9a58-405c-9193-8b13d726446f");
                    var p = new ListePage(new Arguments
                    {
                        Ansicht = ListePage.Ansichten.PflegedokuKunde,
                        AccountID = Guid.Parse("351a2659-cf21-47be-8c2b-550bb7d06f36")
                    });
                    await p.ShowAsync();
                }
                catch(Exception ex)
                {
                    await DisplayAlert("Fehler", ex.Message, Common.OK);
                }
            };



            var grid = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    mandantLabel,
                    searchBar,
                    testButton,
                    listView,
                    emptyLabel,
                    syncGrid
                }
            };

            Content = grid;

            
            // On iOS every toolbar item is Primary; on other platforms settings, about and history
            // go to the secondary menu while search stays Primary.
            var settingsItem = new ToolbarItem
            {
                Text = "Einstellungen",
                Icon = "settings.png",
                Order = Device.RuntimePlatform == Device.iOS ? ToolbarItemOrder.Primary : ToolbarItemOrder.Secondary,
            };
            settingsItem.Clicked += SettingsItem_Clicked;

            var aboutItem = new ToolbarItem
            {
                Text = "Über...",
                Icon = "info.png",
                Order = Device.RuntimePlatform == Device.iOS ? ToolbarItemOrder.Primary : ToolbarItemOrder.Secondary,
            };
            aboutItem.Clicked += AboutItem_Clicked;

            var historyItem = new ToolbarItem
            {
                Text = "Neues...",
                Icon = "history.png",
                Order = Device.RuntimePlatform == Device.iOS ? ToolbarItemOrder.Primary : ToolbarItemOrder.Secondary,
            };
            historyItem.Clicked += HistoryItem_Clicked;

            var searchItem = new ToolbarItem
            {
                Text = "Suchen",
                Icon = "search.png",
                Order = ToolbarItemOrder.Primary,
            };
            // Hiding the search bar also clears its text first, so TextChanged still sees the bar
            // and shows the whole list again.
            searchItem.Clicked += (s, e) =>
            {
                if(searchBar.IsVisible)
                {
                    searchBar.Text = null;
                    searchBar.IsVisible = false;
                }
                else
                {
                    searchBar.IsVisible = true;
                    searchBar.Focus();
                }
            };

            // The iOS toolbar gets three items and leaves out historyItem; the other platforms get
            // all four in a different order.
            if (Device.RuntimePlatform == Device.iOS)
            {
                ToolbarItems.Add(aboutItem);
                ToolbarItems.Add(settingsItem);
                ToolbarItems.Add(searchItem);
            }
            else
            {
                ToolbarItems.Add(settingsItem);
                ToolbarItems.Add(searchItem);
                ToolbarItems.Add(aboutItem);
                ToolbarItems.Add(historyItem);
            }

            Appearing += StartPage_Appearing;
            // Unless inResize is set, the sync button's text is cleared and set back after every
            // size change, so the button updates its text for the new size.
            SizeChanged += (s, e) =>
            {
                if(inResize)
                {
                    return;
                }
                var text = syncButton.Text;
                syncButton.Text = null;
                syncButton.Text = text;
            };
        }

        /// <summary>
        /// FillFieldsDone still holds MinValue only before the first FillFields of the process has
        /// finished, so auto sync is started once however often the page appears.
        /// </summary>
        private async void StartPage_Appearing(object sender, EventArgs e)
        {
            if(FillFieldsDone == DateTime.MinValue)
            {
                Sync.InitAutoSync();
            }
            await FillFields();
        }

        private async void AboutItem_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Reads the oldest and newest Log dates for the about text.
                var logItem = await Database.Default.Item(@"
SELECT MIN(Datum) AS MinDatum, MAX(Datum) AS MaxDatum
FROM Log
");
                var minDatum = logItem.DateTime("MinDatum");
                var maxDatum = logItem.DateTime("MaxDatum");

                // The startup line is the TimeSpan from PlatformService.LaunchTime to the first
                // completed FillFields. Trim removes the blank lines that the verbatim string adds
                // at its start and end.
                var text = string.Format(@"
MELTARO {0}
{1}

Letzter Sync: {2}
Log: {3}-{4}
Start: {5}

{6}
",
            PlatformService.VersionName,
            BuildMetadata.BuildDate,
            Common.TXT_DATE_TIME(AppSettings.LastSyncDate),
            Common.TXT_DATE(minDatum),
            Common.TXT_DATE(maxDatum),
            (FillFieldsDone - PlatformService.LaunchTime),

            Database.Default.Options.Message
            ).Trim();

                await DisplayAlert("Über MELTARO", text, Common.OK);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        /// <summary>
        /// Core.Shutdown failures are only shown in an alert; the app closes after the alert is
        /// dismissed, after a 10 ms delay.
        /// </summary>
        private async void ExitButton_Clicked(object sender, EventArgs e)
        {
            try
            {
                Core.Shutdown();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler", ex.Message, Common.OK);
            }
            await Task.Delay(10);
            PlatformService.CloseApp();
        }

        private async void HistoryItem_Clicked(object sender, EventArgs e)
        {
            try
            {
                await DisplayAlert("Neuigkeiten", History.Text, Common.OK);
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        /// <summary>
        /// Only ReaderItem rows are handled, and HubPage opens only after Core.LoginMitarbeiter
        /// returns true for the row's MitarbeiterID.
        /// </summary>
        private async void MitarbeiterList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            try
            {
                // Clearing the selection at once removes the highlight, so the same row can be
                // tapped again.
                listView.SelectedItem = null;
                var item = e.Item as ReaderItem;
                if (item == null)
                {
                    return;
                }
                var success = await Core.LoginMitarbeiter(this, item["MitarbeiterID"].Guid());
                if (success == false)
                {
                    return;
                }

                var p = new HubPage();
                await p.ShowAsync();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler", ex.Message, Common.OK);
            }
        }

        /// <summary>
        /// Filters from the full cached itemsSource rather than the currently shown subset, so
        /// deleting characters widens the result again.
        /// </summary>
        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            if(searchBar.IsVisible)
            {
                listView.ItemsSource = PrepareList(itemsSource, searchBar.Text);
            }
        }

        #region statics

        /// <summary>
        /// Static, so it is shared by every StartPage instance and is set once per process.
        /// </summary>
        private static DateTime FillFieldsDone;

        #endregion

        #region event-handlers

        private async void SettingsItem_Clicked(object sender, EventArgs e)
        {
            var p = new SettingsPage();
            await p.ShowAsync();
        }

        private async void SyncButton_Clicked(object sender, EventArgs e)
        {
            var p = new SyncPage();
            await p.ShowAsync();
        }

        #endregion

        #region methods

        /// <summary>
        /// Resets the page to its empty state, loads the message and the Mitarbeiter list, and
        /// shows the list only when at least one row came back.
        /// </summary>
        private async Task FillFields()
        {
            try
            {
                // The bar is hidden before its text is cleared, so the TextChanged handler ignores
                // the clear instead of refiltering the old list.
                searchBar.IsVisible = false;
                searchBar.Text = null;
                emptyLabel.Text = null;
                emptyLabel.IsVisible = true;
                listView.ItemsSource = null;
                listView.IsVisible = false;

                // While loading, the empty label shows the system message in place of
                // EmptyMessage.
                var message = Database.Default.Value<string>("SELECT message FROM system");
                emptyLabel.Text = message;

                // The row with Sex 'X' supplies the name shown above the list and is left out of
                // the list query below.
                var mandant = Database.Default.Value<string>(@"
SELECT Name1
FROM Mitarbeiter
WHERE Sex='X'
"
);
                mandantLabel.Text = mandant;
                mandantLabel.IsVisible = !string.IsNullOrEmpty(mandant);

                // In SQLite, ' (' || NULL is NULL, so COALESCE drops the suffix: Name2 'Anna' with
                // Kuerzel 'AB' gives 'Anna (AB)', and with a null Kuerzel gives 'Anna'.
                var items = await Database.Default.List(@"
SELECT _id, MitarbeiterID, Name1 AS Text1, Name2 || COALESCE(' (' || Kuerzel || ')', '') AS Text2, Sex, PIN
FROM Mitarbeiter
WHERE MitarbeiterID IS NOT NULL
AND Sex<>'X'
");
                // A null result and an empty list are handled the same way: the list stays hidden
                // and the label shows EmptyMessage followed by the system message.
                if (items == null)
                {
                    emptyLabel.Text = EmptyMessage + Environment.NewLine + (message ?? string.Empty);
                    return;
                }

                if (items.Count < 1)
                {
                    emptyLabel.Text = EmptyMessage + Environment.NewLine + (message ?? string.Empty);
                    return;
                }

                // itemsSource is replaced only after a non-empty load, so searches always filter
                // the last successful result.
                itemsSource = items;
                listView.ItemsSource = PrepareList(itemsSource);
                listView.IsVisible = true;
                emptyLabel.IsVisible = false;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler", ex.Message, Common.OK);
            }
            finally
            {
                // Set in finally, so a failed first load still counts as done and the about
                // dialog's start time is still measured.
                if (FillFieldsDone == DateTime.MinValue)
                {
                    FillFieldsDone = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Returns a deferred query, which is evaluated when the ListView enumerates it. A null
        /// source gives null, and a null or empty filter only sorts.
        /// </summary>
        private static IEnumerable<ReaderItem> PrepareList(IEnumerable<ReaderItem> items, string filter = null)
        {
            if (items == null)
            {
                return null;
            }

            if(!string.IsNullOrEmpty(filter))
            {
                filter = filter.ToLower();
                // Case-insensitive substring match on either line: the filter "MA" becomes "ma"
                // and keeps both "Maier" and "Thomas".
                items = items.Where((item) => item.String("Text1").ToLower().Contains(filter) || item.String("Text2").ToLower().Contains(filter));
            }

            // Rows are sorted by the first line and then by the second, so equal Name1 values are
            // ordered by the Name2/Kuerzel text.
            items = items.OrderBy((item) => item.String("Text1")).ThenBy((item) => item.String("Text2"));
            return items;
        }

        #endregion

        #region layout

        private Label mandantLabel;
        private SearchBar searchBar;
        private ListView listView;
        private Label emptyLabel;
        private Button syncButton;
        private Button exitButton;

        /// <summary>
        /// The last non-empty list FillFields loaded; every search filters it.
        /// </summary>
        private List<ReaderItem> itemsSource;

        private static readonly string EmptyMessage = @"
Keine Daten geladen,
bitte Sync durchführen!
";

        /// <summary>
        /// Shows one row as a 42×42 image next to two single-line labels.
        /// </summary>
        private class MitarbeiterViewCell : ViewCell
        {
            public MitarbeiterViewCell()
            {
                // A fixed 56-unit row height, used because the ListView has HasUnevenRows set.
                Height = 56;

                text1Label = new Label
                {
                    FontSize = Theme.LabelFontSizeLarge,
                    LineBreakMode = LineBreakMode.NoWrap,
                };

                text2Label = new Label
                {
                    FontSize = Theme.LabelFontSizeLarge,
                    LineBreakMode = LineBreakMode.NoWrap
                };

                // The negative spacing pulls the second text line closer to the first.
                var grid = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = -5,
                    Children =
                    {
                        text1Label,
                        text2Label
                    }
                };

                imgImage = new Image
                {
                    HeightRequest = 42,
                    WidthRequest = 42
                };

                var stack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Padding = new Thickness(0, 0, 0, 0),
                    Children =
                    {
                        imgImage,
                        grid
                    }
                };

                View = stack;
            }

            private Label text1Label;
            private Label text2Label;
            private Image imgImage;

            /// <summary>
            /// Cells can be reused for other rows, so every label and the image are reset from each
            /// new binding context.
            /// </summary>
            protected override void OnBindingContextChanged()
            {
                base.OnBindingContextChanged();

                var item = BindingContext as ReaderItem;
                if (item != null)
                {
                    text1Label.Text = item["Text1"].String();
                    text2Label.Text = item["Text2"].String();
                    var sex = item["Sex"].String();
                    // Sex "M" gives Common.Blue, "F" gives Common.Marron, and any other value,
                    // including null, gives Common.Gray.
                    imgImage.Source = sex == "M" ? Common.Blue : sex == "F" ? Common.Marron : Common.Gray;
                }
            }
        }
        #endregion
    }
}
