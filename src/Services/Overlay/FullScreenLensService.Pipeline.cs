/*
 * Turns OCR regions from a captured screen crop into translated overlay regions in two stages.
 * ProcessOcrRegionsToTranslatedAsync filters the regions, groups them into paragraphs per column
 * and splits each paragraph into phrase units. It then drops phrases that are too short or too
 * low, and passes the rest to TranslateAndConvertCoordinatesForRoiAsync. That method sets aside
 * groups touching the crop edge and translates the remaining units, in one batch when the router
 * service is present and otherwise one call per unit. It then places translated regions first and
 * edge-clip alert regions after them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Translation;
using Solraro.App.ViewModels;

namespace Solraro.App.Services.Overlay;

public sealed partial class FullScreenLensService : IDisposable
{
    private async Task<LensPipelineResult> ProcessOcrRegionsToTranslatedAsync(
        bool usePrimaryLensPipeline,
        Rect roi,
        IReadOnlyList<OcrRegion> ocrRegions,
        int cropWidth,
        int cropHeight,
        CancellationToken cancellationToken)
    {
        // Empty input returns an empty result with zero units, so neither the filter audit nor the
        // grouping timer runs.
        if (ocrRegions.Count == 0)
            return new LensPipelineResult(Array.Empty<TranslatedRegion>(), 0);

        // The audit receives the raw OCR list, before the quality filter below removes anything.
        LensPipelineProfiler.ApplyPostOcrFilterAudit(ocrRegions);

        // This timer covers filtering, grouping and the size checks below, and stops just before
        // translation starts.
        var swGroup = Stopwatch.StartNew();
        // Prima di raggruppare applichiamo i filtri di qualità e di testo globali.
        var qualityFilteredInitial = OcrRegionFilters.FilterRegions(ocrRegions, nameof(FullScreenLensService), null);

        // Each tuple carries the merged phrase region, the number of rows in the phrase, the rows
        // themselves, and the flattened regions that FlattenOriginalRows returns for those rows.
        List<(OcrRegion Region, int WordCount, IReadOnlyList<IReadOnlyList<OcrRegion>> Rows, IReadOnlyList<OcrRegion> OriginalRegions)> regionsWithInfo;
        if (usePrimaryLensPipeline)
        {
            // In the primary pipeline there is no horizontal merge: every filtered region becomes
            // its own one-row group before the per-column Y grouping.
            var ungroupedGroups = qualityFilteredInitial
                .Select(r => (IReadOnlyList<OcrRegion>)new List<OcrRegion> { r }.AsReadOnly())
                .ToList();

            var horizontalGrouper = new TextRegionGrouper(_configService);
            var yFirstGroups = GroupParagraphsByYPerColumn(
                ungroupedGroups,
                horizontalGrouper,
                _configService.LensYColumnLeftToleranceK,
                LensColumnSeparationPx);

            regionsWithInfo = [];
            // Keyed by region instance and seeded so each region maps to itself. It is passed by
            // ref, so both flatten calls below share this dictionary variable.
            var rowToOriginalMap = new Dictionary<OcrRegion, IReadOnlyList<OcrRegion>>();

            foreach (var region in qualityFilteredInitial)
            {
                rowToOriginalMap[region] = new List<OcrRegion> { region }.AsReadOnly();
            }

            foreach (var paragraph in yFirstGroups)
            {
                if (paragraph.Count == 0) continue;

                // The paragraph-level flattening only feeds BuildRowInfos, which decides where
                // phrase boundaries fall; each phrase is flattened again below.
                var paragraphFlat = FlattenOriginalRows(paragraph, ref rowToOriginalMap);

                List<(int StartRow, int EndRow)> phraseRanges =
                    BuildPhraseRanges(BuildRowInfos(paragraph, paragraphFlat));

                if (phraseRanges.Count == 0)
                {
                    // Safety net: non dovrebbe accadere (il builder inserisce un singleton), ma facciamo fallback.
                    phraseRanges.Add((0, paragraph.Count - 1));
                }

                foreach (var (pStartIdx, pEndIdx) in phraseRanges)
                {
                    // Ranges outside the paragraph are skipped instead of throwing: with 3 rows,
                    // (1,3) is dropped because 3 >= 3, and (2,1) is dropped because the end
                    // precedes the start.
                    if (pStartIdx < 0 || pEndIdx < pStartIdx || pEndIdx >= paragraph.Count) continue;

                    // Start and end are both inclusive, so the range (1,2) takes rows 1 and 2.
                    var phrase = paragraph.Skip(pStartIdx).Take(pEndIdx - pStartIdx + 1).ToList();
                    if (phrase.Count == 0) continue;

                    var phraseFlat = FlattenOriginalRows(phrase, ref rowToOriginalMap);

                    var phraseOriginalFlat = phrase
                        .SelectMany(row => row)
                        .ToList();

                    if (phraseOriginalFlat.Count > 0)
                    {
                        // The merged region is built from the rows as grouped, not from the mapped
                        // originals; those go into the last tuple slot.
                        var groupRegion = CreateAggregatedRegionForLens(phraseOriginalFlat);
                        regionsWithInfo.Add((groupRegion, phrase.Count, phrase, phraseFlat));
                    }
                }
            }
        }
        else
        {
            // The secondary pipeline first merges regions horizontally and keeps, for each merged
            // region, the originals it came from.
            var horizontalGroups = GroupHorizontalRegionsWithMapping(qualityFilteredInitial);

            // Each merged region becomes a one-row group, so the Y grouping sees merged lines
            // rather than single OCR boxes.
            var groupsAsRows = horizontalGroups.Select(r => (IReadOnlyList<OcrRegion>)new List<OcrRegion> { r.Item1 }.AsReadOnly()).ToList();
            var horizontalGrouper = new TextRegionGrouper(_configService);
            var yFirstGroups =
                GroupParagraphsByYPerColumn(
                    groupsAsRows,
                    horizontalGrouper,
                    _configService.LensYColumnLeftToleranceK,
                    LensColumnSeparationPx);

            regionsWithInfo = [];
            // Keyed by a position string rather than by instance. Assigning through the indexer
            // means two merged regions with the same rounded Left and Top share one key, and the
            // last one wins.
            var rowToOriginalMap = new Dictionary<string, IReadOnlyList<OcrRegion>>();
            foreach (var (groupedRegion, originalRegions) in horizontalGroups)
            {
                // Example: Left 10.04 and Top 20 give "10.0_20.0", with the current culture's
                // decimal separator.
                string rowId = $"{groupedRegion.Bounds.Left:F1}_{groupedRegion.Bounds.Top:F1}";
                rowToOriginalMap[rowId] = originalRegions;
            }

            foreach (var paragraph in yFirstGroups)
            {
                if (paragraph.Count == 0) continue;

                var paragraphFlat = FlattenOriginalRows(paragraph, ref rowToOriginalMap);
                var phraseRanges =
                    BuildPhraseRanges(BuildRowInfos(paragraph, paragraphFlat));
                if (phraseRanges.Count == 0)
                {
                    phraseRanges.Add((0, paragraph.Count - 1)); // fallback di sicurezza
                }

                foreach (var (pStartIdx, pEndIdx) in phraseRanges)
                {
                    if (pStartIdx < 0 || pEndIdx < pStartIdx || pEndIdx >= paragraph.Count) continue;
                    var phrase = paragraph.Skip(pStartIdx).Take(pEndIdx - pStartIdx + 1).ToList();
                    if (phrase.Count == 0) continue;

                    var phraseFlat = FlattenOriginalRows(phrase, ref rowToOriginalMap);

                    var phraseOriginalFlat = phrase
                        .SelectMany(row => row)
                        .ToList();

                    if (phraseOriginalFlat.Count > 0)
                    {
                        // As in the primary branch, the box spans the phrase rows, which here are
                        // the horizontally merged regions.
                        var phraseBbox = CreateAggregatedRegionForLens(phraseOriginalFlat);
                        regionsWithInfo.Add((phraseBbox, phrase.Count, phrase, phraseFlat));
                    }
                }
            }
        }

        var logger = FileLogger.Instance;

        var filteredGroups = new List<(OcrRegion Region, int WordCount, IReadOnlyList<IReadOnlyList<OcrRegion>> Rows, IReadOnlyList<OcrRegion> OriginalRegions)>(regionsWithInfo.Count);
        foreach (var regionWithInfo in regionsWithInfo)
        {
            var r = regionWithInfo.Region;
            var boxH = r.Bounds.Height;
            // The text is trimmed and each whitespace run, newlines included, becomes one space: "
            // a \n b " becomes "a b", length 3.
            var norm = Regex.Replace(r.Text.Trim(), @"\s+", " ");
            // The height check comes first, so a group that fails both rules is logged only once,
            // as a box-height discard.
            if (boxH < LensMinBoxHeight)
            {
                if (OcrDiscardDebugLogging.IsEnabled)
                {
                    // Line breaks are replaced only in the logged copy so each discard stays on
                    // one log line; the region text is left unchanged.
                    var cl = r.Text.Replace("\r", " ").Replace("\n", " ");
                    logger.WriteLine(nameof(FullScreenLensService), $"[OcrDiscardDebug] rule=boxHeight_lt_{LensMinBoxHeight:F0} text=\"{cl}\" conf={r.Confidence:F3} bboxH={boxH:F1} normLen={norm.Length}");
                }
                continue;
            }
            if (norm.Length < LensMinTextLength)
            {
                if (OcrDiscardDebugLogging.IsEnabled)
                {
                    var cl = r.Text.Replace("\r", " ").Replace("\n", " ");
                    logger.WriteLine(nameof(FullScreenLensService), $"[OcrDiscardDebug] rule=textLength_lt_{LensMinTextLength} text=\"{cl}\" conf={r.Confidence:F3} bboxH={boxH:F1} normLen={norm.Length}");
                }
                continue;
            }
            filteredGroups.Add(regionWithInfo);
        }

        swGroup.Stop();
        LensPipelineProfiler.RecordGroupingMs(swGroup.ElapsedMilliseconds);
        // Only groups that passed both size rules reach translation. The crop size is passed on
        // for the edge-clip check.
        return await TranslateAndConvertCoordinatesForRoiAsync(
            usePrimaryLensPipeline,
            filteredGroups,
            roi,
            cropWidth,
            cropHeight,
            cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<LensPipelineResult> TranslateAndConvertCoordinatesForRoiAsync(
        bool usePrimaryLensPipeline,
        IReadOnlyList<(OcrRegion Region, int WordCount, IReadOnlyList<IReadOnlyList<OcrRegion>> Rows, IReadOnlyList<OcrRegion> OriginalRegions)> regionsWithInfo,
        Rect roi,
        int cropWidth,
        int cropHeight,
        CancellationToken cancellationToken)
    {
        var results = new List<TranslatedRegion>(regionsWithInfo.Count);
        // The margin and the vertical flag are read once and apply to every group in this call.
        int edgeClipMargin = _configService.LensEdgeClipMarginPx;
        bool edgeClipVert = _configService.LensEdgeClipVerticalEnabled;

        // Raccogliere TUTTI gli OCR region originali per la diagnostica
        var allOcrRegions = new List<OcrRegion>();
        // This gathers all surviving OCR regions for TryAddTranslatedRegion. It prefers each
        // group's original regions and falls back to its flattened rows when there are none.
        foreach (var (_, _, rows, originalRegions) in regionsWithInfo)
        {
            if (originalRegions != null && originalRegions.Count > 0)
            {
                allOcrRegions.AddRange(originalRegions);
            }
            else if (rows != null)
            {
                foreach (var row in rows)
                    allOcrRegions.AddRange(row);
            }
        }

        var logger = FileLogger.Instance;
        string sourceLang = _configService.SourceLanguage;
        string targetLang = _configService.TargetLanguage;

        var units = new List<LensUnitWork>();
        var edgeClipDiscarded = new List<(
            OcrRegion Region,
            int WordCount,
            IReadOnlyList<IReadOnlyList<OcrRegion>> Rows,
            IReadOnlyList<OcrRegion> OriginalRegions,
            LensEdgeClipGate.LensEdgeClipBorder Border)>();

        // A group is dropped silently if its trimmed text or its preprocessed text is blank; only
        // edge-clip discards are logged and kept for alerts.
        foreach (var (r, wc, rows, origRows) in regionsWithInfo)
        {
            var text = r.Text.Trim();
            if (string.IsNullOrWhiteSpace(text)) continue;
            var prepared = PreprocessUnitText(text, out var skipTranslate);

            if (string.IsNullOrWhiteSpace(prepared)) continue;

            var clipDecision = LensEdgeClipGate.EvaluateGroup(
                CollectBboxBoundsForEdgeClip(origRows, rows),
                cropWidth,
                cropHeight,
                edgeClipMargin,
                edgeClipVert);
            // A discard counts only when the gate also names a border, which the alert region
            // needs later.
            if (clipDecision.ShouldDiscard && clipDecision.Border is { } edgeBorder)
            {
                var groupBounds = GetGroupBoundsFromWordBoxes(rows, origRows);
                // Previews longer than 40 characters are cut to the first 40 plus an ellipsis. The
                // logged length is still the full trimmed length.
                var textPreview = text.Length > 40 ? text[..40] + "…" : text;
                logger.WriteLine(nameof(FullScreenLensService),
                    $"[EDGE-CLIP] discarded group: edge={LensEdgeClipGate.FormatBorderForLog(clipDecision.Border.Value)}, " +
                    $"bounds={groupBounds.X:F0},{groupBounds.Y:F0},{groupBounds.Width:F0},{groupBounds.Height:F0}, " +
                    $"text=({text.Length})\"{textPreview}\"");
                edgeClipDiscarded.Add((r, wc, rows, origRows, edgeBorder));
                continue;
            }

            // A unit keeps both the trimmed text and the preprocessed text, and only the
            // preprocessed text is translated.
            units.Add(new LensUnitWork(text, prepared, wc, rows, origRows));
        }

        // Null here means per-unit translation; a list means the loop below reads results by
        // index.
        IReadOnlyList<string>? batchTranslations = null;

        // Batch: con il router della lente traduciamo tutte le unità in un'unica chiamata.
        if (units.Count > 0 && _translationService is LensTranslationRouterService lensRouter)
        {
            var batchTexts = units.Select(u => u.PreprocessedText).ToList();
            var swBatch = Stopwatch.StartNew();
            var usedPerPhraseFallback = false;
            try
            {
                // The Marian branch accepts whatever list comes back without checking its length.
                // Units past its end are skipped in the loop below.
                if (lensRouter.IsMarianEngineSelected)
                {
                    batchTranslations = await lensRouter.TranslateRealBatchAsync(batchTexts, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var batchResult = await lensRouter
                        .TranslateGoogleBatchAsync(batchTexts, sourceLang, targetLang, cancellationToken)
                        .ConfigureAwait(false);
                    // The flag from the result is kept even when the batch is accepted; it only
                    // feeds the profiler.
                    usedPerPhraseFallback = batchResult.UsedPerPhraseFallback;
                    // A batch is accepted only if it reports success and has exactly one
                    // translation per unit. Otherwise batchTranslations stays null and every unit
                    // is translated on its own.
                    if (batchResult.Success && batchResult.Translations.Count == batchTexts.Count)
                        batchTranslations = batchResult.Translations;
                    else
                    {
                        logger.WriteLine(nameof(FullScreenLensService), $"Google batch: risposta non valida (success={batchResult.Success}, count={batchResult.Translations.Count}, expected={batchTexts.Count}); fallback per-frase.");
                        usedPerPhraseFallback = true;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                logger.WriteLine("[FULLSCREEN_BUG] Lens batch translate error: " + ex.Message);
                // On a Marian failure the untranslated preprocessed texts stand in as
                // translations, so no per-unit calls follow. A Google failure instead leaves the
                // list null.
                if (lensRouter.IsMarianEngineSelected)
                    batchTranslations = batchTexts;
                else
                    usedPerPhraseFallback = true;
            }
            finally
            {
                swBatch.Stop();
                // The finally block records timing and fallback state even when the batch throws,
                // cancellation included.
                LensPipelineProfiler.RecordTranslationBatch(
                    swBatch.ElapsedMilliseconds,
                    batchTexts.Count,
                    usedPerPhraseFallback);
            }
        }

        for (int unitIndex = 0; unitIndex < units.Count; unitIndex++)
        {
            var unit = units[unitIndex];
            try
            {
                string translated;
                if (batchTranslations != null)
                {
                    // This guard only matters for a short Marian result: index 5 of a 5-item list
                    // skips that unit.
                    if (unitIndex >= batchTranslations.Count) continue;
                    translated = batchTranslations[unitIndex];
                }
                else
                {
                    var swSingle = Stopwatch.StartNew();
                    // Per-unit calls run one after another, and each call is timed on its own.
                    translated = await _translationService.TranslateAsync(
                        unit.PreprocessedText, sourceLang, targetLang, cancellationToken)
                        .ConfigureAwait(false);
                    swSingle.Stop();
                    LensPipelineProfiler.RecordTranslationCall(swSingle.ElapsedMilliseconds);
                }
                // Blank translations produce no region, but the unit still counts in the units
                // total that is returned.
                if (string.IsNullOrWhiteSpace(translated)) continue;

                // A failure here, or in the translation call above, is logged and skipped so the
                // remaining units still run; only cancellation stops the loop.
                TryAddTranslatedRegion(
                    results, 
                    usePrimaryLensPipeline, 
                    unit, 
                    translated, 
                    roi, 
                    allOcrRegions);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Prefisso [FULLSCREEN_BUG] per consentire filtro immediato dei fallimenti.
                logger.WriteLine("[FULLSCREEN_BUG] " +
                    nameof(TranslateAndConvertCoordinatesForRoiAsync) + " error: " + ex.Message);
            }
        }

        // Riquadri "bordo schermo": aggiunti dopo le traduzioni, in ordine di scoperta OCR.
        foreach (var rec in edgeClipDiscarded)
        {
            // Alerts use the same ROI as the translated regions and come after all of them in the
            // results list.
            TryAddEdgeClipAlertRegion(results, rec.Region, rec.Rows, rec.OriginalRegions, roi);
        }

        // Translation unit count is set here only on the per-unit path; the batch path already
        // recorded its count with the batch timing. Edge-clip alert regions are not units.
        if (batchTranslations == null)
            LensPipelineProfiler.SetTranslationUnits(results.Count - edgeClipDiscarded.Count);

        // The second value is the number of units sent for translation. It does not include
        // skipped units or edge-clip discards.
        return new LensPipelineResult(results, units.Count);
    }

    /// <summary>
    /// Returns the boxes the edge-clip gate tests, taken from the group's own original regions when
    /// present and otherwise from all boxes in its rows.
    /// </summary>
    private static IReadOnlyList<Rect> CollectBboxBoundsForEdgeClip(
        IReadOnlyList<OcrRegion>? originalRegions,
        IReadOnlyList<IReadOnlyList<OcrRegion>> originalGroup)
    {
        IReadOnlyList<OcrRegion> src;
        if (originalRegions is { Count: > 0 })
        {
            src = originalRegions;
        }
        else
        {
            // A null row list becomes an empty list, so the gate gets an empty list of boxes
            // instead of null.
            List<OcrRegion>? flat = originalGroup?
                .SelectMany(row => row)
                .ToList();

            flat ??= [];

            src = flat;
        }

        return src.Select(r => r.Bounds).ToList();
    }
}
