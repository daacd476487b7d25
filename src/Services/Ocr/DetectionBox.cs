using System.Windows;

namespace Solraro.App.Services.Ocr;

/// <summary>
/// Expõe a caixa normalizada do detector (0-1) e score da região.
/// </summary>
public sealed class DetectionBox
{
    /// <summary>
    /// Coordinates are in the 0 to 1 range relative to the detector input, not pixels.
    /// </summary>
    public Rect NormalizedRect { get; }
    public double Score { get; }

    public DetectionBox(Rect normalizedRect, double score)
    {
        NormalizedRect = normalizedRect;
        Score = score;
    }
}
