/*
 * Covers two sync paths. With manually entered host and port and a wrong PIN, the sync must fail
 * and show the server's rejection text. After a seeded first sync, a visit is started, the service
 * LK01 is tapped, the existing signature is cleared and redrawn, and the visit is stopped. The
 * next sync must leave the office with exactly one log row, the new signature points and one
 * finished service.
 */
using CareTour.Data;
using Xunit;

namespace CareTour.Tests
{
    public class SyncTests
    {
        [Fact]
        public void WrongPinFailsWithTheServersMessage()
        {
            using var office = new Office();
            using var phone = new Handset(office);
            phone.Tap("[Sync]");
            phone.Type("Eingabe \"\":", "localhost");
            // The port field is found by its shown text and filled with the office's real port.
            phone.Type(": 7834", office.Port.ToString());
            phone.EnterPin("9999");
            phone.Wait("Sync fehlerhaft abgeschlossen");
            Assert.Contains("Anmeldung abgelehnt, PIN falsch", phone.Screen);
        }

        [Fact]
        public void LaterSyncUploadsWhatWasRecordedAndAReSignedSignature()
        {
            using var office = new Office().Seed();
            // The signature is stored as already known to the server (Neu=0), so re-signing must
            // update this row rather than add one.
            office.Sql(@"INSERT INTO Unterschrift (UnterschriftID, AccountID, Datum, HB, PunkteJSON, LastUpdate, Neu)
VALUES ('00000000-0000-4000-8000-0000000000e9', '00000000-0000-4000-8000-0000000000a1', @datum, 1, '[{""X"":1.0,""Y"":1.0}]', @datum, 0)",
                Database.P("@datum", DateTime.Today));
            using var phone = new Handset(office);
            phone.OpenVisit(office);
            phone.Tap("[Start]");
            phone.Tap("LK01");
            phone.Tap("[Zurück]");
            phone.Tap("[Unterschr.]");
            // The seeded one-point signature is shown, which shows that it came down with the
            // sync.
            Assert.Contains("Unterschriftfeld: 1 Striche, 1 Punkte (aus)", phone.Screen);
            // Clearing first leaves only the two newly drawn points in the upload.
            phone.Tap("[Löschen]");
            phone.Do("sign 5,5 20,20");
            phone.Tap("[OK]");
            phone.Tap("[Stopp]");
            // Three backs return to the start page, where the sync button is.
            phone.Do("back");
            phone.Do("back");
            phone.Do("back");
            phone.Tap("[Sync]");
            phone.Wait("Sync erfolgreich abgeschlossen");

            // Single fails on zero rows or on more than one row, so the upload must not duplicate
            // the log entry.
            var log = office.Rows("SELECT * FROM Log WHERE HB=1").Single();
            Assert.Equal(("00000000-0000-4000-8000-00000000000a", 3), (log.String("MitarbeiterID"), log.Int("KEY_Zeittyp")));
            // A single Unterschrift row holding only the new points proves that the signature was
            // overwritten.
            Assert.Equal("[{\"X\":5.0,\"Y\":5.0},{\"X\":20.0,\"Y\":20.0}]", office.Rows("SELECT PunkteJSON FROM Unterschrift").Single().String("PunkteJSON"));
            Assert.Equal(1, office.Rows("SELECT COUNT(*) AS n FROM Leistungen WHERE Fertig=1 AND Neu=0").Single().Int("n"));
        }
    }
}
