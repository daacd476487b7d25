/*
 * Checks that the process-wide CalibratedThresholdsService derives its grouping thresholds from
 * the calibration profile saved under the local app data folder, clamps them at both ends, and
 * falls back to defaults when no profile exists. Each test saves a profile and calls LoadProfile
 * before reading any threshold. Dispose puts the service back on its defaults so that tests run
 * later in the process do not see a leftover profile.
 */
using Solraro.App.Services.Calibration;
using Xunit;

namespace Solraro.App.Tests;

[Collection("AppData")]
public class CalibratedThresholdsTests : IDisposable
{
    private readonly AppDataFolder _appData = new();
    private readonly CalibratedThresholdsService _thresholds = CalibratedThresholdsService.Instance;

    private string ProfileFile => Path.Combine(_appData.Local, "Solraro", "calibration", "CalibrationProfile.json");

    // The service is process-wide: leave it without a profile (its defaults) for other tests.
    public void Dispose()
    {
        // File.Delete does not throw for a missing file, so this also works after a test that
        // already deleted the profile.
        File.Delete(ProfileFile);
        _thresholds.LoadProfile();
        _appData.Dispose();
    }

    [Fact]
    public void ThresholdsDeriveFromTheSavedProfile()
    {
        // With TextScaleRefPx 40 and WordGapRefPx 50, each expected value below is that scale
        // times a fixed factor.
        new CalibrationProfile { TextScaleRefPx = 40, WordGapRefPx = 50, ScreenWidth = 1920, ScreenHeight = 1080 }.Save();
        Assert.True(File.Exists(ProfileFile));

        _thresholds.LoadProfile();

        Assert.Equal(22.0, _thresholds.VerticalTolerance, 6);        // 40 * 0.55
        Assert.Equal(60.0, _thresholds.HorizontalGapTolerance, 6);   // max(40 * 1.1, 50 * 1.2)
        Assert.Equal(80.0, _thresholds.VerticalParagraphGap, 6);     // 40 * 2
        Assert.Equal(100.0, _thresholds.HorizontalAlignmentTolerance, 6);
        Assert.Equal(34.0, _thresholds.LensLargeGapThreshold, 6);    // 40 * 0.85
        Assert.Equal(11.2, _thresholds.LensVerticalTolerance, 6);    // 40 * 0.28
    }

    [Fact]
    public void ThresholdsAreClampedForExtremeProfilesAndDefaultWithoutOne()
    {
        new CalibrationProfile { TextScaleRefPx = 10, WordGapRefPx = 5 }.Save();
        _thresholds.LoadProfile();
        Assert.Equal(10.0, _thresholds.VerticalTolerance, 6);        // 5.5 raised to the minimum
        Assert.Equal(3.0, _thresholds.LensVerticalTolerance, 6);     // 2.8 raised to the minimum

        // With 200 as word gap, the horizontal gap is max(100 * 1.1, 200 * 1.2) = 240, above its
        // ceiling.
        new CalibrationProfile { TextScaleRefPx = 100, WordGapRefPx = 200 }.Save();
        _thresholds.LoadProfile();
        Assert.Equal(120.0, _thresholds.HorizontalGapTolerance, 6);  // 240 lowered to the maximum
        // 100 * 2 = 200, lowered to the maximum.
        Assert.Equal(150.0, _thresholds.VerticalParagraphGap, 6);

        // Without a profile file, the defaults come back.
        File.Delete(ProfileFile);
        _thresholds.LoadProfile();
        Assert.Equal(20.0, _thresholds.VerticalTolerance, 6);
        Assert.Equal(40.0, _thresholds.HorizontalGapTolerance, 6);
    }
}
