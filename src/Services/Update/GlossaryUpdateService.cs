/*
 * At startup, keeps a local copy of a shared glossary file in step with a remote manifest.
 * UpdateCommonGlossaryOnStartupAsync fetches the manifest and compares its version with the one
 * recorded in a local state file. When they differ, it downloads the file to a temporary path,
 * checks its SHA-256, copies it over the glossary and records the new manifest. Any failure, from
 * a network error to a bad hash, ends in false rather than an exception, and true means the
 * glossary file was replaced.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Solraro.App.Services.Configuration;

namespace Solraro.App.Services.Update;

public sealed class GlossaryUpdateService
{
    private static readonly HttpClient HttpClient = new();
    private readonly AppConfigurationService _configService;
    private readonly string _commonGlossaryPath;
    /// <summary>
    /// State file holding the last applied manifest; only its Version is read back, to decide
    /// whether a download is needed.
    /// </summary>
    private readonly string _commonManifestStatePath;

    public GlossaryUpdateService(AppConfigurationService configService)
    {
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));

        var baseGlossaryFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Solraro",
            "Glossary",
            "common");
        // Created here so later writes of the glossary, the temp file and the state file all have
        // an existing folder.
        Directory.CreateDirectory(baseGlossaryFolder);

        _commonGlossaryPath = Path.Combine(baseGlossaryFolder, "glossario_common.txt");
        _commonManifestStatePath = Path.Combine(baseGlossaryFolder, "common_manifest.json");
    }

    public async Task<bool> UpdateCommonGlossaryOnStartupAsync(CancellationToken cancellationToken = default)
    {
        var manifestUrl = _configService.GlossaryManifestUrl;
        if (string.IsNullOrWhiteSpace(manifestUrl))
        {
            return false;
        }

        try
        {
            using var response = await HttpClient.GetAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var manifest = ParseManifest(body);
            if (manifest == null)
            {
                return false;
            }

            var current = ReadCommonManifestState();
            // A missing or unreadable state file yields null, so a first run or a corrupted state
            // always downloads; the version comparison ignores case, so "V2" equals "v2".
            if (current != null &&
                string.Equals(current.Version, manifest.Version, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Scarica con sostituzione sicura.
            var tempPath = _commonGlossaryPath + ".tmp";
            // The download goes to "<glossary>.tmp" first, so a partial or mismatched file never
            // overwrites the current glossary; FileMode.Create truncates any temp file left by an
            // earlier failed run.
            using (var fileResponse = await HttpClient.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                fileResponse.EnsureSuccessStatusCode();
                await using var stream = await fileResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
                }
            }

            // A failed hash check deletes the temp file and leaves the state untouched, so the
            // next startup tries again.
            if (!VerifySha256(tempPath, manifest.Sha256))
            {
                File.Delete(tempPath);
                return false;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_commonGlossaryPath) ?? string.Empty);
            File.Copy(tempPath, _commonGlossaryPath, true);
            File.Delete(tempPath);

            // The state is written only after the copy succeeds; if anything fails earlier, the
            // old version stays recorded and the next run retries.
            WriteCommonManifestState(manifest);
            return true;
        }
        catch (Exception ex)
        {
            // Cancellation of the token also lands here, so a cancelled update returns false
            // instead of throwing.
            System.Diagnostics.Trace.WriteLine($"[GlossaryUpdateService] Errore update glossario common: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing file, bad JSON or any read error; the caller treats null as no
    /// version applied yet.
    /// </summary>
    private CommonManifestState? ReadCommonManifestState()
    {
        try
        {
            if (!File.Exists(_commonManifestStatePath))
            {
                return null;
            }

            var json = File.ReadAllText(_commonManifestStatePath, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<CommonManifestState>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null manifest fields become empty strings. Write errors are swallowed, so the recorded
    /// version stays stale and the next run downloads again.
    /// </summary>
    private void WriteCommonManifestState(UpdateManifest manifest)
    {
        try
        {
            var state = new CommonManifestState
            {
                Version = manifest.Version ?? string.Empty,
                Url = manifest.Url ?? string.Empty,
                Sha256 = manifest.Sha256 ?? string.Empty
            };

            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_commonManifestStatePath, json, System.Text.Encoding.UTF8);
        }
        catch
        {
            // Solo best-effort.
        }
    }

    /// <summary>
    /// Compares the lowercase hex of the file's hash with the expected value trimmed and
    /// lowercased, so " ABCD… " matches "abcd…". A blank expected hash or a missing file gives
    /// false.
    /// </summary>
    private static bool VerifySha256(string filePath, string sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256))
        {
            return false;
        }

        if (!File.Exists(filePath))
        {
            return false;
        }

        using var sha = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hash = sha.ComputeHash(stream);
        var hex = BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
        return string.Equals(hex, sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null for an empty body, malformed JSON, or a manifest missing any of Version, Url or
    /// Sha256, so later steps can rely on all three being non-blank.
    /// </summary>
    private static UpdateManifest? ParseManifest(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(
                body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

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

    private sealed class UpdateManifest
    {
        public string Version { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }

    private sealed class CommonManifestState
    {
        public string Version { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
    }
}
