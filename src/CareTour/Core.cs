/*
 * Keeps the logged-in employee and the currently running time entry in static fields and records
 * working time as rows in the Log table. LoginMitarbeiter first makes sure the Trace columns exist
 * and repairs stale open entries through FixLog. It then checks the PIN and opens a default entry
 * through Start. Start always calls Stop before inserting, so the entry this session started is
 * closed before a new one opens. Tick saves a throttled heartbeat to app settings, which FixLog
 * later uses to close an entry left open by an abrupt exit. The remaining helpers load employee
 * and patient rows, hand addresses to the platform map functions and post orientation messages.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

using CareTour.Data;
using CareTour.Pages;

namespace CareTour
{
	public static class Core
	{
        /// <summary>
        /// Guid.Empty means nobody is logged in; Tick checks this before it writes a heartbeat.
        /// </summary>
        public static Guid CurrentMitarbeiterID = Guid.Empty;

        /// <summary>
        /// -1 means no entry is running. Start sets it and Stop resets it.
        /// </summary>
        public static Int32 CurrentKey_Zeittyp = -1;

        /// <summary>
        /// Persisted in app settings under its own property name, so it survives restarts; a
        /// missing value reads as Guid.Empty.
        /// </summary>
        public static Guid LastFahrzeugID { get => AppSettings.Get<Guid>(nameof(LastFahrzeugID)); set => AppSettings.Set(nameof(LastFahrzeugID), value); }

        public static DateTime LoginDateTime = DateTime.MinValue;

        public static DateTime StartDateTime = DateTime.MinValue;

        /// <summary>
        /// Earliest moment at which the next heartbeat may be written. Tick moves it 5 seconds
        /// ahead after each write.
        /// </summary>
        private static DateTime LastTick = DateTime.MinValue;

        public static async Task<Boolean> LoginMitarbeiter(VisualElement source, Guid mitarbeiterID)
        {
            try
            {
                // Must run before FixLog, because FixLog's UPDATE statements write the Trace
                // column.
                AddTraceColumns();

                // Closes entries left open by an earlier session before a new one is started.
                await FixLog();

                var sql =
                    @"
SELECT MitarbeiterID, PIN
FROM Mitarbeiter
WHERE MitarbeiterID=@mitarbeiterID
";

                var list = await Database.Default.List(sql, Database.P("@mitarbeiterID", mitarbeiterID));
                foreach (var item in list)
                {
                    // Only the row whose ID matches is used. If no row matches, the loop ends and
                    // the method returns false.
                    if (nz.Guid(item["MitarbeiterID"]) == mitarbeiterID)
                    {
                        var pin = nz.String(item["PIN"]);
                        // An empty or missing PIN skips the prompt. Otherwise the entered PIN must
                        // match exactly, with an ordinal, case-sensitive comparison.
                        if (!String.IsNullOrEmpty(pin))
                        {
                            var dialogPin = await GetPin(source);
                            if (!String.Equals(pin, dialogPin))
                                return false;
                        }

                        LoginDateTime = DateTime.Now;

                        CurrentMitarbeiterID = mitarbeiterID;

                        // Every successful login opens an eZeittyp.SonstigeArbeitszeit entry with
                        // no account and no HB value.
                        await Start(Guid.Empty, -1, (Int32)eZeittyp.SonstigeArbeitszeit);

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error is reported only when source is itself a Page. Execution then falls
                // through and the method returns false.
                await ((source as Page)?.DisplayAlert("Fehler", ex.Message, Common.OK) ?? Task.CompletedTask);
            }

            return false;
        }

        public static async Task<Boolean> LogoutMitarbeiter(VisualElement source)
		{
            // The running entry is closed before the employee fields are cleared. The method
            // always returns true.
            await Stop();

            CurrentMitarbeiterID = Guid.Empty;
            LoginDateTime = DateTime.MinValue;
            return true;
		}

        public static async Task Start(Guid accountID, Int32 hb, Int32 key_Zeittyp)
        {
            await Stop();

            var sql =
                @"
INSERT INTO Log
(MitarbeiterID, Datum, Anfang, Ende, AccountID, HB, KEY_Zeittyp, Trace)
VALUES (@mitarbeiterID, @datum, @anfang, @ende, @accountID, @hb, @key_zeittyp, 'Start')
";

            // A negative HB and an empty account ID are stored as NULL rather than as their
            // sentinel values.
            object hb_param = hb < 0 ? null : (object)hb;
            object account_param = accountID == Guid.Empty ? null : (object)accountID;

            var now = DateTime.Now;
            // Ende is inserted as NULL, which marks the row as open; Stop and FixLog both select
            // rows by that condition.
            Database.Default.Execute(sql,
                Database.P("@mitarbeiterID", CurrentMitarbeiterID),
                Database.P("@datum", DateTime.Today),
                Database.P("@anfang", now),
                Database.P("@ende", null),
                Database.P("@accountID", account_param),
                Database.P("@hb", hb_param),
                Database.P("@key_zeittyp", key_Zeittyp));

            CurrentKey_Zeittyp = key_Zeittyp;
            
            // Keeps the same "now" that was written to Anfang, so that Stop can find this row by
            // its start time.
            StartDateTime = now;
        }

        public static DateTime Time(DateTime value)
        {
            // Keeps the time of day from value but takes year, month and day from Database.DBTIME.
            // For example, value 14:30:05 becomes DBTIME's date at 14:30:05.
            return new DateTime(Database.DBTIME.Year, Database.DBTIME.Month, Database.DBTIME.Day, value.Hour, value.Minute, value.Second);
        }

        public static async Task Stop()
        {
            var sql =
                @"
/* aktuell offene Stempelung beenden */
UPDATE Log
SET Ende=@ende, Trace='Stop'
WHERE Ende IS NULL
AND DATETIME(Anfang)=@anfang
";

            // The open row is matched by its start time rendered with SQL_DATE_TIME. If no row
            // matches, the UPDATE changes nothing, and the fields below are reset anyway.
            Database.Default.Execute(sql, Database.P("@ende", DateTime.Now), Database.P("@anfang", Common.SQL_DATE_TIME(StartDateTime)));

            CurrentKey_Zeittyp = -1;

            StartDateTime = DateTime.MinValue;

            await Task.Delay(0);
        }

        private static void AddTraceColumns()
        {
            try
            {
                // A null column list skips this step, and any exception is swallowed so that login
                // can continue.
                var columnList = Database.Default.TableInfo("Log");
                if (columnList != null)
                {
                    var hasTrace = false;
                    foreach (var c in columnList)
                    {
                        if (String.Equals(c, "Trace", StringComparison.CurrentCultureIgnoreCase))
                        {
                            hasTrace = true;
                        }
                    }

                    var sql = @"
ALTER TABLE Log ADD COLUMN Trace
";
                    if (!hasTrace) Database.Default.Execute(sql);
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message + "\r\n" + ex.StackTrace;
            }

            try
            {
                var columnList = Database.Default.TableInfo("Uebergabe");
                if (columnList != null)
                {
                    foreach (var c in columnList)
                    {
                        if (String.Equals(c, "Trace", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // This return ends the whole method; it can do so because nothing
                            // follows this block.
                            return;
                        }
                    }

                    var sql = @"
ALTER TABLE Uebergabe ADD COLUMN Trace
";
                    Database.Default.Execute(sql);
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message + "\r\n" + ex.StackTrace;
            }
        }

        public static async Task FixLog()
        {
            // First pass: each open row gets the start of the same employee's next entry as its
            // end. A row with no later entry gets NULL from the subquery and stays open.
            var sql =
                @"
/* nicht beendete Stempelungen mit dem Anfang der Folgestempelung beenden */
UPDATE Log
SET Ende=(
  SELECT Anfang
  FROM Log n
  WHERE MitarbeiterID=Log.MitarbeiterID
  AND Anfang>Log.Anfang
  ORDER BY Anfang ASC
  LIMIT 1
), Trace='FixEndeNull'
WHERE Ende IS NULL
";

            Database.Default.Execute(sql);

            try
            {
                // The heartbeat has the form "employee GUID|DateTime ticks", as written by Tick.
                // Any parse failure is swallowed and this pass is skipped.
                var tick = AppSettings.Get<String>("TICK", string.Empty);
                if (!string.IsNullOrEmpty(tick))
                {
                    var split = tick.Split('|');
                    if (split.Length > 0)
                    {
                        var mitarbeiterID = Guid.Parse(split[0]);

                        var ticks = long.Parse(split[1]);
                        var lastTick = new DateTime(ticks);

                        // Second pass: rows still open for that employee, such as a newest entry
                        // the first pass left open, end at the last heartbeat.
                        sql =
                            @"
/* noch verbleibende offene Stempelung mit dem letzten Lebenszeichen beenden */
UPDATE Log
SET Ende=@lastTick, Trace='LastTick'
WHERE Ende IS NULL
AND MitarbeiterID=@mitarbeiterID
";
                        Database.Default.Execute(sql, Database.P("@lastTick", lastTick), Database.P("@mitarbeiterID", mitarbeiterID));
                    }
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message + "\r\n" + ex.StackTrace;
            }

            // Third pass: an end earlier than its start, for example a heartbeat older than the
            // row's start, is set to the start, leaving a zero-length entry.
            sql =
                @"
/* negative Stempelungen verhindern */
UPDATE Log
SET Ende=Anfang, Trace='Ende<Anfang'
WHERE Ende<Anfang
";

            Database.Default.Execute(sql);

            // The heartbeat is cleared so it cannot close entries of the session that is about to
            // begin.
            UnTick();

            await Task.Delay(0);
        }

        public static async Task<String> GetPin(VisualElement source)
        {
            // Waits until ShowAsync completes before reading the entered PIN. The source argument
            // is not used.
            var pinPage = new PinPage();

            await pinPage.ShowAsync();

            return pinPage.PIN;
        }

        public static async Task<String> ShowSettings(VisualElement source)
        {
            // Shows the settings page and, once ShowAsync completes, returns its PIN property. The
            // source argument is not used.
            var settingsPage = new SettingsPage();

            await settingsPage.ShowAsync();

            return settingsPage.PIN;
        }

        public static async Task<List<String>> GetPatientTelList(Guid accountID)
        {
            var sql =
                @"
SELECT Tel1, Tel2, Mobil
FROM Patienten
WHERE AccountID=@accountID
";
            var item = await Database.Default.Item(sql, Database.P("@accountID", accountID));
            // Numbers are collected in the order Tel1, Tel2, Mobil. Null or empty ones are then
            // removed, so the list may be empty.
            var list = new List<String>() { nz.String(item, "Tel1") };
            var tel2 = nz.String(item, "Tel2"); list.Add(tel2);
            var mobil = nz.String(item, "Mobil"); list.Add(mobil);

            list.RemoveAll(String.IsNullOrEmpty);

            return list;
        }

        public static async Task<ReaderItem> GetMitarbeiterItem(Guid mitarbeiterID)
        {
            var sql =
                @"
SELECT *
FROM Mitarbeiter
WHERE MitarbeiterID=@mitarbeiterID
";
            return await Database.Default.Item(sql, Database.P("@mitarbeiterID", mitarbeiterID));
        }

        public static async Task<ReaderItem> GetPatientItem(Guid accountID)
        {
            var sql =
                @"
SELECT AccountID, Name1, Name2, Anrede, Sex, GebDat
FROM Patienten
WHERE AccountID=@accountID
";
            return await Database.Default.Item(sql, Database.P("@accountID", accountID));
        }

        public static void Shutdown()
        {
		}

        public static async Task Maps(VisualElement source, Guid accountID, Boolean navigate)
        {
            var sql =
@"
SELECT Strasse, PLZ, Ort
FROM Patienten
WHERE AccountID=@accountID
";
            var item = await Database.Default.Item(sql, Database.P("@accountID", accountID));
            await Maps(source, item, navigate);
        }

        public static async Task Maps(VisualElement source, ReaderItem item, Boolean navigate)
        {
            if (item == null)
                return;

            var strasse = nz.String(item, "Strasse");
            var plz = nz.String(item, "PLZ");
            var ort = nz.String(item, "Ort");

            // The address text is street, postal code and city joined by single spaces; missing
            // parts leave extra spaces behind.
            var destination = strasse + " " + plz + " " + ort;
            try
            {
                // navigate selects PlatformService.Navigate; otherwise PlatformService.Maps
                // receives the same address text.
                if (navigate)
                {
                    PlatformService.Navigate(destination);
                    return;
                }

                PlatformService.Maps(destination);
            }
            catch (Exception ex)
            {
                // An error is only reported when source sits under a Page; otherwise GetParent
                // returns null and nothing is shown.
                await (source.GetParent<Page>()?.DisplayAlert("Fehler", ex.Message, Common.OK) ?? Task.CompletedTask);
            }
        }

        public static void SetLandscape()
        {
            // Sends the LANDSCAPE payload under the ORIENTATION message, with the main page as
            // sender. What happens next is up to the subscribers.
            MessagingCenter.Send(Application.Current.MainPage, Common.ORIENTATION, Common.LANDSCAPE);
        }

        public static void SetDefaultOrientation()
        {
            // Sends a null payload under the same message instead of LANDSCAPE.
            MessagingCenter.Send(Application.Current.MainPage, Common.ORIENTATION, (String)null);
        }

        public static void Tick()
        {
            var now = DateTime.Now;
            // Throttling: after each write, calls within the next 5 seconds return without doing
            // anything.
            if (now < LastTick) return;

            var mitarbeiterID = Core.CurrentMitarbeiterID;
            // No heartbeat is saved while nobody is logged in, and in that case the throttle is
            // not advanced.
            if (mitarbeiterID != Guid.Empty)
            {
                var tick = string.Format("{0}|{1}", mitarbeiterID, now.Ticks);
                AppSettings.Set("TICK", tick);
                LastTick = now.AddSeconds(5);
            }
        }

        public static void UnTick()
        {
            AppSettings.Clear("TICK");
        }
    }
}
