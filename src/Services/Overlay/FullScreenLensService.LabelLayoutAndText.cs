/*
 * Turns OCR word regions into row and phrase structure and into sized label rectangles for a lens
 * overlay, and cleans text before and after machine translation. BuildRowInfos produces rows with
 * text, vertical extent and a median word height, and BuildPhraseRanges reads those rows to cut
 * them into inclusive phrase index ranges. For label geometry, CalculateCollisionCap finds a
 * right-hand limit from neighbouring words and CalculateOptimalLabelSize uses it while widening
 * the box, wrapping merged text and stepping the font down. Every width estimate goes through
 * EstimateTextWidth. On the text side, PreprocessUnitText yields a cleaned string plus a multiline
 * flag of the kind SegmentUnitSoft takes, and PostprocessTranslatedUnit tidies the translated
 * result; all members are static and share no instance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Translation;
using Solraro.App.ViewModels;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using MessageBox = System.Windows.MessageBox;
using WinFormsCursor = System.Windows.Forms.Cursor;

namespace Solraro.App.Services.Overlay
{
    public sealed partial class FullScreenLensService : IDisposable
    {
        // Group rows into phrase blocks: split when gap > line height OR when line height scale changes (UI/title vs body)

        private static List<RowInfo> BuildRowInfos(
            IReadOnlyList<IReadOnlyList<OcrRegion>> originalGroup,
            IReadOnlyList<OcrRegion> originalRegions)
        {
            // A null or empty group gives an empty row list, so callers see zero rows rather than
            // an exception.
            if (originalGroup == null || originalGroup.Count == 0)
            {
                return new List<RowInfo>();
            }

            // result and rowVerticalBounds are filled in the same loop iteration, so index i in
            // both always refers to the same row; the second pass depends on this alignment.
            var result = new List<RowInfo>(originalGroup.Count);
            var rowVerticalBounds = new List<(double RowTop, double RowBottom, double RowCenter)>(originalGroup.Count);

            // First pass: build rows from the raw group
            foreach (var row in originalGroup)
            {
                // Empty rows are skipped before anything is appended, which keeps the two lists
                // aligned and leaves no blank RowInfo entries.
                if (row == null || row.Count == 0)
                {
                    continue;
                }

                // Region texts are trimmed and whitespace-only pieces dropped, then joined with
                // single spaces into the row text.
                var text = string.Join(" ", row.Select(r => r.Text.Trim())
                    .Where(t => !string.IsNullOrWhiteSpace(t)));
                // The row spans from its highest top to its lowest bottom; for example, tops 100
                // and 102 with bottoms 120 and 118 give top 100, bottom 120 and center 110.
                var rowTop = row.Min(r => r.Bounds.Top);
                var rowBottom = row.Max(r => r.Bounds.Bottom);
                var rowCenter = (rowTop + rowBottom) / 2.0;
                rowVerticalBounds.Add((rowTop, rowBottom, rowCenter));
                var rowHeight = rowBottom - rowTop;

                // The fourth value starts as the full row height and is replaced in the second
                // pass below.
                result.Add(new RowInfo(text, rowTop, rowBottom, rowHeight));
            }

            // Reached when every row in the group was null or empty.
            if (result.Count == 0)
            {
                return result;
            }

            // Second pass: assign ALL raw OcrRegions to rows by
            // vertical bounds so that MedianHeight is computed from the full row, not just filtered words.
            var allRowRegions = result.Select(_ => new List<OcrRegion>()).ToList();
            // Without raw regions every row's region list stays empty, so each row's height falls
            // back to its own bottom minus top.
            if (originalRegions != null && originalRegions.Count > 0)
            {
                // Heights outside 8 to 80 are left out so tiny specks or huge boxes do not skew
                // the representative height.
                var repHeights = originalRegions
                    .Select(w => w.Bounds.Height)
                    .Where(h => h >= 8.0 && h <= 80.0)
                    .OrderBy(h => h)
                    .ToList();
                // 18.0 is used when no region height falls inside the accepted range.
                double repHeight = repHeights.Count > 0 ? CalculateMedian(repHeights) : 18.0;
                // Each row band is widened by half the representative height on both sides; with
                // 18 that is 9, so a row spanning 100 to 120 accepts region centers from 91 to
                // 129.
                double verticalTolerance = repHeight * 0.5;

                foreach (var region in originalRegions)
                {
                    // Regions are matched to rows by their vertical center only; horizontal
                    // position plays no part.
                    double cy = region.Bounds.Top + region.Bounds.Height / 2.0;
                    int bestIdx = -1;
                    double bestDist = double.MaxValue;
                    // Among all rows whose widened band contains the center, the one with the
                    // nearest center wins; the strict comparison keeps the earlier row on a tie.
                    for (int idx = 0; idx < rowVerticalBounds.Count; idx++)
                    {
                        var (rowTop, rowBottom, rowCenter) = rowVerticalBounds[idx];
                        if (cy >= rowTop - verticalTolerance && cy <= rowBottom + verticalTolerance)
                        {
                            double d = Math.Abs(cy - rowCenter);
                            if (d < bestDist)
                            {
                                bestDist = d;
                                bestIdx = idx;
                            }
                        }
                    }
                    // A region outside every widened band is not assigned to any row and does not
                    // affect any median.
                    if (bestIdx >= 0)
                    {
                        allRowRegions[bestIdx].Add(region);
                    }
                }
            }

            // For each row, recompute MedianHeight from all its regions
            for (int i = 0; i < result.Count; i++)
            {
                var regionsInRow = allRowRegions[i];
                var regionHeights = regionsInRow
                    .Select(w => w.Bounds.Height)
                    .Where(h => h >= 8.0 && h <= 80.0)
                    .ToList();
                double currentRowHeight = result[i].Bottom - result[i].Top;
                // The height uses only in-range regions assigned to this row, falling back to the
                // row's box height when there are none.
                double medianH = regionHeights.Count > 0
                    ? CalculateMedian(regionHeights)
                    : currentRowHeight;
                // Text, top and bottom are kept; only the height value is swapped for the
                // recomputed one.
                result[i] = new RowInfo(result[i].Text, result[i].Top, result[i].Bottom, medianH);
            }

            return result;
        }

        // Returns (startIndex, endIndex) inclusive; each range is one phrase (split at strong punctuation)
        private static List<(int Start, int End)> BuildPhraseRanges(IReadOnlyList<RowInfo> rows)
        {
            var ranges = new List<(int, int)>();
            // Null or empty input yields no ranges at all, not a single empty range.
            if (rows == null || rows.Count == 0)
            {
                return ranges;
            }

            // start is the first row of the phrase being built; the loop stops one short of the
            // end because each step compares row i with row i+1.
            int start = 0;
            for (int i = 0; i < rows.Count - 1; i++)
            {
                var rowCurrent = rows[i];
                // A row ending in strong punctuation closes its phrase no matter how close the
                // next row is.
                if (EndsWithStrongPunctuation(rowCurrent.Text))
                {
                    ranges.Add((start, i));
                    start = i + 1;
                    continue;
                }

                var rowNext = rows[i + 1];
                // The gap is negative when the rows overlap vertically, which never triggers a
                // split on its own.
                double gap = rowNext.Top - rowCurrent.Bottom;
                // MedianHeight is used when positive; otherwise the row's box height stands in,
                // here and for the current row.
                double nextH = rowNext.MedianHeight > 0 ? rowNext.MedianHeight : rowNext.Bottom - rowNext.Top;
                double currentH = rowCurrent.MedianHeight > 0 ? rowCurrent.MedianHeight : rowCurrent.Bottom - rowCurrent.Top;
                // A scale break occurs when either row's height exceeds TranslationScaleBreakK
                // times the other's, separating differently sized text such as a title from its
                // body.
                bool differentScale = nextH > TranslationScaleBreakK * currentH || currentH > TranslationScaleBreakK * nextH;
                // The gap is compared with the next row's height; for example, a current bottom of
                // 120, a next top of 145 and a next height of 18 give a gap of 25, so a new phrase
                // starts.
                if (gap > nextH || differentScale)
                {
                    ranges.Add((start, i));
                    start = i + 1;
                }
            }

            // The final range always closes the last phrase, so the ranges cover every row index
            // once, in order, with no holes; rows "Hello." then "World" and "again" close together
            // give (0,0) and (1,2).
            ranges.Add((start, rows.Count - 1));
            return ranges;
        }

        /// <summary>
        /// Decides whether a row closes a phrase; commas, colons and semicolons do not count.
        /// </summary>
        private static bool EndsWithStrongPunctuation(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var t = text.TrimEnd();
            if (t.EndsWith("...", StringComparison.Ordinal)) return true;
            // After trimming trailing whitespace, the text counts when its final character is a
            // period, exclamation mark, question mark or the single-character ellipsis.
            char last = t[t.Length - 1];
            return last == '.' || last == '!' || last == '?' || last == '…';
        }

        // Merged block bounds from Word Boxes (OcrRegion.Bounds) so highlight matches dictionary pick.
        // Uses originalRegions when available; otherwise unions all regions in originalGroup.
        private static Rect GetGroupBoundsFromWordBoxes(
            IReadOnlyList<IReadOnlyList<OcrRegion>> originalGroup,
            IReadOnlyList<OcrRegion> originalRegions)
        {
            // Extreme starting values let the first region set all four edges.
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            // Raw regions take priority; the flattened group rows are used only when there are no
            // raw regions.
            IReadOnlyList<OcrRegion> regionsToUse = originalRegions != null && originalRegions.Count > 0
                ? originalRegions
                : originalGroup.SelectMany(row => row).ToList();
            // With no regions at all the result is an empty rectangle at the origin.
            if (regionsToUse.Count == 0) return default(Rect);
            foreach (var r in regionsToUse)
            {
                if (r.Bounds.Left < left) left = r.Bounds.Left;
                if (r.Bounds.Top < top) top = r.Bounds.Top;
                if (r.Bounds.Right > right) right = r.Bounds.Right;
                if (r.Bounds.Bottom > bottom) bottom = r.Bounds.Bottom;
            }
            // For example, boxes with left/top/right/bottom 10,20,50,40 and 60,22,90,38 give a
            // Rect at (10,20) with width 80 and height 20.
            return new Rect(left, top, right - left, bottom - top);
        }

        // Determine if there is a collision to the right of the label rect (words in ROI not in current group).
        // Uses left edges: exclusion enabled iff at least one other box has left > labelRect.Left; cap at minimum such left edge.
        private static (double CollisionCapRight, bool HasCollision) CalculateCollisionCap(
            Rect labelRectBase,
            IReadOnlyList<OcrRegion> allOcrRegions,
            Rect currentGroupBounds,
            Rect roi,
            IReadOnlyList<OcrRegion> currentGroupRegions,
            int screenOffsetY)
        {
            // The label's vertical edges are compared with region edges shifted by screenOffsetY,
            // while horizontal edges are compared unshifted.
            double labelTop = labelRectBase.Top;
            double labelBottom = labelRectBase.Bottom;
            double labelLeft = labelRectBase.Left;

            // Build set of region bounds in the current group (match by left, top (screen), right, bottom)
            var currentGroupBoundsSet = new HashSet<(double Left, double Top, double Right, double Bottom)>();
            // The group's own boxes are keyed with the same Y shift used in the scan below, so the
            // exact tuple match can recognise them.
            foreach (var region in currentGroupRegions)
            {
                double left = region.Bounds.Left;
                double top = region.Bounds.Top + screenOffsetY;
                double right = region.Bounds.Right;
                double bottom = region.Bounds.Bottom + screenOffsetY;
                currentGroupBoundsSet.Add((left, top, right, bottom));
            }

            // Min-left-edge exclusion: smallest left among same-row boxes with left > labelRect.Left.
            double? candidateLeft = null;
            // Every OCR region is a candidate blocker unless one of the checks below rules it out.
            foreach (var region in allOcrRegions)
            {
                double regionLeft = region.Bounds.Left;
                double regionTop = region.Bounds.Top + screenOffsetY;
                double regionBottom = region.Bounds.Bottom + screenOffsetY;
                double regionRight = region.Bounds.Right;

                // Only boxes starting strictly to the right of the label's left edge can limit its
                // growth to the right.
                if (regionLeft <= labelLeft) continue;
                // Words belonging to the label's own group never count as collisions; the match
                // needs all four edges to be exactly equal.
                if (currentGroupBoundsSet.Contains((regionLeft, regionTop, regionRight, regionBottom))) continue;

                // Row overlap ≥ 50%
                double overlapTop = Math.Max(labelTop, regionTop);
                // Overlap is measured against the shorter of the two heights; a label spanning 100
                // to 130 and a region spanning 110 to 125 overlap by 15 out of 15, a ratio of 1.0.
                double overlapBottom = Math.Min(labelBottom, regionBottom);
                double overlapHeight = Math.Max(0, overlapBottom - overlapTop);
                double minHeight = Math.Min(labelBottom - labelTop, regionBottom - regionTop);
                // Zero height on either side gives a ratio of 0, so degenerate boxes never
                // collide.
                double overlapRatio = minHeight > 0 ? overlapHeight / minHeight : 0.0;

                // Boxes sharing at least half their height with the label count as the same line,
                // and the smallest such left edge is kept.
                if (overlapRatio >= 0.5)
                {
                    if (!candidateLeft.HasValue || regionLeft < candidateLeft.Value)
                    {
                        candidateLeft = regionLeft;
                    }
                }
            }

            if (candidateLeft.HasValue)
            {
                // The cap sits 4 px short of the nearest blocker, so a blocker at x = 400 limits
                // the label's right edge to 396.
                double collisionCapRight = candidateLeft.Value - 4.0;
                return (collisionCapRight, true);
            }

            // Without a collision the cap value is 0 and HasCollision is false, so callers must
            // check the flag before using the cap.
            return (0, false);
        }

        // Greedy wrap to n lines by words (for merged label when width cap exceeded)
        private static string SplitGreedyIntoNLines(string text, int nLines)
        {
            // One line or fewer requested returns the text untouched.
            if (nLines <= 1) return text;

            // Only spaces separate words; runs of spaces collapse because empty entries are
            // removed.
            var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return text;

            var result = new List<string>();
            // Words are spread evenly by count, not by width; 7 words over 3 lines give 3 per
            // line, producing lines of 3, 3 and 1 words.
            int wordsPerLine = (int)Math.Ceiling(words.Length / (double)nLines);

            for (int i = 0; i < nLines; i++)
            {
                int start = i * wordsPerLine;
                int end = Math.Min(start + wordsPerLine, words.Length);
                // Fewer lines than requested can result; 4 words over 3 lines give 2 per line, so
                // only two lines are produced.
                if (start < words.Length)
                {
                    result.Add(string.Join(" ", words.Skip(start).Take(end - start)));
                }
            }

            // Post-processing: if the last line consists of a single key token,
            // move it to the end of the previous line
            for (int i = result.Count - 1; i >= 1; i--)
            {
                // The scan runs from the last line upward, so RemoveAt never shifts a line that
                // has not been visited yet.
                var line = result[i].Trim();
                if (string.IsNullOrEmpty(line)) continue;
                
                // Check if the last line is a single key token
                var tokens = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A line holding only a bracketed token such as "[TIME]" is appended to the line
                // above and removed, so a tag is never left alone on its own line.
                if (tokens.Length == 1 && IsSingleKeyToken(tokens[0]))
                {
                    // Move the key token to the end of the previous line
                    result[i - 1] = result[i - 1].TrimEnd() + " " + line;
                    result.RemoveAt(i);
                }
            }

            // Lines are joined with \n and any empty ones are dropped.
            return string.Join("\n", result.Where(line => !string.IsNullOrEmpty(line)));
        }

        // Check if a token is a single key token (bracketed and ≤20 chars, like [ TIME ])
        // Allows up to 20 characters to accommodate longer bracketed tokens while preventing
        // essay-level strings from being collapsed
        private static bool IsSingleKeyToken(string token)
        {
            // Tokens longer than 20 characters are rejected before the pattern test.
            if (string.IsNullOrEmpty(token) || token.Length > 20) return false;
            // The token must start with '[' and end with ']' with at least one character between
            // them, so "[]" does not match.
            return Regex.IsMatch(token, @"^\[.+\]$");
        }

        // Measure the required width for the display text (handles multiline)
        private static double MeasureRequiredWidth(string displayText, double fontSize)
        {
            // For multiline text the widest line sets the width, and the number of lines plays no
            // part.
            var displayLines = displayText.Split('\n');
            double maxLineWidth = 0.0;

            foreach (var line in displayLines)
            {
                double lineWidth = EstimateTextWidth(line, fontSize);
                if (lineWidth > maxLineWidth)
                {
                    maxLineWidth = lineWidth;
                }
            }

            return maxLineWidth;
        }

        // Estimate text width using monospace character width coefficient
        // Uses 0.6 as monospace char width coefficient for more accurate estimation
        private static double EstimateTextWidth(string text, double fontSize)
        {
            // Monospace char width coefficient: 0.6
            double charWidth = fontSize * 0.6;
            // Every character gets the same width, so 10 characters at 20 px estimate to 10 × 12 =
            // 120 px whatever the glyphs are.
            return text.Length * charWidth;
        }

        // Calculate label rect and font size based on OCR text height, then expand as read-only overlay
        private static (Rect LabelRect, double FontPx) CalculateLensLabelRectAndFont(
            string displayText,
            double absLeft,
            double absTop,
            double absWidth,
            double absHeight,
            IReadOnlyList<IReadOnlyList<OcrRegion>> originalGroup,
            IReadOnlyList<OcrRegion> originalRegions,
            double fontFactorJ)
        {
            // 1. Calculate typography from OCR
            double medianWordHeight = CalculateMedianWordHeight(originalGroup, originalRegions);
            // The font is the median word height times fontFactorJ, clamped between LensFontMinPx
            // and LensFontMaxPx.
            double fontPx = Math.Max(LensFontMinPx, Math.Min(LensFontMaxPx, medianWordHeight * fontFactorJ));

            // 2. Pre-measure text (ensure it fits within graphical limits)
            string[] displayLines = string.IsNullOrEmpty(displayText) 
                ? Array.Empty<string>() 
                : displayText.Split('\n');
            // Empty text still reserves the height of one line.
            int numLines = displayLines.Length;
            if (numLines == 0) numLines = 1;

            double lineHeight = fontPx * LensLineHeightFactor;
            double requiredHeight = numLines * lineHeight;
            
            // The widest line, estimated at the chosen font, sets the text width.
            double maxLineWidth = displayLines.Length > 0
                ? displayLines.Max(line => EstimateTextWidth(line, fontPx))
                : 0.0;

            double paddingH = fontPx * LensPadFactorX;
            double paddingV = fontPx * LensPadFactorY;

            // 3. Expand physical overlay rect (read-only extension) - no Hug snapping
            double finalWidth = Math.Max(absWidth, maxLineWidth + (2.0 * paddingH));
            double finalHeight = Math.Max(absHeight, requiredHeight + (2.0 * paddingV));

            var finalRect = new Rect(absLeft, absTop, finalWidth, finalHeight);

            return (finalRect, fontPx);
        }

        // Calculate font size needed to fit label (matched to OCR/background, not screen size).
        // Start at 28, step in 1px, floor at 6.
        private static double CalculateFontSizeToFitLabel(string displayText, double labelWidth, double labelHeight, double padding)
        {
            // Empty text or a non-positive box falls back to 14.
            if (string.IsNullOrEmpty(displayText) || labelWidth <= 0 || labelHeight <= 0)
            {
                return 14.0; // Default safe font size
            }

            // Each available dimension is kept at no less than 1 px even when padding exceeds the
            // box.
            double availableWidth = Math.Max(1.0, labelWidth - (padding * 2));
            double availableHeight = Math.Max(1.0, labelHeight - (padding * 2));

            var displayLines = displayText.Split('\n');
            int numLines = displayLines.Length;
            if (numLines == 0) return 14.0;

            // Sizes from 28 down to 6 are tried in 1 px steps and the first fit wins; "Hello
            // world" (11 chars) in 100 px width and 40 px height fails at 16 but fits at 15, using
            // 99 px wide and 18 px tall.
            for (double fs = 28.0; fs >= 6.0; fs -= 1.0)
            {
                double maxLineWidth = displayLines.Max(line => EstimateTextWidth(line, fs));
                double requiredHeight = numLines * fs * 1.2;
                if (maxLineWidth <= availableWidth && requiredHeight <= availableHeight)
                {
                    return fs;
                }
            }
            // When nothing fits, even the smallest size is returned and the text may overflow.
            return 6.0;
        }

        // Calculate optimal label size based on text width and collision detection
        // If text fits at target font size, keep target size.
        // If it doesn't fit the ideal bounds, widen the box first, then step the font down.
        private static (Rect LabelRect, double FontSize, string RenderText) CalculateOptimalLabelSize(
            string text,
            Rect labelRectBase,
            Rect roiRect,
            double viewportRight,
            double targetFontSize,
            double padding,
            bool hasCollision,
            double collisionCapRight,
            bool isMergedLabel,
            int originalRowCount)
        {
            double labelLeft = labelRectBase.Left;
            double baseWidth = labelRectBase.Width;
            
            // This is the inner text width of the base box once padding is taken from both sides.
            double baseTextWidth = baseWidth - (padding * 2);
            
            // The right edge may not pass the ROI, or the collision cap when one exists, whichever
            // is further left.
            double capRight = roiRect.Right;
            if (hasCollision)
            {
                capRight = Math.Min(capRight, collisionCapRight);
            }

            // 1. Calculate text width at TARGET FONT SIZE FIRST. 
            double fontSize = targetFontSize;
            double textWidth = MeasureRequiredWidth(text, fontSize);
            
            // If it fits at our target size, return immediately without shrinking the font
            if (textWidth <= baseTextWidth)
            {
                // Every returned rect is the base rect grown by padding on all four sides; only
                // its width varies between branches.
                return (new Rect(labelLeft - padding, labelRectBase.Top - padding, baseWidth + (padding * 2), labelRectBase.Height + (padding * 2)), fontSize, text);
            }
            
            // The width runs from the padded left edge to the desired right edge, clipped at
            // capRight; with left 100, padding 4, text 200 and cap 250 it is 250 − 96 = 154, too
            // narrow for 200, so the code goes on.
            double finalLabelWidth = Math.Min(labelLeft + textWidth + (padding * 2), capRight) - (labelLeft - padding);

            // When the cap does not clip, the inner width is the text width plus one padding, so
            // this test always passes; it fails only when capRight cuts the box short.
            if (textWidth <= finalLabelWidth - (padding * 2))
            {
                return (new Rect(labelLeft - padding, labelRectBase.Top - padding, finalLabelWidth, labelRectBase.Height + (padding * 2)), fontSize, text);
            }
            
            // A merged label on one line is wrapped into as many lines as the original OCR rows
            // before any font reduction, while text that already has newlines keeps them.
            string renderText = isMergedLabel && !text.Contains('\n') ? SplitGreedyIntoNLines(text, originalRowCount) : text;
            
            // The font steps down in 1 px from the target and never goes below 12; a target under
            // 12 skips the loop and goes straight to the fallback.
            for (double fs = targetFontSize; fs >= 12.0; fs -= 1.0)
            {
                double width;
                // For wrapped text the widest line decides the width.
                if (isMergedLabel && renderText.Contains('\n'))
                {
                    var lines = renderText.Split('\n');
                    width = lines.Max(line => EstimateTextWidth(line, fs));
                }
                else
                {
                    width = MeasureRequiredWidth(renderText, fs);
                }

                // The smaller font lets the text fit the original box, so no widening is needed.
                if (width <= baseTextWidth)
                {
                    return (new Rect(labelLeft - padding, labelRectBase.Top - padding, baseWidth + (padding * 2), labelRectBase.Height + (padding * 2)), fs, renderText);
                }
                
                // Otherwise the box is widened toward the cap again at this font size.
                finalLabelWidth = Math.Min(labelLeft + width + (padding * 2), capRight) - (labelLeft - padding);
                double availableWidthInBox = finalLabelWidth - (padding * 2);

                if (width <= availableWidthInBox)
                {
                    return (new Rect(labelLeft - padding, labelRectBase.Top - padding, finalLabelWidth, labelRectBase.Height + (padding * 2)), fs, renderText);
                }
            }
            
            // At the 12 px floor the rect is still clipped at capRight, so text wider than the cap
            // is returned at that width without further change.
            fontSize = 12.0;
            if (isMergedLabel && renderText.Contains('\n'))
            {
                var lines = renderText.Split('\n');
                textWidth = lines.Max(line => EstimateTextWidth(line, fontSize));
            }
            else
            {
                textWidth = MeasureRequiredWidth(renderText, fontSize);
            }
            
            finalLabelWidth = Math.Min(labelLeft + textWidth + (padding * 2), capRight) - (labelLeft - padding);
            return (new Rect(labelLeft - padding, labelRectBase.Top - padding, finalLabelWidth, labelRectBase.Height + (padding * 2)), fontSize, renderText);
        }

        // Human-readability preprocess for OCR/web overlay before sending to translator.
        // Normalizes newlines, collapses whitespace, fixes punctuation spacing, normalizes ellipsis,
        // and metadata junk filtering is applied as early as possible.
        // This pass does NOT merge lines; wasMultiline indicates original multiline structure.
        private static string PreprocessUnitText(string input, out bool wasMultiline)
        {
            // The flag is set first so it has a value even on the null return.
            wasMultiline = false;
            if (input == null) return string.Empty;

            string s = RegexNormalizeNewline.Replace(input, "\n");
            // The multiline flag reflects the input after newline normalisation, before any line
            // is cleaned.
            wasMultiline = s.Contains('\n');

            var lines = s.Split('\n');
            var resultLines = new List<string>();

            foreach (var nextLine in lines)
            {
                // Blank lines stay as empty entries so the line count and positions survive into
                // the output.
                var current = nextLine.Trim();
                if (string.IsNullOrEmpty(current))
                {
                    resultLines.Add(string.Empty); // preserve empty line
                    continue;
                }

                // Collapse whitespace within line
                var collapsed = RegexCollapseWhitespace.Replace(current, " ");

                // Metadata junk filter (game UI / debug overlay) — applied as early as possible
                var normalized = RegexNormalizeEllipsis.Replace(
                    RegexFixPunctuationSpace.Replace(collapsed, "$1$2"),
                    "...");
                // Junk filtering removes whole tokens only; a line made entirely of junk ends up
                // as an empty string but still takes up its line.
                var tokens = normalized.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var kept = new List<string>();
                foreach (var tok in tokens)
                {
                    if (!JunkTokens.Contains(tok))
                    {
                        kept.Add(tok);
                    }
                }
                // The kept tokens are rejoined with single spaces, so tabs between words become
                // spaces too.
                var candidate = string.Join(" ", kept);

                // Mechanical uppercase spacing (words glued by OCR reading, not nominal/mechanical splitting)
                var processedLine = ApplyMechanicalUppercaseSpacing(candidate);

                resultLines.Add(processedLine);
            }

            var result = string.Join("\n", resultLines);

            // Single-line input returns its one processed line with nothing appended.
            if (!wasMultiline)
            {
                return resultLines.Count > 0 ? resultLines[0] : string.Empty;
            }
            return result;
        }

        // Mechanical uppercase spacing for words glued by OCR (reading concern, not nominal/mechanical splitting)
        private static string ApplyMechanicalUppercaseSpacing(string input)
        {
            // Null becomes an empty string; whitespace-only input is returned unchanged.
            if (string.IsNullOrWhiteSpace(input))
            {
                return input ?? string.Empty;
            }

            // Normalize casing boundaries (e.g., helloWorld -> hello World)
            var spaced = RegexUppercaseSplit.Replace(input, " $1");
            // Removes any space that the insertion placed at the very start of the string.
            spaced = spaced.TrimStart();

            // Collapse any accidental double spaces introduced in the process
            spaced = RegexCollapseWhitespace.Replace(spaced, " ");

            // Whitespace is collapsed once more because the inserted spaces can sit next to
            // existing ones.
            return spaced;
        }

        // Split text by punctuation boundaries: ; : . , ? ! followed by whitespace or end of string
        // Also handles numeric decimals and thousands separators (don't split on them)
        private static List<string> SplitByPunctuation(string text)
        {
            // Null or whitespace-only text gives an empty list rather than one empty part.
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<string>();
            }

            var parts = new List<string>();
            var currentPart = new System.Text.StringBuilder();

            // Each character is appended before the boundary test, so the punctuation stays at the
            // end of its own part.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                currentPart.Append(c);

                // Check if this is a punctuation boundary
                if (c == '.' || c == ',' || c == ';' || c == ':' || c == '?' || c == '!')
                {
                    // Check if this is the end of the string or followed by whitespace
                    bool isEndOfString = (i == text.Length - 1);
                    // Punctuation counts as a boundary only at the end of the text or before
                    // whitespace, so "3.5" and "a,b" are never split there.
                    bool isFollowedByWhitespace = !isEndOfString && char.IsWhiteSpace(text[i + 1]);

                    if (isEndOfString || isFollowedByWhitespace)
                    {
                        // Check for numeric decimals/thousands (don't split on them)
                        bool shouldSplit = true;
                        if (i > 0 && i < text.Length - 1)
                        {
                            char prevChar = text[i - 1];
                            char nextChar = text[i + 1];
                            
                            // Check if it's a numeric decimal or thousands separator
                            // Pattern: digit + punctuation + digit
                            if ((c == ',' || c == '.') && char.IsDigit(prevChar) && char.IsDigit(nextChar))
                            {
                                shouldSplit = false; // Don't split on numeric decimals/thousands
                            }
                        }

                        if (shouldSplit)
                        {
                            // Parts are trimmed and empty ones dropped; "Hi, there. 3.5 ok" gives
                            // "Hi,", "there." and "3.5 ok".
                            var part = currentPart.ToString().Trim();
                            if (!string.IsNullOrEmpty(part))
                            {
                                parts.Add(part);
                            }
                            currentPart.Clear();

                            // Skip the whitespace after punctuation
                            if (isFollowedByWhitespace && i + 1 < text.Length)
                            {
                                // Only one whitespace character is skipped here; any further ones
                                // are trimmed off the next part.
                                i++; // Skip the whitespace character
                            }
                        }
                    }
                }
            }

            // Add any remaining text
            if (currentPart.Length > 0)
            {
                // Text after the last boundary becomes the final part.
                var part = currentPart.ToString().Trim();
                if (!string.IsNullOrEmpty(part))
                {
                    parts.Add(part);
                }
            }

            // If no punctuation was found, return the original text as a single part
            if (parts.Count == 0)
            {
                parts.Add(text.Trim());
            }

            return parts;
        }

        // Soft linguistic segmentation before MT
        private static string SegmentUnitSoft(string preprocessed, bool wasMultiline, out bool didSegment)
        {
            // The flag stays false unless one of the comma or sentence branches below actually
            // produces more than one piece.
            didSegment = false;
            if (string.IsNullOrEmpty(preprocessed)) return string.Empty;

            var length = preprocessed.Length;
            // Units shorter than 90 characters are passed through unchanged.
            if (length < 90)
            {
                return preprocessed;
            }

            int letters = preprocessed.Count(c => char.IsLetter(c));
            int digits = preprocessed.Count(c => char.IsDigit(c));
            int whitespaces = preprocessed.Count(c => char.IsWhiteSpace(c));
            // Symbols are everything that is not a letter, digit or whitespace; 100 characters
            // with 30 digits and 20 symbols give a ratio of 0.5, so the text is left alone.
            int symbols = length - letters - digits - whitespaces;
            double digitSymbolRatio = length > 0 ? (double)(digits + symbols) / length : 0.0;

            if (digitSymbolRatio >= 0.45)
            {
                return preprocessed;
            }

            // A match of any of these three patterns leaves the text unsegmented.
            if (RegexNoSegmentFraction.IsMatch(preprocessed) ||
                RegexNoSegmentStatName.IsMatch(preprocessed) ||
                RegexNoSegmentModifier.IsMatch(preprocessed))
            {
                return preprocessed;
            }

            int colonCount = preprocessed.Count(c => c == ':');
            // Three or more colons also leave the text as it is.
            if (colonCount >= 3)
            {
                return preprocessed;
            }

            var workingLines = new List<string>();
            // Multiline input is handled line by line so the original line structure is rebuilt at
            // the end.
            if (wasMultiline)
            {
                workingLines = preprocessed.Split('\n').ToList();
            }
            else
            {
                workingLines.Add(preprocessed);
            }

            var result = new List<string>();

            foreach (var nextLine in workingLines)
            {
                // Within a long unit, lines under 90 characters are still passed through
                // untouched.
                if (nextLine.Length < 90)
                {
                    result.Add(nextLine);
                    continue;
                }

                var parts = SplitOnStrongPunctuation(nextLine);
                if (parts.Count <= 1)
                {
                    // With no sentence break, comma grouping is tried instead; the result still
                    // stays on a single line.
                    var commaParts = SplitOnCommasIfNeeded(nextLine);
                    if (commaParts.Count > 1)
                    {
                        var merged = string.Join(" ", commaParts);
                        result.Add(merged);
                        didSegment = true;
                    }
                    else
                    {
                        result.Add(nextLine);
                    }
                    continue;
                }

                var sentenceCandidates = new List<string>();
                foreach (var sentence in parts)
                {
                    // Only sentences over 120 characters are regrouped at commas.
                    if (sentence.Length > 120)
                    {
                        var commaSplit = SplitOnCommasIfNeeded(sentence);
                        sentenceCandidates.AddRange(commaSplit);
                    }
                    else
                    {
                        sentenceCandidates.Add(sentence);
                    }
                }

                if (sentenceCandidates.Count > 1)
                {
                    didSegment = true;
                }

                // Sentences are joined back with spaces, so segmentation never adds newlines
                // inside a line.
                var combined = string.Join(" ", sentenceCandidates);
                result.Add(combined);
            }

            if (wasMultiline)
            {
                return string.Join("\n", result);
            }

            // Single-line input returns just the one processed line.
            return result.Count > 0 ? result[0] : string.Empty;
        }

        /// <summary>
        /// Splits after . ! ? ; or : when followed by whitespace or the end, keeping the mark with
        /// its part; "Go now: run. Stop" gives "Go now:", "run." and "Stop", while commas never
        /// split and numbers get no special handling.
        /// </summary>
        private static List<string> SplitOnStrongPunctuation(string text)
        {
            var parts = new List<string>();
            var current = new System.Text.StringBuilder();

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                current.Append(c);

                if (c == '.' || c == '!' || c == '?' || c == ';' || c == ':')
                {
                    bool atEnd = i == text.Length - 1;
                    bool followedByWs = !atEnd && char.IsWhiteSpace(text[i + 1]);
                    if (atEnd || followedByWs)
                    {
                        parts.Add(current.ToString().Trim());
                        current.Clear();
                    }
                }
            }

            if (current.Length > 0)
            {
                parts.Add(current.ToString().Trim());
            }

            // Empty fragments from trimming are filtered out.
            return parts.Where(s => !string.IsNullOrEmpty(s)).ToList();
        }

        /// <summary>
        /// Regroups comma-separated pieces into chunks of at most about 120 characters; text with
        /// fewer than two commas comes back whole as one item.
        /// </summary>
        private static List<string> SplitOnCommasIfNeeded(string text)
        {
            int commaCount = text.Count(c => c == ',');
            if (commaCount < 2)
            {
                return new List<string> { text };
            }

            var tokens = text.Split(',');
            var groups = new List<string>();
            var currentGroup = new System.Text.StringBuilder();

            foreach (var t in tokens)
            {
                var trimmed = t.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // A piece starts a new group only when adding it would push the current group past
                // 120 characters and the group is not empty, so a single piece longer than 120
                // still stays whole.
                var candidate = currentGroup.Length > 0 ? currentGroup + ", " + trimmed : trimmed;
                if (candidate.Length > 120 && currentGroup.Length > 0)
                {
                    // A trailing comma or space is trimmed before the group is stored.
                    groups.Add(currentGroup.ToString().TrimEnd(',', ' '));
                    currentGroup.Clear();
                    currentGroup.Append(trimmed);
                }
                else
                {
                    if (currentGroup.Length > 0) currentGroup.Append(", ");
                    currentGroup.Append(trimmed);
                }
            }

            if (currentGroup.Length > 0)
            {
                groups.Add(currentGroup.ToString());
            }

            // Reached when every comma-separated piece was empty, and returns the original text as
            // the only item.
            if (groups.Count <= 0)
            {
                return new List<string> { text };
            }
            return groups;
        }

        // Stabilize translation for human readability.
        private static string PostprocessTranslatedUnit(string translated, bool preserveNewlines)
        {
            // Null translations become an empty string.
            if (translated == null) return string.Empty;

            string s = RegexNormalizeNewline.Replace(translated, "\n");

            // With newlines preserved, each line is trimmed, collapsed and punctuation-fixed
            // separately, and blank lines are kept as empty entries.
            if (preserveNewlines)
            {
                var lines = s.Split('\n');
                var outLines = new List<string>();
                foreach (var nextLine in lines)
                {
                    var current = nextLine.Trim();
                    if (string.IsNullOrEmpty(current))
                    {
                        outLines.Add(string.Empty);
                        continue;
                    }

                    var collapsed = RegexCollapseWhitespace.Replace(current, " ");
                    var fixedPunct = RegexFixPunctuationSpace.Replace(collapsed, "$1$2");
                    outLines.Add(fixedPunct);
                }
                return string.Join("\n", outLines);
            }

            // Otherwise the whole result is flattened onto one line, and whitespace-only output
            // becomes empty.
            var trimmedAll = s.Trim();
            if (string.IsNullOrEmpty(trimmedAll))
            {
                return string.Empty;
            }

            // Any newline or carriage return left becomes a space before whitespace is collapsed
            // and punctuation spacing fixed.
            var singleLine = trimmedAll.Replace('\n', ' ').Replace('\r', ' ');
            var singleCollapsed = RegexCollapseWhitespace.Replace(singleLine, " ");
            var singleFixed = RegexFixPunctuationSpace.Replace(singleCollapsed, "$1$2");
            return singleFixed;
        }
    }
}
