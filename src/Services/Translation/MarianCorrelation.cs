using System;
using System.Threading;

namespace Solraro.App.Services.Translation
{
    /// <summary>
    /// Propaga l'ID scansione lungo la pipeline di traduzione tramite AsyncLocal.
    /// PushScanId imposta il valore corrente e restituisce un oggetto che,
    /// al Dispose, ripristina il valore precedente.
    /// </summary>
    internal static class MarianCorrelation
    {
        /// <summary>
        /// AsyncLocal makes the value flow into awaited continuations, while changes made inside a
        /// child async flow do not leak back to the caller.
        /// </summary>
        private static readonly AsyncLocal<string?> _currentScanId = new();

        public static string? GetCurrentScanId() => _currentScanId.Value;
        public static IDisposable PushScanId(string? scanId)
        {
            var previous = _currentScanId.Value;
            _currentScanId.Value = scanId;
            return new Popper(previous);
        }

        private sealed class Popper : IDisposable
        {
            private readonly string? _previous;
            private bool _disposed;

            public Popper(string? previous)
            {
                _previous = previous;
            }

            /// <summary>
            /// Idempotent, so disposing twice does not restore an outdated value. Pushes must be
            /// disposed in reverse order to restore correctly.
            /// </summary>
            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                // Restores the value from before the push, which may be null.
                _currentScanId.Value = _previous;
            }
        }
    }
}
