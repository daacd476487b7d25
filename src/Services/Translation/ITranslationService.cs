using Solraro.App.Services.Transcription;
using System.Threading;
using System.Threading.Tasks;

namespace Solraro.App.Services.Translation;

/// <summary>
/// Channel of the lens translation router: vertical or horizontal lens area, or the voice area.
/// </summary>
public enum LensTranslationRouterChannel { Vertical, Horizontal, Voice }

/// <summary>
/// Abstraktion für lokale Übersetzung basierend auf optionaler extern installierter EXE.
/// </summary>
public interface ITranslationService
{
    /// <summary>Übersetzt Text in die Zielsprache. KEIN Fallback bei fehlender EXE.</summary>
    Task<string?> TranslateAsync(string text, string targetLanguage, CancellationToken cancellationToken);

    /// <summary>Übersetzt Text von sourceLanguage nach targetLanguage.</summary>
    Task<string?> TranslateAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken);

}
