/*
 * Drives the care-documentation form and the external forms app through the phone app against the
 * running sync server. The first test seeds two stored forms into the office database before the
 * phone's first sync. It edits and saves one, syncs it back, and reads both databases to check the
 * stored fields and the cleared new flag. It then reopens the form by another route to check the
 * saved values and the carousel order. The second test checks the request handed to the external
 * forms app and that its answer is shown once per call.
 */
using CareTour.Data;
using Xunit;

namespace CareTour.Tests
{
    public class CareDocumentationTests
    {
        [Fact]
        public void FormIsSavedListedSentToTheOfficeAndFetchedBackAsNotNew()
        {
            using var office = new Office().Seed();
            // These rows must exist before OpenVisit, whose first sync copies them to the phone;
            // the older one carries a text value so it can be told apart later in the carousel.
            office.Sql("INSERT INTO Pflegeprozess (ProzessID, AccountID, Kennung, Datum, fields) VALUES ('00000000-0000-4000-8000-0000000000f1', '00000000-0000-4000-8000-0000000000a1', '1303', @datum, '{}')", Database.P("@datum", DateTime.Today));
            office.Sql("INSERT INTO Pflegeprozess (ProzessID, AccountID, Kennung, Datum, fields) VALUES ('00000000-0000-4000-8000-0000000000f2', '00000000-0000-4000-8000-0000000000a1', '1303.1', @datum, '{\"Txt101\":\"Flur\"}')", Database.P("@datum", DateTime.Today.AddDays(-1)));
            using var phone = new Handset(office);
            phone.OpenVisit(office);
            phone.Tap("[Pflegedoku]");
            phone.Tap("Sturzereignisprotokoll (2)");
            Assert.Contains("Karussell 1/2", phone.Screen);
            phone.Tap("[ ] ja");
            Assert.Contains("Zeit: 07:45", phone.Do($"time {phone.Find("Zeit: ...")} 07:45"));
            // Find gives the number of the label's line, so +1 addresses the input element that
            // follows it; +4 below reaches a later input in the same block, which arrives as a
            // different field.
            phone.Do($"type {phone.Find("Patient aufgefunden - wo?") + 1} Bad");
            phone.Do($"type {phone.Find("Körperteil") + 1} Knie");
            phone.Do($"type {phone.Find("Körperteil") + 4} Hüfte");
            phone.Tap("[Speichern]");
            Assert.Contains("1303 | Sturzereignisprotokoll (2)", phone.Screen);
            // Four back commands return to the start page, where the sync button sits.
            phone.Do("back");
            phone.Do("back");
            phone.Do("back");
            phone.Do("back");
            phone.Tap("[Sync]");
            phone.Wait("Sync erfolgreich abgeschlossen");

            // Single also shows the edit updated the existing record rather than adding a second
            // one with the same Kennung.
            var sent = PflegeProzess.Load(office.Rows("SELECT * FROM Pflegeprozess WHERE Kennung='1303'").Single());
            // The ticked box arrives as true and the untouched date field as null.
            Assert.Equal(("1303", "Bad", true, null), (sent.Kennung, sent.fields["Txt101"], sent.fields["Chk1001"], sent.fields["Date4111"]));
            Assert.Equal(("Knie", "Hüfte"), (sent.fields["Txt128"], sent.fields["Txt137"]));
            // The phone clears the record's Neu flag once the sync has sent it.
            Assert.Equal(0, phone.Rows("SELECT Neu FROM Pflegeprozess WHERE Kennung='1303'").Single().Int("Neu"));

            phone.Do("back");
            phone.Tap("| Anna |");
            phone.Tap("[Kunden]");
            phone.Tap("| Meier |");
            phone.Tap("[Pflegedoku]");
            phone.Tap("Sturzereignisprotokoll (2)");
            Assert.Contains("Eingabe \"\": Bad", phone.Screen);
            Assert.Contains("[x] ja", phone.Screen);
            // A new form becomes the first carousel page, so the saved forms move to pages 2 and
            // 3, newest first.
            phone.Tap("[Neu]");
            Assert.Contains("Karussell 1/3", phone.Screen);
            Assert.DoesNotContain("Bad", phone.Screen);
            Assert.Contains("Karussell 2/3", phone.Do($"swipe {phone.Find("Karussell")} left"));
            Assert.Contains("Eingabe \"\": Bad", phone.Screen);
            Assert.Contains("Eingabe \"\": Flur", phone.Do($"swipe {phone.Find("Karussell")} left"));
        }

        [Fact]
        public void ExternalFormsAppIsOfferedAndItsAnswerShown()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.OpenVisit(office);
            // The forms button must be enabled, not marked off.
            Assert.DoesNotContain("[Formulare] (aus)", phone.Screen);
            phone.Tap("[Formulare]");
            // The request is the serialized tuple the phone passes to the forms app; the same text
            // comes back as the message body.
            var request = "{\"Item1\":\"00000000-0000-4000-8000-0000000000a1\",\"Item2\":\"00000000-0000-4000-8000-00000000000a\",\"Item3\":\"1202\",\"Item4\":\"[]\"}";
            Assert.Contains("» Formular-App: " + request, phone.Screen);
            Assert.Contains("! Meldung \"result from external call\": " + request, phone.Screen);
            phone.Do("answer OK");
            phone.Do("back");
            phone.Tap("Meier Kurt");
            // Assert.Single with a predicate demands exactly one matching line on the second
            // call's screen, so results do not pile up across calls.
            Assert.Single(phone.Tap("[Formulare]").Split('\n'), l => l.Contains("result from external call"));
        }
    }
}
