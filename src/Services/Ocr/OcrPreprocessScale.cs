using System;

namespace Solraro.App.Services.Ocr
{
    /// <summary>
    /// Computes the resize scale applied to ROI crops before OCR so that
    /// detection and recognition operate inside their safe range
    /// (at least 720 px on the short side, at most 1980 px on the long side).
    ///
    /// The default factor is 1.5. Small captures receive a larger scale to
    /// lift the short side up to the floor. Large captures are clamped down
    /// so the long side does not exceed 1980 px. The factor never drops
    /// below 1.0.
    ///
    /// A pure-static calculator so the math can be exercised without spinning
    /// up the OCR engine or running detection itself.
    /// </summary>
    public static class OcrPreprocessScale
    {
        /// <summary>General default scale factor.</summary>
        public const double DefaultFactor = 1.5;

        /// <summary>Determines where the actual scale falls relative to the safe ranges.</summary>
        public enum ClampCase
        {
            Normal,
            Floor,
            Ceiling,
            Conflict,
        }

        /// <summary>Detection limit side length.</summary>
        public const double DetectionLimitSideLen = 736.0;

        /// <summary>Detection maximum side length.</summary>
        public const double DetectionMaxSideLen = 2000.0;

        /// <summary>Minimum short side after scaling.</summary>
        public const double SafeMinShortSide = 720.0;

        /// <summary>2000 * 0.99 = 1980; maximum long side after scaling.</summary>
        public const double SafeMaxLongSide = 1980.0;

        /// <summary>
        /// Compute the scale for an ROI with the given width and height.
        /// Non-positive sizes yield the default factor with zero result sides.
        /// </summary>
        public static ScaleResult Compute(int roiWidth, int roiHeight)
        {
            // A zero or negative side would divide by zero in the floor step, so those inputs skip
            // the math entirely.
            if (roiWidth <= 0 || roiHeight <= 0)
            {
                return new ScaleResult(DefaultFactor, ClampCase.Normal, 0.0, 0.0);
            }

            double shortRaw = Math.Min(roiWidth, roiHeight);
            double longRaw = Math.Max(roiWidth, roiHeight);

            double factor = DefaultFactor;
            ClampCase appliedCase = ClampCase.Normal;
            double resultShort = shortRaw * factor;
            // Example: a 300x200 crop gives 200 * 1.5 = 300 on the short side, below 720, so the
            // factor becomes 720 / 200 = 3.6.
            if (resultShort < SafeMinShortSide)
            {
                factor = SafeMinShortSide / shortRaw;
                appliedCase = ClampCase.Floor;
            }

            // The long side is checked with the factor after any floor lift, so a floored factor
            // can push it past the ceiling.
            double resultLong = longRaw * factor;
            if (resultLong > SafeMaxLongSide)
            {
                // Example: 2000x400 floors to 1.8 and would give a 3600 px long side; the floor
                // factor stays and the case is Conflict.
                if (appliedCase == ClampCase.Floor)
                {
                    // Floor and ceiling cannot both be met: flag the conflict
                    // and keep the floor scale.
                    appliedCase = ClampCase.Conflict;
                }
                else
                {
                    // Example: a 1800x1200 crop at 1.5 gives 2700 on the long side, so the factor
                    // becomes 1980 / 1800 = 1.1.
                    factor = SafeMaxLongSide / longRaw;
                    appliedCase = ClampCase.Ceiling;
                }
            }

            // A ceiling factor under 1.0 would shrink the crop; 1.0 wins, so very large crops can
            // still exceed 1980 px while reporting Ceiling.
            if (factor < 1.0)
            {
                factor = 1.0;
            }

            // Sides are recomputed here because the floor, ceiling and 1.0 clamps may each have
            // changed the factor.
            resultShort = shortRaw * factor;
            resultLong = longRaw * factor;
            return new ScaleResult(factor, appliedCase, resultShort, resultLong);
        }

        public readonly record struct ScaleResult(
            double Factor,
            ClampCase Case,
            double ResultShortSide,
            double ResultLongSide);
    }
}
