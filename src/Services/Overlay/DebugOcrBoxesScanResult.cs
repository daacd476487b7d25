using System.Collections.Generic;
using System.Windows;

namespace Solraro.App.Services.Overlay;

/// <summary>One OCR box of a debug scan, in screen pixels; Index is 1-based.</summary>
public sealed record DebugOcrBoxInfo(
    Rect BoundsScreenPx,
    int Index,
    string Text,
    double Confidence,
    bool ShowIndexLabel,
    bool IsRadarPassPreview);

/// <summary>The boxes of one debug OCR scan and the screen rectangle that was captured.</summary>
public sealed record DebugOcrBoxesScanResult(IReadOnlyList<DebugOcrBoxInfo> Boxes, Rect CaptureRoiScreenPx);
