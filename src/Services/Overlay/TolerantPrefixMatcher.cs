using System.Linq;

namespace Solraro.App.Services.Overlay;

/// <summary>
/// Politica tolerante: conta diferenças de palavra por posição ao comparar
/// prefixos de segmentos de voz capturados em frames consecutivos. O OCR
/// retoca pontuação/acentos no fim do segmento entre frames — sem isso,
/// o prefixo confirmado nunca bate e o trecho acaba sempre reinjetado
/// como NOVO (duplicação).
///
/// Considera-se "continuação de prefixo" quando:
/// 1. current == prefix (ou só diferem por whitespace excessivo)
/// 2. current começa com prefix (extensão normal)
/// 3. As primeiras `prefix.Count` palavras de current batem com prefix,
///    exceto por algumas palavras divergentes (limitado por `MaxWordDifferenceForStable`)
/// </summary>
internal static class TolerantPrefixMatcher
{
    internal readonly struct PrefixMatchInfo
    {
        public bool Continues { get; init; }
        public int TailStartWordIndex { get; init; }
        public bool UsedTolerant { get; init; }
        public int TolerantDiff { get; init; }
        public int TolerantMax { get; init; }
    }

    /// <summary>
    /// Tolerant check: also accepts a few positional word differences inside the prefix.
    /// </summary>
    internal static bool ContinuesPrefix(string current, string prefix) =>
        AnalyzePrefixMatch(current, prefix).Continues;

    /// <summary>
    /// Rigid check: only exact, whitespace-insensitive or spacefold continuations count, never
    /// positional tolerance.
    /// </summary>
    internal static bool ContinuesPrefixRigid(string current, string prefix) =>
        AnalyzePrefixMatch(current, prefix, rigidOnly: true).Continues;

    /// <summary>
    /// TailStartWordIndex is the index of the first word in current that does not belong to prefix.
    /// An empty prefix always continues from word 0, and an empty current never continues.
    /// </summary>
    internal static PrefixMatchInfo AnalyzePrefixMatch(string current, string prefix, bool rigidOnly = false)
    {
        var notContinued = new PrefixMatchInfo { Continues = false, TailStartWordIndex = 0 };

        current = VoiceDifferentTrailingGate.NormalizeText(current);
        prefix = VoiceDifferentTrailingGate.NormalizeText(prefix);

        if (string.IsNullOrWhiteSpace(prefix))
            return new PrefixMatchInfo { Continues = true, TailStartWordIndex = 0 };

        if (string.IsNullOrWhiteSpace(current))
            return notContinued;

        // Case-insensitive identity means everything is already confirmed, so the tail starts past
        // the last word.
        if (string.Equals(current, prefix, StringComparison.OrdinalIgnoreCase))
            return new PrefixMatchInfo { Continues = true, TailStartWordIndex = SplitWords(current).Length };

        var currentNorm = VoiceDifferentTrailingGate.NormalizeForComparison(current);
        var prefixNorm = VoiceDifferentTrailingGate.NormalizeForComparison(prefix);
        var currentWords = SplitWords(current);
        var prefixWords = SplitWords(prefix);
        var currentStripped = VoiceTextComparisonGate.RemoveAllWhitespace(currentNorm);
        var prefixStripped = VoiceTextComparisonGate.RemoveAllWhitespace(prefixNorm);

        // 2. Extensão normal
        if (currentNorm.StartsWith(prefixNorm, StringComparison.Ordinal) && currentNorm.Length >= prefixNorm.Length)
            return new PrefixMatchInfo { Continues = true, TailStartWordIndex = prefixWords.Length };

        // Reparação de perda de word boundary (spacefold family) — caminho rígido,
        // inclusive tolerante. Palavra única colada em palavra única é quase
        // sempre borda de palavra perdida (ex.: "Pelelu" vs "PeleluTenho");
        // nunca é outra palavra independente ali ("Pelelu" nunca é prefixo de
        // outra palavra). O passo 3 abaixo, nesse caso, pareceria como
        // otherwiseRigid quando outras palavras da frase também divergem por
        // drift do OCR (ex.: "flavia" vs "Planeta") — e o tolerante contaria
        // a borda perdida como uma só dessas diferenças, zerando a dica e o
        // decidiu erroneamente como NOVO. Exige que o sufixo em `current` que
        // sobra sozinho seja uma única palavra — "PeleluMais" seria claramente
        // uma segunda palavra (drift real), não borda perdida.
        if (currentStripped.StartsWith(prefixStripped, StringComparison.Ordinal)
            && currentStripped.Length >= prefixStripped.Length)
        {
            var tailStart = GetTailStartWordIndexAfterSpacefoldPrefix(currentWords, prefixStripped, currentStripped);
            if (tailStart >= 0)
                return new PrefixMatchInfo { Continues = true, TailStartWordIndex = tailStart };
        }

        if (rigidOnly)
            return notContinued;

        // 3. Tolerância de diferença por palavra
        if (VoiceTextComparisonGate.IsWordPrefixExtension(prefixWords, currentWords))
            return new PrefixMatchInfo { Continues = true, TailStartWordIndex = prefixWords.Length };

        // Example: with a 6-word prefix, the max is min(3, 6/3) = 2, so up to 2 differing words in
        // the first 6 still count as a continuation.
        if (currentWords.Length >= prefixWords.Length && prefixWords.Length > 0)
        {
            var currentPrefixSlice = currentWords.Take(prefixWords.Length).ToArray();
            var positionalDiff = VoiceTextComparisonGate.CountPositionalWordDifferences(prefixWords, currentPrefixSlice);
            var maxAllowed = VoiceTextComparisonGate.GetMaxTolerantPrefixDifference(prefixWords.Length);

            if (positionalDiff <= maxAllowed)
            {
                // If the last prefix word differs, the tail is pulled back one word. The boundary
                // word may have grown (e.g. a retouched last word), and it is re-emitted rather
                // than lost.
                var tailStart = prefixWords.Length;
                var boundary = prefixWords.Length - 1;
                if (boundary < currentWords.Length
                    && !string.Equals(prefixWords[boundary], currentWords[boundary], StringComparison.OrdinalIgnoreCase))
                {
                    tailStart = boundary;
                }

                return new PrefixMatchInfo
                {
                    Continues = true,
                    TailStartWordIndex = tailStart,
                    UsedTolerant = true,
                    TolerantDiff = positionalDiff,
                    TolerantMax = maxAllowed,
                };
            }
        }

        // 4. Spacefold: OCR mudou contagem de espaços (ex.: «nãofica»→«não fica»)
        if (currentStripped.StartsWith(prefixStripped, StringComparison.Ordinal)
            && currentStripped.Length >= prefixStripped.Length)
        {
            var tailStart = GetTailStartWordIndexAfterSpacefoldPrefix(currentWords, prefixStripped, currentStripped);
            if (tailStart >= 0)
                return new PrefixMatchInfo { Continues = true, TailStartWordIndex = tailStart };
        }

        return notContinued;
    }

    /// <summary>
    /// Returns null when nothing new was added, the whole segment when it does not continue the
    /// prefix, and otherwise only the words from TailStartWordIndex on.
    /// </summary>
    internal static string ExtractDeltaAfterPrefix(string fullSegment, string confirmedPrefix)
    {
        fullSegment = VoiceDifferentTrailingGate.NormalizeText(fullSegment);
        confirmedPrefix = VoiceDifferentTrailingGate.NormalizeText(confirmedPrefix);

        if (string.IsNullOrWhiteSpace(confirmedPrefix))
            return string.IsNullOrWhiteSpace(fullSegment) ? null : fullSegment;

        if (string.IsNullOrWhiteSpace(fullSegment))
            return null;

        if (string.Equals(fullSegment, confirmedPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        var match = AnalyzePrefixMatch(fullSegment, confirmedPrefix);
        if (!match.Continues)
            return fullSegment;

        var words = SplitWords(fullSegment);
        if (match.TailStartWordIndex >= words.Length)
            return null;

        var delta = string.Join(" ", words.Skip(match.TailStartWordIndex));
        return string.IsNullOrWhiteSpace(delta) ? null : delta;
    }

    /// <summary>
    /// Maps a character count in the whitespace-free prefix back to a word index in current.
    /// Returns -1 when current does not start with prefix.
    /// </summary>
    private static int GetTailStartWordIndexAfterSpacefoldPrefix(
        string[] currentWords,
        string prefixStripped,
        string currentStripped)
    {
        if (prefixStripped.Length == 0)
            return 0;

        if (!currentStripped.StartsWith(prefixStripped, StringComparison.Ordinal))
            return -1;

        if (currentStripped.Length <= prefixStripped.Length)
            return currentWords.Length;

        // Example: prefix "nãofica" (7 chars), words ["não","fica","hoje"]. This accumulates 3 and
        // then 7, which equals the cursor, so it returns 2 and "hoje" is the tail.
        int strippedCursor = prefixStripped.Length;
        int wordAccum = 0;

        for (int i = 0; i < currentWords.Length; i++)
        {
            var wordStripped = VoiceTextComparisonGate.RemoveAllWhitespace(currentWords[i].ToLowerInvariant());
            // If the prefix ends inside this word, the partly covered word counts as confirmed and
            // is skipped, unless the prefix ended exactly before it.
            if (wordAccum + wordStripped.Length > strippedCursor)
                return wordAccum < strippedCursor ? i + 1 : i;

            wordAccum += wordStripped.Length;
            if (wordAccum == strippedCursor)
                return i + 1;
        }

        return currentWords.Length;
    }

    /// <summary>
    /// Splits only on space, newline and tab. Other whitespace was already collapsed by
    /// NormalizeText.
    /// </summary>
    private static string[] SplitWords(string text) =>
        text.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
}
