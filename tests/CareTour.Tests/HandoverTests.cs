/*
 * Checks the handover book with automatic syncing switched on. A note written by the office
 * reaches the phone, and a note composed on the phone from a template and dictated text is queued
 * and sent, after which the queue is empty. Poll retries a query until it returns rows or a
 * deadline passes, because the transfers run in the background.
 */
using CareTour.Data;
using Xunit;

namespace CareTour.Tests
{
    public class HandoverTests
    {
        [Fact]
        public void NoteWithTemplateAndSpeechIsQueuedAndAutoSyncSendsItAndFetchesNews()
        {
            using var office = new Office().Seed();
            using var phone = new Handset(office);
            phone.FirstSync(office);
            phone.Do("back");
            phone.Tap("[Einstellungen]");
            // Nothing later taps the sync button, so every transfer below depends on the switch
            // turned on here.
            phone.Tap("Schalter: aus");
            phone.Tap("[OK]");
            // Both parameters bind by position; the repeated @now is one SQLite parameter, so the
            // second argument fills both places.
            office.Sql("INSERT INTO Uebergabe (UebergabeID, AccountID, MitarbeiterID, Datum, Notizen, LastUpdate) VALUES (@id, '00000000-0000-4000-8000-0000000000a1', '00000000-0000-4000-8000-00000000000c', @now, 'Rezept liegt bereit', @now)",
                Guid.NewGuid(), DateTime.Now);
            Assert.Single(Poll(() => phone.Rows("SELECT 1 FROM Uebergabe WHERE Notizen='Rezept liegt bereit'"), 40));
            phone.Tap("| Anna |");
            phone.Tap("[Tourenpl.]");
            phone.Tap("Meier Kurt");
            phone.Tap("[Ü-Buch]");
            Assert.Contains("(CD) | Blutdruck hoch", phone.Screen);
            phone.Tap("[Neu]");
            phone.Tap("[Vorl.]");
            phone.Do("answer Patient schläft");
            phone.Tap("Symbol white_speak");
            // The dictated text is appended after the template text with a space.
            phone.Do("say und atmet ruhig");
            phone.Tap("[Speichern]");
            Assert.Contains("(AB) | Patient schläft und atmet ruhig", phone.Screen);
            // The queue entry's ItemID is the note's key, used to find the note in the office
            // database.
            var queued = phone.Rows("SELECT ItemID FROM Queue WHERE TableName='Uebergabe'").Single().String("ItemID");

            Assert.Equal("Patient schläft und atmet ruhig", Poll(() => office.Rows("SELECT Notizen FROM Uebergabe WHERE UebergabeID=@id", queued), 60).Single().String("Notizen"));

            phone.Tap("[Zurück]");
            phone.Tap("[Ü-Buch]");
            Assert.Contains("(CD) | Rezept liegt bereit", phone.Screen);
            Assert.Empty(phone.Rows("SELECT * FROM Queue"));
        }

        /// <summary>The rows once there are any, or none after the given seconds.</summary>
        static List<ReaderItem> Poll(Func<List<ReaderItem>> rows, int seconds)
        {
            // At least one query runs even with zero seconds; on timeout the last, empty result is
            // returned, so the caller's Single fails there.
            var until = DateTime.Now.AddSeconds(seconds);
            List<ReaderItem> found;
            // Retries every half second while nothing is found and time remains.
            while ((found = rows()).Count == 0 && DateTime.Now < until)
                Thread.Sleep(500);
            return found;
        }
    }
}
