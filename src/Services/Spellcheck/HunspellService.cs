/*
 * Loads the en_US affix and dictionary files from the application's base directory into an
 * NHunspell engine during construction, then answers spelling checks and suggestion requests with
 * it. Any failure while loading is rethrown as an InvalidOperationException, so a constructed
 * instance always begins with a loaded engine. Dispose releases the engine and clears it, after
 * which both query methods throw for non-blank words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHunspell;

namespace Solraro.App.Services.Spellcheck
{
    public sealed class HunspellService : IHunspellService, IDisposable
    {
        private Hunspell? _hunspell;
        private bool _disposed;

        public bool IsInitialized => this._hunspell != null;

        public HunspellService()
        {
            this.Initialize();
        }

        private void Initialize()
        {
            try
            {
                // Inizializza Hunspell con i dizionari predefiniti
                string baseDir = AppContext.BaseDirectory;
                string affPath = Path.Combine(baseDir, "resources", "hunspell", "en_US", "en_US.aff");
                string dicPath = Path.Combine(baseDir, "resources", "hunspell", "en_US", "en_US.dic");
                
                // Checking both paths first turns a missing file into a FileNotFoundException
                // naming that path, which the catch below wraps.
                if (!File.Exists(affPath))
                    throw new FileNotFoundException($"File dizionario non trovato: {affPath}");
                if (!File.Exists(dicPath))
                    throw new FileNotFoundException($"File dizionario non trovato: {dicPath}");
                
                this._hunspell = new Hunspell(affPath, dicPath);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Errore durante l'inizializzazione di Hunspell: {ex.Message}", ex);
            }
        }

        public bool Spell(string word)
        {
            // Null or blank input counts as misspelled without consulting the engine, even after
            // disposal.
            if (string.IsNullOrWhiteSpace(word))
                return false;
            
            if (this._hunspell == null)
                throw new InvalidOperationException("Hunspell non è inizializzato");
            
            return this._hunspell.Spell(word);
        }

        public IReadOnlyList<string> Suggest(string word)
        {
            if (string.IsNullOrWhiteSpace(word))
                return Array.Empty<string>();
            
            if (this._hunspell == null)
                throw new InvalidOperationException("Hunspell non è inizializzato");
            
            // Suggestions are copied into a new list and wrapped read-only, so callers cannot
            // change it.
            return this._hunspell.Suggest(word).ToList().AsReadOnly();
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!this._disposed)
            {
                this._hunspell?.Dispose();
                this._hunspell = null;
                this._disposed = true;
            }
        }
    }
}
