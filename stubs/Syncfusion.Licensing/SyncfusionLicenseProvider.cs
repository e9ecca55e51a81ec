// Stand-in for the control vendor's licence registration (Syncfusion.Licensing): the key is taken and nothing is checked.
namespace Syncfusion.Licensing
{
    /// <summary>
    /// Licence registration of the chart and calendar controls.
    /// </summary>
    public static class SyncfusionLicenseProvider
    {
        /// <summary>
        /// Takes the licence key and does nothing with it.
        /// </summary>
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
