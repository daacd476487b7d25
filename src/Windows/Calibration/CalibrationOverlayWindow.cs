using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Solraro.App.Windows.Calibration;

/// <summary>
/// Topmost window with a text test pattern (a grid of short words at a known font size, dark on
/// white) that CalibrationService captures and reads to measure how text looks on this monitor.
/// </summary>
public sealed class CalibrationOverlayWindow : Window
{
    public const double PatternFontSizeDip = 24;

    /// <summary>
    /// The OCR returns one region per run of text, and the profile needs at least 8 regions and
    /// word gaps on the same line; so 16 short words, four a row, each row apart from the next.
    /// </summary>
    private static readonly string[][] PatternRows =
    {
        new[] { "Alba", "Bosco", "Cielo", "Dado" },
        new[] { "Erba", "Fiume", "Gatto", "Isola" },
        new[] { "Lago", "Mare", "Neve", "Oro" },
        new[] { "Pane", "Rosa", "Sole", "Vento" }
    };

    /// <summary>
    /// Two font sizes between words: wide enough that the detector keeps them apart, and under the
    /// 200 px word-gap limit up to a 400% display scale.
    /// </summary>
    private const double PatternWordGapDip = PatternFontSizeDip * 2;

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
        foreach (var row in PatternRows)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, PatternFontSizeDip * 0.5) };
            foreach (var word in row)
            {
                line.Children.Add(new TextBlock
                {
                    Text = word,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = PatternFontSizeDip,
                    Foreground = Brushes.Black,
                    Margin = new Thickness(line.Children.Count == 0 ? 0 : PatternWordGapDip, 0, 0, 0)
                });
            }

            lines.Children.Add(line);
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
