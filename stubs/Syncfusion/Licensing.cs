// Stands in for Syncfusion.Licensing: it can validate no key, so documents stay unlicensed.
namespace Syncfusion.Licensing
{
    public static class SyncfusionLicenseProvider
    {
        internal static string Key { get; private set; }

        // Only keeps the key; no key is accepted as valid.
        public static void RegisterLicense(string licenseKey) => Key = licenseKey;
    }
}
