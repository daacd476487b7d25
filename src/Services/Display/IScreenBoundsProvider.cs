using System.Drawing;

namespace Solraro.App.Services.Display;

/// <summary>
/// Abstraktion für DPI-sichere Bildschirmabmessungen im physischen Pixelmaßstab.
/// </summary>
public interface IScreenBoundsProvider
{
    /// <summary>
    /// Gibt die physikalischen Begrenzungsdaten des primären Bildschirms zurück.
    /// </summary>
    Rectangle GetBounds();

    /// <summary>
    /// Eindeutige monitorbasierte Kennung (z. B. für ROI-Profile und Kalibrier-Persistenz).
    /// </summary>
    string GetMonitorId();
}
