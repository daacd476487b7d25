/*
 * Holds one calibration result (screen size, monitor id, measured text height and word gap in
 * pixels) and stores it as indented JSON in the per-user local application data folder. Load reads
 * that file first. Only when it is absent does Load read the machine-wide common application data
 * copy and re-save it to the per-user path, leaving the older file in place. Read and parse errors
 * are logged and become a null result, and Save also logs instead of throwing, so neither method
 * passes an exception to callers.
 */
using System;
using System.IO;
using System.Text.Json;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Calibration;

public class CalibrationProfile
{
    public DateTime CreatedAtUtc { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public string? MonitorId { get; set; }
    public double TextScaleRefPx { get; set; }
    public double WordGapRefPx { get; set; }
    public bool FallbackUsed { get; set; }

    private static string GetProfilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solraro", "calibration", "CalibrationProfile.json");
    }

    private static string GetLegacyProfilePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Solraro", "calibration", "CalibrationProfile.json");
    }

    public static CalibrationProfile? Load()
    {
        var logger = FileLogger.Instance;
        var profilePath = GetProfilePath();
        var legacyPath = GetLegacyProfilePath();
        try
        {
            if (File.Exists(profilePath))
            {
                var json = File.ReadAllText(profilePath);
                // A file holding the JSON literal null deserializes to null, which the caller
                // receives as "no profile".
                return JsonSerializer.Deserialize<CalibrationProfile>(json);
            }
            if (File.Exists(legacyPath))
            {
                var json = File.ReadAllText(legacyPath);
                var profile = JsonSerializer.Deserialize<CalibrationProfile>(json);
                if (profile != null)
                {
                    // Save writes to the per-user path, so the next Load takes the first branch.
                    // If Save fails it only logs, and the migrated profile is still returned.
                    profile.Save();
                    logger.WriteLine("CalibrationProfile", $"Profilo migrato da ProgramData a LocalApplicationData: {profilePath}");
                }
                return profile;
            }
            return null;
        }
        catch (Exception ex)
        {
            logger.WriteLine("CalibrationProfile", $"Errore nel caricamento profilo: {ex.Message}");
            return null;
        }
    }

    public void Save()
    {
        var profilePath = GetProfilePath();
        try
        {
            var dir = Path.GetDirectoryName(profilePath);
            // The folder chain is created on the first save, and CreateDirectory also builds any
            // missing parent folders.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(this, options);
            File.WriteAllText(profilePath, json);
            FileLogger.Instance.WriteLine("CalibrationProfile", $"Profilo salvato: TextScaleRefPx={TextScaleRefPx:F2}, WordGapRefPx={WordGapRefPx:F2}, Screen={ScreenWidth}x{ScreenHeight}, MonitorId={MonitorId ?? "null"}");
        }
        catch (Exception ex)
        {
            FileLogger.Instance.WriteLine("CalibrationProfile", $"Errore nel salvataggio profilo: {ex.Message}");
        }
    }

    public bool MatchesCurrentScreen(int currentWidth, int currentHeight, string currentMonitorId)
    {

        // A profile without a MonitorId matches any monitor of the same size. Example: 1920x1080
        // with MonitorId null matches (1920, 1080, any id), but it does not match 1920x1200.
        return ScreenWidth == currentWidth && ScreenHeight == currentHeight &&
               (MonitorId == null || MonitorId == currentMonitorId);
    }
}
