using System;

namespace Solraro.App.Services.Display;

public static class DipConverter
{
    /// <summary>
    /// Converts a rectangle in screen pixels to DIPs relative to a monitor's top-left corner,
    /// with the DPI scale of the monitor under the rectangle's centre: at scale 1.5 a 300x150 px
    /// rectangle at (2220, 300) on a monitor at (1920, 0) becomes 200x100 DIP at (200, 200).
    /// </summary>
    public static (double leftDip, double topDip, double widthDip, double heightDip) ScreenPxToMonitorRelativeDip(
        double leftPx,
        double topPx,
        double widthPx,
        double heightPx,
        double monitorLeftPx,
        double monitorTopPx,
        Func<int, int, double> dpiScaleAt)
    {
        var scale = dpiScaleAt((int)(leftPx + widthPx / 2.0), (int)(topPx + heightPx / 2.0));
        if (scale <= 0 || double.IsNaN(scale))
            scale = 1.0;

        return ((leftPx - monitorLeftPx) / scale,
            (topPx - monitorTopPx) / scale,
            widthPx / scale,
            heightPx / scale);
    }
}
