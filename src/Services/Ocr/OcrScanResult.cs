using System.Collections.Generic;

namespace Solraro.App.Services.Ocr
{
    /// <summary>
    /// Result envelope for the OCR pipeline.
    /// Wraps the recognized regions alongside the image scale factor applied
    /// before recognition (used for coordinate re-mapping).
    /// </summary>
    public sealed record OcrScanResult(
        IReadOnlyList<OcrRegion> Regions,
        double PreprocessScale);
}
