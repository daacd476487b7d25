// Stand-in for the RapidOCRSharpOnnx package, which NuGet does not serve here: the result of one
// RecognizeText call, as RapidOcrService reads it.
using RapidOCRSharpOnnx.Inference.PPOCR_Det.Models;

namespace RapidOCRSharpOnnx.Models;

/// <summary>Detected boxes and recognised texts; entry i of one belongs to entry i of the other.</summary>
public sealed record OcrResult(DetResult DetResult, RecResult RecResult);

public sealed record RecResult(RecItem[] Data);

/// <summary>One recognised line and its confidence (mean of the character scores, 0 to 1).</summary>
public sealed record RecItem(string Label, float Score);
