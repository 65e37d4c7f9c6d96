/*
 * Seeds two employees directly into the office database and shows that the start page has nothing
 * until the first sync, then lists each employee as first name and last name with initials in
 * parentheses. It then checks that search narrows the list and that a second tap on search
 * restores it. It also checks that the About dialog shows today's date as the last sync and that
 * the news page opens.
 */
using Xunit;

namespace CareTour.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartPageListsEmployeesAfterFirstSyncAndSearchFilters()
        {
            using var office = new Office();
            // The two new Guids bind to @a and @b in order, one per employee row.
            office.Sql("INSERT INTO Mitarbeiter (MitarbeiterID, Name1, Name2, Kuerzel, Sex) VALUES (@a, 'Anna', 'Berger', 'AB', 'W'), (@b, 'Carl', 'Dorn', 'CD', 'M')",
                Guid.NewGuid(), Guid.NewGuid());
            using var phone = new Handset(office);
            Assert.Contains("Keine Daten geladen", phone.Screen);

            phone.FirstSync(office);
            phone.Do("back");
            Assert.Contains("| Anna | Berger (AB)", phone.Screen);
            Assert.Contains("| Carl | Dorn (CD)", phone.Screen);

            phone.Tap("[Suchen]");
            phone.Type("Suche \"", "Carl");
            Assert.DoesNotContain("Anna", phone.Screen);
            Assert.Contains("Carl", phone.Screen);
            // Tap returns the resulting screen, so this asserts that closing search brings the
            // hidden employee back.
            Assert.Contains("Anna", phone.Tap("[Suchen]"));

            phone.Tap("[Über...]");
            // The date is formatted day, month and four-digit year with dots.
            Assert.Contains("Letzter Sync: " + DateTime.Today.ToString("dd.MM.yyyy"), phone.Screen);
            // The dialog is answered so the next tap reaches the start page.
            phone.Do("answer OK");
            phone.Tap("[Neues...]");
            Assert.Contains("neu: Zeitung", phone.Screen);
        }
    }
}
