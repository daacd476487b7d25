namespace Solraro.App.ViewModels;

/// <summary>
/// One debug OCR box on the overlay, in DIPs; IndexLabel is the 1-based number drawn on it.
/// </summary>
public sealed class DebugOcrBoxViewModel
{
    public DebugOcrBoxViewModel(
        double leftDip,
        double topDip,
        double widthDip,
        double heightDip,
        int index,
        string text,
        bool showIndexLabel,
        bool isRadarPassPreview)
    {
        Left = leftDip;
        Top = topDip;
        Width = widthDip;
        Height = heightDip;
        Index = index;
        Text = text;
        ShowIndexLabel = showIndexLabel;
        IsRadarPassPreview = isRadarPassPreview;
    }

    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }
    public int Index { get; }
    public string Text { get; }
    public bool ShowIndexLabel { get; }
    public bool IsRadarPassPreview { get; }
    public string IndexLabel => Index.ToString();
}
