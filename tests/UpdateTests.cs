/*
 * Runs UpdateService and GlossaryUpdateService against files that the StandIn object serves. It
 * does this through app_config.json, which points both manifest URLs at StandIn. Each manifest is
 * JSON with version, url and sha256. The tests expect a higher version to be offered and the same
 * version to be refused. A download whose SHA-256 does not match is expected to be deleted, or
 * left uninstalled, while the old glossary stays in place. The [Collection("AppData")] attribute
 * keeps these tests from running in parallel with other classes in that collection.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Translation;
using Solraro.App.Services.Update;
using Xunit;

namespace Solraro.App.Tests;

[Collection("AppData")]
public class UpdateTests
{
    /// <summary>The version UpdateService compares with: this assembly's informational version, without its "+" build metadata.</summary>
    private static readonly Version AppVersion = Version.Parse(
        typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0]);

    /// <summary>
    /// Gives lowercase hex, which is the form written into every manifest served here.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Member names of the anonymous object become the JSON property names version, url and sha256.
    /// </summary>
    private static string Manifest(string version, string url, string sha256) =>
        JsonSerializer.Serialize(new { version, url, sha256 });

    /// <summary>app_config.json pointing both manifest URLs at the stand-in, as a person would set it.</summary>
    private static AppConfigurationService PointManifestsAt(AppDataFolder a, StandIn standIn)
    {
        // The config file is written before AppConfigurationService is created, so its two URLs
        // are in place from the start.
        Directory.CreateDirectory(a.SolraroRoaming);
        File.WriteAllText(Path.Combine(a.SolraroRoaming, "app_config.json"), JsonSerializer.Serialize(new
        {
            AppUpdateManifestUrl = standIn.Url("manifest.json"),
            GlossaryManifestUrl = standIn.Url("glossary_manifest.json"),
        }));
        return new AppConfigurationService();
    }

    private static readonly byte[] Installer = Encoding.ASCII.GetBytes("MZ stand-in installer");

    /// <summary>
    /// The installer is served under a name carrying the version, and the manifest points at its
    /// URL. A sha256 argument replaces the real hash so a test can serve a mismatch.
    /// </summary>
    private static void ServeAppManifest(StandIn standIn, string version, string? sha256 = null)
    {
        var url = standIn.Put($"Solraro_Setup_{version}.exe", Installer);
        standIn.Put("manifest.json", Encoding.UTF8.GetBytes(Manifest(version, url, sha256 ?? Sha256(Installer))));
    }

    /// <summary>
    /// Bumps the minor version and zeroes the build. For example, 1.4.2 becomes 1.5.0, which is
    /// always above AppVersion.
    /// </summary>
    private static string Higher => new Version(AppVersion.Major, AppVersion.Minor + 1, 0).ToString();

    [Fact]
    public async Task AHigherVersionIsOfferedAndItsInstallerDownloadedAndChecked()
    {
        using var appData = new AppDataFolder();
        using var standIn = new StandIn(appData);
        ServeAppManifest(standIn, Higher);
        var updates = new UpdateService(PointManifestsAt(appData, standIn));

        Assert.True(await updates.CheckForUpdatesAsync());
        Assert.Equal(Higher, updates.RemoteVersion);

        var path = await updates.DownloadInstallerAsync();
        // The installer is expected to be saved under Local/Solraro/Updates, keeping the file name
        // from the URL.
        Assert.Equal(Path.Combine(appData.Local, "Solraro", "Updates", $"Solraro_Setup_{Higher}.exe"), path);
        Assert.Equal(Sha256(Installer), Sha256(File.ReadAllBytes(path!)));
    }

    [Fact]
    public async Task AnInstallerWithTheWrongSha256IsDeletedAndNotReturned()
    {
        using var appData = new AppDataFolder();
        using var standIn = new StandIn(appData);
        ServeAppManifest(standIn, Higher, sha256: new string('0', 64));
        var updates = new UpdateService(PointManifestsAt(appData, standIn));

        Assert.True(await updates.CheckForUpdatesAsync());
        // A hash mismatch makes the download return null, and the update cache folder is left with
        // no files.
        Assert.Null(await updates.DownloadInstallerAsync());
        Assert.Empty(Directory.GetFiles(updates.GetUpdateCacheFolder()));
    }

    [Fact]
    public async Task TheSameVersionIsNoUpdate()
    {
        using var appData = new AppDataFolder();
        using var standIn = new StandIn(appData);
        ServeAppManifest(standIn, AppVersion.ToString());
        var updates = new UpdateService(PointManifestsAt(appData, standIn));

        Assert.False(await updates.CheckForUpdatesAsync());
        // An equal version is not offered, yet the request log shows that the manifest was still
        // fetched.
        Assert.Contains("GET /manifest.json", standIn.Server.Requests);
    }

    // --- Glossary update ---

    private static string CommonGlossary(AppDataFolder a) => Path.Combine(a.SolraroRoaming, "Glossary", "common", "glossario_common.txt");

    /// <summary>
    /// Works like ServeAppManifest, but for the common glossary text and its manifest.
    /// </summary>
    private static void ServeGlossary(StandIn standIn, string version, string text, string? sha256 = null)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var url = standIn.Put($"glossario_common_{version}.txt", bytes);
        standIn.Put("glossary_manifest.json", Encoding.UTF8.GetBytes(Manifest(version, url, sha256 ?? Sha256(bytes))));
    }

    /// <summary>Installs glossary version 1 ("ship=nave") through the service itself.</summary>
    private static async Task<GlossaryUpdateService> WithVersion1Installed(AppDataFolder appData, StandIn standIn)
    {
        // A first update has to install version 1, so later tests start from a known file holding
        // "ship=nave".
        ServeGlossary(standIn, "1", "ship=nave\n");
        var service = new GlossaryUpdateService(PointManifestsAt(appData, standIn));
        Assert.True(await service.UpdateCommonGlossaryOnStartupAsync());
        Assert.Equal("ship=nave\n", File.ReadAllText(CommonGlossary(appData)));
        return service;
    }

    [Fact]
    public async Task ANewGlossaryVersionReplacesTheCommonGlossaryAndIsApplied()
    {
        using var appData = new AppDataFolder();
        using var standIn = new StandIn(appData);
        var service = await WithVersion1Installed(appData, standIn);
        ServeGlossary(standIn, "2", "ship=vascello\n");

        Assert.True(await service.UpdateCommonGlossaryOnStartupAsync());

        // A fresh GlossaryService reads the replaced file. ApplyPre then turns "the ship" into
        // "the vascello", which shows the new version is in use.
        var glossary = new GlossaryService();
        Assert.True(glossary.LoadGlossary());
        Assert.Equal("the vascello", glossary.ApplyPre("the ship"));
    }

    [Fact]
    public async Task TheSameGlossaryVersionLeavesTheFileAlone()
    {
        using var appData = new AppDataFolder();
        using var standIn = new StandIn(appData);
        var service = await WithVersion1Installed(appData, standIn);
        ServeGlossary(standIn, "1", "ship=vascello\n");

        Assert.False(await service.UpdateCommonGlossaryOnStartupAsync());
        Assert.Equal("ship=nave\n", File.ReadAllText(CommonGlossary(appData)));
        // Skip(2) passes over the requests made by the version 1 install. After that, the same
        // version number must not trigger another download of the text file.
        Assert.DoesNotContain("GET /glossario_common_1.txt", standIn.Server.Requests.Skip(2));
    }

    [Fact]
    public async Task AGlossaryWithTheWrongSha256KeepsTheOldFile()
    {
        using var appData = new AppDataFolder();
        using var standIn = new StandIn(appData);
        var service = await WithVersion1Installed(appData, standIn);
        ServeGlossary(standIn, "2", "ship=vascello\n", sha256: new string('0', 64));

        Assert.False(await service.UpdateCommonGlossaryOnStartupAsync());
        Assert.Equal("ship=nave\n", File.ReadAllText(CommonGlossary(appData)));
        // Only the glossary and common_manifest.json stay in the folder, so the rejected download
        // leaves no file behind. Both lists are sorted because directory order can vary.
        Assert.Equal(new[] { "glossario_common.txt", "common_manifest.json" }.Order(),
            Directory.GetFiles(Path.GetDirectoryName(CommonGlossary(appData))!).Select(Path.GetFileName).Order());
    }
}
