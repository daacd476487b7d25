using System;
using System.Collections.Generic;
using System.Linq;

namespace Solraro.App.Services.Transcription
{
    /// <summary>
    /// Registro globale in memoria di tutte le sottotitolazioni mostrate.
    /// Un blocco scansione sta dentro la lock come insieme atomico: le push
    /// concorrenti non intercalano le righe.
    /// </summary>
    public sealed class TranscriptionStore
    {
        private readonly int _maxEntries;
        private readonly object _lock = new object();

        private readonly List<TranscriptEntry> _entries = new List<TranscriptEntry>();
        private long _nextSeq = 1;
        /// <summary>
        /// Ids start at 1; -1 from AddBlock means nothing was added.
        /// </summary>
        private long _nextBlockId = 1;

        public TranscriptionStore(int maxEntries = 5000)
        {
            // A zero cap would evict every row as soon as it is added.
            if (maxEntries <= 0) throw new ArgumentOutOfRangeException(nameof(maxEntries));
            _maxEntries = maxEntries;
        }

        public int Count
        {
            get { lock (_lock) return _entries.Count; }
        }

        /// <summary>
        /// Appende un blocco scansione: unica unità atomica del registro. Restituisce
        /// il BlockId assegnato, oppure -1 se non viene aggiunta nessuna riga
        /// (lista null/vuota o tutte le righe vuote): in quel caso il contatore
        /// BlockId non avanza.
        /// </summary>
        public long AddBlock(TranscriptSource source, DateTime capturedAt, IReadOnlyList<(string Original, string Translated)> lines)
        {
            if (lines is null || lines.Count == 0) return -1L;

            lock (_lock)
            {
                // Reserved up front and rolled back if no row is kept. This is consistent because
                // the whole method runs under the lock.
                var blockId = _nextBlockId++;
                var added = 0;
                foreach (var line in lines)
                {
                    // A row with just one side empty is kept, with the null side stored as "".
                    if (IsCompletelyEmpty(line.Original, line.Translated)) continue;

                    _entries.Add(new TranscriptEntry(_nextSeq++, blockId, capturedAt, source, line.Original ?? string.Empty, line.Translated ?? string.Empty));
                    added++;
                    // Trimming after each row means a block larger than the cap keeps only its
                    // last rows. A block's older rows can be evicted by later blocks.
                    TrimToCap();
                }
                if (added == 0)
                {
                    _nextBlockId--;
                    return -1L;
                }
                return blockId;
            }
        }

        /// <summary>
        /// Snapshot in ordine di Seq.
        /// </summary>
        public IReadOnlyList<TranscriptEntry> GetAll()
        {
            lock (_lock)
            {
                // Rows are appended in Seq order, so sorting only copies the list; the copy means
                // callers never see later changes.
                return _entries.OrderBy(entry => entry.Seq).ToList();
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                // Counters are not reset, so Seq and BlockId keep growing after a clear.
                _entries.Clear();
            }
        }

        // Caller locks already. Evict the oldest row so the store never exceeds the cap.
        private void TrimToCap()
        {
            // RemoveAt(0) shifts the whole list, O(n) per evicted row.
            while (_entries.Count > _maxEntries)
                _entries.RemoveAt(0);
        }

        // Guard: a row with BOTH sides empty carries no value; never stored.
        private static bool IsCompletelyEmpty(string? original, string? translated)
        {
            return string.IsNullOrEmpty(original) && string.IsNullOrEmpty(translated);
        }
    }
}
