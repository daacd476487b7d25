using System.Collections.Generic;
using System.Text;
using Solraro.App.Services.Ocr;

namespace Solraro.App.Services.Logging;

/// <summary>
/// Gathers the timings and counts of one lens scan, from BeginScan to CompleteScan, and writes
/// them as one summary line to the program's log. Calls made outside a scan are ignored.
/// </summary>
public static class LensPipelineProfiler
{
    private static readonly object _lock = new();
    /// <summary>
    /// Only one scan is tracked at a time.
    /// </summary>
    private static ScanStats? _current;

    private sealed class ScanStats
    {
        public string LensKind = string.Empty;
        public long CursorWaitMs;
        public long CaptureCropMs;
        public long PreprocessMs;
        public long OcrMs;
        public long GroupingMs;
        public long TranslationBatchMs;
        public long TranslationCallMs;
        public long RenderMs;
        public int TranslationCalls;
        public int TranslationBatchCount;
        public bool UsedPerPhraseFallback;
        /// <summary>
        /// -1 in these counters means the stage never reported during the scan, which keeps it
        /// apart from a real count of zero.
        /// </summary>
        public int OcrCandidates = -1;
        public int OcrMaxRegions;
        public int RegionsAfterFilter = -1;
        public int TranslationUnits = -1;
    }

    public static void BeginScan(string lensKind)
    {
        lock (_lock)
        {
            // A BeginScan during a running scan discards the earlier stats without logging them.
            _current = new ScanStats { LensKind = lensKind };
        }
    }

    public static void RecordCursorWaitMs(long ms) => Update(s => s.CursorWaitMs += ms);
    public static void RecordCaptureCropMs(long ms) => Update(s => s.CaptureCropMs += ms);
    public static void RecordPreprocessMs(long ms) => Update(s => s.PreprocessMs += ms);
    public static void RecordOcrMs(long ms) => Update(s => s.OcrMs += ms);
    public static void RecordGroupingMs(long ms) => Update(s => s.GroupingMs += ms);
    public static void RecordRenderMs(long ms) => Update(s => s.RenderMs += ms);

    public static void RecordTranslationCall(long ms) => Update(s =>
    {
        s.TranslationCallMs += ms;
        s.TranslationCalls++;
    });

    public static void RecordAllOcrCandidates(IReadOnlyList<OcrRegion> candidates, int maxRegions) => Update(s =>
    {
        // A null list is recorded as 0, not -1, so it reads as "reported, nothing found".
        s.OcrCandidates = candidates?.Count ?? 0;
        s.OcrMaxRegions = maxRegions;
    });

    public static void ApplyPostOcrFilterAudit(IReadOnlyList<OcrRegion> regions) =>
        Update(s => s.RegionsAfterFilter = regions?.Count ?? 0);

    public static void RecordTranslationBatch(long ms, int count, bool usedPerPhraseFallback) => Update(s =>
    {
        s.TranslationBatchMs += ms;
        s.TranslationBatchCount += count;
        // OR-accumulated: once any batch fell back to per-phrase translation, the whole scan
        // reports true.
        s.UsedPerPhraseFallback |= usedPerPhraseFallback;
    });

    public static void SetTranslationUnits(int count) => Update(s => s.TranslationUnits = count);

    public static void CompleteScan(int renderedItemCount)
    {
        ScanStats? stats;
        lock (_lock)
        {
            // Taking and clearing _current under the lock makes later Record calls no-ops and a
            // second CompleteScan log nothing.
            stats = _current;
            _current = null;
        }

        if (stats == null)
            return;

        // Formatting and the file write run outside the lock, so recorders on other threads are
        // not held up by I/O.
        var sb = new StringBuilder();
        sb.Append($"lens={stats.LensKind} cursorWait={stats.CursorWaitMs}ms capture={stats.CaptureCropMs}ms ");
        sb.Append($"preprocess={stats.PreprocessMs}ms ocr={stats.OcrMs}ms grouping={stats.GroupingMs}ms ");
        sb.Append($"translateBatch={stats.TranslationBatchMs}ms/{stats.TranslationBatchCount} ");
        sb.Append($"translateCalls={stats.TranslationCalls}/{stats.TranslationCallMs}ms perPhraseFallback={stats.UsedPerPhraseFallback} ");
        sb.Append($"render={stats.RenderMs}ms ocrCandidates={stats.OcrCandidates} maxRegions={stats.OcrMaxRegions} ");
        sb.Append($"afterFilter={stats.RegionsAfterFilter} units={stats.TranslationUnits} rendered={renderedItemCount}");
        FileLogger.Instance.WriteLine("LensPipelineProfiler", sb.ToString());
    }

    private static void Update(Action<ScanStats> apply)
    {
        lock (_lock)
        {
            // Calls outside a scan land here with _current null and are dropped.
            if (_current != null)
                apply(_current);
        }
    }
}
