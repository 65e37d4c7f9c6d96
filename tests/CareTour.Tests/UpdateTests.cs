/*
 * Checks the update path. A first build file in the office data directory must not produce an
 * update button after the first sync. Once a file named with a higher build is added, the next
 * sync must show the button. The downloaded update.apk must match that file byte for byte, and
 * tapping the button must reach the installer.
 */
using Xunit;

namespace CareTour.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void NewerVersionIsDownloadedVerifiedAndHandedToTheInstaller()
        {
            using var office = new Office();
            File.WriteAllText(Path.Combine(office.DataDir, "caretour-3.2.0.99.apk"), "old");
            using var phone = new Handset(office);
            phone.FirstSync(office);
            Assert.DoesNotContain("[UPDATE]", phone.Screen);

            // Each byte is i*7 truncated to a byte; for example i=40 gives 280, stored as 24.
            var update = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(office.DataDir, "caretour-3.2.0.110.apk"), update);
            phone.Do("back");
            phone.Tap("[Sync]");
            phone.Wait("Sync erfolgreich abgeschlossen");
            Assert.Contains("[UPDATE]", phone.Screen);
            // The byte-for-byte comparison shows that the 5000 bytes arrived whole and unchanged.
            Assert.Equal(update, File.ReadAllBytes(Path.Combine(phone.DataDir, "update.apk")));
            Assert.Contains("» Installation: ", phone.Tap("[UPDATE]"));
        }
    }
}
