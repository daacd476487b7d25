namespace Solraro.App.Services.Overlay;

/// <summary>
/// A segment is confirmed only when it differs from the last confirmed one.
/// Long silence = new dialog boundary: after clearing, the empty marker lets the
/// very first confirmation of the new scene through.
/// </summary>
internal static class VoiceSegmentSessionGate
{
    /// <summary>
    /// Empty string, so after a clear any non-empty normalised segment differs and is confirmed.
    /// </summary>
    internal const string ClearedSegmentMarker = "";

    /// <summary>
    /// Ordinal, case-sensitive comparison: callers must pass already normalised text on both sides.
    /// </summary>
    internal static bool ShouldConfirmSegment(string completedNorm, string lastConfirmedSegmentNormalized) =>
        completedNorm != lastConfirmedSegmentNormalized;

    internal static string MarkSegmentConfirmed(string completedNorm) => completedNorm;
}
