using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Solraro.App.Services.Capture;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Display;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Roi;
using Solraro.App.Services.Translation;

namespace Solraro.App.Services.Overlay
{
    /// <summary>
    /// Orchestrates the Picture-in-Picture (PiP) Lens flow: capture, OCR, translate, and report regions.
    /// </summary>
    public sealed partial class FullScreenLensService : IDisposable
    {
        /// <summary>
        /// Escludi la fascia in alto: valore percentuale applicato quando la ROI impostata si riferisce all'area intera del monitor.
        /// </summary>
        private const double LensExcludeTopPercent = 0.10;

        /// <summary>
        /// Escludi la fascia in basso: valore percentuale applicato quando la ROI impostata si riferisce all'area intera del monitor.
        /// </summary>
        private const double LensExcludeBottomPercent = 0.20;

        /// <summary>
        /// Escludi la fascia a sinistra: valore percentuale applicato quando la ROI impostata si riferisce all'area intera del monitor.
        /// </summary>
        private const double LensExcludeLeftPercent = 0.05;

        /// <summary>
        /// Escludi la fascia a destra: valore percentuale applicato quando la ROI impostata si riferisce all'area intera del monitor.
        /// </summary>
        private const double LensExcludeRightPercent = 0.05;

        private const double DefaultTopCropPercent = 0.05;
        private const double DefaultBottomCropPercent = 0.35;
        private const int QualityMaxRegions = 100;
        private const int LowDetectionFallbackThreshold = 6;
        /// <summary>
        /// Diagnostica: salva PNG con bounding box OCR sovrapposti sotto %TEMP%\Solraro\diag.
        /// </summary>
        private const bool DebugOcrBoxesSavePng = false;
        private const int LensMinTextLength = 3; // Filtro: scarta testi con meno di 3 caratteri
        private const double LensMinBoxHeight = 8d; // Filtra artefatti troppo piccoli

        private const double LabelGapAbove = 2.0;
        private const double LensFontFactorJDefault = 0.80;
        private const double LensLineHeightFactor = 1.20;
        private const double LensPadFactorX = 0.60;
        private const double LensPadFactorY = 0.35;
        private const double LensFontMinPx = 8.0;
        private const double LensFontMaxPx = 28.0;
        private const double LensHeightFilterMin = 0.40;
        private const double LensHeightFilterMax = 2.00;
        private const double LensGapYFactorKDefault = 1.20;
        private const double LensOverlapXMinFactorDefault = 0.30;
        private const double LensXParamDefault = 0.25;
        private const double LensYParamDefault = 0.35;
        private const double HorizontalGapHeightFactor = 1.0;
        private const double HorizontalGapMaxPx = 28.0;
        private const double TranslationScaleBreakK = 1.5;
        private const double LensColumnSeparationPx = 120.0;
        private const int LensOcrCursorSettleMs = 500;
        private const int LensOcrCursorPollMs = 25;
        private const double OverlapIouThreshold = 0.5;
        private const double OverlapMinAreaThreshold = 0.6;
        private const int MaxTranslationBatchChars = 4500;
        private const string BatchSeparator = "\n\n\n";

        private CancellationTokenSource? _lensOcrAbortCts;
        private readonly object _lensOcrAbortLock = new();

        #region Services and configuration

        private readonly IScreenCaptureService _captureService;
        private readonly IOcrService _ocrService;
        private readonly ITranslationService _translationService;
        private readonly AppConfigurationService _configService;
        private readonly IRoiConfigurationService _roiConfigurationService;
        private readonly IScreenBoundsProvider _screenBoundsProvider;
        private readonly double _topCropPercent;
        private readonly double _bottomCropPercent;

        /// <summary>True per la lente orizzontale (Ctrl+Shift+Z); usa le impostazioni Lens R→L.</summary>
        private readonly bool _useHorizontalLens;

        /// <summary>Lente continua: più cicli finché la lente resta attiva, con delay da sessione.</summary>
        private readonly bool _continuousScan;

        private readonly object _delayLock = new();
        private CancellationTokenSource? _delayCts;

        /// <summary>
        /// Overlay hide function (called before capture to exclude overlay from screenshot).
        /// </summary>
        private readonly Func<Task>? _hideOverlayForCapture;

        /// <summary>
        /// Overlay show function (called after capture to restore overlay).
        /// </summary>
        private readonly Func<Task>? _showOverlayAfterCapture;

        /// <summary>
        /// Opzionale: esclusione overlay senza nascondere le etichette (lente continua). Se assente, usa
        /// <see cref="_hideOverlayForCapture"/> / <see cref="_showOverlayAfterCapture"/>.
        /// </summary>
        private readonly Func<Task>? _prepareOverlayExcludeFromCapture;

        /// <summary>
        /// Opzionale: ripristino overlay lente continua. Se assente, usa <see cref="_showOverlayAfterCapture"/>.
        /// </summary>
        private readonly Func<Task>? _restoreOverlayAfterCapture;

        /// <summary>Opzionale (one-shot): rimuove le label prima della cattura OCR.</summary>
        private readonly Func<Task>? _clearLabelsBeforeCapture;

        #endregion

        /// <summary>
        /// Raised when the Lens is being "turned off" by repeated key presses.
        /// Prevent re-trigger.
        /// </summary>
        public event EventHandler? LensTurnOffRequested;

        /// <summary>
        /// Emesso a ogni ciclo di scansione continua in cui sono disponibili giudizi da visualizzare.
        /// L'overlay aggiorna freccia, poi etichette e poi chiusura dell'estremità della freccia.
        /// </summary>
        public event EventHandler<IReadOnlyList<TranslatedRegion>>? LensResultsUpdated;

        /// <summary>
        /// Emesso prima ogni scansione lente continua (prima della cattura OCR): svanza etichette e frecce.
        /// </summary>
        public event EventHandler? LensScanCycleStarting;

        /// <summary>
        /// True se la pipeline scambia i risultati con l'overlay tramite <see cref="LensScanCycleStarting"/> e
        /// <see cref="LensResultsUpdated"/>; la coda finestra non deve reagire a <see cref="LensRegionsUpdated"/>
        /// per evitare svanimento e ribaloni a ogni OCR in background.
        /// </summary>
        public bool DeliversResultsViaScanCycleEvents => _continuousScan;

        /// <summary>
        /// Initializes a new instance of the <see cref="FullScreenLensService"/> class.
        /// </summary>
        public FullScreenLensService(
            IScreenCaptureService captureService,
            IOcrService ocrService,
            ITranslationService translationService,
            IRoiConfigurationService roiConfigurationService,
            AppConfigurationService? configService = null,
            IScreenBoundsProvider? screenBoundsProvider = null,
            double topCropPercent = DefaultTopCropPercent,
            double bottomCropPercent = DefaultBottomCropPercent,
            Func<Task>? hideOverlayForCapture = null,
            Func<Task>? showOverlayAfterCapture = null,
            Func<Task>? lensPrepareOverlayExcludeFromCapture = null,
            Func<Task>? lensRestoreOverlayAfterCapture = null,
            Func<Task>? lensClearLabelsBeforeCapture = null,
            bool useHorizontalLens = false,
            bool continuousScan = false)
        {
            _captureService = captureService;
            _ocrService = ocrService;
            _translationService = translationService;
            _roiConfigurationService = roiConfigurationService;
            // The configuration and screen bounds fall back to defaults, so only the capture, OCR,
            // translation and ROI services must be supplied.
            _configService = configService ?? new AppConfigurationService();
            _screenBoundsProvider = screenBoundsProvider ?? new DefaultScreenBoundsProvider();
            // Both crop percentages are clamped to 0 to 0.50, so a bad argument cannot crop past
            // half the frame or go negative.
            _topCropPercent = Math.Max(0, Math.Min(0.50, topCropPercent));
            _bottomCropPercent = Math.Max(0, Math.Min(0.50, bottomCropPercent));
            _useHorizontalLens = useHorizontalLens;
            _continuousScan = continuousScan;
            _hideOverlayForCapture = hideOverlayForCapture;
            _showOverlayAfterCapture = showOverlayAfterCapture;
            _prepareOverlayExcludeFromCapture = lensPrepareOverlayExcludeFromCapture;
            _restoreOverlayAfterCapture = lensRestoreOverlayAfterCapture;
            _clearLabelsBeforeCapture = lensClearLabelsBeforeCapture;
        }

        private async Task PrepareOverlayForLensCaptureAsync()
        {
            // The continuous-lens exclusion hook takes precedence. The plain hide hook is used
            // only when it is absent, and with neither set the overlay is left as it is.
            if (_prepareOverlayExcludeFromCapture != null)
                await _prepareOverlayExcludeFromCapture().ConfigureAwait(false);
            else if (_hideOverlayForCapture != null)
                await _hideOverlayForCapture().ConfigureAwait(false);
        }

        private async Task RestoreOverlayAfterLensCaptureAsync()
        {
            if (_restoreOverlayAfterCapture != null)
                await _restoreOverlayAfterCapture().ConfigureAwait(false);
            else if (_showOverlayAfterCapture != null)
                await _showOverlayAfterCapture().ConfigureAwait(false);
        }

        /// <summary>
        /// Area schermo usata per lo screenshot della lente (full screen meno le esclusioni 10% alto, 20% basso, 5% sx/dx).
        /// </summary>
        public Rect GetEffectiveLensCaptureRect() => GetEffectiveLensRoi();

        /// <summary>
        /// Area catturata nell'ultimo ciclo lente (stabile anche se la ROI viene modificata durante la scansione).
        /// </summary>
        public Rect LastScanCaptureRect { get; private set; }

        /// <summary>
        /// Ferma la lente continua: interrompe attese, chiude eventuale OCR in corso e annulla il ciclo.
        /// </summary>
        public void StopLensMonitoring()
        {
            CancelPendingLoopDelay();
            CancellationTokenSource? toCancel;
            lock (_lensOcrAbortLock)
            {
                // The source is swapped out under the lock but cancelled and disposed outside it.
                // The field is then already null, so a scan starting concurrently installs its own
                // fresh source and this one is not cancelled twice through the field.
                toCancel = _lensOcrAbortCts;
                _lensOcrAbortCts = null;
            }

            // With no scan running this returns after only clearing the loop delay.
            if (toCancel == null)
                return;

            try
            {
                // Cancel can throw if the scan already disposed this source or a callback throws.
                // Either way the lens is stopping, so the error is ignored.
                toCancel.Cancel();
            }
            catch
            {
            }

            try
            {
                toCancel.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cursore sopra un'etichetta del giudizio: interrompe l'attesa prima del prossimo scan OCR
        /// (non annulla l'OCR in corso).
        /// </summary>
        public void NotifyLensInteraction()
        {
            // Only the continuous lens has a loop delay to interrupt. A one-shot lens ignores
            // interaction.
            if (!_continuousScan)
                return;

            CancelPendingLoopDelay();
        }

        private void CancelPendingLoopDelay()
        {
            lock (_delayLock)
            {
                if (_delayCts == null)
                    return;
                try
                {
                    _delayCts.Cancel();
                }
                catch
                {
                }

                try
                {
                    _delayCts.Dispose();
                }
                catch
                {
                }

                _delayCts = null;
            }
        }

        private int ComputeLoopDelaySeconds(int translationUnitCount)
        {
            // The wait grows with the number of translation units and is kept between the
            // configured base and max. Example: 12 units at 2 s each gives 24, then capped at max
            // 15 gives 15 s, while 0 units gives the base. Math.Clamp throws if base is greater
            // than max.
            var raw = translationUnitCount * _configService.LensOcrWaitKPerBboxSeconds;
            return Math.Clamp(raw, _configService.LensOcrWaitKBaseSeconds, _configService.LensOcrWaitKMaxSeconds);
        }

        private async Task WaitLoopDelayAsync(int delaySeconds, CancellationToken loopCancellationToken)
        {
            // A zero or negative delay skips the wait entirely, so the next cycle starts at once.
            if (delaySeconds <= 0)
                return;

            CancellationTokenSource delayCts;
            lock (_delayLock)
            {
                // Only one loop delay can be pending at a time. A previous one is cancelled before
                // being replaced, so NotifyLensInteraction always cuts short the current wait.
                _delayCts?.Cancel();
                _delayCts?.Dispose();
                // Linked to the loop token, so stopping the lens also ends the delay. In that case
                // the OperationCanceledException passes the filter below and escapes to the loop's
                // catch.
                delayCts = CancellationTokenSource.CreateLinkedTokenSource(loopCancellationToken);
                _delayCts = delayCts;
            }

            try
            {
                // A cancellation caused only by the cursor, with the loop token not cancelled, is
                // swallowed so the loop goes straight on to the next scan.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), delayCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!loopCancellationToken.IsCancellationRequested)
            {
                // Delay interrotto dal cursore: lo scan successivo viene eseguito da loop.
            }
            finally
            {
                lock (_delayLock)
                {
                    // A newer WaitLoopDelayAsync or CancelPendingLoopDelay may already have
                    // replaced or cleared _delayCts. The field is cleared only if it still holds
                    // this wait's source, so a newer delay is never orphaned.
                    if (ReferenceEquals(_delayCts, delayCts))
                        _delayCts = null;
                }

                // This source may already have been disposed by CancelPendingLoopDelay or by a
                // newer wait. A second Dispose on a CancellationTokenSource does nothing.
                delayCts.Dispose();
            }
        }

        /// <summary>
        /// Runs the full-screen lens flow: capture → OCR → translate → return translated regions for overlay.
        /// Lente continua: cattura, OCR e traduzione in ciclo fino ad arresto esterno, mantenendo e aggiornando
        /// etichette e frecce; dopo ogni ciclo delay tra min e max (stesso calcolo del prima del return) e nuovo giro.
        /// Lente one-shot: singola scansione per ROI.
        /// Each returned region includes Original, Translation, and Bounds.
        /// </summary>
        /// <returns>List of translated regions ready for overlay rendering.</returns>
        public async Task<IReadOnlyList<TranslatedRegion>> RunFullScreenLensAsync(
            CancellationToken cancellationToken = default)
        {
            if (_continuousScan)
                return await RunContinuousLensMonitoringAsync(cancellationToken).ConfigureAwait(false);

            return await RunOneShotLensScanAsync(cancellationToken, waitForCursor: false, clearLabelsBeforeCapture: false).ConfigureAwait(false);
        }

        private async Task<IReadOnlyList<TranslatedRegion>> RunContinuousLensMonitoringAsync(
            CancellationToken cancellationToken)
        {
            var logger = FileLogger.Instance;

            CancellationToken ocrAbortCt;
            lock (_lensOcrAbortLock)
            {
                // Any scan still running is aborted before this one begins, so at most one scan
                // holds _lensOcrAbortCts. StopLensMonitoring cancels through that field. The token
                // is read here, as a newer scan disposes the source once it is replaced.
                _lensOcrAbortCts?.Cancel();
                _lensOcrAbortCts?.Dispose();
                _lensOcrAbortCts = new CancellationTokenSource();
                ocrAbortCt = _lensOcrAbortCts.Token;
            }

            // The loop stops when either the caller's token or StopLensMonitoring fires.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ocrAbortCt);
            var token = linkedCts.Token;

            try
            {
                var isFirstCycle = true;
                var lastUnits = 0;

                while (!token.IsCancellationRequested)
                {
                    // Raised before the capture so the overlay can fade the old labels before the
                    // screen is grabbed.
                    LensScanCycleStarting?.Invoke(this, EventArgs.Empty);

                    LensPipelineProfiler.BeginScan(_useHorizontalLens ? "Horizontal" : "Vertical");
                    // Only the first cycle waits for the cursor to rest. Later cycles instead
                    // clear the previous labels before capturing, since in continuous mode the
                    // labels are kept through the capture exclusion.
                    var cycle = await ExecuteScanCycleAsync(
                        token,
                        waitForCursor: isFirstCycle,
                        clearLabelsBeforeCapture: !isFirstCycle).ConfigureAwait(false);

                    lastUnits = cycle.TranslationUnitCount;
                    var sorted = cycle.Regions
                        .OrderBy(r => r.Bounds.Top)
                        .ThenBy(r => r.Bounds.Left)
                        .ToList();

                    logger.WriteLine(
                        "FullScreenLensService",
                        $"lente ciclo continuo: {sorted.Count} etichette, unità traduzione={lastUnits}");

                    LensResultsUpdated?.Invoke(this, sorted);

                    isFirstCycle = false;
                    var delaySeconds = ComputeLoopDelaySeconds(lastUnits);
                    // The next cycle starts when the delay ends, when the cursor interaction cuts
                    // it short, or never if the token was cancelled.
                    await WaitLoopDelayAsync(delaySeconds, token).ConfigureAwait(false);
                }

                // Results reach the overlay only through LensResultsUpdated. The returned list is
                // always empty in continuous mode.
                return Array.Empty<TranslatedRegion>();
            }
            catch (OperationCanceledException)
            {
                // Stopping the lens ends the loop through this path and is not logged as an error.
                return Array.Empty<TranslatedRegion>();
            }
            catch (Exception ex)
            {
                logger.WriteLine("[FULLSCREEN_BUG]", $"RunContinuousLensMonitoringAsync: {ex.Message}");
                logger.WriteLine("[FULLSCREEN_BUG]", ex.StackTrace ?? "");
                if (ex.InnerException != null)
                    logger.WriteLine("[FULLSCREEN_BUG]", $"Inner: {ex.InnerException.Message}");
                return Array.Empty<TranslatedRegion>();
            }
        }

        private async Task<IReadOnlyList<TranslatedRegion>> RunOneShotLensScanAsync(
            CancellationToken cancellationToken,
            bool waitForCursor,
            bool clearLabelsBeforeCapture)
        {
            var logger = FileLogger.Instance;

            CancellationToken ocrAbortCt;
            lock (_lensOcrAbortLock)
            {
                // Same abort-source handover as the continuous loop, so a new one-shot scan aborts
                // any previous scan still running.
                _lensOcrAbortCts?.Cancel();
                _lensOcrAbortCts?.Dispose();
                _lensOcrAbortCts = new CancellationTokenSource();
                ocrAbortCt = _lensOcrAbortCts.Token;
            }

            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ocrAbortCt);
            var token = linkedCts.Token;

            try
            {
                LensPipelineProfiler.BeginScan(_useHorizontalLens ? "Horizontal" : "Vertical");
                var cycle = await ExecuteScanCycleAsync(token, waitForCursor, clearLabelsBeforeCapture)
                    .ConfigureAwait(false);

                // Reading order: top to bottom, then left to right for regions on the same top
                // edge.
                var sorted = cycle.Regions
                    .OrderBy(r => r.Bounds.Top)
                    .ThenBy(r => r.Bounds.Left)
                    .ToList();

                logger.WriteLine("FullScreenLensService", $"lente: {sorted.Count} etichette");

                return sorted;
            }
            catch (OperationCanceledException)
            {
                return Array.Empty<TranslatedRegion>();
            }
            catch (Exception ex)
            {
                logger.WriteLine("[FULLSCREEN_BUG]", $"RunOneShotLensScanAsync: {ex.Message}");
                logger.WriteLine("[FULLSCREEN_BUG]", ex.StackTrace ?? "");
                if (ex.InnerException != null)
                    logger.WriteLine("[FULLSCREEN_BUG]", $"Inner: {ex.InnerException.Message}");
                return Array.Empty<TranslatedRegion>();
            }
        }

        private async Task<LensScanCycleResult> ExecuteScanCycleAsync(
            CancellationToken cancellationToken,
            bool waitForCursor,
            bool clearLabelsBeforeCapture)
        {
            var logger = FileLogger.Instance;
            var swCursor = new Stopwatch();

            // The cursor wait applies only to the horizontal lens. A vertical lens scans at once
            // even when waitForCursor is true.
            if (waitForCursor && _useHorizontalLens)
            {
                swCursor.Start();
                await WaitForCursorStillBeforeLensOcrAsync(cancellationToken).ConfigureAwait(false);
                swCursor.Stop();
                LensPipelineProfiler.RecordCursorWaitMs(swCursor.ElapsedMilliseconds);
                swCursor.Reset();
            }

            if (clearLabelsBeforeCapture && _clearLabelsBeforeCapture != null)
                await _clearLabelsBeforeCapture().ConfigureAwait(false);

            // The ROI is read once and kept in LastScanCaptureRect, so later mapping uses the area
            // actually captured even if the ROI is changed during OCR.
            var lensRoi = GetEffectiveLensRoi();
            LastScanCaptureRect = lensRoi;
            var maxRegions = _configService.LensOcrMaxRegions;

            // The overlay is excluded before capture so its own labels are not read as text.
            await PrepareOverlayForLensCaptureAsync().ConfigureAwait(false);
            var swCapture = Stopwatch.StartNew();
            Bitmap fullScreen;
            try
            {
                fullScreen = await _captureService.CaptureFullscreenAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The overlay is restored even when the capture throws or is cancelled, so it is
                // never left hidden.
                await RestoreOverlayAfterLensCaptureAsync().ConfigureAwait(false);
            }

            // The full screenshot is disposed once this block ends, and the cropped frame is
            // disposed with it.
            using (fullScreen)
            {
                logger.WriteLine("FullScreenLensService",
                    _roiConfigurationService.HasLensRoi
                        ? "lente: area personalizzata (ROI lente)"
                        : $"lente: full screen con esclusioni 10% alto, 20% basso, 5% sx/dx");

                using var frame = CropBitmapToRoi(fullScreen, lensRoi, _screenBoundsProvider.GetBounds());
                swCapture.Stop();
                LensPipelineProfiler.RecordCaptureCropMs(swCapture.ElapsedMilliseconds);

                // swCursor is reused here to time OCR. It was Reset after the cursor wait, so this
                // reading covers OCR only.
                swCursor.Start();
                var ocrResult = await _ocrService.RecognizeLensAsync(frame, maxRegions, cancellationToken, highQuality: true)
                    .ConfigureAwait(false);
                swCursor.Stop();
                logger.WriteLine(
                    "FullScreenLensService",
                    $"lente: OCR {ocrResult.Regions.Count} regioni in {swCursor.ElapsedMilliseconds}ms (preprocess×{ocrResult.PreprocessScale:F4})");

                // The OCR ran on a preprocessed copy scaled by PreprocessScale. The boxes are
                // mapped back to the cropped frame's pixel space before translation and placement.
                var regionsInCaptureSpace = OcrRegionCoordinateMapper.ScaleToSource(ocrResult);
                var pipeline = await ProcessOcrRegionsToTranslatedAsync(
                        usePrimaryLensPipeline: true,
                        lensRoi,
                        regionsInCaptureSpace,
                        frame.Width,
                        frame.Height,
                        cancellationToken)
                    .ConfigureAwait(false);

                return new LensScanCycleResult(pipeline.Regions, pipeline.TranslationUnitCount);
            }
        }

        private static async Task WaitForCursorStillBeforeLensOcrAsync(CancellationToken cancellationToken)
        {
            var last = System.Windows.Forms.Cursor.Position;
            var stableMs = 0;

            while (!cancellationToken.IsCancellationRequested)
            {
                // A cancelled token makes Task.Delay throw, so cancellation usually leaves through
                // here. The throw after the loop covers a cancellation seen at the loop check.
                await Task.Delay(LensOcrCursorPollMs, cancellationToken).ConfigureAwait(false);

                var pos = System.Windows.Forms.Cursor.Position;
                // Any movement restarts the count, so the mouse must rest for 500 ms in a row,
                // polled every 25 ms (20 unchanged polls).
                if (pos.X != last.X || pos.Y != last.Y)
                {
                    last = pos;
                    stableMs = 0;
                    continue;
                }

                stableMs += LensOcrCursorPollMs;
                if (stableMs >= LensOcrCursorSettleMs)
                    return;
            }

            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Area di ricerca come screenshot: ROI lente salvata se presente, altrimenti esclude 10% alto, 20% basso, 5% sx/dx.
        /// </summary>
        private Rect GetEffectiveLensRoi()
        {
            var saved = _useHorizontalLens
                ? _roiConfigurationService.GetLensHorizontalRoi()
                : _roiConfigurationService.GetLensRoi();
            // A saved ROI for the current lens orientation wins. The default exclusions apply only
            // when none is saved.
            if (saved.HasValue)
                return saved.Value;

            var screenBounds = _screenBoundsProvider.GetBounds();
            return GetLensRoiFromBounds(screenBounds);
        }

        /// <summary>
        /// ROI per la lente: area intera del monitor meno esclusioni in alto (10%), basso (20%), sinistra e destra (5%).
        /// </summary>
        private static Rect GetLensRoiFromBounds(System.Drawing.Rectangle bounds)
        {
            int w = bounds.Width;
            int h = bounds.Height;
            // Example on a 1920x1080 monitor at origin 0,0: left 96, top 108, width 1920x0.90 =
            // 1728, height 1080x0.70 = 756.
            double left = bounds.Left + w * LensExcludeLeftPercent;
            double top = bounds.Top + h * LensExcludeTopPercent;
            double width = w * (1.0 - LensExcludeLeftPercent - LensExcludeRightPercent);
            double height = h * (1.0 - LensExcludeTopPercent - LensExcludeBottomPercent);
            return new Rect(left, top, width, height);
        }

        private static Bitmap CropBitmapToRoi(Bitmap source, Rect roi, System.Drawing.Rectangle screenBounds)
        {
            // Converti da coordinate schermo globale a coordinate bitmap (relative al monitor)
            var relativeX = roi.Left - screenBounds.Left;
            var relativeY = roi.Top - screenBounds.Top;

            // Clamps the crop into the bitmap, so an ROI partly off the monitor is still cropped
            // and Clone does not throw. Example: a 1920x1080 bitmap with relativeX 2000 gives x
            // 1919, and the width is then cut to 1920-1919 = 1.
            var physicalX = (int)Math.Max(0, Math.Min(relativeX, source.Width - 1));
            var physicalY = (int)Math.Max(0, Math.Min(relativeY, source.Height - 1));
            // Width and height are at least 1, because Clone rejects an empty rectangle. The (int)
            // casts truncate fractional DIP-based ROI values toward zero.
            var physicalWidth = (int)Math.Max(1, Math.Min(roi.Width, source.Width - physicalX));
            var physicalHeight = (int)Math.Max(1, Math.Min(roi.Height, source.Height - physicalY));

            return source.Clone(
                new System.Drawing.Rectangle(physicalX, physicalY, physicalWidth, physicalHeight),
                source.PixelFormat);
        }
    }
}
