/*
 * Groups OCR text regions for the full-screen lens overlay. Fragments on the same horizontal band
 * are merged into single regions. Regions are chained into groups by vertical gap and horizontal
 * overlap. Rows are clustered into columns by their left edge, and each column is handed to
 * TextRegionGrouper.GroupParagraphsByY. Words are aggregated into lines. The height helpers return
 * medians and fall back to 18 when no usable height exists; the column diagnostic only writes to
 * FileLogger.Instance and never changes the grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Overlay
{
    /// <summary>
    /// Servizio singleton che gestisce la creazione e chiusura delle finestre full-screen
    /// (su tutti i monitor) per l'effetto "lente elicottero".
    /// </summary>
    public sealed partial class FullScreenLensService : IDisposable
    {
        #region HorizontalMerge (parola+al / complete words)

        /// <summary>
        /// Merges OCR fragments that lie on the same horizontal band and are separated by a small gap
        /// into a single region (texts joined with a space, confidence averaged).
        /// </summary>
        private static List<Ocr.OcrRegion> MergeHorizontalLineFragmentsLens(
            System.Collections.Generic.IReadOnlyList<Ocr.OcrRegion> regions,
            double xParam, double yParam)
        {
            // Null or empty input yields a new empty list rather than null, so callers can always
            // enumerate the result.
            if (regions == null || regions.Count == 0)
                return new List<Ocr.OcrRegion>();
            // A single region has nothing to merge with; it is wrapped in a new list so the
            // caller's collection is never returned.
            if (regions.Count == 1)
                return new List<Ocr.OcrRegion> { regions[0] };

            // Y è una banda orizzontale (yParam * altezza media), non un rapporto sulla sola altezza.
            var list = regions.OrderBy(r => r.Bounds.Top).ThenBy(r => r.Bounds.Left).ToList();
            // The index advances only when the current fragment finds no partner; after a merge it
            // is reset to the merged region so it can keep absorbing fragments to its right, and
            // the loop ends because each merge shrinks the list by one.
            int i = 0;
            while (i < list.Count)
            {
                var a = list[i];
                double centerYA = (a.Bounds.Top + a.Bounds.Bottom) / 2.0;
                // The whole list is searched, not just later entries, because sorting by Top can
                // place a same-line fragment that starts slightly higher before the current one; a
                // fragment qualifies only if it starts strictly right of the current fragment's
                // right edge.
                var candidates = list.Where(r => r.Bounds.Left > a.Bounds.Right).ToList();
                if (candidates.Count == 0) { i++; continue; }
                // Work on the average height of the two fragments.
                double hA = a.Bounds.Height;
                // Example: hA = 20 and a candidate of height 24 give avgH = 22; with yParam = 0.5
                // the two vertical centers may differ by at most 11 px.
                var compatible = candidates.Where(c =>
                {
                    double avgH = (hA + c.Bounds.Height) / 2.0;
                    double cy = (c.Bounds.Top + c.Bounds.Bottom) / 2.0;
                    // Y distance between fragment centers must stay in the horizontal band.
                    return Math.Abs(centerYA - cy) <= (avgH * yParam);
                }).ToList();
                if (compatible.Count == 0) { i++; continue; }
                // Only the nearest compatible fragment on the right is tried; if it fails the gap
                // test, the current fragment is not merged with any farther one on this pass.
                var b = compatible.OrderBy(c => c.Bounds.Left).First();
                double gap = b.Bounds.Left - a.Bounds.Right;
                // Horizontal gap between two fragments must not exceed the
                // larger of the two heights times the threshold.
                double compatibleH = Math.Max(a.Bounds.Height, b.Bounds.Height);
                // Example: heights 20 and 24 with xParam = 1.5 allow a gap of up to 36 px; a gap
                // of 40 px leaves both fragments separate.
                if (gap < 0 || gap > compatibleH * xParam) { i++; continue; }
                double l = Math.Min(a.Bounds.Left, b.Bounds.Left);
                double t = Math.Min(a.Bounds.Top, b.Bounds.Top);
                double r2 = Math.Max(a.Bounds.Right, b.Bounds.Right);
                double b2 = Math.Max(a.Bounds.Bottom, b.Bounds.Bottom);
                // The union rectangle is clamped to at least 1 px in each dimension so a
                // degenerate box never gets zero size.
                var combinedBounds = new Rect(l, t, Math.Max(1, r2 - l), Math.Max(1, b2 - t));
                // Merge text: fragments joined with a single space.
                string combinedText = (a.Text.TrimEnd() + " " + b.Text.TrimStart()).Trim();
                double combinedConf = (a.Confidence + b.Confidence) / 2.0;
                var combined = new Ocr.OcrRegion(combinedText, combinedBounds, combinedConf);
                int ia = i, ib = list.IndexOf(b);
                // The higher index is removed first so the lower index stays valid; e.g. ia = 2
                // and ib = 5 remove 5, then 2, and the merged region is inserted at 2.
                list.RemoveAt(Math.Max(ia, ib));
                list.RemoveAt(Math.Min(ia, ib));
                list.Insert(Math.Min(ia, ib), combined);
                i = Math.Min(ia, ib);
            }
            // After merges the list is roughly, but not strictly, in Top-then-Left order, because
            // merged boxes can grow upward.
            return list;
        }
        #endregion

        #region GroupByYOnly (between rows, stesso MAX_DELTA_Y / LINE_ASSIGNMENT)

        /// <summary>
        /// Robust median height: median of the heights within [LensHeightFilterMin×m, 2×m],
        /// where m is the global median, so that outliers do not inflate it.
        /// </summary>
        private static double ComputeRobustMedianHeight(System.Collections.Generic.IReadOnlyList<Ocr.OcrRegion> regions)
        {
            // Returns 18 as a fallback height for null or empty input.
            if (regions == null || regions.Count == 0)
                return 18.0;
            // Zero and negative heights are discarded so they cannot pull the median down.
            var heights = regions.Select(r => r.Bounds.Height).Where(h => h > 0).ToList();
            if (heights.Count == 0)
                return 18.0;
            var sorted = heights.OrderBy(h => h).ToList();
            // Example: heights 10, 12, 30, 40 give a global median of (12 + 30) / 2 = 21.
            double globalMedian = sorted.Count % 2 == 1
                ? sorted[sorted.Count / 2]
                : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2.0;
            // Outlier filter: accept heights in [0.4×m, 2.0×m] where m = global median
            var filtered = heights.Where(h => h >= LensHeightFilterMin * globalMedian && h <= LensHeightFilterMax * globalMedian).ToList();
            // If the outlier filter rejects every height, the unfiltered global median is returned
            // instead.
            if (filtered.Count == 0)
                return globalMedian;
            var sortF = filtered.OrderBy(h => h).ToList();
            if (sortF.Count % 2 == 1)
                return sortF[sortF.Count / 2];
            return (sortF[sortF.Count / 2 - 1] + sortF[sortF.Count / 2]) / 2.0;
        }

        /// <summary>
        /// Group regions in rows keyed primarily by Y: a region joins the current row when its
        /// vertical distance from the last one is at most k×H and their horizontal overlap is at
        /// least overlapMinFactor × the narrower width.
        /// </summary>
        private static List<List<Ocr.OcrRegion>> GroupByYOnly(
            IReadOnlyList<Ocr.OcrRegion> regions,
            double H,
            double k = LensGapYFactorKDefault,
            double overlapMinFactor = LensOverlapXMinFactorDefault)
        {
            if (regions == null || regions.Count == 0)
                return new List<List<Ocr.OcrRegion>>();

            // Sort by Top, then Left.
            var sorted = regions.OrderBy(r => r.Bounds.Top).ThenBy(r => r.Bounds.Left).ToList();

            var rows = new List<List<Ocr.OcrRegion>>();
            // Each new region is compared with the last region added to the group, not with the
            // group's first, so a chain of close regions can extend a group indefinitely.
            var current = new List<Ocr.OcrRegion>      { sorted[0] };

            for (int i = 1; i < sorted.Count; i++)
            {
                var last    = current[current.Count - 1];
                var next    = sorted[i];

                // A: delta Y between bottom of last element and top of next
                double deltaY = next.Bounds.Top - last.Bounds.Bottom;

                // B: horizontal overlap between the two regions
                double overlap    = Math.Max(0,
                    Math.Min(last.Bounds.Right, next.Bounds.Right) -
                    Math.Max(last.Bounds.Left,  next.Bounds.Left));
                double minWidth   = Math.Min(last.Bounds.Width, next.Bounds.Width);

                // Example: H = 20 and k = 0.5 accept a gap of up to 10 px between the bottom of
                // the last region and the top of the next.
                bool sameLine = deltaY   <= k              * H;
                // Example: last spans X 0–100 and next spans X 50–200, so the overlap is 50 and
                // minWidth is 100; with a factor of 0.3 the threshold is 30 and the region joins.
                // Side-by-side regions have zero overlap and fail whenever the factor and widths
                // are positive.
                bool overlapOk  = overlap  >= overlapMinFactor * minWidth;

                if (sameLine && overlapOk)
                {
                    current.Add(next);                      // stessa riga logica
                }
                else
                {
                    // A copy is stored because current is then reassigned to start the next group.
                    rows.Add(new List<Ocr.OcrRegion>(current));  // chiudi la riga
                    current = new List<Ocr.OcrRegion>      { next };         // inizia nuova riga
                }
            }

            // non dimenticare l’ultima riga
            if (current.Count > 0)
                rows.Add(current);

            // Every input region ends up in exactly one group, and groups keep the Top-then-Left
            // order.
            return rows;
        }
        #endregion

        #region GroupParagraphsByYPerColumn (Lente: colonne = stesso blocco, no tight)

        /// <summary>Median of row min heights for column clustering tolerance.</summary>
        private static double MedianRowMinHeightsForColumnCluster(IReadOnlyList<IReadOnlyList<Ocr.OcrRegion>> rowGroupsList)
        {
            var heights = new List<double>();
            foreach (var row in rowGroupsList)
            {
                // Null and empty rows are skipped, so they do not count toward the median.
                if (row == null || row.Count == 0) continue;
                // Each row contributes its smallest region height, so one tall fragment cannot
                // inflate the row's value.
                heights.Add(row.Min(r => r.Bounds.Height));
            }
            if (heights.Count == 0)
                return 18.0;
            heights.Sort();
            int n = heights.Count;
            int mid = n / 2;
            // Standard median; with an even count, the two middle values are averaged.
            return n % 2 == 1 ? heights[mid] : (heights[mid - 1] + heights[mid]) / 2.0;
        }

        /// <summary>
        /// Group rows by Y, but assign paragraphs to columns (X). Stessa colonna = lineLeft simile.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<IReadOnlyList<Ocr.OcrRegion>>> GroupParagraphsByYPerColumn(
            IReadOnlyList<IReadOnlyList<Ocr.OcrRegion>> rowGroupsList,
            Ocr.TextRegionGrouper textRegionGrouper,
            double lensYColumnLeftToleranceK,
            double columnSeparationPx = LensColumnSeparationPx)
        {
            if (rowGroupsList.Count == 0)
                return Array.Empty<IReadOnlyList<IReadOnlyList<Ocr.OcrRegion>>>();
            // A single row cannot span columns, so it is passed straight to the paragraph grouper.
            if (rowGroupsList.Count == 1)
                return textRegionGrouper.GroupParagraphsByY(rowGroupsList);

            double medianMinRowHeight = MedianRowMinHeightsForColumnCluster(rowGroupsList);
            // Guards against a non-positive median, which would otherwise make the tolerance zero
            // or negative.
            if (medianMinRowHeight <= 0) medianMinRowHeight = 18.0;
            // Tolerance on row Left for rows of the same column.
            double columnLeftClusterTolerancePx = medianMinRowHeight * lensYColumnLeftToleranceK;
            FileLogger.Instance.WriteLine("FullScreenLensService",
                $"lente: GroupParagraphsByYPerColumn columnLeftClusterTolerancePx={columnLeftClusterTolerancePx:F2}px medianMinRowHeight={medianMinRowHeight:F2}px LensYColumnLeftToleranceK={lensYColumnLeftToleranceK:F2}");
            // Each row's original index is paired with its leftmost edge (0 for an empty row), and
            // the pairs are sorted by left so that clustering is a single ascending pass.
            var rowLefts = rowGroupsList
                .Select((row, i) => (i, left: row.Count > 0 ? row.Min(r => r.Bounds.Left) : 0.0))
                .OrderBy(x => x.left)
                .ToList();

            var columns = new List<List<int>>();
            var currentCluster = new List<int>();
            double clusterAnchorLeft = 0;

            for (int c = 0; c < rowLefts.Count; c++)
            {
                if (currentCluster.Count == 0)
                {
                    clusterAnchorLeft = rowLefts[c].left;
                    currentCluster.Add(rowLefts[c].i);
                }
                else if (rowLefts[c].left - clusterAnchorLeft <= columnLeftClusterTolerancePx)
                {
                    currentCluster.Add(rowLefts[c].i);
                }
                else
                {
                    // The cluster is copied because currentCluster is cleared and reused for the
                    // next column.
                    columns.Add(currentCluster.ToList());
                    currentCluster.Clear();
                    clusterAnchorLeft = rowLefts[c].left;
                    currentCluster.Add(rowLefts[c].i);
                }
            }
            if (currentCluster.Count > 0)
                columns.Add(currentCluster);

            // Diagnostic logging only; it reads the clustering result and does not change it.
            LogGroupParagraphsByYPerColumnColumnAssignment(
                rowGroupsList, rowLefts, columns, columnSeparationPx);

            var allParagraphs = new List<IReadOnlyList<IReadOnlyList<Ocr.OcrRegion>>>();
            foreach (var columnIndexList in columns)
            {
                // Sort the rows of the column by Top before grouping them into paragraphs.
                var columnRowGroups = columnIndexList
                    .OrderBy(idx => rowGroupsList[idx].Min(r => r.Bounds.Top))
                    .Select(idx => rowGroupsList[idx])
                    .ToList();
                if (columnRowGroups.Count == 0)
                    continue;
                // Paragraphs are formed separately per column, so rows from different columns are
                // never joined into one paragraph.
                foreach (var paragraph in textRegionGrouper.GroupParagraphsByY(columnRowGroups))
                    allParagraphs.Add(paragraph);
            }
            // Sort final paragraphs by Top asc for reading order.
            return allParagraphs
                .OrderBy(g => g.Min(row => row.Min(r => r.Bounds.Top)))
                .ToList();
        }

        /// <summary>
        /// Debug lente: solo quando vedi gruppi uniti; mostra rowLefts e delta (ordine per left crescente).
        /// </summary>
        private static void LogGroupParagraphsByYPerColumnColumnAssignment(
            IReadOnlyList<IReadOnlyList<Ocr.OcrRegion>> rowGroupsList,
            IReadOnlyList<(int i, double left)> rowLefts,
            List<List<int>> columns,
            double columnSeparationPx)
        {
            // Joins a row's trimmed, non-empty region texts with single spaces; a null Text is
            // treated as empty.
            static string RowText(IReadOnlyList<Ocr.OcrRegion> row)
                => string.Join(" ", row.Select(h => (h.Text ?? "").Trim()).Where(u => u.Length > 0));

            var logger = FileLogger.Instance;
            // Returns the index of the column containing the row, or −1 if no column lists it.
            int ColumnOfRow(int rowIdx)
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    if (columns[c].Contains(rowIdx))
                        return c;
                }
                return -1;
            }

            void LogOne(string label, int? idx)
            {
                if (!idx.HasValue)
                {
                    logger.WriteLine("FullScreenLensService", $"lente:   {label}: (nessuna riga OCR trovata con quel testo)");
                    return;
                }
                var row = rowGroupsList[idx.Value];
                double left = row.Count > 0 ? row.Min(h => h.Bounds.Left) : 0;
                int col = ColumnOfRow(idx.Value);
                string text = RowText(row);
                // Long texts are cut to 87 characters plus "...", 90 in total, to keep log lines
                // short.
                if (text.Length > 90) text = text.Substring(0, 87) + "...";
                logger.WriteLine("FullScreenLensService",
                    $"lente:   {label}: row[{idx.Value}] Left={left:F1} column={col} text=\"{text}\"");
            }

            // Scans for two fixed phrases; if a phrase occurs in several rows, the last matching
            // row wins.
            int? idxBravest = null, idxForge = null;
            for (int i = 0; i < rowGroupsList.Count; i++)
            {
                string t = RowText(rowGroupsList[i]);
                if (t.Contains("Bravest of", StringComparison.Ordinal))
                    idxBravest = i;
                if (t.Contains("from their forge", StringComparison.OrdinalIgnoreCase))
                    idxForge = i;
            }
            // Nothing is logged unless at least one of the two phrases is present.
            if (!idxBravest.HasValue && !idxForge.HasValue)
                return;

            logger.WriteLine("FullScreenLensService",
                $"lente: GroupParagraphsByYPerColumn [Bravest/Forge diag]: rows={rowGroupsList.Count} LensColumnSeparationPx={columnSeparationPx:F1} columns={columns.Count}");

            // Reports each adjacent pair in left-sorted order whose left edges differ by more than
            // columnSeparationPx. This threshold is separate from the tolerance used for
            // clustering, so the logged splits need not match the actual columns.
            for (int s = 1; s < rowLefts.Count; s++)
            {
                double delta = rowLefts[s].left - rowLefts[s - 1].left;
                if (delta <= columnSeparationPx)
                    continue;
                string textA = RowText(rowGroupsList[rowLefts[s - 1].i]);
                string textB = RowText(rowGroupsList[rowLefts[s].i]);
                if (textA.Length > 60) textA = textA.Substring(0, 57) + "...";
                if (textB.Length > 60) textB = textB.Substring(0, 57) + "...";
                logger.WriteLine("FullScreenLensService",
                    $"lente:   colSplit(sorted): deltaLeft={delta:F1}px > {columnSeparationPx:F1} | row[{rowLefts[s - 1].i}] Left={rowLefts[s - 1].left:F1} \"{textA}\" -> row[{rowLefts[s].i}] Left={rowLefts[s].left:F1} \"{textB}\"");
            }

            LogOne("Bravest_of", idxBravest);
            LogOne("From_their_forge", idxForge);

            // Only when both phrases are found does it log whether their rows landed in the same
            // column.
            if (idxBravest.HasValue && idxForge.HasValue)
            {
                int c1 = ColumnOfRow(idxBravest.Value);
                int c2 = ColumnOfRow(idxForge.Value);
                bool sameCol = c1 == c2;
                logger.WriteLine("FullScreenLensService",
                    $"lente:   stessa_colonna_Bravest_vs_forge: {sameCol} (col Bravest={c1}, col forge={c2})");
            }
        }
        #endregion

        #region GroupHorizontalRegions (GroupHorizontalRegions aggregazioni per line)

        /// <summary>
        /// Sorts the line's words left to right, sets Bbox to the union of their bounds (at least 1
        /// px per side), and builds Text from their trimmed, non-blank texts joined by spaces.
        /// </summary>
        private static void FinalizeVisualLine(VisualLine line)
        {
            // An empty line is left untouched, keeping its existing Bbox and Text.
            if (line.Words.Count == 0) return;

            line.Words.Sort((a, b) => a.Bounds.Left.CompareTo(b.Bounds.Left));
            double left = line.Words.Min(w => w.Bounds.Left);
            double top = line.Words.Min(w => w.Bounds.Top);
            double right = line.Words.Max(w => w.Bounds.Right);
            double bottom = line.Words.Max(w => w.Bounds.Bottom);
            line.Bbox = new Rect(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
            line.Text = string.Join(" ",
                line.Words.Select(w => w.Text.Trim()).Where(t => !string.IsNullOrWhiteSpace(t)));
        }
        #endregion

        #region GroupHorizontalRegions (parola legacy)

        /// <summary>
        /// Group regions into horizontal lines and aggregate words/word to reduce per-word overlays.
        /// </summary>
        private IReadOnlyList<Ocr.OcrRegion> GroupHorizontalRegions(
            IReadOnlyList<Ocr.OcrRegion> regions)
        {
            if (regions.Count == 0)
                return Array.Empty<Ocr.OcrRegion>();

            var sorted = regions
                .OrderBy(r => r.Bounds.Top)
                .ThenBy(r => r.Bounds.Left)
                .ToList();

            var result = new List<Ocr.OcrRegion>();
            // The first region always seeds the first line; the empty case was handled just above.
            var current = new List<Ocr.OcrRegion> { sorted[0] };
            for (int i = 1; i < sorted.Count; i++)
            {
                var last = current[current.Count - 1];
                var next = sorted[i];
                // Each region is tested against the last region added to the line, so closeness
                // chains from word to word.
                if (IsSameRowAndClose(last, next))
                    current.Add(next);
                else
                {
                    if (current.Count > 0)
                        result.Add(CreateAggregatedRegion(current));
                    current = new List<Ocr.OcrRegion> { next };
                }
            }
            // The final open line is flushed here, since the loop only emits a line when a break
            // is found.
            if (current.Count > 0)
                result.Add(CreateAggregatedRegion(current));
            // Returns one aggregated region per detected line, in Top-then-Left order of each
            // line's first word.
            return result;
        }
        #endregion
    }
}
