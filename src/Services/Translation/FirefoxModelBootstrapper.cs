/*
 * Finds an already-present Bergamot translation model folder and records where it is.
 * EnsureModelAsync checks candidate folders in a fixed order: the configured base path (plus a
 * capitalised "Models" variant), the per-user LocalApplicationData path, a legacy folder under the
 * application directory, and a folder under the application directory. The first folder that
 * passes HasRequiredModelFiles is stored in EffectiveModelPath. A legacy model is first copied and
 * decompressed into the user path. If nothing qualifies, the method logs the expected locations
 * and returns false without downloading. Private helpers also wrap git clone and git pull as child
 * processes, search a cloned repository for a language-pair folder, copy directory trees and
 * expand .gz files in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Translation
{
    /// <summary>
    /// Servizio per scaricare e configurare i modelli Bergamot da Mozilla Firefox Translations Models.
    /// </summary>
    public sealed class FirefoxModelBootstrapper : IDisposable
    {
        /// <summary>
        /// Path effettivo del modello utilizzato (può differire da _baseModelsPath a causa di fallback alternativi).
        /// </summary>
        public string EffectiveModelPath { get; private set; }
        /// <summary>
        /// Repository address that CloneRepositoryAsync passes to git clone.
        /// </summary>
        private const string ModelsRepoUrl = "https://github.com/mozilla/firefox-translations-models.git";
        /// <summary>
        /// First location searched, fixed at construction: the constructor argument, or the shared
        /// CommonApplicationData folder when that argument is null. It is also the working
        /// directory for git clone.
        /// </summary>
        private readonly string _baseModelsPath;
        private readonly FileLogger _logger;

        /// <summary>
        /// Percorso standard per i modelli Bergamot (CommonApplicationData).
        /// </summary>
        private static string GetDefaultModelsPath()
        {
            // Machine-wide data folder, so a model placed there is visible to every user account.
            // The trailing segments match the user and dev paths, so only the root differs.
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonAppData, "Solraro", "models", "prod", "enit");
        }

        /// <summary>
        /// Percorso scrivibile in userland (LocalApplicationData).
        /// </summary>
        private static string GetUserModelsPath()
        {
            // Per-user folder the process can write without elevation; legacy migration copies
            // into it.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(localAppData, "Solraro", "models", "prod", "enit");
        }

        /// <summary>
        /// Percorso dev: BaseDirectory\models\prod\enit.
        /// </summary>
        private static string GetDevModelsPath()
        {
            // If BaseDirectory is null, "." is used as the root, so the path then resolves against
            // the current working directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? ".", "models", "prod", "enit");
        }

        /// <summary>
        /// Null, the default, selects the shared ProgramData location. Nothing is checked on disk
        /// here; all directory checks happen in EnsureModelAsync.
        /// </summary>
        public FirefoxModelBootstrapper(string baseModelsPath = null)
        {
            _logger = FileLogger.Instance;
            _baseModelsPath = baseModelsPath ?? GetDefaultModelsPath();
            _logger.WriteLine("FirefoxModelBootstrapper", "Inizializzato con path: " + _baseModelsPath);
            _logger.WriteLine("FirefoxModelBootstrapper", "Percorso modelli: solo ProgramData o LocalApplicationData (mai Program Files, per evitare permessi admin).");
        }

        /// <summary>
        /// Assicura che almeno il modello en-it sia disponibile.
        /// Cerca il modello nei percorsi noti e migra quello della vecchia struttura se presente.
        /// </summary>
        /// <param name="sourceLang">Lingua sorgente ("en")</param>
        /// <param name="targetLang">Lingua destinazione ("it")</param>
        /// <param name="cancellationToken">Token di cancellazione</param>
        /// <returns>True se il modello è pronto, false se errore</returns>
        public async Task<bool> EnsureModelAsync(string sourceLang = "en", string targetLang = "it", CancellationToken cancellationToken = default)
        {
            // The first candidate that passes HasRequiredModelFiles sets EffectiveModelPath and
            // returns true; later candidates are not examined. sourceLang and targetLang only
            // shape log text and the legacy folder name, because the other candidates end in a
            // fixed enit folder.
            var modelPath = _baseModelsPath;
            try
            {
                // PRIORITÀ 1: Controlla se i modelli esistono già nel percorso standard (_baseModelsPath - installer)
                var fullModelPath = Path.GetFullPath(modelPath);
                _logger.WriteLine("FirefoxModelBootstrapper", $"Verifica modello in: {fullModelPath}");
                _logger.WriteLine("FirefoxModelBootstrapper", $"Directory esiste: {Directory.Exists(fullModelPath)}");

                // An existing but incomplete folder only has its top-level files logged and then
                // falls through. A missing folder gets one retry with a capitalised Models
                // segment.
                if (Directory.Exists(fullModelPath))
                {
                    var hasFiles = HasRequiredModelFiles(fullModelPath);
                    _logger.WriteLine("FirefoxModelBootstrapper", $"HasRequiredModelFiles: {hasFiles}");
                    if (hasFiles)
                    {
                        _logger.WriteLine("FirefoxModelBootstrapper", $"Modello {sourceLang}-{targetLang} già presente in {fullModelPath}");
                        // The normalised full path is stored, so a relative base path is pinned to
                        // the current directory at the moment of this call.
                        EffectiveModelPath = fullModelPath;
                        return true;
                    }
                    else
                    {
                        // Lista file presenti per debug
                        _logger.WriteLine("FirefoxModelBootstrapper", $"Directory esiste ma file mancanti in {fullModelPath}");
                        if (Directory.Exists(fullModelPath))
                        {
                            var files = Directory.GetFiles(fullModelPath, "*", SearchOption.TopDirectoryOnly);
                            _logger.WriteLine("FirefoxModelBootstrapper", $"File trovati nella directory: {files.Length}");
                            foreach (var f in files)
                            {
                                _logger.WriteLine("FirefoxModelBootstrapper", $"  - {Path.GetFileName(f)}");
                            }
                        }
                    }
                }
                else
                {
                    _logger.WriteLine("FirefoxModelBootstrapper", $"Directory modello non esiste: {fullModelPath}");
                    // Prova anche con maiuscola Models
                    var alternativePath = fullModelPath.Replace(@"\models\", @"\Models\");
                    // string.Replace is case-sensitive and matches only a backslash-delimited
                    // models segment. For example, C:\ProgramData\Solraro\models\prod\enit becomes
                    // C:\ProgramData\Solraro\Models\prod\enit. If there is no such segment the two
                    // strings are equal and the retry is skipped.
                    if (alternativePath != fullModelPath && Directory.Exists(alternativePath))
                    {
                        _logger.WriteLine("FirefoxModelBootstrapper", $"Trovata directory alternativa: {alternativePath}");
                        if (HasRequiredModelFiles(alternativePath))
                        {
                            _logger.WriteLine("FirefoxModelBootstrapper", $"Modello {sourceLang}-{targetLang} trovato in percorso alternativo: {alternativePath}");
                            EffectiveModelPath = alternativePath;
                            return true;
                        }
                    }
                }

                // PRIORITÀ 2: Directory scrivibile in userland (LocalApplicationData) - per come esegue l'app
                var userModelPath = GetUserModelsPath();
                // Checked after the shared path, so a complete shared model takes precedence over
                // a per-user copy.
                if (Directory.Exists(userModelPath) && HasRequiredModelFiles(userModelPath))
                {
                    _logger.WriteLine("FirefoxModelBootstrapper", $"Modello {sourceLang}-{targetLang} trovato in path utente (LocalApplicationData): {userModelPath}");
                    EffectiveModelPath = Path.GetFullPath(userModelPath);
                    return true;
                }

                // PRIORITÀ 3: Controlla se i modelli esistono nella vecchia struttura (Models/firefox-translations)
                // e migrali automaticamente se trovati
                var legacyPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory ?? ".",
                    "Models",
                    "firefox-translations",
                    $"{sourceLang}-{targetLang}");

                // The legacy folder is
                // BaseDirectory\Models\firefox-translations\<source>-<target>, e.g.
                // ...\firefox-translations\en-it. It must already hold uncompressed .bin and .spm
                // files to pass this check, so migration never starts from a folder that holds
                // only archives.
                if (Directory.Exists(legacyPath) && HasRequiredModelFiles(legacyPath))
                {
                    var migrationPath = userModelPath; // Migra nel nuovo percorso utente per evitare permessi
                    _logger.WriteLine("FirefoxModelBootstrapper", $"Trovato modello nella vecchia struttura, migrazione a {migrationPath}...");

                    // Crea directory di destinazione
                    Directory.CreateDirectory(migrationPath);

                    // Copia file non compressi
                    var filesToMigrate = Directory.GetFiles(legacyPath, "*", SearchOption.TopDirectoryOnly)
                        .Where(f => !f.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // Plain files are copied first, overwriting existing copies, so that the .gz
                    // loop below can skip archives whose plain file is already in place.
                    foreach (var srcFile in filesToMigrate)
                    {
                        var dstFile = Path.Combine(migrationPath, Path.GetFileName(srcFile));
                        File.Copy(srcFile, dstFile, overwrite: true);
                    }

                    // Decomprimi file .gz durante migrazione
                    var gzFiles = Directory.GetFiles(legacyPath, "*.gz", SearchOption.TopDirectoryOnly);
                    // Archives are expanded into the user folder; the legacy archives themselves
                    // are left untouched.
                    foreach (var gzFile in gzFiles)
                    {
                        // Drops the last three characters, the ".gz" suffix: vocab.spm.gz becomes
                        // vocab.spm.
                        var baseName = Path.GetFileName(gzFile).Substring(0, Path.GetFileName(gzFile).Length - 3);
                        var baseFile = Path.Combine(migrationPath, baseName);
                        // An existing target, whether just copied or left by an earlier run, is
                        // kept and its archive is skipped.
                        if (!File.Exists(baseFile))
                        {
                            try
                            {
                                using (var fileIn = new FileStream(gzFile, FileMode.Open, FileAccess.Read))
                                using (var gzipStream = new GZipStream(fileIn, CompressionMode.Decompress))
                                using (var fileOut = new FileStream(baseFile, FileMode.Create, FileAccess.Write))
                                {
                                    gzipStream.CopyTo(fileOut);
                                    // Non logghiamo ogni file durante migrazione/decompressione
                                }
                            }
                            catch (Exception ex)
                            {
                                // One failed file does not stop the migration. Its partial output
                                // is removed, so the check after the loop does not take it for a
                                // good file.
                                File.Delete(baseFile);
                                _logger.WriteLine("FirefoxModelBootstrapper", $"ERRORE decompressione durante migrazione {Path.GetFileName(gzFile)}: {ex.Message}");
                            }
                        }
                    }

                    // Logged even when some archives failed; the check that follows decides
                    // whether the migration succeeded.
                    _logger.WriteLine("FirefoxModelBootstrapper", $"Migrazione completata");

                    // Verifica che i modelli siano ora in formato corretto
                    if (HasRequiredModelFiles(migrationPath))
                    {
                        // If the migrated folder is still incomplete, control falls through to the
                        // development path instead of returning false.
                        EffectiveModelPath = Path.GetFullPath(migrationPath);
                        return true;
                    }
                }

                // PRIORITÀ 4: Path "sviluppo": <base>\models\prod\enit (es. BaseDirectory + models\prod\enit in Debug)
                var devPath = GetDevModelsPath();
                // Tried only after the shared, user and legacy sources have all failed.
                if (Directory.Exists(devPath) && HasRequiredModelFiles(devPath))
                {
                    _logger.WriteLine("FirefoxModelBootstrapper", $"Modello {sourceLang}-{targetLang} trovato in path sviluppo: {devPath}");
                    // Stored as built; unlike the other results it is not passed through
                    // Path.GetFullPath.
                    EffectiveModelPath = devPath;
                    return true;
                }

                // PRIORITÀ 5: Non tentare git clone né scritture in Program Files (causa AuthorizationFailed/UnauthorizedAccessException).
                var installerPath = GetDefaultModelsPath();
                _logger.WriteLine("FirefoxModelBootstrapper", "ERRORE: Modelli Bergamot mancanti. Percorsi attesi (no Program Files):");
                _logger.WriteLine("FirefoxModelBootstrapper", $"  - Installer/condiviso: {installerPath}");
                _logger.WriteLine("FirefoxModelBootstrapper", $"  - Utente (scrivibile senza admin): {userModelPath}");
                _logger.WriteLine("FirefoxModelBootstrapper", "Reinstallare l'app o copiare i modelli in uno dei percorsi sopra.");
                // No download is attempted; false means the model must be placed in one of the
                // logged folders by other means.
                return false;
            }
            catch (Exception ex)
            {
                // Any I/O error during the search or migration, such as access denied, ends here
                // as false instead of propagating to the caller.
                _logger.WriteLine("FirefoxModelBootstrapper", $"ERRORE durante bootstrap modello: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clona il repository Firefox se non esiste.
        /// </summary>
        private async Task<bool> CloneRepositoryAsync(string repoPath, CancellationToken cancellationToken)
        {
            try
            {
                // A folder with a .git subfolder counts as an existing clone and is updated with
                // git pull. Any other path, existing or not, goes to git clone.
                if (Directory.Exists(repoPath) && Directory.Exists(Path.Combine(repoPath, ".git")))
                {
                    _logger.WriteLine("FirefoxModelBootstrapper", "Repository già clonato, aggiorno...");
                    return await UpdateRepositoryAsync(repoPath, cancellationToken).ConfigureAwait(false);
                }

                _logger.WriteLine("FirefoxModelBootstrapper", $"Clonaggio repository da {ModelsRepoUrl}...");

                // --depth 1 fetches only the latest commit. git must be on the PATH and
                // _baseModelsPath must exist when the process starts; otherwise Start throws and
                // the catch returns false.
                var startInfo = new ProcessStartInfo
                {
                    FileName = "git",
                    Arguments = $"clone --depth 1 {ModelsRepoUrl} \"{repoPath}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = _baseModelsPath
                };

                using (var process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    // Both redirected pipes are read concurrently before waiting, so the wait
                    // cannot stall on git filling a pipe that nobody is reading.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();

                    // The token only ends the wait: cancellation throws
                    // OperationCanceledException, which the catch logs and turns into false.
                    await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

                    var output = await outputTask.ConfigureAwait(false);
                    var error = await errorTask.ConfigureAwait(false);

                    // Success depends only on the exit code; stderr is logged only on failure.
                    if (process.ExitCode != 0)
                    {
                        _logger.WriteLine("FirefoxModelBootstrapper", $"ERRORE git clone (exit code {process.ExitCode}): {error}");
                        return false;
                    }

                    _logger.WriteLine("FirefoxModelBootstrapper", "Repository clonato con successo");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLine("FirefoxModelBootstrapper", $"ERRORE durante git clone: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Aggiorna il repository esistente.
        /// </summary>
        private async Task<bool> UpdateRepositoryAsync(string repoPath, CancellationToken cancellationToken)
        {
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "git",
                    Arguments = "pull",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = repoPath
                };

                using (var process = new Process { StartInfo = startInfo })
                {
                    process.Start();
                    // Standard output is drained and discarded so its pipe cannot fill; only
                    // stderr is kept, for the error log.
                    _ = process.StandardOutput.ReadToEndAsync();
                    var errorTask = process.StandardError.ReadToEndAsync();

                    await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

                    var error = await errorTask.ConfigureAwait(false);

                    if (process.ExitCode != 0)
                    {
                        _logger.WriteLine("FirefoxModelBootstrapper", $"ERRORE git pull (exit code {process.ExitCode}): {error}");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.WriteLine("FirefoxModelBootstrapper", $"ERRORE durante git pull: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Trova il path del modello nel repository clonato.
        /// </summary>
        private string FindModelInRepo(string repoPath, string sourceLang, string targetLang)
        {
            // For en and it, the candidate folder names are en-it, en_it and enit.
            var patterns = new[]
            {
                $"{sourceLang}-{targetLang}",
                $"{sourceLang}_{targetLang}",
                $"{sourceLang}{targetLang}"
            };

            // Prova path di ricerca primari (in ordine di priorità)
            var searchPaths = new[]
            {
                Path.Combine(repoPath, "models", "prod", "enit"),
                Path.Combine(repoPath, "models", "base-memory"),
                Path.Combine(repoPath, "models", "tiny"),
                Path.Combine(repoPath, "models", "base"),
                Path.Combine(repoPath, "evaluation"),
                Path.Combine(repoPath, "models"),
                repoPath,  // Root directory
                Path.Combine(repoPath, "registry")
            };

            // Search paths are visited in array order, and within each one the patterns in order.
            // The first folder that passes HasRequiredModelFiles is returned; missing search paths
            // are skipped without logging.
            foreach (var searchPath in searchPaths)
            {
                if (Directory.Exists(searchPath))
                {
                    // Prova pattern diretto
                    foreach (var pattern in patterns)
                    {
                        var directPath = Path.Combine(searchPath, pattern);
                        // Tries an exact child folder named after the pattern before falling back
                        // to a wildcard search.
                        if (Directory.Exists(directPath) && HasRequiredModelFiles(directPath))
                        {
                            _logger.WriteLine("FirefoxModelBootstrapper", $"Modello trovato in: {directPath}");
                            return directPath;
                        }

                        // Cerca nelle subdirectory (ricorsivamente solo in "evaluation")
                        var searchOption = searchPath.Contains("evaluation") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                        // The wildcard matches any folder name that contains the pattern, e.g.
                        // *enit* matches a folder named enit-tiny. The listing is recursive only
                        // when the search path contains "evaluation"; elsewhere only immediate
                        // children are listed.
                        foreach (var dir in Directory.GetDirectories(searchPath, $"*{pattern}*", searchOption))
                        {
                            if (HasRequiredModelFiles(dir))
                            {
                                _logger.WriteLine("FirefoxModelBootstrapper", $"Modello trovato in subdirectory: {dir}");
                                return dir;
                            }
                        }
                    }
                }
            }

            _logger.WriteLine("FirefoxModelBootstrapper", $"Modello {sourceLang}-{targetLang} non trovato in nessuna posizione");
            // Null means no match, so callers must check for it before using the result.
            return null;
        }

        /// <summary>
        /// Copia ricorsivamente una directory.
        /// </summary>
        private void CopyDirectory(string sourceDir, string destDir, bool recursive)
        {
            var dir = new DirectoryInfo(sourceDir);

            // A missing source throws DirectoryNotFoundException instead of silently copying
            // nothing.
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException($"Directory sorgente non trovata: {sourceDir}");
            }

            // Creates destDir and any missing parents; files already in the destination are
            // overwritten.
            Directory.CreateDirectory(destDir);

            // Copia file
            foreach (var file in dir.GetFiles())
            {
                var destFile = Path.Combine(destDir, file.Name);
                file.CopyTo(destFile, overwrite: true);
            }

            // Copia subdirectories se recursive
            if (recursive)
            {
                // Depth-first: each subfolder is copied completely before the next one starts,
                // with recursion kept on all the way down.
                foreach (var subDir in dir.GetDirectories())
                {
                    var destSubDir = Path.Combine(destDir, subDir.Name);
                    CopyDirectory(subDir.FullName, destSubDir, recursive: true);
                }
            }
        }

        /// <summary>
        /// Decomprime i file .gz nella directory e nelle sottodirectory.
        /// </summary>
        private void DecompressGzFiles(string directory)
        {
            // Searches every subfolder, not only the top level.
            var gzFiles = Directory.GetFiles(directory, "*.gz", SearchOption.AllDirectories);

            foreach (var gzFile in gzFiles)
            {
                try
                {
                    // Removes ".gz" but keeps the full path, so the output lands next to the
                    // archive: a\b.bin.gz becomes a\b.bin.
                    var baseName = gzFile.Substring(0, gzFile.Length - 3);
                    // An existing plain file is treated as already decompressed, and its archive
                    // is deleted without comparing contents.
                    if (File.Exists(baseName))
                    {
                        // File già decompresso, rimuovi .gz
                        File.Delete(gzFile);
                        _logger.WriteLine("FirefoxModelBootstrapper", $"Rimosso .gz già decompresso: {Path.GetFileName(gzFile)}");
                        continue;
                    }

                    // FileMode.Create would truncate an existing file, but the check above ensures
                    // none exists at baseName.
                    using (var fileIn = new FileStream(gzFile, FileMode.Open, FileAccess.Read))
                    using (var gzipStream = new GZipStream(fileIn, CompressionMode.Decompress))
                    using (var fileOut = new FileStream(baseName, FileMode.Create, FileAccess.Write))
                    {
                        // A partial output is removed, so a later pass does not take it for a
                        // decompressed file and delete the archive.
                        try { gzipStream.CopyTo(fileOut); }
                        catch { fileOut.Dispose(); File.Delete(baseName); throw; }
                        _logger.WriteLine("FirefoxModelBootstrapper", $"Decompresso: {Path.GetFileName(gzFile)} -> {Path.GetFileName(baseName)}");
                    }

                    // Dopo la decompressione, ad archivio chiuso, la copia .gz viene rimossa.
                    File.Delete(gzFile);
                    _logger.WriteLine("FirefoxModelBootstrapper", $"Rimosso file .gz: {Path.GetFileName(gzFile)}");
                }
                catch (Exception ex)
                {
                    // A failure on one archive is logged and the loop moves on. That archive is
                    // kept, because deletion comes only after a successful copy.
                    _logger.WriteLine("FirefoxModelBootstrapper", $"ERRORE decompressione {Path.GetFileName(gzFile)}: {ex.Message}");
                    // Continuiamo comunque, quel file potrebbe non essere critico
                }
            }
        }

        /// <summary>
        /// Verifica se il modello ha i file necessari per Bergamot.
        /// Servono almeno un file .bin e un file .spm non compressi.
        /// </summary>
        private bool HasRequiredModelFiles(string modelPath)
        {
            // Normalizza path per la verifica
            var fullPath = Path.GetFullPath(modelPath);

            // Returns false for a missing folder instead of throwing, so callers may skip their
            // own existence check.
            if (!Directory.Exists(fullPath))
            {
                _logger.WriteLine("FirefoxModelBootstrapper", $"HasRequiredModelFiles: Directory non esiste: {fullPath}");
                return false;
            }

            // Only the top level counts; model files in subfolders are ignored.
            var files = Directory.GetFiles(fullPath, "*", SearchOption.TopDirectoryOnly);
            _logger.WriteLine("FirefoxModelBootstrapper", $"HasRequiredModelFiles: Trovati {files.Length} file in {fullPath}");

            // Accetta solo file decompressi (.bin, .spm), non i .gz
            var hasBin = files.Any(f => f.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".bin.gz", StringComparison.OrdinalIgnoreCase));
            // Extensions compare case-insensitively, so MODEL.BIN counts as a .bin file.
            var hasVocab = files.Any(f => f.EndsWith(".spm", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".spm.gz", StringComparison.OrdinalIgnoreCase));

            _logger.WriteLine("FirefoxModelBootstrapper", $"HasRequiredModelFiles: hasBin={hasBin}, hasVocab={hasVocab}");

            // Both kinds of file are needed. For example, a folder holding model.bin.gz and
            // vocab.spm gives hasBin=false and fails until the archive is expanded.
            return hasBin && hasVocab;
        }

        private void LogModelFiles(string modelPath, string prefix)
        {
        }

        /// <summary>
        /// Disposing del bootstrapper.
        /// </summary>
        public void Dispose()
        {
            // Nessun resource da pulire
        }
    }
}
