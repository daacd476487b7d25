using System.Collections.Generic;

namespace Solraro.App.Services.Translation
{
    /// <summary>
    /// Esito di una traduzione batch Google Translate.
    /// </summary>
    /// <param name="Translations">Risultati per ogni segmento (stesso ordine dell'input).</param>
    /// <param name="Success">True se la traduzione batch ha avuto successo.</param>
    /// <param name="UsedPerPhraseFallback">True se è stato usato il fallback per frase dopo errore batch.</param>
    public sealed record GoogleTranslateBatchResult(
        IReadOnlyList<string> Translations,
        bool Success,
        bool UsedPerPhraseFallback);
}
