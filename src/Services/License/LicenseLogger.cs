/*
 * Appends one line per message, prefixed with the UTC time in round-trip ISO 8601 format, to a
 * text log in the app's AppData folder. The folder is created on demand, and any IO error is
 * swallowed so logging never throws into its callers.
 */
using System;
using System.IO;

namespace Solraro.App.Services.License;

public static class LicenseLogger
{
    private const string LicenseFolderName = "Solraro";
    private const string LogFileName = "license_log.txt";

    public static void Log(string message)
    {
        try
        {
            Directory.CreateDirectory(GetLicenseFolderPath());
            var line = $"{DateTime.UtcNow:O} {message}{Environment.NewLine}";
            File.AppendAllText(GetLogFilePath(), line);
        }
        catch
        {
        }
    }

    private static string GetLicenseFolderPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, LicenseFolderName);
    }

    private static string GetLogFilePath()
    {
        return Path.Combine(GetLicenseFolderPath(), LogFileName);
    }
}
