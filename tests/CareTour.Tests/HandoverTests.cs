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
            phone.Tap("Schalter: aus");
            phone.Tap("[OK]");
            office.Sql("INSERT INTO Uebergabe (UebergabeID, AccountID, MitarbeiterID, Datum, Notizen, LastUpdate) VALUES (@id, '00000000-0000-4000-8000-0000000000a1', '00000000-0000-4000-8000-00000000000c', @now, 'Rezept liegt bereit', @now)",
                Guid.NewGuid(), DateTime.Now);
            for (var until = DateTime.Now.AddSeconds(40); phone.Rows("SELECT 1 FROM Uebergabe WHERE Notizen='Rezept liegt bereit'").Count == 0 && DateTime.Now < until;)
                Thread.Sleep(500);
            Assert.Single(phone.Rows("SELECT 1 FROM Uebergabe WHERE Notizen='Rezept liegt bereit'"));
            phone.Tap("| Anna |");
            phone.Tap("[Tourenpl.]");
            phone.Tap("Meier Kurt");
            phone.Tap("[Ü-Buch]");
            Assert.Contains("(CD) | Blutdruck hoch", phone.Screen);
            phone.Tap("[Neu]");
            phone.Tap("[Vorl.]");
            phone.Do("answer Patient schläft");
            phone.Tap("Symbol white_speak");
            phone.Do("say und atmet ruhig");
            phone.Tap("[Speichern]");
            Assert.Contains("(AB) | Patient schläft und atmet ruhig", phone.Screen);
            var queued = phone.Rows("SELECT ItemID FROM Queue WHERE TableName='Uebergabe'").Single().String("ItemID");

            for (var until = DateTime.Now.AddSeconds(60); office.Rows("SELECT 1 FROM Uebergabe WHERE UebergabeID=@id", queued).Count == 0 && DateTime.Now < until;)
                Thread.Sleep(500);
            Assert.Equal("Patient schläft und atmet ruhig", office.Rows("SELECT Notizen FROM Uebergabe WHERE UebergabeID=@id", queued).Single().String("Notizen"));

            phone.Tap("[Zurück]");
            phone.Tap("[Ü-Buch]");
            Assert.Contains("(CD) | Rezept liegt bereit", phone.Screen);
            Assert.Empty(phone.Rows("SELECT * FROM Queue"));
        }
    }
}
