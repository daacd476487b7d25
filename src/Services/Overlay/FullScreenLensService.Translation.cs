/*
 * Turns OCR word regions into translated labels placed over the screen. Row helpers decide whether
 * two regions sit on one line and merge a group of regions into a single box.
 * TranslateAndPositionGroupsAsync then translates each group with its own call, sizes the font
 * from word heights, and places the label so its bottom lines up with the group's bottom after a
 * vertical screen offset. A separate batch path wraps many texts in [UNIT_N] markers and sends
 * them in one call, or in character-limited chunks built by BuildBatches. It then reads each
 * translation back by index, and a missing marker or a failed call leaves an empty string for that
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Display;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Translation;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace Solraro.App.Services.Overlay
{
    /// <summary>
    /// Servizio dedicato al Full Screen Lens (Cerchio).
    /// </summary>
    public sealed partial class FullScreenLensService : IDisposable
    {
        /// <summary>
        /// Dice se due regioni OCR adiacenti sulla stessa riga
        /// sono "vicine" e dovrebbero far parte dello STESSO rigo.
        /// </summary>
        private bool IsSameRowAndClose(Solraro.App.Services.Ocr.OcrRegion a, Solraro.App.Services.Ocr.OcrRegion b)
        {
            // Tolleranza verticale configurabile sulla distanza tra i centri.
            double cyA = a.Bounds.Top + (a.Bounds.Height / 2.0);
            double cyB = b.Bounds.Top + (b.Bounds.Height / 2.0);
            double verticalDiff = Math.Abs(cyA - cyB);
            
            // Centres are compared, not edges, against a tolerance that defaults to 5 px when no
            // configuration service exists: centres at 100 and 104 pass, but 100 and 106 end the
            // test as "not the same row".
            double configuredVertTol = _configService?.LensVerticalTolerance ?? 5.0;
            if (verticalDiff > configuredVertTol)
            {
                return false;
            }

            // Confronto relativo dell'altezza.
            double heightA = a.Bounds.Height;
            double heightB = b.Bounds.Height;
            double maxHeight = Math.Max(heightA, heightB);
            double minHeight = Math.Min(heightA, heightB);
            // The taller box may be at most the configured ratio times the shorter one, default
            // 2.0. For example, a 30 px region next to a 14 px region gives a ratio of about 2.14
            // and is rejected even when the two are perfectly aligned.
            if (maxHeight / minHeight > (_configService?.RelativeHorizontalGapHeightRatioMax ?? 2.0))
            {
                return false;
            }

            // Tolleranza sovrapposizione configurabile.
            double horizontalSeparation = b.Bounds.Left - a.Bounds.Right;
            // Separation runs from a's right edge to b's left edge, so the test assumes b lies to
            // the right of a. A negative value means the boxes overlap, and an overlap deeper than
            // the tolerance (default 10 px) rejects the pair.
            double overlapTol = _configService?.RelativeHorizontalGapOverlapTolerance ?? 10.0;
            if (horizontalSeparation < -overlapTol)
            {
                return false;
            }

            // Normalizzazione del gap orizzontale dipendente dall'altezza (glifo).
            // Formula: maxAcceptableGap = HorizontalGapFactor * FontHeight
            double fontHeight = heightA;
            // The gap limit scales with a's height only, never b's, so the order of the arguments
            // matters. With a factor of 1.5 and a 20 px tall a, the limit is 30 px.
            double maxAcceptableGap = (_configService?.RelativeHorizontalGapFactor ?? HorizontalGapHeightFactor) * fontHeight;
            
            // Enforce an absolute cap so that large text glyphs don't merge distant column streams (fixing right-alignment reading order)
            double capPx = _configService?.RelativeHorizontalGapCapPx ?? 32.0;
            // A cap of zero or less turns the absolute limit off. Otherwise the smaller limit
            // wins: 60 px text with a factor of 1.0 would allow 60 px, but the default cap holds
            // it to 32 px.
            if (capPx > 0)
            {
                maxAcceptableGap = Math.Min(maxAcceptableGap, capPx);
            }

            // Any separation from minus the overlap tolerance up to the gap limit, both ends
            // included, counts as close.
            return horizontalSeparation <= maxAcceptableGap;
        }

        /// <summary>
        /// Crea una OcrRegion aggregata da un group di righe vicine.
        /// </summary>
        private static OcrRegion CreateAggregatedRegion(IReadOnlyList<OcrRegion> group)
        {
            // Texts are trimmed and blank ones dropped before they are joined with single spaces.
            // A blank region therefore adds no double space, but its box still widens the union
            // below.
            IEnumerable<string> parts = group
                .Select((OcrRegion r) => r.Text.Trim())
                .Where((string t) => !string.IsNullOrWhiteSpace(t));
            string combinedText = string.Join(" ", parts);
            double left = group.Min((OcrRegion r) => r.Bounds.Left);
            double top = group.Min((OcrRegion r) => r.Bounds.Top);
            double right = group.Max((OcrRegion r) => r.Bounds.Right);
            double bottom = group.Max((OcrRegion r) => r.Bounds.Bottom);
            // The union is clamped to at least 1×1, so a group of zero-height or zero-width boxes
            // still yields a usable Rect.
            Rect combined = new Rect(left, top, Math.Max(1.0, right - left), Math.Max(1.0, bottom - top));
            // Confidence is the plain mean over every member, blank-text ones included. An empty
            // group would make Min and Average throw, so at least one region is required.
            double avgConf = group.Average((OcrRegion r) => r.Confidence);
            return new OcrRegion(combinedText, combined, avgConf);
        }

        /// <summary>
        /// Traduce i group OCR uno per uno e posiziona le label tradotte
        /// rispetto al testo originale.
        /// </summary>
        private async Task<TranslationResult> TranslateAndPositionGroupsAsync(
            IReadOnlyList<(OcrRegion Region, int OriginalRowCount, IReadOnlyList<IReadOnlyList<OcrRegion>> Group, IReadOnlyList<OcrRegion> OriginalOcrRegions)> groupsWithInfo,
            IReadOnlyList<(OcrRegion Region, IReadOnlyList<OcrRegion> Group)> groupedX,
            int screenOffsetY,
            System.Threading.CancellationToken cancellationToken)
        {
            List<TranslatedRegion> results = new List<TranslatedRegion>(groupsWithInfo.Count);

            // An empty input returns at once with an empty label list and never reads the screen
            // bounds.
            if (groupsWithInfo.Count == 0)
            {
                return new TranslationResult(results, 0, 0, 0, 0, 0, 0);
            }

            Rectangle screenBounds = _screenBoundsProvider.GetBounds();
            // The area starts at the origin and has the screen's width and height. It is handed to
            // the sizing and collision helpers and stored on every label.
            Rect fullScreenRoi = new Rect(0, 0, screenBounds.Width, screenBounds.Height);

            // Pre-compute global list of OCR regions to actively verify overlap collisions during label positioning
            List<OcrRegion> allOcrRegions = new List<OcrRegion>();
            // Collisions are checked against the words of every group, not just the current one. A
            // group's flat OriginalOcrRegions list is preferred, and its rows are flattened only
            // when that list is null or empty.
            foreach (var item in groupsWithInfo)
            {
                if (item.OriginalOcrRegions != null && item.OriginalOcrRegions.Count > 0)
                {
                    allOcrRegions.AddRange(item.OriginalOcrRegions);
                }
                else if (item.Group != null)
                {
                    foreach (var row in item.Group)
                    {
                        allOcrRegions.AddRange(row);
                    }
                }
            }

            var logger = FileLogger.Instance;
            // The language pair is read once, so every group in this pass is translated with the
            // same source and target.
            string sourceLang = _configService.SourceLanguage;
            string targetLang = _configService.TargetLanguage;

            // Ogni group viene tradotto singolarmente e completamente.
            for (int i = 0; i < groupsWithInfo.Count; i++)
            {
                var groupInfo = groupsWithInfo[i];
                OcrRegion region = groupInfo.Region;
                int originalRowCount = groupInfo.OriginalRowCount;
                IReadOnlyList<IReadOnlyList<OcrRegion>> originalGroup = groupInfo.Group;
                IReadOnlyList<OcrRegion> originalRegions = groupInfo.OriginalOcrRegions;
                
                string unitText = region.Text.Trim();
                // Groups with blank merged text are skipped without a translation call. The result
                // list can therefore be shorter than groupsWithInfo, and its positions do not
                // match the input indices.
                if (string.IsNullOrWhiteSpace(unitText)) continue;

                // A failure in one group is logged and only that group is lost, so the remaining
                // labels still appear. Cancellation is rethrown and ends the loop.
                try
                {
                    // Una sola chiamata di traduzione per group completo.
                    string translated = await _translationService.TranslateAsync(
                        unitText,
                        sourceLang,
                        targetLang,
                        cancellationToken).ConfigureAwait(false);

                    // An empty translation drops the group silently, while an exception is logged
                    // below.
                    if (string.IsNullOrWhiteSpace(translated)) continue;

                    // Bounds dirette del group (coordinate assolute).
                    Rect groupBounds = GetGroupBoundsFromWordBoxes(originalGroup, originalRegions);
                    // Only the vertical coordinates receive screenOffsetY; horizontal ones stay as
                    // OCR reported them. A group top of 40 with an offset of 100 becomes 140.
                    double left = groupBounds.Left;
                    double top = groupBounds.Top + screenOffsetY;
                    double right = groupBounds.Right;
                    double bottom = groupBounds.Bottom + screenOffsetY;
                    double width = Math.Max(1.0, right - left);
                    double height = Math.Max(1.0, bottom - top);
                    Rect groupBox = new Rect(left, top, width, height);

                    // Font size: basato sull'altezza mediana effettiva delle parole,
                    // limitato tra 12px e 28px.
                    double medianWordHeight = CalculateMedianWordHeight(originalGroup, originalRegions);
                    // The font is 85% of the median word height, clamped to 12–28. A 20 px median
                    // gives 17, a 10 px median gives 12, and a 40 px median gives 28.
                    double baseFontSize = Math.Max(12.0, Math.Min(28.0, 0.85 * medianWordHeight));

                    // This holds the same rectangle as groupBox, and both are passed to the
                    // collision helper.
                    Rect currentGroupBounds = new Rect(left, top, width, height);

                    // The words for geometry follow the same preference as the global list: the
                    // flat regions if present, otherwise the flattened rows. A null group with no
                    // flat regions throws here, and the catch below handles it.
                    IReadOnlyList<OcrRegion> wordsForGeo = (originalRegions == null || originalRegions.Count <= 0)
                        ? originalGroup.SelectMany((IReadOnlyList<OcrRegion> row) => row).ToList()
                        : originalRegions;
                        
                    (double currentCollisionCap, bool isColliding)
                        = CalculateCollisionCap(groupBox, allOcrRegions, currentGroupBounds, fullScreenRoi, wordsForGeo, screenOffsetY);
                    int viewportRight = screenBounds.Width;
                    // A group built from more than one OCR row is flagged as a merged label for
                    // the sizing step, together with its row count.
                    bool originalHasMultipleRows = originalRowCount > 1;

                    (Rect newGroupBox, double newBaseFontSize, string _) =
                        CalculateOptimalLabelSize(
                            translated,
                            groupBox,
                            fullScreenRoi,
                            viewportRight,
                            baseFontSize,
                            4.0,
                            isColliding,
                            currentCollisionCap,
                            isMergedLabel: originalHasMultipleRows,
                            originalRowCount: originalRowCount);

                    // La label tradotta si allinea al bordo inferiore del group originale,
                    // senza uscire sopra il bordo superiore dello schermo.
                    double labelTop = bottom - newGroupBox.Height;
                    // The label is bottom-aligned. With the group bottom at 300 and a sized height
                    // of 60, it starts at 240. If the label is taller than the space above, its
                    // top is pinned at 0 and it reaches past the original bottom instead.
                    if (labelTop < 0.0)
                    {
                        labelTop = 0.0;
                    }

                    // Left edge, width and height come from the sizing step; only the top is
                    // recomputed here.
                    Rect displayBox = new Rect(
                        newGroupBox.Left,
                        labelTop,
                        newGroupBox.Width,
                        newGroupBox.Height);

                    // The untrimmed region text is stored as the source, and the translation fills
                    // two of the argument positions.
                    results.Add(new TranslatedRegion(
                        region.Text,
                        translated,
                        displayBox,
                        fullScreenRoi,
                        newBaseFontSize,
                        translated,
                        false));
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // Only the message is logged. That group produces no label, and the loop
                    // continues with the next group.
                    logger.WriteLine($"[FULLSCREEN_BUG] TranslateAndPositionGroupsAsync error: {ex.Message}");
                }
            }

            // The six numeric fields are always zero from this method; only the label list carries
            // data.
            return new TranslationResult(results, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Dice se due intervalli verticali si sovrappongono, con tolleranza.
        /// </summary>
        private static bool OverlapsVertically(double topA, double bottomA, double topB, double bottomB, double tolerance = 0)
        {
            // Two intervals overlap unless one ends strictly above the other's top minus the
            // tolerance, so touching edges count as overlapping. For example, [0,10] and [13,20]
            // overlap with a tolerance of 3 but not with 2.
            return !(bottomA < topB - tolerance) && !(bottomB < topA - tolerance);
        }

        /// <summary>
        /// Adatta il testo calcolando la larghezza stimata e riducendo
        /// il fontSize progressivamente se eccede la larghezza consentita.
        /// Ritorna (adjustedFontSize, fittingText).
        /// </summary>
        private static (double AdjustedFontSize, string FittingText) FitTextToWidth(
            string text,
            double availableWidth,
            double baseFontSize,
            double minFontSize)
        {
            // Stima semplice: 0.6 * fontSize per carattere.
            double EstimateTextWidth(string txt, double fontSize)
            {
                double avgCharWidth = fontSize * 0.6;
                return txt.Length * avgCharWidth;
            }

            double currentFont = baseFontSize;
            double currentWidth = EstimateTextWidth(text, currentFont);
            // The width estimate is 0.6 × font size per character. For example, 20 characters at
            // 14 px come to 168 px. The font drops by 1 px per step and stops at minFontSize,
            // even when the text still does not fit.
            while (currentFont > minFontSize && currentWidth > availableWidth)
            {
                // With 20 characters and 150 px available, 14 px gives 168, 13 px gives 156, and
                // 12 px gives 144, which fits and ends the loop.
                currentFont = Math.Max(minFontSize, currentFont - 1.0);
                currentWidth = EstimateTextWidth(text, currentFont);
            }
            // The text comes back unchanged and only the size varies. A base size already at or
            // below minFontSize is returned as it is.
            return (currentFont, text);
        }

        /// <summary>
        /// Divide gli elementi in batch da max maxChars caratteri ciascuno.
        /// </summary>
        private List<List<(int Index, string Text)>> BuildBatches(List<(int Index, string Text)> items, int maxChars)
        {
            List<List<(int Index, string Text)>> batches = new List<List<(int Index, string Text)>>();
            List<(int Index, string Text)> current = new List<(int Index, string Text)>();
            int currentChars = 0;

            foreach (var item in items)
            {
                int itemChars = item.Text.Length + 1; // +1 per newline

                // Batch pieno per caratteri
                if (current.Count > 0 && currentChars + itemChars > maxChars)
                {
                    // A batch closes when the next item would push it past maxChars. Because the
                    // test requires a non-empty batch, an item longer than maxChars still gets a
                    // batch of its own. With maxChars 20 and texts of 9, 9 and 5 characters (10,
                    // 10 and 6 counting newlines), the first two reach exactly 20 and stay
                    // together, and the third starts a new batch.
                    batches.Add(current);
                    current = new List<(int Index, string Text)>();
                    currentChars = 0;
                }

                current.Add(item);
                currentChars += itemChars;
            }

            if (current.Count > 0)
            {
                batches.Add(current);
            }

            // Item order and original indices are kept, and empty input yields no batches at all.
            return batches;
        }

        /// <summary>
        /// Traduce tutte le unit in una sola chiamata, racchiudendo ciascuna tra marker
        /// [UNIT_N]...[/UNIT_N] e riestraendo il testo tradotto per indice.
        /// Se il testo supera MaxTranslationBatchChars delega al chunking.
        /// In caso di errore ritorna una lista vuota senza propagare eccezioni.
        /// </summary>
        private async Task<List<string>> TranslateBatchSimpleAsync(
            List<string> texts,
            List<bool> unitPreserveNewlines,
            System.Threading.CancellationToken cancellationToken)
        {
            if (texts.Count == 0)
            {
                return new List<string>();
            }

            // Marker [UNIT_N] per tracciare quale unit appartiene a quale index.
            List<string> markedTexts = new List<string>();
            for (int i = 0; i < texts.Count; i++)
            {
                // Each text is tagged with its position in the list, so its translation can be
                // matched back by index. The closing bracket keeps [UNIT_1] from matching inside
                // [UNIT_10].
                markedTexts.Add($"[UNIT_{i}]{texts[i]}[/UNIT_{i}]");
            }

            string combined = string.Join("\n", markedTexts);

            // Se troppo lungo, delega al chunking leggero.
            if (combined.Length > MaxTranslationBatchChars)
            {
                // The length test includes markers and newlines, so the chunked path can be taken
                // even when the raw texts alone are under the limit.
                return await TranslateBatchChunkedAsync(texts, unitPreserveNewlines, cancellationToken).ConfigureAwait(false);
            }

            var logger = FileLogger.Instance;
            var swBergamot = Stopwatch.StartNew();
            var translated = string.Empty;
            
            try
            {
                // Input and output are written to the log in full, together with the call's
                // elapsed time.
                logger.WriteLine("bergamot input: \"" + combined + "\"");
                
                string sourceLang = _configService.SourceLanguage;
                string targetLang = _configService.TargetLanguage;
                translated = await _translationService.TranslateAsync(
                    combined,
                    sourceLang,
                    targetLang,
                    cancellationToken).ConfigureAwait(false);
                    
                swBergamot.Stop();
                logger.WriteLine($"tempo elaborazione bergamot: {swBergamot.ElapsedMilliseconds}ms");
                
                logger.WriteLine("bergamot output: \"" + translated + "\"");
            }
            catch (Exception)
            {
                // The returned list only has capacity for texts.Count entries and contains none.
                // Callers see a count of zero here, not one empty placeholder per unit.
                swBergamot.Stop();
                // Fail-soft: ritorna una lista vuota e NON propaga eccezioni
                // o cancellazioni al thread chiamante.
                return new List<string>(texts.Count);
            }

            // Estrazione 1:1 delle sezioni tradotte per marker (stesso index).
            List<string> results = new List<string>(texts.Count);
            for (int i = 0; i < texts.Count; i++)
            {
                string startMarker = $"[UNIT_{i}]";
                string endMarker = $"[/UNIT_{i}]";
                // Only the first occurrence of each marker is used. A unit whose closing marker is
                // missing, or appears before its opening one, gets an empty string, so on success
                // there is exactly one entry per input text.
                int markerStart = translated.IndexOf(startMarker, StringComparison.Ordinal);
                int markerEnd = translated.IndexOf(endMarker, StringComparison.Ordinal);
                
                if (markerStart >= 0 && markerEnd > markerStart)
                {
                    string extracted = translated.Substring(
                        markerStart + startMarker.Length, 
                        markerEnd - (markerStart + startMarker.Length));
                    
                    // A missing newline flag defaults to false, so unitPreserveNewlines may be
                    // shorter than texts.
                    bool preserve = i < unitPreserveNewlines.Count ? unitPreserveNewlines[i] : false;
                    string cleaned = PostprocessTranslatedUnit(extracted, preserve);
                    results.Add(cleaned);
                }
                else
                {
                    results.Add(string.Empty);
                }
            }

            return results;
        }

        /// <summary>
        /// Safety path: divide le unit in batch entro MaxTranslationBatchChars, traduce ogni
        /// batch con marker [UNIT_N] e riestrae il testo per indice. Le unit non tradotte
        /// restano stringhe vuote.
        /// </summary>
        private async Task<List<string>> TranslateBatchChunkedAsync(
            List<string> texts,
            List<bool> unitPreserveNewlines,
            System.Threading.CancellationToken cancellationToken)
        {
            // Entries are written by global index rather than appended in order. The list is
            // padded with empty strings up to each index before that index is used.
            List<string> result = new List<string>(texts.Count);
            // Indices come from the whole input list, so a unit keeps its global marker number in
            // whatever batch it lands in, for example [UNIT_7] in a second batch.
            List<List<(int Index, string Text)>> batches = BuildBatches(
                texts.Select((string t, int i) => (i, t)).ToList(),
                MaxTranslationBatchChars);
            var logger = FileLogger.Instance;

            foreach (var batch in batches)
            {
                List<string> batchTexts = batch.Select((t) => t.Text).ToList();
                List<int> batchIndices = batch.Select((t) => t.Index).ToList();

                List<string> markedTexts = new List<string>();
                for (int i = 0; i < batchTexts.Count; i++)
                {
                    int actualIndex = batchIndices[i];
                    markedTexts.Add($"[UNIT_{actualIndex}]{batchTexts[i]}[/UNIT_{actualIndex}]");
                }

                string batchText = string.Join("\n", markedTexts);

                var swBatch = Stopwatch.StartNew();
                string translated;
                
                try
                {
                    logger.WriteLine("bergamot input: \"" + batchText + "\"");
                    
                    string sourceLang = _configService.SourceLanguage;
                    string targetLang = _configService.TargetLanguage;
                    translated = await _translationService.TranslateAsync(
                        batchText,
                        sourceLang,
                        targetLang,
                        cancellationToken).ConfigureAwait(false);
                        
                    swBatch.Stop();
                    logger.WriteLine($"tempo elaborazione bergamot: {swBatch.ElapsedMilliseconds}ms");
                    logger.WriteLine("bergamot output: \"" + translated + "\"");
                }
                catch (Exception)
                {
                    swBatch.Stop();
                    // A failed batch, cancellation included, leaves its units as empty strings,
                    // and processing moves on to the next batch instead of stopping.
                    foreach (int actualIdx in batchIndices)
                    {
                        while (result.Count <= actualIdx) result.Add(string.Empty);
                    }
                    continue;
                }

                for (int i = 0; i < batchIndices.Count; i++)
                {
                    int actualIndex = batchIndices[i];
                    string marker = $"[UNIT_{actualIndex}]";
                    string closingMarker = $"[/UNIT_{actualIndex}]";
                    int markerStart = translated.IndexOf(marker, StringComparison.Ordinal);
                    int markerEnd = translated.IndexOf(closingMarker, StringComparison.Ordinal);
                    
                    while (result.Count <= actualIndex) result.Add(string.Empty);
                    
                    // Extraction follows the same rules as the single-call path: first occurrence
                    // of each marker only. A unit without a valid marker pair keeps the empty
                    // string it was padded with.
                    if (markerStart >= 0 && markerEnd > markerStart)
                    {
                        string extracted = translated.Substring(
                            markerStart + marker.Length,
                            markerEnd - (markerStart + marker.Length));
                        bool preserve = actualIndex < unitPreserveNewlines.Count 
                            ? unitPreserveNewlines[actualIndex] : false;
                        string cleaned = PostprocessTranslatedUnit(extracted, preserve);
                        result[actualIndex] = cleaned;
                    }
                }
            }

            // This final padding guarantees one entry per input text, in input order, whatever
            // happened to individual batches.
            while (result.Count < texts.Count)
            {
                result.Add(string.Empty);
            }

            return result;
        }
        /// <summary>
        /// Returns true as soon as the rectangle intersects any placed one, and an empty list never
        /// collides. Rect.IntersectsWith treats rectangles that only share an edge as intersecting.
        /// </summary>
        private static bool HasCollision(Rect rect, List<Rect> placed)
        {
            foreach (var p in placed)
            {
                if (rect.IntersectsWith(p)) return true;
            }
            return false;
        }

        /// <summary>
        /// Normalizza i newline multipli e divide il testo tradotto in righe non vuote.
        /// </summary>
        private List<string> NormalizeAndSplitTranslatedText(string translated)
        {
            if (string.IsNullOrWhiteSpace(translated))
            {
                return new List<string>();
            }

            // Runs of \n collapse into one, and the text is split into trimmed lines with empty
            // ones dropped; trimming also removes a \r left by \r\n endings. For example,
            // "Hello\n\n  world \n" yields "Hello" and "world".
            return Regex.Replace(translated.Trim(), @"\n+", "\n")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select((l) => l.Trim())
                .ToList();
        }

        /// <summary>
        /// Picks one of two estimates. For a group of more than one row that also has a flat word
        /// list, it rebuilds rows from word positions and averages their heights; otherwise it
        /// takes the median of single word heights. Both ignore heights outside 8–80 px and return
        /// 18 when nothing qualifies.
        /// </summary>
        private static double CalculateMedianWordHeight(IReadOnlyList<IReadOnlyList<OcrRegion>> originalGroup, IReadOnlyList<OcrRegion> originalRegions)
        {
            if (originalGroup != null && originalGroup.Count > 1 && originalRegions != null && originalRegions.Count > 0)
            {
                // Sorting by top, then by left, lets the row scan below meet words line by line
                // and left to right.
                var allWords = originalRegions.OrderBy((OcrRegion r) => r.Bounds.Top).ThenBy((OcrRegion r) => r.Bounds.Left).ToList();
                if (allWords.Count == 0) return 18.0;

                // Computiamo globalmente la mediana delle altezze per distinguere i caratteri reali (font size) dai rumori/macchie
                var globalHeights = allWords.Select((w) => w.Bounds.Height).Where((h) => h >= 8 && h <= 80).OrderBy((h) => h).ToList();
                double globalMedian = 18.0;
                if (globalHeights.Count > 0)
                {
                    int m = globalHeights.Count / 2;
                    // Only word heights from 8 to 80 enter the global median. Heights of 10, 12,
                    // 14 and 90 keep the first three, which gives a median of 12 and a merge
                    // tolerance of 6.
                    globalMedian = globalHeights.Count % 2 == 0 ? (globalHeights[m - 1] + globalHeights[m]) / 2.0 : globalHeights[m];
                }

                // Tolleranza per l'appartenenza alla riga (metà del font)
                double mergeTolerance = globalMedian * 0.5;

                var reconstructedRows = new List<List<OcrRegion>>();
                var currentRow = new List<OcrRegion> { allWords[0] };

                for (int i = 1; i < allWords.Count; i++)
                {
                    // Each word is compared with the last word added to the row, not the first. A
                    // slowly drifting baseline can therefore chain into one row, as long as the
                    // whole row stays within twice the median height.
                    var prev = currentRow[currentRow.Count - 1];
                    var curr = allWords[i];

                    double prevCenterY = prev.Bounds.Top + prev.Bounds.Height / 2.0;
                    double currCenterY = curr.Bounds.Top + curr.Bounds.Height / 2.0;
                    double verticalDiff = Math.Abs(prevCenterY - currCenterY);

                    // Calcolo altezza riga tentativa
                    var tentativeRow = new List<OcrRegion>(currentRow) { curr };
                    // The row's height is measured as if the candidate word were already in it, so
                    // a single tall word can start a new row even when its centre is close.
                    double tentativeMinTop = tentativeRow.Min((r) => r.Bounds.Top);
                    double tentativeMaxBottom = tentativeRow.Max((r) => r.Bounds.Bottom);
                    double tentativeRowHeight = tentativeMaxBottom - tentativeMinTop;

                    // Condizioni di merge robuste:
                    // 1. Le coordinate verticali devono differire di meno della tolleranza
                    // 2. L'altezza tentativa della riga non deve eccedere il doppio del font
                    if (verticalDiff <= mergeTolerance && tentativeRowHeight <= globalMedian * 2.0)
                    {
                        currentRow.Add(curr);
                    }
                    else
                    {
                        if (currentRow.Count > 0)
                        {
                            // The finished row is copied before a new one starts, so later changes
                            // to currentRow cannot affect the stored rows.
                            reconstructedRows.Add(new List<OcrRegion>(currentRow));
                        }
                        currentRow = new List<OcrRegion> { curr };
                    }
                }
                if (currentRow.Count > 0)
                {
                    reconstructedRows.Add(currentRow);
                }

                // Calcolo dell'altezza puramente fisica (Top min_abs -> Bottom max_abs) per ogni riga ricostruita
                var rowHeights = new List<double>();
                foreach (var rowWords in reconstructedRows)
                {
                    // Row height spans from the highest top to the lowest bottom, so words at
                    // 100–118 and 102–122 give a row of 22. Rows outside 8–80 are skipped, and the
                    // result is the mean of the rest, not their median.
                    double minTop = rowWords.Min((r) => r.Bounds.Top);
                    double maxBottom = rowWords.Max((r) => r.Bounds.Bottom);
                    double rowPhysicalHeight = maxBottom - minTop;
                    
                    if (rowPhysicalHeight >= 8 && rowPhysicalHeight <= 80)
                    {
                        rowHeights.Add(rowPhysicalHeight);
                    }
                }

                if (rowHeights.Count == 0) return 18.0;
                return rowHeights.Average();
            }
            else
            {
                List<double> heights = new List<double>();
                // Without flat regions, the rows are flattened. A null group with no regions gives
                // an empty list and therefore the 18 px default.
                IReadOnlyList<OcrRegion> wordsForHeight = (originalRegions == null || originalRegions.Count <= 0)
                    ? (originalGroup?.SelectMany((IReadOnlyList<OcrRegion> row) => row).ToList() ?? new List<OcrRegion>())
                    : originalRegions;
                foreach (var w in wordsForHeight)
                {
                    double h = w.Bounds.Height;
                    if (h >= 8 && h <= 80)
                    {
                        heights.Add(h);
                    }
                }
                if (heights.Count == 0) return 18.0;

                return CalculateMedian(heights);
            }
        }

        /// <summary>
        /// Sorts a copy, so the caller's list keeps its order. An even count averages the two
        /// middle values (12, 14, 16 and 20 give 15), and an empty list returns 0.
        /// </summary>
        private static double CalculateMedian(List<double> values)
        {
            if (values.Count == 0) return 0;
            var copy = new List<double>(values);
            copy.Sort();
            int mid = copy.Count / 2;
            if (copy.Count % 2 == 0)
                return (copy[mid - 1] + copy[mid]) / 2.0;
            return copy[mid];
        }
    }
}
