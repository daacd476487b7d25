/*
 * Checks that TranscriptionStore numbers each row with a running Seq and tags it with the BlockId
 * returned by AddBlock and its source. It drops the oldest rows once past maxEntries and skips
 * rows that are empty.
 */
using Solraro.App.Services.Transcription;
using Xunit;

namespace Solraro.App.Tests;

public class TranscriptionStoreTests
{
    private static readonly DateTime At = new(2024, 1, 1, 12, 0, 0);

    [Fact]
    public void KeepsBlocksInOrderAndDropsOldestRowsPastCap()
    {
        // With a cap of 3 and four rows added, "one" is dropped. The remaining Seq values 2, 3 and
        // 4 show that numbering keeps counting across the drop.
        var store = new TranscriptionStore(maxEntries: 3);

        var first = store.AddBlock(TranscriptSource.Voice, At, new[] { ("one", "uno"), ("two", "due") });
        var second = store.AddBlock(TranscriptSource.Lens, At, new[] { ("three", "tre"), ("four", "quattro") });

        var all = store.GetAll();
        Assert.Equal(new[] { "two", "three", "four" }, all.Select(e => e.Original));
        Assert.Equal(new[] { 2L, 3L, 4L }, all.Select(e => e.Seq));
        Assert.Equal(new[] { first, second, second }, all.Select(e => e.BlockId));
        Assert.Equal(new[] { TranscriptSource.Voice, TranscriptSource.Lens, TranscriptSource.Lens }, all.Select(e => e.Source));
        Assert.Equal(3, store.Count);
    }

    [Fact]
    public void EmptyRowsAreSkippedAndAnAllEmptyBlockUsesNoBlockId()
    {
        var store = new TranscriptionStore();

        // A block whose rows are all empty or null returns -1. The next real block still gets id
        // 1, and its null translation is stored as "".
        Assert.Equal(-1L, store.AddBlock(TranscriptSource.Voice, At, new (string, string)[] { ("", ""), (null!, null!) }));
        var id = store.AddBlock(TranscriptSource.Voice, At, new[] { ("", ""), ("Hello", null!) });

        Assert.Equal(1L, id);
        var entry = Assert.Single(store.GetAll());
        Assert.Equal(("Hello", ""), (entry.Original, entry.Translated));
    }
}
