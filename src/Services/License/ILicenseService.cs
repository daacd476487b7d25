namespace Solraro.App.Services.License;

/// <summary>
/// Numeric values are explicit, so they stay stable if the enum is stored or compared as an
/// integer.
/// </summary>
public enum LicenseStatus
{
    Valid = 0,
    Missing = 1,
    Invalid = 2,
    RevokedOrExpired = 3,
    OfflineGraceExpired = 4
}

public interface ILicenseService
{
    bool HasLicense();
    string? GetLicenseKey();

    void SaveLicenseKey(string key);

    LicenseStatus ValidateLocal();

    /// <summary>
    /// Online-Check (Debounced, wirft nicht bei Offline)
    /// </summary>
    LicenseStatus Activate(string licenseKey);

    /// <summary>
    /// Wird vom Offline-Startup-Gate genutzt.
    /// </summary>
    void ForceNextCheckUtcNow();
}
