/*
 * Each test drives one job of the phone app end to end against the running server. The jobs are
 * logging in and out with the time stamps this writes, browsing the tour plan by day, and working
 * through a visit. The first test also restarts the app on the same data folder to check how a
 * stamp left open is handled. The constants hold employee ids from the seeded data and are
 * compared with the MitarbeiterID of log rows.
 */
using CareTour.Data;
using Xunit;

namespace CareTour.Tests
{
    /// <summary>
    /// One test a job, each driving the app on the phone stand-in against the office stand-in.
    /// </summary>
    public class JobTests
    {
        const string Anna = "00000000-0000-4000-8000-00000000000a";
        const string Carl = "00000000-0000-4000-8000-00000000000c";

        [Fact]
        public void LoginWithAndWithoutPinOpensAStampAndLogoutClosesIt()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.FirstSync(office);
            phone.Do("back");

            phone.Tap("| Carl |");
            Assert.Contains("PIN eingeben", phone.Screen);
            // A wrong PIN returns to the start list without logging in.
            phone.EnterPin("1111");
            Assert.Contains("| Anna |", phone.Screen);

            phone.Tap("| Carl |");
            phone.EnterPin("4711");
            Assert.Contains("=== Carl, Dorn (CD)", phone.Screen);
            // Logging out from this page closes the employee's stamp, traced Stop.
            phone.Tap("[Abmelden]");
            Assert.Contains("| Anna |", phone.Screen);

            phone.Tap("| Anna |");
            // Waiting until the running timer shows one second keeps the stamp open for at least
            // that long before the app quits.
            phone.Wait("00:00:01");

            // Disposing sends quit while the stamp is still open; the second Handset reuses the
            // phone's data folder, and the later using-disposal of phone does nothing because the
            // process has ended.
            phone.Dispose();
            using var db = new Handset(office, phone.DataDir);
            var log = Log(db);
            // Restarting alone leaves both rows as they were: one closed, one open.
            Assert.Equal(2, log.Count);
            Assert.Equal((Carl, "Stop", 18), (log[0].String("MitarbeiterID"), log[0].String("Trace"), log[0].Int("KEY_Zeittyp")));
            // Ende and Anfang are compared as text, which orders correctly for the year-first form
            // they are stored in.
            Assert.True(log[0].String("Ende").CompareTo(log[0].String("Anfang")) >= 0);
            Assert.Equal((Anna, "Start"), (log[1].String("MitarbeiterID"), log[1].String("Trace")));

            // The stamp left open when the app ended is closed at the next login.
            db.Tap("| Carl |");
            db.EnterPin("4711");
            Assert.NotEqual("", Log(db)[1].String("Ende"));
        }

        /// <summary>
        /// Ordered by start so index 0 is the earlier stamp.
        /// </summary>
        static List<Data.ReaderItem> Log(Handset phone) => phone.Rows("SELECT * FROM Log ORDER BY Anfang");

        [Fact]
        public void TourPlanShowsTheDayAndItsNeighboursAndOpensAVisit()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.Login(office, "Anna");
            phone.Tap("[Tourenpl.]");
            // The plan opens on today.
            Assert.Contains($"Tourenplan {DateTime.Today:dd.MM.yyyy}", phone.Screen);
            Assert.Contains("08:00 (30) S1 | Schlüssel beim Nachbarn | Meier Kurt", phone.Screen);
            // Gestern and Morgen step one day each: two Morgen from yesterday land on tomorrow,
            // and one Gestern then returns to today.
            phone.Tap("[Gestern]");
            Assert.Contains("10:00 (15) | Schulz Erna", phone.Screen);
            phone.Tap("[Morgen]");
            phone.Tap("[Morgen]");
            Assert.Contains("11:00 (25) S1 | Meier Kurt", phone.Screen);
            phone.Tap("[Gestern]");
            // Tapping the row opens the visit page with the visit's button.
            phone.Tap("Zeile: <");
            Assert.Contains("=== Herr Meier, Kurt", phone.Screen);
            Assert.Contains("[HB 1 08:00 (30, AB)]", phone.Screen);
        }
    

        [Fact]
        public void VisitIsStampedWithServicesRemarkAndSignature()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.OpenVisit(office);
            // Tapping the phone number hands it to the dialer.
            Assert.Contains("» Wählen: 030111", phone.Tap("030111"));
            phone.Tap("Bild ic_more_vert_black");
            Assert.Contains("» Karte: Hauptstr. 1 12345 Musterstadt", phone.Do("answer Karte anzeigen"));
            Assert.Contains("Insulin prüfen / Hund im Haus", phone.Tap("[Notizen]"));
            phone.Do("answer OK");

            phone.Tap("[Start]");
            phone.Tap("[Alle]");
            // Counts occurrences by splitting: n marks give n + 1 parts, so two services start out
            // checked.
            Assert.Equal(2, phone.Screen.Split("ic_checkmark_active").Length - 1);
            // Tapping the service clears its mark, so it ends with Fertig 0; the element after
            // LK02's label opens its quantity, raised by one to 2.
            phone.Tap("LK01");
            phone.Do($"tap {phone.Find("LK02") + 1}");
            phone.Tap("[+]");
            phone.Tap("[OK]");
            Assert.Contains("LK02 2.0", phone.Screen);
            // A service added from the catalogue is stored checked.
            phone.Tap("[Hinzu]");
            phone.Tap("Hauswirtschaft");
            phone.Tap("Einkaufen");
            phone.Tap("[OK]");
            phone.Tap("[Zurück]");
            Assert.Contains("» Timer: 3 laufen", phone.Do("timers"));

            phone.Tap("[Bemerkung]");
            phone.Tap("[Vorl.]");
            phone.Do("answer Stau");
            phone.Tap("[Speichern]");
            phone.Tap("[Unterschr.]");
            // Leaving the signature page without signing stores nothing.
            phone.Tap("[Zurück]");
            Assert.Empty(phone.Rows("SELECT * FROM Unterschrift"));
            phone.Tap("[Unterschr.]");
            // The three points become the stored points JSON, written as doubles.
            phone.Do("sign 10,10 50,60 90,20");
            phone.Tap("[OK]");
            phone.Tap("[Stopp]");

            var log = phone.Rows("SELECT * FROM Log WHERE HB=1").Single();
            Assert.Equal(("00000000-0000-4000-8000-0000000000a1", 3, "Stau"), (log.String("AccountID"), log.Int("KEY_Zeittyp"), log.String("Bemerkung")));
            Assert.NotEqual("", log.String("Ende"));
            // Concatenated keys sort the rows, so the expected list has a fixed order.
            var services = phone.Rows("SELECT KEY_AV || KEY_AL AS Key, Anzahl, Fertig FROM Leistungen ORDER BY Key");
            Assert.Equal(new[] { "HW15 1 1", "LK01 1 0", "LK02 2 1" }, services.Select(l => $"{l.String("Key")} {l.Double("Anzahl")} {l.Int("Fertig")}"));
            var signature = phone.Rows("SELECT * FROM Unterschrift").Single();
            Assert.Equal("[{\"X\":10.0,\"Y\":10.0},{\"X\":50.0,\"Y\":60.0},{\"X\":90.0,\"Y\":20.0}]", signature.String("PunkteJSON"));
            // The image is stored as Base64; only its first four decoded bytes are compared.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Convert.FromBase64String(signature.String("BildBASE64")).Take(4));
        }
    }
}
