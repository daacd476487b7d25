/*
 * Runs a background loop that captures the voice ROI and reads it with OCR. It turns successive
 * frames into confirmed subtitle phrases, which are translated, pushed to the overlay through
 * SubtitleUpdated, and optionally spoken. Each frame runs in ProcessSubtitleFrameAsync under a
 * one-slot semaphore. A frame's text is confirmed in one of four ways: split at its last completed
 * sentence, confirmed after enough equal scans, confirmed as a trailing phrase when the text
 * changes, or confirmed when the text disappears. A cut point remembers how much of a growing blob
 * was already confirmed, so only the new tail is translated. A dialog generation counter, captured
 * per frame and bumped by ResetDialogState, lets a frame that outlived a reset drop its work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Solraro.App.Services.Capture;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Display;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Roi;
using Solraro.App.Services.State;
using Solraro.App.Services.Translation;
using Solraro.App.Services.Tts;

#nullable enable

namespace Solraro.App.Services.Overlay;

/// <summary>
/// Rileva sottotitoli con OCR sulla ROI voice, li consolida per stabilità
/// o fine frase, li traduce e li legge con il TTS.
/// </summary>
public sealed class SubtitleSentinel : IDisposable
{
    private const double SubtitleRegionHeightPercent = 0.25;
    private const double SubtitleRegionWidthPercent = 0.70;
    private const int DebounceMs = 450;
    private const bool SubtitleDiagLogging = false;
    private const bool VoiceDiagTempLogging = false;
    private readonly Solraro.App.Services.Capture.IScreenCaptureService _captureService;
    private readonly Solraro.App.Services.Display.IScreenBoundsProvider _screenBoundsProvider;
    private readonly Solraro.App.Services.Ocr.IOcrService _ocrService;
    private readonly Solraro.App.Services.Translation.ITranslationService _translationService;
    private readonly Solraro.App.Services.Tts.ITtsService _ttsService;
    private readonly Solraro.App.Services.State.IOverlayStateService _stateService;
    private readonly Solraro.App.Services.Roi.IRoiConfigurationService _roiConfigurationService;
    private readonly Solraro.App.Services.Configuration.AppConfigurationService _configService;

    /// <summary>
    /// Serializes loop frames, manual scans and the dialog-close timer's reset, so only one of them
    /// reads or writes the dialog fields at a time; each holder releases it in a finally.
    /// </summary>
    private readonly SemaphoreSlim _processingLock = new(1, 1);
    /// <summary>
    /// Guards the _loopTask and _loopCts pair so EnsureLoop and StopLoop replace or clear both as
    /// one unit.
    /// </summary>
    private readonly object _loopGate = new();
    
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;

    /// <summary>
    /// Normalized text of the most recent confirmed phrase; IsAlreadyConfirmed checks candidates
    /// against it so the same phrase is not confirmed twice in a row.
    /// </summary>
    private string? _lastConfirmedText;
    /// <summary>
    /// Pending text built up across frames, the candidate the next confirmation translates; null
    /// when nothing is pending.
    /// </summary>
    private string? _textInConstruction;
    /// <summary>
    /// Time of the last frame that had text; MinValue means no text has been seen in this dialog,
    /// which keeps empty frames from arming the close timer.
    /// </summary>
    private DateTime _lastTextTimestamp = DateTime.MinValue;
    /// <summary>
    /// Original text and time of the last phrase actually sent to TTS, used for the dedup and
    /// debounce in ConfirmCurrentConstructionAsync.
    /// </summary>
    private string? _lastTtsSpokenOriginalText;
    private DateTime _lastTtsSpokenTime = DateTime.MinValue;
    /// <summary>
    /// Lowercased, space-collapsed copy of the last sentence confirmed by a split, so the same
    /// completed sentence seen in later frames is not confirmed again.
    /// </summary>
    private string _lastConfirmedSegmentNormalized = string.Empty;
    /// <summary>
    /// Cut point: the normalized text already confirmed from the blob now on screen; new segments
    /// are what follows it. Empty when no cut is active.
    /// </summary>
    private string _voiceConfirmedPrefix = string.Empty;
    /// <summary>
    /// Normalized text of the previous frame, the baseline for CompareTexts; null makes the next
    /// frame with text count as a first frame.
    /// </summary>
    private string? _previousFrameText;
    /// <summary>
    /// Consecutive equal scans since the baseline last changed, compared with
    /// SubtitleStabilityScans.
    /// </summary>
    private int _stabilityScanCount;
    private CancellationTokenSource? _dialogCloseTimerCts;
    /// <summary>
    /// Dialog generation, read through Volatile.Read and advanced by ResetDialogState; frames
    /// capture it to notice a reset that happened while they were awaiting.
    /// </summary>
    private long _dialogGeneration;
    private long _diagFrameNumber;
    private const int DiagTextMaxLen = 60;
    /// <summary>
    /// Confirmed phrases of the current dialog, oldest first, capped at 50; touched only under
    /// _confirmedPhrasesLock because a reset may run on the timer or UI thread.
    /// </summary>
    private readonly List<(string Original, string Translated, DateTime Timestamp)> _confirmedPhrases = new();
    private readonly object _confirmedPhrasesLock = new();

    /// <summary>
    /// Raised on whichever thread runs the frame, the close timer or the reset, which may be a
    /// thread-pool thread or the UI thread.
    /// </summary>
    public event EventHandler<SubtitleUpdateEventArgs>? SubtitleUpdated;

    public SubtitleSentinel(
        Solraro.App.Services.Capture.IScreenCaptureService captureService,
        Solraro.App.Services.Display.IScreenBoundsProvider screenBoundsProvider,
        Solraro.App.Services.Ocr.IOcrService ocrService,
        Solraro.App.Services.Translation.ITranslationService translationService,
        Solraro.App.Services.Tts.ITtsService ttsService,
        Solraro.App.Services.State.IOverlayStateService stateService,
        Solraro.App.Services.Roi.IRoiConfigurationService roiConfigurationService,
        Solraro.App.Services.Configuration.AppConfigurationService? configService = null)
    {
        // Only screenBoundsProvider is null-checked; a missing configService is replaced by a new
        // AppConfigurationService, so _configService is never null afterwards.
        _captureService = captureService;
        _screenBoundsProvider = screenBoundsProvider ?? throw new ArgumentNullException(nameof(screenBoundsProvider));
        _ocrService = ocrService;
        _translationService = translationService;
        _ttsService = ttsService;
        _stateService = stateService;
        _roiConfigurationService = roiConfigurationService;
        _configService = configService ?? new Solraro.App.Services.Configuration.AppConfigurationService();

        // Both subscriptions are removed again in Dispose.
        _stateService.StateChanged += HandleStateChanged;
        _roiConfigurationService.VoiceRoiChanged += HandleVoiceRoiChanged;

        // Applies the current state once, so the loop starts right away if voice is already
        // enabled and a ROI exists.
        HandleStateChanged(this, _stateService.CurrentState);
        SubtitleDiagnostics.IsEnabled = false;
    }

    private void HandleVoiceRoiChanged(object? sender, EventArgs e)
    {
        // A changed ROI restarts the loop only while voice is enabled; StopLoop also clears the
        // dialog, so phrases from the old region do not stay on screen.
        if (_stateService.CurrentState.IsVoiceEnabled)
        {
            StopLoop();
            EnsureLoop();
        }
    }

    /// <summary>Public API per trigger manual scan.</summary>
    public Task TriggerManualScanAsync(CancellationToken cancellationToken = default)
    {
        // Runs one frame outside the loop; it queues on _processingLock, so it never overlaps a
        // frame in progress, and it returns early when voice is off.
        return ProcessSubtitleFrameAsync(cancellationToken);
    }

    private void HandleStateChanged(object? sender, OverlayState state)
    {
        // Voice on without a ROI also stops the loop, which clears the dialog; turning voice off
        // additionally silences any TTS in progress.
        if (state.IsVoiceEnabled && _roiConfigurationService.HasVoiceRoi)
        {
            EnsureLoop();
        }
        else
        {
            StopLoop();
        }

        if (!state.IsVoiceEnabled)
        {
            _ttsService.StopAll();
        }
    }

    private void EnsureLoop()
    {
        lock (_loopGate)
        {
            // Returns while a loop is still running, so repeated calls do not start a second loop.
            if (_loopTask != null && !_loopTask.IsCompleted)
            {
                return;
            }

            if (!_roiConfigurationService.HasVoiceRoi)
            {
                return;
            }

            _loopCts = new CancellationTokenSource();
            // The token is read here, inside the gate: StopLoop may clear the field before the
            // loop starts, and the loop must keep the token of its own source.
            var loopToken = _loopCts.Token;
            // The task is kept so StopLoop can cancel it and wait for it to finish.
            _loopTask = Task.Run(() => RunLoopAsync(loopToken));
        }
    }

    /// <summary>
    /// Scans, then waits SubtitleScanIntervalMs, until the token is cancelled. Cancellation from
    /// either await ends the loop, while any other exception from a frame is swallowed, so one
    /// failed capture or OCR does not stop scanning.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await ProcessSubtitleFrameAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
            }

            try
            {
                // The interval is read on every cycle, so a changed setting applies from the next
                // wait.
                await Task.Delay(_configService.SubtitleScanIntervalMs, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ProcessSubtitleFrameAsync(CancellationToken cancellationToken)
    {
        if (!_stateService.CurrentState.IsVoiceEnabled)
        {
            return;
        }

        var voiceRoi = _roiConfigurationService.GetVoiceRoi();
        if (!voiceRoi.HasValue)
        {
            return;
        }

        _diagFrameNumber++;
        var logger = FileLogger.Instance;

        Bitmap? frame = null;
        // If this wait is cancelled it throws before the try, so the finally never releases a slot
        // this frame did not take.
        await _processingLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The generation is read only after the lock is held, so a reset completed by the timer
        // just before this frame does not make it stale.
        long frameGeneration = VoiceDialogGeneration.Capture(Volatile.Read(ref _dialogGeneration));
        try
        {
            // Voice may have been turned off while this frame waited for the lock.
            if (!_stateService.CurrentState.IsVoiceEnabled)
            {
                return;
            }

            // Cattura regione ROI
            // Cattura con padding 8 px su ROI.
            var bounds = _screenBoundsProvider.GetBounds();
            var roi = voiceRoi.Value;
            // Example: with the screen origin at (0,0) and a ROI at (100,500) sized 800x120, the
            // capture is (92,492) sized 816x136. Left and Top are clamped at 0 relative to the
            // screen, but the size still grows by 16.
            var capturedRect = new Rect(
                Math.Max(0, roi.Left - bounds.Left - 8),
                Math.Max(0, roi.Top - bounds.Top - 8),
                roi.Width + 16,
                roi.Height + 16);
            // The bitmap belongs to this frame and is disposed in the finally.
            frame = await _captureService.CaptureRegionAsync(capturedRect, cancellationToken).ConfigureAwait(false);

            // Legge testo OCR
            var ocrEnvelope = await _ocrService.RecognizeSubtitleAsync(frame, cancellationToken).ConfigureAwait(false);
            var ocrResults = OcrRegionCoordinateMapper.ScaleToSource(ocrEnvelope);
            // OCR regions and the merged text are written to FileLogger on every frame.
            logger.WriteLine("SubtitleSentinel", $"OCR trovato {ocrResults.Count} regioni (preprocess×{ocrEnvelope.PreprocessScale:F4})");
            for (int i = 0; i < ocrResults.Count; i++)
            {
                var r = ocrResults[i];
                logger.WriteLine("SubtitleSentinel",
                    $"ocr audit: \"{r.Text}\" conf={r.Confidence:F3} bounds=({r.Bounds.Left:F1},{r.Bounds.Top:F1},{r.Bounds.Width:F1}x{r.Bounds.Height:F1})");
            }

            // Post-processing
            var processedText = PostProcessSubtitleText(ocrResults);
            logger.WriteLine("SubtitleSentinel", $"testo finale: \"{processedText}\" (len={processedText.Length})");

            // OCR can take long enough for a stop to reset the dialog;
            // continuing would revive cleared state with text from the old dialog.
            if (IsFrameGenerationStale(frameGeneration))
            {
                AbandonStaleFrame(frameGeneration, "post-ocr");
                return;
            }

            // Collapses the line breaks added by PostProcessSubtitleText into single spaces, so
            // comparisons and splits see one line.
            var normalizedText = NormalizeText(processedText);
            var now = DateTime.Now;
            var dialogCloseMs = _configService.SubtitleDialogCloseMs;
            // Copied before a split can advance the cut point, so the Different branch resolves
            // the trailing segment against the prefix as it was when this frame began.
            var voicePrefixAtFrameStart = _voiceConfirmedPrefix;

            if (!string.IsNullOrWhiteSpace(normalizedText))
            {
                // If the blob no longer continues the confirmed prefix, the cut point is dropped,
                // so segment extraction does not strip text that is no longer there.
                EnsureVoiceCutPointCoherent(normalizedText, logger);

                // A completed sentence is confirmed at once, without waiting for stability; only
                // the part after the cut point is translated.
                if (_configService.SubtitleSentenceSplitEnabled &&
                    TrySplitCompletedSentence(normalizedText, out var sentenceSplit, out var splitRemaining, out var splitIndex))
                {
                    string? newSegment = ExtractNewSegmentAfterPrefix(sentenceSplit, _voiceConfirmedPrefix);
                    var completedNorm = NormalizeForComparison(sentenceSplit);

                    // Nothing follows the cut point, so this sentence was already confirmed in an
                    // earlier frame.
                    if (string.IsNullOrWhiteSpace(newSegment))
                    {
                        LogVoiceDiag(
                            processedText,
                            "-",
                            _stabilityScanCount,
                            confirmedWasInvoked: false,
                            "CutPoint-skip-empty",
                            translatedText: null,
                            logger,
                            cutPoint: _voiceConfirmedPrefix,
                            segmentNew: newSegment,
                            cutPointAction: $"unchanged cut=\"{TruncateForLog(_voiceConfirmedPrefix, 80)}\"");
                    }
                    else if (!IsAlreadyConfirmed(newSegment) && completedNorm != _lastConfirmedSegmentNormalized)
                    {
                        logger.WriteLine("SubtitleSentinel",
                            $"SENT_SPLIT completedFull='{sentenceSplit}' newSegment='{newSegment}' remaining='{splitRemaining}' idx={splitIndex} char='{normalizedText[splitIndex]}' cut=\"{_voiceConfirmedPrefix}\"");
                        _textInConstruction = newSegment;
                        await ConfirmCurrentConstructionAsync(
                            voiceRoi.Value,
                            ocrResults,
                            now,
                            cancellationToken,
                            frameGeneration,
                            "SentenceSplit",
                            processedText,
                            newSegment).ConfigureAwait(false);

                        if (IsFrameGenerationStale(frameGeneration))
                        {
                            AbandonStaleFrame(frameGeneration, "post-confirm-sentence-split");
                            return;
                        }

                        // The cut point moves to the end of the completed sentence only after
                        // confirming, so later frames of the same growing blob yield only what
                        // follows it.
                        AdvanceVoiceCutPoint(sentenceSplit, "SentenceSplit", logger);
                        _lastConfirmedSegmentNormalized = completedNorm;
                    }
                    else if (IsAlreadyConfirmed(newSegment))
                    {
                        LogVoiceDiag(
                            processedText,
                            "Equal",
                            _stabilityScanCount,
                            confirmedWasInvoked: false,
                            "AlreadyConfirmed-skip",
                            translatedText: null,
                            logger,
                            cutPoint: _voiceConfirmedPrefix,
                            segmentNew: newSegment,
                            cutPointAction: "unchanged");
                    }

                    // The text after the last sentence end becomes the new construction. The
                    // baseline is cleared, so below it counts as a first frame and becomes the new
                    // baseline for stability, with the counter restarting from zero for it.
                    _textInConstruction = string.IsNullOrWhiteSpace(splitRemaining) ? null : splitRemaining;
                    _previousFrameText = null;
                    _stabilityScanCount = 0;
                    normalizedText = splitRemaining;

                    // The blob ended exactly at a sentence end: the frame still counts as text
                    // seen, so the close timer is stopped and stability handling is skipped.
                    if (string.IsNullOrWhiteSpace(normalizedText))
                    {
                        _lastTextTimestamp = now;
                        StopDialogCloseTimer();
                        return;
                    }
                }
            }

            // Reached only when OCR produced no text, since an empty remainder after a split
            // returns above.
            if (string.IsNullOrWhiteSpace(normalizedText))
            {
                // Testo sparito con costruzione pending → conferma.
                if (!string.IsNullOrWhiteSpace(_textInConstruction) && !IsAlreadyConfirmed(_textInConstruction))
                {
                    // The pending text is reduced to the part after the cut point; when extraction
                    // gives null, the whole pending text is used.
                    var disappearedSegment = ExtractNewSegmentAfterPrefix(_textInConstruction, _voiceConfirmedPrefix) ?? _textInConstruction;
                    if (!string.IsNullOrWhiteSpace(disappearedSegment))
                    {
                        _textInConstruction = disappearedSegment;
                        await ConfirmCurrentConstructionAsync(
                            voiceRoi.Value,
                            ocrResults,
                            now,
                            cancellationToken,
                            frameGeneration,
                            "TextDisappeared",
                            processedText,
                            disappearedSegment).ConfigureAwait(false);

                        if (IsFrameGenerationStale(frameGeneration))
                        {
                            AbandonStaleFrame(frameGeneration, "post-confirm-text-disappeared");
                            return;
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(_textInConstruction))
                {
                    LogVoiceDiag(
                        processedText,
                        "Different",
                        _stabilityScanCount,
                        confirmedWasInvoked: false,
                        "AlreadyConfirmed-skip",
                        translatedText: null,
                        logger,
                        cutPoint: _voiceConfirmedPrefix,
                        segmentNew: null,
                        cutPointAction: "unchanged");
                    _textInConstruction = null;
                }

                // With the blob gone, the next text starts a new utterance, so the cut point is
                // cleared.
                ResetVoiceCutPoint("TextDisappeared", logger);

                var sinceLast = now - _lastTextTimestamp;
                // Example: with SubtitleDialogCloseMs at 2000 and the last text 2500 ms ago, the
                // dialog resets now; at 800 ms a timer is armed instead, for the full 2000 ms from
                // this frame.
                if (_lastTextTimestamp != DateTime.MinValue && sinceLast.TotalMilliseconds >= dialogCloseMs)
                {
                    ResetDialogState(voiceRoi.Value, "DialogCloseImmediate");
                    _previousFrameText = null;
                    return;
                }

                // OCR vuoto: aggiorna subito l'overlay e avvia il timer di chiusura dialogo.
                if (_lastTextTimestamp != DateTime.MinValue)
                {
                    // Each empty frame re-arms the timer with the full delay, but once the time
                    // since the last text passes the limit, the immediate reset above takes over.
                    StartDialogCloseTimer(voiceRoi.Value, dialogCloseMs);
                    // With no regions, the update uses the ROI as its bounds and carries only the
                    // confirmed phrases.
                    SendSubtitleUpdate(voiceRoi.Value, ocrResults);
                    _previousFrameText = null;
                }
                else
                {
                    _previousFrameText = null;
                }
                return;
            }

            // OCR ha tornato testo → cancella timer di chiusura.
            _lastTextTimestamp = now;
            StopDialogCloseTimer();

            // CompareTexts labels how this frame relates to the previous one; the switch acts on
            // that label.
            string effectiveComparison = VoiceTextComparisonGate.CompareTexts(_previousFrameText, normalizedText);
            var stabilityCount = _configService.SubtitleStabilityScans;

            string? confirmReason = null;
            string? confirmedTranslated = null;

            switch (effectiveComparison)
            {
                // The first text after a reset, an empty frame or a split becomes both the
                // construction and the stability baseline.
                case "FirstFrame":
                    _textInConstruction = normalizedText;
                    _stabilityScanCount = 0;
                    SendSubtitleUpdate(voiceRoi.Value, ocrResults);
                    _previousFrameText = normalizedText;
                    LogVoiceDiag(processedText, effectiveComparison, _stabilityScanCount, confirmedWasInvoked: false, reason: null, translatedText: null, logger);
                    break;

                case "Equal":
                case "Equal(spacefold)":
                    // Text identical to the last confirmed phrase keeps being shown but does not
                    // count toward another confirmation.
                    if (IsAlreadyConfirmed(normalizedText))
                    {
                        SendSubtitleUpdate(voiceRoi.Value, ocrResults);
                        _previousFrameText = normalizedText;
                        LogVoiceDiag(
                            processedText,
                            effectiveComparison,
                            _stabilityScanCount,
                            confirmedWasInvoked: false,
                            reason: "AlreadyConfirmed-skip",
                            translatedText: null,
                            logger);
                        break;
                    }

                    if (string.IsNullOrWhiteSpace(_textInConstruction))
                        _textInConstruction = normalizedText;

                    // Example: with SubtitleStabilityScans at 2, the first frame sets the
                    // baseline, the next two equal frames raise the count to 1 and 2, and the
                    // second of them confirms; the count then restarts at 0.
                    _stabilityScanCount++;
                    if (_stabilityScanCount >= stabilityCount)
                    {
                        confirmReason = "Stability";
                        confirmedTranslated = await ConfirmCurrentConstructionAsync(
                            voiceRoi.Value,
                            ocrResults,
                            now,
                            cancellationToken,
                            frameGeneration,
                            confirmReason,
                            processedText).ConfigureAwait(false);

                        if (IsFrameGenerationStale(frameGeneration))
                        {
                            AbandonStaleFrame(frameGeneration, "post-confirm-stability");
                            return;
                        }

                        _stabilityScanCount = 0;
                    }
                    else
                    {
                        // Below the threshold, only the overlay is refreshed.
                        SendSubtitleUpdate(voiceRoi.Value, ocrResults);
                    }

                    _previousFrameText = normalizedText;
                    LogVoiceDiag(processedText, effectiveComparison, _stabilityScanCount, confirmReason != null, confirmReason, confirmedTranslated, logger);
                    break;

                // Growing text replaces the construction and restarts the count; the guard also
                // routes here any other label that IsGrowingComparison accepts.
                case "Growing":
                case string when VoiceTextComparisonGate.IsGrowingComparison(effectiveComparison):
                    _textInConstruction = normalizedText;
                    _stabilityScanCount = 0;
                    SendSubtitleUpdate(voiceRoi.Value, ocrResults);
                    _previousFrameText = normalizedText;
                    LogVoiceDiag(processedText, effectiveComparison, _stabilityScanCount, confirmedWasInvoked: false, reason: null, translatedText: null, logger);
                    break;

                // Another phrase is now on screen. Before switching, the unconfirmed tail of the
                // old construction is confirmed, so the end of a phrase replaced before it
                // stabilized is not lost.
                case "Different":
                {
                    if (!string.IsNullOrWhiteSpace(_previousFrameText))
                    {
                        // The construction is null right after a confirmation; the previous
                        // frame's text stands in then.
                        var activeSegment = _textInConstruction ?? _previousFrameText;
                        string? trailing = VoiceDifferentTrailingGate.ResolveTrailingSegment(
                            activeSegment,
                            voicePrefixAtFrameStart,
                            _lastConfirmedText);

                        if (!string.IsNullOrWhiteSpace(trailing) && !IsAlreadyConfirmed(trailing))
                        {
                            _textInConstruction = trailing;
                            confirmReason = "FrameToFrame_NewPhrase";
                            confirmedTranslated = await ConfirmCurrentConstructionAsync(
                                voiceRoi.Value,
                                ocrResults,
                                now,
                                cancellationToken,
                                frameGeneration,
                                confirmReason,
                                processedText,
                                trailing).ConfigureAwait(false);
                        }
                    }

                    // StopLoop resets the dialog without taking _processingLock, so the generation
                    // can change at any point; the check runs even when nothing was confirmed.
                    if (IsFrameGenerationStale(frameGeneration))
                    {
                        AbandonStaleFrame(frameGeneration, "post-confirm-different");
                        return;
                    }

                    // The cut point belonged to the old utterance; the new text becomes
                    // construction and baseline with a fresh count.
                    ResetVoiceCutPoint("NewUtterance", logger);
                    _stabilityScanCount = 0;
                    _textInConstruction = normalizedText;
                    SendSubtitleUpdate(voiceRoi.Value, ocrResults);
                    _previousFrameText = normalizedText;
                    LogVoiceDiag(processedText, effectiveComparison, _stabilityScanCount, confirmReason != null, confirmReason, confirmedTranslated, logger);
                    break;
                }

                // Any other label only moves the baseline; the construction and the count stay as
                // they were.
                default:
                    _previousFrameText = normalizedText;
                    LogVoiceDiag(processedText, effectiveComparison, _stabilityScanCount, confirmedWasInvoked: false, reason: null, translatedText: null, logger);
                    break;
            }
        }
        finally
        {
            // The bitmap is disposed before the lock is released, whether the frame finished,
            // returned early or threw.
            frame?.Dispose();
            _processingLock.Release();
        }
    }

    /// <summary>
    /// Divide il testo all'ultima frase completa (punteggiatura .!?;).
    /// </summary>
    private bool TrySplitCompletedSentence(string text, out string completed, out string remaining, out int splitIndex)
    {
        completed = string.Empty;
        remaining = text;
        splitIndex = -1;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        for (int i = text.Length - 1; i >= 0; i--)
        {
            char ch = text[i];
            if (ch != '.' && ch != '!' && ch != '?' && ch != ';')
                continue;

            if (!IsValidSplitPoint(text, i, ch))
                continue;

            splitIndex = i;
            completed = text.Substring(0, i + 1).Trim();
            remaining = text.Substring(i + 1).Trim();
            // completed always contains the terminator itself, so this is true once a split point
            // is found.
            return !string.IsNullOrWhiteSpace(completed);
        }

        return false;
    }

    private bool IsValidSplitPoint(string text, int index, char splitChar)
    {
        // '!', '?' and ';' need only a valid boundary; '.' must also pass the decimal and
        // abbreviation checks below.
        if (!IsValidSplitBoundary(text, index))
            return false;

        // '.' può chiudere una frase, ma solo se non è decimale e non abbreviazione nota.
        if (splitChar == '.')
        {
            if (IsDecimalDot(text, index))
                return false;
            if (IsAbbreviationDotSplit(text, index))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Boundary valido: fine testo, spazio, newline OPPURE chiusure prima di spazio (") ' ) ] } » ” ’).
    /// </summary>
    private static bool IsValidSplitBoundary(string text, int index)
    {
        // Examples: in "Done.\" Next" the dot is followed by a quote and then a space, so it is a
        // boundary; in "3.5" or "e.g" a digit or letter follows, so it is not.
        int next = index + 1;
        if (next >= text.Length)
            return true;

        if (char.IsWhiteSpace(text[next]))
            return true;

        // Chiusure tipografiche prima dello spazio: ". Ciao", ". ')" ecc.
        if (IsClosureChar(text[next]))
        {
            // Skips a whole run of closers such as .)" and accepts only if the text ends or
            // whitespace follows the run.
            int run = next;
            while (run < text.Length && IsClosureChar(text[run]))
                run++;
            if (run >= text.Length)
                return true;
            if (char.IsWhiteSpace(text[run]))
                return true;
        }

        return false;
    }

    private static bool IsClosureChar(char ch)
        => ch is '"' or '\'' or ')' or ']' or '}' or '»' or '”' or '’';

    private static bool IsDecimalDot(string text, int dotIndex)
    {
        // A dot between two digits, as in "3.14", is decimal; a dot at either end of the text
        // never is.
        if (dotIndex <= 0 || dotIndex + 1 >= text.Length)
            return false;

        return char.IsDigit(text[dotIndex - 1]) && char.IsDigit(text[dotIndex + 1]);
    }

    private bool IsAbbreviationDotSplit(string text, int dotIndex)
    {
        var token = ExtractAbbreviationToken(text, dotIndex);
        if (string.IsNullOrWhiteSpace(token))
            return false;

        // The set is rebuilt from SubtitleAbbreviationWhitelist on every call, so a changed
        // setting applies on the next frame; matching ignores case.
        var whitelist = new HashSet<string>(_configService.SubtitleAbbreviationWhitelist, StringComparer.OrdinalIgnoreCase);
        return whitelist.Contains(token);
    }

    private static string ExtractAbbreviationToken(string text, int dotIndex)
    {
        // Walks left over letters and dots, then strips trailing dots. Example: in "ask Dr. Who"
        // the token is "Dr"; in "e.g." at the last dot it is "e.g". A dot after a space or digit
        // gives an empty token.
        int start = dotIndex - 1;
        while (start >= 0 && (char.IsLetter(text[start]) || text[start] == '.'))
            start--;

        var tokenStart = start + 1;
        if (tokenStart >= dotIndex)
            return string.Empty;

        var raw = text[tokenStart..dotIndex];
        return raw.TrimEnd('.');
    }

    private void SendSubtitleUpdate(Rect voiceRoi, IReadOnlyList<OcrRegion> ocrResults)
    {
        SendSubtitleUpdateWithConstruction(voiceRoi, ocrResults, null);
    }

    /// <summary>
    /// When constructionText is given, it is appended with itself as the translation;
    /// constructionIndex points at the last entry, or is 0 when the list is empty.
    /// </summary>
    private void SendSubtitleUpdateWithConstruction(Rect voiceRoi, IReadOnlyList<OcrRegion> ocrResults, string? constructionText)
    {
        // Nessun aggiornamento dei sottotitoli quando la voce è disabilitata.
        if (!_stateService.CurrentState.IsVoiceEnabled)
            return;

        // OCR bounds are relative to the captured frame; their union is moved by the frame's
        // screen origin, 8 px before the ROI (less where the capture is clamped at the screen
        // edge). With no regions the ROI itself, already in screen pixels, is used.
        var subtitleBounds = ocrResults.Count > 0
            ? new Rect(
                ocrResults.Min(r => r.Bounds.Left),
                ocrResults.Min(r => r.Bounds.Top),
                ocrResults.Max(r => r.Bounds.Right) - ocrResults.Min(r => r.Bounds.Left),
                ocrResults.Max(r => r.Bounds.Bottom) - ocrResults.Min(r => r.Bounds.Top))
            : voiceRoi;

        var screenBounds = _screenBoundsProvider.GetBounds();
        // Example: with the screen origin at (0,0), a ROI left of 100 and a region at left 10 in
        // the frame, the screen left is 0 + 92 + 10 = 102.
        if (ocrResults.Count > 0)
            subtitleBounds = new Rect(
                screenBounds.Left + Math.Max(0, voiceRoi.Left - screenBounds.Left - 8) + subtitleBounds.Left,
                screenBounds.Top + Math.Max(0, voiceRoi.Top - screenBounds.Top - 8) + subtitleBounds.Top,
                subtitleBounds.Width,
                subtitleBounds.Height);

        List<(string Original, string Translated)> phraseList;
        int constructionIndex;
        lock (_confirmedPhrasesLock)
        {
            // The phrases are copied under the lock, so the event gets its own list that a
            // concurrent reset cannot change.
            phraseList = _confirmedPhrases.Select(t => (t.Original, t.Translated)).ToList();
            if (!string.IsNullOrWhiteSpace(constructionText))
                phraseList.Add((constructionText, constructionText));
            constructionIndex = phraseList.Count > 0 ? phraseList.Count - 1 : 0;
        }
        SubtitleUpdated?.Invoke(this, new SubtitleUpdateEventArgs(phraseList, constructionIndex, subtitleBounds, voiceRoi));
    }

    private void ResetDialogState(Rect voiceRoi, string reason)
    {
        // Advanced first, so a frame awaiting OCR, translation or TTS sees itself as stale before
        // any field is cleared.
        VoiceDialogGeneration.Increment(ref _dialogGeneration);

        lock (_confirmedPhrasesLock)
        {
            _confirmedPhrases.Clear();
        }
        _textInConstruction = null;
        _lastConfirmedText = null;
        _lastTextTimestamp = DateTime.MinValue;
        _previousFrameText = null;
        _stabilityScanCount = 0;

        _lastTtsSpokenOriginalText = null;
        _lastTtsSpokenTime = DateTime.MinValue;
        _lastConfirmedSegmentNormalized = "";
        _voiceConfirmedPrefix = string.Empty;

        StopDialogCloseTimer();

        // A null phrase list with the ROI as bounds tells subscribers the dialog is empty;
        // StopLoop passes Rect.Empty here.
        SubtitleUpdated?.Invoke(this, new SubtitleUpdateEventArgs(null, 0, voiceRoi, voiceRoi));
    }

    private void StartDialogCloseTimer(Rect voiceRoi, int delayMs)
    {
        // Cancels any pending timer first, so only one can be armed.
        StopDialogCloseTimer();

        _dialogCloseTimerCts = new CancellationTokenSource();
        var timerCts = _dialogCloseTimerCts; // Cattura locale per evitare race condition
        var token = timerCts.Token;

        // The timer runs on the thread pool and takes the processing lock before its reset, so
        // it waits for a frame in progress instead of clearing the dialog under it.
        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, token).ConfigureAwait(false);
                // The reset waits for a frame in progress, so the two never write the dialog
                // fields or stop this timer at the same time.
                await _processingLock.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    // Checked again after the lock: if text returned while the timer waited for a
                    // frame, that frame's StopDialogCloseTimer cancelled this token and the reset
                    // is skipped.
                    if (!token.IsCancellationRequested)
                    {
                        ResetDialogState(voiceRoi, "DialogCloseTimer");
                    }
                }
                finally
                {
                    _processingLock.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // Timer cancellato, normale.
            }
        }, token);
    }

    private void StopDialogCloseTimer()
    {
        // Does nothing when no timer is armed.
        var timerCts = _dialogCloseTimerCts;
        timerCts?.Cancel();
        timerCts?.Dispose();
        _dialogCloseTimerCts = null;
    }

    /// <summary>
    /// Orders regions top to bottom, then left to right, and groups them into lines by vertical
    /// center. Each line's words are joined with single spaces and the lines with \n. Each region
    /// is compared with the last one on the line, so a gentle slope can chain into one line.
    /// </summary>
    private static string PostProcessSubtitleText(IReadOnlyList<OcrRegion> regions)
    {
        if (regions.Count == 0)
            return string.Empty;

        // Ordina per posizione (top, left).
        var ordered = regions.OrderBy(r => r.Bounds.Top).ThenBy(r => r.Bounds.Left).ToList();

        // Raggruppa per riga (Y ≤ 20px).
        var lines = new List<List<OcrRegion>>();
        // ordered has at least one element here, because the empty case returned above.
        var currentLine = new List<OcrRegion> { ordered[0] };

        for (int i = 1; i < ordered.Count; i++)
        {
            var prev = currentLine[currentLine.Count - 1];
            var curr = ordered[i];

            var prevCenterY = prev.Bounds.Top + prev.Bounds.Height / 2.0;
            var currCenterY = curr.Bounds.Top + curr.Bounds.Height / 2.0;

            // Example: centers at y=10, 25 and 60 give two lines, since 25 is within 20 of 10 but
            // 60 is 35 away from 25.
            if (Math.Abs(prevCenterY - currCenterY) <= 20)
            {
                currentLine.Add(curr);
            }
            else
            {
                lines.Add(currentLine);
                currentLine = new List<OcrRegion> { curr };
            }
        }

        if (currentLine.Count > 0)
            lines.Add(currentLine);

        // Per riga, unisci testi UNA SOLA VOLTA (no ridondanza).
        var lineStrings = new List<string>();
        foreach (var lineRegions in lines)
        {
            var mergedLine = string.Join(" ", lineRegions.Select(r => r.Text.Trim()).Where(t => !string.IsNullOrWhiteSpace(t)));
            mergedLine = Regex.Replace(mergedLine.Trim(), @"\s+", " ");
            lineStrings.Add(mergedLine);
        }

        // Unisci tutto con \n.
        return string.Join("\n", lineStrings);
    }

    private static bool IsGarbageLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;

        var trimmed = text.Trim();

        // Righe di 1-2 caratteri: scarta se senza lettere o con una sola lettera su due.
        if (trimmed.Length <= 2)
        {
            var letters = trimmed.Count(char.IsLetter);
            return letters == 0 || (trimmed.Length == 2 && letters == 1);
        }

        return false;
    }

    /// <summary>
    /// Every whitespace run, including \n, becomes one space; null or blank input gives an empty
    /// string.
    /// </summary>
    private static string NormalizeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Trim e collassa spazi multipli.
        return Regex.Replace(text.Trim(), @"\s+", " ");
    }

    /// <summary>
    /// Case-insensitive key for the split dedup kept in _lastConfirmedSegmentNormalized.
    /// </summary>
    private static string NormalizeForComparison(string text) => NormalizeText(text).ToLowerInvariant();

    /// <summary>
    /// Example: "Ciao, Mondo!" and "ciao mondo" both give "ciao mondo", so they count as the same
    /// phrase for TTS dedup.
    /// </summary>
    private static string NormalizeTextForTtsComparison(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var normalized = text.Trim().ToLowerInvariant();

        // Collassa tutti gli spazi (inclusi tab, newline) a un singolo spazio.
        normalized = Regex.Replace(normalized, @"\s+", " ");

        // Rimuove tutto ciò che non è lettera/cifra (\w) o spazio (\s).
        normalized = Regex.Replace(normalized, @"[^\w\s]", "");

        // Ricollassa eventuali spazi doppi creati dalla rimozione della punteggiatura (es. "ciao , mondo" diventa "ciao  mondo").
        normalized = Regex.Replace(normalized, @"\s+", " ");

        return normalized.Trim();
    }

    private bool IsAlreadyConfirmed(string text)
    {
        // False before anything is confirmed or for blank text; otherwise it compares with the
        // last confirmed phrase using the same CompareTexts labels as the frame switch, accepting
        // those IsEqualComparison treats as equal.
        if (string.IsNullOrWhiteSpace(_lastConfirmedText) || string.IsNullOrWhiteSpace(text))
            return false;

        var comparison = VoiceTextComparisonGate.CompareTexts(_lastConfirmedText, text);
        return VoiceTextComparisonGate.IsEqualComparison(comparison);
    }

    private void EnsureVoiceCutPointCoherent(string normalizedText, FileLogger logger)
    {
        if (string.IsNullOrWhiteSpace(_voiceConfirmedPrefix))
            return;

        // A blob that no longer continues the prefix means other text is on screen, so the cut is
        // cleared.
        if (TolerantPrefixMatcher.AnalyzePrefixMatch(normalizedText, _voiceConfirmedPrefix, false).Continues)
            return;

        ResetVoiceCutPoint("NonIncrementalBlob", logger);
    }

    private bool OcrBlobContinuesConfirmedPrefix(string normalizedText)
        => TolerantPrefixMatcher.ContinuesPrefix(normalizedText, _voiceConfirmedPrefix);

    private void AdvanceVoiceCutPoint(string completedThrough, string reason, FileLogger logger)
    {
        var previousCut = _voiceConfirmedPrefix;
        // The cut point becomes the normalized text through the completed sentence or stable
        // phrase.
        _voiceConfirmedPrefix = NormalizeText(completedThrough);
        LogVoiceDiag(
            string.Empty,
            "-",
            _stabilityScanCount,
            confirmedWasInvoked: false,
            reason: reason,
            translatedText: null,
            logger,
            cutPoint: _voiceConfirmedPrefix,
            segmentNew: null,
            cutPointAction: $"advanced from=\"{TruncateForLog(previousCut, 80)}\" to=\"{TruncateForLog(_voiceConfirmedPrefix, 80)}\"");
    }

    private void ResetVoiceCutPoint(string reason, FileLogger logger)
    {
        // No-op when no cut is set, so repeated resets log nothing.
        if (string.IsNullOrWhiteSpace(_voiceConfirmedPrefix))
            return;

        var previousCut = _voiceConfirmedPrefix;
        _voiceConfirmedPrefix = string.Empty;
        LogVoiceDiag(
            string.Empty,
            "-",
            _stabilityScanCount,
            confirmedWasInvoked: false,
            reason: reason,
            translatedText: null,
            logger,
            cutPoint: string.Empty,
            segmentNew: null,
            cutPointAction: $"reset was=\"{TruncateForLog(previousCut, 80)}\"");
    }

    private static string? ExtractNewSegmentAfterPrefix(string fullSegment, string confirmedPrefix)
        => VoiceDifferentTrailingGate.ExtractNewSegmentAfterPrefix(fullSegment, confirmedPrefix);

    private static string TruncateForLog(string? text, int maxLen = 80)
    {
        // Line breaks are flattened and text longer than maxLen is cut with an ellipsis; null or
        // empty prints "(empty)".
        if (string.IsNullOrEmpty(text))
            return "(empty)";
        var flat = text.Replace("\n", " ");
        return flat.Length <= maxLen ? flat : flat[..maxLen] + "…";
    }

    /// <summary>Formato <c>(len=N)&quot;text&quot;</c> per confronto diff in console.</summary>
    private static string DiagFormatText(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return "(len=0)\"\"";
        var flat = text.Replace("\n", " ");
        int len = flat.Length;
        if (len <= DiagTextMaxLen)
            return $"(len={len})\"{flat}\"";
        return $"(len={len})\"{flat[..DiagTextMaxLen]}…\"";
    }

    private void DiagLog(string message)
    {
        if (!SubtitleDiagLogging)
            return;
    }

    private static void LogVoiceDiag(
        string ocrText,
        string comparison,
        int stabilityCount,
        bool confirmedWasInvoked,
        string? reason,
        string? translatedText,
        FileLogger logger,
        string? cutPoint = null,
        string? segmentNew = null,
        string? cutPointAction = null)
    {
        if (!VoiceDiagTempLogging)
            return;
    }

    /// <summary>
    /// Translates the pending construction, appends it to the phrase list, records it as last
    /// confirmed, refreshes the overlay and may speak the translation. Returns the translation, or
    /// null when nothing was pending, it was already confirmed, or the dialog was reset during
    /// translation.
    /// </summary>
    private async Task<string?> ConfirmCurrentConstructionAsync(Rect voiceRoi, IReadOnlyList<OcrRegion> ocrResults, DateTime now, CancellationToken cancellationToken, long frameGeneration, string reason, string ocrProcessedText, string? segmentNewForDiag = null)
    {
        if (string.IsNullOrWhiteSpace(_textInConstruction))
        {
            LogVoiceDiag(
                ocrProcessedText,
                "-",
                _stabilityScanCount,
                false,
                "AlreadyConfirmed-skip",
                null,
                FileLogger.Instance,
                cutPoint: _voiceConfirmedPrefix,
                segmentNew: segmentNewForDiag,
                cutPointAction: "unchanged");
            return null;
        }

        // Normalized so the phrase list and later equality checks see the same spacing.
        var confirmedText = NormalizeText(_textInConstruction);

        if (IsAlreadyConfirmed(confirmedText))
        {
            LogVoiceDiag(
                ocrProcessedText,
                "-",
                _stabilityScanCount,
                false,
                "AlreadyConfirmed-skip",
                null,
                FileLogger.Instance,
                cutPoint: _voiceConfirmedPrefix,
                segmentNew: segmentNewForDiag ?? confirmedText,
                cutPointAction: "unchanged");
            // A duplicate is dropped so it does not stay pending.
            _textInConstruction = null;
            return null;
        }

        // The fallbacks apply only when the settings themselves return null.
        var sourceLanguage = _configService?.SourceLanguage ?? "auto";
        var targetLanguage = _configService?.TargetLanguage ?? "it";
        var translated = await _translationService.TranslateAsync(confirmedText, sourceLanguage, targetLanguage, cancellationToken).ConfigureAwait(false);

        // A reset during translation discards the result, so a cleared overlay is not refilled
        // with the old dialog's phrase.
        if (IsFrameGenerationStale(frameGeneration))
        {
            AbandonStaleFrame(frameGeneration, "post-translate-confirm");
            return null;
        }

        lock (_confirmedPhrasesLock)
        {
            _confirmedPhrases.Add((confirmedText, translated, now));
            // Example: adding a 51st phrase removes the oldest, keeping 50.
            if (_confirmedPhrases.Count > 50)
                _confirmedPhrases.RemoveAt(0);
        }

        _lastConfirmedText = confirmedText;
        // Only stability moves the cut point here; the split path advances it after this returns,
        // and the other paths clear it afterwards.
        if (string.Equals(reason, "Stability", StringComparison.Ordinal))
            AdvanceVoiceCutPoint(confirmedText, "Stability", FileLogger.Instance);
        _textInConstruction = null;

        // Invia aggiornamento con conferma.
        SendSubtitleUpdate(voiceRoi, ocrResults);

        // TTS della traduzione, con dedup sul testo originale e debounce.
        if (_stateService.CurrentState.IsVoiceEnabled)
        {
            var normConfirmed = NormalizeTextForTtsComparison(confirmedText);
            var normLast = _lastTtsSpokenOriginalText != null ? NormalizeTextForTtsComparison(_lastTtsSpokenOriginalText) : string.Empty;
            // Example: with SubtitleTtsDebounceMs at 1500, a new phrase confirmed 1000 ms after
            // the last spoken one is not read, but at 1500 ms or later it is. With nothing spoken
            // yet, the gap from MinValue is huge, so the first phrase passes. A skipped phrase is
            // not queued.
            var noTtsSinceMs = (now - _lastTtsSpokenTime).TotalMilliseconds;
            var ttsDebounceMs = _configService.SubtitleTtsDebounceMs;

            bool debounceExpired = noTtsSinceMs >= ttsDebounceMs;
            // Ignores case and punctuation, so a re-read of the same line with a different comma
            // is not spoken twice.
            bool differentText = normConfirmed != normLast;

            if (differentText && debounceExpired)
            {
                var ttsEnabled = _configService.IsVoiceTtsEnabled;
                // The panel's "Audio" toggle.
                var playbackActive = _stateService.CurrentState.IsPlaybackActive;
                var diagMsg = $"[SubtitleSentinel] Controllo TTS: IsVoiceTtsEnabled={ttsEnabled}, IsPlaybackActive={playbackActive}, frase: '{confirmedText}'";
                var logger = FileLogger.Instance;
                logger.WriteLine("SubtitleSentinel", diagMsg);

                if (ttsEnabled && playbackActive)
                {
                    var newPhraseMsg = $"[SubtitleSentinel] Nuova frase per TTS: '{confirmedText}' → '{translated}'";
                    logger.WriteLine("SubtitleSentinel", newPhraseMsg);
                    // The frame holds _processingLock until SpeakAsync completes, so the next
                    // frame waits for it.
                    await _ttsService.SpeakAsync(translated, targetLanguage, cancellationToken).ConfigureAwait(false);
                    // After a reset the spoken-text record is left as ResetDialogState cleared it.
                    if (IsFrameGenerationStale(frameGeneration))
                    {
                        AbandonStaleFrame(frameGeneration, "post-tts-confirm");
                        return translated;
                    }

                    // Dedup and debounce track only phrases actually sent to TTS.
                    _lastTtsSpokenOriginalText = confirmedText;
                    _lastTtsSpokenTime = now;
                }
                else
                {
                    var disabledMsg = $"[SubtitleSentinel] TTS disabilitato (IsVoiceTtsEnabled={ttsEnabled}, IsPlaybackActive={playbackActive}), salto lettura: '{confirmedText}'";
                    logger.WriteLine("SubtitleSentinel", disabledMsg);
                }
            }
        }

        LogVoiceDiag(
            ocrProcessedText,
            "-",
            _stabilityScanCount,
            confirmedWasInvoked: true,
            reason: reason,
            translatedText: translated,
            logger: FileLogger.Instance,
            cutPoint: _voiceConfirmedPrefix,
            segmentNew: segmentNewForDiag ?? confirmedText,
            cutPointAction: "confirmed");
        return translated;
    }

    /// <summary>
    /// A frame is stale when IsCurrent rejects the generation it captured against the current
    /// counter, which ResetDialogState advances.
    /// </summary>
    private bool IsFrameGenerationStale(long frameGeneration)
        => !VoiceDialogGeneration.IsCurrent(frameGeneration, Volatile.Read(ref _dialogGeneration));

    private void AbandonStaleFrame(long frameGeneration, string checkpoint)
    {
    }

    /// <summary>
    /// Arresta il loop in modo deterministico: cancella il token e ATTENDE (con timeout) che il task
    /// asincrono in volo termini. Cosi' nessuno scan/OCR puo' sopravvivere allo stop e generare un
    /// sottotitolo fantasma a schermo. Non-blocking sul thread chiamante (lo stop e' async).
    /// </summary>
    private void StopLoop()
    {
        Task? loopTask;
        CancellationTokenSource? cts;

        // Task and source are taken and cleared under the gate, so a following EnsureLoop can
        // start a fresh loop while the old one winds down.
        lock (_loopGate)
        {
            var task = _loopTask;
            if (task is null)
            {
                // With no loop running, only the dialog is cleared.
                InvokeResetDialogStateOnUiThread("StopLoop");
                return;
            }

            cts = _loopCts;
            loopTask = task;
            _loopTask = null;
            _loopCts = null;
        }

        // Cancelling makes RunLoopAsync exit at its next await; a frame in progress stops at its
        // next cancellable await.
        cts?.Cancel();

        // Waits up to 2 s for the old loop, then disposes its source, whichever comes first; the
        // caller does not wait for this.
        _ = Task.Run(async () =>
        {
            try
            {
                if (loopTask is not null)
                {
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    try
                    {
                        await loopTask.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // nothing to do
                    }
                    catch (Exception)
                    {
                        // nothing to do
                    }
                }
            }
            catch
            {
                // nothing to do
            }
            finally
            {
                cts?.Dispose();
            }
        });

        // Cancella il testo in costruzione e nasconde la bbox del sottotitolo,
        // così l'utente vede immediatamente lo stop (non resta nulla fermo).
        InvokeResetDialogStateOnUiThread("StopLoop");
    }

    /// <summary>
    /// Runs ResetDialogState on the WPF dispatcher: inline when already on it, otherwise
    /// synchronously through Invoke. With no application, or once shutdown has started, it does
    /// nothing, and any exception is swallowed.
    /// </summary>
    private void InvokeResetDialogStateOnUiThread(string reason)
    {
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.HasShutdownStarted)
                return;

            if (dispatcher.CheckAccess())
            {
                ResetDialogState(Rect.Empty, reason);
                return;
            }

            dispatcher.Invoke(() => ResetDialogState(Rect.Empty, reason));
        }
        catch
        {
            // nothing to do
        }
    }

    public void Dispose()
    {
        // Events are removed first, so no late state or ROI change restarts the loop.
        _stateService.StateChanged -= HandleStateChanged;
        _roiConfigurationService.VoiceRoiChanged -= HandleVoiceRoiChanged;
        StopLoop();
        // Cancels any close timer still armed, for example when no dispatcher was available to run
        // the reset in StopLoop.
        StopDialogCloseTimer();
        // The lock is disposed only when no frame holds it; a frame still stopping in the
        // background releases it in its finally, so it is left to that frame.
        if (_processingLock.Wait(0))
            _processingLock.Dispose();
    }
}
