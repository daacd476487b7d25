using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows;

namespace Solraro.App.Services.Capture;

/// <summary>
/// Abstraktion für Screen-Capture-Subsystem.
/// </summary>
public interface IScreenCaptureService
{
    /// <summary>
    /// Erfasst ein Fullscreen-Bild des Primärmonitors.
    /// </summary>
    /// <param name="cancellationToken">Cancellation Token für Task-Abbruch.</param>
    /// <returns>Rohes Bitmap des gesamten Primärmonitors.</returns>
    Task<Bitmap> CaptureFullscreenAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Erfasst eine definierte Region des Bildschirms.
    /// </summary>
    /// <param name="region">ROI im Bildschirmraum.</param>
    /// <param name="cancellationToken">Cancellation Token für Task-Abbruch.</param>
    /// <returns>Rohes Bitmap der angeforderten Region.</returns>
    Task<Bitmap> CaptureRegionAsync(Rect region, CancellationToken cancellationToken);
}
