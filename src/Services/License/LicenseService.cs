/*
 * Keeps the license key in a JSON file, checks it against a remote server on a schedule, and
 * activates new keys. ValidateLocal returns the cached status while the stored NextCheckUtc lies
 * in the future. Otherwise it calls the server synchronously and records the answer through
 * UpdateCache in LicenseStateCache. If the call fails, the license is accepted only within 72
 * hours of the last valid answer. Activate calls the server and saves the key only on a "valid"
 * reply. Each remote call creates its own HttpClient with a 3-second timeout, using the URL from
 * LicenseConfigService and the id from MachineIdService.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Solraro.App.Services.License;

public class LicenseService : ILicenseService
{
    private const string LicenseFileName = "license.json";
    private const string LicenseFolderName = "Solraro";
    // Tolleranza offline: dopo l'ultima validazione riuscita, la licenza resta valida per al massimo questo tempo se il server non risponde.
    private static readonly TimeSpan GracePeriod = TimeSpan.FromHours(72);
    /// <summary>
    /// Used when the server reply omits nextCheckHours.
    /// </summary>
    private const int DefaultNextCheckHours = 24;

    /// <summary>
    /// Once set, the file is not read again, so later outside edits to license.json go unseen by
    /// this instance; SaveLicenseKey keeps it current.
    /// </summary>
    private string? _cachedLicenseKey;
    private readonly MachineIdService _machineIdService;
    private readonly LicenseStateCache _stateCache;
    private readonly LicenseConfigService _configService;
    /// <summary>
    /// Static so the version is logged once per process even if several instances are created; the
    /// flag is not synchronized.
    /// </summary>
    private static bool _versionLogged;

    public LicenseService()
    {
        _machineIdService = new MachineIdService();
        _stateCache = new LicenseStateCache();
        _configService = new LicenseConfigService();
        LogAppVersionOnce();
    }

    public bool HasLicense()
    {
        return !string.IsNullOrWhiteSpace(GetLicenseKey());
    }

    public string? GetLicenseKey()
    {
        if (!string.IsNullOrWhiteSpace(_cachedLicenseKey))
        {
            return _cachedLicenseKey;
        }

        var filePath = GetLicenseFilePath();
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(filePath);
            var payload = JsonSerializer.Deserialize<LicensePayload>(json);
            _cachedLicenseKey = payload?.LicenseKey;
            return _cachedLicenseKey;
        }
        catch
        {
            // A corrupt file counts as no license; the cache stays empty, so the next call tries
            // the file again.
            return null;
        }
    }

    public void SaveLicenseKey(string key)
    {
        // A null key is stored as an empty string, which HasLicense then reports as no license.
        var sanitized = key?.Trim() ?? string.Empty;
        var payload = new LicensePayload { LicenseKey = sanitized };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });

        Directory.CreateDirectory(GetLicenseFolderPath());
        File.WriteAllText(GetLicenseFilePath(), json);
        _cachedLicenseKey = sanitized;
    }

    public LicenseStatus ValidateLocal()
    {
        var key = GetLicenseKey();
        if (string.IsNullOrWhiteSpace(key))
        {
            return LicenseStatus.Missing;
        }

        var now = DateTime.UtcNow;
        var cache = _stateCache.Load();
        // Example: NextCheckUtc is 18:00 and now is 15:00, so the cached status is returned with
        // no network call; a null stored status maps to Invalid.
        if (cache.NextCheckUtc.HasValue && now < cache.NextCheckUtc.Value)
        {
            var cachedStatus = MapRemoteStatus(cache.LastKnownStatus);
            LicenseLogger.Log($"cache_hit status={cache.LastKnownStatus ?? "unknown"}");
            return cachedStatus;
        }

        try
        {
            // Blocks the calling thread until the server answers or the 3-second timeout expires.
            // Failures inside ValidateRemote, including MachineIdService throwing for a lost id,
            // surface here and go to the grace logic below.
            var result = ValidateRemote(key).GetAwaiter().GetResult();
            UpdateCache(cache, result, now);
            return MapRemoteStatus(result.Status);
        }
        catch (Exception ex)
        {
            LicenseLogger.Log($"remote_fail error={ex.GetType().Name}");
            // Example: last valid answer 48 hours ago gives Valid; 80 hours ago, or never, gives
            // OfflineGraceExpired. The cache is not changed on failure, so the next call tries the
            // server again.
            if (cache.LastValidUtc.HasValue && (now - cache.LastValidUtc.Value) < GracePeriod)
            {
                return LicenseStatus.Valid;
            }

            return LicenseStatus.OfflineGraceExpired;
        }
    }

    public LicenseStatus Activate(string licenseKey)
    {
        var sanitized = licenseKey?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sanitized))
        {
            return LicenseStatus.Invalid;
        }

        var now = DateTime.UtcNow;
        var cache = _stateCache.Load();
        try
        {
            var result = ActivateRemote(sanitized).GetAwaiter().GetResult();
            UpdateCache(cache, result, now);
            // Non-valid replies still update the shared state cache. After a rejected activation,
            // ValidateLocal for the previously saved key returns that cached rejection until the
            // next check time.
            if (string.Equals(result.Status, "valid", StringComparison.OrdinalIgnoreCase))
            {
                SaveLicenseKey(sanitized);
            }
            return MapRemoteStatus(result.Status);
        }
        catch (Exception ex)
        {
            LicenseLogger.Log($"activate_fail error={ex.GetType().Name}");
            // Every failure, including a timeout, is reported as OfflineGraceExpired here; no
            // grace period applies to activation.
            return LicenseStatus.OfflineGraceExpired;
        }
    }

    public void ForceNextCheckUtcNow()
    {
        var state = _stateCache.Load();
        // Setting the time to now makes the next ValidateLocal skip the cache, because now <
        // NextCheckUtc no longer holds.
        state.NextCheckUtc = DateTime.UtcNow;
        _stateCache.Save(state);
        LicenseLogger.Log("force_next_check_utc_now");
    }

    private async Task<RemoteLicenseResponse> ValidateRemote(string key)
    {
        var config = _configService.Load();
        var machineId = _machineIdService.GetMachineId();

        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        var baseUrl = config.LicenseServerBaseUrl ?? LicenseConfigService.GetDefaultBaseUrl();
        LicenseLogger.Log($"license_base_url={baseUrl}");
        var client = new LicenseApiClient(httpClient, baseUrl);
        var appVersion = VersionService.GetAppVersion();
        return await client.ValidateAsync(key, machineId, appVersion).ConfigureAwait(false);
    }

    private async Task<RemoteLicenseResponse> ActivateRemote(string key)
    {
        var config = _configService.Load();
        var machineId = _machineIdService.GetMachineId();

        using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
        var baseUrl = config.LicenseServerBaseUrl ?? LicenseConfigService.GetDefaultBaseUrl();
        LicenseLogger.Log($"license_base_url={baseUrl}");
        var client = new LicenseApiClient(httpClient, baseUrl);
        var appVersion = VersionService.GetAppVersion();
        return await client.ActivateAsync(key, machineId, appVersion).ConfigureAwait(false);
    }

    /// <summary>
    /// Matching ignores case; null or any unrecognised status maps to Invalid.
    /// </summary>
    private static LicenseStatus MapRemoteStatus(string? status)
    {
        if (string.Equals(status, "valid", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseStatus.Valid;
        }

        if (string.Equals(status, "invalid", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseStatus.Invalid;
        }

        if (string.Equals(status, "revoked", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase))
        {
            return LicenseStatus.RevokedOrExpired;
        }

        return LicenseStatus.Invalid;
    }

    private void UpdateCache(LicenseState cache, RemoteLicenseResponse result, DateTime nowUtc)
    {
        // Server time is preferred when present. Example: server time 12:00 and nextCheckHours 6
        // give NextCheckUtc 18:00, later compared with this machine's UtcNow.
        var serverTime = result.ServerTimeUtc ?? nowUtc;
        var nextCheckHours = result.NextCheckHours ?? DefaultNextCheckHours;

        cache.LastCheckUtc = serverTime;
        cache.NextCheckUtc = serverTime.AddHours(nextCheckHours);
        // A missing status is stored as "invalid", which MapRemoteStatus later maps to Invalid.
        cache.LastKnownStatus = result.Status ?? "invalid";

        if (string.Equals(result.Status, "valid", StringComparison.OrdinalIgnoreCase))
        {
            cache.LastValidUtc = serverTime;
        }
        else
        {
            // Any non-valid answer clears LastValidUtc, so a later network failure cannot fall
            // back on the grace period.
            cache.LastValidUtc = null;
        }

        _stateCache.Save(cache);
        LicenseLogger.Log($"remote_ok status={result.Status ?? "unknown"} nextCheckHours={nextCheckHours}");
    }

    private static void LogAppVersionOnce()
    {
        if (_versionLogged)
        {
            return;
        }

        _versionLogged = true;
        var version = VersionService.GetAppVersion();
        LicenseLogger.Log($"app_version={version}");
    }

    private static string GetLicenseFolderPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, LicenseFolderName);
    }

    private static string GetLicenseFilePath()
    {
        return Path.Combine(GetLicenseFolderPath(), LicenseFileName);
    }

    /// <summary>
    /// Shape of license.json.
    /// </summary>
    private sealed class LicensePayload
    {
        public string? LicenseKey { get; set; }
    }
}
