namespace Solraro.App.Services.Performance;

/// <summary>
/// Snapshot immutabile delle risorse di sistema e del processo Solraro.
/// </summary>
public sealed class PerformanceSnapshot
{
    public int CpuCoreCount { get; init; }
    public double SystemCpuPercent { get; init; }
    public double SolraroCpuPercent { get; init; }

    /// <summary>
    /// Whole gigabytes only; fractional amounts are dropped by the int type.
    /// </summary>
    public int TotalRamGb { get; init; }
    public double SystemRamPercent { get; init; }
    public double SolraroRamPercent { get; init; }
}
