/*
 * Translates text offline with a Bergamot BlockingService whose model is loaded lazily on the
 * first request. TranslateAsync first runs EnsureInitializedAsync, which asks the bootstrapper for
 * the en→it model, writes a YAML config that points at the model files and builds the engine;
 * until that succeeds, each call returns its input and the next call retries. Text carrying unit
 * markers is split into units that are translated one by one and then rebuilt, while other text is
 * translated whole. A single lock serialises initialisation, engine calls and Dispose. Failures
 * give back untranslated text rather than an exception, and the language arguments never reach the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BergamotTranslatorSharp;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Translation
{
    public sealed class LocalMarianTranslator : ITranslationService, IDisposable
    {
        private readonly string _modelPath;
        private readonly FileLogger _logger;
        private readonly FirefoxModelBootstrapper _bootstrapper;
        /// <summary>
        /// Stays null until initialisation completes; every translate path checks it and returns
        /// the input unchanged while it is null.
        /// </summary>
        private BlockingService? _translator;
        private string? _configPath;
        /// <summary>
        /// Set only after the engine is built; while it is false, each call reruns the whole
        /// initialisation, so a missing model is retried on the next request.
        /// </summary>
        private bool _initialized;
        private readonly GlossaryService _glossaryService;

        private static string GetDefaultModelsPath()
        {
            // Percorso canonico dei modelli di traduzione EN-IT in ProgramData.
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonAppData, "Solraro", "models", "prod", "enit");
        }
        /// <summary>
        /// Shared by initialisation, every engine call and Dispose, so one instance runs at most
        /// one Bergamot translation at a time.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Nothing is loaded here; model download, config generation and engine creation wait for
        /// the first translation.
        /// </summary>
        public LocalMarianTranslator(string? modelPath = null)
        {
            _logger = FileLogger.Instance;
            _modelPath = modelPath ?? GetDefaultModelsPath();
            _bootstrapper = new FirefoxModelBootstrapper(_modelPath);
            _glossaryService = new GlossaryService();
            _initialized = false;
        }

        /// <summary>
        /// Without a source language, English is assumed.
        /// </summary>
        public async Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken cancellationToken)
        {
            return await TranslateAsync(text, "en", targetLanguage, cancellationToken).ConfigureAwait(false);
        }

        public async Task<string> TranslateAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken)
        {
            // Null, empty or whitespace-only input returns an empty string, not the input, and no
            // model loading is attempted.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Every exception ends here and returns the original text, including cancellation
            // during the bootstrap wait or Task.Run and an OverflowException from an over-long
            // unit index.
            try
            {
                await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

                if (_translator == null)
                {
                    return text;
                }

                // Controlla se il testo contiene marcatori di unità (<|uX|>...<|u/X|> o [UNIT_X]...[/UNIT_X])
                if (ContainsUnitMarkers(text))
                {
                    return await TranslateBatchWithMarkersAsync(text, sourceLanguage, targetLanguage, cancellationToken).ConfigureAwait(false);
                }

                return await TranslateSingleAsync(text, sourceLanguage, targetLanguage, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                return text;
            }
        }

        /// <summary>
        /// The check is done twice: the unlocked read skips the lock once the engine is ready, and
        /// the check inside the lock stops a waiting caller from building a second engine. Each
        /// early return leaves _initialized false, so the next call starts over. The bootstrap task
        /// is waited on synchronously inside the lock, so concurrent first calls queue behind it.
        /// </summary>
        private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
        {
            if (_initialized)
            {
                return;
            }

            lock (_lock)
            {
                if (_initialized)
                {
                    return;
                }

                var bootstrapTask = _bootstrapper.EnsureModelAsync("en", "it", cancellationToken);
                bootstrapTask.Wait(cancellationToken);
                if (!bootstrapTask.Result)
                {
                    return;
                }

                // The bootstrapper may report its own model directory; otherwise the constructor
                // path is used.
                var effectiveModelPath = _bootstrapper.EffectiveModelPath ?? _modelPath;
                if (!Directory.Exists(effectiveModelPath))
                {
                    return;
                }

                // EnsureConfigFile runs outside the inner try, so an exception from creating its
                // directory propagates up to TranslateAsync.
                _configPath = EnsureConfigFile(effectiveModelPath);
                if (string.IsNullOrEmpty(_configPath))
                {
                    return;
                }

                try
                {
                    if (!File.Exists(_configPath))
                    {
                        return;
                    }

                    // These are the same two fixed file names EnsureConfigFile required; both must
                    // exist before the engine is built.
                    var modelBin = Path.Combine(effectiveModelPath, "model.enit.intgemm.alphas.bin");
                    var vocabSpm = Path.Combine(effectiveModelPath, "vocab.enit.spm");

                    if (!File.Exists(modelBin) || !File.Exists(vocabSpm))
                    {
                        return;
                    }

                    try
                    {
                        // Native library failures are logged by type and leave the translator
                        // unset, so callers get untranslated text.
                        _translator = new BlockingService(_configPath);
                    }
                    catch (DllNotFoundException ex)
                    {
                        _logger.WriteLine(nameof(LocalMarianTranslator), $"ERRORE: libreria nativa Bergamot non trovata: {ex.Message}");
                        return;
                    }
                    catch (BadImageFormatException ex)
                    {
                        _logger.WriteLine(nameof(LocalMarianTranslator), $"ERRORE: libreria nativa Bergamot non valida: {ex.Message}");
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteLine(nameof(LocalMarianTranslator), $"ERRORE creazione motore Bergamot (config {_configPath}): {ex.Message}");
                        return;
                    }

                    _initialized = true;
                }
                catch (Exception)
                {
                    // Inizializzazione fallita silenziosamente
                }
            }
        }

        /// <summary>
        /// Returns basePath itself only when it has no subdirectories and holds model files.
        /// Otherwise it returns the first qualifying subdirectory in Directory.GetDirectories
        /// order, and files lying directly in a basePath that also has subdirectories are not
        /// considered.
        /// </summary>
        private string? FindModelDirectory(string basePath)
        {
            if (!Directory.Exists(basePath))
            {
                return null;
            }

            var subDirs = Directory.GetDirectories(basePath);
            if (subDirs.Length == 0)
            {
                // Se non ci sono sottodirectory, verifica se basePath contiene i file modello
                if (!HasRequiredModelFiles(basePath))
                {
                    return null;
                }
                return basePath;
            }

            // Cerca nelle sottodirectory
            foreach (var subDir in subDirs)
            {
                if (HasRequiredModelFiles(subDir))
                {
                    return subDir;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only at the top level. "vocab" is matched against the full path GetFiles returns,
        /// so a directory name containing it passes the vocabulary test for any file.
        /// </summary>
        private bool HasRequiredModelFiles(string path)
        {
            var files = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
            bool hasModel = files.Any(f => f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) ||
                                           f.EndsWith(".bin.gz", StringComparison.OrdinalIgnoreCase));
            bool hasVocab = files.Any(f => f.EndsWith(".spm", StringComparison.OrdinalIgnoreCase) ||
                                           f.EndsWith(".spm.gz", StringComparison.OrdinalIgnoreCase) ||
                                           f.Contains("vocab", StringComparison.OrdinalIgnoreCase));

            return hasModel && hasVocab;
        }

        /// <summary>
        /// Writes to one fixed per-user path, LocalApplicationData/Solraro/bergamot/config.yaml,
        /// and overwrites it on each call; returns null when the model or vocabulary file is
        /// missing or the write fails.
        /// </summary>
        private string? EnsureConfigFile(string modelDirectory)
        {
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Solraro", "bergamot");
            Directory.CreateDirectory(appDataPath);
            var configPath = Path.Combine(appDataPath, "config.yaml");

            try
            {
                // Trova i file del modello
                var modelBin = Path.Combine(modelDirectory, "model.enit.intgemm.alphas.bin");
                var vocabSpm = Path.Combine(modelDirectory, "vocab.enit.spm");
                var lexBin = Path.Combine(modelDirectory, "lex.50.50.enit.s2t.bin");

                if (!File.Exists(modelBin) || !File.Exists(vocabSpm))
                {
                    _logger.WriteLine(nameof(LocalMarianTranslator), $"ERRORE: File modello o vocabolario non trovati - Model: {File.Exists(modelBin)}, Vocab: {File.Exists(vocabSpm)}");
                    return null;
                }

                // Costruisci la configurazione YAML coerentemente con le flag GEMM
                var modelFull = Path.GetFullPath(modelBin).Replace('\\', '/');
                // Absolute paths match relative-paths: false in the YAML; backslashes are turned
                // into forward slashes.
                var vocabFull = Path.GetFullPath(vocabSpm).Replace('\\', '/');
                var lexFull = Path.GetFullPath(lexBin).Replace('\\', '/');
                // Allinea la flag GEMM al nome del modello in uso (variante "alphas" o statica).
                var gemmPrecision = Path.GetFileName(modelBin).Contains("alphas", StringComparison.OrdinalIgnoreCase)
                    ? "int8shiftAlphaAll"
                    : "int8shiftAll";

                // The vocabulary path is listed twice, once for the source side and once for the
                // target side.
                var config = $@"relative-paths: false

models:
  - {modelFull}

vocabs:
  - {vocabFull}
  - {vocabFull}

shortlist:
  - {lexFull}
  - false

beam-size: 1
normalize: 1.0
word-penalty: 0
max-length-break: 128
mini-batch-words: 1024
workspace: 128
max-length-factor: 2.0
skip-cost: true
cpu-threads: 0
quiet: true
quiet-translation: true
gemm-precision: {gemmPrecision}
";

                File.WriteAllText(configPath, config);
                _logger.WriteLine(nameof(LocalMarianTranslator), $"File config generato: {configPath}");
                return configPath;
            }
            catch (Exception ex)
            {
                _logger.WriteLine(nameof(LocalMarianTranslator), $"ERRORE generazione config: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reloads the glossary on every call, applies its pre-step, translates, then applies its
        /// post-step; a null engine result falls back to the pre-processed text. Runs on the thread
        /// pool under the shared lock, and any failure inside returns the original text.
        /// </summary>
        private async Task<string> TranslateSingleAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken)
        {
            if (_translator == null)
            {
                return text;
            }

            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        _glossaryService.LoadGlossary();
                        var preprocessedText = _glossaryService.ApplyPre(text);
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        _logger.WriteLine($"bergamot input: \"{preprocessedText}\"");
                        var translated = _translator.Translate(preprocessedText);
                        sw.Stop();
                        _logger.WriteLine($"tempo elaborazione bergamot: {sw.ElapsedMilliseconds}ms");
                        _logger.WriteLine($"bergamot output: \"{translated}\"");
                        return _glossaryService.ApplyPost(translated ?? preprocessedText);
                    }
                    catch (Exception)
                    {
                        return text;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Rebuilds the payload as one "&lt;|uN|&gt;text&lt;|u/N|&gt;" line per unit, in index
        /// order, joined with "\n". Legacy [UNIT_N] input therefore comes back in the new marker
        /// form, and any text outside the markers is dropped. Text that has markers but no complete
        /// unit is returned unchanged.
        /// </summary>
        private async Task<string> TranslateBatchWithMarkersAsync(string payload, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken)
        {
            // Estrae le unità dal payload
            var units = ExtractUnitsFromPayload(payload);
            if (units.Count == 0)
            {
                return payload;
            }

            if (_translator == null)
            {
                return payload;
            }

            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    try
                    {
                        // Estrae i testi originali
                        var originalTexts = units.Select(u => u.Text).ToList();

                        // Traduce ogni testo
                        var translatedTexts = new List<string>();
                        _glossaryService.LoadGlossary();
                        // Each iteration adds exactly one entry, the translation or the original
                        // on error, so translatedTexts lines up with units by position.
                        foreach (var originalText in originalTexts)
                        {
                            try
                            {
                                if (_translator == null)
                                {
                                    translatedTexts.Add(originalText);
                                    continue;
                                }
                                var preprocessedText = _glossaryService.ApplyPre(originalText);
                                var sw = System.Diagnostics.Stopwatch.StartNew();
                                _logger.WriteLine($"bergamot input: \"{preprocessedText}\"");
                                var translated = _translator.Translate(preprocessedText);
                                sw.Stop();
                                _logger.WriteLine($"tempo elaborazione bergamot: {sw.ElapsedMilliseconds}ms");
                                _logger.WriteLine($"bergamot output: \"{translated}\"");
                                translatedTexts.Add(_glossaryService.ApplyPost(translated ?? preprocessedText));
                            }
                            catch (Exception)
                            {
                                translatedTexts.Add(originalText);
                            }
                        }

                        // Ricostruisce il payload con i marcatori
                        var resultLines = new List<string>();
                        for (int i = 0; i < units.Count; i++)
                        {
                            var unit = units[i];
                            var translatedText = i < translatedTexts.Count ? translatedTexts[i] : unit.Text;
                            resultLines.Add(BuildUnitPayload(unit.Index, translatedText));
                        }

                        return string.Join("\n", resultLines);
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteLine(nameof(LocalMarianTranslator), $"Errore batch traduzione: {ex.Message}");
                        return payload;
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Legacy markers are used only when no opaque marker matches, so in mixed input the legacy
        /// units are ignored. For example, "&lt;|u2|&gt;b&lt;|u/2|&gt;&lt;|u1|&gt;a&lt;|u/1|&gt;"
        /// yields unit 1 "a" and unit 2 "b" after sorting; unit text is trimmed.
        /// </summary>
        private List<PayloadUnit> ExtractUnitsFromPayload(string payload)
        {
            var units = new List<PayloadUnit>();
            var matches = OpaqueUnitPattern.Matches(payload);
            if (matches.Count == 0)
            {
                matches = LegacyUnitPattern.Matches(payload);
            }

            foreach (Match match in matches)
            {
                if (match.Groups.Count >= 3)
                {
                    var index = int.Parse(match.Groups[1].Value);
                    var text = match.Groups[2].Value.Trim();
                    units.Add(new PayloadUnit(index, text));
                }
            }

            units.Sort((a, b) => a.Index.CompareTo(b.Index));
            return units;
        }

        /// <summary>
        /// The opaque form needs only "&lt;|u" to be present, while the legacy form needs both the
        /// opening and closing prefixes; a positive result here can still yield no units when no
        /// full pair matches.
        /// </summary>
        private static bool ContainsUnitMarkers(string text)
        {
            return text.Contains("<|u", StringComparison.Ordinal) ||
                   (text.Contains("[UNIT_") && text.Contains("[/UNIT_"));
        }

        private static string BuildUnitStartMarker(int index)
        {
            return $"<|u{index}|>";
        }

        private static string BuildUnitEndMarker(int index)
        {
            return $"<|u/{index}|>";
        }

        private static string BuildUnitPayload(int index, string text)
        {
            return BuildUnitStartMarker(index) + text + BuildUnitEndMarker(index);
        }

        /// <summary>
        /// Goes through the full public path with English to Italian, so marker handling, lazy
        /// loading and the error fallback all apply.
        /// </summary>
        public async Task<string> TestTranslateWithMarkersAsync(string testPayload, CancellationToken cancellationToken = default)
        {
            return await TranslateAsync(testPayload, "en", "it", cancellationToken).ConfigureAwait(false);
        }

        private class PayloadUnit
        {
            public int Index { get; }
            public string Text { get; }

            public PayloadUnit(int index, string text)
            {
                Index = index;
                Text = text;
            }
        }

        /// <summary>
        /// Taken under the lock, so disposal waits for any translation in progress.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _translator?.Dispose();
                _bootstrapper?.Dispose();
            }
        }

        /// <summary>
        /// Singleline lets a unit span newlines. The lazy body with the \1 backreference closes on
        /// the first end marker with the same number, so "&lt;|u1|&gt;a&lt;|u/2|&gt;b&lt;|u/1|&gt;"
        /// gives unit 1 the text "a&lt;|u/2|&gt;b".
        /// </summary>
        private static readonly Regex OpaqueUnitPattern = new Regex(
            @"<\|u(\d+)\|>(.*?)<\|u/\1\|>",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex LegacyUnitPattern = new Regex(
            @"\[UNIT_(\d+)\](.*?)\[/UNIT_\1\]",
            RegexOptions.Compiled | RegexOptions.Singleline);
    }
}
