/*
 * Turns the text height and word gap stored in a CalibrationProfile into clamped pixel tolerances,
 * through one shared instance created on first access. The constructor loads the profile from disk
 * once, and SetProfile replaces it in memory; both paths log the derived values. Each tolerance is
 * computed again on every read from the current profile, so a replacement takes effect at the next
 * read. A null profile makes every getter return its fixed default.
 */
using System;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Calibration;

public class CalibratedThresholdsService
{
    private static CalibratedThresholdsService? _instance;
    private CalibrationProfile? _profile;

    public static CalibratedThresholdsService Instance => _instance ?? (_instance = new CalibratedThresholdsService());

    private CalibratedThresholdsService()
    {
        LoadProfile();
    }

    public void LoadProfile()
    {
        _profile = CalibrationProfile.Load();
        var logger = FileLogger.Instance;

        if (_profile != null)
        {
            logger.WriteLine("CalibratedThresholdsService", $"Profilo caricato: TextScaleRefPx={_profile.TextScaleRefPx:F2}, WordGapRefPx={_profile.WordGapRefPx:F2}, Screen={_profile.ScreenWidth}x{_profile.ScreenHeight}");
            LogCurrentThresholds(logger);
        }
        else
        {
            logger.WriteLine("CalibratedThresholdsService", "Nessun profilo trovato, uso valori di default");
            // These logged numbers are the same defaults that the threshold getters return while
            // _profile is null.
            logger.WriteLine("Calibration", "usareTextScaleRefPx=default | verticalTolPx=20 | horizontalGapPx=40 | paragraphGapPx=40 | alignmentTolPx=50 | lensLargeGapPx=15 | lensVerticalPx=5");
        }
    }

    public void SetProfile(CalibrationProfile profile)
    {
        _profile = profile;
        var logger = FileLogger.Instance;
        logger.WriteLine("CalibratedThresholdsService", $"Profilo impostato: TextScaleRefPx={_profile.TextScaleRefPx:F2}, WordGapRefPx={_profile.WordGapRefPx:F2}");
        LogCurrentThresholds(logger);
    }

    private void LogCurrentThresholds(FileLogger logger)
    {
        var textScaleRefPx = _profile?.TextScaleRefPx ?? 0;

        logger.WriteLine("Calibration", $"usareTextScaleRefPx={(_profile != null ? textScaleRefPx.ToString("F2") : "default")} | verticalTolPx={VerticalTolerance:F1} | horizontalGapPx={HorizontalGapTolerance:F1} | paragraphGapPx={VerticalParagraphGap:F1} | alignmentTolPx={HorizontalAlignmentTolerance:F1} | lensLargeGapPx={LensLargeGapThreshold:F1} | lensVerticalPx={LensVerticalTolerance:F1}");
    }

    /// <summary>
    /// With a profile loaded, the ?? default is never used, because only a null _profile makes the
    /// product null. Example: TextScaleRefPx 18 gives 9.9, which is clamped up to 10.
    /// </summary>
    public double VerticalTolerance => ClampThreshold(_profile?.TextScaleRefPx * 0.55 ?? 20.0, 10.0, 120.0);

    public double HorizontalGapTolerance
    {
        get
        {
            if (_profile == null) return 40.0;
            // The larger of the glyph-based and word-gap-based estimates is used. With 18 and 11
            // that is max(19.8, 13.2) = 19.8, which is inside 10..120.
            var glyphBased = _profile.TextScaleRefPx * 1.1;
            var wordGapBased = _profile.WordGapRefPx * 1.2;
            return ClampThreshold(Math.Max(glyphBased, wordGapBased), 10.0, 120.0);
        }
    }

    public double VerticalParagraphGap => ClampThreshold(_profile?.TextScaleRefPx * 2.0 ?? 40.0, 15.0, 150.0);

    public double HorizontalAlignmentTolerance => ClampThreshold(_profile?.TextScaleRefPx * 2.5 ?? 50.0, 20.0, 180.0);

    public double LensLargeGapThreshold => ClampThreshold(_profile?.TextScaleRefPx * 0.85 ?? 15.0, 8.0, 50.0);

    public double LensVerticalTolerance => ClampThreshold(_profile?.TextScaleRefPx * 0.28 ?? 5.0, 3.0, 30.0);

    /// <summary>
    /// Math.Min first caps the value at max, then Math.Max raises it to min, so a value below the
    /// range comes back as min.
    /// </summary>
    private static double ClampThreshold(double value, double min, double max)
    {
        return Math.Max(min, Math.Min(max, value));
    }
}
