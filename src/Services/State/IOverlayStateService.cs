using Solraro.App.Services.Translation;
using System;
using static Solraro.App.Services.Translation.ITranslationService;

namespace Solraro.App.Services.State;

/// <summary>
/// Abstraktion für den zentralen, entkoppelten Overlay-Zustand.
/// </summary>
public interface IOverlayStateService
{
    /// <summary>
    /// Tritt auf, wenn sich der Overlay-Status oder die Historie ändert.
    /// </summary>
    event EventHandler<OverlayState>? StateChanged;

    /// <summary>
    /// Aktueller Status des Overlays.
    /// </summary>
    OverlayState CurrentState { get; }

    /// <summary>
    /// Aktiviert oder deaktiviert die Scan-Funktion (Pausenzustand).
    /// </summary>
    /// <param name="enabled">True um zu aktivieren.</param>
    void SetScanEnabled(bool enabled);

    /// <summary>
    /// Setzt, ob die Wiedergabe aktiv ist.
    /// </summary>
    /// <param name="isActive">True wenn die Wiedergabe aktiv ist.</param>
    void SetPlaybackActive(bool isActive);

    /// <summary>Sprache-Modus: OCR/Übersetzung/Lens aus, nur Voice-Bereich aktiv.</summary>
    void SetVoiceEnabled(bool enabled);
}
