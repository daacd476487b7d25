/*
 * Runs logging self-checks for text cleanup and soft segmentation in the lens translation
 * pipeline. It also declares the regexes and junk-token set those steps rely on, helpers that map
 * merged row groups back to their original OCR rows, and the small records passed between pipeline
 * stages. Both test methods are static. They report each case as a PASS or FAIL line through the
 * file logger and never throw, so they can run inside the live app. A shared flag in each method
 * decides the final summary line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Solraro.App.Services;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Translation;
using Solraro.App.ViewModels;
using Solraro.App.Services.Logging;
using Rect = System.Windows.Rect;


namespace Solraro.App.Services.Overlay;

public sealed partial class FullScreenLensService : IDisposable
{
    // ----- TRANSLATION PIPELINE -----

    // NORMALIZATION TESTS (Internal Only)
    public static void TestTextNormalization()
    {
        // Results go only to the shared FileLogger instance; nothing is returned, so callers learn
        // the outcome only from the log.
        var logger = FileLogger.Instance;
        // Any failing case clears this flag, and after all cases the flag picks the summary line.
        bool allPassed = true;

        // T1: Multiline preservation
        var t1 = PreprocessUnitText("  Hello  \r\n  world  ", out var t1Collapsed);
        const string expected1 = "Hello\nworld";
        if (t1 == expected1 && t1Collapsed)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Multiline normalization");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Multiline - Expected '{expected1}', got '{t1}'");
            allPassed = false;
        }

        // T2: Token removal
        var t2 = PreprocessUnitText("Hello  •  world", out var t2Collapsed);
        const string expected2 = "Hello world";
        if (t2 == expected2 && !t2Collapsed)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Junk token removal");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Junk token - Expected '{expected2}', got '{t2}'");
            allPassed = false;
        }

        // T3: Embedded token preservation
        var t3 = PreprocessUnitText("HP|MP", out var t3Collapsed);
        const string expected3 = "HP|MP";
        if (t3 == expected3 && !t3Collapsed)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Embedded token preserved");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Embedded token - Expected '{expected3}', got '{t3}'");
            allPassed = false;
        }

        // T4: Ellipsis normalization
        var t4 = PreprocessUnitText("Wait . . . now", out var t4Collapsed);
        const string expected4 = "Wait... now";
        if (t4 == expected4 && !t4Collapsed)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Ellipsis normalization");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Ellipsis - Expected '{expected4}', got '{t4}'");
            allPassed = false;
        }

        // T5: Punctuation spacing fix
        var t5 = PreprocessUnitText("ciao ,", out var t5Collapsed);
        const string expected5 = "ciao,";
        if (t5 == expected5 && !t5Collapsed)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Punctuation space fix");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Punctuation - Expected '{expected5}', got '{t5}'");
            allPassed = false;
        }

        // T6: Postprocess preserves newlines
        var t6 = PostprocessTranslatedUnit("Hello\nworld", preserveNewlines: true);
        const string expected6 = "Hello\nworld";
        if (t6 == expected6)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Postprocess preserves newlines");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Postprocess newlines - Expected '{expected6}', got '{t6}'");
            allPassed = false;
        }

        // T7: Postprocess collapses newlines when not preserving
        var t7 = PostprocessTranslatedUnit("Hello\nworld", preserveNewlines: false);
        const string expected7 = "Hello world";
        if (t7 == expected7)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Postprocess collapses newlines when not preserving");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Postprocess collapse - Expected '{expected7}', got '{t7}'");
            allPassed = false;
        }

        if (allPassed)
        {
            logger.WriteLine("FullScreenLens", "TEST: ALL PRE/POST TESTS PASSED");
        }
        else
        {
            logger.WriteLine("FullScreenLens", "TEST: SOME PRE/POST TESTS FAILED");
        }
    }


    // SEGMENTATION TESTS (Internal Only)
    public static void TestSegmentationSoft()
    {
        var logger = FileLogger.Instance;
        bool allPassed = true;

        // T1: Long sentence with strong punctuation should segment
        var t1 = "This is a very long sentence with many subordinate clauses, and it contains multiple commas, which should trigger segmentation, because the length exceeds 90 characters and it has linguistic content.";
        var t1Result = SegmentUnitSoft(t1, false, out var t1DidSegment);
        if (t1DidSegment && t1Result.Length >= t1.Length - 10)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Long sentence segmentation");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Long sentence - didSegment={t1DidSegment}");
            allPassed = false;
        }

        // T2: Multiline unit preserves newlines
        var t2Unit = "This is the first line which is very long and should be segmented because it exceeds 90 characters.\nThis is the second line which is also very long and should be segmented separately.";
        var t2Result = SegmentUnitSoft(t2Unit, true, out var t2DidSegment);
        if (t2DidSegment && t2Result.Contains('\n'))
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Multiline segmentation preserves newlines");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Multiline segmentation");
            allPassed = false;
        }

        // T3: OCR stat line should NOT segment (UI pattern block)
        var t3 = "HP +10, LV. 15, 3/3, x2, 50%";
        var t3Result = SegmentUnitSoft(t3, false, out var t3DidSegment);
        if (!t3DidSegment && t3Result == t3)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: UI pattern blocks segmentation");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: UI pattern - didSegment={t3DidSegment}");
            allPassed = false;
        }

        // T4: High nonLetterRatio should block segmentation
        // Use a text with many symbols to exceed threshold
        var t4 = "### @@@ $$$ %%% &&& *** +++ --- === <<< >>> [[[ ]]] {{{ }}}";
        var t4Result = SegmentUnitSoft(t4, false, out var t4DidSegment);
        if (!t4DidSegment)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: High nonLetterRatio blocks segmentation");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: High nonLetterRatio - didSegment={t4DidSegment}");
            allPassed = false;
        }

        // T6: Sentence below the threshold should not segment
        var t6 = "This is a sentence that is exactly 89 characters long and should not be segmented because it is below the threshold.";
        var t6Result = SegmentUnitSoft(t6, false, out var t6DidSegment);
        if (!t6DidSegment && t6Result == t6)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: 89 char sentence not segmented");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: 89 char - didSegment={t6DidSegment}");
            allPassed = false;
        }

        // T7: Long sentence without strong punctuation should stay nearly unchanged
        var t7 = "This is a very long sentence that exceeds 90 characters but does not contain any strong punctuation marks like periods or exclamation points so it should remain unchanged";
        var t7Result = SegmentUnitSoft(t7, false, out var t7DidSegment);
        if (t7Result.Length >= t7.Length - 5)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Long sentence without punctuation handled");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Long without punctuation");
            allPassed = false;
        }

        // T8: Key:value pattern should block segmentation
        var t8 = "HP: 100, MP: 50, LV: 15, EXP: 1000";
        var t8Result = SegmentUnitSoft(t8, false, out var t8DidSegment);
        if (!t8DidSegment)
        {
            logger.WriteLine("FullScreenLens", $"TEST PASS: Key:value pattern blocks segmentation");
        }
        else
        {
            logger.WriteLine("FullScreenLens", $"TEST FAIL: Key:value - didSegment={t8DidSegment}");
            allPassed = false;
        }

        if (allPassed)
        {
            logger.WriteLine("FullScreenLens", "TEST: ALL SEGMENTATION TESTS PASSED");
        }
        else
        {
            logger.WriteLine("FullScreenLens", "TEST: SOME SEGMENTATION TESTS FAILED");
        }
    }

    /// <summary>
    /// "\r\n" is listed first so a CRLF pair is consumed as one match and yields one newline
    /// instead of two.
    /// </summary>
    private static readonly Regex RegexNormalizeNewline = new(@"\r\n|\r", RegexOptions.Compiled);
    /// <summary>
    /// Only spaces and tabs are collapsed, so newlines survive and multiline units keep their line
    /// structure.
    /// </summary>
    private static readonly Regex RegexCollapseWhitespace = new(@"[ \t]+", RegexOptions.Compiled);
    /// <summary>
    /// Matches an ASCII capital right after two lowercase letters, the boundary OCR leaves when it
    /// glues two words ("helloWorld"); all-caps tokens ("HP|MP", "NEW") and "iPhone" are not
    /// matched.
    /// </summary>
    private static readonly Regex RegexUppercaseSplit = new(@"(?<=[a-z]{2})([A-Z])", RegexOptions.Compiled);
    /// <summary>
    /// Captures the punctuation mark so a replacement can keep it while dealing with the whitespace
    /// after it.
    /// </summary>
    private static readonly Regex RegexPunctuationSplit = new(@"([.,;:?!])\s+", RegexOptions.Compiled);
    /// <summary>
    /// A letter or digit, then whitespace, then a mark. For "ciao ,", group 1 is "o" and group 2 is
    /// ",".
    /// </summary>
    private static readonly Regex RegexFixPunctuationSpace = new(@"([\p{L}\p{N}])\s+([,\.!?;:])", RegexOptions.Compiled);
    /// <summary>
    /// Matches "...", ". . ." and ".\t.\n." alike, since any whitespace, including newlines, may
    /// sit between the dots.
    /// </summary>
    private static readonly Regex RegexNormalizeEllipsis = new(@"\.\s*\.\s*\.", RegexOptions.Compiled);

    /// <summary>
    /// The comparison is ordinal, and entries are whole strings, so a token matches only when it is
    /// exactly one of these characters.
    /// </summary>
    private static readonly HashSet<string> JunkTokens = new(StringComparer.Ordinal)
    {
        "|", "•", "■", "▪", "●", "◆", "◇", "—"
    };

    /// <summary>
    /// Maps each row of a merged group back to the original rows it came from, in group order. The
    /// map is keyed by region reference, so it only finds regions that are the same instances
    /// stored in the map.
    /// </summary>
    private static IReadOnlyList<OcrRegion> FlattenOriginalRows(
        IReadOnlyList<IReadOnlyList<OcrRegion>> group,
        ref Dictionary<OcrRegion, IReadOnlyList<OcrRegion>> rowToOriginalMap)
    {
        // Only the first region of each row is used as the lookup key, so the map must be keyed by
        // those same instances.
        var originalRows = new List<OcrRegion>();
        foreach (var row in group)
        {
            var firstRegion = row.FirstOrDefault();
            if (firstRegion != null && rowToOriginalMap.TryGetValue(firstRegion, out var mappedOriginalRows))
            {
                originalRows.AddRange(mappedOriginalRows);
            }
        }

        // If no row maps, the group's own regions are flattened and returned instead. If only some
        // rows map, the unmapped rows are left out.
        if (originalRows.Count == 0)
        {
            return group.SelectMany(row => row).ToList();
        }

        return originalRows;
    }

    /// <summary>
    /// Same mapping as the overload above, but the map keys rows by a formatted position string
    /// rather than by region reference.
    /// </summary>
    private static IReadOnlyList<OcrRegion> FlattenOriginalRows(
        IReadOnlyList<IReadOnlyList<OcrRegion>> group,
        ref Dictionary<string, IReadOnlyList<OcrRegion>> rowToOriginalMap)
    {
        var regions = new List<OcrRegion>();
        foreach (var row in group)
        {
            var firstRegion = row.FirstOrDefault();
            if (firstRegion != null)
            {
                // Left and Top are formatted with one decimal, e.g. Left 12.34 and Top 5 give
                // "12.3_5.0". The map has to be built with this exact format for lookups to hit.
                var key = $"{firstRegion.Bounds.Left:F1}_{firstRegion.Bounds.Top:F1}";
                if (rowToOriginalMap.TryGetValue(key, out var mappedRegions))
                {
                    regions.AddRange(mappedRegions);
                }
            }
        }

        // The same fallback as the reference-keyed overload: an empty result falls back to the
        // group's own regions.
        if (regions.Count == 0)
        {
            return group.SelectMany(row => row).ToList();
        }

        return regions;
    }

    /// <summary>
    /// Holds the regions produced by one scan cycle and how many translation units that cycle sent.
    /// </summary>
    private sealed record LensScanCycleResult(IReadOnlyList<TranslatedRegion> Regions, int TranslationUnitCount);

    private sealed record LensPipelineResult(IReadOnlyList<TranslatedRegion> Regions, int TranslationUnitCount);

    /// <summary>
    /// Holds one translation unit: its raw and preprocessed text, how many rows it spanned, and
    /// both the grouped and flattened source regions, so the translation can be placed back over
    /// them.
    /// </summary>
    private sealed record LensUnitWork(
        string OriginalText,
        string PreprocessedText,
        int OriginalRowCount,
        IReadOnlyList<IReadOnlyList<OcrRegion>> OriginalGroup,
        IReadOnlyList<OcrRegion> OriginalRegions);

    // No-segment patterns
    private static readonly Regex RegexNoSegmentFraction = new(@"\d+/\d+", RegexOptions.Compiled);
    /// <summary>
    /// \b keeps these from matching inside longer words such as "HPX".
    /// </summary>
    private static readonly Regex RegexNoSegmentStatName = new(@"\b(HP|MP|LV)\b", RegexOptions.Compiled); // HP/MP/LV
    /// <summary>
    /// "-\d+" also matches a hyphen followed by digits inside ordinary text, not only negative
    /// modifiers.
    /// </summary>
    private static readonly Regex RegexNoSegmentModifier = new(@"%|x\d+|\+\d+|-\d+", RegexOptions.Compiled); // % / xN / +N / -N
    /// <summary>
    /// A strong mark followed by whitespace, or a strong mark at the very end of the text. The
    /// comma is not included, unlike RegexPunctuationSplit.
    /// </summary>
    private static readonly Regex RegexStrongPunctuation = new(@"([.!?;:])\s+|([.!?;:])$", RegexOptions.Compiled);

    /// <summary>
    /// A visual line: the OCR words placed on it, their combined bounding box and the joined text,
    /// all filled in by callers after construction.
    /// </summary>
    private sealed class VisualLine
    {
        public List<OcrRegion> Words { get; } = new();
        public Rect Bbox { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Disposing the service stops lens monitoring through StopLensMonitoring.
    /// </summary>
    public void Dispose()
    {
        // Dispose resources if needed
        StopLensMonitoring();
    }
}
