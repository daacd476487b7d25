/*
 * UTC timestamps of license checks and the last status string returned by the server.
 */
using System;

namespace Solraro.App.Services.License;

public sealed class LicenseState
{
    public DateTime? LastValidUtc { get; set; }
    public DateTime? LastCheckUtc { get; set; }
    public DateTime? NextCheckUtc { get; set; }
    public string? LastKnownStatus { get; set; }
}
