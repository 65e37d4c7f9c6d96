/*
 * Drives a simulated handset against an office server to check QR-based sync setup. It opens the
 * QR scanner from the sync screen, checks that going back shows the manual server form, then scans
 * a generated code whose URL carries host, port and, after '#', the PIN. After a successful sync
 * it checks that the settings page shows the scanned host and port, and that a switch turned on
 * there is still on after OK and reopening. QrImage writes the code as a PNG file and returns the
 * path that the scan command reads.
 */
using System.Runtime.InteropServices;
using SkiaSharp;
using Xunit;
using ZXing;

namespace CareTour.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ScannedQrCodeSetsServerPortAndPinAndSettingsAreKept()
        {
            using var office = new Office();
            using var phone = new Handset(office);
            phone.Tap("[Sync]");
            phone.Tap("[QR]");
            // Leaving the scanner must return to the manual entry form, which shows the server
            // name field.
            Assert.Contains("Servername", phone.Do("back"));
            phone.Tap("[QR]");
            Assert.Contains("Kamera (scannt)", phone.Screen);
            // The PIN goes in the URL fragment after '#', next to the host and the office's actual
            // port.
            phone.Do("scan " + QrImage($"https://localhost:{office.Port}/CareTourSync/#{Office.Pin}"));
            phone.Wait("Sync erfolgreich abgeschlossen");
            phone.Do("back");

            phone.Tap("[Einstellungen]");
            Assert.Contains("Eingabe \"\": localhost", phone.Screen);
            Assert.Contains($"Eingabe \"\": {office.Port}", phone.Screen);
            phone.Tap("Schalter: aus");
            phone.Tap("[OK]");
            phone.Tap("[Einstellungen]");
            Assert.Contains("Schalter: an", phone.Screen);
        }

        static string QrImage(string text)
        {
            var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = { Width = 240, Height = 240 } };
            var pixels = writer.Write(text);
            using var bitmap = new SKBitmap(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            // The writer's raw bytes are copied straight into the bitmap's pixel memory, so its
            // 32-bit layout must match the bitmap's.
            Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            // A fresh temp subdirectory per call keeps parallel tests from overwriting each
            // other's image.
            var path = Path.Combine(Directory.CreateTempSubdirectory("qr").FullName, "code.png");
            // The using block closes the file before the path is returned, so the scan reads a
            // complete PNG.
            using (var file = File.Create(path))
                bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            return path;
        }
    }
}
