/*
 * Holds the state that a WPF overlay binds to: translated text labels, a frame that follows the
 * lens, debug OCR boxes, a voice ROI highlight, a voice subtitle and online-fallback warnings.
 * Callers pass rectangles in screen pixels. ScreenPxToMonitorRelativeDip turns them into DIPs
 * relative to the overlay monitor, using the monitor origin from the bounds provider (or
 * ScreenBoundsHelper) and the DPI of the monitor under a point. The results are kept in fields and
 * raised as property changes one by one. Two producers share Items: SetRegions adds plain labels,
 * and SetFullScreenLensRegions adds lens labels that it also records in _fullScreenLensItems under
 * _fullScreenLensLock, so each producer can remove only its own labels. The warning flags are
 * recomputed from LensTranslationRouterService's static flags when a session toggles or when the
 * router raises OnlineFallbackUiChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Solraro.App.Services.Display;
using Solraro.App.Services.Overlay;
using Solraro.App.Services.Translation;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Roi;
using System.Windows.Threading;
using Solraro.App.Services.Logging;

namespace Solraro.App.ViewModels;

public sealed class TranslationOverlayViewModel : ViewModelBase
{
    /// <summary>
    /// Optional. When it is null, most conversions fall back to
    /// ScreenBoundsHelper.GetSafeScreenBounds, but UpdateLensRuntimeInfoFromScreenRect then returns
    /// without updating its text.
    /// </summary>
    private readonly IScreenBoundsProvider? _screenBoundsProvider;
    private readonly IRoiConfigurationService? _roiConfigurationService;
    /// <summary>
    /// Read only in SetFullScreenLensRegions to pick the label colour from the configured lens
    /// engine. When it is null the engine counts as "Google".
    /// </summary>
    private readonly AppConfigurationService? _appConfigurationService;

    // Smart Micro-Throttling: stato precedente delle regioni
    private List<(Rect Roi, Rect Bounds, string TranslatedText)>? _lastRegionsState = null;

    /// <summary>
    /// The labels that SetFullScreenLensRegions put into Items. SetRegions skips these when it
    /// removes old labels, so lens labels survive a region refresh.
    /// </summary>
    private readonly List<TranslationOverlayItem> _fullScreenLensItems = new();
    /// <summary>
    /// Held by SetRegions, the full-screen lens methods and HasFullScreenLensItems while they read
    /// or change _fullScreenLensItems together with Items.
    /// </summary>
    private readonly object _fullScreenLensLock = new();

    // Lens follow frame (cornice rossa persistente che segue la Lente Smart)
    private bool _isLensSessionActive;
    private bool _isHorizontalLensSessionActive;
    private bool _hasLensFollowFrame;
    /// <summary>
    /// Follow-frame geometry in DIP relative to the overlay monitor. ClearLensFollowFrame resets
    /// only _hasLensFollowFrame, so these values keep the last position.
    /// </summary>
    private double _lensFollowFrameLeftDip;
    private double _lensFollowFrameTopDip;
    private double _lensFollowFrameWidthDip;
    private double _lensFollowFrameHeightDip;
    private string _lensRuntimeInfoText = string.Empty;
    private bool _hasLensOnlineFallbackWarning;
    private bool _isVoiceSessionActive;
    private bool _hasVoiceOnlineFallbackWarning;

    /// <summary>
    /// Raised only by RequestCloseLens. The view model itself takes no other action when the lens
    /// is closed.
    /// </summary>
    public event Action? LensCloseRequested;
    /// <summary>
    /// Together with the follow frame and the capture suppression flag, decides whether the close
    /// affordance is shown.
    /// </summary>
    private bool _lensRoiAnchored;
    private bool _lensCloseHovered;

    public bool IsLensSessionActive => _isLensSessionActive;

    /// <summary>
    /// HasAnyLensSessionActive is re-notified only when SetProperty reports a change. The warning
    /// is re-synced on every call, so a repeated call still picks up a router flag that changed
    /// meanwhile.
    /// </summary>
    public void SetLensSessionActive(bool active)
    {
        if (SetProperty(ref _isLensSessionActive, active))
            RaisePropertyChanged(nameof(HasAnyLensSessionActive));

        SyncOnlineFallbackWarning();
    }

    public bool IsHorizontalLensSessionActive => _isHorizontalLensSessionActive;

    /// <summary>
    /// Horizontal counterpart of SetLensSessionActive, with the same notification and sync rules.
    /// </summary>
    public void SetHorizontalLensSessionActive(bool active)
    {
        if (SetProperty(ref _isHorizontalLensSessionActive, active))
            RaisePropertyChanged(nameof(HasAnyLensSessionActive));

        SyncOnlineFallbackWarning();
    }

    /// <summary>
    /// True while either lens orientation has an active session.
    /// </summary>
    public bool HasAnyLensSessionActive => _isLensSessionActive || _isHorizontalLensSessionActive;
    public bool HasLensFollowFrame => _hasLensFollowFrame;
    public double LensFollowFrameLeft => _lensFollowFrameLeftDip;
    public double LensFollowFrameTop => _lensFollowFrameTopDip;
    public double LensFollowFrameWidth => _lensFollowFrameWidthDip;
    public double LensFollowFrameHeight => _lensFollowFrameHeightDip;
    public string LensRuntimeInfoText => _lensRuntimeInfoText;
    public bool HasLensOnlineFallbackWarning => _hasLensOnlineFallbackWarning;
    /// <summary>
    /// Fixed text. Its change notification is raised together with the flag only so that bindings
    /// refresh.
    /// </summary>
    public string LensOnlineFallbackWarningText => "Traduttore Online non disponibile — sto usando Solraro V8 offline";

    public bool IsVoiceSessionActive => _isVoiceSessionActive;

    /// <summary>
    /// Unlike the lens setters, the voice warning is re-synced only when the session flag actually
    /// changes.
    /// </summary>
    public void SetVoiceSessionActive(bool active)
    {
        if (SetProperty(ref _isVoiceSessionActive, active))
            SyncVoiceOnlineFallbackWarning();
    }

    public bool HasVoiceOnlineFallbackWarning => _hasVoiceOnlineFallbackWarning;
    public string VoiceOnlineFallbackWarningText => "Traduttore Online non disponibile — sto usando Solraro V8 offline";

    /// <summary>
    /// The warning needs something to sit on: a subtitle or a voice ROI highlight. Without either
    /// it stays collapsed even when the fallback flag is set.
    /// </summary>
    public Visibility VoiceFallbackWarningVisibility =>
        _hasVoiceOnlineFallbackWarning && (SubtitleItem is not null || _hasVoiceRoiHighlight)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Anchors to the subtitle when one exists, otherwise to the voice ROI highlight. The highlight
    /// coordinates survive ClearVoiceRoiHighlight, so they hold the last position.
    /// </summary>
    public double VoiceFallbackWarningLeft =>
        SubtitleItem is null ? _voiceRoiHighlightLeftDip : SubtitleLeft;

    public double VoiceFallbackWarningTop
    {
        get
        {
            var roiTop = SubtitleItem is null ? _voiceRoiHighlightTopDip : SubtitleTop;
            // Places the warning above the anchor with a 4 DIP gap, never above the top edge.
            // Example: anchor top 50 and measured height 24 give 22, while anchor top 20 gives
            // max(0, -8) = 0.
            return Math.Max(0d, roiTop - 4d - CalculateVoiceFallbackWarningHeight());
        }
    }

    /// <summary>
    /// Uses the same anchor as left and top. CalculateVoiceFallbackWarningHeight also reads this
    /// width to wrap the text.
    /// </summary>
    public double VoiceFallbackWarningMaxWidth =>
        SubtitleItem is null ? _voiceRoiHighlightWidthDip : SubtitleMaxWidth;
    public bool LensRoiAnchored => _lensRoiAnchored;
    /// <summary>
    /// Shown only when a follow frame exists, the ROI is anchored and capture suppression is off.
    /// </summary>
    public bool ShowLensCloseAffordance =>
        _hasLensFollowFrame && _lensRoiAnchored && !_suppressLensCloseAffordanceForCapture;
    /// <summary>
    /// The hint hides while the pointer is over the close control, but the affordance stays.
    /// </summary>
    public bool ShowLensCloseHint => ShowLensCloseAffordance && !_lensCloseHovered;

    private bool _suppressLensCloseAffordanceForCapture;

    /// <summary>
    /// Returns early when nothing changes, so no redundant notifications are raised. While
    /// suppressed, both the affordance and the hint read as hidden.
    /// </summary>
    public void SetLensCloseAffordanceSuppressedForCapture(bool suppressed)
    {
        if (_suppressLensCloseAffordanceForCapture == suppressed)
            return;

        _suppressLensCloseAffordanceForCapture = suppressed;
        RaisePropertyChanged(nameof(ShowLensCloseAffordance));
        RaisePropertyChanged(nameof(ShowLensCloseHint));
    }

    public void SetLensRoiAnchored(bool anchored)
    {
        if (_lensRoiAnchored == anchored)
            return;

        _lensRoiAnchored = anchored;
        // Leaving the anchored state resets the hover flag, so the hint shows again the next time
        // the ROI is anchored.
        if (!anchored)
            _lensCloseHovered = false;

        RaisePropertyChanged(nameof(LensRoiAnchored));
        RaisePropertyChanged(nameof(ShowLensCloseAffordance));
        RaisePropertyChanged(nameof(ShowLensCloseHint));
    }

    public void SetLensCloseHovered(bool hovered)
    {
        if (_lensCloseHovered == hovered)
            return;

        _lensCloseHovered = hovered;
        // Only the hint depends on hover, so only it is notified.
        RaisePropertyChanged(nameof(ShowLensCloseHint));
    }

    public void RequestCloseLens()
    {
        LensCloseRequested?.Invoke();
    }

    /// <summary>
    /// Win32 imports used by GetDpiScaleForPoint to read the effective DPI of the monitor nearest a
    /// point.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(System.Drawing.Point pt, uint dwFlags);

    [System.Runtime.InteropServices.DllImport("Shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    // OCR Debug bounding boxes
    public ObservableCollection<DebugOcrBoxViewModel> DebugOcrBoxes { get; } = new();
    /// <summary>
    /// Debug capture frame in monitor-relative DIP. It is set from the optional capture ROI that
    /// SetDebugOcrBoxes receives.
    /// </summary>
    private bool _hasDebugOcrCaptureFrame;
    private double _debugOcrCaptureFrameLeftDip;
    private double _debugOcrCaptureFrameTopDip;
    private double _debugOcrCaptureFrameWidthDip;
    private double _debugOcrCaptureFrameHeightDip;

    public bool HasDebugOcrCaptureFrame => _hasDebugOcrCaptureFrame;
    public double DebugOcrCaptureFrameLeft => _debugOcrCaptureFrameLeftDip;
    public double DebugOcrCaptureFrameTop => _debugOcrCaptureFrameTopDip;
    public double DebugOcrCaptureFrameWidth => _debugOcrCaptureFrameWidthDip;
    public double DebugOcrCaptureFrameHeight => _debugOcrCaptureFrameHeightDip;

    public void UpdateLensFollowFrameFromScreenRect(Rect rectScreenPx)
    {
        // The monitor origin subtracted from the screen coordinates comes from the provider, or
        // from ScreenBoundsHelper when there is no provider.
        var monitorPx = _screenBoundsProvider?.GetBounds() ?? Solraro.App.Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();
        var (leftDip, topDip, widthDip, heightDip) = ScreenPxToMonitorRelativeDip(rectScreenPx, monitorPx);
        _lensFollowFrameLeftDip = leftDip;
        _lensFollowFrameTopDip = topDip;
        _lensFollowFrameWidthDip = widthDip;
        _lensFollowFrameHeightDip = heightDip;
        // Properties that decide visibility are notified only the first time the frame appears.
        // The coordinates are notified on every update so that the frame follows the lens.
        if (!_hasLensFollowFrame)
        {
            _hasLensFollowFrame = true;
            RaisePropertyChanged(nameof(HasLensFollowFrame));
            RaisePropertyChanged(nameof(ShowLensCloseAffordance));
            RaisePropertyChanged(nameof(ShowLensCloseHint));
        }
        RaisePropertyChanged(nameof(LensFollowFrameLeft));
        RaisePropertyChanged(nameof(LensFollowFrameTop));
        RaisePropertyChanged(nameof(LensFollowFrameWidth));
        RaisePropertyChanged(nameof(LensFollowFrameHeight));
    }

    public void UpdateLensRuntimeInfoFromScreenRect(Rect rectScreenPx)
    {
        // Without a provider, or with a monitor of zero size, this returns and the previous text
        // stays.
        var monitor = _screenBoundsProvider?.GetBounds();
        if (monitor is null || monitor.Value.Width <= 0 || monitor.Value.Height <= 0)
            return;

        // Works on raw screen pixels, not DIP, so the percentage does not depend on DPI. Example:
        // 960x540 on 1920x1080 gives 518400 / 2073600 * 100 = 25.0, shown as "W: 960px  H: 540px
        // Area: 25.0%".
        var areaPercent = rectScreenPx.Width * rectScreenPx.Height / (monitor.Value.Width * monitor.Value.Height) * 100.0;
        _lensRuntimeInfoText = $"W: {rectScreenPx.Width:F0}px  H: {rectScreenPx.Height:F0}px  Area: {areaPercent:F1}%";
        RaisePropertyChanged(nameof(LensRuntimeInfoText));
    }

    private void UpdateDebugOcrCaptureFrameFromScreenRect(Rect? rectScreenPx)
    {
        // A null rectangle, or one with no positive size, changes nothing. Inside SetDebugOcrBoxes
        // the frame was just hidden by ClearDebugOcrBoxes, so it stays hidden.
        if (rectScreenPx is not { } rect || rect.Width <= 0 || rect.Height <= 0)
            return;

        var monitorPx = _screenBoundsProvider?.GetBounds() ?? Solraro.App.Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();
        var (leftDip, topDip, widthDip, heightDip) = ScreenPxToMonitorRelativeDip(rect, monitorPx);
        _debugOcrCaptureFrameLeftDip = leftDip;
        _debugOcrCaptureFrameTopDip = topDip;
        _debugOcrCaptureFrameWidthDip = widthDip;
        _debugOcrCaptureFrameHeightDip = heightDip;

        if (!_hasDebugOcrCaptureFrame)
        {
            _hasDebugOcrCaptureFrame = true;
            RaisePropertyChanged(nameof(HasDebugOcrCaptureFrame));
        }

        RaisePropertyChanged(nameof(DebugOcrCaptureFrameLeft));
        RaisePropertyChanged(nameof(DebugOcrCaptureFrameTop));
        RaisePropertyChanged(nameof(DebugOcrCaptureFrameWidth));
        RaisePropertyChanged(nameof(DebugOcrCaptureFrameHeight));
    }

    private void ClearDebugOcrCaptureFrame()
    {
        if (!_hasDebugOcrCaptureFrame)
            return;

        // Only the flag is reset. The coordinates keep their last values until the next update.
        _hasDebugOcrCaptureFrame = false;
        RaisePropertyChanged(nameof(HasDebugOcrCaptureFrame));
    }

    public void ClearLensRuntimeInfo()
    {
        // Does nothing when there is no text, so no notification is raised.
        if (string.IsNullOrEmpty(_lensRuntimeInfoText)) return;
        _lensRuntimeInfoText = string.Empty;
        RaisePropertyChanged(nameof(LensRuntimeInfoText));
    }

    public void SetLensOnlineFallbackWarning(bool active)
    {
        // No-op when the flag already matches.
        if (_hasLensOnlineFallbackWarning == active)
            return;

        _hasLensOnlineFallbackWarning = active;
        RaisePropertyChanged(nameof(HasLensOnlineFallbackWarning));
        RaisePropertyChanged(nameof(LensOnlineFallbackWarningText));
    }

    public void ClearLensOnlineFallbackWarning()
        => SetLensOnlineFallbackWarning(false);

    public void SetVoiceOnlineFallbackWarning(bool active)
    {
        if (_hasVoiceOnlineFallbackWarning == active)
            return;

        // The voice flag also drives the visibility and top of the warning (its height is
        // measured), so the layout properties are re-notified too.
        _hasVoiceOnlineFallbackWarning = active;
        RaisePropertyChanged(nameof(HasVoiceOnlineFallbackWarning));
        RaisePropertyChanged(nameof(VoiceOnlineFallbackWarningText));
        NotifyVoiceFallbackWarningLayoutChanged();
    }

    public void ClearVoiceOnlineFallbackWarning()
        => SetVoiceOnlineFallbackWarning(false);

    private void SyncOnlineFallbackWarning()
    {
        // On only when a lens session is active and the router reports fallback for that same
        // orientation. Example: vertical session active and only horizontal fallback set gives
        // false.
        var fallbackActive =
            (_isLensSessionActive && LensTranslationRouterService.IsVerticalOnlineFallbackActive) ||
            (_isHorizontalLensSessionActive && LensTranslationRouterService.IsHorizontalOnlineFallbackActive);
        SetLensOnlineFallbackWarning(fallbackActive);
    }

    private void SyncVoiceOnlineFallbackWarning()
    {
        // The voice warning follows the router's voice flag only while a voice session is active.
        var fallbackActive = _isVoiceSessionActive && LensTranslationRouterService.IsVoiceOnlineFallbackActive;
        SetVoiceOnlineFallbackWarning(fallbackActive);
    }

    private void NotifyVoiceFallbackWarningLayoutChanged()
    {
        // All four layout values depend on SubtitleItem, the highlight flag and the warning flag,
        // so they are raised together whenever any of these changes.
        RaisePropertyChanged(nameof(VoiceFallbackWarningVisibility));
        RaisePropertyChanged(nameof(VoiceFallbackWarningLeft));
        RaisePropertyChanged(nameof(VoiceFallbackWarningTop));
        RaisePropertyChanged(nameof(VoiceFallbackWarningMaxWidth));
    }

    /// <summary>
    /// Measures the wrapped warning height with WPF FormattedText at 11 units, Segoe UI SemiBold,
    /// and a pixels-per-dip of 1.0.
    /// </summary>
    private double CalculateVoiceFallbackWarningHeight()
    {
        var text = VoiceOnlineFallbackWarningText;
        var maxWidth = VoiceFallbackWarningMaxWidth;
        // A zero width, such as no subtitle and a cleared highlight, skips measuring and uses the
        // 24 DIP minimum.
        if (maxWidth <= 0)
            return 24d;

        try
        {
            var typeface = new Typeface(
                new FontFamily("Segoe UI"),
                FontStyles.Normal,
                FontWeights.SemiBold,
                FontStretches.Normal);

            var formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                11,
                Brushes.Black,
                1.0);

            // Leaves 16 DIP for horizontal padding, with a 40 DIP floor. Then 8 DIP is added and
            // the result is at least 24. Example: one line about 15 high gives max(24, 23) = 24.
            formattedText.MaxTextWidth = Math.Max(40d, maxWidth - 16d);
            return Math.Max(24d, formattedText.Height + 8d);
        }
        catch
        {
            // Any failure while building the text falls back to the minimum height.
            return 24d;
        }
    }

    /// <summary>
    /// Handler for the router's static event, which may be raised off the UI thread. On another
    /// thread the sync runs synchronously through Dispatcher.Invoke. Without Application.Current
    /// nothing runs.
    /// </summary>
    private void OnOnlineFallbackUiChanged()
    {
        if (Application.Current?.Dispatcher.CheckAccess() == true)
        {
            SyncOnlineFallbackWarning();
            SyncVoiceOnlineFallbackWarning();
        }
        else
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                SyncOnlineFallbackWarning();
                SyncVoiceOnlineFallbackWarning();
            });
        }
    }

    public void ClearLensFollowFrame()
    {
        // Resets only the flag and the properties that depend on it. The coordinates are kept.
        if (!_hasLensFollowFrame)
            return;
        _hasLensFollowFrame = false;
        RaisePropertyChanged(nameof(HasLensFollowFrame));
        RaisePropertyChanged(nameof(ShowLensCloseAffordance));
        RaisePropertyChanged(nameof(ShowLensCloseHint));
    }

    // Voice evidence ROI highlight rectangle
    private bool _hasVoiceRoiHighlight;
    /// <summary>
    /// Voice ROI highlight in monitor-relative DIP. When there is no subtitle, the voice fallback
    /// warning also anchors to it.
    /// </summary>
    private double _voiceRoiHighlightLeftDip;
    private double _voiceRoiHighlightTopDip;
    private double _voiceRoiHighlightWidthDip;
    private double _voiceRoiHighlightHeightDip;

    public bool HasVoiceRoiHighlight => _hasVoiceRoiHighlight;
    public double VoiceRoiHighlightLeft => _voiceRoiHighlightLeftDip;
    public double VoiceRoiHighlightTop => _voiceRoiHighlightTopDip;
    public double VoiceRoiHighlightWidth => _voiceRoiHighlightWidthDip;
    public double VoiceRoiHighlightHeight => _voiceRoiHighlightHeightDip;

    public void UpdateVoiceRoiHighlightFromScreenRect(Rect rectScreenPx)
    {
        var monitorPx = _screenBoundsProvider?.GetBounds() ?? Solraro.App.Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();
        var (leftDip, topDip, widthDip, heightDip) = ScreenPxToMonitorRelativeDip(rectScreenPx, monitorPx);
        _voiceRoiHighlightLeftDip = leftDip;
        _voiceRoiHighlightTopDip = topDip;
        _voiceRoiHighlightWidthDip = widthDip;
        _voiceRoiHighlightHeightDip = heightDip;
        if (!_hasVoiceRoiHighlight)
        {
            _hasVoiceRoiHighlight = true;
            RaisePropertyChanged(nameof(HasVoiceRoiHighlight));
        }
        RaisePropertyChanged(nameof(VoiceRoiHighlightLeft));
        RaisePropertyChanged(nameof(VoiceRoiHighlightTop));
        RaisePropertyChanged(nameof(VoiceRoiHighlightWidth));
        RaisePropertyChanged(nameof(VoiceRoiHighlightHeight));
        // Moving the highlight can move the voice warning, which anchors here when there is no
        // subtitle.
        NotifyVoiceFallbackWarningLayoutChanged();
    }

    public void ClearVoiceRoiHighlight()
    {
        if (!_hasVoiceRoiHighlight)
            return;
        _hasVoiceRoiHighlight = false;
        RaisePropertyChanged(nameof(HasVoiceRoiHighlight));
        // Hiding the highlight can collapse the voice warning, so its layout is re-notified.
        NotifyVoiceFallbackWarningLayoutChanged();
    }

    /// <summary>
    /// Shared by SetRegions and the full-screen lens methods. Which labels belong to the lens is
    /// known only through _fullScreenLensItems.
    /// </summary>
    public ObservableCollection<TranslationOverlayItem> Items { get; } = new();

    private string _subtitleDisplayText = string.Empty;
    private TranslationOverlayItem? _subtitleItem;
    private List<(string OriginalText, string TranslatedText)>? _subtitleTexts = null;  // Lista completa di (testo originale, testo tradotto)
    /// <summary>
    /// Index into _subtitleTexts of the entry shown. ScrollSubtitle moves it within the list
    /// bounds.
    /// </summary>
    private int _subtitleCurrentIndex = 0;
    /// <summary>
    /// The ROI from the last list-based SetSubtitle, already in monitor-relative DIP. Its width is
    /// SubtitleMaxWidth and also sets the wrap width for the height calculation. A default Rect
    /// gives width 0.
    /// </summary>
    private Rect _subtitleRoi = default;
    /// <summary>
    /// Set by SetSubtitleFocused. While true, SetSubtitle keeps the scrolled index instead of
    /// jumping to the given or latest entry.
    /// </summary>
    private bool _isSubtitleFocused = false;

    // Sottotitoli Voice/Radar: singola etichetta unica

    public TranslationOverlayViewModel(
        IScreenBoundsProvider? screenBoundsProvider = null,
        IRoiConfigurationService? roiConfigurationService = null,
        AppConfigurationService? appConfigurationService = null)
    {
        _screenBoundsProvider = screenBoundsProvider;
        _roiConfigurationService = roiConfigurationService;
        _appConfigurationService = appConfigurationService;
        // The subscription keeps both warnings in step with router fallback changes that happen
        // outside a session toggle.
        LensTranslationRouterService.OnlineFallbackUiChanged += OnOnlineFallbackUiChanged;
    }

    public TranslationOverlayItem? SubtitleItem
    {
        get => _subtitleItem;
        set
        {
            // There is no equality check, so every assignment raises all subtitle properties and
            // the warning layout, even when the same item is set again.
            _subtitleItem = value;
            RaisePropertyChanged(nameof(SubtitleItem));
            RaisePropertyChanged(nameof(SubtitleVisibility));
            RaisePropertyChanged(nameof(SubtitleText));
            RaisePropertyChanged(nameof(SubtitleLeft));
            RaisePropertyChanged(nameof(SubtitleTop));
            RaisePropertyChanged(nameof(SubtitleMaxWidth));
            RaisePropertyChanged(nameof(SubtitleHeight));
            NotifyVoiceFallbackWarningLayoutChanged();
        }
    }

    public Visibility SubtitleVisibility => SubtitleItem is null ? Visibility.Collapsed : Visibility.Visible;
    
    /// <summary>
    /// Read from the text list and index, not from SubtitleItem. The single-string SetSubtitle
    /// overload therefore does not change this value.
    /// </summary>
    public string SubtitleText => GetCurrentSubtitleText();
    
    public double SubtitleLeft => SubtitleItem?.Left ?? 0;
    public double SubtitleTop => SubtitleItem?.Top ?? 0;
    /// <summary>
    /// Zero after the list is cleared, because the stored ROI is reset to default.
    /// </summary>
    public double SubtitleMaxWidth => _subtitleRoi.Width;
    public double SubtitleHeight => CalculateSubtitleHeight();

    private string GetCurrentSubtitleText()
    {
        // Empty when there is no list, and also when the index is out of range.
        if (_subtitleTexts == null || _subtitleTexts.Count == 0)
            return string.Empty;

        if (_subtitleCurrentIndex >= 0 && _subtitleCurrentIndex < _subtitleTexts.Count)
            return _subtitleTexts[_subtitleCurrentIndex].TranslatedText;

        return string.Empty;
    }

    /// <summary>
    /// Measures the wrapped height of the current entry in Segoe UI Bold at 18, then adds 24 for
    /// padding. The result is never below 30.
    /// </summary>
    private double CalculateSubtitleHeight()
    {
        var currentText = GetCurrentSubtitleText();
        if (string.IsNullOrWhiteSpace(currentText))
            return 30d;
        
        var maxWidth = _subtitleRoi.Width - 24;
        // A ROI 24 DIP wide or narrower leaves no room to wrap, so the minimum is used.
        if (maxWidth <= 0)
            return 30d;

        try
        {
            var typeface = new Typeface(
                new FontFamily("Segoe UI"),
                FontStyles.Normal,
                FontWeights.Bold,
                FontStretches.Normal);

            var formattedText = new FormattedText(
                currentText,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                18d,
                Brushes.Black,
                1.0);

            formattedText.MaxTextWidth = maxWidth;
            var textHeight = formattedText.Height;
            var totalHeight = textHeight + 24;
            return Math.Max(30d, totalHeight);
        }
        catch
        {
            // Fallback: approssimazione basata sulla lunghezza del testo
            var estimatedCharsPerLine = Math.Max(10, (int)(maxWidth / 10.8)); // Approx 10.8px per char con font 18pt e line-height
            // Example for the estimate: maxWidth 540 gives 50 characters per line, so 120
            // characters take 3 lines and 3 * 18 * 1.2 + 24 = 88.8.
            var lines = Math.Max(1, (int)Math.Ceiling((double)currentText.Length / estimatedCharsPerLine));
            var estimatedHeight = (lines * 18d * 1.2) + 24; // 18pt font * 1.2 line-height + padding 24
            return Math.Max(30d, estimatedHeight);
        }
    }

    /// <summary>
    /// Debug boxes are cleared first, even when the regions then turn out unchanged. The regions
    /// are reduced to a snapshot sorted by ROI top, then left. If the snapshot matches the last
    /// one, Items is left as it is. Otherwise all non-lens labels are replaced by one label per
    /// region.
    /// </summary>
    public void SetRegions(IEnumerable<TranslatedRegion> regions)
    {
        ClearDebugOcrBoxes();

        var logger = FileLogger.Instance;
        // Materialised once because the regions are enumerated for the snapshot, the log and the
        // layout.
        var regionsList = regions.ToList();
        logger.WriteLine("TranslationOverlayViewModel", $"SetRegions chiamato con {regionsList.Count} regioni");

        // Smart Micro-Throttling: Verifica se lo stato è cambiato
        var currentState = regionsList
            .Select(r => (Roi: r.Roi, Bounds: r.Bounds, TranslatedText: r.TranslatedText))
            .OrderBy(x => x.Roi.Top)
            .ThenBy(x => x.Roi.Left)
            .ToList();

        // Because the snapshot is sorted, the same regions passed in a different order still count
        // as unchanged.
        if (AreRegionsIdentical(_lastRegionsState, currentState))
        {
            logger.WriteLine("TranslationOverlayViewModel", "Regioni identiche, skip aggiornamento UI");
            return;
        }
        // Stored before the labels are built. A region whose label fails to build is therefore not
        // retried by an identical later call.
        _lastRegionsState = currentState;

        // Clear existing items
        lock (_fullScreenLensLock)
        {
            // Iterates over a copy because removing from Items while enumerating it would throw.
            var oldItems = Items.ToList();
            foreach (var item in oldItems)
            {
                // Lens labels are owned by the full-screen methods and stay on screen.
                if (!_fullScreenLensItems.Contains(item))
                {
                    try { if (Items.Contains(item)) Items.Remove(item); } catch (Exception) { }
                }
            }
        }

        // Create simple labels for each region - VELOCE come WinForms
        var placedLabels = new List<Rect>();
        
        // Get overlay bounds (lo stesso usato da TranslationOverlayViewModel)
        var overlayBounds = _screenBoundsProvider?.GetBounds() ?? Solraro.App.Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();
        
        // Labels are added top to bottom by the vertical centre of their bounds. Example: bounds
        // at top 100 height 40 (centre 120) come before top 90 height 80 (centre 130).
        foreach (var region in regionsList.OrderBy(r => r.Bounds.Top + (r.Bounds.Height / 2d)))
        {
            try
            {
                // The label shows DisplayText when present. The item still carries TranslatedText
                // as its main text.
                var labelText = region.DisplayText ?? region.TranslatedText ?? string.Empty;
                var (monitorLeftDip, monitorTopDip, monitorWidthDip, monitorHeightDip) =
                    ScreenPxToMonitorRelativeDip(region.Bounds, overlayBounds);

                double posLeft = monitorLeftDip;
                double posTop = monitorTopDip;
                double posW = monitorWidthDip;
                double posH = monitorHeightDip;
                
                // Clamp to prevent going above screen
                if (posTop < 0) posTop = 0;
                // The OCR font size in pixels is divided by the DPI scale of the monitor under the
                // centre of the bounds. Example: 24 px at scale 1.5 gives 16 DIP.
                var posFontSize = ScreenPxFontSizeToDip(region.FontSize, region.Bounds);
                
                // Create label VELOCE come WinForms - usando le dimensioni di Bounds come riferimento
                var item = new TranslationOverlayItem(
                    region.TranslatedText ?? string.Empty,
                    region.Bounds,
                    region.Roi,                    
                    posLeft,
                    posTop,
                    posW,
                    posH,
                    forceExactWidth: true,
                    preferredWidth: posW,   // Usa Bounds.Width come in WinForms
                    preferredHeight: posH,  // Usa Bounds.Height come in WinForms
                    fixedFontSizePx: posFontSize,
                    displayText: labelText);
                
                Items.Add(item);
                placedLabels.Add(new Rect(posLeft, posTop, posW, posH));
                logger.WriteLine("TranslationOverlayViewModel", 
                    $"Aggiungo etichetta da regione: Pos: ({posLeft:F2}, {posTop:F2})DIP, Size: ({posW:F2}x{posH:F2})DIP (da Bounds come lente)");
            }
            catch (Exception ex)
            {
                // A region that fails is logged and skipped. The remaining regions still get
                // labels.
                logger.WriteLine("TranslationOverlayViewModel", $"Errore creando etichetta: {ex.Message}");
            }
        }
        
        logger.WriteLine("TranslationOverlayViewModel", $"Totale etichette nell'UI: {Items.Count}");
    }

    /// <summary>
    /// Shows debug OCR boxes and an optional capture frame. With boxes present, it also removes
    /// every label in Items, lens labels included, so only the boxes remain. With no boxes it
    /// returns early and the labels stay.
    /// </summary>
    public void SetDebugOcrBoxes(IReadOnlyList<DebugOcrBoxInfo> boxes, Rect? captureRoiScreenPx = null)
    {
        ClearDebugOcrBoxes();
        UpdateDebugOcrCaptureFrameFromScreenRect(captureRoiScreenPx);

        if (boxes == null || boxes.Count == 0)
        {
            RaisePropertyChanged(nameof(DebugOcrBoxes));
            return;
        }

        var monitorPx = _screenBoundsProvider?.GetBounds() ?? Solraro.App.Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();
        foreach (var box in boxes)
        {
            // As for the labels, each box is made relative to the overlay monitor and scaled by the
            // DPI of the monitor under its centre. For example, a 300 px wide box at 1.5 scale
            // becomes 200 DIP.
            var (xDip, yDip, boxWidthDip, boxHeightDip) = ScreenPxToMonitorRelativeDip(box.BoundsScreenPx, monitorPx);
            // Floored at 1 DIP so that a box with zero size is still drawn.
            var widthDip = Math.Max(1.0, boxWidthDip);
            var heightDip = Math.Max(1.0, boxHeightDip);

            DebugOcrBoxes.Add(new DebugOcrBoxViewModel(
                xDip,
                yDip,
                widthDip,
                heightDip,
                box.Index,
                box.Text,
                box.ShowIndexLabel,
                box.IsRadarPassPreview));
        }

        foreach (var item in Items.ToList())
        {
            // Unlike SetRegions, this removes every entry, including labels recorded in
            // _fullScreenLensItems.
            try { if (Items.Contains(item)) Items.Remove(item); } catch { }
        }
        _fullScreenLensItems.Clear();
        // The region labels are gone, so the next SetRegions must rebuild them even when its
        // regions are the same as before.
        _lastRegionsState = null;

        RaisePropertyChanged(nameof(DebugOcrBoxes));
    }

    /// <summary>Solo riquadri verdi (passate Radar); pulisce i riquadri arancio della lente.</summary>
    public void SetAdaptiveRadarPassBoxes(IReadOnlyList<DebugOcrBoxInfo> boxes)
    {
        // Same conversion as SetDebugOcrBoxes, but the capture frame stays hidden
        // (ClearDebugOcrBoxes hid it) and Items is not touched.
        ClearDebugOcrBoxes();

        if (boxes == null || boxes.Count == 0)
        {
            RaisePropertyChanged(nameof(DebugOcrBoxes));
            return;
        }

        var monitorPx = _screenBoundsProvider?.GetBounds() ?? Solraro.App.Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();
        foreach (var box in boxes)
        {
            var (xDip, yDip, boxWidthDip, boxHeightDip) = ScreenPxToMonitorRelativeDip(box.BoundsScreenPx, monitorPx);
            var widthDip = Math.Max(1.0, boxWidthDip);
            var heightDip = Math.Max(1.0, boxHeightDip);

            DebugOcrBoxes.Add(new DebugOcrBoxViewModel(
                xDip,
                yDip,
                widthDip,
                heightDip,
                box.Index,
                box.Text,
                box.ShowIndexLabel,
                box.IsRadarPassPreview));
        }

        RaisePropertyChanged(nameof(DebugOcrBoxes));
    }

    public void ClearDebugOcrBoxes()
    {
        // A change is raised only when there was something to clear. The capture frame is cleared
        // in every case.
        if (DebugOcrBoxes.Count > 0)
        {
            DebugOcrBoxes.Clear();
            RaisePropertyChanged(nameof(DebugOcrBoxes));
        }
        ClearDebugOcrCaptureFrame();
    }
    

    /// <summary>
    /// Smart Micro-Throttling: Verifica se due stati di regioni sono identici
    /// Confronta Rect di ROI e Bounds (con tolleranza di 0.1px) e stringhe translatedText
    /// </summary>
    private static bool AreRegionsIdentical(
        List<(Rect Roi, Rect Bounds, string TranslatedText)>? oldState,
        List<(Rect Roi, Rect Bounds, string TranslatedText)> newState)
    {
        // Two empty states count as identical. An empty SetRegions after a reset therefore returns
        // early, which works because the labels were already removed.
        if ((oldState == null || oldState.Count == 0) && (newState == null || newState.Count == 0)) return true;
        if (oldState == null || oldState.Count == 0 || newState == null || newState.Count == 0) return false;
        if (oldState.Count != newState.Count) return false;

        // Compares entry by entry in sorted order. This relies on both lists having been sorted
        // the same way in SetRegions.
        for (int i = 0; i < oldState.Count; i++)
        {
            var old = oldState[i];
            var current = newState[i];

            // Check Rect con tolleranza; le etichette sono posizionate dai Bounds, quindi anche
            // testo spostato nello stesso ROI è un cambio
            if (Moved(old.Roi, current.Roi) || Moved(old.Bounds, current.Bounds))
            {
                return false;
            }

            // Check testo tradotto
            if (old.TranslatedText != current.TranslatedText)
            {
                return false;
            }
        }

        return true;

        // The tolerance is 0.1 on each edge and size. Example: Left 100.05 against 100.0 counts as
        // unmoved, while 100.2 counts as moved.
        static bool Moved(Rect a, Rect b) =>
            Math.Abs(a.Left - b.Left) > 0.1 ||
            Math.Abs(a.Top - b.Top) > 0.1 ||
            Math.Abs(a.Width - b.Width) > 0.1 ||
            Math.Abs(a.Height - b.Height) > 0.1;
    }

    /// <summary>
    /// Calcola posizione per etichetta a destra (anteprima pulita)
    /// </summary>
    private static (double posX, double posY) CalculateRightPosition(
        Rect roi,
        double boundsYpx,
        double width,
        double height,
        List<Rect> allRois,
        List<Rect> placedLabels,
        double screenWidth)
    {
        // ROIs equal by value to the target are left out, so the label is never tested against its
        // own ROI.
        var otherRois = allRois.Where(r => !r.Equals(roi)).ToList();

        // Try RIGHT
        var posX = roi.Right + 4;
        var posY = boundsYpx;
        var labelRect = new Rect(posX, posY, width, height);

        // The first choice is 4 DIP to the right, kept only if it fits within screenWidth and
        // overlaps no other ROI or placed label. Example: ROI right 1800 and width 200 give 2004 >
        // 1920, so the left side is tried.
        if (posX + width <= screenWidth && !OverlapsWithAnyRoi(labelRect, otherRois) && !OverlapsWithAnyRect(labelRect, placedLabels))
        {
            return (posX, posY);
        }

        // Try LEFT
        posX = roi.Left - 4 - width;
        posY = boundsYpx;
        labelRect = new Rect(posX, posY, width, height);

        if (posX >= 0 && !OverlapsWithAnyRoi(labelRect, otherRois) && !OverlapsWithAnyRect(labelRect, placedLabels))
        {
            return (posX, posY);
        }

        // If left-right fails, return right as fallback
        return (roi.Right + 4, boundsYpx);
    }
    /// <summary>
    /// Ottiene lo scale DPI per un punto usando un punto-centro o il metodo con fallback
    /// </summary>
    private static double GetDpiScaleForPoint(System.Drawing.Point pt)
    {
        // The DPI is read from the monitor nearest the point, so a point outside every monitor
        // still resolves.
        try
        {
            const uint MONITOR_DEFAULTTONEAREST = 2;
            var hMon = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
            const int MDT_EFFECTIVE_DPI = 0;
            if (hMon != IntPtr.Zero)
            {
                // A zero return is success. The vertical effective DPI over 96 is the scale, e.g.
                // 144 gives 1.5.
                if (GetDpiForMonitor(hMon, MDT_EFFECTIVE_DPI, out uint dpiX, out uint dpiY) == 0 && dpiY > 0)
                    return dpiY / 96.0;
            }
        }
        catch
        {
            // Ignore and fallback
        }

        try
        {
            // Second choice: the DPI of a Graphics object on the desktop window, used when the
            // per-monitor query fails or throws.
            using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiY / 96.0;
        }
        catch
        {
            // Fallback
        }

        // Last resort is no scaling, so pixels are taken as DIP.
        return 1.0;
    }

    /// <summary>
    /// Converte un rect in pixel schermo in DIP relativi al monitor dato,
    /// usando lo scale DPI del monitor che contiene il punto indicato.
    /// </summary>
    private static (double leftDip, double topDip, double widthDip, double heightDip) ScreenPxToMonitorRelativeDip(
        Rect boundsScreenPx,
        System.Drawing.Rectangle monitorScreenPx)
        => DipConverter.ScreenPxToMonitorRelativeDip(
            boundsScreenPx.Left, boundsScreenPx.Top, boundsScreenPx.Width, boundsScreenPx.Height,
            monitorScreenPx.Left, monitorScreenPx.Top,
            (cx, cy) => GetDpiScaleForPoint(new System.Drawing.Point(cx, cy)));

    private static double ScreenPxFontSizeToDip(double fontSizePx, Rect boundsScreenPx)
    {
        // The centre is truncated to whole pixels before the DPI lookup.
        var center = new System.Drawing.Point(
            (int)(boundsScreenPx.Left + boundsScreenPx.Width / 2.0),
            (int)(boundsScreenPx.Top + boundsScreenPx.Height / 2.0));
        return fontSizePx / GetDpiScaleForPoint(center);
    }

    private Rect VoiceRoiScreenPxToMonitorRelativeDip(Rect roiScreenPx)
    {
        // Converts the voice ROI to a DIP Rect with the same conversion as the other overlays, so
        // the subtitle layout works in overlay coordinates.
        var monitorScreenPx = _screenBoundsProvider?.GetBounds() ?? Solraro.App.Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();
        var (left, top, width, height) = ScreenPxToMonitorRelativeDip(roiScreenPx, monitorScreenPx);
        return new Rect(left, top, width, height);
    }

    /// <summary>
    /// Calcola la posizione per l'etichetta ottimizzata per sottotitoli.
    /// Larghezza etichetta = larghezza ROI, posizione = sopra il ROI con margine top/bottom.
    /// </summary>
    private static (double posX, double posY, double width) CalculateSubtitleLabelPosition(
        Rect roiDip,
        double labelHeight)
    {
        // Larghezza etichetta = larghezza ROI
        var width = roiDip.Width;
        
        // tL.Left sia uguale al ROI.Left
        var posX = roiDip.Left + (roiDip.Width / 2d) - (width / 2d);
        
        // tL.Top deve essere uguale a tR.Top - (tL.Bottom - tL.Top)
        // Dove ROI.Top >= label.Bottom, quindi: roiTop - labelHeight - margine
        var marginBelow = 8d;
        var marginAbove = 8d;
        
        double posY;
        // The label goes above the ROI when there is room for it plus the 8 DIP margin, otherwise
        // 8 DIP below it. Example: ROI top 100 and label height 60 give 100 >= 68, so posY is 32;
        // with ROI top 40 it goes to Bottom + 8.
        if (roiDip.Top >= labelHeight + marginBelow)
        {
            posY = roiDip.Top - labelHeight - marginAbove;
        }
        else
        {
            posY = roiDip.Bottom + marginBelow;
        }
        
        return (posX, posY, width);
    }

    private static bool OverlapsWithAnyRoi(Rect labelRect, List<Rect> allRois)
    {
        foreach (var roi in allRois)
        {
            // WPF's Rect.Intersect returns Empty only when the rectangles do not meet, so
            // rectangles that just share an edge count as overlapping.
            if (!Rect.Intersect(labelRect, roi).IsEmpty)
                return true;
        }
        return false;
    }

    private static bool OverlapsWithAnyRect(Rect labelRect, List<Rect> otherRects)
    {
        foreach (var rect in otherRects)
        {
            // Same edge rule as OverlapsWithAnyRoi, applied to the labels placed so far.
            if (!Rect.Intersect(labelRect, rect).IsEmpty)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A blank text hides the subtitle. Otherwise the item carries no position and the text list,
    /// index and ROI stay as they were, so SubtitleText and SubtitleMaxWidth keep their previous
    /// values.
    /// </summary>
    public void SetSubtitle(string translatedText, Rect bounds)
    {
        if (string.IsNullOrWhiteSpace(translatedText))
        {
            SubtitleItem = null;
            return;
        }

        // Sottotitolo riceve bounds e roi ma li ignora per la posizione — usa la posizione salvata nella ROI
        SubtitleItem = new TranslationOverlayItem(
            translatedText,
            bounds, // bounds
            bounds, // roi (stesso bounds) - NON USATO per posizione
            posLeft: null, // NON specifica posizione - usa quella salvata nella ROI
            posTop: null, // NON specifica posizione - usa quella salvata nella ROI
            posW: null, // NON specifica dimensione - viene calcolata da SubtitleLeft e SubtitleMaxWidth
            posH: null); // NON specifica dimensione - viene calcolata da SubtitleTop
    }

    public void SetSubtitle(IReadOnlyList<(string OriginalText, string TranslatedText)> texts, int currentIndex, Rect bounds, Rect roi)
    {
        // An empty or null list resets the list, the index and the ROI, and hides the subtitle.
        if (texts == null || texts.Count == 0)
        {
            SubtitleItem = null;
            _subtitleTexts = null;
            _subtitleCurrentIndex = 0;
            _subtitleRoi = default;
            // SubtitleItem's setter raised these before _subtitleRoi was reset, so they are raised
            // again with the cleared values.
            RaisePropertyChanged(nameof(SubtitleMaxWidth));
            RaisePropertyChanged(nameof(SubtitleHeight));
            NotifyVoiceFallbackWarningLayoutChanged();
            return;
        }

        // The scrolled index is kept only while focused, when a list already existed and the old
        // index still fits. Example: index 2 with a new list of 5 entries stays at 2; with a new
        // list of 2 entries it falls through to currentIndex or the last entry.
        var keepScrolledIndex = _isSubtitleFocused && _subtitleTexts != null && _subtitleCurrentIndex < texts.Count;
        _subtitleTexts = texts.ToList();
        // roi è in pixel schermo: convertire in DIP relativi al monitor prima di usarlo come bounding box per il layout
        var roiDip = VoiceRoiScreenPxToMonitorRelativeDip(roi);
        _subtitleRoi = roiDip;
        
        // Se currentIndex è valido, usa quello, altrimenti usa il più recente (ultimo)
        if (keepScrolledIndex)
        {
            // While the pointer is over the subtitle, the entry the user scrolled to stays, as
            // long as it is still in the new list.
        }
        else if (currentIndex >= 0 && currentIndex < _subtitleTexts.Count)
        {
            // A valid currentIndex from the caller is used as given.
            _subtitleCurrentIndex = currentIndex;
        }
        else
        {
            // An out-of-range currentIndex, such as -1, selects the latest entry.
            _subtitleCurrentIndex = _subtitleTexts.Count - 1; // Ultimo
        }
        
        var currentText = GetCurrentSubtitleText();
        // A blank current entry hides the subtitle, although the list and ROI are still stored.
        if (!string.IsNullOrWhiteSpace(currentText))
        {
            // Calcola la posizione dell'etichetta usando i parametri di configurazione
            var labelHeight = CalculateSubtitleHeight();
            var (posX, posY, width) = CalculateSubtitleLabelPosition(
                roiDip,
                labelHeight);
            
            // Crea un'unica etichetta fissa sopra il ROI
            // Il testo verrà cambiato dall'esterno quando necessario
            SubtitleItem = new TranslationOverlayItem(
                currentText,
                bounds, // bounds
                roiDip, // roi (in DIP relativi al monitor, deve matchare GetSubtitleRoiDip)
                posLeft: posX,
                posTop: posY,
                posW: width,  // Larghezza = sempre la larghezza del ROI
                posH: 1000d, // Altezza grande per evitare overlap verticale tra righe consecutive; WrapPanel limitato a SubtitleMaxWidth fa il wrap
                forceExactWidth: true);
        }
        else
        {
            // Setting null here also re-notifies the warning layout, so the voice warning falls
            // back to the highlight anchor.
            SubtitleItem = null;
        }
    }

    /// <summary>
    /// Positive delta moves to older entries. Example: with 5 entries at index 4, delta 1 gives 3,
    /// and delta -3 from 3 gives 6, clamped to 4.
    /// </summary>
    public void ScrollSubtitle(int delta)
    {
        // Scroll verso l'alto (delta positivo) mostra testo precedente, verso il basso (delta negativo) mostra testo più recente
        if (_subtitleTexts == null || _subtitleTexts.Count == 0)
            return;

        var newIndex = _subtitleCurrentIndex - delta; // Inverso: scroll up = indietro nel tempo
        newIndex = Math.Max(0, Math.Min(newIndex, _subtitleTexts.Count - 1));

        // Scrolling past either end changes nothing, so no notification is raised.
        if (newIndex != _subtitleCurrentIndex)
        {
            _subtitleCurrentIndex = newIndex;
            // Notifica solo per aggiornare il testo e l'altezza, la posizione rimane fissa
            RaisePropertyChanged(nameof(SubtitleText));
            RaisePropertyChanged(nameof(SubtitleHeight));
            
            // Aggiorna l'item se presente (solo il testo, posizione resta fissa sopra il ROI)
            if (SubtitleItem != null && _subtitleTexts.Count > 0)
            {
                var newText = GetCurrentSubtitleText();
                // Keeps the bounds of the current item. Only the text and the layout are rebuilt.
                var currentBounds = SubtitleItem.Bounds;
                // roi è già in DIP monitor-relativo (salvato da SetSubtitle): non ri-convertire
                var roiDip = _subtitleRoi;
                
                // Mantiene la posizione fissa sopra il ROI
                var labelHeight = CalculateSubtitleHeight();
                // The height is measured again for the new text, so a taller entry can move the
                // label from above the ROI to below it.
                var (posX, posY, width) = CalculateSubtitleLabelPosition(
                    roiDip,
                    labelHeight);
                
                SubtitleItem = new TranslationOverlayItem(
                    newText,
                    currentBounds,
                    roiDip,
                    posLeft: posX,
                    posTop: posY,
                    posW: width,
                    posH: 1000d,
                    forceExactWidth: true);
            }
        }
    }
    
    public void SetSubtitleFocused(bool focused)
    {
        // Only stored. It takes effect at the next list-based SetSubtitle call.
        _isSubtitleFocused = focused;
    }

    /// <summary>
    /// Replaces the full-screen lens labels. Under the lock it removes the previous lens labels,
    /// then adds one label per region in monitor-relative DIP, coloured by alert state and
    /// configured engine. Time and item count go to LensPipelineProfiler in every case.
    /// </summary>
    public void SetFullScreenLensRegions(IEnumerable<TranslatedRegion> regions, bool isHorizontalLens = false)
    {
        // Timing covers the whole method. Because of the finally block it also covers the early
        // return for an empty list and any caught error.
        var swRender = System.Diagnostics.Stopwatch.StartNew();
        var renderedItemCount = 0;
        try
        {
            var logger = Solraro.App.Services.Logging.FileLogger.Instance;
            var regionsList = regions.ToList();

            // Determina se il motore di traduzione e' Google online (riempimento arancione)
            var normalizedLensEngine = isHorizontalLens
                ? _appConfigurationService?.LensHorizontalTranslationEngine ?? "Google"
                : _appConfigurationService?.LensVerticalTranslationEngine ?? "Google";
            // Compared without regard to case. When the configuration service is missing, the
            // engine is "Google", so labels are orange.
            var isOnlineGoogle = string.Equals(normalizedLensEngine, "Google", StringComparison.OrdinalIgnoreCase);

            logger.WriteLine("TranslationOverlayViewModel", $"SetFullScreenLensRegions chiamato con {regionsList.Count} regioni");

            // MUTEX: Acquisisce lock per evitare race condition con StopFullScreenLens
            lock (_fullScreenLensLock)
            {
                // Rimuove solo le etichette precedenti del Full Screen Lens
                foreach (var fullScreenItem in _fullScreenLensItems.ToList())
                {
                    try
                    {
                        if (Items.Contains(fullScreenItem))
                            Items.Remove(fullScreenItem);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLine("TranslationOverlayViewModel", $"Errore rimozione vecchia etichetta: {ex.Message}");
                    }
                }
                // Emptied before the empty-list check, so a call with no regions still removes the
                // previous lens labels.
                _fullScreenLensItems.Clear();
                
                // Se non ci sono regioni, esce
                if (regionsList.Count == 0)
                    return;

                // Renderizza solo le nuove etichette del Full Screen Lens (sempre monitor-aware)
                var monitorBounds = _screenBoundsProvider?.GetBounds() ?? Solraro.App.Services.Display.ScreenBoundsHelper.GetSafeScreenBounds();
                
                // Regions are added in the order given, with no vertical sorting as in SetRegions.
                foreach (var region in regionsList)
                {
                    try
                    {
                        var (posX, posY, width, height) =
                            ScreenPxToMonitorRelativeDip(region.Bounds, monitorBounds);

                        var labelText = region.DisplayText ?? region.TranslatedText ?? string.Empty;
                        // Same DPI scaling as SetRegions, from the monitor under the centre of the
                        // bounds.
                        var labelFontSizePx = ScreenPxFontSizeToDip(region.FontSize, region.Bounds);
                        // The text is gold for alert regions. Otherwise it is orange when the
                        // configured engine is the online Google one and green for any other
                        // engine.
                        var labelForeground = region.IsAlert
                            ? "#FFFFD700"
                            : (isOnlineGoogle ? "#FF8C00" : "#00FF00");

                        var item = new TranslationOverlayItem(
                            region.TranslatedText ?? string.Empty,
                            region.Bounds,
                            region.Roi,
                            posLeft: posX,
                            posTop: posY,
                            posW: width,
                            posH: height,
                            forceExactWidth: true,
                            preferredWidth: width,
                            preferredHeight: height,
                            fixedFontSizePx: labelFontSizePx,
                            displayText: labelText,
                            foregroundColorHex: labelForeground,
                            isAlert: region.IsAlert);
                        
                        // Every new item is tracked for later removal, but renderedItemCount
                        // counts only the items actually added to Items.
                        _fullScreenLensItems.Add(item);
                        if (!Items.Contains(item))
                        {
                            Items.Add(item);
                            renderedItemCount++;
                        }

                        logger.WriteLine("TranslationOverlayViewModel", 
                            $"Aggiungo etichetta full screen: '{labelText}' " +
                            $"Pos: ({posX:F2}, {posY:F2})DIP Size: ({width:F2}x{height:F2})DIP Font: {labelFontSizePx:F2}DIP (px={region.FontSize:F2})");
                    }
                    catch (Exception ex)
                    {
                        // A failing region is logged and skipped without stopping the others.
                        logger.WriteLine("TranslationOverlayViewModel", $"Errore creando etichetta full screen: {ex.Message}");
                    }
                }
                
                logger.WriteLine("TranslationOverlayViewModel", $"Totale etichette full screen lens: {_fullScreenLensItems.Count}");
            }
        }
        catch (Exception ex)
        {
            // Errors outside the per-region try, such as in configuration or bounds lookup, are
            // logged with the full exception and not rethrown.
            Solraro.App.Services.Logging.FileLogger.Instance.WriteLine(
                "TranslationOverlayViewModel", $"Errore critico in SetFullScreenLensRegions: {ex}");
        }
        finally
        {
            swRender.Stop();
            // Reported in finally, so every call records a render time and a completed scan, even
            // when zero labels were drawn.
            Solraro.App.Services.Logging.LensPipelineProfiler.RecordRenderMs(swRender.ElapsedMilliseconds);
            Solraro.App.Services.Logging.LensPipelineProfiler.CompleteScan(renderedItemCount);
        }
    }

    public bool HasFullScreenLensItems()
    {
        lock (_fullScreenLensLock)
        {
            return _fullScreenLensItems.Count > 0;
        }
    }

    /// <summary>
    /// Removes only the lens labels. Session flags, follow frame, runtime info and warnings stay as
    /// they are, unlike ClearFullScreenLensRegions.
    /// </summary>
    public void ClearFullScreenLensLabelsForCapture()
    {
        lock (_fullScreenLensLock)
        {
            foreach (var fullScreenItem in _fullScreenLensItems.ToList())
            {
                try
                {
                    if (Items.Contains(fullScreenItem))
                        Items.Remove(fullScreenItem);
                }
                catch (Exception)
                {
                }
            }
            _fullScreenLensItems.Clear();
        }
    }

    /// <summary>
    /// Full lens reset under the lock: removes the labels and turns off both sessions, the follow
    /// frame, runtime info, the warning and capture suppression.
    /// </summary>
    public void ClearFullScreenLensRegions()
    {
        // MUTEX: Acquisisce lock per evitare race condition con SetFullScreenLensRegions
        lock (_fullScreenLensLock)
        {
            foreach (var fullScreenItem in _fullScreenLensItems.ToList())
            {
                try
                {
                    if (Items.Contains(fullScreenItem))
                        Items.Remove(fullScreenItem);
                }
                catch (Exception)
                {
                }
            }
            _fullScreenLensItems.Clear();
            // After both sessions are set inactive the sync yields no warning. The explicit clear
            // that follows has the same result either way.
            SetLensSessionActive(false);
            SetHorizontalLensSessionActive(false);
            ClearLensFollowFrame();
            ClearLensRuntimeInfo();
            ClearLensOnlineFallbackWarning();
            // Ends any capture suppression, so a later session starts with the close affordance
            // available.
            SetLensCloseAffordanceSuppressedForCapture(false);
        }
    }
}
