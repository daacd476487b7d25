using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Solraro.App.Services.License;

/// <summary>
/// Calls the licence server. A non-success status or an unreadable body throws, which
/// LicenseService treats as the server being unreachable.
/// </summary>
public sealed class LicenseApiClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;

    public LicenseApiClient(HttpClient httpClient, string baseUrl)
    {
        _httpClient = httpClient;
        // Trimming the trailing slash keeps a configured base ending in "/" from producing "//api"
        // when joined with the paths below, which always start with "/".
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public Task<RemoteLicenseResponse> ValidateAsync(string licenseKey, string machineId, string appVersion)
        => PostAsync("/api/license/validate", licenseKey, machineId, appVersion);

    public Task<RemoteLicenseResponse> ActivateAsync(string licenseKey, string machineId, string appVersion)
        => PostAsync("/api/license/activate", licenseKey, machineId, appVersion);

    private async Task<RemoteLicenseResponse> PostAsync(string path, string licenseKey, string machineId, string appVersion)
    {
        var request = new LicenseRequest(licenseKey, machineId, appVersion);
        using var response = await _httpClient.PostAsJsonAsync(_baseUrl + path, request).ConfigureAwait(false);
        // Any non-2xx status throws here, before the body is read.
        response.EnsureSuccessStatusCode();
        // A literal JSON null body deserializes to null; it becomes an exception so callers never
        // receive a null response.
        return await response.Content.ReadFromJsonAsync<RemoteLicenseResponse>().ConfigureAwait(false)
            ?? throw new InvalidOperationException("Empty licence server response");
    }

    /// <summary>
    /// JsonPropertyName fixes the camelCase wire names whatever serializer options are in use.
    /// </summary>
    private sealed record LicenseRequest(
        [property: JsonPropertyName("licenseKey")] string LicenseKey,
        [property: JsonPropertyName("machineId")] string MachineId,
        [property: JsonPropertyName("appVersion")] string AppVersion);
}
