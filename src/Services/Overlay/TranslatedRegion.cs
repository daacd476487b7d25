using System.Windows;

namespace Solraro.App.Services.Overlay;

/// <summary>
/// Representa uma região de texto VN traduzida.
/// </summary>
public sealed record TranslatedRegion(
    string OriginalText,
    string TranslatedText,
    Rect Bounds,
    Rect Roi,
    double FontSize = 14,
    string? DisplayText = null,
    bool IsAlert = false);
