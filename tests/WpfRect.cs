namespace System.Windows;

/// <summary>
/// Stands in for WPF's Rect (WindowsBase), which net10.0 on Linux lacks, with only the members the
/// linked RoiConfigurationService uses.
/// </summary>
public readonly struct Rect(double x, double y, double width, double height)
{
    public double X { get; } = x;
    public double Y { get; } = y;
    public double Width { get; } = width;
    public double Height { get; } = height;
}
