/*
 * Translates text by exchanging lines with a long-lived Python child process over redirected stdin
 * and stdout: one request line goes out and one reply line comes back. EnsureInitializedAsync
 * starts the child with the model folder as its argument and waits for a READY line before marking
 * the translator usable. Every public translate path calls it first, and falls back to the
 * original text when there is no child or a reply cannot be used. Plain text goes through
 * TranslateSingleAsync. Text with unit markers is split and sent unit by unit, then rebuilt;
 * TranslateRealBatchAsync sends many texts as one JSON line. Start-up and every exchange hold
 * _lock, so replies stay paired with their requests, while a background task copies the child's
 * stderr into the log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Translation
{
    /// <summary>
    /// Traduttore Marian CT2: processo Python persistente (sidecar) comunicante via stdin/stdout.
    /// </summary>
    public sealed class Ct2MarianTranslator : ITranslationService, IDisposable
    {
        /// <summary>
        /// The embedded interpreter and the inference script are both looked up in this folder,
        /// under the application base directory.
        /// </summary>
        private const string PythonEmbedSubdir = "python_embed";
        private const string PythonExeName = "python.exe";
        private const string ScriptName = "Ct2MarianInference.py";

        /// <summary>
        /// Group 1 is the unit index and group 2 its text. The backreference \1 makes the closing
        /// marker carry the same number as the opening one, the lazy (.*?) stops at the first such
        /// closer, and Singleline lets a unit span line breaks. Example:
        /// "&lt;|u3|&gt;Hello&lt;|u/3|&gt;" yields index 3 and text "Hello".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex OpaqueUnitPattern =
            new(@"<\|u(\d+)\|>(.*?)<\|u/\1\|>", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

        /// <summary>
        /// Same group layout for the bracketed form. ExtractUnitsFromPayload uses it only when the
        /// opaque pattern finds no unit at all.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LegacyUnitPattern =
            new(@"\[UNIT_(\d+)\](.*?)\[/UNIT_\1\]", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline);

        /// <summary>
        /// Absolute path fixed at construction; it is passed to the child as the script's argument
        /// and checked before each start.
        /// </summary>
        private readonly string _modelDir;
        private readonly FileLogger _logger;
        private readonly GlossaryService _glossaryService;
        
        /// <summary>
        /// The process and its three streams are assigned together when a child starts and set to
        /// null together by KillProcess. Null _stdin or _stdout is how the translate paths detect
        /// that no child is usable.
        /// </summary>
        private Process? _process;
        private StreamWriter? _stdin;
        private StreamReader? _stdout;
        private StreamReader? _stderr;
        /// <summary>
        /// Becomes true only after the child has answered READY, and is reset before every restart
        /// attempt.
        /// </summary>
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Keeps StartStderrReaderIfNeeded from starting a second reader on the same child's
        /// stderr.
        /// </summary>
        private bool _stderrReaderStarted;
        /// <summary>
        /// Serialises start-up, every request and reply exchange, and Dispose, so two callers never
        /// write or read the pipes at the same time.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// When false, TranslateRealBatchAsync translates the texts one by one instead of sending a
        /// JSON batch; the constructor always sets it to true.
        /// </summary>
        private readonly bool _enableRealBatch;

        /// <summary>Risolve il percorso modello relativo alla cartella base dell'applicazione: "Models\\MarianCT2\\en-it".</summary>
        public static string GetDefaultModelPath()
        {
            // Falls back to the current directory "." if no base directory is reported.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? ".";
            return Path.Combine(baseDir, "Models", "MarianCT2", "en-it");
        }

        /// <summary>
        /// Avvia il processo persistente in background in anticipo (scansione manuale o all'avvio).
        /// Non blocca: restituisce un task che completa quando il processo è pronto o è fallito.
        /// </summary>
        public Task PreloadAsync(CancellationToken cancellationToken = default)
        {
            // Runs the same start-up that the first translation would run. Once the child is
            // ready, later calls return at once through the fast path.
            return EnsureInitializedAsync(cancellationToken);
        }

        /// <summary>
        /// No process is started here; it starts on the first translation or on PreloadAsync.
        /// </summary>
        public Ct2MarianTranslator(string? modelDir = null)
        {
            _logger = FileLogger.Instance;
            // GetFullPath resolves a relative folder against the current directory. The child
            // therefore gets an absolute model path, even though its working directory is the
            // per-user application data folder.
            _modelDir = Path.GetFullPath(modelDir ?? ResolveModelPath());
            _glossaryService = new GlossaryService();
            _initialized = false;
            _disposed = false;
            _stderrReaderStarted = false;
            _enableRealBatch = true;
        }

        private static string ResolveModelPath()
        {
            return GetDefaultModelPath();
        }

        public async Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken cancellationToken)
        {
            // The source language is fixed to "en" for this overload.
            return await TranslateAsync(text, "en", targetLanguage, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// sourceLanguage and targetLanguage are only written to the log. The child receives only
        /// the text, so the language pair is whatever model sits in _modelDir.
        /// </summary>
        public async Task<string> TranslateAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken)
        {
            // Empty or whitespace-only input returns an empty string, not the input: "  " gives
            // "".
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            var swTotal = Stopwatch.StartNew();
            Log($"TranslateAsync start. src={sourceLanguage}, tgt={targetLanguage}, len={text.Length}");

            try
            {
                await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

                // Start-up returns silently when the model folder, the model file, Python, the
                // script or READY is missing, so readiness has to be checked here again.
                if (!_initialized || _stdin == null || _stdout == null)
                {
                    swTotal.Stop();
                    Log($"Traduzione Marian non disponibile (processo non inizializzato). Fallback al testo originale. elapsed={swTotal.ElapsedMilliseconds}ms");
                    return text;
                }

                // Controllo marker unità generico <|uN|> ... <|u/N|> e legacy [UNIT_N] ... [/UNIT_N]
                if (ContainsUnitMarkers(text))
                {
                    // The marker path returns directly, so the completion timing line below is
                    // written only for plain text.
                    return await TranslateBatchWithMarkersAsync(text, cancellationToken).ConfigureAwait(false);
                }
                
                var result = await TranslateSingleAsync(text, cancellationToken).ConfigureAwait(false);

                swTotal.Stop();
                Log($"TranslateAsync completed. elapsed={swTotal.ElapsedMilliseconds}ms");

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including a cancellation raised when awaiting the Task.Run calls,
                // ends here, and the caller gets the untranslated text instead of an exception.
                swTotal.Stop();
                Log($"Traduzione Marian fallita con eccezione: {ex}");
                Log($"Fallback al testo originale per non bloccare la UI.");
                return text;
            }
        }

        /// <summary>
        /// Starts the child if no running, ready child exists. Each failed attempt leaves
        /// _initialized false, so the next call tries the whole start-up again.
        /// </summary>
        private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
        {
            // Fast path without the lock once the process is ready and still running. The second
            // check inside the lock stops two callers from both starting a process.
            if (_initialized && _process?.HasExited != true) return;

            // The blocking start-up and the wait for READY run on a pool thread. The token only
            // prevents the work from starting; once inside the lock, the READY read cannot be
            // cancelled.
            await Task.Run(() =>
            {
                lock (_lock)
                {
                    if (_initialized && _process?.HasExited != true) return;
                    // After Dispose, no new child is started.
                    if (_disposed) return;
                    // A process that has ended since its start (a crash, say) is cleared, and a new
                    // one is started below.
                    KillProcess();
                    _initialized = false;

                    Log($"EnsureInitializedAsync: modello atteso in '{_modelDir}'");

                    // Missing-model messages also go to the separate start-up error file, through
                    // WriteStartupErrorLog.
                    if (!Directory.Exists(_modelDir))
                    {
                        var msgDir = $"Modello mancante: cartella '{_modelDir}' non esiste.";
                        _logger.WriteLine("Ct2MarianTranslator", msgDir);
                        WriteStartupErrorLog(msgDir);
                        return;
                    }
                    // HasModelFiles looks only at files directly inside the model folder.
                    if (!HasModelFiles(_modelDir))
                    {
                        var msgFiles = $"Modello mancante: model.bin assente in '{_modelDir}'.";
                        _logger.WriteLine("Ct2MarianTranslator", msgFiles);
                        WriteStartupErrorLog(msgFiles);
                        return;
                    }
                    Log("Verifica esistenza file essenziali: OK.");

                    // Python embedded: python_embed\python.exe e script di inferenza accanto all'exe.
                    var exeDir = AppDomain.CurrentDomain.BaseDirectory ?? ".";
                    // The script path is passed as the first argument and the model folder as the
                    // second.
                    var pythonDir = Path.Combine(exeDir, PythonEmbedSubdir);
                    var pythonExe = Path.Combine(pythonDir, PythonExeName);
                    var scriptPath = Path.Combine(pythonDir, ScriptName);
                    if (!File.Exists(pythonExe))
                    {
                        Log($"Lente Marian: Python embedded non trovato. Atteso: '{pythonExe}'. Verificare che installer\\assets\\python_embed sia stato preparato (PreparePythonEmbed.ps1) e copiato in output.");
                        return;
                    }
                    if (!File.Exists(scriptPath))
                    {
                        Log($"Lente Marian: script inferenza non trovato. Atteso: '{scriptPath}'.");
                        return;
                    }

                    Log($"Path Python: '{pythonExe}', script: '{scriptPath}', modello: '{_modelDir}'");

                    // The child's temp files, Python user base and bytecode cache are pointed at
                    // folders under the per-user ApplicationData folder. The working directory is
                    // set there as well.
                    var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solraro");
                    var marianTmpDir = Path.Combine(appDataDir, "tmp");
                    var pythonUserBase = Path.Combine(appDataDir, "python");
                    var pycachePrefix = Path.Combine(appDataDir, "pycache");
                    // CreateDirectory does nothing when the folder already exists, so repeated
                    // start-ups are harmless.
                    Directory.CreateDirectory(appDataDir);
                    Directory.CreateDirectory(marianTmpDir);
                    Directory.CreateDirectory(pythonUserBase);
                    Directory.CreateDirectory(pycachePrefix);

                    var swInit = Stopwatch.StartNew();
                    long tInitStartMs = swInit.ElapsedMilliseconds;
                    Log($"[SolraroMarianTiming] T1 EnsureInit: start Process.Start; modelDir='{_modelDir}'");

                    try
                    {
                        // Both paths are quoted in Arguments so folders with spaces reach the
                        // script as single arguments. All three pipes are redirected and use UTF-8
                        // so non-ASCII text survives both ways.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = pythonExe,
                            Arguments = $"\"{scriptPath}\" \"{_modelDir}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            RedirectStandardInput = true,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            WorkingDirectory = appDataDir,
                            StandardOutputEncoding = Encoding.UTF8,
                            StandardErrorEncoding = Encoding.UTF8,
                            StandardInputEncoding = Encoding.UTF8
                        };
                        startInfo.Environment["TEMP"] = marianTmpDir;
                        startInfo.Environment["TMP"] = marianTmpDir;
                        startInfo.Environment["PYTHONUSERBASE"] = pythonUserBase;
                        startInfo.Environment["PYTHONPYCACHEPREFIX"] = pycachePrefix;
                        // Removing these variables stops settings inherited from the parent
                        // environment from steering the embedded interpreter to another library
                        // location or startup file.
                        startInfo.Environment.Remove("PYTHONHOME");
                        startInfo.Environment.Remove("PYTHONPATH");
                        startInfo.Environment.Remove("PYTHONSTARTUP");

                        Log($"Avvio processo Marian (Python): FileName='{startInfo.FileName}', Args={startInfo.Arguments}, WorkingDir='{startInfo.WorkingDirectory}'");
                        // Process.Start can return null when no new process is started; that case
                        // is handled next.
                        _process = Process.Start(startInfo);

                        if (_process == null)
                        {
                            Log("Esito inizializzazione translator: avvio processo Marian fallito (Process.Start ha restituito null).");
                            return;
                        }

                        long tAfterStart = swInit.ElapsedMilliseconds;
                        Log($"[SolraroMarianTiming] T2 EnsureInit: Process.Start ok; PID={_process.Id}; deltaT2_T1={tAfterStart - tInitStartMs}ms");
                        Log($"Processo Marian avviato. PID={_process.Id}");

                        try
                        {
                            // The Exited handler only logs. A dead child is found by the HasExited
                            // checks in EnsureInitializedAsync on the next call, not by this
                            // event.
                            _process.EnableRaisingEvents = true;
                            _process.Exited += (_, _) =>
                            {
                                try { Log($"Processo Marian terminato. ExitCode={_process.ExitCode}"); } catch { }
                            };
                        }
                        catch { }

                        // The raw pipe streams are wrapped with explicit UTF-8 readers and
                        // writers. AutoFlush sends each request line at once, because the child
                        // answers only after it has received a full line.
                        _stdin = new StreamWriter(_process.StandardInput.BaseStream, Encoding.UTF8) { AutoFlush = true };
                        _stdout = new StreamReader(_process.StandardOutput.BaseStream, Encoding.UTF8);
                        _stderr = new StreamReader(_process.StandardError.BaseStream, Encoding.UTF8);
                        // stderr is drained from the start; otherwise the child could block once
                        // the stderr pipe buffer fills during model loading.
                        StartStderrReaderIfNeeded();

                        Log("Attesa linea READY dal processo Marian...");
                        var swReady = Stopwatch.StartNew();
                        // Blocks without a timeout until the child prints its first line, or
                        // returns null if the child closes stdout (for example, by exiting).
                        string? ready = _stdout.ReadLine();
                        swReady.Stop();
                        long tAfterReady = swInit.ElapsedMilliseconds;

                        Log($"READY ricevuto dopo {swReady.ElapsedMilliseconds}ms: '{ready}'");
                        Log($"[SolraroMarianTiming] T3 EnsureInit: READY; PID={_process.Id}; deltaT3_T2={tAfterReady - tAfterStart}ms; totalInit={tAfterReady - tInitStartMs}ms");

                        // Any first line other than exactly "READY", including null, counts as a
                        // failed start and the child is killed.
                        if (ready != "READY")
                        {
                            // Stderr belongs to the background reader, which logs it line by line.
                            // Reading it here too would wait for a child that keeps running and
                            // compete with that reader.
                            var errMsg = $"Processo Python non pronto (risposta: '{ready}'). modelDir='{_modelDir}'. stderr: vedi righe [Marian Python STDERR] nel log.";
                            Log($"Esito inizializzazione translator: {errMsg}");
                            WriteStartupErrorLog(errMsg);
                            KillProcess();
                            return;
                        }

                        swInit.Stop();
                        Log($"Tempo caricamento modello (READY) : {swInit.ElapsedMilliseconds} ms.");
                        Log("Esito inizializzazione translator: OK.");
                        // Set only after READY and while holding the lock, so the fast path never
                        // sees a child that is half started.
                        _initialized = true;
                    }
                    catch (Exception ex)
                    {
                        // An exception at any start-up step kills whatever was started, leaving
                        // the fields cleared for the next attempt.
                        swInit.Stop();
                        Log($"Esito inizializzazione translator: errore ({ex}). Tempo trascorso: {swInit.ElapsedMilliseconds} ms.");
                        KillProcess();
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        private static bool HasModelFiles(string dir) => HasModelFilesStatic(dir);

        /// <summary>
        /// Returns true for the first top-level file named model.bin, or for any file starting with
        /// "model" and ending with ".bin", ignoring case; "Model-int8.BIN" qualifies. Subfolders
        /// are not searched, and a missing folder gives false.
        /// </summary>
        private static bool HasModelFilesStatic(string dir)
        {
            if (!Directory.Exists(dir)) return false;
            var files = Directory.GetFiles(dir);

            foreach (var f in files)
            {
                var name = Path.GetFileName(f);

                if (name.Equals("model.bin", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (name.StartsWith("model", StringComparison.OrdinalIgnoreCase) &&
                    name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Performs one request and reply for a single text while holding _lock. Every failure path
        /// returns the caller's original text, not the glossary-preprocessed one.
        /// </summary>
        private async Task<string> TranslateSingleAsync(string text, CancellationToken cancellationToken)
        {
            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    if (_stdin == null || _stdout == null)
                    {
                        Log("TranslateSingleAsync: processo Marian non inizializzato (_stdin/_stdout null). Fallback al testo originale.");
                        return text;
                    }

                    try
                    {
                        // The glossary is loaded again before each request. Its pre-step changes
                        // what is sent, and its post-step is applied only to a usable reply.
                        _glossaryService.LoadGlossary();
                        var preprocessed = _glossaryService.ApplyPre(text);

                        var sw = Stopwatch.StartNew();
                        // The scan id only tags the timing lines so they can be matched to a scan;
                        // "none" is logged when there is no current scan.
                        var scanId = MarianCorrelation.GetCurrentScanId() ?? "none";
                        Log($"[SolraroMarianTiming] T4 TranslateSingle: scanId={scanId}; inputLen={preprocessed.Length}");
                        Log("marian input: \"" + preprocessed + "\"");
                        // SendLine turns line breaks into spaces, so the text reaches the script as
                        // one line and gets the one reply read below.
                        SendLine(_stdin, preprocessed);

                        var response = ReadLine(_stdout);
                        sw.Stop();
                        Log($"[SolraroMarianTiming] T7 TranslateSingle: scanId={scanId}; outputLen={response?.Length ?? 0}; elapsedRoundtrip={sw.ElapsedMilliseconds}ms");
                        Log($"tempo elaborazione marian: {sw.ElapsedMilliseconds}ms");
                        Log("marian output raw: \"" + response + "\"");

                        // A null reply means the child's stdout has ended. This call returns the
                        // original text, and the next one finds the process ended and starts a new one.
                        if (response == null)
                        {
                            Log("TranslateSingleAsync: output NULL dal processo Marian. Fallback al testo originale.");
                            return text;
                        }

                        // A blank reply is treated like a missing one: the original text comes
                        // back.
                        if (string.IsNullOrWhiteSpace(response))
                        {
                            Log("TranslateSingleAsync: output vuoto dal processo Marian. Fallback al testo originale.");
                            return text;
                        }

                        // Se la traduzione è identica all'input preprocessato, potrebbe essere un fallback interno del translator.
                        // Non forziamo il testo originale, ma logghiamo per diagnosi: in caso di errori Python verranno evidenziati anche da STDERR.
                        if (response == preprocessed)
                        {
                            Log("TranslateSingleAsync: output identico all'input preprocessato. Probabile fallback interno del translator; restituisco testo così com'è (vedi eventuali errori su STDERR).");
                        }

                        // The reply goes through the glossary post-step even when it equals the
                        // preprocessed input.
                        return _glossaryService.ApplyPost(response);
                    }
                    catch (Exception ex)
                    {
                        Log($"Errore traduzione in TranslateSingleAsync: {ex}. Fallback al testo originale.");
                        return text;
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Traduce una lista di testi inviandoli in UN SINGOLO messaggio JSON al processo Python.
        /// I risultati vengono riassociati per indice mantenendo l'ordine originale.
        /// </summary>
        public async Task<IReadOnlyList<string>> TranslateRealBatchAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken)
        {
            // An empty list returns at once, without starting the child.
            if (texts.Count == 0)
                return Array.Empty<string>();

            await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

            // The fallback translates each text in turn through TranslateSingleAsync, which takes
            // the lock per text and itself returns the original text if there is no child.
            if (!_initialized || _stdin == null || _stdout == null || !_enableRealBatch)
            {
                // Fallback sequenziale se non inizializzato o opzione disabilitata.
                var results = new List<string>(texts.Count);
                foreach (var text in texts)
                {
                    var translated = await TranslateSingleAsync(text, cancellationToken).ConfigureAwait(false);
                    results.Add(translated);
                }
                return results;
            }

            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    if (_stdin == null || _stdout == null)
                    {
                        Log("TranslateRealBatchAsync: processo Marian non inizializzato (_stdin/_stdout null) dopo EnsureInitialized. Fallback ai testi originali.");
                        // Returns the caller's own list, untranslated.
                        return texts;
                    }

                    try
                    {
                        _glossaryService.LoadGlossary();

                        var scanId = MarianCorrelation.GetCurrentScanId() ?? "none";

                        // Prepara items JSON: ogni item ha id (indice originale) e text preprocessato glossario.
                        var items = new List<Dictionary<string, object>>(texts.Count);
                        // preprocessedTexts is filled alongside the items, but only items goes
                        // into the request.
                        var preprocessedTexts = new List<string>(texts.Count);

                        // Each item's id is its position in texts; the reply is mapped back by
                        // this id, not by its order.
                        for (int i = 0; i < texts.Count; i++)
                        {
                            var preprocessed = _glossaryService.ApplyPre(texts[i]);
                            preprocessedTexts.Add(preprocessed);
                            items.Add(new Dictionary<string, object>
                            {
                                ["id"] = i,
                                ["text"] = preprocessed
                            });
                        }

                        var batchPayload = new Dictionary<string, object>
                        {
                            ["items"] = items
                        };

                        // Gives a line such as {"items":[{"id":0,"text":"Hello"}]}. JSON escapes
                        // line breaks inside strings, so the whole batch stays one line and
                        // SendLine finds no breaks to replace.
                        var jsonLine = JsonSerializer.Serialize(batchPayload);
                        var jsonMessage = "__JSONBATCH__" + jsonLine;

                        var sw = Stopwatch.StartNew();
                        Log($"[SolraroMarianTiming] T4e RealBatch: scanId={scanId}; items={texts.Count}; payloadLen={jsonMessage.Length}");
                        SendLine(_stdin, jsonMessage);
                        var response = ReadLine(_stdout);
                        sw.Stop();
                        Log($"[SolraroMarianTiming] T7e RealBatch: scanId={scanId}; elapsedRoundtrip={sw.ElapsedMilliseconds}ms; responseLen={response?.Length ?? 0}");

                        // The reply must carry the same prefix; anything else, including a closed
                        // stdout, falls back for the whole batch.
                        if (response == null || !response.StartsWith("__JSONBATCH__", StringComparison.Ordinal))
                        {
                            Log("TranslateRealBatchAsync: risposta non valida o nulla, fallback ai testi originali.");
                            return texts;
                        }

                        var responseJson = response.Substring("__JSONBATCH__".Length);
                        var responseDoc = JsonDocument.Parse(responseJson);
                        // GetProperty throws if the reply has no "items" property, and the catch
                        // below then returns the original texts.
                        var resultsArray = responseDoc.RootElement.GetProperty("items");

                        // Risultati per indice: creiamo lista di risultati paralleli a texts.
                        var outputTexts = new string[texts.Count];
                        foreach (var element in resultsArray.EnumerateArray())
                        {
                            // Items without id or text are skipped, ids outside 0..Count-1 are
                            // ignored, and a repeated id keeps the last one seen. GetInt32 throws
                            // on a non-integer id, which fails the whole batch.
                            if (element.TryGetProperty("id", out var idProp) &&
                                element.TryGetProperty("text", out var textProp))
                            {
                                var id = idProp.GetInt32();
                                if (id >= 0 && id < outputTexts.Length)
                                {
                                    var translatedText = textProp.GetString() ?? string.Empty;
                                    outputTexts[id] = _glossaryService.ApplyPost(translatedText);
                                }
                            }
                        }

                        // Riempimento di eventuali gap con testo originale.
                        for (int i = 0; i < outputTexts.Length; i++)
                        {
                            // Missing and empty translations both count as gaps. Example: three
                            // texts with a reply holding ids 0 and 2 give outputTexts[1] =
                            // texts[1].
                            if (string.IsNullOrEmpty(outputTexts[i]))
                            {
                                outputTexts[i] = texts[i];
                            }
                        }

                        return outputTexts;
                    }
                    catch (Exception ex)
                    {
                        Log($"TranslateRealBatchAsync: errore {ex}. Fallback ai testi originali.");
                        return texts;
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Handles text with unit markers: each unit is sent as its own request, and the translated
        /// units are rebuilt into marker form.
        /// </summary>
        private async Task<string> TranslateBatchWithMarkersAsync(string payload, CancellationToken cancellationToken)
        {
            // Units are extracted before the lock is taken. If no complete unit pair matches, for
            // example text that only contains "<|u", the payload comes back unchanged. An
            // int.Parse overflow in extraction reaches TranslateAsync's catch, which returns the
            // original text.
            var units = ExtractUnitsFromPayload(payload);
            if (units.Count == 0)
            {
                return payload;
            }

            return await Task.Run(() =>
            {
                lock (_lock)
                {
                    if (_stdin == null || _stdout == null)
                    {
                        Log("TranslateBatchWithMarkersAsync: processo Marian non inizializzato (_stdin/_stdout null). Fallback al payload originale.");
                        return payload;
                    }

                    try
                    {
                        // Applica glossario pre-traduzione
                        _glossaryService.LoadGlossary();
                        var translatedUnits = new List<string>();

                        // Units go out one at a time, in ascending index order, with each exchange
                        // completing before the next starts, all while holding the lock.
                        foreach (var unit in units)
                        {
                            try
                            {
                                var preprocessed = _glossaryService.ApplyPre(unit.Text);
                                SendLine(_stdin, preprocessed);
                                
                                var response = ReadLine(_stdout);
                                // A failure on one unit keeps that unit's original trimmed text,
                                // and processing moves on to the next unit.
                                if (response == null)
                                {
                                    Log($"TranslateBatchWithMarkersAsync: output NULL per unità {unit.Index}. Fallback al testo originale dell'unità.");
                                    translatedUnits.Add(unit.Text);
                                    continue;
                                }

                                if (string.IsNullOrWhiteSpace(response))
                                {
                                    Log($"TranslateBatchWithMarkersAsync: output vuoto per unità {unit.Index}. Fallback al testo originale dell'unità.");
                                    translatedUnits.Add(unit.Text);
                                    continue;
                                }

                                // Se payload unitario uguale, può competere a fallback interno o a glossario
                                // invarianti senza alterazioni: manteniamo la traduzione così com'è.
                                if (response == preprocessed)
                                {
                                    Log($"TranslateBatchWithMarkersAsync: output identico all'input preprocessato per unità {unit.Index}. Probabile fallback interno del translator; mantengo il testo tradotto così com'è (vedi STDERR).");
                                }

                                var postprocessed = _glossaryService.ApplyPost(response);
                                translatedUnits.Add(postprocessed);
                            }
                            catch (Exception ex)
                            {
                                Log($"Errore batch unità {unit.Index}: {ex}. Fallback al testo originale dell'unità.");
                                translatedUnits.Add(unit.Text);
                            }
                        }

                        // Reassembla nel formato marker originale.
                        var assembled = new List<string>();
                        for (var i = 0; i < units.Count; i++)
                        {
                            var unit = units[i];
                            // Every branch of the loop above adds exactly one entry per unit, so
                            // positions in translatedUnits match positions in units.
                            var translated = i < translatedUnits.Count ? translatedUnits[i] : unit.Text;
                            // Output always uses the opaque marker form, even for legacy input.
                            // Text outside markers is dropped, and units are joined with "\n".
                            // Example: "[UNIT_2] Hi [/UNIT_2]" becomes "<|u2|>" + translation of
                            // "Hi" + "<|u/2|>".
                            assembled.Add(BuildUnitPayload(unit.Index, translated));
                        }

                        return string.Join("\n", assembled);
                    }
                    catch (Exception ex)
                    {
                        Log($"Errore batch traduzione: {ex}. Fallback al payload originale.");
                        return payload;
                    }
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes one request as a single line.
        /// </summary>
        private static void SendLine(StreamWriter writer, string line)
        {
            // One request is one line: line breaks inside the text become spaces, as the script
            // reads them anyway, so the child sees one request and sends one reply.
            writer.WriteLine(line.Replace('\r', ' ').Replace('\n', ' '));
            // Flush sends the line even if a writer without AutoFlush is passed.
            writer.Flush();
        }

        /// <summary>
        /// Returns null once the child's stdout has ended; callers treat that as a failed reply.
        /// </summary>
        private static string? ReadLine(StreamReader reader)
        {
            return reader.ReadLine();
        }

        /// <summary>
        /// One marked unit: the number taken from its marker and its trimmed inner text.
        /// </summary>
        private sealed class PayloadUnit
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
        /// Collects the units of one payload, sorted by index.
        /// </summary>
        private static List<PayloadUnit> ExtractUnitsFromPayload(string payload)
        {
            var units = new List<PayloadUnit>();
            var matches = OpaqueUnitPattern.Matches(payload);

            // The opaque form takes precedence: in a payload with both forms, only the opaque
            // units are used.
            if (matches.Count == 0)
            {
                matches = LegacyUnitPattern.Matches(payload);
            }

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                if (match.Groups.Count >= 3)
                {
                    // The digits are parsed as int; an index too large for int throws
                    // OverflowException here.
                    var idx = int.Parse(match.Groups[1].Value);
                    var text = match.Groups[2].Value.Trim();
                    units.Add(new PayloadUnit(idx, text));
                }
            }

            // Sorting puts markers in numeric order, so u2 written before u1 is sent and rebuilt
            // as u1 then u2. List.Sort is not stable, so units sharing an index may end up in
            // either order.
            units.Sort((a, b) => a.Index.CompareTo(b.Index));
            return units;
        }

        /// <summary>
        /// This check is looser than the patterns: any "&lt;|u" selects the marker path, while the
        /// legacy form needs both "[UNIT_" and "[/UNIT_".
        /// </summary>
        private static bool ContainsUnitMarkers(string text)
            => text.Contains("<|u", StringComparison.Ordinal) ||
               (text.Contains("[UNIT_", StringComparison.Ordinal) && text.Contains("[/UNIT_", StringComparison.Ordinal));

        private static string BuildUnitStartMarker(int index) => $"<|u{index}|>";

        private static string BuildUnitEndMarker(int index) => $"<|u/{index}|>";

        /// <summary>
        /// Builds "&lt;|uN|&gt;text&lt;|u/N|&gt;", the form OpaqueUnitPattern reads back.
        /// </summary>
        private static string BuildUnitPayload(int index, string text)
        {
            return $"{BuildUnitStartMarker(index)}{text}{BuildUnitEndMarker(index)}";
        }

        /// <summary>
        /// Called while holding _lock from EnsureInitializedAsync and from Dispose. Disposing the
        /// streams closes the child's stdin. Kill(true) ends the child together with any processes
        /// it started, and errors from either step are ignored.
        /// </summary>
        private void KillProcess()
        {
            try
            {
                _stdin?.Dispose();
                _stdout?.Dispose();
                _stderr?.Dispose();

                if (_process != null && !_process.HasExited)
                {
                    Log($"KillProcess: terminazione forzata processo Marian. PID={_process.Id}");
                    _process.Kill(true);
                }
            }
            catch { }
            
            // The fields are cleared even if disposing or killing threw, so later calls see the
            // process as unavailable. The next process gets its own stderr reader.
            _process?.Dispose();
            _stdin = null;
            _stdout = null;
            _stderr = null;
            _process = null;
            _stderrReaderStarted = false;
        }

        /// <summary>
        /// Appends a timestamped line, in local time, to a start-up error file under the per-user
        /// ApplicationData folder. Any error while writing is swallowed.
        /// </summary>
        private static void WriteStartupErrorLog(string message)
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solraro", "marian_startup_error.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(path, line, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Starts a background task that copies the current child's stderr into the log, line by
        /// line.
        /// </summary>
        private void StartStderrReaderIfNeeded()
        {
            if (_stderrReaderStarted)
            {
                return;
            }

            // The reader keeps this local reference, so a later KillProcess clearing the field
            // does not change which stream it reads.
            var stderr = _stderr;
            if (stderr == null)
            {
                return;
            }

            // Only one stderr reader is started per process. KillProcess clears the flag, so a
            // process started after a failed one is drained too.
            _stderrReaderStarted = true;

            // The loop ends when the child closes stderr. If KillProcess disposes the reader
            // first, the resulting exception is logged by the catch.
            _ = Task.Run(() =>
            {
                try
                {
                    string? line;
                    while ((line = stderr.ReadLine()) != null)
                    {
                        Log("[Marian Python STDERR] " + line);
                    }
                }
                catch (Exception ex)
                {
                    Log($"Errore lettura STDERR translator: {ex}");
                }
            });
        }

        /// <summary>
        /// Every message from this class is written under the same "Ct2MarianTranslator" source
        /// name.
        /// </summary>
        private void Log(string message)
        {
            _logger.WriteLine("Ct2MarianTranslator", message);
        }

        /// <summary>
        /// Sends "EXIT" for an orderly shutdown and waits up to 2 seconds. KillProcess then runs
        /// whatever happened, forcing the child down if it is still alive. Setting _disposed stops
        /// EnsureInitializedAsync from starting a new child, and a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;

                try
                {
                    if (_stdin != null)
                    {
                        SendLine(_stdin, "EXIT");
                        _process?.WaitForExit(2000);
                    }
                }
                catch { }
                finally
                {
                    KillProcess();
                    _disposed = true;
                }
            }
        }
    }
}
