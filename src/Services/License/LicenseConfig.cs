/*
 * Holds the license server base URL; null when the JSON omits it.
 */
namespace Solraro.App.Services.License;

public sealed class LicenseConfig
{
    public string? LicenseServerBaseUrl { get; set; }
}
