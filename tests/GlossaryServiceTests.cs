/*
 * Exercises GlossaryService on two text files, common and personal, made of key=value lines and #
 * comment lines. ApplyPre replaces terms before translation, and ApplyPost replaces them in the
 * translated text. Matching ignores case and takes whole words only, so "shipment" is untouched,
 * and a personal entry beats a common one for the same key. LoadGlossary returns true while a file
 * is loaded and reloads when a file's write time changes or the file disappears.
 */
using Solraro.App.Services.Translation;
using Xunit;

namespace Solraro.App.Tests;

[Collection("AppData")]
public class GlossaryServiceTests
{
    private static string CommonFile(AppDataFolder a) => Path.Combine(a.SolraroRoaming, "Glossary", "common", "glossario_common.txt");
    private static string PersonalFile(AppDataFolder a) => Path.Combine(a.SolraroRoaming, "Glossary", "personal", "glossario_personal.txt");

    [Fact]
    public void AppliesCommonAndPersonalEntriesBeforeAndAfterTranslationPersonalWinning()
    {
        using var appData = new AppDataFolder();
        var glossary = new GlossaryService(); // creates the common/ and personal/ folders
        File.WriteAllText(CommonFile(appData), "# comment\nStarfleet=Flotta Stellare\nship=nave\n");
        // Spaces around "=" are trimmed, and "Ship" overrides the common "ship" entry.
        File.WriteAllText(PersonalFile(appData), "Ship = vascello\n");

        Assert.True(glossary.LoadGlossary());
        Assert.Equal("The Flotta Stellare vascello and its shipment",
            glossary.ApplyPre("The starfleet ship and its shipment"));
        Assert.Equal("Il vascello della Flotta Stellare",
            glossary.ApplyPost("Il ship della Starfleet"));
    }

    [Fact]
    public void ReloadsWhenAGlossaryFileChangesOrDisappears()
    {
        using var appData = new AppDataFolder();
        var glossary = new GlossaryService();
        var personal = PersonalFile(appData);
        File.WriteAllText(personal, "ship=nave\n");
        Assert.True(glossary.LoadGlossary());

        File.WriteAllText(personal, "ship=vascello\n");
        // The write time is moved a minute ahead so that the change is seen even if both writes
        // fall within one timestamp tick.
        File.SetLastWriteTimeUtc(personal, DateTime.UtcNow.AddMinutes(1));
        glossary.LoadGlossary();
        Assert.Equal("vascello", glossary.ApplyPre("ship"));

        File.Delete(personal);
        // With no file left, LoadGlossary returns false and text passes through unchanged.
        Assert.False(glossary.LoadGlossary());
        Assert.Equal("ship", glossary.ApplyPre("ship"));
    }
}
