using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Solraro.App.Windows.Calibration;

/// <summary>
/// Topmost window with a text test pattern (lines of words at a known font size, dark on white)
/// that CalibrationService captures and reads to measure how text looks on this monitor.
/// </summary>
public sealed class CalibrationOverlayWindow : Window
{
    public const double PatternFontSizeDip = 24;

    private static readonly string[] PatternLines =
    {
        "The quick brown fox jumps over the lazy dog",
        "Calibration text for screen reading test",
        "Sphinx of black quartz judge my vow",
        "Pack my box with five dozen liquor jugs"
    };

    private readonly Border _pattern;

    public CalibrationOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = new SolidColorBrush(Color.FromArgb(0xC0, 0, 0, 0));
        Topmost = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SizeToContent = SizeToContent.WidthAndHeight;

        var lines = new StackPanel();
        foreach (var line in PatternLines)
        {
            lines.Children.Add(new TextBlock
            {
                Text = line,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = PatternFontSizeDip,
                Foreground = Brushes.Black,
                Margin = new Thickness(0, 0, 0, PatternFontSizeDip * 0.5)
            });
        }

        _pattern = new Border
        {
            Background = Brushes.White,
            Padding = new Thickness(24),
            Child = lines
        };

        Content = new Border { Padding = new Thickness(40), Child = _pattern };
    }

    /// <summary>The pattern's rectangle in absolute screen pixels.</summary>
    public Rect GetPatternBounds()
    {
        var topLeft = _pattern.PointToScreen(new Point(0, 0));
        var bottomRight = _pattern.PointToScreen(new Point(_pattern.ActualWidth, _pattern.ActualHeight));
        return new Rect(topLeft, bottomRight);
    }
}
