/*
 * Pins down the rules SubtitleSentinel uses to decide, frame by frame, what voice-area text is
 * new. CompareTexts sorts each pair of frames into FirstFrame, Equal, Growing or Different. On OCR
 * noise it allows at most one word in four or five to differ. The prefix helpers then cut off the
 * part of a frame that is already confirmed, with the same tolerance. The session gate makes sure
 * a segment is confirmed only once.
 */
using Solraro.App.Services.Overlay;
using Xunit;

namespace Solraro.App.Tests;

/// <summary>The confirmation rules SubtitleSentinel applies to each OCR frame of the voice area.</summary>
public class SubtitleGateTests
{
    // SubtitleSentinel switches on these four outcomes of CompareTexts(previousFrame, currentFrame).
    private static string Outcome(string comparison) =>
        VoiceTextComparisonGate.IsEqualComparison(comparison) ? "Equal"
        : VoiceTextComparisonGate.IsGrowingComparison(comparison) ? "Growing"
        : comparison;

    /// <summary>
    /// Equal allows case and whitespace changes, a lost space, or one jittered word in five.
    /// Different covers four of four words changed, and every word of a two-word line changed.
    /// </summary>
    [Theory]
    [InlineData(null, "Hello there", "FirstFrame")]
    [InlineData("Hello there", "", "Different")]
    [InlineData("Hello   there", "hello there", "Equal")]                                 // whitespace / case only
    [InlineData("Casa t", "Casat", "Equal")]                                               // OCR lost a space
    [InlineData("The quick brown fox jumps", "The quick brown fax jumps", "Equal")]        // one-word OCR jitter
    [InlineData("Hello there.", "Hello there. How are", "Growing")]                        // typewriter text
    [InlineData("I will be there soon", "I will bee there soon today", "Growing")]         // grows despite jitter
    [InlineData("Hello there.", "Where are you going now?", "Different")]
    [InlineData("one two three four", "five six seven eight", "Different")]                // 4 of 4 words changed
    [InlineData("Hello there.", "Goodbye now.", "Different")]                              // every word of a short line changed
    public void CompareTextsClassifiesConsecutiveFrames(string? previous, string current, string expected)
    {
        // The null-forgiving operator lets the first row pass a null previous frame. That null is
        // the case the test expects to come back as FirstFrame.
        Assert.Equal(expected, Outcome(VoiceTextComparisonGate.CompareTexts(previous!, current)));
    }

    /// <summary>
    /// The prefix is matched with tolerance. In "We will meat at noon tomorrow" against "We will
    /// meet at noon", one of five words differs, so only "tomorrow" comes back. A frame with
    /// nothing past the prefix gives null. An empty or non-matching prefix gives the whole segment
    /// back.
    /// </summary>
    [Theory]
    [InlineData("Hello there. How are you?", "Hello there.", "How are you?")]
    [InlineData("Hello there.", "Hello  there.", null)]                                    // nothing new
    [InlineData("Something else entirely", "Hello there.", "Something else entirely")]     // not a continuation
    [InlineData("Something else", "", "Something else")]                                  // no prefix yet
    [InlineData("não fica hoje", "nãofica", "hoje")]                                       // OCR added a space
    [InlineData("We will meat at noon tomorrow", "We will meet at noon", "tomorrow")]                // 1 of 5 words may differ
    [InlineData("We will meet at noon today", "We will meet at noom", "noon today")]              // retouched last word re-emitted
    public void NewSegmentIsWhatFollowsTheConfirmedPrefix(string segment, string prefix, string? expected)
    {
        Assert.Equal(expected, VoiceDifferentTrailingGate.ExtractNewSegmentAfterPrefix(segment, prefix));
    }

    /// <summary>
    /// With "We will go at ten today" against "We will meet at noon", two of five words differ
    /// (go/meet and ten/noon). That is past the one-word allowance, so the cut point is dropped.
    /// </summary>
    [Fact]
    public void CutPointStaysOnlyWhileTheFrameContinuesThePrefix()
    {
        Assert.True(TolerantPrefixMatcher.AnalyzePrefixMatch("We will meat at noon today", "We will meet at noon").Continues);
        Assert.False(TolerantPrefixMatcher.AnalyzePrefixMatch("We will go at ten today", "We will meet at noon").Continues);
    }

    /// <summary>
    /// The expected results trace as follows. When lastConfirmed is the start of the frame, only
    /// the tail is returned. When lastConfirmed already equals the tail, null is returned. When
    /// lastConfirmed is unrelated and no prefix is known, the whole active text is returned.
    /// </summary>
    [Theory]
    [InlineData("Hello there. How are you?", "Hello there.", "Hello there.", "How are you?")]
    [InlineData("Hello there. How are you?", "", "Hello there.", "How are you?")]         // overlay already shows the start
    [InlineData("Hello there. How are you?", "Hello there.", "How are you?", null)]       // overlay already shows the tail
    [InlineData("Where are you going?", "", "Hello there.", "Where are you going?")]
    public void TrailingSegmentOnADifferentFrameSkipsWhatIsAlreadyShown(string active, string prefixAtFrameStart, string lastConfirmed, string? expected)
    {
        Assert.Equal(expected, VoiceDifferentTrailingGate.ResolveTrailingSegment(active, prefixAtFrameStart, lastConfirmed));
    }

    /// <summary>
    /// The marker returned by MarkSegmentConfirmed blocks only that same text. ClearedSegmentMarker
    /// resets the session, so the same line can be confirmed again afterwards.
    /// </summary>
    [Fact]
    public void SegmentIsConfirmedOnceUntilTheSessionIsCleared()
    {
        var last = VoiceSegmentSessionGate.ClearedSegmentMarker;
        Assert.True(VoiceSegmentSessionGate.ShouldConfirmSegment("hello there.", last));

        last = VoiceSegmentSessionGate.MarkSegmentConfirmed("hello there.");
        Assert.False(VoiceSegmentSessionGate.ShouldConfirmSegment("hello there.", last));
        Assert.True(VoiceSegmentSessionGate.ShouldConfirmSegment("how are you?", last));

        last = VoiceSegmentSessionGate.ClearedSegmentMarker;
        Assert.True(VoiceSegmentSessionGate.ShouldConfirmSegment("hello there.", last));
    }
}
