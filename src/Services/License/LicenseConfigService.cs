/*
 * Reads the license server base URL from a JSON config file in the user's roaming AppData folder.
 * It always returns a config with a non-null URL. A missing file, unreadable or malformed JSON,
 * and a blank, relative or loopback URL all fall back to the built-in default.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Solraro.App.Services.License;

public class LicenseConfigService
{
    private const string LicenseFolderName = "Solraro";
    private const string ConfigFileName = "config.json";
    private const string DefaultBaseUrl = "http://203.0.113.10:5055";

    public LicenseConfig Load()
    {
        var filePath = GetConfigFilePath();
        if (!File.Exists(filePath))
        {
            return new LicenseConfig { LicenseServerBaseUrl = DefaultBaseUrl };
        }

        try
        {
            var json = File.ReadAllText(filePath);
            var config = JsonSerializer.Deserialize<LicenseConfig>(json);
            var normalized = NormalizeBaseUrl(config?.LicenseServerBaseUrl);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return new LicenseConfig { LicenseServerBaseUrl = DefaultBaseUrl };
            }
            return new LicenseConfig { LicenseServerBaseUrl = normalized };
        }
        catch
        {
            return new LicenseConfig { LicenseServerBaseUrl = DefaultBaseUrl };
        }
    }

    /// <summary>
    /// Lets callers fall back to the same default when a config's URL is null.
    /// </summary>
    public static string GetDefaultBaseUrl()
    {
        return DefaultBaseUrl;
    }

    private static string? NormalizeBaseUrl(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw.Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Rejects hosts such as localhost or 127.0.0.1.
        if (uri.IsLoopback)
        {
            // Produzione: niente loopback nel file config; ripiega su default.
            return null;
        }

        return trimmed;
    }

    private static string GetConfigFilePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, LicenseFolderName, ConfigFileName);
    }
}
