using System.Text.RegularExpressions;

namespace Solraro.App.Services.Overlay;

/// <summary>
/// Política geral de comparação OCR (voz e tela): Equal / Growing / Different.
/// </summary>
internal static class VoiceTextComparisonGate
{
    /// <summary>Máximo de palavras que podem diferir entre textos EQUAL.</summary>
    internal const int MaxWordDifferenceForStable = 3;

    /// <summary>
    /// Also matches "Growing(spacefold)" and "Growing(tolerant, ...)". Throws if comparison is
    /// null.
    /// </summary>
    internal static bool IsGrowingComparison(string comparison) =>
        comparison == "Growing" || comparison.StartsWith("Growing(", StringComparison.Ordinal);

    internal static bool IsEqualComparison(string comparison) =>
        comparison == "Equal" || comparison == "Equal(spacefold)";

    /// <summary>
    /// Compara texto anterior com atual aplicando tolerância geral:
    /// - Igual ou só diferença de whitespace → Equal
    /// - Atual começa com anterior (prefixo palavra a palavra) → Growing
    /// - Até MaxWordDifferenceForStable palavras diferentes na mesma posição, com ao menos uma igual → Equal
    /// - Contagem de palavras diferente com mesmo prefixo → Growing ou Different por proporção
    /// </summary>
    internal static string CompareTexts(string previousText, string currentText)
    {
        bool previousEmpty = string.IsNullOrWhiteSpace(previousText);
        bool currentEmpty = string.IsNullOrWhiteSpace(currentText);

        if (previousEmpty && currentEmpty)
            return "Equal";

        // currentEmpty is always false here, so this branch only yields "FirstFrame".
        if (previousEmpty)
            return currentEmpty ? "Equal" : "FirstFrame";

        if (currentEmpty)
            return "Different";

        var prevNorm = NormalizeText(previousText).ToLowerInvariant();
        var currNorm = NormalizeText(currentText).ToLowerInvariant();

        if (prevNorm == currNorm)
            return "Equal";

        var prevStripped = RemoveAllWhitespace(prevNorm);
        var currStripped = RemoveAllWhitespace(currNorm);
        if (prevStripped == currStripped)
            return "Equal(spacefold)";

        // Visual: leitura nova contém a antiga sem espaços entre palavras
        // (ex.: "ShoujoHeart." → "ShoujoHeart. Watashiwa").
        if (currStripped.StartsWith(prevStripped, StringComparison.OrdinalIgnoreCase)
            && currStripped.Length > prevStripped.Length)
        {
            return "Growing(spacefold)";
        }

        if (currNorm.StartsWith(prevNorm, StringComparison.OrdinalIgnoreCase)
            && currNorm.Length > prevNorm.Length)
        {
            return "Growing";
        }

        var prevWords = prevNorm.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var currWords = currNorm.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        if (IsWordPrefixExtension(prevWords, currWords))
            return "Growing";

        // Mesma base + palavras novas: tolera OCR oscilar a leitura anterior (ex.: «estará» em vez de «esta»)
        if (currWords.Length > prevWords.Length && prevWords.Length > 0)
        {
            int positionalDiff = CountPositionalWordDifferences(prevWords, currWords);
            int maxAllowed = GetMaxTolerantPrefixDifference(prevWords.Length);

            if (positionalDiff <= maxAllowed)
                return $"Growing(tolerant, diff={positionalDiff}/{maxAllowed})";
        }

        // Comparar só a mesma quantidade de palavras (caso normal após Growing)
        if (prevWords.Length == currWords.Length &&
            CountPositionalWordDifferences(prevWords, currWords) <= Math.Min(MaxWordDifferenceForStable, prevWords.Length - 1))
        {
            // Same word count with up to 3 differing words is treated as OCR jitter, not a new
            // line, as long as at least one word stays in place: a line with every word changed
            // ("Hello." → "Goodbye.") is Different.
            return "Equal";
        }

        return "Different";
    }

    /// <summary>
    /// Example: 2 words give 0 and 9 words give 3. Counts 3 to 5 give 1, so short phrases get
    /// almost no tolerance.
    /// </summary>
    internal static int GetMaxTolerantPrefixDifference(int prevWordCount)
    {
        if (prevWordCount < MaxWordDifferenceForStable)
            return 0;

        return Math.Min(MaxWordDifferenceForStable, prevWordCount / 3);
    }

    /// <summary>
    /// Compares only the overlapping leading positions. Extra words in the longer array are not
    /// counted.
    /// </summary>
    internal static int CountPositionalWordDifferences(string[] prevWords, string[] currWords)
    {
        int compareLength = Math.Min(prevWords.Length, currWords.Length);
        int diffs = 0;

        for (int i = 0; i < compareLength; i++)
        {
            if (!string.Equals(prevWords[i], currWords[i], StringComparison.OrdinalIgnoreCase))
                diffs++;
        }

        return diffs;
    }

    /// <summary>
    /// False for an empty previous text or for equal length, so an identical word list is never
    /// "growing".
    /// </summary>
    internal static bool IsWordPrefixExtension(string[] prevWords, string[] currWords)
    {
        if (prevWords.Length == 0 || currWords.Length <= prevWords.Length)
            return false;

        for (int i = 0; i < prevWords.Length; i++)
        {
            if (!string.Equals(prevWords[i], currWords[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    internal static string NormalizeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        return Regex.Replace(text.Trim(), @"\s+", " ");
    }

    /// <summary>Remove espaços para comparar texto OCR onde word boundaries oscilam (ex.: «Casa t» vs «Casat»).</summary>
    internal static string RemoveAllWhitespace(string text) =>
        string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
}
