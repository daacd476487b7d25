/*
 * Runs text recognition on bitmaps through a RapidOCRSharp engine that is loaded from two ONNX
 * model files, and exposes a subtitle path and a lens path that share one pipeline. Each call
 * converts the bitmap to a 3-channel BGR Mat and rescales it by a factor from OcrPreprocessScale.
 * It then runs the engine under a one-slot semaphore and pairs the detected boxes with the
 * recognized labels as OcrRegion values in scaled-image coordinates. The subtitle path filters by
 * text, confidence, size in original pixels and length, while the lens path keeps the most
 * confident non-empty regions. If construction fails, both paths return an empty result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Logging;
using RapidOCRSharpOnnx;
using RapidOCRSharpOnnx.Configurations;
using RapidOCRSharpOnnx.Inference.PPOCR_Det.Models;
using RapidOCRSharpOnnx.Models;
using RapidOCRSharpOnnx.Providers;
using RapidOCRSharpOnnx.Utils;

namespace Solraro.App.Services.Ocr
{
    /// <summary>
    /// Servizio OCR basato su PP-OCRv6 tiny con backend ONNX CPU (RapidOCRSharp).
    /// </summary>
    public sealed class RapidOcrService : IOcrService, IDisposable
    {
        private const string DetModelFileName = "PP-OCRv6_tiny_det.onnx";
        private const string RecModelFileName = "PP-OCRv6_tiny_rec.onnx";
        private const string ModelsSubfolder = "Models";
        /// <summary>
        /// When set to a non-blank value, this environment variable replaces the default Models
        /// folder next to the executable (see ResolveModelsDirectory).
        /// </summary>
        private const string ModelsDirEnvVar = "SOLRARO_OCR_MODELS_DIR";
        private const bool EnableSubtitleAntiGhostFilters = true;
        /// <summary>
        /// The minimum width and height are compared against box sizes divided by the preprocess
        /// scale, so they are in original ROI pixels, not in resized-image pixels.
        /// </summary>
        private const int SubtitleMinBoxWidth = 12;
        private const int SubtitleMinBoxHeight = 10;
        /// <summary>
        /// Counted after trimming, so a single character with surrounding spaces is still rejected.
        /// </summary>
        private const int SubtitleMinTextLength = 2;

        /// <summary>
        /// Stays null when construction fails; every public entry point checks this before doing
        /// any work.
        /// </summary>
        private readonly RapidOCRSharp _engine;
        private readonly bool _initializationFailed;
        private readonly string _modelsDirectory;
        private readonly AppConfigurationService _configService;
        /// <summary>
        /// Used as a 0/1 flag through Interlocked.Exchange, so only the first pipeline run ever
        /// logs the Mat diagnostic.
        /// </summary>
        private int _firstMatDiagnosticLogged;

        // Protegge _engine.RecognizeText da chiamate concorrenti.
        // Chiamare l'engine da più thread simultaneamente può causare race condition.
        // Tutte le invocazioni passano attraverso RunOcrPipeline e quindi acquisiscono
        // questo gate. Subtitle e Lens sono PIPELINE INDIPENDENTI che possono girare in
        // parallelo dai loro rispettivi background thread; il gate serializza solo l'uso
        // del modello ONNX.
        private readonly SemaphoreSlim _ocrRunGate = new SemaphoreSlim(1, 1);

        /// <param name="configService">
        /// Servizio di configurazione, consultato per <see cref="AppConfigurationService.SubtitleMinConfidence"/>
        /// e <see cref="AppConfigurationService.SubtitleMaxRegions"/>. Opzionale solo per retro-compat:
        /// se null usa default hardcoded (0.5 e <c>SubtitleMinBoxWidth</c>).
        /// </param>
        public RapidOcrService(AppConfigurationService configService = null)
        {
            // The config service may be null; the recognition paths read it with ?. and fall back
            // to defaults.
            _configService = configService;
            _modelsDirectory = ResolveModelsDirectory();
            var detModelPath = Path.Combine(_modelsDirectory, DetModelFileName);
            var recModelPath = Path.Combine(_modelsDirectory, RecModelFileName);

            var logger = FileLogger.Instance;

            try
            {
                // A missing model file is turned into an exception on purpose, so it lands in the
                // same catch as engine load failures and leaves the service in the empty-result
                // state instead of failing the caller.
                if (!File.Exists(detModelPath))
                {
                    throw new FileNotFoundException($"Modello detection mancante: {detModelPath}");
                }

                if (!File.Exists(recModelPath))
                {
                    throw new FileNotFoundException($"Modello recognition mancante: {recModelPath}");
                }

                // DictPath = null: viene usato il dizionario incorporato nella libreria.
                var config = new OcrConfig(
                    detModelPath:    detModelPath,
                    recModelPath:    recModelPath,
                    langRec:         LangRec.Blend,
                    ocrVersion:      OCRVersion.PPOCRV6,
                    dictPathUser:    null);

                // Only the CPU execution provider is used; no classifier model is passed, which
                // matches cls=off in the log line below.
                _engine = new RapidOCRSharp(new ExecutionProviderCPU(config));
                logger.WriteLine(
                    "RapidOcrService",
                    $"Init OK: PP-OCRv6 tiny (cls=off, dict=embedded ppocrv6_tiny, modelsDir={_modelsDirectory}). OCR operativo.");
            }
            catch (Exception ex)
            {
                // Engine resta null: i metodi di riconoscimento restituiscono un risultato vuoto.
                _initializationFailed = true;
                // Construction does not rethrow: callers get a usable instance whose recognize
                // methods return no regions.
                logger.WriteLine("RapidOcrService", "Inizializzazione RapidOCR (PP-OCRv6 tiny) fallita:");
                logger.WriteLine("RapidOcrService", ex.ToString());
            }
        }

        /// <summary>
        /// Returns filtered subtitle regions with bounds still in resized-image coordinates; the
        /// returned preprocessScale lets callers map them back by dividing.
        /// </summary>
        public async Task<OcrScanResult> RecognizeSubtitleAsync(Bitmap bitmap, CancellationToken cancellationToken)
        {
            if (_initializationFailed || _engine is null)
            {
                // The fallback result carries the default scale factor, so callers that divide
                // bounds by the scale never see zero.
                return new OcrScanResult(Array.Empty<OcrRegion>(), OcrPreprocessScale.DefaultFactor);
            }

            // Task.Run keeps the synchronous engine call off the caller's thread; if the token is
            // already cancelled, the task is cancelled without running the lambda.
            return await Task.Run<OcrScanResult>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var (raw, preprocessScale) = RunOcrPipeline(bitmap, recordLensProfiler: false, cancellationToken);
                var logger = FileLogger.Instance;
                logger.WriteLine("SubtitleOcr", $"raw blocks: {raw.Count}");
                for (int i = 0; i < raw.Count; i++)
                {
                    var r = raw[i];
                    logger.WriteLine("SubtitleOcr", $"raw {i + 1}: \"{r.Text}\" conf={r.Confidence:F3} " +
                        $"bounds=({r.Bounds.Left:F1},{r.Bounds.Top:F1},{r.Bounds.Width:F1}x{r.Bounds.Height:F1})");
                }

                // Threshold di confidenza e max region leggono da AppConfigurationService
                // (con fallback a default hardcoded se null: 0.5 e SubtitleMinBoxWidth=12).
                double subtitleMinConfidence = _configService?.SubtitleMinConfidence ?? 0.5;
                int subtitleMaxRegions       = _configService?.SubtitleMaxRegions       ?? SubtitleMinBoxWidth;

                // Diagnostica: log di TUTTI i blocchi OCR (passano o no i filtri)
                // per identificare i sottoinsiemi ghost. Attiva solo con
                // SubtitleDiagnostics.IsEnabled = true.
                if (SubtitleDiagnostics.IsEnabled)
                {
                    var sb = new System.Text.StringBuilder();
                    sb.Append($"  OCR raw: {raw.Count} blocchi\n");
                    // Sorting top-to-bottom and then left-to-right makes the diagnostic dump read
                    // in screen order, unlike the confidence order used for the real result.
                    foreach (var region in raw.OrderBy(r => r.Bounds.Top).ThenBy(r => r.Bounds.Left))
                    {
                        // Dividing by the scale converts to original pixels: with scale 1.5, a
                        // 15px-wide resized box becomes 10px and is reported as failing the 12px
                        // width check.
                        int w  = (int)Math.Round(region.Bounds.Width  / preprocessScale);
                        int h  = (int)Math.Round(region.Bounds.Height / preprocessScale);
                        string pass;
                        // These checks follow the same order as the real filter below, so each
                        // block is tagged with the first rule it fails.
                        if (string.IsNullOrWhiteSpace(region.Text))     pass = "✗ vuoto";
                        else if (region.Confidence < subtitleMinConfidence) pass = $"✗ conf {region.Confidence:F3}<{subtitleMinConfidence:F2}";
                        else if (w < SubtitleMinBoxWidth)           pass = $"✗ W {w}px<{SubtitleMinBoxWidth}";
                        else if (h < SubtitleMinBoxHeight)          pass = $"✗ H {h}px<{SubtitleMinBoxHeight}";
                        else if (region.Text.Trim().Length < SubtitleMinTextLength) pass = $"✗ len<{SubtitleMinTextLength}";
                        else pass = "✓ PASSA";

                        string showText = region.Text.Replace("\r", "").Replace("\n", "↵");
                        // Long texts are cut to 42 characters plus "..." so the padded columns
                        // stay readable.
                        if (showText.Length > 45) showText = showText.Substring(0, 42) + "...";
                        sb.Append($"    conf={region.Confidence:F3} W={w,4}  {pass,-24}  \"{showText}\"\n");
                    }
                    SubtitleDiagnostics.Write(sb.ToString());
                }

                // The filter runs in a fixed order: drop blank text, then low confidence, then
                // small boxes, then short text; after that it sorts by confidence descending and
                // keeps at most subtitleMaxRegions.
                var filtered = raw
                    .Where(r => !string.IsNullOrWhiteSpace(r.Text))
                    .Where(r => subtitleMinConfidence <= 0.0 || r.Confidence >= subtitleMinConfidence)
                    .Where(r =>
                    {
                        // Both sides must reach their minimum in original pixels; a box 30 wide
                        // and 9 high is dropped for height alone.
                        double boxW = r.Bounds.Width / preprocessScale;
                        double boxH = r.Bounds.Height / preprocessScale;
                        return boxW >= SubtitleMinBoxWidth && boxH >= SubtitleMinBoxHeight;
                    })
                    .Where(r => r.Text.Trim().Length >= SubtitleMinTextLength)
                    .OrderByDescending(r => r.Confidence)
                    .Take(subtitleMaxRegions)
                    .ToList();

                logger.WriteLine("SubtitleOcr", $"filtered blocks: {filtered.Count}");

                return new OcrScanResult(filtered, preprocessScale);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the subtitle path, this path applies no confidence, size or length rule: it only
        /// removes blank text and cuts the list to maxRegions after sorting by confidence.
        /// </summary>
        public async Task<OcrScanResult> RecognizeLensAsync(
            Bitmap bitmap,
            int maxRegions,
            CancellationToken cancellationToken,
            bool highQuality = true)
        {
            if (_initializationFailed || _engine is null)
            {
                return new OcrScanResult(Array.Empty<OcrRegion>(), OcrPreprocessScale.DefaultFactor);
            }

            return await Task.Run<OcrScanResult>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                var (raw, preprocessScale) = RunOcrPipeline(bitmap, recordLensProfiler: true, cancellationToken);
                var logger = FileLogger.Instance;
                
                if (OcrDiscardDebugLogging.IsEnabled)
                {
                    logger.WriteLine(
                        "RapidOcrService",
                        $"[OcrDiscardDebug] lens_scan rapid_regions={raw.Count} maxRegions={maxRegions}");
                }
                
                // The whole sorted list is kept here, because both the debug log and the profiler
                // need the candidates beyond the budget.
                var selected = raw
                    .Where(r => !string.IsNullOrWhiteSpace(r.Text))
                    .OrderByDescending(r => r.Confidence)
                    .ToList();

                if (OcrDiscardDebugLogging.IsEnabled)
                {
                    for (var i = 0; i < selected.Count; i++)
                    {
                        var r = selected[i];
                        // KEEP and DROP follow the same index cut as the Take below, so the log
                        // matches the returned regions.
                        var kept = i < maxRegions;
                        var tag = kept ? "KEEP" : "DROP";
                        var why = kept ? "into_pipeline" : "beyond_maxRegions_order";
                        logger.WriteLine(
                            "RapidOcrService",
                            $"[OcrDiscardDebug] lens_raw {tag} reason={why} sort={i} " +
                            $"text=\"{LensLogOneLine(r.Text)}\" conf={r.Confidence:F3} bboxH={r.Bounds.Height:F1}");
                    }
                }

                // Più candidati del budget OCR (prima del Take): diagnostica AllOcrCandidates
                LensPipelineProfiler.RecordAllOcrCandidates(selected, maxRegions);

                // If maxRegions is zero or negative, Take yields an empty list.
                return new OcrScanResult(selected.Take(maxRegions).ToList(), preprocessScale);
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// This is shared by both public paths; the recordLensProfiler flag only decides whether
        /// timings go to LensPipelineProfiler and which pipeline name the first-Mat diagnostic
        /// shows.
        /// </summary>
        private (List<OcrRegion> regions, double preprocessScale) RunOcrPipeline(
            Bitmap bitmap,
            bool recordLensProfiler,
            CancellationToken cancellationToken)
        {
            var preprocessSw = Stopwatch.StartNew();
            var (mat, scale) = PreprocessForOcr(bitmap);
            // The resized Mat belongs to this method and is disposed when it returns, after the
            // engine has read it.
            using var ownedMat = mat;
            preprocessSw.Stop();
            if (recordLensProfiler)
            {
                LensPipelineProfiler.RecordPreprocessMs(preprocessSw.ElapsedMilliseconds);
            }

            TryLogFirstMatDiagnostic(ownedMat, recordLensProfiler ? "RecognizeLensAsync" : "RecognizeSubtitleAsync");

            cancellationToken.ThrowIfCancellationRequested();

            // Preprocessing happens before the gate, so concurrent callers can resize in parallel
            // and wait only for the engine; a cancellation while waiting throws before the gate is
            // taken, so no Release happens.
            _ocrRunGate.Wait(cancellationToken);
            try
            {
                var ocrSw = Stopwatch.StartNew();
                var result = _engine.RecognizeText(ownedMat);
                ocrSw.Stop();
                if (recordLensProfiler)
                {
                    LensPipelineProfiler.RecordOcrMs(ocrSw.ElapsedMilliseconds);
                }

                // Checked after recognition, so a cancellation that arrives during a long engine
                // call discards the finished result instead of returning it.
                cancellationToken.ThrowIfCancellationRequested();

                return (MapOcrResult(result), scale);
            }
            finally
            {
                _ocrRunGate.Release();
            }
        }

        private static List<OcrRegion> MapOcrResult(OcrResult result)
        {
            // Detection boxes and recognition entries are paired by index; a missing side or an
            // empty box list gives an empty region list.
            var boxes = result.DetResult?.Data?.DetItems;
            var recognitions = result.RecResult?.Data;

            if (boxes is null || recognitions is null || boxes.Length == 0)
            {
                return [];
            }

            // When the two arrays differ in length, the extra entries of the longer one are
            // ignored.
            var count = Math.Min(boxes.Length, recognitions.Length);
            var regions = new List<OcrRegion>(count);

            for (var i = 0; i < count; i++)
            {
                var text = recognitions[i].Label;
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                var bounds = ToWinRect(boxes[i].Box);
                // Text is trimmed here, so downstream length checks and Trim calls see
                // already-trimmed labels; bounds stay in resized-image space.
                regions.Add(new OcrRegion(text.Trim(), bounds, recognitions[i].Score));
            }

            return regions;
        }

        private static System.Windows.Rect ToWinRect(Point2f[] box)
        {
            // A box with fewer than four corners has no usable region and maps to Rect.Empty.
            if (box is null || box.Length < 4)
            {
                return System.Windows.Rect.Empty;
            }

            var points = new OpenCvSharp.Point[box.Length];
            for (var i = 0; i < box.Length; i++)
            {
                points[i] = new OpenCvSharp.Point((int)Math.Round(box[i].X), (int)Math.Round(box[i].Y));
            }

            // The detector corners can form a rotated quadrilateral; BoundingRect reduces them to
            // the axis-aligned rectangle that encloses the rounded points.
            var r = Cv2.BoundingRect(points);
            return new System.Windows.Rect(r.X, r.Y, r.Width, r.Height);
        }

        private static (Mat mat, double scale) PreprocessForOcr(Bitmap bitmap)
        {
            // Converte in BGR senza altro preprocessing (no grayscale, no Otsu, no autocrop):
            // manteniamo il colore originale così l'OCR ha le connessioni native.
            using var src = bitmap.ToMat();
            Mat working;

            // Every branch leaves the image in a new Mat with three BGR channels; any other
            // channel count is rejected with NotSupportedException, which escapes through
            // RunOcrPipeline to the caller.
            if (src.Channels() == 4)
            {
                working = new Mat();
                Cv2.CvtColor(src, working, ColorConversionCodes.BGRA2BGR);
            }
            else if (src.Channels() == 3)
            {
                // Cloned rather than reused because src is disposed by its using declaration when
                // the method returns.
                working = src.Clone();
            }
            else if (src.Channels() == 1)
            {
                working = new Mat();
                Cv2.CvtColor(src, working, ColorConversionCodes.GRAY2BGR);
            }
            else
            {
                throw new NotSupportedException($"Formato bitmap non supportato: {src.Channels()} canali.");
            }

            // Lato corto fisso (fino a clamp lungo). Lo scale cresce o cala in base alla dimensione della ROI.
            var plan = OcrPreprocessScale.Compute(bitmap.Width, bitmap.Height);
            var scale = plan.Factor;
            LogPreprocessScale(bitmap.Width, bitmap.Height, plan);

            var resized = new Mat();
            // An empty destination size tells OpenCV to use the fx and fy factors, so both axes
            // get the same scale.
            Cv2.Resize(working, resized, new OpenCvSharp.Size(), scale, scale, InterpolationFlags.Lanczos4);
            // Only the intermediate Mat is released here; the resized Mat passes to the caller,
            // which owns it.
            working.Dispose();

            return (resized, scale);
        }

        private static void LogPreprocessScale(int roiWidth, int roiHeight, OcrPreprocessScale.ScaleResult scaleResult)
        {
            // Each clamp case is mapped to a short log label, and any case without a label is
            // logged by its enum name.
            string decision = scaleResult.Case switch
            {
                OcrPreprocessScale.ClampCase.Normal => "normale_1.5",
                OcrPreprocessScale.ClampCase.Floor => "pavimento",
                OcrPreprocessScale.ClampCase.Ceiling => "soffitto",
                OcrPreprocessScale.ClampCase.Conflict => "conflitto_pavimento_prioritario",
                _ => scaleResult.Case.ToString()
            };

            string logLine =
                $"OCR preprocess ROI={roiWidth}x{roiHeight} factor={scaleResult.Factor:F4} " +
                $"short={scaleResult.ResultShortSide:F1} long={scaleResult.ResultLongSide:F1} caso={decision}";
            FileLogger.Instance.WriteLine("RapidOcrService", logLine);

            // The conflict case gets an extra line because the long side is left above
            // SafeMaxLongSide.
            if (scaleResult.Case == OcrPreprocessScale.ClampCase.Conflict)
            {
                FileLogger.Instance.WriteLine(
                    "RapidOcrService",
                    $"OCR preprocess CONFLITTO: pavimento applicato (short→{scaleResult.ResultShortSide:F0}px), " +
                    $"lato lungo {scaleResult.ResultLongSide:F0}px > {OcrPreprocessScale.SafeMaxLongSide} — " +
                    "detection farà downscale lieve sul lato lungo.");
            }
        }

        private static string ResolveModelsDirectory()
        {
            var fromEnv = Environment.GetEnvironmentVariable(ModelsDirEnvVar);
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                // A relative value is resolved against the process's current directory, not the
                // executable's folder.
                return Path.GetFullPath(fromEnv.Trim());
            }

            // Without the environment variable, the models are expected in a Models folder under
            // the application base directory.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ModelsSubfolder);
        }

        private void TryLogFirstMatDiagnostic(Mat mat, string pipeline)
        {
            // Exchange sets the flag and returns the old value in one atomic step, so among
            // concurrent first calls exactly one sees 0 and logs.
            if (Interlocked.Exchange(ref _firstMatDiagnosticLogged, 1) != 0)
            {
                return;
            }

            FileLogger.Instance.WriteLine(
                "RapidOcrService",
                $"Diagnostica Mat (prima invocazione): [{pipeline}] Empty={mat.Empty()}, Size={mat.Width}x{mat.Height}, Channels={mat.Channels()}, Depth={mat.Depth()}, Type={mat.Type()}. " +
                "RapidOCR atteso: BGR 3 canali dopo PreprocessForOcr (resize Lanczos adattivo, no grayscale).");
        }

        /// <summary>
        /// CR and LF are each replaced by a space, so a CRLF pair becomes two spaces; null becomes
        /// an empty string.
        /// </summary>
        private static string LensLogOneLine(string? text)
            => (text ?? string.Empty).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);

        /// <summary>
        /// The engine may be null after a failed construction, hence the null-conditional call.
        /// </summary>
        public void Dispose()
        {
            _engine?.Dispose();
            _ocrRunGate.Dispose();
        }
    }

    /// <summary>
    /// Logger dedicato della subtitle ocr per diagnostica anti-ghost: scrive su file separato
    /// dal FileLogger principale per non inquinare il log generale, e ha un flag IsEnabled
    /// che ne controlla l'attivazione.
    /// </summary>
    internal static class SubtitleDiagnostics
    {
        /// <summary>
        /// The log file sits in a Solraro folder under the user's roaming ApplicationData
        /// directory.
        /// </summary>
        private static readonly string _logPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Solraro", "subtitle_diag.txt");

        /// <summary>
        /// Off by default; both write methods return at once while it is false.
        /// </summary>
        internal static bool IsEnabled { get; set; }
        internal static string LogPath => _logPath;

        /// <summary>
        /// WriteLine adds a millisecond timestamp and a newline, while Write appends the text as
        /// given, which is how the multi-line subtitle dump is written.
        /// </summary>
        internal static void WriteLine(string line)
        {
            if (!IsEnabled) return;
            TryAppend($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}\n");
        }

        internal static void Write(string text)
        {
            if (!IsEnabled) return;
            TryAppend(text);
        }

        /// <summary>
        /// The folder is created on demand, and any IO error is swallowed so diagnostics can never
        /// break the OCR call that produced them.
        /// </summary>
        private static void TryAppend(string text)
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(_logPath)!;
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(_logPath, text);
            }
            catch { /* errori di scrittura ignorati */ }
        }
    }
}
