using System.Drawing;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace Solraro.App.Services.Display;

public static class ScreenBoundsHelper
{
    private static readonly Rectangle FallbackBounds = new(0, 0, 1920, 1080);

    /// <summary>
    /// Primary monitor bounds in physical pixels; 1920x1080 at the origin when no monitor can be
    /// read, so callers never get an empty rectangle.
    /// </summary>
    public static Rectangle GetSafeScreenBounds()
    {
        try
        {
            var bounds = WinFormsScreen.PrimaryScreen?.Bounds ?? Rectangle.Empty;
            return bounds.Width > 0 && bounds.Height > 0 ? bounds : FallbackBounds;
        }
        catch
        {
            return FallbackBounds;
        }
    }
}
