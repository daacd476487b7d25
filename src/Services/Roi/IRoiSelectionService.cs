using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Solraro.App.Services.Roi;

/// <summary>
/// Service für System-ROI-Selektion.
/// </summary>
public interface IRoiSelectionService
{
    /// <summary>
    /// Öffnet das Fullscreen-Overlay zur ROI-Selektion.
    /// </summary>
    /// <param name="existingRois">Liste bereits definierter ROIs zur Visualisierung.</param>
    /// <param name="isInventory">Wenn true, immer Inventar-Label anzeigen (auch beim ersten Mal).</param>
    /// <param name="roiToEdit">ROI im Fullscreen-Pixel-Bereich, der bearbeitet werden soll; null = neue ROI.</param>
    /// <param name="voiceRoi">Optional: Voice-ROI (Sprache unten) – wird als Bezugsrahmen unten angezeigt, ROI-Bearbeitung wird darin begrenzt.</param>
    /// <param name="allowResize">Wenn true, sind Resize-Handles sichtbar und Resize aktiv (z. B. bei Sub-ROI).</param>
    /// <returns>Ausgewählter ROI im globalen Bildschirmkoordinatensystem oder null.</returns>
    Task<Rect?> SelectRoiAsync(IReadOnlyList<Rect>? existingRois = null, bool isInventory = false, Rect? roiToEdit = null, Rect? voiceRoi = null, bool allowResize = true, bool applyAreaConstraints = false);

    /// <summary>
    /// Prüft, ob die Selektion aktuell aktiv ist (für Re-Entry).
    /// </summary>
    bool IsSelectionActive { get; }

    /// <summary>
    /// Sendet den Modus (Enter/Escape) für die aktive Selektion.
    /// </summary>
    event EventHandler<bool>? SelectionStateChanged;
}
