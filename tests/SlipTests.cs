using Solraro.App.Services.Overlay;
using Xunit;

namespace Solraro.App.Tests;

/// <summary>The slips of issue 8 whose code runs on Linux.</summary>
public class SlipTests
{
    // Issue 8, item 2: a line with no word in common with the confirmed one is a new line, so
    // SubtitleSentinel neither takes it for the confirmed one (IsAlreadyConfirmed) nor for the
    // same frame (the "Equal" case of its switch) and translates it.
    [Theory]
    [InlineData("Hello.", "Goodbye.")]
    [InlineData("Yes, sir.", "No way.")]
    [InlineData("I know that", "you said it")]
    public void LineWithNoWordInCommonIsANewLine(string confirmed, string next)
    {
        var comparison = VoiceTextComparisonGate.CompareTexts(confirmed, next);

        Assert.Equal("Different", comparison);
        Assert.False(VoiceTextComparisonGate.IsEqualComparison(comparison));
    }

    // The OCR jitter the rule is there for still counts as the same line.
    [Theory]
    [InlineData("Hello there.", "Hello thore.")]
    [InlineData("I know that", "I knew thot")]
    public void LineWithAWordStillInPlaceIsTheSameLine(string confirmed, string next)
    {
        Assert.Equal("Equal", VoiceTextComparisonGate.CompareTexts(confirmed, next));
    }
}
