/*
 * Speaks text through the Windows speech synthesizer on a thread-pool task, one utterance at a
 * time. SpeakAsync serializes callers with a lock and selects a voice for the requested language
 * before speaking. It also links the cancellation token to cancelling the synthesizer's output,
 * while StopAll cancels without the lock. The voice search is skipped when the language matches
 * the last one applied.
 */
using System;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;

namespace Solraro.App.Services.Tts;

/// <summary>
/// TTS Windows (System.Speech), indipendente dalle impostazioni traduzione.
/// </summary>
public sealed class WindowsTtsService : ITtsService, IDisposable
{
    private readonly SpeechSynthesizer _synthesizer = new();
    private readonly object _lock = new();
    /// <summary>
    /// Set only after a voice was actually selected, so a language with no installed voice is
    /// searched for again on the next call.
    /// </summary>
    private string? _currentLanguage;

    public WindowsTtsService()
    {
        _synthesizer.SetOutputToDefaultAudioDevice();
    }

    public Task SpeakAsync(string text, string language, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Task.CompletedTask;
        }

        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (_lock)
            {
                EnsureVoice(language);

                // While Speak blocks, a cancelled token asks the synthesizer to cancel its output.
                // Disposing the registration at the end of the lock scope unhooks it before the
                // next caller speaks.
                using var reg = cancellationToken.Register(() => _synthesizer.SpeakAsyncCancelAll());
                try
                {
                    _synthesizer.Speak(text);
                }
                catch (OperationCanceledException)
                {
                    // TTS cancellato intenzionalmente
                }
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Takes no lock: SpeakAsync holds it for the whole line, and this must cut that line short.
    /// </summary>
    public void StopAll()
    {
        _synthesizer.SpeakAsyncCancelAll();
    }

    private void EnsureVoice(string? language)
    {
        if (string.IsNullOrWhiteSpace(language) || string.Equals(_currentLanguage, language, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Either the full culture name or the two-letter code matches, so "it-IT" and "it" both
        // find an Italian voice; the first installed match wins.
        var voice = _synthesizer.GetInstalledVoices().Select(v => v.VoiceInfo)
            .FirstOrDefault(info => string.Equals(info.Culture.Name, language, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(info.Culture.TwoLetterISOLanguageName, language, StringComparison.OrdinalIgnoreCase));

        if (voice is not null)
        {
            _synthesizer.SelectVoice(voice.Name);
            _currentLanguage = language;
        }
    }

    public void Dispose()
    {
        _synthesizer.Dispose();
    }
}
