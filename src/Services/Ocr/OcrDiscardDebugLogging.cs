namespace Solraro.App.Services.Ocr;

/// <summary>
/// Logging opcional de descartes pré-OCR (alinhamento e slack).
/// </summary>
public static class OcrDiscardDebugLogging
{
    /// <summary>Padrão false — nenhum log até OverlayService habilitar manualmente.</summary>
    public static bool IsEnabled { get; set; } = false;
}
