/*
 * Drives the hub pages after login and checks what each opens. These are the lists of tour info,
 * customers, employees, doctors and tours, taking over a colleague's visits, the vehicle log and a
 * pause stamp. Checks read either the screen text or the phone's database after the last step.
 */
using CareTour.Data;
using Xunit;

namespace CareTour.Tests
{
    /// <summary>The hub's lists, substitution, vehicle log and other working time.</summary>
    public class HubTests
    {
        [Fact]
        public void ListsLeadToTheirDetails()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.Login(office, "Anna");

            // Tour info shows yesterday's handover entry with its date, time and author initials.
            phone.Tap("[Tour-Info]");
            Assert.Contains("Meier Kurt " + DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy") + " 07:00 (CD) | Blutdruck hoch", phone.Screen);
            phone.Tap("[Zurück]");

            phone.Tap("[Kunden]");
            phone.Tap("| Meier |");
            Assert.Contains("=== Herr Meier, Kurt", phone.Screen);
            phone.Tap("[Kontakte]");
            // Tapping the contact line asks for a number, and the answer is passed to the dialer.
            phone.Tap("in der Zeile");
            Assert.Contains("» Wählen: 030999", phone.Do("answer 030999"));
            phone.Do("back");
            phone.Do("back");

            phone.Tap("[Mitarbeiter]");
            // Tapping an employee shows that employee's recorded times for today as a message.
            Assert.Contains("! Meldung \"Erfasste Zeiten\": " + DateTime.Today.ToString("dd.MM.yyyy"), phone.Tap("| Anna |"));
            phone.Do("answer OK");
            phone.Do("back");

            phone.Tap("[Ärzte]");
            Assert.Contains("Dr. Huber Hans / Praxisweg 5 / 12345 Musterstadt", phone.Tap("Dr. Huber"));
            phone.Do("answer OK");
            phone.Do("back");
            // Two timers are running after these pages have been opened and closed.
            Assert.Contains("» Timer: 2 laufen", phone.Do("timers"));

            // Another employee's tour opens with its name and planned visits.
            phone.Tap("[Touren]");
            phone.Tap("Carl Dorn (CD)");
            Assert.Contains("=== T1 Früh Nord", phone.Screen);
            Assert.Contains("09:00 (20) | Schulz Erna", phone.Screen);
        }

        [Fact]
        public void SubstituteTakesOverAColleaguesVisits()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.Login(office, "Anna");
            phone.Tap("[Vertetung]");
            phone.Tap("| Carl |");
            // The colleague's visit is listed with an active checkmark before taking over.
            Assert.Contains("<ic_checkmark_active.png> | 09:00 (20) | Schulz Erna", phone.Screen);
            phone.Tap("[Vertreten]");
            phone.Tap("[Tourenpl.]");
            Assert.Contains("Schulz Erna", phone.Screen);
            // Taking over rewrites the visit's MitarbeiterID in the phone's tour plan to the
            // logged-in employee.
            Assert.Equal("00000000-0000-4000-8000-00000000000a",
                phone.Rows("SELECT MitarbeiterID FROM Tourenplan WHERE TourenplanID='00000000-0000-4000-8000-0000000000b2'").Single().String("MitarbeiterID"));
        }

        [Fact]
        public void VehicleLogSavesTheTripAndTheMileage()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.OpenVisit(office);
            // A visit is started before the vehicle log is opened.
            phone.Tap("[Start]");
            phone.Tap("[Zurück]");
            phone.Tap("[Fahrtenb.]");
            phone.Tap("[Fahrzeug wählen...]");
            phone.Do("answer B-CT 100");
            // Element numbers are offsets from the Endwert label: tapping +3 makes a field show
            // 12001, and +2 is the end mileage input.
            Assert.Contains("Eingabe \"\": 12001", phone.Do($"tap {phone.Find("Endwert") + 3}"));
            phone.Do($"type {phone.Find("Endwert") + 2} 12042");
            phone.Tap("[OK]");
            phone.Tap("[Fahrtenb.]");
            phone.Do($"type {phone.Find("Endwert") + 2} 12050");
            phone.Tap("[OK]");

            var trips = phone.Rows("SELECT * FROM Fahrtenbuch ORDER BY kmVon");
            // The first trip runs 12000 to 12042 and the second starts where the first ended,
            // 12042 to 12050; both are stored with type D.
            Assert.Equal(new[] { (12000.0, 12042.0, "D"), (12042.0, 12050.0, "D") }, trips.Select(t => (t.Double("kmVon"), t.Double("kmBis"), t.String("Typ"))));
            // The vehicle's mileage ends at the last trip's end.
            Assert.Equal(12050.0, phone.Rows("SELECT kmStand FROM Fahrzeuge").Single().Double("kmStand"));
        }

        [Fact]
        public void PauseIsStampedAndStoppedWithARemark()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.Login(office, "Anna");
            phone.Tap("[Sonstige]");
            phone.Tap("[Pause]");
            // While the pause runs, its button is shown as off.
            Assert.Contains("[Pause] (aus)", phone.Screen);
            phone.Tap("[Bemerkung]");
            phone.Tap("[Vorl.]");
            phone.Do("answer Tanken");
            phone.Tap("[Speichern]");
            phone.Tap("[Stopp]");

            // Single fails if the pause left more than one stamp of this type; Ende is filled once
            // stopped.
            var pause = phone.Rows("SELECT * FROM Log WHERE KEY_Zeittyp=7").Single();
            Assert.Equal("Tanken", pause.String("Bemerkung"));
            Assert.NotEqual("", pause.String("Ende"));
        }
    }
}
