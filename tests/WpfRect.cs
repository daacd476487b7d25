namespace System.Windows;

/// <summary>
/// Stands in for WPF's System.Windows.Rect (WindowsBase, Windows only), with only the members the
/// linked OCR and area files use, so OcrRegion, TextRegionGrouper and RoiConfigurationService
/// compile here.
/// </summary>
public readonly struct Rect
{
    public Rect(double x, double y, double width, double height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
}
