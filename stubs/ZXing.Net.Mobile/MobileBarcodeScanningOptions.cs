// Stand-in for the camera barcode scanner's options (ZXing.Net.Mobile, namespace ZXing.Mobile).
using System.Collections.Generic;
using ZXing;

namespace ZXing.Mobile
{
    /// <summary>
    /// How the scanner looks for codes; only PossibleFormats changes what the stand-in reports.
    /// </summary>
    public class MobileBarcodeScanningOptions
    {
        public bool? AutoRotate { get; set; }
        public bool? TryHarder { get; set; }
        public int DelayBetweenContinuousScans { get; set; }
        /// <summary>
        /// The formats the scanner reports; empty means every format.
        /// </summary>
        public List<BarcodeFormat> PossibleFormats { get; set; } = new List<BarcodeFormat>();
    }
}
