using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Solraro.App.Services.License;
using Solraro.StandIn;
using Xunit;

namespace Solraro.App.Tests;

[Collection("AppData")]
public class LicenseTests
{
    private static string LicenseFile(AppDataFolder a) => Path.Combine(a.SolraroRoaming, "license.json");

    /// <summary>config.json of LicenseConfigService, pointing the licence client at <paramref name="baseUrl"/>.</summary>
    private static void PointLicenceServerAt(AppDataFolder a, string baseUrl)
    {
        // A fresh app data folder has no Solraro folder yet, so it is created before config.json
        // is written.
        Directory.CreateDirectory(a.SolraroRoaming);
        File.WriteAllText(Path.Combine(a.SolraroRoaming, "config.json"),
            JsonSerializer.Serialize(new LicenseConfig { LicenseServerBaseUrl = baseUrl }));
    }

    [Fact]
    public void WithoutAKeyValidateLocalIsMissingAndAsksNoServer()
    {
        using var appData = new AppDataFolder();
        using var standIn = new StandIn(appData);
        PointLicenceServerAt(appData, standIn.Server.BaseUrl);

        Assert.Equal(LicenseStatus.Missing, new LicenseService().ValidateLocal());
        // With no saved key, ValidateLocal answers Missing without any request reaching the
        // server.
        Assert.Empty(standIn.Server.Requests);
    }

    [Fact]
    public void ActivateAgainstTheRefusingServerIsInvalidSavesNoKeyAndRecordsTheVerdict()
    {
        using var appData = new AppDataFolder();
        using var standIn = new StandIn(appData);
        PointLicenceServerAt(appData, standIn.Server.BaseUrl);
        // Taken before Activate so the recorded LastCheckUtc can be checked against a window with
        // 5 s of slack on each side.
        var before = DateTime.UtcNow;

        Assert.Equal(LicenseStatus.Invalid, new LicenseService().Activate("  ABCD-1234  "));

        Assert.Equal(new[] { "POST /api/license/activate" }, standIn.Server.Requests);
        Assert.False(File.Exists(LicenseFile(appData)));
        Assert.False(new LicenseService().HasLicense());
        var state = new LicenseStateCache().Load(); // license_state.json
        Assert.Equal("invalid", state.LastKnownStatus);
        Assert.Null(state.LastValidUtc);
        Assert.InRange(state.LastCheckUtc!.Value, before.AddSeconds(-5), DateTime.UtcNow.AddSeconds(5));
        // The next check is scheduled exactly 24 hours after the recorded one, even after a
        // refusal.
        Assert.Equal(state.LastCheckUtc.Value.AddHours(24), state.NextCheckUtc);
    }

    /// <summary>
    /// 71 hours since the last valid check is inside the 72-hour grace, so it is Valid; 73 hours is
    /// past it.
    /// </summary>
    [Theory]
    [InlineData(71, LicenseStatus.Valid)]
    [InlineData(73, LicenseStatus.OfflineGraceExpired)]
    public void WithTheServerUnreachableTheLastValidCheckCountsFor72Hours(int hoursSinceValid, LicenseStatus expected)
    {
        using var appData = new AppDataFolder();
        PointLicenceServerAt(appData, $"http://{Dns.GetHostName()}:{StandIn.FreePort()}"); // nothing listens there
        new LicenseService().SaveLicenseKey("ABCD-1234");
        var now = DateTime.UtcNow;
        new LicenseStateCache().Save(new LicenseState
        {
            LastValidUtc = now.AddHours(-hoursSinceValid),
            LastCheckUtc = now.AddHours(-hoursSinceValid),
            NextCheckUtc = now.AddHours(-hoursSinceValid + 24), // due, so ValidateLocal asks the server
            LastKnownStatus = "valid",
        });

        Assert.Equal(expected, new LicenseService().ValidateLocal());
        // The failed server request is expected to leave a "remote_fail" entry in license_log.txt.
        Assert.Contains("remote_fail", File.ReadAllText(Path.Combine(appData.SolraroRoaming, "license_log.txt")));
    }
}

/// <summary>
/// The stand-in server of stubs/StandInServer on a free port, serving a fresh folder, reached
/// through this machine's host name (LicenseConfigService refuses loopback URLs).
/// </summary>
internal sealed class StandIn : IDisposable
{
    public StandIn(AppDataFolder appData)
    {
        Folder = Directory.CreateDirectory(Path.Combine(appData.Root, "www")).FullName;
        Server = StandInServer.Start(FreePort(), Folder);
    }

    public StandInServer Server { get; }
    public string Folder { get; }

    /// <summary>Writes <paramref name="name"/> into the served folder and returns its URL.</summary>
    public string Put(string name, byte[] content)
    {
        File.WriteAllBytes(Path.Combine(Folder, name), content);
        return Url(name);
    }

    public string Url(string name) => $"{Server.BaseUrl}/{name}";

    public void Dispose() => Server.Dispose();

    /// <summary>
    /// Binding to port 0 lets the system pick a free port; the listener is stopped at once so the
    /// caller can bind that number.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static readonly string[] LocalNames = { Dns.GetHostName(), "localhost", "127.0.0.1" };
    /// <summary>
    /// The port is freed right after it is found, so proxied requests are expected to fail to
    /// connect.
    /// </summary>
    private static readonly Uri ClosedProxy = new($"http://127.0.0.1:{FreePort()}");

    /// <summary>
    /// Before any HttpClient reads them (HttpClient.DefaultProxy is built once per process, from
    /// these variables): every request goes to a closed port on 127.0.0.1, except those to this
    /// machine's own names; the same holds for child processes.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepRequestsOnThisMachine()
    {
        // Both spellings are set so whichever case a reader checks, it finds the closed proxy.
        foreach (var name in new[] { "http_proxy", "HTTP_PROXY", "https_proxy", "HTTPS_PROXY", "all_proxy", "ALL_PROXY" })
            Environment.SetEnvironmentVariable(name, ClosedProxy.ToString());
        // Comma-separated, the form the no_proxy variable takes.
        Environment.SetEnvironmentVariable("no_proxy", string.Join(',', LocalNames));
        Environment.SetEnvironmentVariable("NO_PROXY", string.Join(',', LocalNames));
    }
}
