/*
 * Groups consecutive OCR text rows into phrase ranges of inclusive row indices. A phrase ends
 * after strong end punctuation, or when the vertical gap or the height change between neighbouring
 * rows is too large. ComputeMedianRowHeightForGrouping derives a median row height from groups of
 * regions, which callers can pass as lensMedianRowHeight to BuildPhraseRanges along with the gap
 * and height factors. Without all three values, BuildPhraseRanges falls back to a rule based on
 * each row's median word height.
 */
namespace Solraro.App.Services.Ocr;

/// <summary>
/// Splits rows into continuous phrase ranges so downstream matching can work like Lens:
/// group words into phrases first, then match phrase bounding boxes.
/// </summary>
public static class LensPhraseRangeHelper
{
    private const double DefaultLegacyTranslationScaleBreakK = 1.5;

    public readonly record struct LensPhraseRow(string Text, double Top, double Bottom, double MedianWordHeight);

    public static double ComputeMedianRowHeightForGrouping(IEnumerable<IReadOnlyList<OcrRegion>>? rowGroups)
    {
        // A null input returns the same fixed 18.0 default as too few usable rows.
        if (rowGroups == null)
            return 18.0;

        var heights = rowGroups
            .Where(row => row != null && row.Count > 0)
            .Select(row =>
            {
                var top = row.Min(r => r.Bounds.Top);
                var bottom = row.Max(r => r.Bounds.Bottom);
                return bottom - top;
            })
            .Where(h => h >= 8.0 && h <= 80.0)
            .OrderBy(h => h)
            .ToList();

        // Heights outside 8–80 are dropped before taking the median, and at least three must
        // remain, otherwise 18.0 is returned; for example, heights 10, 20, 30, 40 give (20 + 30) /
        // 2 = 25.
        if (heights.Count >= 3)
        {
            var mid = heights.Count / 2;
            return heights.Count % 2 == 0
                ? (heights[mid - 1] + heights[mid]) / 2.0
                : heights[mid];
        }

        return 18.0;
    }

    public static List<(int Start, int End)> BuildPhraseRanges(
        IReadOnlyList<LensPhraseRow> rows,
        double? lensMedianRowHeight,
        double? lensGapK,
        double? lensHeightK,
        double legacyTranslationScaleBreakK = DefaultLegacyTranslationScaleBreakK)
    {
        var ranges = new List<(int Start, int End)>();
        if (rows == null || rows.Count == 0)
            return ranges;

        // Metric mode needs all three values; if any is null, the legacy rule below is used and
        // the zeroed values are ignored.
        var lensMetrics = lensMedianRowHeight.HasValue && lensGapK.HasValue && lensHeightK.HasValue;
        var medianRowHeight = lensMedianRowHeight ?? 0;
        var gapK = lensGapK ?? 0;
        var heightK = lensHeightK ?? 0;

        var phraseStart = 0;
        // Each pass decides whether to break between row i and row i+1; the last row is never
        // tested, so the final Add always closes the open phrase.
        for (var i = 0; i < rows.Count - 1; i++)
        {
            if (EndsWithStrongPunctuation(rows[i].Text))
            {
                ranges.Add((phraseStart, i));
                phraseStart = i + 1;
                continue;
            }

            var gap = rows[i + 1].Top - rows[i].Bottom;
            bool sameBatch;
            if (lensMetrics)
            {
                var maxLineGap = medianRowHeight * gapK;
                var hRef = rows[i].Bottom - rows[i].Top;
                var hCmp = rows[i + 1].Bottom - rows[i + 1].Top;
                var maxH = Math.Max(hRef, hCmp);
                // Relative height difference: heights 20 and 25 give 5 / 25 = 0.2, and zero-height
                // rows count as equal.
                var heightRatioDiff = maxH <= 0 ? 0 : Math.Abs(hRef - hCmp) / maxH;
                sameBatch = gap <= maxLineGap && heightRatioDiff <= heightK;
            }
            else
            {
                var hNext = rows[i + 1].MedianWordHeight > 0
                    ? rows[i + 1].MedianWordHeight
                    : rows[i + 1].Bottom - rows[i + 1].Top;
                var hCurr = rows[i].MedianWordHeight > 0
                    ? rows[i].MedianWordHeight
                    : rows[i].Bottom - rows[i].Top;
                var maxLineGap = hNext;
                // With the default factor 1.5, heights 10 and 16 break the phrase (16 > 15), while
                // 10 and 15 stay together.
                var scaleBreak = hNext > legacyTranslationScaleBreakK * hCurr
                    || hCurr > legacyTranslationScaleBreakK * hNext;
                sameBatch = gap <= maxLineGap && !scaleBreak;
            }

            if (!sameBatch)
            {
                ranges.Add((phraseStart, i));
                phraseStart = i + 1;
            }
        }

        ranges.Add((phraseStart, rows.Count - 1));
        return ranges;
    }

    private static bool EndsWithStrongPunctuation(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var last = text.TrimEnd();
        if (last.EndsWith("...", StringComparison.Ordinal))
            return true;

        // For non-blank text, TrimEnd leaves at least one character, so reading the last one is in
        // range.
        var c = last[^1];
        return c == '.' || c == '!' || c == '?' || c == '…';
    }
}
