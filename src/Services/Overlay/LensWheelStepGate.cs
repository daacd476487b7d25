using System;

namespace Solraro.App.Services.Overlay;

/// <summary>
/// Logica pura del wheel resize lente (Ctrl+wheel): clamp area prima dello step,
/// determinazione se lo step produrrebbe cambio dimensioni. Nessuna dipendenza WPF.
/// </summary>
internal static class LensWheelStepGate
{
    /// <summary>Tolleranza per confronto dimensioni (px). Sotto questa soglia lo step si skippa silenziosamente.</summary>
    internal const double DimensionEpsilon = 0.001;

    /// <summary>
    /// Calcola le dimensioni target dopo uno step, applicando clamp area (min/max) prima del boundary clamp.
    /// </summary>
    internal static (double Width, double Height) ComputeClampedTargetDimensions(
        double baselineWidth,
        double baselineHeight,
        int steps,
        double stepFactor,
        double boundsWidth,
        double boundsHeight,
        double minAreaPercent,
        double maxAreaPercent)
    {
        // Steps are linear from the baseline, not compounded. With stepFactor 0.1, 3 steps give
        // scale 1.3 and -2 steps give 0.8.
        var scale = 1.0 + (steps * stepFactor);
        var width = baselineWidth * scale;
        var height = baselineHeight * scale;

        // The percentages are fractions of the bounds area: 0.05 of a 1000x1000 area is a minimum
        // of 50000 px².
        var screenArea = boundsWidth * boundsHeight;
        var targetArea = width * height;
        var minArea = screenArea * minAreaPercent;
        var maxArea = screenArea * maxAreaPercent;

        // Area limits are applied by a uniform square-root scale, so aspect ratio is kept. A zero
        // or negative area (scale at or below 0) skips the area clamp.
        if (targetArea < minArea && targetArea > 0)
        {
            // Example: a 100x50 target (5000) against a 20000 minimum gives sqrt(4) = 2, so the
            // result is 200x100.
            var areaScale = Math.Sqrt(minArea / targetArea);
            width *= areaScale;
            height *= areaScale;
        }
        else if (targetArea > maxArea && targetArea > 0)
        {
            var areaScale = Math.Sqrt(maxArea / targetArea);
            width *= areaScale;
            height *= areaScale;
        }

        // The bounds clamp runs last and can undo the maximum-area growth; a shape too wide for
        // the screen ends up limited by width.
        return LensResizeGeometry.ClampDimensionsToBounds(width, height, boundsWidth, boundsHeight);
    }

    /// <summary>
    /// Restituisce <c>true</c> se lo step <paramref name="direction"/> produrrebbe un cambio effettivo
    /// di dimensioni finali (dopo clamp area + boundary). <c>false</c> se le dimensioni coincidono già con il
    /// valore applicato (skip silenzioso).
    /// </summary>
    internal static bool WouldStepChangeDimensions(
        double currentWidth,
        double currentHeight,
        double baselineWidth,
        double baselineHeight,
        int currentSteps,
        int direction,
        double stepFactor,
        double boundsWidth,
        double boundsHeight,
        double minAreaPercent,
        double maxAreaPercent)
    {
        // The next size is recomputed from the baseline and the step count, not from the current
        // size, so it matches what the step would actually apply.
        var (nextWidth, nextHeight) = ComputeClampedTargetDimensions(
            baselineWidth,
            baselineHeight,
            currentSteps + direction,
            stepFactor,
            boundsWidth,
            boundsHeight,
            minAreaPercent,
            maxAreaPercent);

        // Only a change above the epsilon on either axis counts. A wheel step that is stuck at a
        // clamp returns false and is skipped.
        return Math.Abs(nextWidth - currentWidth) > DimensionEpsilon
            || Math.Abs(nextHeight - currentHeight) > DimensionEpsilon;
    }
}
