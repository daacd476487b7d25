/*
 * Filters OCR regions by dropping low-confidence, empty, stray single-character and number-like
 * text. FilterRegions passes each region to KeepRegion, which asks GetDiscardReason for the first
 * matching rule and writes that rule to the log when discard debugging is on. Rules run in a fixed
 * order and the first hit wins, so order only decides which reason is reported. The compiled
 * patterns are static and shared by every call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Ocr
{
    public static class OcrRegionFilters
    {
        /// <summary>
        /// Every pattern is anchored with ^ and $, so the whole trimmed text must match: "12" is
        /// numeric, "12a" is not.
        /// </summary>
        private static readonly Regex NumericPattern =
            new(@"^\d+$", RegexOptions.Compiled);
        private static readonly Regex PercentagePattern =
            new(@"^\d+%$", RegexOptions.Compiled);
        /// <summary>
        /// The optional dot and digits accept "5kg", "5.kg" and "5.25 kg"; IgnoreCase also accepts
        /// "KG".
        /// </summary>
        private static readonly Regex WeightPattern =
            new(@"^\d+\.?\d*\s*kg$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Same shape as the weight rule with a trailing "m", for example "10 m" or "3.5M".
        /// </summary>
        private static readonly Regex DistancePattern =
            new(@"^\d+\.?\d*\s*m$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex DecimalPattern =
            new(@"^\d+\.\d+$", RegexOptions.Compiled);
        public static IReadOnlyList<OcrRegion> FilterRegions(IReadOnlyList<OcrRegion> regions, string logCategory, string? scopeLabel = null)
        {
            var logger = FileLogger.Instance;
            // A scope label of "hud" gives the prefix "[hud] "; null or empty gives no prefix.
            string prefix = string.IsNullOrEmpty(scopeLabel) ? "" : $"[{scopeLabel}] ";
            // ToList runs the filter and its logging once here rather than on each later
            // enumeration.
            return regions
                .Where(r => KeepRegion(r, logger, logCategory, prefix))
                .ToList();
        }
        /// <summary>
        /// Returns the first-match rule name that causes <see cref="KeepRegion"/> to discard this region
        /// or <c>null</c> if the region should be kept.
        /// </summary>
        public static string GetDiscardReason(OcrRegion r)
        {
            string text = r.Text.Trim();

            // Confidence is checked before the text, so an empty region below 0.5 reports this
            // rule.
            if (r.Confidence < 0.5)
            {
                return "confidence_lt_0.5";
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return "empty_or_whitespace";
            }

            // Only single characters with confidence from 0.5 up to 0.6 reach this rule; "A" at
            // 0.55 is discarded here.
            if (text.Length == 1
                && r.Confidence < 0.6)
            {
                return "single_char_conf_lt_0.6";
            }

            // At confidence 0.6 or more, a single character that is not an ASCII letter or digit,
            // whitespace, punctuation or a symbol is discarded, such as "é".
            if (text.Length == 1
                && IsNonLatinSingleChar(text[0]))
            {
                return "non_latin_single_char";
            }

            if (NumericPattern.IsMatch(text)) return "numeric_only";
            if (PercentagePattern.IsMatch(text)) return "percentage";
            if (WeightPattern.IsMatch(text)) return "weight_kg";
            if (DistancePattern.IsMatch(text)) return "distance_m";
            if (DecimalPattern.IsMatch(text)) return "decimal";

            // Catches mixed text where digits dominate: "A12345" (5 of 6) is discarded, "HP1234"
            // (4 of 6) is kept.
            if (IsPrimarilyNumeric(text)) return "primarily_numeric";

            return null;
        }

        private static bool KeepRegion(OcrRegion r, FileLogger logger, string logCategory, string scopePrefix)
        {
            // The text and height are used only in the debug log line.
            string text = r.Text.Trim();
            double height = r.Bounds.Height;

            string discardReason = GetDiscardReason(r);
            if (discardReason is null)
            {
                return true;
            }

            // Checking the flag first avoids building the message when debugging is off.
            if (OcrDiscardDebugLogging.IsEnabled)
            {
                string logText = LogOneLine(text);
                logger.WriteLine(logCategory,
                    $"{scopePrefix}[OcrDiscardDebug] rule={discardReason} text=\"{logText}\" conf={r.Confidence:F3} bboxH={height:F1}");
            }

            return false;
        }

        private static string LogOneLine(string text)
        {
            return text.Replace("\r", " ").Replace("\n", " ");
        }

        private static bool IsNonLatinSingleChar(char c)
        {
            // Only ASCII letters and digits count as Latin here.
            if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                return false;
            }
            if (char.IsWhiteSpace(c) || char.IsPunctuation(c) || char.IsSymbol(c))
            {
                return false;
            }
            return true;
        }

        private static bool IsPrimarilyNumeric(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            int digits = text.Count(char.IsDigit);
            int total = text.Length;
            // The ratio must be strictly above 0.7, so 7 digits out of 10 is kept.
            return total > 0 && (double)digits / total > 0.7;
        }
    }
}
