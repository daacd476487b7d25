/*
 * Describes one translated-text label on the overlay: its text, colour, font size and the box it
 * should take up on screen. All values are computed once in the constructor and exposed through
 * read-only properties. Width is estimated from the text length first, and height is then
 * estimated from that width. When no explicit position is given, the label is centred horizontally
 * on its ROI and placed above it, or below it when there is no room above.
 */
using System.Windows;

namespace Solraro.App.ViewModels;

/// <summary>
/// Rappresenta una label dell'overlay con posizionamento calcolato dinamicamente
/// sopra o sotto la ROI corrispondente, senza sovrapposizioni.
/// </summary>
public sealed class TranslationOverlayItem
{
    private readonly Rect _roi;
    private readonly double _calculatedLeft;
    private readonly double _calculatedTop;
    private readonly double _calculatedWidth;
    private readonly double _calculatedHeight;
    private readonly double _fontSize;
    private readonly string _displayText;
    private readonly double? _explicitWidth;
    private readonly double? _explicitHeight;
    private readonly bool _forceExactWidth;
    private readonly string _lensForeground;
    private readonly bool _isAlert;

    /// <summary>
    /// When both posLeft and posTop are given, they are used as is. Otherwise the
    /// label is centred on the ROI and placed above it, or below if it doesn't fit. With
    /// forceExactWidth and a posW, the width is exactly posW.
    /// </summary>
    public TranslationOverlayItem(
        string text,
        Rect bounds,
        Rect roi,
        double? posLeft = null,
        double? posTop = null,
        double? posW = null,
        double? posH = null,
        bool forceExactWidth = false,
        double? preferredWidth = null,
        double? preferredHeight = null,
        double? fixedFontSizePx = null,
        string? displayText = null,
        string? foregroundColorHex = null,
        bool isAlert = false)
    {
        Text = text;
        _displayText = displayText ?? text;
        Bounds = bounds;
        _roi = roi;
        _forceExactWidth = forceExactWidth;
        _explicitWidth = preferredWidth;
        _explicitHeight = preferredHeight;
        _lensForeground = string.IsNullOrWhiteSpace(foregroundColorHex) ? "#00FF00" : foregroundColorHex;
        _isAlert = isAlert;

        // The font size defaults to 14 px and is used by both size estimates, so it must be set
        // before them.
        _fontSize = fixedFontSizePx ?? 14;

        // Width must be computed before height, because CalculateHeightFromText reads
        // _calculatedWidth.
        if (forceExactWidth && posW is not null)
        {
            _calculatedWidth = posW.Value;
        }
        else
        {
            // A posW given without forceExactWidth only sets an upper limit on the estimated
            // width.
            _calculatedWidth = CalculateWidthFromText(posW ?? double.MaxValue);
        }

        _calculatedHeight = CalculateHeightFromText(posH ?? double.MaxValue);

        // Both coordinates are needed. If only one is given, both are ignored and the label is
        // placed automatically.
        if (posLeft is not null && posTop is not null)
        {
            _calculatedLeft = posLeft.Value;
            _calculatedTop = posTop.Value;
        }
        else
        {
            var roiCenterX = roi.Left + roi.Width / 2;
            // Left is set before CalculateVerticalPosition, because that method builds its
            // candidate rectangles from it.
            _calculatedLeft = roiCenterX - _calculatedWidth / 2;

            // Posizione sopra o sotto la ROI, senza altre ROI da evitare.
            _calculatedTop = CalculateVerticalPosition(new List<Rect>());
        }
    }

    public string Text { get; }
    public string DisplayText => _displayText;
    public Rect Bounds { get; }
    public bool ForceExactWidth => _forceExactWidth;

    // Colore del testo dalla lente (predefinito verde)
    public string LensForeground => _lensForeground;
    public bool IsAlert => _isAlert;

    public double Left => _calculatedLeft;
    public double Top => _calculatedTop;
    /// <summary>
    /// MaxWidth and EstimatedHeight always return the estimates, while Width and Height use the
    /// preferred values when those were given.
    /// </summary>
    public double MaxWidth => _calculatedWidth;
    public double Width => _explicitWidth ?? _calculatedWidth;
    public double Height => _explicitHeight ?? _calculatedHeight;
    public double FontSize => _fontSize;
    public double EstimatedHeight => _calculatedHeight;

    /// <summary>
    /// Example: 50 characters at 14 px give max(20, 40) = 40 characters per line, and 40 × 14 × 0.6
    /// + 24 = 360. The result is clamped between 180 and the limit. Empty text gives 180, and a
    /// limit below 180 is raised to 180.
    /// </summary>
    private double CalculateWidthFromText(double maxWidthLimit)
    {
        var effectiveMaxWidth = Math.Max(180, maxWidthLimit);

        if (string.IsNullOrEmpty(Text))
        {
            return 180;
        }

        var estimatedCharsPerLine = Math.Max(20, (int)(Text.Length * 0.8));
        var estimatedWidth = estimatedCharsPerLine * _fontSize * 0.6 + 24;

        return Math.Clamp(estimatedWidth, 180, effectiveMaxWidth);
    }

    /// <summary>
    /// Wraps the text at the computed width. Example: a width of 360 at 14 px gives 360 / 8.4 → 42
    /// characters per line, 50 characters need 2 lines, and 2 × 14 × 1.2 + 12 = 45.6. The result is
    /// never below 30, and a limit below 30 is raised to 30.
    /// </summary>
    private double CalculateHeightFromText(double maxHeightLimit)
    {
        var effectiveMaxHeight = Math.Max(30, maxHeightLimit);

        if (string.IsNullOrEmpty(Text))
        {
            return 30;
        }

        var effectiveWidth = Math.Max(_calculatedWidth, 180);
        var charsPerLine = Math.Max(20, (int)(effectiveWidth / (_fontSize * 0.6)));
        var estimatedLines = Math.Max(1, (int)Math.Ceiling(Text.Length / (double)charsPerLine));
        var estimatedHeight = estimatedLines * _fontSize * 1.2 + 12;

        return Math.Clamp(Math.Max(30, estimatedHeight), 30, effectiveMaxHeight);
    }

    /// <summary>
    /// Tries above the ROI with a 4 px gap, then below it with the same gap, then up to ten spots
    /// further down in 10 px steps. If every spot overlaps, it returns the first spot below.
    /// Example: safe-area top 0, ROI top 100 and height 45.6 give 80 ≥ 49.6, so the label's top is
    /// 100 − 4 − 45.6 = 50.4.
    /// </summary>
    private double CalculateVerticalPosition(List<Rect> otherRois)
    {
        var screenBounds = Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();

        const int offsetPixels = 4;

        // 1. Prova SOPRA
        var topAboveScreen = screenBounds.Top + 20;
        if (_roi.Top - topAboveScreen >= (_calculatedHeight + offsetPixels))
        {
            var abovePosition = _roi.Top - offsetPixels - _calculatedHeight;
            var aboveRect = new Rect(_calculatedLeft, abovePosition, _calculatedWidth, _calculatedHeight);

            if (!OverlapsWithAnyRoi(aboveRect, otherRois))
            {
                return abovePosition;
            }
        }

        // 2. Prova SOTTO
        var belowPosition = _roi.Bottom + offsetPixels;
        var belowRect = new Rect(_calculatedLeft, belowPosition, _calculatedWidth, _calculatedHeight);

        if (!OverlapsWithAnyRoi(belowRect, otherRois))
        {
            return belowPosition;
        }

        // 3. Prova posizioni alternative
        const int alternativeAttempts = 10;
        const int offsetStep = 10;

        for (var i = 1; i <= alternativeAttempts; i++)
        {
            var alternativePosition = belowPosition + (i * offsetStep);
            var alternativeRect = new Rect(_calculatedLeft, alternativePosition, _calculatedWidth, _calculatedHeight);

            if (!OverlapsWithAnyRoi(alternativeRect, otherRois))
            {
                return alternativePosition;
            }
        }

        return belowPosition;
    }

    /// <summary>
    /// Checks the label's own ROI first, then each ROI in the list. With the empty list the
    /// constructor passes, only the label's own ROI is checked.
    /// </summary>
    private bool OverlapsWithAnyRoi(Rect labelRect, List<Rect> otherRois)
    {
        if (!Rect.Intersect(labelRect, _roi).IsEmpty)
        {
            return true;
        }

        foreach (var roi in otherRois)
        {
            if (!Rect.Intersect(labelRect, roi).IsEmpty)
            {
                return true;
            }
        }

        return false;
    }
}
