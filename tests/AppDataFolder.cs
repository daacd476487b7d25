using Solraro.App.Services.Logging;
using Xunit;

namespace Solraro.App.Tests;

/// <summary>
/// Usage, in a class marked [Collection("AppData")]: <c>using var appData = new AppDataFolder();</c>
/// — ApplicationData (XDG_CONFIG_HOME), LocalApplicationData (XDG_DATA_HOME) and HOME point at fresh
/// temp folders until Dispose, which restores the variables and deletes the folders. FileLogger
/// keeps the path it got at first use; if still unused, it is pinned to one folder for the whole run
/// (deleted at exit), so it never recreates a deleted test folder.
/// </summary>
public sealed class AppDataFolder : IDisposable
{
    private static readonly string[] Vars = { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
    private static readonly string SessionRoot = Path.Combine(Path.GetTempPath(), "solraro-tests-log-" + Guid.NewGuid().ToString("N"));

    private readonly Dictionary<string, string?> _saved = Vars.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public string Root { get; }
    /// <summary>Environment.SpecialFolder.ApplicationData (%APPDATA%).</summary>
    public string Roaming { get; }
    /// <summary>Environment.SpecialFolder.LocalApplicationData (%LOCALAPPDATA%).</summary>
    public string Local { get; }
    /// <summary>%APPDATA%\Solraro, the program's own folder.</summary>
    public string SolraroRoaming => Path.Combine(Roaming, "Solraro");

    static AppDataFolder()
    {
        Directory.CreateDirectory(SessionRoot);
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", SessionRoot);
        _ = FileLogger.Instance;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(SessionRoot, true); } catch { } };
    }

    public AppDataFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "solraro-tests-" + Guid.NewGuid().ToString("N"));
        var home = Directory.CreateDirectory(Path.Combine(Root, "home")).FullName;
        Roaming = Directory.CreateDirectory(Path.Combine(Root, "config")).FullName;
        Local = Directory.CreateDirectory(Path.Combine(Root, "data")).FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Roaming);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
            Environment.SetEnvironmentVariable(name, value);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Tests that change the process-wide app data variables run here, one at a time.</summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public sealed class AppDataCollection { }
