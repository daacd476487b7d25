namespace Solraro.App.Services.Overlay;

/// <summary>
/// Incremented in <c>ClearVoiceTranslationAsync</c>: it works as a guard against
/// a late-arriving response from the previous line re-painting the overlay.
/// </summary>
internal static class VoiceDialogGeneration
{
    /// <summary>
    /// Take a snapshot before starting async work, then compare it with IsCurrent when the response
    /// arrives. Any Increment in between makes the snapshot stale.
    /// </summary>
    internal static long Capture(long generation) => generation;

    internal static long Increment(ref long generation)
    {
        // Atomic, so increments from concurrent callers are never lost.
        return System.Threading.Interlocked.Increment(ref generation);
    }

    internal static bool IsCurrent(long captured, long current) => captured == current;
}
