/*
 * Carries a list of original/translated text pairs, the selected index into it, and two rectangles
 * to subtitle update handlers.
 */
using System.Windows;

namespace Solraro.App.Services.Overlay;

public sealed class SubtitleUpdateEventArgs : EventArgs
{
    /// <summary>
    /// Both text accessors return null instead of throwing when Texts is null or empty, or when
    /// CurrentIndex falls outside the list.
    /// </summary>
    public string OriginalText => Texts != null && Texts.Count > 0 && CurrentIndex >= 0 && CurrentIndex < Texts.Count ? Texts[CurrentIndex].OriginalText : null;
    public string TranslatedText => Texts != null && Texts.Count > 0 && CurrentIndex >= 0 && CurrentIndex < Texts.Count ? Texts[CurrentIndex].TranslatedText : null;
    public IReadOnlyList<(string OriginalText, string TranslatedText)> Texts { get; }
    public int CurrentIndex { get; }
    public Rect Bounds { get; }
    public Rect Roi { get; }
    public SubtitleUpdateEventArgs(IReadOnlyList<(string OriginalText, string TranslatedText)> texts, int currentIndex, Rect bounds, Rect roi)
    {
        Texts = texts;
        CurrentIndex = currentIndex;
        Bounds = bounds;
        Roi = roi;
    }
}
