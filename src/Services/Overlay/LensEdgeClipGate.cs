/*
 * Decides whether a group of OCR boxes touches the edges of the lens crop, which marks text cut
 * off by the lens. The answer is Keep, or Discard together with the border that was hit. Left and
 * right edges are checked across the whole group first, and top and bottom only when vertical
 * clipping is enabled. The log formatter turns that border into a short name.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Solraro.App.Services.Overlay;

/// <summary>
/// Rileva bbox OCR che toccano il bordo del crop lente (testo tagliato lateralmente o verticalmente).
/// Puro: nessuna dipendenza WPF/GDI, testabile con Rect sintetici.
/// </summary>
internal static class LensEdgeClipGate
{
    internal const string AlertDisplayText = "⚠ Testo fuori lente — allarga con Ctrl +";

    internal enum LensEdgeClipAction
    {
        Keep,
        Discard,
    }

    internal enum LensEdgeClipBorder
    {
        Left,
        Right,
        Top,
        Bottom,
    }

    internal readonly struct LensEdgeClipDecision
    {
        public LensEdgeClipDecision(
            LensEdgeClipAction action,
            LensEdgeClipBorder? border = null)
        {
            Action = action;
            Border = border;
        }

        public LensEdgeClipAction Action { get; }

        /// <summary>
        /// EvaluateGroup leaves this null on Keep and sets it to the border that was touched on
        /// Discard.
        /// </summary>
        public LensEdgeClipBorder? Border { get; }

        public bool ShouldDiscard => Action == LensEdgeClipAction.Discard;
    }

    /// <summary>
    /// Valuta un <b>gruppo</b> di bbox (pre-merge e/o post-merge) allo stesso modo di
    /// <see cref="LensClassicDockService"/> per i singoli quad (<c>&lt;= margin</c> sinistra/sopra,
    /// <c>&gt;= Width - margin</c> destra/sotto).
    /// </summary>
    internal static LensEdgeClipDecision EvaluateGroup(
        IReadOnlyList<Rect> bboxBounds,
        double cropWidth,
        double cropHeight,
        double marginPx,
        bool verticalClipEnabled)
    {
        // An empty group, or a crop with no positive size, is always kept.
        if (bboxBounds.Count == 0 || cropWidth <= 0 || cropHeight <= 0)
            return new LensEdgeClipDecision(LensEdgeClipAction.Keep);

        // A negative margin counts as zero, so only boxes at or past the very edge are caught.
        var margin = Math.Max(0.0, marginPx);

        // The first box that touches a side decides the result, and left is tested before right.
        // For example, with cropWidth 800 and margin 4, a box whose right is 797 meets 797 >= 796
        // and is discarded as Right.
        foreach (var bbox in bboxBounds)
        {
            if (bbox.Left <= margin)
                return new LensEdgeClipDecision(LensEdgeClipAction.Discard, LensEdgeClipBorder.Left);

            if (bbox.Right >= cropWidth - margin)
                return new LensEdgeClipDecision(LensEdgeClipAction.Discard, LensEdgeClipBorder.Right);
        }

        if (!verticalClipEnabled)
            return new LensEdgeClipDecision(LensEdgeClipAction.Keep);

        // This loop runs only when no box touched a side, so a group with one box on the left edge
        // and another on the top edge reports Left.
        foreach (var bbox in bboxBounds)
        {
            if (bbox.Top <= margin)
                return new LensEdgeClipDecision(LensEdgeClipAction.Discard, LensEdgeClipBorder.Top);

            if (bbox.Bottom >= cropHeight - margin)
                return new LensEdgeClipDecision(LensEdgeClipAction.Discard, LensEdgeClipBorder.Bottom);
        }

        return new LensEdgeClipDecision(LensEdgeClipAction.Keep);
    }

    /// <summary>
    /// Enum values outside the four defined borders map to "unknown".
    /// </summary>
    internal static string FormatBorderForLog(LensEdgeClipBorder border) => border switch
    {
        LensEdgeClipBorder.Left => "left",
        LensEdgeClipBorder.Right => "right",
        LensEdgeClipBorder.Top => "top",
        LensEdgeClipBorder.Bottom => "bottom",
        _ => "unknown",
    };
}
