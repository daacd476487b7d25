/*
 * Splits OCR text-line boxes into word boxes by vertical projection. Each line that is large
 * enough is cropped, padded and clamped, from one Mat built from the bitmap. SegmentOneLine
 * binarizes the crop, counts text pixels per column and cuts at wide low-ink column runs. Boxes
 * return in full-image pixels with the crop's top and height. Over all boxes, the median height
 * and the median same-line gap are then derived as reference scales.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Solraro.App.Services.Ocr;
using Rect = System.Windows.Rect;

namespace Solraro.App.Services.Calibration;

/// <summary>
/// Wort-Segmentierung pro Zeile (OpenCV Vertical Projection).
/// Zeilen-OCR hat Words-Property nicht immer zuverlässig – daher separate WordBox-Erzeugung.
/// 100 % lokal, keine WinForms-Abhängigkeiten.
/// </summary>
public static class CalibrationWordSegmenter
{
    /// <summary>
    /// Margin added on every side of a line box so glyph edges just outside the OCR bounds land in
    /// the crop.
    /// </summary>
    private const int PaddingPx = 6;
    private const int MinLineHeight = 12;
    private const int MinLineWidth = 80;
    private const double OtsuFallbackThreshold = 200;
    /// <summary>
    /// Columns at or below max(ValleyMinAbsolute, peak × ratio) count as gap; e.g. peak 30 gives
    /// 2.4, while peak 10 gives 0.8, raised to 2.
    /// </summary>
    private const double ValleyPeakRatio = 0.08;
    private const int ValleyMinAbsolute = 2;
    /// <summary>
    /// Valley runs narrower than this are ignored, so short dips between strokes of one word do not
    /// split it.
    /// </summary>
    private const int MinValleyRunWidth = 3;
    private const int MinSegmentWidth = 8;
    /// <summary>
    /// Neighbouring segments separated by exactly MicroValleyRunWidth columns are joined when
    /// either is narrower than this.
    /// </summary>
    private const int MicroSegmentMergeWidth = 12;
    private const int MicroValleyRunWidth = 3;
    private const int SmoothWindow = 5;

    /// <summary>
    /// Segmentiert pro Zeile in Wortboxen. Überspringt zu kleine Zeilen.
    /// Returns WordBoxes mit WordWidth>0, WordHeight>0.
    /// </summary>
    public static WordLevelSegmentResult SegmentLineBoxesToWordBoxes(
        System.Drawing.Bitmap image,
        IReadOnlyList<OcrRegion> lineBoxes,
        Action<string>? debugLog = null)
    {
        if (image == null || lineBoxes == null || lineBoxes.Count == 0)
        {
            debugLog?.Invoke("[CalibrationSegment] No image or lineBoxes");
            return new WordLevelSegmentResult(Array.Empty<Rect>(), 0, 0, Array.Empty<string>());
        }

        // Converted once; each line's crop is a view into this Mat's data.
        using var mat = BitmapConverter.ToMat(image);
        int imgW = mat.Width;
        int imgH = mat.Height;

        var wordBoxes = new List<Rect>();
        var perLineDebug = new List<string>();

        foreach (var line in lineBoxes)
        {
            var b = line.Bounds;
            int left = (int)Math.Round(b.Left);
            int top = (int)Math.Round(b.Top);
            int w = (int)Math.Round(b.Width);
            int h = (int)Math.Round(b.Height);

            if (h < MinLineHeight || w < MinLineWidth)
                continue;

            int cropLeft = Math.Max(0, left - PaddingPx);
            int cropTop = Math.Max(0, top - PaddingPx);
            // With a line at left 2, cropLeft becomes 0 but the width stays w + 12. A crop
            // starting past the image edge gets a non-positive size and is skipped below.
            int cropW = Math.Min(imgW - cropLeft, w + 2 * PaddingPx);
            int cropH = Math.Min(imgH - cropTop, h + 2 * PaddingPx);
            if (cropW <= 0 || cropH <= 0) continue;

            using var crop = new Mat(mat, new OpenCvSharp.Rect(cropLeft, cropTop, cropW, cropH));
            var segmentsInCrop = SegmentOneLine(crop, cropLeft, cropTop, debugLog);
            if (segmentsInCrop.Count == 0)
                continue;

            wordBoxes.AddRange(segmentsInCrop);
            double lineHeight = cropH;
            double medianGapX = MedianGapX(segmentsInCrop);
            perLineDebug.Add($"[CalibrationSegment] line numWordBoxes={segmentsInCrop.Count} medianWordHeight={lineHeight:F1} medianGapX={medianGapX:F1}");
            debugLog?.Invoke(perLineDebug[^1]);
        }

        // Each box carries its line's padded crop height, so this is the median padded line height
        // weighted by word count.
        double textScaleRefPx = MedianHeight(wordBoxes);
        double wordGapRefPx = MedianGapX(wordBoxes);

        debugLog?.Invoke($"[CalibrationSegment] totalWordBoxes={wordBoxes.Count} TextScaleRefPx={textScaleRefPx:F1} WordGapRefPx={wordGapRefPx:F1}");
        return new WordLevelSegmentResult(wordBoxes, textScaleRefPx, wordGapRefPx, perLineDebug);
    }

    /// <summary>
    /// Segmentiert eine einzelne Zeile in Wortboxen via Vertical Projection (OpenCV only).
    /// </summary>
    private static List<Rect> SegmentOneLine(Mat crop, int offsetX, int offsetY, Action<string>? debugLog)
    {
        int W = crop.Width;
        int H = crop.Height;

        using var gray = new Mat();
        if (crop.Channels() == 3)
            Cv2.CvtColor(crop, gray, ColorConversionCodes.BGR2GRAY);
        else if (crop.Channels() == 4)
            Cv2.CvtColor(crop, gray, ColorConversionCodes.BGRA2GRAY);
        else
            crop.CopyTo(gray);

        double thresh;
        using var binary = new Mat();
        try
        {
            // The 0 threshold argument is ignored with Otsu, which picks the value from the
            // histogram and returns it. NaN, a negative value or a thrown error fall back to 200.
            thresh = Cv2.Threshold(gray, binary, 0, 255, ThresholdTypes.Otsu);
            if (double.IsNaN(thresh) || thresh < 0) thresh = OtsuFallbackThreshold;
        }
        catch
        {
            thresh = OtsuFallbackThreshold;
        }

        Cv2.Threshold(gray, binary, thresh, 255, ThresholdTypes.Binary);
        gray.Dispose();

        // Hintergrund hell -> invertieren für Projection (Text=weiß)
        var mean = Cv2.Mean(binary).Val0;
        // On a 0/255 image a mean above 128 means more than half the pixels are white.
        if (mean > 128)
            Cv2.BitwiseNot(binary, binary);

        var colCount = new int[W];
        for (int x = 0; x < W; x++)
        {
            int sum = 0;
            for (int y = 0; y < H; y++)
            {
                if (binary.At<byte>(y, x) != 0)
                    sum++;
            }
            colCount[x] = sum;
        }

        var smoothed = new double[W];
        int half = SmoothWindow / 2;
        // Edges average fewer columns: x = 0 averages columns 0 to 2 only.
        for (int x = 0; x < W; x++)
        {
            double total = 0;
            int cnt = 0;
            for (int i = -half; i <= half; i++)
            {
                int j = x + i;
                if (j >= 0 && j < W)
                {
                    total += colCount[j];
                    cnt++;
                }
            }
            smoothed[x] = cnt > 0 ? total / cnt : 0;
        }

        binary.Dispose();

        double peak = smoothed.Length > 0 ? smoothed.Max() : 0;
        // An empty or all-black crop gives peak 0, so the threshold stays at ValleyMinAbsolute.
        double valleyThreshold = Math.Max(ValleyMinAbsolute, peak * ValleyPeakRatio);

        bool[] isValley = new bool[W];
        for (int i = 0; i < W; i++)
            isValley[i] = smoothed[i] <= valleyThreshold;

        // Collects maximal runs of consecutive valley columns as inclusive pairs; a run still open
        // at the right edge ends at W - 1.
        var valleyRuns = new List<(int Start, int End)>();
        int runStart = -1;
        for (int i = 0; i < W; i++)
        {
            if (isValley[i])
            {
                if (runStart < 0) runStart = i;
            }
            else
            {
                if (runStart >= 0)
                {
                    valleyRuns.Add((runStart, i - 1));
                    runStart = -1;
                }
            }
        }
        if (runStart >= 0)
            valleyRuns.Add((runStart, W - 1));

        var longValleys = valleyRuns.Where(v => (v.End - v.Start + 1) >= MinValleyRunWidth).ToList();

        var segments = new List<(int Start, int End)>();
        int segStart = 0;
        // Segments are the spans between long valleys, and spans narrower than MinSegmentWidth are
        // dropped rather than merged. With W = 100 and valleys (0,4), (40,45) and (95,99), the
        // first valley adds nothing. Then (5,39) and (46,94) are kept, and the tail is empty.
        foreach (var (vStart, vEnd) in longValleys)
        {
            int segmentWidth = vStart - segStart;
            if (vStart > segStart && segmentWidth >= MinSegmentWidth)
                segments.Add((segStart, vStart - 1));
            segStart = vEnd + 1;
        }
        if (segStart < W && (W - segStart) >= MinSegmentWidth)
            segments.Add((segStart, W - 1));

        // Walks backwards so RemoveAt never shifts an index still to be visited, and a merged
        // segment can merge again leftward. The gap includes any dropped narrow span. Example:
        // (5,20) and (24,33) have gap 3, and the right segment is 10 wide, so they become (5,33).
        for (int i = segments.Count - 1; i > 0; i--)
        {
            var (s1, e1) = segments[i];
            var (s2, e2) = segments[i - 1];
            int w1 = e1 - s1 + 1;
            int w2 = e2 - s2 + 1;
            int valleyWidth = s1 - e2 - 1;

            if (valleyWidth == MicroValleyRunWidth && (w1 < MicroSegmentMergeWidth || w2 < MicroSegmentMergeWidth))
            {
                segments[i - 1] = (s2, e1);
                segments.RemoveAt(i);
            }
        }

        var result = new List<Rect>();
        foreach (var (x0, x1) in segments)
        {
            // Converts crop columns to image coordinates; y and height are the padded crop's, not
            // the glyphs'.
            int sw = x1 - x0 + 1;
            result.Add(new Rect(offsetX + x0, offsetY, sw, H));
        }

        return result;
    }

    private static double MedianHeight(IReadOnlyList<Rect> boxes)
    {
        if (boxes.Count == 0) return 0;
        var sorted = boxes.Select(b => b.Height).OrderBy(x => x).ToList();
        return MedianOfSorted(sorted);
    }

    /// <summary>
    /// Returns 0 for fewer than two boxes or when no two boxes share a top.
    /// </summary>
    private static double MedianGapX(IReadOnlyList<Rect> boxes)
    {
        if (boxes.Count < 2) return 0;
        var gaps = new List<double>();
        var sorted = boxes.OrderBy(b => b.Top).ThenBy(b => b.Left).ToList();
        for (int i = 0; i < sorted.Count - 1; i++)
        {
            // Boxes of one line share the crop top, so only neighbours with the same top are
            // paired and gaps never span two lines. Gap is the next box's left minus this box's
            // right; overlapping boxes give negative gaps, which still enter the median.
            if (sorted[i + 1].Top != sorted[i].Top) continue;
            double gap = sorted[i + 1].Left - sorted[i].Right;
            gaps.Add(gap);
        }
        if (gaps.Count == 0) return 0;
        gaps.Sort();
        return MedianOfSorted(gaps);
    }

    /// <summary>
    /// Expects ascending input; e.g. [2, 4, 9] gives 4 and [2, 4, 9, 10] gives 6.5.
    /// </summary>
    private static double MedianOfSorted(List<double> sorted)
    {
        int n = sorted.Count;
        if (n == 0) return 0;
        int mid = n / 2;
        return n % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }
}

/// <summary>Ergebnis der Wort-Segmentierung.</summary>
public sealed class WordLevelSegmentResult
{
    public IReadOnlyList<Rect> WordBoxes { get; }
    public int TotalWordBoxes => WordBoxes.Count;
    public double TextScaleRefPx { get; }
    public double WordGapRefPx { get; }
    public IReadOnlyList<string> PerLineDebug { get; }

    public WordLevelSegmentResult(IReadOnlyList<Rect> wordBoxes, double textScaleRefPx, double wordGapRefPx, IReadOnlyList<string> perLineDebug)
    {
        WordBoxes = wordBoxes ?? Array.Empty<Rect>();
        TextScaleRefPx = textScaleRefPx;
        WordGapRefPx = wordGapRefPx;
        PerLineDebug = perLineDebug ?? Array.Empty<string>();
    }
}
