// Stand-in for the NHunspell package, which NuGet does not serve here: a spell checker built from
// a Hunspell .aff/.dic pair. It hands the work on to WeCantSpell.Hunspell, a managed port.
using WeCantSpell.Hunspell;

namespace NHunspell;

public sealed class Hunspell : IDisposable
{
    private WordList? _wordList;

    /// <exception cref="FileNotFoundException">Either file is missing.</exception>
    public Hunspell(string affPath, string dicPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(affPath);
        ArgumentException.ThrowIfNullOrEmpty(dicPath);

        _wordList = WordList.CreateFromFiles(dicPath, affPath);
    }

    public bool Spell(string word) => WordList.Check(word);

    public List<string> Suggest(string word) => WordList.Suggest(word).ToList();

    public void Dispose() => _wordList = null;

    private WordList WordList => _wordList ?? throw new ObjectDisposedException(nameof(Hunspell));
}
