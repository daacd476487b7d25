/*
 * Runs one lens OCR pass over the part of the screen under the lens and returns the recognised
 * boxes, numbered and in screen coordinates, for debug display. It first takes over the shared
 * lens OCR abort source, then waits for the cursor to settle when the horizontal lens is active.
 * It prepares the overlay, captures the full screen and restores the overlay before it handles any
 * capture error. The capture is then cropped to the lens area and recognised, and each box is
 * shifted back by the area's origin and logged. Cancellation or any failure ends with an empty box
 * list paired with whatever lens area was computed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Solraro.App.Services.Capture;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Translation;
using Solraro.App.Services.Logging;
using DrawingBitmap = System.Drawing.Bitmap;
using WpfRect = System.Windows.Rect;

namespace Solraro.App.Services.Overlay;

public sealed partial class FullScreenLensService : IDisposable
{
    private sealed record TranslationResult(
        IReadOnlyList<TranslatedRegion> Regions,
        int HttpRequests,
        long TranslationMs,
        long PrepareTextMs,
        long TranslateCallMs,
        long PostprocessMs,
        long RenderMs);

    private sealed class RowInfo
    {
        public RowInfo(string text, double top, double bottom, double medianHeight)
        {
            // A null text becomes empty, so Text is never null.
            Text = text ?? string.Empty;
            Top = top;
            Bottom = bottom;
            MedianHeight = medianHeight;
        }

        public string Text { get; }

        public double Top { get; }

        public double Bottom { get; }

        public double MedianHeight { get; }
    }

    public async Task<DebugOcrBoxesScanResult> RunDebugOcrBoxesOneShotAsync(CancellationToken cancellationToken)
    {
        var fileLogger = FileLogger.Instance;
        // Starts as an empty rect so the catch handlers can return it even when the failure
        // happens before the lens area is computed.
        WpfRect effectiveRoi = default;

        CancellationToken ocrAbort;
        // Cancelling and replacing the shared abort source under the lock means a newer lens OCR
        // run aborts this one, and this run aborts any run still in flight. The token is read
        // under the lock too, since a newer run disposes the source once it is replaced.
        lock (_lensOcrAbortLock)
        {
            _lensOcrAbortCts?.Cancel();
            _lensOcrAbortCts?.Dispose();
            _lensOcrAbortCts = new CancellationTokenSource();
            ocrAbort = _lensOcrAbortCts.Token;
        }

        // The linked token fires when either the caller cancels or a newer lens OCR run replaces
        // the abort source.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, ocrAbort);
        try
        {
            var ct = linked.Token;
            if (_useHorizontalLens)
            {
                await WaitForCursorStillBeforeLensOcrAsync(ct).ConfigureAwait(false);
            }

            effectiveRoi = GetEffectiveLensRoi();
            int lensMax = _configService.LensOcrMaxRegions;

            await PrepareOverlayForLensCaptureAsync().ConfigureAwait(false);

            // The capture error is held instead of thrown so the overlay restore below runs in
            // every case before it propagates.
            object? pendingCaptureException = null;
            DrawingBitmap? fsBitmap = null;
            try
            {
                fsBitmap = await _captureService.CaptureFullscreenAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                pendingCaptureException = ex;
            }

            // Sempre dopo cattura (o errore): stesso contratto del flusso lente commerciale.
            await RestoreOverlayAfterLensCaptureAsync().ConfigureAwait(false);

            if (pendingCaptureException is not null)
            {
                // ExceptionDispatchInfo rethrows the held exception with its original stack trace.
                if (pendingCaptureException is Exception rethrow)
                    ExceptionDispatchInfo.Capture(rethrow).Throw();

                throw (Exception)pendingCaptureException;
            }

            using (fsBitmap)
            {
                DrawingBitmap? fsForOcr = null;
                try
                {
                    // The capture is cut to the lens area. The cropped bitmap is disposed in the
                    // finally below, and the full-screen bitmap by the enclosing using.
                    fsForOcr = CropBitmapToRoi(fsBitmap, effectiveRoi, _screenBoundsProvider.GetBounds());
                    var rawOcr = await _ocrService.RecognizeLensAsync(fsForOcr, lensMax, ct, true).ConfigureAwait(false);
                    var regionsScaled = OcrRegionCoordinateMapper.ScaleToSource(rawOcr);
                    var infos = new List<DebugOcrBoxInfo>();
                    for (int i = 0; i < regionsScaled.Count; i++)
                    {
                        var r = regionsScaled[i];
                        // Box coordinates are relative to the crop, so the lens area's origin is
                        // added. For example, with the area at (400, 300) and a box at left 12,
                        // top 5, the screen box starts at (412, 305).
                        var left = effectiveRoi.Left + r.Bounds.Left;
                        var top = effectiveRoi.Top + r.Bounds.Top;
                        var bounds = new WpfRect(left, top, r.Bounds.Width, r.Bounds.Height);
                        // Box numbers are 1-based and match the numbers written to the log.
                        infos.Add(new DebugOcrBoxInfo(
                            bounds,
                            i + 1,
                            r.Text ?? string.Empty,
                            r.Confidence,
                            ShowIndexLabel: true,
                            IsRadarPassPreview: false));
                        // The log records the crop-relative bounds, before the lens area's offset
                        // is added.
                        fileLogger.WriteLine("DebugOcrBoxes",
                            $"box {i + 1}: text='{r.Text}' left={r.Bounds.Left:F1} top={r.Bounds.Top:F1} right={r.Bounds.Right:F1} bottom={r.Bounds.Bottom:F1} score={r.Confidence:F3}");
                    }

                    fileLogger.WriteLine("FullScreenLensService",
                        $"Debug OCR boxes: {infos.Count} bbox su tutto schermo (area lente)");

                    return new DebugOcrBoxesScanResult(infos, effectiveRoi);
                }
                finally
                {
                    fsForOcr?.Dispose();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including a newer run superseding this one, returns an empty result
            // instead of propagating.
            return new DebugOcrBoxesScanResult(Array.Empty<DebugOcrBoxInfo>(), effectiveRoi);
        }
        catch (Exception ex)
        {
            // Every other failure is logged by message only and also returns an empty result.
            fileLogger.WriteLine("FullScreenLensService", $"RunDebugOcrBoxesOneShotAsync: {ex.Message}");
            return new DebugOcrBoxesScanResult(Array.Empty<DebugOcrBoxInfo>(), effectiveRoi);
        }
    }
}
