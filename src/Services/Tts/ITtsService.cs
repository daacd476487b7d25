using System.Threading;
using System.Threading.Tasks;

namespace Solraro.App.Services.Tts;

/// <summary>
/// Abstraktion für den lokalen Text-zu-Sprache-Service basierend auf System.Speech.
/// </summary>
public interface ITtsService
{
    /// <summary>
    /// Führt Sprachsynthese auf einem validen Eingabetext aus.
    /// </summary>
    /// <param name="text">Der gesprochene Text.</param>
    /// <param name="language">IETF Sprachcode (z. B. de-DE).</param>
    /// <param name="cancellationToken">Abbruch-Token für Stop.</param>
    Task SpeakAsync(string text, string? language, CancellationToken cancellationToken);

    /// <summary>
    /// Beendet die aktuelle Sprachausgabe sofort.
    /// </summary>
    void StopAll();
}
