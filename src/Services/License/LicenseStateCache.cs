/*
 * Loads and saves LicenseState as indented JSON in the app's AppData folder. Load never throws. A
 * missing or unreadable file, or JSON that deserializes to null, yields an empty state. An empty
 * state has no NextCheckUtc, which makes LicenseService call the server.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Solraro.App.Services.License;

public class LicenseStateCache
{
    private const string LicenseFolderName = "Solraro";
    private const string CacheFileName = "license_state.json";

    public LicenseState Load()
    {
        var filePath = GetCacheFilePath();
        if (!File.Exists(filePath))
        {
            return new LicenseState();
        }

        try
        {
            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<LicenseState>(json) ?? new LicenseState();
        }
        catch
        {
            return new LicenseState();
        }
    }

    /// <summary>
    /// Creates the folder if needed and overwrites the whole file; unlike Load, IO errors propagate
    /// to the caller.
    /// </summary>
    public void Save(LicenseState state)
    {
        Directory.CreateDirectory(GetLicenseFolderPath());
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(GetCacheFilePath(), json);
    }

    private static string GetLicenseFolderPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, LicenseFolderName);
    }

    private static string GetCacheFilePath()
    {
        return Path.Combine(GetLicenseFolderPath(), CacheFileName);
    }
}
