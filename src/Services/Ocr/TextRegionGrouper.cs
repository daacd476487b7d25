/*
 * Splits OCR text regions into rows and then into paragraphs, and scores rows to decide whether
 * wide gaps should break them into separate clusters. Group sorts regions top to bottom and left
 * to right, then starts a new row whenever a region is too far from the previous one.
 * GroupParagraphs and GroupParagraphsByY consume those rows. The first uses fixed calibrated
 * distances. The second derives its distances from the median row height, configurable factors,
 * letter case and a line-wrap rule, and logs every merge decision. CalculateRowScore and
 * HasVerticalAlignment produce the score that ProcessRowWithSmartClustering uses to keep or merge
 * a row's gap-separated clusters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Solraro.App.Services.Ocr;

/// <summary>
/// Helper per raggruppare le text regions in righe e paragrafi.
/// </summary>
public class TextRegionGrouper
{
    private readonly Configuration.AppConfigurationService? _configService;
    /// <summary>
    /// These four thresholds are read from the shared calibration singleton on every access, so a
    /// recalibration during a run changes later comparisons.
    /// </summary>
    private double VerticalTolerance => _calibratedThresholds.VerticalTolerance;
    private double HorizontalGapTolerance => _calibratedThresholds.HorizontalGapTolerance;
    private double VerticalParagraphGap => _calibratedThresholds.VerticalParagraphGap;
    private double HorizontalAlignmentTolerance => _calibratedThresholds.HorizontalAlignmentTolerance;
    /// <summary>
    /// The LensY factors are read from the configuration service on each access and fall back to
    /// the literal default when no service was passed to the constructor.
    /// </summary>
    private double LensYGapFactorK => _configService?.LensYGroupGapK ?? 0.3;
    private double LensYHeightK => _configService?.LensYHeightK ?? 0.15;
    private double LensYWidthRatioK => _configService?.LensYWidthRatioK ?? 0.50;
    private double LensYUppercaseRatioThreshold => _configService?.LensYUppercaseRatioThreshold ?? 0.50;
    private double LensYGroupParagraphsXAlignK => _configService?.LensYGroupParagraphsXAlignK ?? 1.0;
    private readonly Calibration.CalibratedThresholdsService _calibratedThresholds = Calibration.CalibratedThresholdsService.Instance;
    
    public TextRegionGrouper(Configuration.AppConfigurationService? configService = null)
    {
        _configService = configService;
    }

    /// <summary>
    /// Each region is compared only with the last region added to the current row, not with the
    /// whole row, so a row grows as a chain of neighbouring boxes. Rows come out in the sorted
    /// order and are never empty; an empty input returns an empty list.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<OcrRegion>> Group(IReadOnlyList<OcrRegion> regions)
    {
        if (regions.Count == 0)
        {
            return Array.Empty<IReadOnlyList<OcrRegion>>();
        }

        // Sorting by top edge makes vertically close regions adjacent, so a single forward pass
        // can build rows.
        var ordered = regions
            .OrderBy(r => r.Bounds.Top)
            .ThenBy(r => r.Bounds.Left)
            .ToList();

        var rows = new List<List<OcrRegion>>();
        var currentRow = new List<OcrRegion> { ordered[0] };

        for (int i = 1; i < ordered.Count; i++)
        {
            var previous = currentRow[^1];
            var candidate = ordered[i];

            if (IsSameRow(previous, candidate))
            {
                currentRow.Add(candidate);
            }
            else
            {
                rows.Add(currentRow);
                currentRow = new List<OcrRegion> { candidate };
            }
        }

        rows.Add(currentRow);
        return rows;
    }

    /// <summary>
    /// Each row is compared with the row directly before it in the input, not with the paragraph
    /// built so far. A single row is returned unchanged, and each paragraph is the flat
    /// concatenation of its rows' regions.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<OcrRegion>> GroupParagraphs(IReadOnlyList<IReadOnlyList<OcrRegion>> rowGroups)
    {
        if (rowGroups.Count == 0)
        {
            return Array.Empty<IReadOnlyList<OcrRegion>>();
        }

        if (rowGroups.Count == 1)
        {
            return rowGroups;
        }

        var paragraphs = new List<List<OcrRegion>>();
        var currentParagraph = new List<OcrRegion>(rowGroups[0]);

        for (int i = 1; i < rowGroups.Count; i++)
        {
            var previousRowGroup = rowGroups[i - 1];
            var currentRowGroup = rowGroups[i];

            if (IsContinuationOfParagraph(previousRowGroup, currentRowGroup))
            {
                currentParagraph.AddRange(currentRowGroup);
            }
            else
            {
                paragraphs.Add(currentParagraph);
                currentParagraph = new List<OcrRegion>(currentRowGroup);
            }
        }

        paragraphs.Add(currentParagraph);
        return paragraphs;
    }

    /// <summary>
    /// Two regions share a row when their vertical centres are within VerticalTolerance and their
    /// horizontal gap is within HorizontalGapTolerance. Example: top 10 and height 20 give a centre
    /// of 20, and top 14 and height 20 give 24, so the difference is 4. With a at 0–50 and b at
    /// 60–110, the gap is max(60−50, 0−110) = 10.
    /// </summary>
    private bool IsSameRow(OcrRegion a, OcrRegion b)
    {
        var centerYA = a.Bounds.Top + (a.Bounds.Height / 2.0);
        var centerYB = b.Bounds.Top + (b.Bounds.Height / 2.0);
        if (Math.Abs(centerYA - centerYB) > VerticalTolerance)
        {
            return false;
        }

        // A negative gap means the boxes overlap and always passes. The gap is measured on the side
        // where the candidate lies: sorting by top can put a region after one to its right.
        var horizontalGap = Math.Max(b.Bounds.Left - a.Bounds.Right, a.Bounds.Left - b.Bounds.Right);
        return horizontalGap <= HorizontalGapTolerance;
    }

    /// <summary>
    /// The next row continues the paragraph only if it starts below the previous row's lowest
    /// bottom, with the gap no larger than VerticalParagraphGap, and its leftmost edge is within
    /// HorizontalAlignmentTolerance. Overlapping rows (negative gap) are treated as separate
    /// paragraphs.
    /// </summary>
    private bool IsContinuationOfParagraph(IReadOnlyList<OcrRegion> previousRowGroup, IReadOnlyList<OcrRegion> currentRowGroup)
    {
        if (previousRowGroup.Count == 0 || currentRowGroup.Count == 0)
        {
            return false;
        }

        var previousMinLeft = previousRowGroup.Min(r => r.Bounds.Left);
        var previousMaxBottom = previousRowGroup.Max(r => r.Bounds.Bottom);

        var currentMinLeft = currentRowGroup.Min(r => r.Bounds.Left);
        var currentMinTop = currentRowGroup.Min(r => r.Bounds.Top);

        var verticalGap = currentMinTop - previousMaxBottom;
        if (verticalGap < 0 || verticalGap > VerticalParagraphGap)
        {
            return false;
        }

        var leftDelta = Math.Abs(previousMinLeft - currentMinLeft);
        if (leftDelta > HorizontalAlignmentTolerance)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Scores how spread out a row is, from 0 to 6. Example: three boxes 20 wide at 0, 80 and 160
    /// give a total width of 60 over a span of 180, so the density is 0.33 (+2). Each 60-pixel gap
    /// is 3 average widths, so the average ratio is 3 (+2). A gap over 47.5 adds 1, for a score of
    /// 5 without vertical alignment. Rows with fewer than two regions score 0.
    /// </summary>
    public (int Score, double AvgSpaceRatio, double Density, bool HasWideGap) CalculateRowScore(IReadOnlyList<OcrRegion> row, bool hasVerticalAlignment = false)
    {
        if (row.Count <= 1)
        {
            return (0, 0.0, 0.0, false);
        }

        var sortedRow = row.OrderBy(r => r.Bounds.Left).ToList();

        double totalWidth = 0;
        for (int i = 0; i < sortedRow.Count; i++)
        {
            totalWidth += sortedRow[i].Bounds.Width;
        }
        double minLeft = sortedRow[0].Bounds.Left;
        double maxRight = sortedRow[0].Bounds.Right;
        for (int i = 1; i < sortedRow.Count; i++)
        {
            if (sortedRow[i].Bounds.Left < minLeft) minLeft = sortedRow[i].Bounds.Left;
            if (sortedRow[i].Bounds.Right > maxRight) maxRight = sortedRow[i].Bounds.Right;
        }
        // The span runs from the leftmost left edge to the rightmost right edge, so overlapping
        // boxes can make density exceed 1.
        var totalSpan = maxRight - minLeft;

        var avgWidth = totalWidth / sortedRow.Count;
        var density = totalSpan > 0 ? totalWidth / totalSpan : 0.0;

        double avgSpaceRatio = 0;
        bool hasWideGap = false;
        
        if (sortedRow.Count > 1)
        {
            double totalSpaceRatio = 0;
            for (int i = 0; i < sortedRow.Count - 1; i++)
            {
                // Gaps are taken between neighbours in left-to-right order, so overlapping boxes
                // give negative gaps that lower the average ratio.
                var gap = sortedRow[i + 1].Bounds.Left - sortedRow[i].Bounds.Right;
                var gapRatio = avgWidth > 0 ? gap / avgWidth : 0.0;
                totalSpaceRatio += gapRatio;

                if (gap > 47.5) 
                {
                    hasWideGap = true;
                }
            }
            avgSpaceRatio = totalSpaceRatio / (sortedRow.Count - 1);
        }

        var score = 0;

        if (avgSpaceRatio > 2.0)
        {
            score += 2;
        }
        else if (avgSpaceRatio > 1.5)
        {
            score += 1;
        }

        if (density < 0.4)
        {
            score += 2;
        }
        else if (density < 0.5)
        {
            score += 1;
        }

        if (hasWideGap)
        {
            score += 1;
        }

        if (hasVerticalAlignment)
        {
            score += 1;
        }

        return (score, avgSpaceRatio, density, hasWideGap);
    }

    /// <summary>
    /// Splits the row into clusters wherever a gap exceeds twice the average region width or 47.5
    /// pixels. The clusters are returned separately only when the score is 3 or more; any lower
    /// score returns all regions as a single group in left-to-right order. A negative score means
    /// none was supplied, so it is computed without the vertical-alignment bonus.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<OcrRegion>> ProcessRowWithSmartClustering(IReadOnlyList<OcrRegion> row, int score = -1)
    {
        if (row.Count == 0)
        {
            return Array.Empty<IReadOnlyList<OcrRegion>>();
        }

        if (row.Count == 1)
        {
            // A single region needs no gap analysis and is returned as one group.
            return new[] { new List<OcrRegion> { row[0] } };
        }

        var sortedRow = row.OrderBy(r => r.Bounds.Left).ToList();

        var totalWidth = 0.0;
        for (int i = 0; i < sortedRow.Count; i++)
        {
            totalWidth += sortedRow[i].Bounds.Width;
        }
        var avgWidth = totalWidth / sortedRow.Count;

        var clusters = new List<List<OcrRegion>>();
        var currentCluster = new List<OcrRegion> { sortedRow[0] };
        // This is the same absolute gap limit that CalculateRowScore uses for its wide-gap flag,
        // so both methods agree on what a wide gap is.
        const double gapThreshold = 47.5;

        for (int i = 0; i < sortedRow.Count - 1; i++)
        {
            var gap = sortedRow[i + 1].Bounds.Left - sortedRow[i].Bounds.Right;
            var gapRatio = avgWidth > 0 ? gap / avgWidth : 0.0;

            if (gapRatio > 2.0 || gap > gapThreshold)
            {
                clusters.Add(currentCluster);
                currentCluster = new List<OcrRegion> { sortedRow[i + 1] };
            }
            else
            {
                currentCluster.Add(sortedRow[i + 1]);
            }
        }
        clusters.Add(currentCluster);

        if (score < 0)
        {
            score = CalculateRowScore(row, false).Score;
        }

        if (score <= 1)
        {
            var allRegions = new List<OcrRegion>();
            foreach (var cluster in clusters)
            {
                allRegions.AddRange(cluster);
            }
            return new[] { allRegions };
        }
        else if (score >= 3)
        {
            return clusters;
        }
        else
        {
            var mergeResult = new List<OcrRegion>();
            foreach (var cluster in clusters)
            {
                mergeResult.AddRange(cluster);
            }
            return new[] { mergeResult };
        }
    }

    /// <summary>
    /// Reports column-like layout. A row counts as aligned when at least two other rows start
    /// within HorizontalAlignmentTolerance of it and have widths within 30% of their mean; at least
    /// three such rows are required. Example: widths 100 and 120 differ by 20, and 20/110 = 0.18
    /// passes. Fewer than three rows always returns false.
    /// </summary>
    public bool HasVerticalAlignment(IReadOnlyList<IReadOnlyList<OcrRegion>> rowGroups)
    {
        if (rowGroups.Count < 3)
        {
            return false;
        }

        var rowStats = new (double LeftPos, double Width)[rowGroups.Count];
        for (int i = 0; i < rowGroups.Count; i++)
        {
            if (rowGroups[i].Count == 0)
            {
                // Empty rows get zero width and are skipped both as subjects and as comparison
                // partners.
                rowStats[i] = (0, 0);
                continue;
            }

            double minLeft = double.MaxValue;
            double maxRight = double.MinValue;
            foreach (var r in rowGroups[i])
            {
                if (r.Bounds.Left < minLeft) minLeft = r.Bounds.Left;
                if (r.Bounds.Right > maxRight) maxRight = r.Bounds.Right;
            }
            rowStats[i] = (minLeft, maxRight - minLeft);
        }

        int alignedGroupsCount = 0;

        for (int i = 0; i < rowGroups.Count; i++)
        {
            if (rowStats[i].Width == 0) continue;

            int alignedCount = 1;

            for (int j = 0; j < rowGroups.Count; j++)
            {
                if (i == j || rowStats[j].Width == 0) continue;

                var leftDiff = Math.Abs(rowStats[i].LeftPos - rowStats[j].LeftPos);
                var widthDiff = Math.Abs(rowStats[i].Width - rowStats[j].Width);
                var widthAvg = (rowStats[i].Width + rowStats[j].Width) / 2.0;

                if (leftDiff < HorizontalAlignmentTolerance)
                {
                    if (widthAvg == 0 || (widthDiff / widthAvg) < 0.3)
                    {
                        alignedCount++;
                    }
                }
            }

            if (alignedCount >= 3)
            {
                alignedGroupsCount++;
            }
        }

        return alignedGroupsCount >= 3;
    }

    /// <summary>
    /// Returns paragraphs as lists of rows rather than flattened regions. Rows whose text is blank
    /// after trimming are dropped, and the rest are re-sorted by their top edge, so input order
    /// does not matter. Each adjacent pair is then merged or split by a standard rule or a
    /// wraparound override, and every decision is written to the file logger.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<IReadOnlyList<OcrRegion>>> GroupParagraphsByY(IReadOnlyList<IReadOnlyList<OcrRegion>> rowGroups)
    {
        if (rowGroups.Count == 0)
        {
            return Array.Empty<IReadOnlyList<IReadOnlyList<OcrRegion>>>();
        }

        var filteredRows = rowGroups.Where(row => row.Count > 0 && !string.IsNullOrWhiteSpace(string.Join(" ", row.Select(r => r.Text.Trim()).Where(t => !string.IsNullOrWhiteSpace(t))))).ToList();

        filteredRows = filteredRows.OrderBy(row => row.Min(r => r.Bounds.Top)).ToList();

        if (filteredRows.Count == 0)
        {
            return Array.Empty<IReadOnlyList<IReadOnlyList<OcrRegion>>>();
        }

        var allRowHeights = filteredRows.Select(row =>
        {
            var minTop = row.Min(r => r.Bounds.Top);
            var maxBottom = row.Max(r => r.Bounds.Bottom);
            return maxBottom - minTop;
        }).ToList();

        var logger = Logging.FileLogger.Instance;

        // Row heights outside 8–80 are left out of the median so that tiny noise boxes or tall
        // merged blocks do not skew it; they are only logged.
        var excludedRowHeights = allRowHeights.Where(h => h < 8 || h > 80).ToList();
        if (excludedRowHeights.Count > 0)
        {
            var excludedDebug = $"RIGHE ESCLUSE dal calcolo medianRowHeight: count={excludedRowHeights.Count}, heights=[{string.Join(", ", excludedRowHeights.Select(h => h.ToString("F1")))}]";
            logger.WriteLine("TextRegionGrouper", excludedDebug);
        }

        var rowHeights = allRowHeights.Where(h => h >= 8 && h <= 80).OrderBy(h => h).ToList();
        double medianRowHeight;
        // Example of the median: heights [10, 12, 20, 30] give index 2 and an even count, so the
        // median is (12+20)/2 = 16. With fewer than three usable heights, 18 is used instead.
        if (rowHeights.Count >= 3)
        {
            int medianIndex = rowHeights.Count / 2;
            medianRowHeight = rowHeights.Count % 2 == 0 
                ? (rowHeights[medianIndex - 1] + rowHeights[medianIndex]) / 2.0 
                : rowHeights[medianIndex];
        }
        else
        {
            medianRowHeight = 18; // Fallback
        }

        if (rowHeights.Count > 0)
        {
            var debugMin = rowHeights.Min();
            var debugMax = rowHeights.Max();
            var debugInfo = $"rowHeights per medianRowHeight: count={rowHeights.Count}, min={debugMin:F1}, max={debugMax:F1}, median={medianRowHeight:F1}, values=[{string.Join(", ", rowHeights.Select(h => h.ToString("F1")))}]";
            logger.WriteLine("TextRegionGrouper", debugInfo);
        }
        else
        {
            var debugInfo = $"rowHeights per medianRowHeight: count=0, usando fallback={medianRowHeight:F1}";
            logger.WriteLine("TextRegionGrouper", debugInfo);
        }

        // Calcolo baseline sincronizzate con filteredRows
        var rowRects = new List<Rect>(filteredRows.Count);
        var rowSignals = new List<RowSignals>(filteredRows.Count);

        for (int i = 0; i < filteredRows.Count; i++)
        {
            var row = filteredRows[i];
            var minLeft = row.Min(r => r.Bounds.Left);
            var minTop = row.Min(r => r.Bounds.Top);
            var maxRight = row.Max(r => r.Bounds.Right);
            var maxBottom = row.Max(r => r.Bounds.Bottom);
            var rowRect = new Rect(minLeft, minTop, maxRight - minLeft, maxBottom - minTop);
            rowRects.Add(rowRect);

            rowSignals.Add(AnalyzeRowSignals(row, rowRect));
        }

        var paragraphGroups = new List<List<IReadOnlyList<OcrRegion>>>();
        var currentParagraph = new List<IReadOnlyList<OcrRegion>> { filteredRows[0] };

        // Confronti e decisioni usano sempre indici della lista filtrata
        for (int i = 1; i < filteredRows.Count; i++)
        {
            var prevRow = filteredRows[i - 1];
            var currentRow = filteredRows[i];

            var prevRect = rowRects[i - 1];
            var currRect = rowRects[i];
            var prevSignals = rowSignals[i - 1];
            var currSignals = rowSignals[i];

            // This is true when the previous row opened the current paragraph, i.e. the candidate
            // would become its second line; only then is the width-ratio check applied. The
            // comparison is by reference against the stored row list.
            bool isFirstRow = currentParagraph.Count > 0 && currentParagraph[0] == prevRow;

            var gapY = currRect.Top - prevRect.Bottom;
            // Overlapping rows give a negative gap, which is clamped to 0 so they always pass the
            // gap test. Example: a median of 16 with the default factor 0.3 allows a gap of up to
            // 4.8.
            double clampedGapY = Math.Max(0, gapY); 
            var thresholdGap = medianRowHeight * LensYGapFactorK;
            bool mergeByGap = clampedGapY <= thresholdGap;
            
            double leftDelta = 0;
            double heightRef = 0;
            double thresholdXAlign = 0;
            bool mergeByXAlign = false;
            bool mergeByHeight = false;
            bool mergeByWidthRatio = true;
            
            // The alignment, height and width checks run only when the gap passes; otherwise the
            // standard merge already fails. Alignment example: heights 16 and 20 give heightRef
            // 18, so with the default factor 1.0 the left edges may differ by up to 18.
            if (mergeByGap)
            {
                leftDelta = Math.Abs(prevRect.Left - currRect.Left);
                heightRef = (prevSignals.Height + currSignals.Height) / 2.0;
                thresholdXAlign = heightRef * LensYGroupParagraphsXAlignK;
                mergeByXAlign = leftDelta <= thresholdXAlign;

                double maxHeight = Math.Max(prevSignals.Height, currSignals.Height);
                // Height difference relative to the taller row. Heights 16 and 20 give 4/20 = 0.2,
                // which fails the default limit of 0.15.
                var heightDiffRatio = maxHeight > 0 ? Math.Abs(prevSignals.Height - currSignals.Height) / maxHeight : 0.0;
                mergeByHeight = heightDiffRatio <= LensYHeightK;

                if (isFirstRow)
                {
                    // Requires the first line to be at least LensYWidthRatioK of the second's
                    // width. A 40-wide heading over a 200-wide line gives 0.2, which is below the
                    // default 0.5, so a short title starts its own paragraph.
                    var widthRatio = currSignals.Width > 0 ? prevSignals.Width / currSignals.Width : 1.0;
                    mergeByWidthRatio = widthRatio >= LensYWidthRatioK;
                }
            }

            // An all-caps row followed by a mostly lowercase row is kept apart, even when the
            // geometry matches.
            bool blockedByUppercaseProtection = prevSignals.UppercaseCategory == UppercaseFlag.Upper && currSignals.UppercaseCategory == UppercaseFlag.Lower;

            var textA = string.Join(" ", prevRow.Select(r => r.Text.Trim()).Where(t => !string.IsNullOrWhiteSpace(t)));
            var textB = string.Join(" ", currentRow.Select(r => r.Text.Trim()).Where(t => !string.IsNullOrWhiteSpace(t)));


            var isWraparound = false;
            var trimmedEndA = textA.TrimEnd();
            char lastChar = trimmedEndA.Length > 0 ? trimmedEndA[trimmedEndA.Length - 1] : '\0';
            // Wraparound applies when the upper row does not end with . ! ? : or ;, the lower row
            // starts with a lowercase letter, and the clamped gap is at most 1.5 times the mean of
            // the two row heights (heights 16 and 20 allow 27). It overrides every check of the
            // standard rule, including the uppercase block.
            var endsWithHardPunctuation = lastChar == '.' || lastChar == '!' || lastChar == '?' || lastChar == ':' || lastChar == ';';
            
            var firstChar = textB.TrimStart().Length > 0 ? textB.TrimStart()[0] : '\0';
            var startsWithLowercase = char.IsLower(firstChar);
            
            var refH = (prevRect.Height + currRect.Height) / 2.0;
            var softThreshold = refH * 1.5;
            var isGapSoftInWraparound = clampedGapY <= softThreshold;
            
            if (!endsWithHardPunctuation && startsWithLowercase && isGapSoftInWraparound)
            {
                isWraparound = true;
            }

            var standardMerge = mergeByGap && mergeByXAlign && mergeByHeight && mergeByWidthRatio && !blockedByUppercaseProtection;
            var shouldMerge = standardMerge || isWraparound;

            // A one-line summary of the gap calculation is logged only for the pair whose texts
            // contain these two fragments.
            if (textA.Contains("True Heart") && textB.Contains("Weapon-Fan"))
            {
                var mergeDecision = shouldMerge ? "MERGE" : "SPLIT";
                var debugLine = $"{medianRowHeight:F1} | {LensYGapFactorK:F2} | {thresholdGap:F1} | {clampedGapY:F1} | {mergeDecision}";
                logger.WriteLine("TextRegionGrouper", debugLine);
            }
            var gapStatus = mergeByGap ? "PASS" : "FAIL";
            var protectionStatus = blockedByUppercaseProtection ? "FAIL (UPPER->LOWER)" : "PASS";
            var heightStatus = mergeByHeight ? "PASS" : "FAIL";
            // The width check is shown as passing for non-first rows because it is not evaluated
            // for them.
            var widthStatus = (!isFirstRow || mergeByWidthRatio) ? "PASS" : "FAIL";
            var xAlignStatus = mergeByXAlign ? "PASS" : "FAIL";

            var mergeDebugLines = new string[9];
            mergeDebugLines[0] = $"[MERGE DEBUG] RigaA: \"{textA}\" | RigaB: \"{textB}\"";
            mergeDebugLines[1] = $"  currRect.Bottom = {prevRect.Bottom:F2} | nextRect.Top = {currRect.Top:F2}";
            mergeDebugLines[2] = $"  gapY = {clampedGapY:F2} | soglia = {thresholdGap:F2}  → {gapStatus}";
            mergeDebugLines[3] = $"  ratioA = {prevSignals.UppercaseRatio:F2} flagA = {prevSignals.UppercaseCategory}";
            mergeDebugLines[4] = $"  ratioB = {currSignals.UppercaseRatio:F2} flagB = {currSignals.UppercaseCategory}  → {protectionStatus}";
            mergeDebugLines[5] = $"  heightDiff = {Math.Abs(prevSignals.Height - currSignals.Height):F2} | soglia K_height = {LensYHeightK:F2}  → {heightStatus}";
            mergeDebugLines[6] = $"  widthRatio = {(currSignals.Width > 0 ? prevSignals.Width / currSignals.Width : 1.0):F2} | soglia K_width = {LensYWidthRatioK:F2} | isFirstRow = {isFirstRow}  → {widthStatus}";
            mergeDebugLines[7] = $"  xAlign: leftDelta={leftDelta:F2} heightRef={heightRef:F2} K={LensYGroupParagraphsXAlignK:F2} soglia={thresholdXAlign:F2}  → {xAlignStatus}";
            mergeDebugLines[8] = "  DECISIONE FINALE: " + (shouldMerge ? "MERGE" : "NO MERGE");
            foreach (var dbg in mergeDebugLines) logger.WriteLine("TextRegionGrouper", dbg);

            if (isWraparound)
            {
                var wraparoundLog = $"  wraparoundOverride=true standardMerge={standardMerge} gapY={gapY:F2} localRefHeight={refH:F2} endsWithHardPunctuation={endsWithHardPunctuation} startsWithLowercase={startsWithLowercase}";
                logger.WriteLine("TextRegionGrouper", wraparoundLog);
            }

            if (shouldMerge)
            {
                currentParagraph.Add(currentRow);
            }
            else
            {
                paragraphGroups.Add(currentParagraph);
                currentParagraph = new List<IReadOnlyList<OcrRegion>> { currentRow };
            }
        }

        // The last open paragraph is added after the loop; because filteredRows is non-empty here,
        // the result holds at least one paragraph.
        paragraphGroups.Add(currentParagraph);

        return paragraphGroups;
    }

    /// <summary>
    /// Only ASCII letters A–Z and a–z are counted, so accented letters and digits do not affect the
    /// ratio. A ratio at or above LensYUppercaseRatioThreshold (default 0.5) marks the row Upper,
    /// and below 0.15 marks it Lower. A row with no ASCII letters gets ratio 0 and is therefore
    /// Lower. Height and width are copied from the row's bounding rectangle.
    /// </summary>
    private RowSignals AnalyzeRowSignals(IReadOnlyList<OcrRegion> row, Rect rowRect)
    {
        // Null region texts are treated as empty here, whereas the text filter in
        // GroupParagraphsByY calls Trim on them directly.
        var combinedText = string.Join(" ", row.Select(r => r.Text ?? string.Empty));
        
        var lettersCount = 0;
        var uppercaseLettersCount = 0;
        
        foreach (var c in combinedText)
        {
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
            {
                lettersCount++;
                if (c >= 'A' && c <= 'Z')
                {
                    uppercaseLettersCount++;
                }
            }
        }

        double ratio = lettersCount > 0 ? (double)uppercaseLettersCount / lettersCount : 0.0;
        var category = UppercaseFlag.Mixed;
        
        if (ratio >= LensYUppercaseRatioThreshold)
        {
            category = UppercaseFlag.Upper;
        }
        else if (ratio < 0.15)
        {
            category = UppercaseFlag.Lower;
        }

        return new RowSignals
        {
            UppercaseRatio = ratio,
            UppercaseCategory = category,
            Height = rowRect.Height,
            Width = rowRect.Width
        };
    }

    private enum UppercaseFlag
    {
        Lower,
        Mixed,
        Upper
    }

    /// <summary>
    /// Holds the per-row values that GroupParagraphsByY compares between neighbouring rows;
    /// instances are created only by AnalyzeRowSignals.
    /// </summary>
    private sealed class RowSignals
    {
        public double UppercaseRatio { get; init; }
        public UppercaseFlag UppercaseCategory { get; init; }
        public double Height { get; init; }
        public double Width { get; init; }
    }
}
