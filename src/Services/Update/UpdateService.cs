/*
 * Checks for a newer application release, then fetches and starts its installer.
 * CheckForUpdatesAsync must run first: it resets the Remote* properties, fills them from a JSON
 * manifest and sets IsUpdateAvailable. DownloadInstallerAsync reads those properties and streams
 * the installer into a local cache folder with progress reports. It keeps the file only if its
 * SHA-256 matches, and LaunchInstaller then starts it with silent-install switches. Failures are
 * logged and returned as false or null instead of exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Update;

public sealed class UpdateService
{
    private static readonly HttpClient HttpClient = new();
    private readonly AppConfigurationService _configService;
    private readonly FileLogger _logger;

    public UpdateService(AppConfigurationService configService)
    {
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _logger = FileLogger.Instance;
    }

    /// <summary>
    /// Written only by CheckForUpdatesAsync. These stay false or empty until a check succeeds, and
    /// any later check clears them before fetching.
    /// </summary>
    public bool IsUpdateAvailable { get; private set; }
    public string RemoteVersion { get; private set; } = string.Empty;
    public string RemoteInstallerUrl { get; private set; } = string.Empty;
    public string RemoteSha256 { get; private set; } = string.Empty;

    public async Task<bool> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        // Reset first, so a failed or skipped check never leaves values from an earlier check
        // behind.
        IsUpdateAvailable = false;
        RemoteVersion = string.Empty;
        RemoteInstallerUrl = string.Empty;
        RemoteSha256 = string.Empty;

        var manifestUrl = _configService.AppUpdateManifestUrl;
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            _logger.WriteLine("UpdateService", "Manifest URL vuoto, skip check update.");
            return false;
        }

        try
        {
            _logger.WriteLine("UpdateService", $"Check update: GET {manifestUrl}");
            using var response = await HttpClient.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var manifest = ParseManifest(body);
            if (manifest == null)
            {
                _logger.WriteLine("UpdateService", "Manifest non valido.");
                return false;
            }

            // Trimmed before use, so " 1.4.0 " compares as 1.4.0.
            RemoteVersion = manifest.Version.Trim();
            RemoteInstallerUrl = manifest.Url?.Trim() ?? string.Empty;
            RemoteSha256 = manifest.Sha256?.Trim() ?? string.Empty;

            var currentVersion = GetCurrentVersion();
            // An update counts only when the remote version parses as newer and an installer URL
            // exists. For example, current 1.3.2 and remote 1.4.0 give true, while equal versions
            // give false.
            IsUpdateAvailable = IsRemoteNewer(currentVersion, RemoteVersion) && !string.IsNullOrWhiteSpace(RemoteInstallerUrl);
            _logger.WriteLine("UpdateService", $"Manifest ok: current={currentVersion} remote={RemoteVersion} available={IsUpdateAvailable}");
            return IsUpdateAvailable;
        }
        catch (Exception ex)
        {
            _logger.WriteLine("UpdateService", $"Errore check update: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The informational version wins when present. Build metadata after "+" (the source revision
    /// a build adds, say) is cut off. If it carries a suffix such as "1.2.0-beta", Version.TryParse
    /// rejects it and IsRemoteNewer treats any parsable remote version as newer.
    /// </summary>
    private static string GetCurrentVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var infoVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(infoVersion?.InformationalVersion))
        {
            return infoVersion.InformationalVersion.Split('+')[0];
        }

        // Falls back to the assembly version, then to "0.0.0" when there is none, which makes any
        // parsable remote version newer.
        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// A remote version that is blank or that Version.TryParse rejects, such as "1.4.0-beta", never
    /// counts as newer. Parsed versions compare component by component, so 1.10.0 is newer than
    /// 1.9.0.
    /// </summary>
    private static bool IsRemoteNewer(string currentVersion, string remoteVersion)
    {
        if (string.IsNullOrWhiteSpace(remoteVersion))
        {
            return false;
        }

        if (!Version.TryParse(remoteVersion, out var parsedRemote))
        {
            return false;
        }

        if (!Version.TryParse(currentVersion, out var parsedCurrent))
        {
            return true;
        }

        return parsedRemote > parsedCurrent;
    }

    /// <summary>
    /// Returns null for an empty body, invalid JSON, or a manifest lacking any of Version, Url or
    /// Sha256.
    /// </summary>
    private static UpdateManifest? ParseManifest(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) ||
                string.IsNullOrWhiteSpace(manifest.Url) ||
                string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                return null;
            }

            return manifest;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses RemoteInstallerUrl and RemoteSha256 from the last CheckForUpdatesAsync, so a check must
    /// come first; IsUpdateAvailable is not consulted here.
    /// </summary>
    public async Task<string?> DownloadInstallerAsync(CancellationToken cancellationToken = default, IProgress<(long Received, long Total)>? downloadProgress = null)
    {
        if (string.IsNullOrWhiteSpace(RemoteInstallerUrl))
        {
            _logger.WriteLine("UpdateService", "URL installer mancante, download skip.");
            return null;
        }

        if (string.IsNullOrWhiteSpace(RemoteSha256))
        {
            _logger.WriteLine("UpdateService", "SHA256 installer mancante, download skip.");
            return null;
        }

        var cacheFolder = GetUpdateCacheFolder();
        // The file name comes from the URL path without the query. For example,
        // ".../Solraro_Setup_1.4.0.exe?t=1" gives "Solraro_Setup_1.4.0.exe".
        var installerName = GetInstallerFileName(RemoteInstallerUrl, RemoteVersion);
        // File.Create below overwrites an earlier download with the same name.
        var targetPath = Path.Combine(cacheFolder, installerName);

        try
        {
            _logger.WriteLine("UpdateService", $"Download installer: {RemoteInstallerUrl} -> {targetPath}");
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // in chunks rather than buffered whole, and progress can be reported as it comes in.
            using var response = await HttpClient.GetAsync(
                    RemoteInstallerUrl,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            // Null when the server sends no Content-Length. Progress then reports a total of 0, so
            // receivers must not divide by it.
            var totalBytes = response.Content.Headers.ContentLength;
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using (var file = File.Create(targetPath))
            {
                // Each read takes at most 81920 bytes and gives one progress report with the
                // running count. If every read fills the buffer, a 200000-byte file reports 81920,
                // 163840 and then 200000.
                var buffer = new byte[81920];
                long bytesRead = 0;

                while (true)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    bytesRead += read;
                    downloadProgress?.Report((bytesRead, totalBytes ?? 0));
                }
            }

            // Hashing runs after the file stream is closed, so every byte has been written; a
            // mismatch deletes the file and returns null.
            if (!VerifySha256(targetPath, RemoteSha256))
            {
                _logger.WriteLine("UpdateService", "SHA256 installer non corrispondente.");
                File.Delete(targetPath);
                return null;
            }

            return targetPath;
        }
        catch (Exception ex)
        {
            // An exception mid-download, cancellation included, leaves the partial file in the
            // cache folder and returns null.
            _logger.WriteLine("UpdateService", $"Errore download installer: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Compares the lowercase hex of the file's SHA-256 with the expected hash trimmed and
    /// lowercased. Blank inputs, a missing file or a read error give false.
    /// </summary>
    public bool VerifySha256(string filePath, string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(expectedHash) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            using var sha = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha.ComputeHash(stream);
            var hashHex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            return string.Equals(hashHex, expectedHash.Trim().ToLowerInvariant(), StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            _logger.WriteLine("UpdateService", $"Errore SHA256: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Starts the installer through the shell with silent-install switches and does not wait for
    /// it; true only means the start call did not throw.
    /// </summary>
    public bool LaunchInstaller(string installerPath)
    {
        if (string.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
        {
            return false;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART",
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.WriteLine("UpdateService", $"Errore avvio installer: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// A folder under the per-user local application data, created on each call so the returned
    /// path always exists.
    /// </summary>
    public string GetUpdateCacheFolder()
    {
        var basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Solraro",
            "Updates");
        Directory.CreateDirectory(basePath);
        return basePath;
    }

    /// <summary>
    /// A relative or malformed URL, or one with no file segment, falls back to
    /// "Solraro_Setup_{version}.exe".
    /// </summary>
    private static string GetInstallerFileName(string url, string version)
    {
        try
        {
            var uri = new Uri(url);
            // Uri.LocalPath excludes the query, and Path.GetFileName takes the last segment, so a
            // URL ending in "/" gives an empty name and the fallback.
            var filename = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(filename))
            {
                return filename;
            }
        }
        catch
        {
        }

        return $"Solraro_Setup_{version}.exe";
    }

    private sealed class UpdateManifest
    {
        public string Version { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }
}
