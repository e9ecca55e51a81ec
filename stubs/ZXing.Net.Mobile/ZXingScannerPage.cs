// Stand-in for the camera barcode scanner page (ZXing.Net.Mobile, namespace ZXing.Net.Mobile.Forms): no camera;
// the text screen's scan command hands it a core ZXing.Result.
using Xamarin.Forms;
using ZXing.Mobile;

namespace ZXing.Net.Mobile.Forms
{
    /// <summary>
    /// A page that reports each barcode it reads through OnScanResult while scanning.
    /// </summary>
    public class ZXingScannerPage : ContentPage
    {
        public delegate void ScanResultDelegate(Result result);

        public event ScanResultDelegate OnScanResult;

        readonly MobileBarcodeScanningOptions options;

        public ZXingScannerPage(MobileBarcodeScanningOptions options = null)
        {
            this.options = options ?? new MobileBarcodeScanningOptions();
        }

        /// <summary>
        /// True while the camera looks for codes; it starts with the page.
        /// </summary>
        public bool IsScanning { get; set; } = true;

        /// <summary>
        /// Stand-in for the camera reading a code: reported only while scanning and when its format is one
        /// the options accept.
        /// </summary>
        public void RaiseScanResult(Result r)
        {
            if (!IsScanning || (options.PossibleFormats != null && options.PossibleFormats.Count > 0 && !options.PossibleFormats.Contains(r.BarcodeFormat)))
                return;
            OnScanResult?.Invoke(r);
        }
    }
}
