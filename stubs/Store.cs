// Stand-in for the app store's licence (Windows.ApplicationModel.Store). It answers unpaid:
// IsActive is false, and only a test's own call (the internal setter) may change that.
namespace Windows.ApplicationModel.Store
{
    public sealed class LicenseInformation
    {
        public bool IsActive { get; internal set; }
    }

    public static class CurrentApp
    {
        private static readonly LicenseInformation license = new LicenseInformation();

        public static LicenseInformation LicenseInformation
        {
            get { return license; }
        }
    }
}
