/*
 * Round-trips AppConfigurationService settings through app_config.json in the Solraro roaming
 * folder. Each test writes through one instance, or writes the file by hand, and reads through a
 * new instance, so the file is the only state the instances share. The tests also cover setter
 * clamping and the migration of older files: a renamed key, stability milliseconds turned into a
 * scan count, and a one-time forced switch-off of sentence splitting.
 */
using Solraro.App.Services.Configuration;
using Xunit;

namespace Solraro.App.Tests;

[Collection("AppData")]
public class ConfigurationTests
{
    private static string ConfigFile(AppDataFolder appData) => Path.Combine(appData.SolraroRoaming, "app_config.json");

    [Fact]
    public void SettingsWrittenAreReadBackByANewInstance()
    {
        using var appData = new AppDataFolder();
        var config = new AppConfigurationService();
        // Read back as "fr": the language code comes back lower-cased.
        config.SourceLanguage = "FR";
        // Read back as the TranslationEngineMarian constant.
        config.VoiceTranslationEngine = "marian";
        config.SubtitleDialogCloseMs = 3000;
        config.IsVoiceTtsEnabled = false;
        config.MainWindowTop = 123.5;

        // Nothing is saved explicitly: each setter writes the file, which the new instance then
        // reads.
        var reread = new AppConfigurationService();

        Assert.True(File.Exists(ConfigFile(appData)));
        Assert.Equal("fr", reread.SourceLanguage);
        Assert.Equal(AppConfigurationService.TranslationEngineMarian, reread.VoiceTranslationEngine);
        Assert.Equal(3000, reread.SubtitleDialogCloseMs);
        Assert.False(reread.IsVoiceTtsEnabled);
        Assert.Equal(123.5, reread.MainWindowTop);
    }

    [Fact]
    public void AutomaticSourceLanguageIsKeptByANewInstance()
    {
        using var appData = new AppDataFolder();
        // "auto" is kept as it is, not replaced by a specific language.
        new AppConfigurationService().SourceLanguage = "auto";

        Assert.Equal("auto", new AppConfigurationService().SourceLanguage);
    }

    [Theory]
    [InlineData(99, 6)]
    [InlineData(0, 1)]
    public void StabilityScansSetterClampsToOneToSix(int value, int expected)
    {
        using var appData = new AppDataFolder();
        var config = new AppConfigurationService();

        // 99 becomes 6 and 0 becomes 1; the second assertion shows that the clamped value is also
        // the one written to the file.
        config.SubtitleStabilityScans = value;

        Assert.Equal(expected, config.SubtitleStabilityScans);
        Assert.Equal(expected, new AppConfigurationService().SubtitleStabilityScans);
    }

    [Fact]
    public void LegacySpecialRoiKeyIsReadAsLensOcrMaxRegionsAndKeptOnSave()
    {
        using var appData = new AppDataFolder();
        Directory.CreateDirectory(appData.SolraroRoaming);
        // VoiceSplitMigrationApplied true marks the sentence-split migration as done, so only the
        // key under test is involved.
        File.WriteAllText(ConfigFile(appData), """{ "SpecialRoiMaxRegions": 77, "VoiceSplitMigrationApplied": true }""");

        var config = new AppConfigurationService();
        Assert.Equal(77, config.LensOcrMaxRegions);

        // The new value is written under the old key name SpecialRoiMaxRegions, not under a new
        // one.
        config.LensOcrMaxRegions = 88;
        Assert.Contains("\"SpecialRoiMaxRegions\": 88", File.ReadAllText(ConfigFile(appData)));
    }

    [Fact]
    public void LegacyStabilityMillisecondsBecomeScanCount()
    {
        using var appData = new AppDataFolder();
        Directory.CreateDirectory(appData.SolraroRoaming);
        // v2.1 file: 1000 ms at a 250 ms scan interval = 4 scans.
        File.WriteAllText(ConfigFile(appData), """{ "SubtitleStabilityMs": 1000, "SubtitleScanIntervalMs": 250, "VoiceSplitMigrationApplied": true }""");

        Assert.Equal(4, new AppConfigurationService().SubtitleStabilityScans);
    }

    [Fact]
    public void SentenceSplitIsForcedOffOnceForOldFilesThenUserChoiceIsKept()
    {
        using var appData = new AppDataFolder();
        Directory.CreateDirectory(appData.SolraroRoaming);
        // Without VoiceSplitMigrationApplied, the file counts as old.
        File.WriteAllText(ConfigFile(appData), """{ "SubtitleSentenceSplitEnabled": true }""");

        var migrated = new AppConfigurationService();
        // The stored true is overridden to false, and the flag written to the file stops this from
        // happening again.
        Assert.False(migrated.SubtitleSentenceSplitEnabled);
        Assert.Contains("\"VoiceSplitMigrationApplied\": true", File.ReadAllText(ConfigFile(appData)));

        // After the migration, the user's choice is saved and kept.
        migrated.SubtitleSentenceSplitEnabled = true;
        Assert.True(new AppConfigurationService().SubtitleSentenceSplitEnabled);
    }
}
