using System.Text.RegularExpressions;

namespace Solraro.App.Services.Overlay;

/// <summary>
/// Política genérica quando TextStatus é Different em diálogo de voz:
/// reaproveita prefixo já confirmado e extrai só o delta — sem crescimento por linha.
/// </summary>
internal static class VoiceDifferentTrailingGate
{
    /// <summary>
    /// Quando o frame de captura mudou: prefixo capturado pode ter drift,
    /// então compara o trecho capturado com o último texto já confirmado no overlay.
    /// </summary>
    internal static string ResolveTrailingSegment(
        string phraseToConfirm,
        string voiceConfirmedPrefixAtFrameStart,
        string lastConfirmedText)
    {
        // Returns null when there is nothing new to show, either after the frame-start prefix or
        // after the last confirmed overlay text.
        if (string.IsNullOrWhiteSpace(phraseToConfirm))
            return null;

        var trailingSegment = ExtractNewSegmentAfterPrefix(
            phraseToConfirm,
            voiceConfirmedPrefixAtFrameStart);

        if (trailingSegment == null)
            return null;

        if (string.IsNullOrWhiteSpace(lastConfirmedText))
            return trailingSegment;

        // A second pass strips anything the overlay already shows. If the trailing segment does
        // not continue lastConfirmedText, it is returned whole.
        var deltaAfterOverlap = ExtractNewSegmentAfterPrefix(trailingSegment, lastConfirmedText);
        return deltaAfterOverlap;
    }

    internal static string NormalizeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Collapses every whitespace run, newlines included, to one space, so frames that differ
        // only in line wrapping compare equal.
        return Regex.Replace(text.Trim(), @"\s+", " ");
    }

    internal static string NormalizeForComparison(string text) =>
        NormalizeText(text).ToLowerInvariant();

    /// <summary>
    /// Se fullSegment começa com confirmedPrefix (após normalizar), retorna só o que veio DEPOIS.
    /// Caso contrário retorna o fullSegment inteiro (linha nova ou OCR drift).
    /// </summary>
    internal static string ExtractNewSegmentAfterPrefix(string fullSegment, string confirmedPrefix) =>
        TolerantPrefixMatcher.ExtractDeltaAfterPrefix(fullSegment, confirmedPrefix);
}
