using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Solraro.App.Services.Ocr
{
    /// <summary>
    /// Projects OCR ROI pixel boxes from preprocess space back to source space
    /// by multiplying position and size by the inverse of the resize factor <c>k</c>.
    /// </summary>
    public static class OcrRegionCoordinateMapper
    {
        public static double ScaleBackFactor(double preprocessScale)
        {
            // Written as a negated comparison so NaN also falls back to 1.0, not only zero and
            // negatives.
            if (!(preprocessScale > 0))
            {
                return 1.0;
            }

            return 1.0 / preprocessScale;
        }

        /// <summary>
        /// Map regions emitted by the preprocessed crop back into source space.
        /// Returns the input unchanged when it is empty or the scale is non-positive or 1.
        /// </summary>
        public static IReadOnlyList<OcrRegion> ScaleToSource(IReadOnlyList<OcrRegion> regions, double preprocessScale)
        {
            // A factor within 1e-9 of 1 would leave boxes unchanged, so the same list is returned
            // instead of a copy.
            if (regions.Count == 0 || preprocessScale <= 0 || Math.Abs(preprocessScale - 1.0) < 1e-9)
            {
                return regions;
            }

            double scaleBack = ScaleBackFactor(preprocessScale);
            // Materialized with ToList so the scaling runs once and callers get a stable list.
            return regions.Select(r => ScaleRegion(r, scaleBack)).ToList();
        }
        /// <summary>
        /// Convenience overload that unpacks a result-object envelope into
        /// the flat ScaleToSource logic.
        /// </summary>
        public static IReadOnlyList<OcrRegion> ScaleToSource(OcrScanResult scan)
        {
            return ScaleToSource(scan.Regions, scan.PreprocessScale);
        }

        public static OcrRegion ScaleRegion(OcrRegion region, double scaleBack)
        {
            var original = region.Bounds;
            // Position and size share one factor, so the box scales about the image origin; e.g.
            // at k = 2 a box at (100, 40, 60x20) maps to (50, 20, 30x10).
            var scaled = new Rect(original.Left * scaleBack, original.Top * scaleBack,
                                  original.Width * scaleBack, original.Height * scaleBack);
            return new OcrRegion(region.Text, scaled, region.Confidence);
        }
    }
}
