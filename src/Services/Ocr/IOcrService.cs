using System.Threading;
using System.Threading.Tasks;

namespace Solraro.App.Services.Ocr;

/// <summary>
/// Abstraktion für das OCR-Subsystem zur Texterkennung auf Bildausschnitten.
/// </summary>
public interface IOcrService
{
    /// <summary>
    /// Führt OCR auf einem Subtitle-ROI einmalig durch. Überspringt die vollständige Inferenz, falls das Bild dem vorangegangenen Bild entspricht.
    /// </summary>
    /// <param name="bitmap">Rohes Bitmap des ROI.</param>
    /// <param name="cancellationToken">Cancellation Token für OCR-Abbruch.</param>
    /// <returns>Normalisierter OCR-Scan-Ergebnis (Fragment).</returns>
    Task<OcrScanResult> RecognizeSubtitleAsync(System.Drawing.Bitmap bitmap, CancellationToken cancellationToken);

    /// <summary>
    /// Führt OCR auf einem Lens-ROI einmalig durch.
    /// </summary>
    /// <param name="bitmap">Rohes Bitmap des ROI.</param>
    /// <param name="maxRegions">Anzahl gewünschter Wörter.</param>
    /// <param name="cancellationToken">Cancellation Token für OCR-Abbruch.</param>
    /// <param name="highQuality">Hohe Qualität (Standard true); false = niedrigere Priorität für gleichzeitigen Meeting-Lauf.</param>
    /// <returns>Normalisierter OCR-Scan-Ergebnis (Fragment).</returns>
    Task<OcrScanResult> RecognizeLensAsync(System.Drawing.Bitmap bitmap, int maxRegions, CancellationToken cancellationToken, bool highQuality = true);
}
