/*
 * Turns ROI-local OCR word boxes into translated labels and alert markers in screen coordinates,
 * and prepares those word boxes for translation. The grouping methods sort words top-then-left and
 * chain each word onto the last word of the current group while the two share a row and sit close.
 * Each group becomes one aggregated region with joined text, union bounds and mean confidence,
 * optionally paired with its member words. TryAddTranslatedRegion shifts a unit's word bounds by
 * the ROI origin, derives a font scale from the median word height, and caps growth to the right
 * at the nearest neighbouring word. It then sizes the label and anchors the label's bottom to the
 * group's bottom. CreateVisualLines builds lines by vertical overlap and splits them at wide gaps,
 * and MergeRoiOcrWithPriority merges three OCR sources with the earlier source winning on overlap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Calibration;

namespace Solraro.App.Services.Overlay;

public sealed partial class FullScreenLensService : IDisposable
{
    /// <summary>
    /// Appends an alert entry in place of a translation, with empty translated text, the alert
    /// display text and a fixed 11 pt font.
    /// </summary>
    private static void TryAddEdgeClipAlertRegion(
        List<TranslatedRegion> results,
        OcrRegion aggregatedRegion,
        IReadOnlyList<IReadOnlyList<OcrRegion>> originalGroup,
        IReadOnlyList<OcrRegion> originalRegions,
        Rect roi)
    {
        // The union is ROI-local, so both ROI origin components are added; e.g. ROI at (100,50)
        // and union at (10,5) gives screen (110,55), with width and height floored at 1 px.
        Rect unionOnRoi = GetGroupBoundsFromWordBoxes(originalGroup, originalRegions);
        double screenLeft = roi.Left + unionOnRoi.Left;
        double screenTop = roi.Top + unionOnRoi.Top;
        Rect screenBounds = new Rect(
            screenLeft,
            screenTop,
            Math.Max(1, unionOnRoi.Width),
            Math.Max(1, unionOnRoi.Height));

        results.Add(new TranslatedRegion(
            OriginalText: aggregatedRegion.Text.Trim(),
            TranslatedText: string.Empty,
            Bounds: screenBounds,
            Roi: roi,
            FontSize: 11.0,
            DisplayText: LensEdgeClipGate.AlertDisplayText,
            IsAlert: true));
    }

    private void TryAddTranslatedRegion(
        List<TranslatedRegion> results,
        bool usePrimaryLensPipeline,
        LensUnitWork unit,
        string translated,
        Rect roi,
        IReadOnlyList<OcrRegion> allOcrRegions)
    {
        // 1) Bounds sulla ROI (locale, 0..roi.Width/roi.Height)
        Rect groupOcr = GetGroupBoundsFromWordBoxes(unit.OriginalGroup, unit.OriginalRegions);
        // These edges are still relative to the ROI; the next block adds the ROI origin to each of
        // them.
        double groupLeftRaw = groupOcr.Left;
        double groupTopRaw = groupOcr.Top;
        double groupRightRaw = groupOcr.Right;
        double groupBottomRaw = groupOcr.Bottom;

        // 2) Converti in coordinate SCREEN assolute
        double groupLeft = roi.Left + groupLeftRaw;
        double groupTop = roi.Top + groupTopRaw;
        double groupRight = roi.Left + groupRightRaw;
        double groupBottom = roi.Top + groupBottomRaw;
        // Width and height are floored at 1 px, so a degenerate group still produces a usable
        // rectangle for sizing and collision checks.
        double groupWidth = Math.Max(1, groupRight - groupLeft);
        double groupHeight = Math.Max(1, groupBottom - groupTop);

        // Both branches run the same steps except one. The primary pipeline pre-splits the
        // translation into OriginalRowCount lines before sizing, while the other branch sizes the
        // unsplit text.
        if (usePrimaryLensPipeline)
        {
            Rect labelRectBase = new Rect(groupLeft, groupTop, groupWidth, groupHeight);

            // Font scale factor — calcolato sulle PAROLE (non sui bounds)
            double medianWordHeight = CalculateMedianWordHeight(unit.OriginalGroup, unit.OriginalRegions);
            // Font scale is 85% of the median word height, clamped to 12..28: median 20 gives 17,
            // median 10 gives 8.5 and is raised to 12, median 40 gives 34 and is cut to 28.
            double scaleFactorLens = Math.Max(12.0, Math.Min(28.0, 0.85 * medianWordHeight));

            Rect lensCollisionGuardBase = new Rect(
                groupLeft,
                groupTop,
                Math.Max(1.0, groupRight - groupLeft),
                Math.Max(1.0, groupBottom - groupTop));

            // The unit's own words are excluded from collision checks. When OriginalRegions is
            // null or empty, the flattened rows of OriginalGroup serve as that exclusion list.
            IReadOnlyList<OcrRegion> regionsForLensCollision = unit.OriginalRegions is { Count: > 0 }
                ? unit.OriginalRegions
                : unit.OriginalGroup.SelectMany(row => row).ToList();

            (double leftCapLens, bool hasCapLens) = CalculateCollisionCapForRoi(
                labelRectBase, allOcrRegions, lensCollisionGuardBase, roi, regionsForLensCollision);

            double roiRightEdge = roi.Right;

            // With more than one OCR row the label is rewrapped; e.g. 3 rows means the translation
            // is split greedily into 3 lines before measuring.
            bool usePriorityMultiLineRewrap = unit.OriginalRowCount > 1;
            string lensCandidateLines = usePriorityMultiLineRewrap
                ? SplitGreedyIntoNLines(translated, unit.OriginalRowCount)
                : translated;

            // The sizing call gets the label base, the ROI right edge, 4 px padding and the
            // collision cap, which counts only when hasCapLens is true. It returns the label
            // rectangle, the chosen font size and a mode.
            var (baseLabelSizeLens, optimalFontSizeLens, mode) = CalculateOptimalLabelSize(
                lensCandidateLines,
                labelRectBase,
                roi,
                roiRightEdge,
                scaleFactorLens,
                padding: 4.0,
                hasCapLens,
                leftCapLens,
                usePriorityMultiLineRewrap,
                originalRowCount: unit.OriginalRowCount);

            // ALLINEAMENTO BASELINE (identico al pipeline standard)
            // L'etichetta cresce verso l'alto ancorata alla baseline (bottom) del box OCR originale.
            double finalLabelTopLens = groupBottom - baseLabelSizeLens.Height;
            // Extra height grows upward from the group's bottom; e.g. bottom 300 and height 60
            // give top 240. A label taller than that bottom is clamped to screen y = 0, not to
            // roi.Top.
            if (finalLabelTopLens < 0) finalLabelTopLens = 0;

            // Only the top comes from the baseline anchoring; the left edge and the size come
            // straight from the sizing result.
            Rect adaptedRect = new Rect(
                baseLabelSizeLens.Left,
                finalLabelTopLens,
                baseLabelSizeLens.Width,
                baseLabelSizeLens.Height);

            // The stored translated text is the unsplit string even when the measured text was
            // split into lines.
            results.Add(new TranslatedRegion(unit.OriginalText, translated, adaptedRect, roi, optimalFontSizeLens, mode, false));
        }
        else
        {
            // Calcola bounding box unito delle parole (Uni)
            Rect labelRectBase = new Rect(groupLeft, groupTop, groupWidth, groupHeight);

            // Font scale factor — calcolato sulle PAROLE (non sui bounds)
            double medianWordHeight = CalculateMedianWordHeight(unit.OriginalGroup, unit.OriginalRegions);
            // Same clamp as the primary branch: 85% of the median word height, limited to 12..28.
            double scaleFactorLens = Math.Max(12.0, Math.Min(28.0, 0.85 * medianWordHeight));

            Rect lensCollisionGuardBase = new Rect(
                groupLeft,
                groupTop,
                Math.Max(1.0, groupRight - groupLeft),
                Math.Max(1.0, groupBottom - groupTop));

            IReadOnlyList<OcrRegion> regionsForLensCollision = unit.OriginalRegions is { Count: > 0 }
                ? unit.OriginalRegions
                : unit.OriginalGroup.SelectMany(row => row).ToList();

            (double leftCapLens, bool hasCapLens) = CalculateCollisionCapForRoi(
                labelRectBase, allOcrRegions, lensCollisionGuardBase, roi, regionsForLensCollision);

            double roiRightEdge = roi.Right;

            // Calcola dimensione etichetta
            bool usePriorityMultiLineRewrap = unit.OriginalRowCount > 1;
            
            // Unlike the primary branch, the raw translation is measured here, even when the
            // rewrap flag is set for multi-row units.
            var (baseLabelSizeLens, optimalFontSizeLens, mode) = CalculateOptimalLabelSize(
                translated,
                labelRectBase,
                roi,
                roiRightEdge,
                scaleFactorLens,
                padding: 4.0,
                hasCapLens,
                leftCapLens,
                usePriorityMultiLineRewrap,
                originalRowCount: unit.OriginalRowCount);

            // ALLINEAMENTO BASELINE
            // L'etichetta cresce verso l'alto ancorata alla baseline (bottom) del box OCR originale
            double finalLabelTopLens = groupBottom - baseLabelSizeLens.Height;
            // Same anchoring as above: top equals the group bottom minus the label height, floored
            // at 0.
            if (finalLabelTopLens < 0) finalLabelTopLens = 0;

            Rect adaptedRect = new Rect(
                baseLabelSizeLens.Left,
                finalLabelTopLens,
                baseLabelSizeLens.Width,
                baseLabelSizeLens.Height
            );

            results.Add(new TranslatedRegion(unit.OriginalText, translated, adaptedRect, roi, optimalFontSizeLens, mode, false));
        }
    }

    /// <summary>
    /// Scans all ROI words for the nearest one starting right of the label's left edge that
    /// overlaps at least half of the shorter height of label and word. It returns that word's left
    /// edge minus 4 px as a right-side cap, or (0, false) when nothing blocks.
    /// </summary>
    private static (double LeftCap, bool HasCap) CalculateCollisionCapForRoi(
        Rect labelRectBase,
        IReadOnlyList<OcrRegion> allOcrRegions,
        Rect currentGroupBounds,
        Rect roi,
        IReadOnlyList<OcrRegion> currentGroupRegions)
    {
        double labelTop = labelRectBase.Top;
        double labelBottom = labelRectBase.Bottom;
        double labelLeft = labelRectBase.Left;

        // Keys are exact screen-coordinate tuples, so a word is treated as part of the group only
        // if all four of its edges match a group word exactly.
        var guardKeys = new HashSet<(double, double, double, double)>();

        foreach (OcrRegion word in currentGroupRegions)
        {
            double gl = roi.Left + word.Bounds.Left;
            double gt = roi.Top + word.Bounds.Top;
            double gr = roi.Left + word.Bounds.Right;
            double gb = roi.Top + word.Bounds.Bottom;
            guardKeys.Add((gl, gt, gr, gb));
        }

        double? nearestBlockingLeft = null;
        foreach (OcrRegion word in allOcrRegions)
        {
            double wl = roi.Left + word.Bounds.Left;
            double wt = roi.Top + word.Bounds.Top;
            double wr = roi.Left + word.Bounds.Right;
            double wb = roi.Top + word.Bounds.Bottom;

            // Words that start at or left of the label's left edge never block.
            if (wl <= labelLeft) continue;
            if (guardKeys.Contains((wl, wt, wr, wb))) continue;

            double overlapStart = Math.Max(labelTop, wt);
            double overlapEnd = Math.Min(labelBottom, wb);
            double overlapHeight = Math.Max(0, overlapEnd - overlapStart);
            double labelHeight = labelBottom - labelTop;
            double wordHeight = wb - wt;
            double minHeight = Math.Min(labelHeight, wordHeight);
            // Overlap is divided by the shorter height. Label 100..140 against word 120..150 gives
            // 20/30 ≈ 0.67 and blocks; word 130..160 gives 10/30 ≈ 0.33 and is ignored. A zero
            // height yields 0 and is skipped.
            double normalizedOverlap = minHeight > 0 ? (overlapHeight / minHeight) : 0;

            if (normalizedOverlap < 0.5) continue;

            // The smallest left edge wins, so the cap comes from the closest blocking word.
            if (!nearestBlockingLeft.HasValue || wl < nearestBlockingLeft.Value)
                nearestBlockingLeft = wl;
        }

        if (!nearestBlockingLeft.HasValue)
            return (0.0, false);

        // Subtracting 4 px leaves a gap before the blocking word, the same size as the padding
        // passed to sizing.
        return (nearestBlockingLeft.Value - 4.0, true);
    }

    /// <summary>Unisce le regioni OCR delle tre fonti in ordine di priorità (F1, F2, F3),
    /// scartando quelle che si sovrappongono a regioni già accettate.</summary>
    private static IReadOnlyList<OcrRegion> MergeRoiOcrWithPriority(
        IReadOnlyList<OcrRegion> f1Regions,
        IReadOnlyList<OcrRegion> f2Regions,
        IReadOnlyList<OcrRegion> f3Regions)
    {
        // Order matters: F1 words are accepted first, so on overlap F1 beats F2 and F3. Candidates
        // from one source can also drop later candidates from that same source.
        var merged = new List<OcrRegion>(f1Regions.Count + f2Regions.Count + f3Regions.Count);
        AddNonOverlapping(merged, f1Regions);
        AddNonOverlapping(merged, f2Regions);
        AddNonOverlapping(merged, f3Regions);
        return merged;
    }

    private static void AddNonOverlapping(List<OcrRegion> merged, IReadOnlyList<OcrRegion> candidates)
    {
        foreach (OcrRegion candidate in candidates)
        {
            // Each candidate is compared with every region accepted so far, so the cost grows with
            // the product of the counts.
            bool overlaps = merged.Any(existing => IsOverlapping(existing.Bounds, candidate.Bounds));
            if (!overlaps) merged.Add(candidate);
        }
    }

    /// <summary>
    /// Two boxes count as overlapping when either IoU or containment (intersection over the smaller
    /// area) reaches its threshold. Two 10×10 boxes offset by 5 px give IoU 50/150 ≈ 0.33 and
    /// containment 0.5; a small box fully inside a large one has containment 1.0.
    /// </summary>
    private static bool IsOverlapping(Rect a, Rect b)
    {
        // Boxes that only touch produce a zero-area intersection, so both ratios come out 0.
        if (!a.IntersectsWith(b)) return false;
        var intersection = Rect.Intersect(a, b);
        if (intersection.IsEmpty) return false;

        double area = intersection.Width * intersection.Height;
        double areaA = a.Width * a.Height;
        double areaB = b.Width * b.Height;
        // A zero-area box on either side never counts as overlapping, which also keeps the
        // divisions below away from zero.
        if (areaA <= 0 || areaB <= 0) return false;

        double iou = area / (areaA + areaB - area);
        double containment = area / Math.Min(areaA, areaB);
        return iou >= OverlapIouThreshold || containment >= OverlapMinAreaThreshold;
    }

    /// <summary>
    /// Removes fixed fractions of the height from top and bottom: height 1000 with 0.1 and 0.05
    /// drops 100 and 50 rows and keeps 850 rows starting at row 100. The caller receives a new
    /// bitmap in every case.
    /// </summary>
    private Bitmap CropVerticalRegion(Bitmap source)
    {
        int topCropPx = (int)(source.Height * _topCropPercent);
        int bottomCropPx = (int)(source.Height * _bottomCropPercent);
        int croppedHeight = source.Height - topCropPx - bottomCropPx;

        // When the two crops consume the whole height, a full-size copy is returned instead of an
        // empty image.
        if (croppedHeight <= 0) return new Bitmap(source);

        Bitmap cropped = new Bitmap(source.Width, croppedHeight);
        using (Graphics g = Graphics.FromImage(cropped))
        {
            g.DrawImage(source, new Rectangle(0, 0, source.Width, croppedHeight),
                new Rectangle(0, topCropPx, source.Width, croppedHeight), GraphicsUnit.Pixel);
        }
        return cropped;
    }

    /// <summary>
    /// First pass: words sorted top-then-left join the current line while their vertical span
    /// touches the line's running span or lies within LensVerticalTolerance, and each added word
    /// widens that span. Second pass: each line is split where a horizontal gap exceeds a
    /// threshold.
    /// </summary>
    private List<VisualLine> CreateVisualLines(IReadOnlyList<OcrRegion> regions)
    {
        if (regions.Count == 0) return new List<VisualLine>();

        var sortedRegions = regions.OrderBy(r => r.Bounds.Top).ThenBy(r => r.Bounds.Left).ToList();
        var lines = new List<VisualLine>();
        if (sortedRegions.Count == 0) return lines;

        var currentLine = new VisualLine();
        currentLine.Words.Add(sortedRegions[0]);
        double lineTop = sortedRegions[0].Bounds.Top;
        double lineBottom = sortedRegions[0].Bounds.Bottom;

        for (int i = 1; i < sortedRegions.Count; i++)
        {
            var region = sortedRegions[i];
            double wordTop = region.Bounds.Top;
            double wordBottom = region.Bounds.Bottom;

            bool verticalIntersection = wordBottom >= lineTop && wordTop <= lineBottom;
            double verticalDistance = verticalIntersection
                ? 0
                : Math.Min(Math.Abs(wordTop - lineBottom), Math.Abs(lineTop - wordBottom));

            // The tolerance is read from the calibration singleton for every word, so calibration
            // changes made during the loop take effect immediately.
            double adaptiveThreshold = CalibratedThresholdsService.Instance.LensVerticalTolerance;

            if (verticalIntersection || verticalDistance < adaptiveThreshold)
            {
                currentLine.Words.Add(region);
                lineTop = Math.Min(lineTop, wordTop);
                lineBottom = Math.Max(lineBottom, wordBottom);
            }
            else
            {
                FinalizeVisualLine(currentLine);
                lines.Add(currentLine);
                currentLine = new VisualLine();
                currentLine.Words.Add(region);
                lineTop = wordTop;
                lineBottom = wordBottom;
            }
        }

        if (currentLine.Words.Count > 0)
        {
            FinalizeVisualLine(currentLine);
            lines.Add(currentLine);
        }

        var splitLines = new List<VisualLine>();
        foreach (var line in lines)
        {
            if (line.Words.Count <= 1)
            {
                splitLines.Add(line);
                continue;
            }

            // Sorting happens in place, so the first-pass line objects end up reordered left to
            // right.
            line.Words.Sort((a, b) => a.Bounds.Left.CompareTo(b.Bounds.Left));

            var gaps = new List<double>();
            for (int i = 0; i < line.Words.Count - 1; i++)
            {
                double gap = line.Words[i + 1].Bounds.Left - line.Words[i].Bounds.Right;
                gaps.Add(gap);
            }

            double averageGap = gaps.Count > 0 ? gaps.Average() : 0;
            // Gaps 5, 6 and 40 average 17, and the threshold is the larger of the calibrated gap
            // and 17 × TranslationScaleBreakK. Overlapping words produce negative gaps that lower
            // the average.
            double actualBreakThreshold = Math.Max(
                CalibratedThresholdsService.Instance.LensLargeGapThreshold,
                averageGap * TranslationScaleBreakK);

            var wordLists = new List<List<OcrRegion>>();
            var currentSplitWords = new List<OcrRegion> { line.Words[0] };
            for (int i = 0; i < line.Words.Count - 1; i++)
            {
                double gap = line.Words[i + 1].Bounds.Left - line.Words[i].Bounds.Right;
                if (gap > actualBreakThreshold)
                {
                    wordLists.Add(currentSplitWords);
                    currentSplitWords = new List<OcrRegion> { line.Words[i + 1] };
                }
                else
                {
                    currentSplitWords.Add(line.Words[i + 1]);
                }
            }

            // The last run is always added, so every multi-word line yields at least one split
            // line.
            wordLists.Add(currentSplitWords);

            foreach (var wordList in wordLists)
            {
                var splitLine = new VisualLine();
                splitLine.Words.AddRange(wordList);
                // Each split line is finalized again so its data reflects only its own words; the
                // unsplit multi-word lines are not returned.
                FinalizeVisualLine(splitLine);
                splitLines.Add(splitLine);
            }
        }

        return splitLines;
    }
    
    /// <summary>
    /// Raggruppa region orizzontali in frasi (consecutive Left→Right).
    /// </summary>
    private IReadOnlyList<OcrRegion> GroupHorizontalRegionsForLens(IReadOnlyList<OcrRegion> regions)
    {
        // Each candidate is compared with the last word added to the group, not with the group as
        // a whole, so a row forms by chaining word to word. Only the aggregated regions are
        // returned.
        if (regions.Count == 0) return Array.Empty<OcrRegion>();

        var sortedRegions = regions
            .OrderBy(r => r.Bounds.Top)
            .ThenBy(r => r.Bounds.Left)
            .ToList();

        var result = new List<OcrRegion>();
        var currentGroup = new List<OcrRegion> { sortedRegions[0] };

        for (int i = 1; i < sortedRegions.Count; i++)
        {
            var current = currentGroup[^1];
            var candidate = sortedRegions[i];

            if (IsSameRowAndCloseForLens(current, candidate))
            {
                currentGroup.Add(candidate);
            }
            else
            {
                if (currentGroup.Count > 0)
                {
                    var aggregated = CreateAggregatedRegionForLens(currentGroup);
                    result.Add(aggregated);
                }
                currentGroup = new List<OcrRegion> { candidate };
            }
        }

        if (currentGroup.Count > 0)
        {
            var aggregated = CreateAggregatedRegionForLens(currentGroup);
            result.Add(aggregated);
        }

        return result;
    }

    /// <summary>
    /// Same chaining as GroupHorizontalRegionsWithMapping, but it uses the configured lens
    /// tolerances and keeps the member words next to each aggregate.
    /// </summary>
    private IReadOnlyList<(OcrRegion Aggregated, IReadOnlyList<OcrRegion> Group)> GroupHorizontalRegionsLensWideTolerance(IReadOnlyList<OcrRegion> regions)
    {
        if (regions.Count == 0)
            return Array.Empty<(OcrRegion, IReadOnlyList<OcrRegion>)>();

        var sortedRegions = regions
            .OrderBy(r => r.Bounds.Top)
            .ThenBy(r => r.Bounds.Left)
            .ToList();

        var result = new List<(OcrRegion Aggregated, IReadOnlyList<OcrRegion> Group)>();
        var currentGroup = new List<OcrRegion> { sortedRegions[0] };

        for (int i = 1; i < sortedRegions.Count; i++)
        {
            var current = currentGroup[^1];
            var candidate = sortedRegions[i];

            if (IsSameRowAndCloseLensWideTolerance(current, candidate))
            {
                currentGroup.Add(candidate);
            }
            else
            {
                if (currentGroup.Count > 0)
                {
                    var aggregated = CreateAggregatedRegionForLens(currentGroup);
                    // A fresh list is assigned right after, so the returned read-only view's list
                    // receives no more additions.
                    result.Add((aggregated, currentGroup.AsReadOnly()));
                }
                currentGroup = new List<OcrRegion> { candidate };
            }
        }

        if (currentGroup.Count > 0)
        {
            var aggregated = CreateAggregatedRegionForLens(currentGroup);
            result.Add((aggregated, currentGroup.AsReadOnly()));
        }

        return result;
    }

    /// <summary>
    /// Falls back to 20 px vertical and 40 px horizontal tolerance when no configuration service is
    /// present. Centers at y 100 and 115 count as one row, and a gap from -10 to 40 px keeps words
    /// together.
    /// </summary>
    private bool IsSameRowAndCloseLensWideTolerance(OcrRegion a, OcrRegion b)
    {
        double verticalTolerance = _configService?.LensOcrVerticalTolerance ?? 20.0;
        double horizontalTolerance = _configService?.LensOcrHorizontalGapTolerance ?? 40.0;

        double aCenterY = a.Bounds.Top + a.Bounds.Height / 2;
        double bCenterY = b.Bounds.Top + b.Bounds.Height / 2;
        if (Math.Abs(aCenterY - bCenterY) > verticalTolerance) return false;

        double gap = b.Bounds.Left - a.Bounds.Right;
        // Up to 10 px of overlap is accepted, so a word starting further left than that breaks the
        // group even if it is vertically aligned.
        return gap <= horizontalTolerance && gap >= -10;
    }

    /// <summary>
    /// Groups words with the calibrated tolerances and returns each aggregate together with the
    /// words it was built from, which later sizing and collision steps need.
    /// </summary>
    private IReadOnlyList<(OcrRegion Aggregated, IReadOnlyList<OcrRegion> Group)> GroupHorizontalRegionsWithMapping(IReadOnlyList<OcrRegion> regions)
    {
        if (regions.Count == 0)
            return Array.Empty<(OcrRegion, IReadOnlyList<OcrRegion>)>();

        var sortedRegions = regions
            .OrderBy(r => r.Bounds.Top)
            .ThenBy(r => r.Bounds.Left)
            .ToList();

        var result = new List<(OcrRegion Aggregated, IReadOnlyList<OcrRegion> Group)>();
        var currentGroup = new List<OcrRegion> { sortedRegions[0] };

        for (int i = 1; i < sortedRegions.Count; i++)
        {
            var current = currentGroup[^1];
            var candidate = sortedRegions[i];

            if (IsSameRowAndCloseForLens(current, candidate))
            {
                currentGroup.Add(candidate);
            }
            else
            {
                if (currentGroup.Count > 0)
                {
                    var aggregated = CreateAggregatedRegionForLens(currentGroup);
                    result.Add((aggregated, currentGroup.AsReadOnly()));
                }
                currentGroup = new List<OcrRegion> { candidate };
            }
        }

        if (currentGroup.Count > 0)
        {
            var aggregated = CreateAggregatedRegionForLens(currentGroup);
            result.Add((aggregated, currentGroup.AsReadOnly()));
        }

        return result;
    }

    private bool IsSameRowAndCloseForLens(OcrRegion a, OcrRegion b)
    {
        // Tolleranze calibrate automaticamente.
        var cal = CalibratedThresholdsService.Instance;
        // Both tolerances come from the calibration singleton rather than from configuration,
        // unlike the wide-tolerance variant.
        double verticalTolerance = cal.VerticalTolerance;
        double horizontalTolerance = cal.HorizontalGapTolerance;

        double aCenterY = a.Bounds.Top + a.Bounds.Height / 2;
        double bCenterY = b.Bounds.Top + b.Bounds.Height / 2;
        if (Math.Abs(aCenterY - bCenterY) > verticalTolerance) return false;

        double gap = b.Bounds.Left - a.Bounds.Right;
        // Same gap rule as the wide variant: from 10 px of overlap up to the calibrated gap.
        return gap <= horizontalTolerance && gap >= -10;
    }

    /// <summary>
    /// Crea OcrRegion aggregato per Full Screen Lens (parole concatenate + bounding box unito).
    /// </summary>
    private static OcrRegion CreateAggregatedRegionForLens(IReadOnlyList<OcrRegion> group)
    {
        // Whitespace-only texts are dropped and the rest are trimmed and joined with single
        // spaces; e.g. "Hello ", " " and "world" give "Hello world".
        var words = group.Select(r => r.Text.Trim()).Where(t => !string.IsNullOrWhiteSpace(t));
        var concatenatedText = string.Join(" ", words);

        var left = group.Min(r => r.Bounds.Left);
        var top = group.Min(r => r.Bounds.Top);
        var right = group.Max(r => r.Bounds.Right);
        var bottom = group.Max(r => r.Bounds.Bottom);

        var regionBounds = new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
        // Confidence is a plain mean over every member, including words whose text was dropped.
        var confidence = group.Average(r => r.Confidence);

        return new OcrRegion(concatenatedText, regionBounds, confidence);
    }
}
