// Stand-in for the RapidOCRSharpOnnx package, which NuGet does not serve here: the text boxes
// found by detection, as RapidOcrService reads them.
using OpenCvSharp;

namespace RapidOCRSharpOnnx.Inference.PPOCR_Det.Models;

public sealed record DetResult(DetData Data);

public sealed record DetData(DetItem[] DetItems);

/// <summary>The four corners of one text box, clockwise, in pixels of the input image.</summary>
public sealed record DetItem(Point2f[] Box);
