/*
 * Copies pixels of the monitor reported by IScreenBoundsProvider into new GDI+ bitmaps on a
 * thread-pool thread. CaptureFullscreenAsync grabs the whole monitor with up to three attempts.
 * CaptureRegionAsync takes a monitor-relative rectangle, clips it to the monitor and captures it
 * once. The caller owns the returned bitmap and must dispose it, while a bitmap from a failed copy
 * is disposed before the exception leaves.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Solraro.App.Services.Display;
using Solraro.App.Services.Logging;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace Solraro.App.Services.Capture;

public sealed class ScreenCaptureService : IScreenCaptureService
{
    private readonly IScreenBoundsProvider _screenBoundsProvider;

    public ScreenCaptureService(IScreenBoundsProvider screenBoundsProvider)
    {
        _screenBoundsProvider = screenBoundsProvider ?? throw new ArgumentNullException(nameof(screenBoundsProvider));
    }

    public Task<System.Drawing.Bitmap> CaptureFullscreenAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            // The token is checked once before the first attempt and not between retries.
            cancellationToken.ThrowIfCancellationRequested();
            const int maxRetries = 3;
            Exception? lastException = null;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    // Bounds are read again on each attempt, so a retry uses the monitor's current
                    // size and position.
                    Rectangle bounds = _screenBoundsProvider.GetBounds();
                    MonitorDiagLogger.Write($"CaptureFullscreenAsync CopyFromScreen origin=({bounds.Left},{bounds.Top}) size=({bounds.Width}x{bounds.Height}) retry={i + 1}");
                    var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height);
                    try
                    {
                        using var graphics = System.Drawing.Graphics.FromImage(bitmap);
                        graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                    }
                    catch
                    {
                        // A failed attempt releases its bitmap before the retry or the final error.
                        bitmap.Dispose();
                        throw;
                    }
                    return bitmap;
                }
                catch (Exception ex) when (i < maxRetries - 1)
                {
                    // Because of the when filter, only the first two failures reach this block.
                    // The third attempt's exception leaves the loop unchanged.
                    lastException = ex;
                    System.Threading.Thread.Sleep(50); // Breve pausa prima del retry
                }
            }

            throw new InvalidOperationException($"CaptureFullscreenAsync fallito dopo {maxRetries} tentativi: {lastException?.Message}", lastException);
        }, cancellationToken);
    }

    public Task<System.Drawing.Bitmap> CaptureRegionAsync(Rect region, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Rectangle monitorBounds = _screenBoundsProvider.GetBounds();
            MonitorDiagLogger.Write($"CaptureRegionAsync monitorBounds Left={monitorBounds.Left} Top={monitorBounds.Top} regionRel=({region.Left:F0},{region.Top:F0},{region.Width:F0}x{region.Height:F0})");
            // Position is clamped into the monitor and size to the space that remains, each at
            // least 1 px, and the (int) casts drop fractions. Example: on a 1920x1080 monitor at
            // Left 1920, region (1900, 100, 100x50) gives x 1900, width min(100, 20) = 20 and absX
            // 3820.
            int x = (int)Math.Max(0, Math.Min(region.Left, monitorBounds.Width - 1));
            int y = (int)Math.Max(0, Math.Min(region.Top, monitorBounds.Height - 1));
            int width = (int)Math.Max(1, Math.Min(region.Width, monitorBounds.Width - x));
            int height = (int)Math.Max(1, Math.Min(region.Height, monitorBounds.Height - y));

            int absX = monitorBounds.Left + x;
            int absY = monitorBounds.Top + y;

            var bitmap = new System.Drawing.Bitmap(width, height);
            try
            {
                using var graphics = System.Drawing.Graphics.FromImage(bitmap);
                graphics.CopyFromScreen(new Point(absX, absY), Point.Empty, new Size(width, height));
            }
            catch
            {
                bitmap.Dispose();
                throw;
            }
            return bitmap;
        }, cancellationToken);
    }
}
