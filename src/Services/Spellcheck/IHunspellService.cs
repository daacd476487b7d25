using System.Collections.Generic;

namespace Solraro.App.Services.Spellcheck;

/// <summary>
/// Abstraktion für die Hunspell NDICT.
/// </summary>
public interface IHunspellService
{
    /// <summary>
    /// Prüft, ob ein Token im definierten Wörterbuch vorkommt.
    /// </summary>
    /// <param name="word">Das zu überprüfende Wort.</param>
    /// <returns>True wenn korrekt.</returns>
    bool Spell(string word);

    /// <summary>
    /// Gibt potenzielle Rechtschreibkorrekturen für ein bestimmtes Wort zurück.
    /// </summary>
    /// <param name="word">Das fehlerhafte Wort.</param>
    /// <returns>Liste der von Hunspell vorgeschlagenen Korrekturen.</returns>
    IReadOnlyList<string> Suggest(string word);

    /// <summary>
    /// Gibt zurück, ob die Hunspell-Instanz erfolgreich initialisiert wurde
    /// und einsatzbereit ist.
    /// </summary>
    bool IsInitialized { get; }
}
