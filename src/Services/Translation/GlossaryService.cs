/*
 * Keeps English-to-Italian term pairs from a shared "common" file and a per-user "personal" file
 * under roaming AppData, and rewrites text with them. Entries are replaced as whole words,
 * case-insensitively. LoadGlossary merges the two files, with personal entries overriding common
 * ones. It re-parses them only when either file's last-write time has changed, so calling it
 * before each use costs only two timestamp reads when nothing changed. ApplyPre and ApplyPost run
 * the same replacement loop and log extra diagnostics for text containing "prop". Both see no
 * entries until LoadGlossary has succeeded. One lock guards the dictionary and the load state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Translation
{
    /// <summary>
    /// Servizio per gestire il glossario di termini non traducibili.
    /// Sostituisce termini specifici nelle stringhe prima o dopo la traduzione.
    /// </summary>
    public sealed class GlossaryService
    {
        private readonly FileLogger _logger;
        /// <summary>
        /// Base layer; any same-key entry in the personal file overrides an entry from here.
        /// </summary>
        private readonly string _commonGlossaryPath;
        /// <summary>
        /// Override layer, parsed after the common file.
        /// </summary>
        private readonly string _personalGlossaryPath;
        // Lock per operazioni thread-safe
        private readonly object _lock = new object();

        // Stato: timestamp ultima modifica file combinati
        private DateTime _lastCommonWriteTimeUtc;
        /// <summary>
        /// Last-write times seen at the last successful load. A missing file is recorded as
        /// DateTime.MinValue, so deleting a file also counts as a change and triggers a reload.
        /// </summary>
        private DateTime _lastPersonalWriteTimeUtc;
        /// <summary>
        /// True only after a successful load; reset on failure or when both files are missing.
        /// </summary>
        private bool _loaded;

        // Dizionario termini: Inglese -> Italiano
        private Dictionary<string, string> _glossary = new Dictionary<string, string>();

        /// <summary>
        /// Creates both folders but neither file, and loads nothing, so LoadGlossary must run
        /// before ApplyPre or ApplyPost have any entries to use.
        /// </summary>
        public GlossaryService()
        {
            _logger = FileLogger.Instance;
            // Path: AppData\Roaming\Solraro\Glossary\common + personal
            var glossaryRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Solraro", "Glossary");
            var commonDir = Path.Combine(glossaryRoot, "common");
            var personalDir = Path.Combine(glossaryRoot, "personal");
            Directory.CreateDirectory(commonDir);
            Directory.CreateDirectory(personalDir);

            _commonGlossaryPath = Path.Combine(commonDir, "glossario_common.txt");
            _personalGlossaryPath = Path.Combine(personalDir, "glossario_personal.txt");

            // Migrazione best-effort da vecchio glossario (se presente e personal non esiste).
            MigrateLegacyGlossaryIfNeeded();
        }

        /// <summary>
        /// Carica i glossari con priorità: common (base) poi personal (override).
        /// Formato file: una coppia per riga "Inglese=Italiano".
        /// </summary>
        public bool LoadGlossary()
        {
            // Returns false when neither file exists or parsing throws. After a fresh parse it
            // returns true, even if the parse produced zero entries. When nothing has changed it
            // returns whether the cached glossary is non-empty.
            lock (_lock)
            {
                try
                {
                    var commonExists = File.Exists(_commonGlossaryPath);
                    var personalExists = File.Exists(_personalGlossaryPath);

                    if (!commonExists && !personalExists)
                    {
                        _glossary.Clear();
                        _loaded = false;
                        _logger.WriteLine("GlossaryService",
                            $"[Glossary] loaded=false common=\"{_commonGlossaryPath}\" personal=\"{_personalGlossaryPath}\" entries=0 lastWriteUtc=");
                        return false;
                    }

                    var commonWriteTime = commonExists ? new FileInfo(_commonGlossaryPath).LastWriteTimeUtc : DateTime.MinValue;
                    var personalWriteTime = personalExists ? new FileInfo(_personalGlossaryPath).LastWriteTimeUtc : DateTime.MinValue;

                    // Se entrambi i timestamp sono invariati, il glossario è già caricato correttamente.
                    if (_loaded && commonWriteTime == _lastCommonWriteTimeUtc && personalWriteTime == _lastPersonalWriteTimeUtc)
                    {
                        return _glossary.Count > 0;
                    }

                    _glossary.Clear();
                    // Keys compare case-insensitively, so "Prop=x" and "prop=y" collapse into one
                    // entry and the later line wins; across files, that is the personal one.
                    var mergedMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    if (commonExists)
                    {
                        LoadFromFile(_commonGlossaryPath, mergedMap);
                    }

                    if (personalExists)
                    {
                        // Personal override: sovrascrive completamente il common se chiave uguale.
                        LoadFromFile(_personalGlossaryPath, mergedMap);
                    }

                    // The timestamps are stored only after both files have parsed, so a throw
                    // leaves them unmatched and the next call re-parses.
                    _glossary = mergedMap;
                    _lastCommonWriteTimeUtc = commonWriteTime;
                    _lastPersonalWriteTimeUtc = personalWriteTime;
                    _loaded = true;
                    // Used only to report in the log whether the prop and props keys are present.
                    var hasPropKey = _glossary.ContainsKey("prop");
                    var hasPropsKey = _glossary.ContainsKey("props");
                    _logger.WriteLine("GlossaryService",
                        $"[Glossary] loaded=true common=\"{_commonGlossaryPath}\" personal=\"{_personalGlossaryPath}\" entries={_glossary.Count} lastWriteUtc={_lastCommonWriteTimeUtc:yyyy-MM-ddTHH:mm:ss.fffZ}/{_lastPersonalWriteTimeUtc:yyyy-MM-ddTHH:mm:ss.fffZ} keys_present: prop={hasPropKey.ToString().ToLowerInvariant()} props={hasPropsKey.ToString().ToLowerInvariant()}");
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.WriteLine("GlossaryService", $"Errore caricamento glossario: {ex.Message}");
                    _glossary.Clear();
                    _loaded = false;
                    return false;
                }
            }
        }

        /// <summary>
        /// Applica il glossario PRE-traduzione.
        /// Sostituisce i termini a parola intera, senza distinzione maiuscole/minuscole.
        /// </summary>
        public string ApplyPre(string text)
        {
            // Null or empty text, or an empty glossary, is returned as-is.
            if (string.IsNullOrEmpty(text) || _glossary.Count == 0)
                return text;

            lock (_lock)
            {
                var output = text;
                var anyReplaced = false;

                // Each entry rewrites the output of the previous one. A replacement value that
                // contains another key as a whole word can therefore be replaced again, depending
                // on the dictionary's enumeration order.
                foreach (var entry in _glossary)
                {
                    // \b needs a word character on one side, so a key that starts or ends with a
                    // symbol matches only where a letter or digit touches that end. Regex.Escape
                    // makes symbols inside the key literal.
                    var termRegex = new Regex(
                        $@"\b{Regex.Escape(entry.Key)}\b",
                        RegexOptions.IgnoreCase);

                    if (termRegex.IsMatch(output))
                    {
                        // Rewrites every occurrence. The value is used as a regex substitution
                        // string, so a "$" sequence in it is interpreted rather than copied
                        // literally.
                        output = termRegex.Replace(output, entry.Value);
                        anyReplaced = true;
                    }
                }

                // Diagnostica per i testi che contengono "prop"
                if (text.IndexOf("prop", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Diagnostics are built from the original input; the match checks below also
                    // test the input, not the rewritten output.
                    var inputEscaped = EscapeForLog(text);
                    var inputClean = SanitizeForLog(text);
                    var outputClean = SanitizeForLog(output);
                    var inputCodes = GetCharCodes(text, maxLength: 20);

                    var singularMatches = false;
                    var pluralMatches = false;

                    if (_glossary.ContainsKey("prop"))
                    {
                        singularMatches = Regex.IsMatch(text, $@"\b{Regex.Escape("prop")}\b", RegexOptions.IgnoreCase);
                    }

                    if (_glossary.ContainsKey("props"))
                    {
                        pluralMatches = Regex.IsMatch(text, $@"\b{Regex.Escape("props")}\b", RegexOptions.IgnoreCase);
                    }

                    _logger.WriteLine("GlossaryService", $"[Glossary] bergamot_pre in_raw=\"{inputEscaped}\" (len={text.Length}) codes={inputCodes}");
                    _logger.WriteLine("GlossaryService", $"[Glossary] bergamot_pre in_clean=\"{inputClean}\" out=\"{outputClean}\" changed={anyReplaced.ToString().ToLowerInvariant()}");
                    _logger.WriteLine("GlossaryService", $"[Glossary] matchcheck prop={singularMatches.ToString().ToLowerInvariant()} props={pluralMatches.ToString().ToLowerInvariant()} usingWordBoundary=true ignoreCase=true");
                }

                return output;
            }
        }

        /// <summary>
        /// Applica il glossario POST-traduzione.
        /// Sostituisce termini specifici nella traduzione prima che venga restituita.
        /// </summary>
        public string ApplyPost(string text)
        {
            if (string.IsNullOrEmpty(text) || _glossary.Count == 0)
                return text;

            lock (_lock)
            {
                var result = text;
                var changed = false;

                // Same whole-word, case-insensitive loop as ApplyPre, applied to translated text:
                // any English key still present after translation is replaced by its Italian
                // value.
                foreach (var kvp in _glossary)
                {
                    var englishTerm = kvp.Key;
                    var italianTerm = kvp.Value;
                    
                    // Match parola intera per evitare match parziali dentro altre parole.
                    var regex = new Regex(
                        $@"\b{Regex.Escape(englishTerm)}\b",
                        RegexOptions.IgnoreCase);

                    if (regex.IsMatch(result))
                    {
                        result = regex.Replace(result, italianTerm);
                        changed = true;
                    }
                }

                // Diagnostica per i testi che contengono "prop"
                if (text.IndexOf("prop", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var rawEscaped = EscapeForLog(text);
                    var rawClean = SanitizeForLog(text);
                    var resultClean = SanitizeForLog(result);
                    var codes = GetCharCodes(text, maxLength: 20);

                    var hasPropMatchSingular = false;
                    var hasPropMatchPlural = false;

                    if (_glossary.ContainsKey("prop"))
                    {
                        // Controlla match a parola intera di "prop"
                        hasPropMatchSingular = Regex.IsMatch(text, $@"\b{Regex.Escape("prop")}\b", RegexOptions.IgnoreCase);
                    }

                    if (_glossary.ContainsKey("props"))
                    {
                        // Controlla match a parola intera di "props"
                        hasPropMatchPlural = Regex.IsMatch(text, $@"\b{Regex.Escape("props")}\b", RegexOptions.IgnoreCase);
                    }

                    _logger.WriteLine("GlossaryService", $"[Glossary] bergamot_post in_raw=\"{rawEscaped}\" (len={text.Length}) codes={codes}");
                    _logger.WriteLine("GlossaryService", $"[Glossary] bergamot_post in_clean=\"{rawClean}\" out=\"{resultClean}\" changed={changed.ToString().ToLowerInvariant()}");
                    _logger.WriteLine("GlossaryService", $"[Glossary] matchcheck prop={hasPropMatchSingular.ToString().ToLowerInvariant()} props={hasPropMatchPlural.ToString().ToLowerInvariant()} usingWordBoundary=true ignoreCase=true");
                }

                return result;
            }
        }

        /// <summary>
        /// Pulisce la stringa per il log: rimuove \r\n inutili e trim.
        /// </summary>
        private static string SanitizeForLog(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Folds CR, LF and tab to spaces and trims, so each entry stays on one log line.
            return text.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
        }

        /// <summary>
        /// Converte la stringa in formato leggibile per il log: gli spazi diventano ·
        /// </summary>
        private static string EscapeForLog(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // Only spaces become the middle dot; tabs and line breaks stay raw, so this form shows
            // the exact spacing of the input.
            return text
                .Replace(" ", "·");
        }

        /// <summary>
        /// Ritorna i codici numerici dei caratteri iniziali.
        /// </summary>
        private static string GetCharCodes(string text, int maxLength = 20)
        {
            if (string.IsNullOrEmpty(text)) return "[]";
            // Reports UTF-16 code units for at most the first maxLength characters: "Prop" gives
            // [80,114,111,112].
            var len = Math.Min(text.Length, maxLength);
            var codes = new int[len];
            for (int i = 0; i < len; i++)
            {
                codes[i] = text[i];
            }
            return "[" + string.Join(",", codes) + "]";
        }

        public int EntryCount
        {
            get
            {
                lock (_lock)
                {
                    // Number of merged entries after override, not the number of lines in the
                    // files.
                    return _glossary.Count;
                }
            }
        }

        /// <summary>
        /// Indica se il glossario è attualmente caricato in memoria.
        /// </summary>
        public bool IsLoaded
        {
            get
            {
                lock (_lock)
                {
                    return _loaded;
                }
            }
        }

        private void LoadFromFile(string path, IDictionary<string, string> entries)
        {
            if (!File.Exists(path))
                return;

            // Lines are trimmed first. Blank lines and lines starting with "#" are skipped, as are
            // lines without "=" or with an empty side.
            var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // Splitting into at most two parts keeps later "=" in the value: "a=b=c" gives key
                // "a" and value "b=c".
                var parts = trimmed.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                    continue;

                var english = parts[0].Trim();
                var italian = parts[1].Trim();

                if (string.IsNullOrEmpty(english) || string.IsNullOrEmpty(italian))
                    continue;

                // Override: ultime regole hanno precedenza.
                entries[english] = italian;
            }
        }

        private void MigrateLegacyGlossaryIfNeeded()
        {
            // Glossario legacy: AppDomain.BaseDirectory\glossario.txt -> copiato in personal.
            try
            {
                var legacyPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "glossario.txt");

                var personalExists = File.Exists(_personalGlossaryPath);

                // Copies only when the personal file is missing, so an existing personal glossary
                // is never replaced by the legacy file.
                if (File.Exists(legacyPath) && !personalExists)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_personalGlossaryPath) ?? string.Empty);
                    File.Copy(legacyPath, _personalGlossaryPath, overwrite: true);
                    _logger.WriteLine("GlossaryService", $"Migrazione glossario legacy -> personal: {legacyPath} -> {_personalGlossaryPath}");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so that the constructor still completes.
                _logger.WriteLine("GlossaryService", $"Errore migrazione glossario legacy: {ex.Message}");
            }
        }
    }
}
