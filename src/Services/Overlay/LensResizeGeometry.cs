using System;
using System.Windows;

namespace Solraro.App.Services.Overlay;

/// <summary>
/// Geometria resize lente stile macOS: <see cref="LensResizeCenterModel.Center"/> su anchor;
/// clamp dim totali ≤ bounds.
/// </summary>
internal static class LensResizeGeometry
{
    /// <summary>Clamp max dims to bounds, preservando aspect ratio.</summary>
    internal static (double Width, double Height) ClampDimensionsToBounds(
        double width,
        double height,
        double boundsWidth,
        double boundsHeight)
    {
        // Sizes that already fit are returned unchanged, including zero sizes, which would
        // otherwise divide by zero.
        if (width <= boundsWidth && height <= boundsHeight)
            return (width, height);

        // The single, smaller factor keeps the aspect ratio. 1000x500 in 800x600 gives min(0.8,
        // 1.2) = 0.8, so the result is 800x400.
        var scale = Math.Min(boundsWidth / width, boundsHeight / height);
        return (width * scale, height * scale);
    }

    /// <summary>Session-space rect centered on (<paramref name="centerX"/>, <paramref name="centerY"/>), clamped to bounds.</summary>
    internal static Rect ComputeCenterClampedSessionRect(
        double centerX,
        double centerY,
        double targetWidth,
        double targetHeight,
        Rect bounds)
    {
        var (width, height) = ClampDimensionsToBounds(targetWidth, targetHeight, bounds.Width, bounds.Height);
        var left = centerX - width / 2.0;
        var top = centerY - height / 2.0;

        // The size was clamped to the bounds, so maxLeft is at least bounds.Left and the clamp
        // below stays consistent.
        var maxLeft = bounds.Left + bounds.Width - width;
        var maxTop = bounds.Top + bounds.Height - height;

        // The centre is dropped rather than the size: a lens near an edge slides inward and keeps
        // its full width and height.
        left = Math.Max(bounds.Left, Math.Min(left, maxLeft));
        top = Math.Max(bounds.Top, Math.Min(top, maxTop));

        return new Rect(left, top, width, height);
    }
}
