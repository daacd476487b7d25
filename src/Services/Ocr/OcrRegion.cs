/*
 * Immutable holder pairing one recognized text string with its bounding rectangle and confidence,
 * all fixed at construction.
 */
using System.Windows;

namespace Solraro.App.Services.Ocr
{
    public sealed class OcrRegion
    {
        public OcrRegion(string text, Rect bounds, double confidence)
        {
            Text = text;
            Bounds = bounds;
            Confidence = confidence;
        }

        public string Text { get; }
        public Rect Bounds { get; }
        public double Confidence { get; }
    }
}
