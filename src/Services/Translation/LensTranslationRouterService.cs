/*
 * Routes each translation request for one channel (vertical, horizontal or voice) either to an
 * online service or to an offline Marian translator. The engine is read from configuration on
 * every call. When online is selected and a GoogleTranslateService call fails or returns blank
 * text, a static per-channel flag switches that channel to offline until ResetOnlineFallbackFor
 * clears it. Because the flags are static, every router of the same channel shares the fallback
 * state, including routers made by CreateForChannel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Translation
{
    public sealed class LensTranslationRouterService : ITranslationService
    {
        public const string OnlineFallbackWarningMessage = "Traduttore Online non disponibile — sto usando Solraro V8 offline";

        private readonly AppConfigurationService _configService;
        private readonly ITranslationService _googleService;
        private readonly ITranslationService _marianService;
        private readonly LensTranslationRouterChannel _channel;

        // Stato di fallback Online→Offline globale per la sessione, separato per
        // ciascun canale (verticale, orizzontale, voce).
        private static bool _verticalOnlineFallbackActive;
        private static bool _horizontalOnlineFallbackActive;
        private static bool _voiceOnlineFallbackActive;

        public static bool IsVerticalOnlineFallbackActive => _verticalOnlineFallbackActive;
        public static bool IsHorizontalOnlineFallbackActive => _horizontalOnlineFallbackActive;
        public static bool IsVoiceOnlineFallbackActive => _voiceOnlineFallbackActive;

        /// <summary>
        /// Raised with no arguments both when a flag is set and on every reset, so handlers must
        /// re-read the Is...OnlineFallbackActive properties to learn the new state.
        /// </summary>
        public static event Action OnlineFallbackUiChanged;

        /// <summary>
        /// Clears only the flags whose argument is true, then raises OnlineFallbackUiChanged even
        /// when every argument is false; for example (true, false) clears vertical and leaves
        /// horizontal and voice as they were.
        /// </summary>
        public static void ResetOnlineFallbackFor(bool vertical, bool horizontal, bool voice = false)
        {
            if (vertical) _verticalOnlineFallbackActive = false;
            if (horizontal) _horizontalOnlineFallbackActive = false;
            if (voice) _voiceOnlineFallbackActive = false;
            OnlineFallbackUiChanged?.Invoke();
        }

        /// <summary>
        /// Maps the channel to its shared flag; any value other than Horizontal or Voice, not only
        /// Vertical, reads the vertical flag.
        /// </summary>
        private bool IsOnlineFallbackActiveForThisRouter => _channel switch
        {
            LensTranslationRouterChannel.Horizontal => _horizontalOnlineFallbackActive,
            LensTranslationRouterChannel.Voice => _voiceOnlineFallbackActive,
            _ => _verticalOnlineFallbackActive
        };

        private readonly FileLogger _logger = FileLogger.Instance;

        /// <summary>
        /// Null dependencies are rejected, but the channel is not validated, so an unlisted value
        /// behaves as vertical for engine choice and for setting the fallback.
        /// </summary>
        public LensTranslationRouterService(
            AppConfigurationService configService,
            ITranslationService googleService,
            ITranslationService marianService,
            LensTranslationRouterChannel channel)
        {
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
            _googleService = googleService ?? throw new ArgumentNullException(nameof(googleService));
            _marianService = marianService ?? throw new ArgumentNullException(nameof(marianService));
            _channel = channel;
        }

        /// <summary>
        /// Raised only on the router whose call first trips the fallback; other routers of the same
        /// channel see only the static event.
        /// </summary>
        public event EventHandler? OnlineFallbackActivated;
        public bool IsOnlineFallbackActive => IsOnlineFallbackActiveForThisRouter;

        /// <summary>
        /// Clears just this router's channel flag; with an out-of-range channel all three arguments
        /// are false, so nothing is cleared but the UI event still fires.
        /// </summary>
        public void ResetOnlineFallback()
        {
            ResetOnlineFallbackFor(
                _channel == LensTranslationRouterChannel.Vertical,
                _channel == LensTranslationRouterChannel.Horizontal,
                _channel == LensTranslationRouterChannel.Voice);
        }

        public LensTranslationRouterService CreateForChannel(LensTranslationRouterChannel channel) =>
            new LensTranslationRouterService(_configService, _googleService, _marianService, channel);

        public Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken cancellationToken) =>
            TranslateAsync(text, "auto", targetLanguage, cancellationToken);

        /// <summary>
        /// Offline is used when configuration selects Marian or this channel has already fallen
        /// back. Otherwise the online service is tried once. For a GoogleTranslateService, a
        /// failure switches the channel offline and the same request is retried there; any other
        /// online implementation is called directly with no fallback.
        /// </summary>
        public async Task<string> TranslateAsync(string text, string sourceLanguage, string targetLanguage, CancellationToken cancellationToken)
        {
            if (IsMarianEngineSelected || IsOnlineFallbackActiveForThisRouter)
            {
                return await _marianService.TranslateAsync(text, sourceLanguage, targetLanguage, cancellationToken)
                    .ConfigureAwait(false);
            }

            if (_googleService is GoogleTranslateService googleService)
            {
                var (translated, success) = await googleService.TryTranslateSingleAsync(text, sourceLanguage, targetLanguage, cancellationToken)
                    .ConfigureAwait(false);
                // A blank translation of a non-blank text counts as a failure, so empty online
                // output never reaches the subtitles. Blank text has nothing to translate.
                if (success && (!string.IsNullOrWhiteSpace(translated) || string.IsNullOrWhiteSpace(text)))
                {
                    return translated;
                }

                // The flag is set before the retry, so this call already returns offline text and
                // later calls on the channel skip the online attempt until a reset.
                ActivateOnlineFallback();
                return await _marianService.TranslateAsync(text, sourceLanguage, targetLanguage, cancellationToken).ConfigureAwait(false);
            }

            return await _googleService.TranslateAsync(text, sourceLanguage, targetLanguage, cancellationToken).ConfigureAwait(false);
        }

        // Il motore viene letto dalla configurazione del canale attivo.
        public bool IsMarianEngineSelected
        {
            get
            {
                var engine = _channel switch
                {
                    LensTranslationRouterChannel.Horizontal => _configService.LensHorizontalTranslationEngine,
                    LensTranslationRouterChannel.Voice => _configService.VoiceTranslationEngine,
                    _ => _configService.LensVerticalTranslationEngine
                };
                // Only "Marian", in any letter case, selects offline; null, empty or any other
                // engine name means online.
                return string.Equals(engine, "Marian", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Only a Ct2MarianTranslator offers batch translation; with any other offline translator
        /// the input list itself is returned untranslated.
        /// </summary>
        public Task<IReadOnlyList<string>> TranslateRealBatchAsync(IReadOnlyList<string> texts, CancellationToken cancellationToken)
        {
            if (_marianService is Ct2MarianTranslator ct2)
            {
                return ct2.TranslateRealBatchAsync(texts, cancellationToken);
            }

            return Task.FromResult(texts);
        }

        public async Task<GoogleTranslateBatchResult> TranslateGoogleBatchAsync(
            IReadOnlyList<string> texts,
            string sourceLanguage,
            string targetLanguage,
            CancellationToken cancellationToken)
        {
            if (IsMarianEngineSelected || IsOnlineFallbackActiveForThisRouter)
            {
                IReadOnlyList<string> marianTranslations = await TranslateRealBatchAsync(texts, cancellationToken).ConfigureAwait(false);
                return new GoogleTranslateBatchResult(marianTranslations, true, false);
            }

            if (_googleService is GoogleTranslateService googleService)
            {
                GoogleTranslateBatchResult result = await googleService.TranslateBatchAsync(texts, sourceLanguage, targetLanguage, cancellationToken).ConfigureAwait(false);
                // A batch is accepted only if it succeeded and returned one translation per input;
                // for example, five texts in and four back counts as a failure and triggers the
                // fallback.
                if (result.Success && result.Translations.Count == texts.Count)
                {
                    return result;
                }

                ActivateOnlineFallback();
                IReadOnlyList<string> fallbackTranslations = await TranslateRealBatchAsync(texts, cancellationToken).ConfigureAwait(false);
                return new GoogleTranslateBatchResult(fallbackTranslations, true, false);
            }

            // An online service that is not a GoogleTranslateService has no batch path here, so
            // the inputs are echoed back in a result built with false where the offline paths pass
            // true.
            return new GoogleTranslateBatchResult(texts, false, false);
        }

        private void ActivateOnlineFallback()
        {
            // This early return makes activation one-way per reset cycle: the log line and both
            // events happen only on the false-to-true transition.
            if (IsOnlineFallbackActiveForThisRouter)
            {
                return;
            }

            switch (_channel)
            {
                case LensTranslationRouterChannel.Horizontal:
                    _horizontalOnlineFallbackActive = true;
                    break;
                case LensTranslationRouterChannel.Voice:
                    _voiceOnlineFallbackActive = true;
                    break;
                default:
                    _verticalOnlineFallbackActive = true;
                    break;
            }

            string channelDisplayName = _channel switch
            {
                LensTranslationRouterChannel.Horizontal => "orizzontale",
                LensTranslationRouterChannel.Voice => "voce",
                _ => "verticale"
            };

            _logger.WriteLine(nameof(LensTranslationRouterService), $"Fallback Online→Offline attivato (canale {channelDisplayName}).");
            // Both events fire after the flag is set, so handlers that read IsOnlineFallbackActive
            // already see true.
            OnlineFallbackActivated?.Invoke(this, EventArgs.Empty);
            OnlineFallbackUiChanged?.Invoke();
        }
    }
}
