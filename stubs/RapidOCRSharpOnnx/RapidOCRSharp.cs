// Stand-in for the RapidOCRSharpOnnx package, which NuGet does not serve here: the OCR engine that
// RapidOcrService drives. It hands the work on to RapidOcrNet (PP-OCR on ONNX Runtime, SkiaSharp).
using OpenCvSharp;
using RapidOCRSharpOnnx.Configurations;
using RapidOCRSharpOnnx.Inference.PPOCR_Det.Models;
using RapidOCRSharpOnnx.Models;
using RapidOCRSharpOnnx.Providers;
using RapidOCRSharpOnnx.Utils;
using RapidOcr = RapidOcrNet.RapidOcr;
using RapidOcrOptions = RapidOcrNet.RapidOcrOptions;

namespace RapidOCRSharpOnnx;

/// <summary>
/// Detects text lines and recognises each one. Not safe for concurrent calls; RapidOcrService
/// serialises them.
/// </summary>
public sealed class RapidOCRSharp : IDisposable
{
    // Text is taken to be upright, so the angle classifier is loaded (RapidOcrNet requires it)
    // but never run.
    private static readonly RapidOcrOptions Options = RapidOcrOptions.Default with { DoAngle = false };

    private readonly RapidOcr _engine = new();

    public RapidOCRSharp(ExecutionProviderCPU provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        var config = provider.Config;

        try
        {
            _engine.InitModels(
                detPath: config.DetModelPath,
                clsPath: FindShippedFile(config.DetModelPath, RapidOcr.DefaultClsModelPath),
                recPath: config.RecModelPath,
                keysPath: config.DictPathUser ?? FindShippedFile(config.RecModelPath, RapidOcr.DefaultKeysFilePath));
        }
        catch
        {
            _engine.Dispose();
            throw;
        }
    }

    /// <summary>Boxes are in pixels of <paramref name="image"/>, one per recognised line.</summary>
    public OcrResult RecognizeText(Mat image)
    {
        using var bitmap = MatConverter.ToSKBitmap(image);
        var blocks = _engine.Detect(bitmap, Options).TextBlocks;

        var detItems = new DetItem[blocks.Length];
        var recItems = new RecItem[blocks.Length];
        for (var i = 0; i < blocks.Length; i++)
        {
            var block = blocks[i];
            detItems[i] = new DetItem(block.BoxPoints.Select(p => new Point2f(p.X, p.Y)).ToArray());
            var scores = block.CharScores;
            recItems[i] = new RecItem(block.Text ?? string.Empty, scores is { Length: > 0 } ? scores.Average() : 0f);
        }

        return new OcrResult(new DetResult(new DetData(detItems)), new RecResult(recItems));
    }

    public void Dispose() => _engine.Dispose();

    /// <summary>
    /// A file RapidOcrNet ships (classifier, dictionary): beside the given model if it is there,
    /// else where RapidOcrNet's own build puts it (models/v5 next to the program).
    /// </summary>
    private static string FindShippedFile(string modelPath, string fileName)
    {
        var besideModel = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(modelPath))!, fileName);
        return File.Exists(besideModel)
            ? besideModel
            : Path.Combine(AppContext.BaseDirectory, RapidOcr.ModelsFolderName, RapidOcr.ModelsVersion, fileName);
    }
}
