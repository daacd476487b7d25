using System;

namespace Solraro.App.Services.Transcription
{
    /// <summary>
    /// Riga immutabile del registro globale delle sottotitolazioni.
    /// Seq è l'ordine crescente di inserimento nel registro.
    /// </summary>
    /// <param name="Seq">Numero d'ordine crescente nel registro.</param>
    /// <param name="BlockId">Id del blocco scansione (tutte le righe del blocco condividono lo stesso BlockId).</param>
    /// <param name="CapturedAt">Istante di cattura.</param>
    /// <param name="Source">Canale di origine.</param>
    /// <param name="Original">Riga originale.</param>
    /// <param name="Translated">Riga tradotta; stringa vuota se la traduzione è assente.</param>
    public sealed record TranscriptEntry(
        long Seq,
        long BlockId,
        DateTime CapturedAt,
        TranscriptSource Source,
        string Original,
        string Translated);
}
