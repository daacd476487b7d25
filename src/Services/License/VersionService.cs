/*
 * Returns the version string that is logged and sent to the server. It uses the informational
 * version if the assembly has one, otherwise Major.Minor.Build of the assembly version, and
 * "0.0.0" as a last resort.
 */
using System;
using System.Reflection;

namespace Solraro.App.Services.License;

public static class VersionService
{
    public static string GetAppVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(info?.InformationalVersion))
        {
            return info.InformationalVersion;
        }

        var version = assembly.GetName().Version;
        if (version != null)
        {
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        return "0.0.0";
    }
}
