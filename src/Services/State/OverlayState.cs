namespace Solraro.App.Services.State
{
    /// <summary>
    /// Represents the immutable state of the overlay UI.
    /// </summary>
    /// <param name="IsScanEnabled">Whether the OCR scanning feature is enabled.</param>
    /// <param name="IsPlaybackActive">Whether text-to-speech playback is currently active.</param>
    /// <param name="IsVoiceEnabled">Whether voice features are enabled.</param>
    public sealed record OverlayState(
        bool IsScanEnabled = false,
        bool IsPlaybackActive = true,
        bool IsVoiceEnabled = false);
}
