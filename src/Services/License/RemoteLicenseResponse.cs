/*
 * Server reply to validate and activate calls, bound to camelCase JSON names; any field the server
 * omits stays null.
 */
using System;
using System.Text.Json.Serialization;

namespace Solraro.App.Services.License;

public sealed class RemoteLicenseResponse
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("nextCheckHours")]
    public int? NextCheckHours { get; set; }

    [JsonPropertyName("serverTimeUtc")]
    public DateTime? ServerTimeUtc { get; set; }
}
