// Stand-in for the RapidOCRSharpOnnx package, which NuGet does not serve here: the CPU execution
// provider that RapidOcrService hands to the engine.
using RapidOCRSharpOnnx.Configurations;

namespace RapidOCRSharpOnnx.Providers;

/// <summary>Runs the models with ONNX Runtime on the CPU, which is its default execution provider.</summary>
public sealed class ExecutionProviderCPU
{
    public ExecutionProviderCPU(OcrConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        Config = config;
    }

    public OcrConfig Config { get; }
}
