/*
 * Builds and wires three capture-and-translate pipelines behind one facade: a subtitle sentinel
 * that feeds speech through a voice translator, and two full-screen lens services, one vertical
 * and one horizontal, each with its own capture area. The constructor picks a translator for each
 * pipeline, creates the three services and forwards their events so that subscribers see this
 * controller as the sender. The public methods then pass scans, stop requests and interaction
 * notices to the matching service. Dispose releases all three, so the controller owns them for its
 * whole lifetime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Solraro.App.Services.Capture;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Display;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Roi;
using Solraro.App.Services.State;
using Solraro.App.Services.Translation;
using Solraro.App.Services.Tts;
using System.Collections.Generic;

namespace Solraro.App.Services.Overlay;

public sealed class OverlayController : IDisposable
{
    /// <summary>
    /// Handles manual scans and raises subtitle updates that are forwarded through SubtitleUpdated.
    /// </summary>
    private readonly SubtitleSentinel _subtitleSentinel;
    /// <summary>Vertikálny lens — manuál, RunOneShot, debug One-shot.</summary>
    private readonly FullScreenLensService _fullScreenLensService;
    /// <summary>Horizontálny lens — vlastný ROI aj lens timing; voliteľne iný prekladač.</summary>
    private readonly FullScreenLensService _horizontalFullScreenLensService;

    /// <summary>
    /// Every public event is raised only by forwarding from an inner service or after an awaited
    /// scan, always with this controller as sender.
    /// </summary>
    public event EventHandler<SubtitleUpdateEventArgs>? SubtitleUpdated;
    public event EventHandler<IReadOnlyList<TranslatedRegion>>? FullScreenLensResults;
    public event EventHandler<IReadOnlyList<TranslatedRegion>>? HorizontalFullScreenLensResults;
    /// <summary>Vertikálny lens žiada vypnutie; orchestrátor má vypnúť prekryv (stav, tray, uloženie).</summary>
    public event EventHandler? LensTurnOffRequested;
    public event EventHandler? HorizontalLensTurnOffRequested;
    /// <summary>Výsledok debug skenu s vyznačenými OCR rámikmi.</summary>
    public event EventHandler<DebugOcrBoxesScanResult>? DebugOcrBoxesAvailable;
    /// <summary>Spustí sa na začiatku každého cyklu vertikálneho lens (<see cref="FullScreenLensService"/>).</summary>
    public event EventHandler? VerticalLensScanCycleStarting;

    /// <summary>
    /// The configuration service is optional in the signature, but passing null throws
    /// ArgumentNullException, so callers must supply it. The four capture hook delegates are shared
    /// by both lens services.
    /// </summary>
    public OverlayController(
        IScreenCaptureService captureService,
        IOcrService ocrService,
        ITranslationService translationService,
        ITtsService ttsService,
        IOverlayStateService stateService,
        IRoiConfigurationService roiConfigurationService,
        AppConfigurationService? appConfigurationService = null,
        IScreenBoundsProvider? screenBoundsProvider = null,
        ITranslationService? lensTranslationService = null,
        ITranslationService? horizontalLensTranslationService = null,
        ITranslationService? voiceTranslationService = null,
        Func<Task>? lensHideOverlayForCapture = null,
        Func<Task>? lensShowOverlayAfterCapture = null,
        Func<Task>? lensPrepareOverlayExcludeFromCapture = null,
        Func<Task>? lensRestoreOverlayAfterCapture = null,
        Func<Task>? lensClearLabelsBeforeCapture = null)
    {
        try
        {
            var cfg = appConfigurationService ?? throw new ArgumentNullException(nameof(appConfigurationService));
            var screenBounds = screenBoundsProvider ?? new DefaultScreenBoundsProvider();
            // Translators fall back down a chain. With only translationService given, all three
            // pipelines use it. With a LensTranslationRouterService given as the lens translator
            // and nothing else, the horizontal lens shares the router and the voice path gets the
            // router's Voice channel. A lens translator that is not a router leaves voice on
            // translationService.
            var lensResolved = lensTranslationService ?? translationService;
            var horizontalLensResolved = horizontalLensTranslationService ?? lensResolved;
            var voiceResolved = voiceTranslationService ?? (lensResolved is LensTranslationRouterService lr
                ? lr.CreateForChannel(LensTranslationRouterChannel.Voice)
                : translationService);
            // The sentinel gets the voice translator and the TTS service, while the lens services
            // get neither.
            _subtitleSentinel = new SubtitleSentinel(
                captureService,
                screenBounds,
                ocrService,
                voiceResolved,
                ttsService,
                stateService,
                roiConfigurationService,
                cfg);
            // The forwarding lambdas hold this controller, so the inner services keep it reachable
            // until they are disposed.
            _subtitleSentinel.SubtitleUpdated += (_, e) => SubtitleUpdated?.Invoke(this, e);
            _fullScreenLensService = new FullScreenLensService(
                captureService,
                ocrService,
                lensResolved,
                roiConfigurationService,
                cfg,
                screenBounds,
                cfg.FullScreenLensTopCropPercent,
                cfg.FullScreenLensBottomCropPercent,
                lensHideOverlayForCapture,
                lensShowOverlayAfterCapture,
                lensPrepareOverlayExcludeFromCapture,
                lensRestoreOverlayAfterCapture,
                lensClearLabelsBeforeCapture,
                useHorizontalLens: false,
                continuousScan: false);
            _fullScreenLensService.LensTurnOffRequested += (_, _) => LensTurnOffRequested?.Invoke(this, EventArgs.Empty);
            _fullScreenLensService.LensResultsUpdated += (_, regions) => FullScreenLensResults?.Invoke(this, regions);
            // Only the vertical lens has its scan-cycle start forwarded, and the horizontal
            // service's cycle events are not subscribed.
            _fullScreenLensService.LensScanCycleStarting += (_, _) => VerticalLensScanCycleStarting?.Invoke(this, EventArgs.Empty);
            // The horizontal lens differs from the vertical one in its translator, its
            // useHorizontalLens flag and a null clear-labels hook, so labels are not cleared
            // before its captures.
            _horizontalFullScreenLensService = new FullScreenLensService(
                captureService,
                ocrService,
                horizontalLensResolved,
                roiConfigurationService,
                cfg,
                screenBounds,
                cfg.FullScreenLensTopCropPercent,
                cfg.FullScreenLensBottomCropPercent,
                lensHideOverlayForCapture,
                lensShowOverlayAfterCapture,
                lensPrepareOverlayExcludeFromCapture,
                lensRestoreOverlayAfterCapture,
                null,
                useHorizontalLens: true,
                continuousScan: false);
            _horizontalFullScreenLensService.LensTurnOffRequested += (_, _) => HorizontalLensTurnOffRequested?.Invoke(this, EventArgs.Empty);
            _horizontalFullScreenLensService.LensResultsUpdated += (_, regions) => HorizontalFullScreenLensResults?.Invoke(this, regions);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Goes straight to the sentinel, so any lens state is left as it is.
    /// </summary>
    public Task TriggerManualScanAsync(CancellationToken cancellationToken = default)
        => _subtitleSentinel.TriggerManualScanAsync(cancellationToken);

    /// <summary>
    /// Jeden debug lens sken (capture → OCR) s vyznačenými rámikmi bez spúšťania TTS / streak logiky.
    /// </summary>
    /// <param name="useHorizontalLens">Ak true, ROI horizontálneho lens; inak hlavný lens.</param>
    public async Task TriggerDebugOcrBoxesOneShotAsync(bool useHorizontalLens = false, CancellationToken cancellationToken = default)
    {
        // The two branches are the same apart from the service used. Both raise results through
        // the single DebugOcrBoxesAvailable event, so subscribers cannot tell from the event which
        // lens produced them.
        if (useHorizontalLens)
        {
            var debugH = await _horizontalFullScreenLensService.RunDebugOcrBoxesOneShotAsync(cancellationToken).ConfigureAwait(false);
            // Raises the event when OCR found boxes or when the capture area has positive size.
            // For example, zero boxes over an 800 by 200 area still raises, so the area alone can
            // be shown, while zero boxes with a zero-width area raises nothing. Because of
            // ConfigureAwait(false), the event may fire on a thread-pool thread.
            if (debugH.Boxes.Count > 0 || (debugH.CaptureRoiScreenPx.Width > 0 && debugH.CaptureRoiScreenPx.Height > 0))
            {
                DebugOcrBoxesAvailable?.Invoke(this, debugH);
            }

            return;
        }

        var debug = await _fullScreenLensService.RunDebugOcrBoxesOneShotAsync(cancellationToken).ConfigureAwait(false);
        if (debug.Boxes.Count > 0 || (debug.CaptureRoiScreenPx.Width > 0 && debug.CaptureRoiScreenPx.Height > 0))
        {
            DebugOcrBoxesAvailable?.Invoke(this, debug);
        }
    }

    /// <summary>
    /// Returns only after the awaited scan completes. Results reach subscribers through the event,
    /// not through the returned Task.
    /// </summary>
    public async Task RunFullScreenLensAsync(CancellationToken cancellationToken = default)
    {
        var regions = await _fullScreenLensService.RunFullScreenLensAsync(cancellationToken).ConfigureAwait(false);
        // The vertical lens raises results here only when it does not already deliver them through
        // scan-cycle events, which avoids a duplicate raise. It is built with
        // continuousScan false, so this currently always raises.
        if (!_fullScreenLensService.DeliversResultsViaScanCycleEvents)
        {
            FullScreenLensResults?.Invoke(this, regions);
        }
    }

    /// <summary>
    /// Like the vertical scan, this awaits without the captured context, so handlers that update
    /// WPF elements may need to marshal to the UI thread.
    /// </summary>
    public async Task RunHorizontalFullScreenLensAsync(CancellationToken cancellationToken = default)
    {
        var regions = await _horizontalFullScreenLensService.RunFullScreenLensAsync(cancellationToken).ConfigureAwait(false);
        // The horizontal lens is also built with continuousScan false, so it
        // raises unconditionally without checking.
        HorizontalFullScreenLensResults?.Invoke(this, regions);
    }

    /// <summary>
    /// Effective capture rect of the vertical lens.
    /// </summary>
    public Rect GetEffectiveLensCaptureRect()
        => _fullScreenLensService.GetEffectiveLensCaptureRect();

    /// <summary>Rect last used for a vertical lens scan.</summary>
    public Rect LastVerticalLensScanCaptureRect => _fullScreenLensService.LastScanCaptureRect;

    /// <summary>
    /// Effective capture rect of the horizontal lens (separate ROI from vertical lens).
    /// </summary>
    public Rect GetEffectiveHorizontalLensCaptureRect()
        => _horizontalFullScreenLensService.GetEffectiveLensCaptureRect();

    /// <summary>Rect last used for a horizontal lens scan.</summary>
    public Rect LastHorizontalLensScanCaptureRect => _horizontalFullScreenLensService.LastScanCaptureRect;

    /// <summary>
    /// Stopping one lens has no effect on the other lens or on the sentinel.
    /// </summary>
    public void StopLensMonitoring() => _fullScreenLensService.StopLensMonitoring();

    public void StopHorizontalLensMonitoring() => _horizontalFullScreenLensService.StopLensMonitoring();

    /// <summary>
    /// Each notice reaches only the service of its own orientation.
    /// </summary>
    public void NotifyVerticalLensInteraction() => _fullScreenLensService.NotifyLensInteraction();

    public void NotifyHorizontalLensInteraction() => _horizontalFullScreenLensService.NotifyLensInteraction();

    /// <summary>
    /// Disposes the sentinel first, then the vertical lens, then the horizontal lens.
    /// </summary>
    public void Dispose()
    {
        _subtitleSentinel.Dispose();
        _fullScreenLensService.Dispose();
        _horizontalFullScreenLensService.Dispose();
    }
}
