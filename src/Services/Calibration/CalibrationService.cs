/*
 * Measures on-screen text size by showing a calibration overlay, capturing its pattern area,
 * running OCR on the capture and reducing the recognized boxes to a median text height and a
 * median word gap. CalibrateAsync drives the sequence and returns a CalibrationProfile.
 * CalculateProfile does the statistics, and CreateFallbackProfile supplies fixed 18 and 11 px
 * values with FallbackUsed set. A failed capture, failed OCR, too few usable regions, an
 * out-of-range height and an exception in the outer try each lead to the fallback profile. The
 * overlay is closed in the finally block, and the profile is returned without being saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Solraro.App.Services.Capture;
using Solraro.App.Services.Display;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Ocr;
using Solraro.App.Windows.Calibration;
using Rectangle = System.Drawing.Rectangle;

namespace Solraro.App.Services.Calibration;

public class CalibrationService
{
    private readonly IScreenCaptureService _captureService;
    private readonly IOcrService _ocrService;
    private readonly IScreenBoundsProvider _screenBoundsProvider;

    public CalibrationService(IScreenCaptureService captureService, IOcrService ocrService, IScreenBoundsProvider screenBoundsProvider)
    {
        _captureService = captureService;
        _ocrService = ocrService;
        _screenBoundsProvider = screenBoundsProvider;
    }

    public async Task<CalibrationProfile> CalibrateAsync(Window? targetWindow = null, CancellationToken cancellationToken = default)
    {
        var logger = FileLogger.Instance;
        logger.WriteLine("CalibrationService", "Avvio calibrazione...");

        CalibrationOverlayWindow? overlayWindow = null;

        try
        {
            // Ottieni bounds del monitor
            var screenBounds = _screenBoundsProvider.GetBounds();
            var monitorId = _screenBoundsProvider.GetMonitorId();
            logger.WriteLine("CalibrationService", $"Monitor target: {screenBounds.Width}x{screenBounds.Height}, MonitorId={monitorId ?? "null"}");

            // Mostra overlay
            overlayWindow = new CalibrationOverlayWindow();
            overlayWindow.Show();
            overlayWindow.Activate();

            // Attendi render completo (Dispatcher + piccolo delay)
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            // After the Render-priority dispatcher round-trip, this 500 ms delay lets the overlay
            // show before it is captured. If the token is cancelled, the delay throws and the
            // outer catch returns a fallback profile.
            await Task.Delay(500, cancellationToken);

            // Converti in coordinate relative al monitor
            var patternBounds = overlayWindow.GetPatternBounds();
            logger.WriteLine("CalibrationService", $"Pattern bounds: ({patternBounds.Left:F1}, {patternBounds.Top:F1}, {patternBounds.Width:F1}x{patternBounds.Height:F1})");
            // CaptureRegionAsync takes a rectangle relative to the monitor and adds the monitor's
            // Left and Top back, so the pattern position is made monitor-relative here.
            var relativeBounds = new Rect(
                patternBounds.Left - screenBounds.Left,
                patternBounds.Top - screenBounds.Top,
                patternBounds.Width,
                patternBounds.Height);

            System.Drawing.Bitmap? bitmap = null;
            OcrScanResult ocrResult;
            IReadOnlyList<OcrRegion> ocrRegions;
            WordLevelSegmentResult wordSegmentResult = null;

            try
            {
                // ConfigureAwait(false) lets the rest of the method run on a thread-pool thread.
                // That is why the finally block sends the overlay close to the overlay's own
                // dispatcher.
                bitmap = await _captureService.CaptureRegionAsync(relativeBounds, cancellationToken).ConfigureAwait(false);
                logger.WriteLine("CalibrationService", $"Bitmap catturato: {bitmap.Width}x{bitmap.Height}");

            }
            catch (Exception ex)
            {
                logger.WriteLine("CalibrationService", $"ERRORE cattura: {ex.Message}");
                var fallback = CreateFallbackProfile(screenBounds, monitorId);
                logger.WriteLine("Calibration", $"fail | cattura | TextScaleRefPx={fallback.TextScaleRefPx:F2} | screenW={screenBounds.Width} | screenH={screenBounds.Height} | fallbackUsed=true");
                return fallback;
            }

            try
            {
                ocrResult = await _ocrService.RecognizeLensAsync(bitmap, 100, cancellationToken, true).ConfigureAwait(false);
                logger.WriteLine("CalibrationService", $"OCR trovato {ocrResult.Regions.Count} regioni (preprocess×{ocrResult.PreprocessScale:F4})");

            }
            catch (Exception ex)
            {
                logger.WriteLine("CalibrationService", $"ERRORE OCR: {ex.Message}");
                // This early return skips the segmentation block, whose finally would otherwise
                // dispose the bitmap, so the bitmap is disposed here.
                bitmap.Dispose();
                var fallback = CreateFallbackProfile(screenBounds, monitorId);
                logger.WriteLine("Calibration", $"fail | OCR | TextScaleRefPx={fallback.TextScaleRefPx:F2} | screenW={screenBounds.Width} | screenH={screenBounds.Height} | fallbackUsed=true");
                return fallback;
            }

            // Mappa trovati da coordinate preprocess al frame sorgente (grandezza reale del bitmap catturato)

            ocrRegions = OcrRegionCoordinateMapper.ScaleToSource(ocrResult);

            try
            {
                // Segmentation results are only written to the log, and a failure here is logged
                // without stopping calibration. The profile below is computed from ocrRegions.
                wordSegmentResult = CalibrationWordSegmenter.SegmentLineBoxesToWordBoxes(bitmap, ocrRegions, s => logger.WriteLine("CalibrationSegment", s));
                logger.WriteLine("CalibrationService", $"Segmentazione word-level: totalWordBoxes={wordSegmentResult.TotalWordBoxes} TextScaleRefPx={wordSegmentResult.TextScaleRefPx:F1} WordGapRefPx={wordSegmentResult.WordGapRefPx:F1}");

            }
            catch (Exception ex)
            {
                logger.WriteLine("CalibrationSegment", $"ERRORE segmentazione: {ex.Message}");
            }
            finally
            {
                // The bitmap is released whether or not segmentation threw, since CalculateProfile
                // and the later steps work only on region bounds.
                bitmap?.Dispose();
            }

            // Calcola profilo
            var profile = CalculateProfile(ocrRegions, screenBounds, monitorId);

            // Valida profilo
            if (profile.TextScaleRefPx < 10 || profile.TextScaleRefPx > 160)
            {
                // CalculateProfile accepts heights from 8 to 160, so a median below 10, such as 9,
                // is rejected here. A fallback returned by CalculateProfile has 18 and passes this
                // check.
                logger.WriteLine("CalibrationService", $"TextScaleRefPx fuori range ({profile.TextScaleRefPx:F2}), uso fallback");
                var fallback = CreateFallbackProfile(screenBounds, monitorId);
                logger.WriteLine("Calibration", $"fail | range | TextScaleRefPx={fallback.TextScaleRefPx:F2} | screenW={screenBounds.Width} | screenH={screenBounds.Height} | fallbackUsed=true");
                return fallback;
            }

            // Attesa minima 1.5 secondi totali
            var elapsed = 500; // circa già passati
            // elapsed is the constant 500, so remainingDelay is always 1000 ms. Together with the
            // earlier 500 ms delay, the overlay stays up for at least 1.5 s.
            var remainingDelay = Math.Max(0, 1500 - elapsed);
            if (remainingDelay > 0)
            {
                await Task.Delay(remainingDelay, cancellationToken);
            }

            logger.WriteLine("CalibrationService", $"Calibrazione completata: TextScaleRefPx={profile.TextScaleRefPx:F2}, WordGapRefPx={profile.WordGapRefPx:F2}");
            logger.WriteLine("Calibration", $"ok | TextScaleRefPx={profile.TextScaleRefPx:F2} | WordGapRefPx={profile.WordGapRefPx:F2} | screenW={screenBounds.Width} | screenH={screenBounds.Height} | fallbackUsed={profile.FallbackUsed}");
            return profile;
        }
        catch (Exception ex)
        {
            // This catch also handles the OperationCanceledException thrown by a cancelled
            // Task.Delay, so a cancelled calibration returns a fallback instead of throwing.
            // Bounds and monitor id are read again because the try block's locals are out of scope
            // here.
            logger.WriteLine("CalibrationService", $"ERRORE durante calibrazione: {ex.Message}");
            var screenBounds = _screenBoundsProvider.GetBounds();
            var monitorId = _screenBoundsProvider.GetMonitorId();
            var fallback = CreateFallbackProfile(screenBounds, monitorId);
            logger.WriteLine("Calibration", $"fail | fallback | TextScaleRefPx={fallback.TextScaleRefPx:F2} | screenW={screenBounds.Width} | screenH={screenBounds.Height} | fallbackUsed=true");
            return fallback;
        }
        finally
        {
            // Chiudi overlay sul thread UI
            if (overlayWindow != null)
            {
                var win = overlayWindow;
                // CheckAccess is true only on the overlay's UI thread. On any other thread, Invoke
                // runs Close on that thread and blocks until it finishes.
                if (win.Dispatcher.CheckAccess())
                {
                    win.Close();
                }
                else
                {
                    win.Dispatcher.Invoke(() => win.Close());
                }
            }
        }
    }

    private CalibrationProfile CalculateProfile(IReadOnlyList<OcrRegion> regions, Rectangle screenBounds, string monitorId)
    {
        var logger = FileLogger.Instance;

        // Filtra regioni valide

        var validRegions = regions.Where(r =>
            r.Bounds.Height >= 8 && r.Bounds.Height <= 160 &&
            !string.IsNullOrWhiteSpace(r.Text)).ToList();
        logger.WriteLine("CalibrationService", $"Regioni valide per calcolo: {validRegions.Count}/{regions.Count}");

        // When fewer than 8 regions have a height of 8 to 160 px and non-blank text, the result is
        // the fallback profile.
        if (validRegions.Count < 8)
        {
            logger.WriteLine("CalibrationService", $"Troppe poche regioni valide ({validRegions.Count}), uso fallback");
            return CreateFallbackProfile(screenBounds, monitorId);
        }

        // TextScaleRefPx = mediana altezza bounds

        var heights = validRegions.Select(r => r.Bounds.Height).OrderBy(h => h).ToList();
        double textScaleRefPx;
        if (heights.Count >= 3)
        {
            // Example with 8 sorted heights [10,12,12,14,14,16,18,20]: mid is 4, so the result is
            // (14+14)/2 = 14. With 9 heights, the single middle element heights[4] is used.
            var mid = heights.Count / 2;
            textScaleRefPx = heights.Count % 2 == 0 ? (heights[mid - 1] + heights[mid]) / 2.0 : heights[mid];
        }
        else
        {
            textScaleRefPx = heights.Average();
        }

        // WordGapRefPx = mediana gap orizzontale tra parole adiacenti della stessa riga

        var gaps = new List<double>();
        // Only neighbours in this Top-then-Left order are paired, so each region is compared with
        // at most one successor.
        var sortedRegions = validRegions.OrderBy(r => r.Bounds.Top).ThenBy(r => r.Bounds.Left).ToList();

        for (int i = 0; i < sortedRegions.Count - 1; i++)
        {
            var current = sortedRegions[i];
            var next = sortedRegions[i + 1];

            // Verifica se sono sulla stessa riga (differenza verticale < textScaleRefPx * 0.5)
            var currentCenterY = current.Bounds.Top + current.Bounds.Height / 2;
            var nextCenterY = next.Bounds.Top + next.Bounds.Height / 2;

            if (Math.Abs(currentCenterY - nextCenterY) <= textScaleRefPx * 0.5)
            {
                // Calcola gap orizzontale
                var gap = next.Bounds.Left - current.Bounds.Right;
                // Example: a current Right of 120 and a next Left of 131 give a gap of 11, which
                // is recorded. A next Left of 118 gives -2, which is skipped, as is any gap of 200
                // or more.
                if (gap > 0 && gap < 200) // Ragionevole
                {
                    gaps.Add(gap);
                }
            }
        }

        double wordGapRefPx;
        // Three or more gaps use the median and one or two use their mean. With no gaps, the value
        // falls back to 0.6 times the text height, e.g. 10.8 for 18.
        if (gaps.Count >= 3)
        {
            // Usa mediana per robustezza
            var sortedGaps = gaps.OrderBy(g => g).ToList();
            var mid = sortedGaps.Count / 2;
            wordGapRefPx = sortedGaps.Count % 2 == 0 ? (sortedGaps[mid - 1] + sortedGaps[mid]) / 2.0 : sortedGaps[mid];
        }
        else if (gaps.Count > 0)
        {
            wordGapRefPx = gaps.Average();
        }
        else
        {
            wordGapRefPx = textScaleRefPx * 0.6;
            logger.WriteLine("CalibrationService", $"Nessun gap trovato, uso fallback: WordGapRefPx={wordGapRefPx:F2}");
        }

        return new CalibrationProfile
        {
            CreatedAtUtc = DateTime.UtcNow,
            ScreenWidth = screenBounds.Width,
            ScreenHeight = screenBounds.Height,
            MonitorId = monitorId,
            TextScaleRefPx = textScaleRefPx,
            WordGapRefPx = wordGapRefPx,
            FallbackUsed = false
        };
    }

    /// <summary>
    /// FallbackUsed = true separates these fixed values from a measured profile, which
    /// CalculateProfile marks false. The real screen size and monitor id are still stored, so
    /// MatchesCurrentScreen can compare them.
    /// </summary>
    private CalibrationProfile CreateFallbackProfile(Rectangle screenBounds, string monitorId)
    {
        var logger = FileLogger.Instance;
        logger.WriteLine("CalibrationService", "Creazione profilo fallback (TextScaleRefPx=18, WordGapRefPx=11)");
        logger.WriteLine("Calibration", "fallback | TextScaleRefPx=18.00 | WordGapRefPx=11.00 | fallbackUsed=true");

        return new CalibrationProfile
        {
            CreatedAtUtc = DateTime.UtcNow,
            ScreenWidth = screenBounds.Width,
            ScreenHeight = screenBounds.Height,
            MonitorId = monitorId,
            TextScaleRefPx = 18.0,
            WordGapRefPx = 11.0,
            FallbackUsed = true
        };
    }
}
