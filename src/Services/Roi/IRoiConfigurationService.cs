using System;
using System.Collections.Generic;
using System.Windows; 

namespace Solraro.App.Services.Roi;

/// <summary>
/// Verwaltung der ROI-Konfiguration.
/// </summary>
public interface IRoiConfigurationService
{
    IReadOnlyList<Rect> GetRois();
    void AddRoi(Rect roi);
    /// <summary>
    /// Index-based calls address the list returned by GetRois, so indices shift after RemoveRoi.
    /// </summary>
    void UpdateRoi(int index, Rect roi);
    void RemoveRoi(int index);
    void ClearRois();
    int RoiCount { get; }
    event EventHandler? RoisChanged;

    Rect? GetVoiceRoi();
    void SetVoiceRoi(Rect? roi);
    bool HasVoiceRoi { get; }
    event EventHandler? VoiceRoiChanged;

    /// <summary>
    /// Effective lens ROI: the session override if set, otherwise the stored value.
    /// </summary>
    Rect? GetLensRoi();
    /// <summary>Lens-Rechteck aus den gespeicherten ROI (Standard-Anzeige in Statusübersicht).</summary>
    Rect? GetPersistedLensRoi();
    Rect GetDefaultLensRoi();
    /// <summary>Persistierter neutraler Lens-ROI (ohne Session-Override).</summary>
    void SetLensRoi(Rect? roi);
    /// <summary>Änderung (Präzisionsansicht); wird nicht in _lensRoi schreiben. Anwendung: LensRoi = Override ?? stored.</summary>
    void SetSessionLensRoiOverride(Rect? roi);
    void ClearSessionLensRoiOverride();
    bool HasLensRoi { get; }
    event EventHandler? LensRoiChanged;

    /// <summary>
    /// Horizontal lens ROI follows the same rule as the lens ROI: session override, then persisted
    /// value, with its own default.
    /// </summary>
    Rect? GetLensHorizontalRoi();
    Rect? GetPersistedLensHorizontalRoi();
    Rect GetDefaultLensHorizontalRoi();
    void SetLensHorizontalRoi(Rect? roi);
    void SetSessionLensHorizontalRoiOverride(Rect? roi);
    void ClearSessionLensHorizontalRoiOverride();
    bool HasLensHorizontalRoi { get; }
    event EventHandler? LensHorizontalRoiChanged;
    /// <summary>Lädt Monitors[monitorId] in _rois, _voiceRoi, _lensRoi; feuert RoisChanged, VoiceRoiChanged, LensRoiChanged.</summary>
    void LoadRoiPresetsForMonitor(string monitorId);

    /// <summary>Aktueller Monitor key (z. B. "corsair27"); kann null sein.</summary>
    string? CurrentMonitorId { get; }
}
