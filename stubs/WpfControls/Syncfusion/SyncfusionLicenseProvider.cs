// Stand-in for Syncfusion.Licensing.SyncfusionLicenseProvider (Syncfusion.Licensing).
namespace Syncfusion.Licensing;

/// <summary>The stand-in grid carries no licence check, so no key is ever registered.</summary>
public static class SyncfusionLicenseProvider
{
    /// <summary>Registers no licence, whatever key it is given.</summary>
    public static void RegisterLicense(string licenseKey)
    {
        _ = licenseKey;
    }
}
