// Stand-in for ZXing.Net.Mobile.Forms (not served by the registry). The camera is a device and is
// not rebuilt: a picture handed in by the host stands for a camera frame, and ZXing.Net decodes it
// with the view's options.
using System.Collections.Generic;
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public bool? AutoRotate { get; set; }
        public List<BarcodeFormat> PossibleFormats { get; set; }
        public bool? TryHarder { get; set; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerView : View
    {
        public delegate void ScanResultDelegate(Result result);
        public event ScanResultDelegate OnScanResult;

        private bool isScanning;

        /// <summary>
        /// The camera running; starting it starts the analysis of its frames too.
        /// </summary>
        public bool IsScanning
        {
            get { return isScanning; }
            set
            {
                isScanning = value;
                if (value)
                    IsAnalyzing = true;
            }
        }
        public bool IsAnalyzing { get; set; } = true;
        public MobileBarcodeScanningOptions Options { get; set; } = new MobileBarcodeScanningOptions();

        /// <summary>
        /// Decodes one RGBA frame; a code found while scanning and analysing is reported.
        /// </summary>
        public void ScanFrame(byte[] rgba, int width, int height)
        {
            if (!IsScanning || !IsAnalyzing)
                return;
            var reader = new BarcodeReaderGeneric { AutoRotate = Options.AutoRotate ?? false };
            reader.Options.PossibleFormats = Options.PossibleFormats;
            reader.Options.TryHarder = Options.TryHarder ?? false;
            Result result = reader.Decode(new RGBLuminanceSource(rgba, width, height, RGBLuminanceSource.BitmapFormat.RGBA32));
            if (result != null)
                OnScanResult?.Invoke(result);
        }
    }
}
