// Stand-in for the package ZXing.Net.Mobile.Forms, which no registry here serves. The camera is a
// device: while IsScanning, the view takes an image file (Scan), reads its pixels with SkiaSharp
// and decodes them with ZXing.Net, limited to Options.PossibleFormats.
using System.Collections.Generic;
using SkiaSharp;
using Xamarin.Forms;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public static MobileBarcodeScanningOptions Default => new MobileBarcodeScanningOptions();

        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        public ZXing.Mobile.MobileBarcodeScanningOptions Options { get; set; } = ZXing.Mobile.MobileBarcodeScanningOptions.Default;

        public bool IsScanning { get; set; }

        /// <summary>
        /// Shows the image to the camera; raises OnScanResult and returns true when a code is found.
        /// </summary>
        public bool Scan(string imageFile)
        {
            if (!IsScanning)
                return false;

            using (var decoded = SKBitmap.Decode(imageFile))
            {
                if (decoded == null)
                    return false;
                using (var bitmap = decoded.Copy(SKColorType.Bgra8888))
                {
                    var source = new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
                    var reader = new BarcodeReaderGeneric();
                    if (Options.PossibleFormats.Count > 0)
                        reader.Options.PossibleFormats = Options.PossibleFormats;
                    reader.Options.TryHarder = true;
                    var result = reader.Decode(source);
                    if (result == null)
                        return false;
                    OnScanResult?.Invoke(result);
                    return true;
                }
            }
        }
    }
}
