/*
 * Keeps, per monitor, up to 12 user ROI rectangles, one voice ROI and a vertical and a horizontal
 * lens ROI, both in memory and in four JSON files in a Solraro folder under the user's application
 * data. The constructor and LoadRoiPresetsForMonitor choose the monitor key, and each Load method
 * then takes that key's entry from its own file, using top-level data when the key is absent. Each
 * public setter checks the size, updates its field, rewrites its file while keeping other
 * monitors' entries, and raises the matching change event, all under one lock. Lens ROIs also have
 * a session override that is never saved and that the getters return ahead of the saved value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Solraro.App.Services.Display;
using Solraro.App.Services.Logging;

namespace Solraro.App.Services.Roi;

/// <summary>
/// ROI configuration service: gestisce fino a 12 ROI personalizzate per monitor con persistenza locale.
/// Supporta multi-monitor: preset per monitor, salvataggio/caricamento per monitor attivo.
/// </summary>
public sealed class RoiConfigurationService : IRoiConfigurationService, IDisposable
{
    /// <summary>
    /// Only AddRoi enforces this limit; LoadRois adds every valid entry it finds in the file and
    /// does not cap the count.
    /// </summary>
    private const int MaxRois = 12;
    private readonly string _configFilePath;
    private readonly IScreenBoundsProvider _screenBoundsProvider;
    /// <summary>
    /// Key that picks this monitor's entry in all four config files; only LoadRoiPresetsForMonitor
    /// changes it after construction, and it is read under _lock.
    /// </summary>
    private string _currentMonitorId;
    /// <summary>
    /// Used when the screen bounds provider returns no monitor id.
    /// </summary>
    private static readonly string DefaultMonitorId = @"\\.\DISPLAY1";
    private readonly List<Rect> _rois = new();
    /// <summary>
    /// Guards the ROI list, the single ROIs and the monitor id; Monitor locks are reentrant, so the
    /// private Load methods can lock again when a public method that already holds the lock calls
    /// them.
    /// </summary>
    private readonly object _lock = new();
    private Rect? _voiceRoi;
    private Rect? _lensRoi;
    /// <summary>
    /// Session overrides live in memory only; none of the Save methods writes them.
    /// </summary>
    private Rect? _sessionLensRoiOverride;
    private Rect? _lensHorizontalRoi;
    private Rect? _sessionLensHorizontalRoiOverride;
    /// <summary>
    /// Fractions of the active screen's width and height that GetDefaultLensRoi and
    /// GetDefaultLensHorizontalRoi use to build their rectangles.
    /// </summary>
    private const double DefaultVerticalLensWidthPercent = 0.9;
    private const double DefaultVerticalLensHeightPercent = 0.80;
    private const double DefaultHorizontalLensWidthPercent = 0.45;
    private const double DefaultHorizontalLensHeightPercent = 0.45;

    /// <summary>
    /// All four events are raised while _lock is held, so handlers run inside the lock; a handler
    /// can call back into this service from the same thread, while calls from other threads wait
    /// until it returns.
    /// </summary>
    public event EventHandler? RoisChanged;
    public event EventHandler? VoiceRoiChanged;
    public event EventHandler? LensRoiChanged;
    public event EventHandler? LensHorizontalRoiChanged;

    public int RoiCount
    {
        get
        {
            lock (_lock) { return _rois.Count; }
        }
    }

    public string CurrentMonitorId
    {
        get { lock (_lock) { return _currentMonitorId; } }
    }

    /// <param name="screenBoundsProvider">Schermo per default Voice ROI e coordinate: stesso monitor di Windows e capture.</param>
    public RoiConfigurationService(IScreenBoundsProvider screenBoundsProvider)
    {
        _screenBoundsProvider = screenBoundsProvider ?? throw new ArgumentNullException(nameof(screenBoundsProvider));
        // The monitor id must be set before the loads below, because each loader picks its entry
        // by this key.
        _currentMonitorId = _screenBoundsProvider.GetMonitorId() ?? DefaultMonitorId;
        // The folder is created up front, so the writes of roi_config.json and its three sibling
        // files, whose names come from Path.ChangeExtension, have a directory to go to.
        var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Solraro");
        Directory.CreateDirectory(configDir);
        _configFilePath = Path.Combine(configDir, "roi_config.json");

        // The four loaders read separate files and do not depend on one another; no events are
        // raised here because nobody can have subscribed yet.
        LoadRois();
        LoadVoiceRoi();
        LoadLensRoi();
        LoadLensHorizontalRoi();
    }

    public IReadOnlyList<Rect> GetRois()
    {
        lock (_lock)
        {
            // ToList copies the list, so the caller gets a snapshot that later Add, Update or
            // Remove calls do not change.
            return _rois.ToList().AsReadOnly();
        }
    }

    public void AddRoi(Rect roi)
    {
        lock (_lock)
        {
            // The count check runs before the size check, so a full list rejects even an invalid
            // rectangle with InvalidOperationException; either throw leaves the list and the file
            // unchanged.
            if (_rois.Count >= MaxRois)
            {
                FileLogger.Instance.WriteLine("RoiConfigurationService", $"Tentativo di aggiungere ROI oltre il limite di {MaxRois}");
                throw new InvalidOperationException($"Massimo {MaxRois} ROI consentite.");
            }

            if (roi.Width <= 0 || roi.Height <= 0)
            {
                throw new ArgumentException("ROI deve avere dimensioni valide.");
            }

            // SaveRois logs write errors and swallows them, so the ROI stays added in memory and
            // RoisChanged still fires even when the file was not written.
            _rois.Add(roi);
            SaveRois();
            OnRoisChanged();
        }
    }

    public void UpdateRoi(int index, Rect roi)
    {
        lock (_lock)
        {
            // Valid indexes run from 0 to Count-1; on an empty list every index throws.
            if (index < 0 || index >= _rois.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            if (roi.Width <= 0 || roi.Height <= 0)
            {
                throw new ArgumentException("ROI deve avere dimensioni valide.");
            }

            _rois[index] = roi;
            SaveRois();
            OnRoisChanged();
        }
    }

    public void RemoveRoi(int index)
    {
        lock (_lock)
        {
            if (index < 0 || index >= _rois.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            // Later ROIs move down by one, so an index a caller kept for a later item now refers
            // to the item after it.
            _rois.RemoveAt(index);
            SaveRois();
            OnRoisChanged();
        }
    }

    public void ClearRois()
    {
        lock (_lock)
        {
            // Saving an empty array gives this monitor a non-null section, so a later LoadRois
            // will not fall back to the file's top-level Rois array.
            _rois.Clear();
            SaveRois();
            OnRoisChanged();
        }
    }

    /// <summary>Carica i preset ROI per il monitor indicato (multi-monitor: sezione per monitor).</summary>
    public void LoadRoiPresetsForMonitor(string monitorId)
    {
        // A null or empty id is ignored without logging, and the current monitor and all loaded
        // ROIs stay as they are.
        if (string.IsNullOrEmpty(monitorId)) return;
        lock (_lock)
        {
            // All four loaders read this id, so it must change first. Session lens overrides are
            // not reset, so an override set before the switch still comes first in GetLensRoi and
            // GetLensHorizontalRoi.
            _currentMonitorId = monitorId;
            LoadRois();
            LoadVoiceRoi();
            LoadLensRoi();
            LoadLensHorizontalRoi();
            // The events fire even when the new monitor's values equal the old ones.
            OnRoisChanged();
            OnVoiceRoiChanged();
            OnLensRoiChanged();
            OnLensHorizontalRoiChanged();
        }
        FileLogger.Instance.WriteLine("RoiConfigurationService", "Active monitor: " + monitorId + " – ROI presets loaded");
    }

    private void LoadRois()
    {
        lock (_lock)
        {
            // The list is cleared first, so a missing or unreadable file leaves no ROIs carried
            // over from the previous monitor.
            _rois.Clear();

            if (!File.Exists(_configFilePath))
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(_configFilePath);
                // Expected shape: a Monitors map from monitor id to an object holding a Rois
                // array, plus an optional top-level Rois array; keys match the property names of
                // the nested classes.
                var data = JsonSerializer.Deserialize<RoiConfigData>(json);

                RoiData[]? roisToLoad = null;
                // The current monitor's section comes first; the top-level Rois array is used only
                // when that section is missing or its Rois is null. Example: a file with only a
                // top-level array gives every monitor the same list until a save writes a section
                // for that monitor.
                if (data?.Monitors != null && data.Monitors.TryGetValue(_currentMonitorId, out var section))
                    roisToLoad = section.Rois;
                if (roisToLoad == null && data?.Rois != null)
                    roisToLoad = data.Rois;
                if (roisToLoad != null)
                {
                    foreach (var roiData in roisToLoad)
                    {
                        var rect = new Rect(roiData.X, roiData.Y, roiData.Width, roiData.Height);
                        // Entries with zero or negative width or height are dropped without
                        // logging, the same rule AddRoi applies.
                        if (rect.Width > 0 && rect.Height > 0)
                        {
                            _rois.Add(rect);
                        }
                    }
                }

                FileLogger.Instance.WriteLine("RoiConfigurationService", $"Caricate {_rois.Count} ROI da {_configFilePath}");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; any ROIs added before the failure stay in
                // the list.
                FileLogger.Instance.WriteLine("RoiConfigurationService", $"Errore nel caricamento ROI: {ex}");
            }
        }
    }

    /// <summary>
    /// Only AddRoi, UpdateRoi, RemoveRoi and ClearRois call this, and they all hold _lock, so _rois
    /// cannot change while it is copied below.
    /// </summary>
    private void SaveRois()
    {
        try
        {
            var roiData = _rois.Select(r => new RoiData
            {
                X = r.X,
                Y = r.Y,
                Width = r.Width,
                Height = r.Height
            }).ToArray();

            var data = new RoiConfigData();
            // Re-reads the file to keep the sections of other monitors and the top-level Rois
            // array they fall back to; only the current monitor's entry is replaced.
            if (File.Exists(_configFilePath))
            {
                try
                {
                    var existing = JsonSerializer.Deserialize<RoiConfigData>(File.ReadAllText(_configFilePath));
                    if (existing?.Monitors != null)
                        data.Monitors = new Dictionary<string, MonitorRoisSection>(existing.Monitors);
                    data.Rois = existing?.Rois;
                }
                // Only unparsable content is replaced; a file that cannot be read aborts the save,
                // so the sections of other monitors are not lost.
                catch (JsonException) { /* ignore */ }
            }
            // Needed when no file existed, the file had no Monitors map, or its JSON could not be
            // parsed.
            data.Monitors ??= new Dictionary<string, MonitorRoisSection>();
            // Replaces only this monitor's entry; when _rois is empty it writes an empty array
            // instead of removing the key.
            data.Monitors[_currentMonitorId] = new MonitorRoisSection { Rois = roiData };

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_configFilePath, json);
            FileLogger.Instance.WriteLine("RoiConfigurationService", $"Salvate {_rois.Count} ROI in {_configFilePath}");
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the calling mutator carries on as if the save
            // had worked.
            FileLogger.Instance.WriteLine("RoiConfigurationService", $"Errore nel salvataggio ROI: {ex}");
        }
    }

    private void OnRoisChanged()
    {
        RoisChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        // Nothing disposable here.
    }

    public Rect? GetVoiceRoi()
    {
        lock (_lock)
        {
            // Rect is a struct, so the caller receives a copy and cannot change the stored value
            // through it.
            return _voiceRoi;
        }
    }

    public bool HasVoiceRoi
    {
        get
        {
            lock (_lock)
            {
                return _voiceRoi.HasValue;
            }
        }
    }

    public void SetVoiceRoi(Rect? roi)
    {
        lock (_lock)
        {
            // Null is allowed and clears the voice ROI for this monitor; only a rectangle with a
            // non-positive width or height is rejected.
            if (roi.HasValue && (roi.Value.Width <= 0 || roi.Value.Height <= 0))
            {
                throw new ArgumentException("ROI deve avere dimensioni valide.");
            }

            _voiceRoi = roi;
            // SaveVoiceRoi rethrows after logging, so when the write fails _voiceRoi already holds
            // the new value, VoiceRoiChanged is not raised, and the exception reaches the caller.
            SaveVoiceRoi();
            OnVoiceRoiChanged();
        }
    }

    private void LoadVoiceRoi()
    {
        lock (_lock)
        {
            _voiceRoi = null;
            // With roi_config.json as the base, this gives roi_config.voice_roi.json in the same
            // folder.
            var voiceConfigPath = Path.ChangeExtension(_configFilePath, ".voice_roi.json");

            if (!File.Exists(voiceConfigPath))
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(voiceConfigPath);
                // An empty or whitespace-only file counts as no voice ROI instead of a parse
                // error.
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                var voiceData = JsonSerializer.Deserialize<VoiceRoiConfigData>(json);
                RoiData? roiToUse = null;
                // Same precedence as LoadRois: this monitor's entry first, then the top-level X,
                // Y, Width and Height, but only if both sizes are positive.
                if (voiceData?.Monitors != null && voiceData.Monitors.TryGetValue(_currentMonitorId, out var forMon))
                    roiToUse = forMon;
                if (roiToUse == null && voiceData != null && voiceData.Width > 0 && voiceData.Height > 0)
                    roiToUse = new RoiData { X = voiceData.X, Y = voiceData.Y, Width = voiceData.Width, Height = voiceData.Height };
                if (roiToUse != null)
                {
                    var rect = new Rect(roiToUse.X, roiToUse.Y, roiToUse.Width, roiToUse.Height);
                    // A per-monitor entry with a non-positive size is discarded here, and the
                    // top-level fallback is not tried for it, so the voice ROI stays null.
                    if (rect.Width > 0 && rect.Height > 0)
                    {
                        _voiceRoi = rect;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.WriteLine("RoiConfigurationService", $"Errore nel caricamento ROI voce: {ex}");
            }
        }
    }

    private void SaveVoiceRoi()
    {
        try
        {
            var voiceConfigPath = Path.ChangeExtension(_configFilePath, ".voice_roi.json");
            var directory = Path.GetDirectoryName(voiceConfigPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Only the Monitors map is carried over; the new object's top-level fields stay 0, so
            // after any save LoadVoiceRoi's top-level fallback no longer finds a usable rectangle.
            var data = new VoiceRoiConfigData();
            // If the existing file cannot be read or parsed, the bare catch leaves Monitors null,
            // so the save starts from an empty map and writes only this monitor's entry.
            if (File.Exists(voiceConfigPath))
            {
                try
                {
                    var existing = JsonSerializer.Deserialize<VoiceRoiConfigData>(File.ReadAllText(voiceConfigPath));
                    if (existing?.Monitors != null)
                        data.Monitors = new Dictionary<string, RoiData>(existing.Monitors);
                }
                catch { /* ignore */ }
            }
            data.Monitors ??= new Dictionary<string, RoiData>();
            // A null voice ROI removes this monitor's key; because the top-level fields were
            // written as 0, a later load then yields no voice ROI.
            if (_voiceRoi.HasValue)
            {
                data.Monitors[_currentMonitorId] = new RoiData
                {
                    X = _voiceRoi.Value.X,
                    Y = _voiceRoi.Value.Y,
                    Width = _voiceRoi.Value.Width,
                    Height = _voiceRoi.Value.Height
                };
            }
            else
                data.Monitors.Remove(_currentMonitorId);

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // FileMode.Create creates or truncates the file, FileShare.None blocks other openers
            // during the write, and Flush(true) asks the OS to push the data to disk before the
            // stream closes.
            using (var fileStream = new FileStream(voiceConfigPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fileStream))
            {
                writer.Write(json);
                writer.Flush();
                fileStream.Flush(flushToDisk: true);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.WriteLine("RoiConfigurationService", $"Errore nel salvataggio ROI voce: {ex}");
            // Unlike the other Save methods this one rethrows, so SetVoiceRoi passes the failure
            // on to its caller.
            throw;
        }
    }

    private void OnVoiceRoiChanged()
    {
        VoiceRoiChanged?.Invoke(this, EventArgs.Empty);
    }

    public Rect? GetLensRoi()
    {
        lock (_lock)
        {
            // L'override di sessione vince sempre su quella persistita.
            var sessionOverride = _sessionLensRoiOverride;
            // Example: with a saved (0,0,100,100) and an override (10,10,50,50) this returns the
            // override; after ClearSessionLensRoiOverride or SetLensRoi it returns the saved
            // value.
            return sessionOverride.HasValue ? sessionOverride : _lensRoi;
        }
    }

    /// <inheritdoc />
    public Rect? GetPersistedLensRoi()
    {
        // Skips the session override and returns only what is saved for this monitor.
        lock (_lock) { return _lensRoi; }
    }

    public bool HasLensRoi
    {
        get
        {
            lock (_lock)
            {
                // Reports only the saved ROI; an active session override alone still gives false.
                return _lensRoi.HasValue;
            }
        }
    }

    /// <summary>Restituisce la ROI di default per la lente: centrata dentro il monitor attivo.</summary>
    public Rect GetDefaultLensRoi()
    {
        // Bounds are read from the provider on every call; nothing is cached in this class.
        var bounds = _screenBoundsProvider.GetBounds();
        var screenW = bounds.Width;
        var screenH = bounds.Height;
        var width = screenW * DefaultVerticalLensWidthPercent;
        var height = screenH * DefaultVerticalLensHeightPercent;
        // Example: bounds of 1920x1080 at (0,0) give width 1728, height 864, x = (1920 - 1728) *
        // 0.5 = 96 and y = (1080 - 864) * 0.5 = 108; adding Left and Top keeps the rectangle on a
        // screen that does not start at the origin.
        var x = bounds.Left + (screenW - width) * 0.5;
        var y = bounds.Top + (screenH - height) * 0.5;
        return new Rect(x, y, width, height);
    }

    public void SetLensRoi(Rect? roi)
    {
        lock (_lock)
        {
            if (roi.HasValue && (roi.Value.Width <= 0 || roi.Value.Height <= 0))
            {
                throw new ArgumentException("ROI deve avere dimensioni valide.");
            }

            _lensRoi = roi;
            // Aggiornare la ROI persistita è la "conferma": si scarta l'eventuale override di sessione.
            _sessionLensRoiOverride = null;
            // Save errors are only logged here, so the new value and the event stand even if the
            // file was not written.
            SaveLensRoi();
            OnLensRoiChanged();
        }
    }

    public void SetSessionLensRoiOverride(Rect? roi)
    {
        lock (_lock)
        {
            if (roi.HasValue && (roi.Value.Width <= 0 || roi.Value.Height <= 0))
            {
                throw new ArgumentException("ROI deve avere dimensioni valide.");
            }

            // Not saved. Passing null clears the override like ClearSessionLensRoiOverride does,
            // but unlike that method it always raises LensRoiChanged.
            _sessionLensRoiOverride = roi;
            OnLensRoiChanged();
        }
    }

    public void ClearSessionLensRoiOverride()
    {
        lock (_lock)
        {
            // The event is raised only when an override was really cleared, so repeated calls stay
            // silent.
            if (_sessionLensRoiOverride.HasValue)
            {
                _sessionLensRoiOverride = null;
                OnLensRoiChanged();
            }
        }
    }

    // ===== Lente di Ricerca ORIZZONTALE =====

    public Rect? GetLensHorizontalRoi()
    {
        lock (_lock)
        {
            var sessionOverride = _sessionLensHorizontalRoiOverride;
            // Same override-first rule as GetLensRoi, applied to the horizontal lens.
            return sessionOverride.HasValue ? sessionOverride : _lensHorizontalRoi;
        }
    }

    /// <inheritdoc />
    public Rect? GetPersistedLensHorizontalRoi()
    {
        lock (_lock) { return _lensHorizontalRoi; }
    }

    public bool HasLensHorizontalRoi
    {
        get
        {
            lock (_lock)
            {
                // Reports only the saved horizontal ROI, not the session override.
                return _lensHorizontalRoi.HasValue;
            }
        }
    }

    public Rect GetDefaultLensHorizontalRoi()
    {
        var bounds = _screenBoundsProvider.GetBounds();
        var screenW = bounds.Width;
        var screenH = bounds.Height;
        var width = screenW * DefaultHorizontalLensWidthPercent;
        var height = screenH * DefaultHorizontalLensHeightPercent;
        // Example: bounds of 1920x1080 at (0,0) give width 864, height 486, x = (1920 - 864) * 0.5
        // = 528 and y = (1080 - 486) * 0.5 = 297.
        var x = bounds.Left + (screenW - width) * 0.5;
        var y = bounds.Top + (screenH - height) * 0.5;
        return new Rect(x, y, width, height);
    }

    public void SetLensHorizontalRoi(Rect? roi)
    {
        lock (_lock)
        {
            if (roi.HasValue && (roi.Value.Width <= 0 || roi.Value.Height <= 0))
            {
                throw new ArgumentException("ROI deve avere dimensioni valide.");
            }

            _lensHorizontalRoi = roi;
            // Confirming a saved horizontal ROI discards its session override, as SetLensRoi does
            // for the vertical lens.
            _sessionLensHorizontalRoiOverride = null;
            SaveLensHorizontalRoi();
            OnLensHorizontalRoiChanged();
        }
    }

    public void SetSessionLensHorizontalRoiOverride(Rect? roi)
    {
        lock (_lock)
        {
            if (roi.HasValue && (roi.Value.Width <= 0 || roi.Value.Height <= 0))
            {
                throw new ArgumentException("ROI deve avere dimensioni valide.");
            }

            // Kept in memory only; null clears the override and still raises the event.
            _sessionLensHorizontalRoiOverride = roi;
            OnLensHorizontalRoiChanged();
        }
    }

    public void ClearSessionLensHorizontalRoiOverride()
    {
        lock (_lock)
        {
            if (_sessionLensHorizontalRoiOverride.HasValue)
            {
                _sessionLensHorizontalRoiOverride = null;
                OnLensHorizontalRoiChanged();
            }
        }
    }

    // ---------- Lente di Ricerca VERTICALE (persistenza) ----------

    private void LoadLensRoi()
    {
        lock (_lock)
        {
            _lensRoi = null;
            // With roi_config.json as the base, this gives roi_config.lens_roi.json in the same
            // folder.
            var lensConfigPath = Path.ChangeExtension(_configFilePath, ".lens_roi.json");

            if (!File.Exists(lensConfigPath))
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(lensConfigPath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                var lensData = JsonSerializer.Deserialize<LensRoiConfigData>(json);
                RoiData? roiToUse = null;
                if (lensData?.Monitors != null && lensData.Monitors.TryGetValue(_currentMonitorId, out var forMon))
                    roiToUse = forMon;
                // Same lookup as LoadVoiceRoi: this monitor's entry, else the top-level rectangle
                // only when both sizes are positive.
                if (roiToUse == null && lensData != null && lensData.Width > 0 && lensData.Height > 0)
                    roiToUse = new RoiData { X = lensData.X, Y = lensData.Y, Width = lensData.Width, Height = lensData.Height };
                if (roiToUse != null)
                {
                    var rect = new Rect(roiToUse.X, roiToUse.Y, roiToUse.Width, roiToUse.Height);
                    if (rect.Width > 0 && rect.Height > 0)
                    {
                        _lensRoi = rect;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.WriteLine("RoiConfigurationService", $"Errore nel caricamento ROI lente verticale: {ex}");
            }
        }
    }

    private void SaveLensRoi()
    {
        try
        {
            var lensConfigPath = Path.ChangeExtension(_configFilePath, ".lens_roi.json");
            var directory = Path.GetDirectoryName(lensConfigPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Same merge as SaveVoiceRoi: only the Monitors map is kept, the top-level fields are
            // written as 0, and an unreadable file restarts from an empty map.
            var data = new LensRoiConfigData();
            if (File.Exists(lensConfigPath))
            {
                try
                {
                    var existing = JsonSerializer.Deserialize<LensRoiConfigData>(File.ReadAllText(lensConfigPath));
                    if (existing?.Monitors != null)
                        data.Monitors = new Dictionary<string, RoiData>(existing.Monitors);
                }
                catch { /* ignore */ }
            }
            data.Monitors ??= new Dictionary<string, RoiData>();
            if (_lensRoi.HasValue)
                data.Monitors[_currentMonitorId] = new RoiData
                {
                    X = _lensRoi.Value.X,
                    Y = _lensRoi.Value.Y,
                    Width = _lensRoi.Value.Width,
                    Height = _lensRoi.Value.Height
                };
            else
                data.Monitors.Remove(_currentMonitorId);

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            // Write errors are only logged, not rethrown, so SetLensRoi still raises its event.
            using (var fileStream = new FileStream(lensConfigPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fileStream))
            {
                writer.Write(json);
                writer.Flush();
                fileStream.Flush(flushToDisk: true);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.WriteLine("RoiConfigurationService", $"Errore nel salvataggio ROI lente verticale: {ex}");
        }
    }

    private void OnLensRoiChanged()
    {
        LensRoiChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---------- Lente di Ricerca ORIZZONTALE (persistenza) ----------

    private void LoadLensHorizontalRoi()
    {
        lock (_lock)
        {
            _lensHorizontalRoi = null;
            // Gives roi_config.lens_horizontal_roi.json; this file uses the same LensRoiConfigData
            // shape as the vertical lens file.
            var lensConfigPath = Path.ChangeExtension(_configFilePath, ".lens_horizontal_roi.json");

            if (!File.Exists(lensConfigPath))
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(lensConfigPath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    return;
                }

                var lensData = JsonSerializer.Deserialize<LensRoiConfigData>(json);
                RoiData? roiToUse = null;
                if (lensData?.Monitors != null && lensData.Monitors.TryGetValue(_currentMonitorId, out var forMon))
                    roiToUse = forMon;
                if (roiToUse == null && lensData != null && lensData.Width > 0 && lensData.Height > 0)
                    roiToUse = new RoiData { X = lensData.X, Y = lensData.Y, Width = lensData.Width, Height = lensData.Height };
                if (roiToUse != null)
                {
                    var rect = new Rect(roiToUse.X, roiToUse.Y, roiToUse.Width, roiToUse.Height);
                    if (rect.Width > 0 && rect.Height > 0)
                    {
                        _lensHorizontalRoi = rect;
                    }
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.WriteLine("RoiConfigurationService", $"Errore nel caricamento ROI lente orizzontale: {ex}");
            }
        }
    }

    private void SaveLensHorizontalRoi()
    {
        try
        {
            var lensConfigPath = Path.ChangeExtension(_configFilePath, ".lens_horizontal_roi.json");
            var directory = Path.GetDirectoryName(lensConfigPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Same merge and per-monitor replace or remove as SaveLensRoi, applied to the
            // horizontal file.
            var data = new LensRoiConfigData();
            if (File.Exists(lensConfigPath))
            {
                try
                {
                    var existing = JsonSerializer.Deserialize<LensRoiConfigData>(File.ReadAllText(lensConfigPath));
                    if (existing?.Monitors != null)
                        data.Monitors = new Dictionary<string, RoiData>(existing.Monitors);
                }
                catch { /* ignore */ }
            }
            data.Monitors ??= new Dictionary<string, RoiData>();
            if (_lensHorizontalRoi.HasValue)
                data.Monitors[_currentMonitorId] = new RoiData
                {
                    X = _lensHorizontalRoi.Value.X,
                    Y = _lensHorizontalRoi.Value.Y,
                    Width = _lensHorizontalRoi.Value.Width,
                    Height = _lensHorizontalRoi.Value.Height
                };
            else
                data.Monitors.Remove(_currentMonitorId);

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            using (var fileStream = new FileStream(lensConfigPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(fileStream))
            {
                writer.Write(json);
                writer.Flush();
                fileStream.Flush(flushToDisk: true);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.WriteLine("RoiConfigurationService", $"Errore nel salvataggio ROI lente orizzontale: {ex}");
        }
    }

    private void OnLensHorizontalRoiChanged()
    {
        LensHorizontalRoiChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Root of roi_config.json: per-monitor ROI lists plus a top-level list that LoadRois reads
    /// when the current monitor has no section.
    /// </summary>
    private sealed class RoiConfigData
    {
        public Dictionary<string, MonitorRoisSection>? Monitors { get; set; }
        public RoiData[]? Rois { get; set; }
    }

    private sealed class MonitorRoisSection
    {
        public RoiData[]? Rois { get; set; }
    }

    /// <summary>
    /// Root of the voice file: per-monitor rectangles plus one top-level rectangle that is read
    /// when the current monitor's key is missing and its size is positive.
    /// </summary>
    private sealed class VoiceRoiConfigData
    {
        public Dictionary<string, RoiData>? Monitors { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// Same layout as VoiceRoiConfigData, shared by both lens files.
    /// </summary>
    private sealed class LensRoiConfigData
    {
        public Dictionary<string, RoiData>? Monitors { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>
    /// Rectangle record stored in every file; the positive-size check happens when it is turned
    /// into a Rect on load, not here.
    /// </summary>
    private sealed class RoiData
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
