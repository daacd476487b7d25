// Stand-in for the RapidOCRSharpOnnx package, which NuGet does not serve here: the OCR settings
// that RapidOcrService builds. Only the members the app uses exist.
namespace RapidOCRSharpOnnx.Configurations;

/// <summary>Recognition languages; the app asks only for the blended (multilingual) one.</summary>
public enum LangRec
{
    Blend,
}

/// <summary>PP-OCR model generations; the app asks only for PP-OCRv6.</summary>
public enum OCRVersion
{
    PPOCRV6,
}

/// <summary>
/// Paths of the detection and recognition models and of the character dictionary.
/// <see cref="LangRec"/> and <see cref="OCRVersion"/> are kept but do not change what runs: the
/// models at the given paths decide that.
/// </summary>
public sealed class OcrConfig
{
    public OcrConfig(string detModelPath, string recModelPath, LangRec langRec, OCRVersion ocrVersion, string? dictPathUser)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(detModelPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(recModelPath);

        DetModelPath = detModelPath;
        RecModelPath = recModelPath;
        LangRec = langRec;
        OcrVersion = ocrVersion;
        DictPathUser = dictPathUser;
    }

    public string DetModelPath { get; }

    public string RecModelPath { get; }

    public LangRec LangRec { get; }

    public OCRVersion OcrVersion { get; }

    /// <summary>A dictionary of one character per line; null means the one shipped with the models.</summary>
    public string? DictPathUser { get; }
}
