/*
 * Shows a settings page with three fixed region rows: a large lens, a small lens and a voice area.
 * Each row has its rectangle, a translation engine choice and a hotkey. The rows are rebuilt from
 * the region configuration service whenever any of four change events fires. Editing a region
 * hides the settings window, awaits a new rectangle from the selection service (the other regions
 * are passed as existing ones) and saves it back. Hotkey capture hooks the host window's key
 * preview, deactivation and message stream; every exit goes through EndHotkeyCapture, and the
 * App's BeginHotkeyRegistrationMode call is matched by ScheduleEndHotkeyRegistrationMode on each
 * path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Roi;
using Solraro.App.Services.Transcription;
using Solraro.App.Services.Translation;
using Solraro.App.Windows.Transcription;

namespace Solraro.App.Windows.Roi
{
    public partial class RoiSettingsPage : UserControl
    {
        /// <summary>
        /// Win32 message for a side mouse button press. CaptureWndProc intercepts it so that the
        /// side buttons can be bound as Mouse4 or Mouse5.
        /// </summary>
        private const int WM_XBUTTONDOWN = 0x020B;
        /// <summary>
        /// Labels shown in the engine combo box. EngineToDisplay and DisplayToEngine convert
        /// between these labels and the engine ids stored in app configuration.
        /// </summary>
        private const string EngineDisplayOnline = "Online";
        private const string EngineDisplayOffline = "Solraro V8";
        private readonly IRoiConfigurationService _roiConfigurationService;
        private readonly IRoiSelectionService _roiSelectionService;
        /// <summary>
        /// Optional. When it is null, hotkey texts are empty, the record, reset and engine handlers
        /// return early, and the list shows fallback engines.
        /// </summary>
        private readonly AppConfigurationService? _appConfigurationService;
        /// <summary>
        /// Bound once to RoiList as ItemsSource, so RefreshRoiList clears and refills this same
        /// instance instead of replacing it.
        /// </summary>
        private readonly ObservableCollection<RoiViewModel> _rois = new();

        // Hotkey capture state (lenti + area voce)
        private const string CapturePromptText = "Premi un tasto o pulsante mouse...";
        /// <summary>
        /// None means no capture is running. The three fields below only hold values while this is
        /// not None, and EndHotkeyCapture resets them all together.
        /// </summary>
        private HotkeyCaptureTarget _captureTarget = HotkeyCaptureTarget.None;
        private RoiViewModel? _capturingViewModel;
        /// <summary>
        /// Keeps the exact window whose events were subscribed, so that unsubscribing targets the
        /// same instance.
        /// </summary>
        private Window? _captureWindow;
        private HwndSource? _captureHwndSource;
        /// <summary>
        /// Single transcription window per page. Its Closed handler sets this back to null.
        /// </summary>
        private TranscriptionWindow? _transcriptionWindow;

        /// <summary>
        /// Comparison ignores case. Any other value, including an unknown id, is shown as the
        /// online label.
        /// </summary>
        private static string EngineToDisplay(string engine) =>
            string.Equals(engine, AppConfigurationService.TranslationEngineMarian, StringComparison.OrdinalIgnoreCase)
                ? EngineDisplayOffline : EngineDisplayOnline;

        /// <summary>
        /// Only the offline label maps to the offline engine id. Any other text, such as "Online"
        /// or an unexpected string, becomes the online engine id.
        /// </summary>
        private static string DisplayToEngine(string display) =>
            string.Equals(display, EngineDisplayOffline, StringComparison.OrdinalIgnoreCase)
                ? AppConfigurationService.TranslationEngineMarian : AppConfigurationService.TranslationEngineGoogle;

        /// <summary>
        /// Lets the host check whether key presses are currently being consumed by a capture.
        /// </summary>
        public bool IsCapturingHotkey => _captureTarget != HotkeyCaptureTarget.None;

        public RoiSettingsPage(
            IRoiConfigurationService roiConfigurationService,
            IRoiSelectionService roiSelectionService,
            AppConfigurationService? appConfigurationService = null)
        {
            try
            {
                // Must run before RoiList and EmptyMessage are used below, because those controls
                // are created here.
                InitializeComponent();

                _roiConfigurationService = roiConfigurationService ?? throw new ArgumentNullException(nameof(roiConfigurationService));
                _roiSelectionService = roiSelectionService ?? throw new ArgumentNullException(nameof(roiSelectionService));
                _appConfigurationService = appConfigurationService;

                // Sottoscrivi eventi
                _roiConfigurationService.RoisChanged += OnRoisChanged;
                // All four events share one handler, because any change causes the whole list to
                // be rebuilt.
                _roiConfigurationService.VoiceRoiChanged += OnRoisChanged;
                _roiConfigurationService.LensRoiChanged += OnRoisChanged;
                _roiConfigurationService.LensHorizontalRoiChanged += OnRoisChanged;

                // Inizializza lista
                RoiList.ItemsSource = _rois;
                RefreshRoiList();

                // Cleanup: annulla la cattura allo scaricamento, disconnetti eventi alla chiusura della finestra
                Unloaded += (_, _) => CancelHotkeyCapture();
                // Deferred to Loaded because Window.GetWindow only finds a window once the page is
                // inside a window's tree.
                Loaded += (s, e) =>
                {
                    var window = Window.GetWindow(this);
                    if (window != null)
                    {
                    // Salva riferimento per cleanup
                        EventHandler? closedHandler = null;
                        // On window close the page detaches from the service events, so the
                        // service stops calling back into a page that is gone.
                        closedHandler = (s2, e2) =>
                        {
                            try
                            {
                                if (_roiConfigurationService != null)
                                {
                                    _roiConfigurationService.RoisChanged -= OnRoisChanged;
                                    _roiConfigurationService.VoiceRoiChanged -= OnRoisChanged;
                                    _roiConfigurationService.LensRoiChanged -= OnRoisChanged;
                                    _roiConfigurationService.LensHorizontalRoiChanged -= OnRoisChanged;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Cleanup errors are only logged, so closing the window is not
                                // interrupted.
                                FileLogger.Instance.WriteLine("RoiSettingsPage", $"Errore durante cleanup: {ex}");
                            }
                        };
                        window.Closed += closedHandler;
                    }
                };
            }
            catch (Exception ex)
            {
            // Logged and then rethrown, so whoever creates the page still sees the failure.
            FileLogger.Instance.WriteLine("RoiSettingsPage", $"Errore nel costruttore: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Service events may arrive on another thread. Dispatcher.Invoke is synchronous, so the
        /// raising thread waits until the list has been rebuilt on the UI thread.
        /// </summary>
        private void OnRoisChanged(object? sender, EventArgs e)
        {
            // Usa Dispatcher per thread safety
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => RefreshRoiList());
            }
            else
            {
                RefreshRoiList();
            }
        }

        private void RefreshRoiList()
        {
            try
            {
                // Cancelled first because the row being captured is about to be discarded. The
                // cancel also restores the row texts and schedules the end of registration mode.
                CancelHotkeyCapture();
                _rois.Clear();
                // One list instance is shared by all three rows' combo boxes, with the offline
                // label first.
                var engineItems = new List<string> { EngineDisplayOffline, EngineDisplayOnline };

                var lensRoi = _roiConfigurationService.GetLensRoi();
                // If no lens rectangle is saved, the service default is shown instead, so both
                // lens rows always have a rectangle.
                var lensRoiRect = lensRoi.HasValue ? lensRoi.Value : _roiConfigurationService.GetDefaultLensRoi();
                // The negative Index values only tag the fixed rows. Which kind a row is gets
                // decided by the Is* flags.
                _rois.Add(new RoiViewModel
                {
                    Index = -3,
                    Name = "Lente Grande",
                    Roi = lensRoiRect,
                    IsVoiceRoi = false,
                    IsLensRoi = true,
                    TranslationEngine = EngineToDisplay(_appConfigurationService?.LensVerticalTranslationEngine ?? AppConfigurationService.TranslationEngineMarian),
                    EngineItems = engineItems,
                    HotkeyDisplayText = GetHotkeyDisplayText(HotkeyCaptureTarget.VerticalLens)
                });

                var lensHorizontalRoi = _roiConfigurationService.GetLensHorizontalRoi();
                var lensHorizontalRoiRect = lensHorizontalRoi.HasValue ? lensHorizontalRoi.Value : _roiConfigurationService.GetDefaultLensHorizontalRoi();
                _rois.Add(new RoiViewModel
                {
                    Index = -4,
                    Name = "Lente Piccola",
                    Roi = lensHorizontalRoiRect,
                    IsVoiceRoi = false,
                    IsLensHorizontalRoi = true,
                    TranslationEngine = EngineToDisplay(_appConfigurationService?.LensHorizontalTranslationEngine ?? AppConfigurationService.TranslationEngineMarian),
                    EngineItems = engineItems,
                    HotkeyDisplayText = GetHotkeyDisplayText(HotkeyCaptureTarget.HorizontalLens)
                });

                var voiceRoi = _roiConfigurationService.GetVoiceRoi();
                // The voice area has no default. When it is unset, Roi is a default Rect and
                // VoiceRoiDefined is false, which makes ModifyRoi_Click start a fresh selection.
                // Without app configuration, the voice row falls back to the online engine id and
                // the lens rows to the offline one.
                _rois.Add(new RoiViewModel
                {
                    Index = -1,
                    Name = "Area voce",
                    Roi = voiceRoi.GetValueOrDefault(),
                    VoiceRoiDefined = voiceRoi.HasValue,
                    IsVoiceRoi = true,
                    TranslationEngine = EngineToDisplay(_appConfigurationService?.VoiceTranslationEngine ?? AppConfigurationService.TranslationEngineGoogle),
                    EngineItems = engineItems,
                    HotkeyDisplayText = GetHotkeyDisplayText(HotkeyCaptureTarget.Voice)
                });

                // Always collapsed, since the three fixed rows are always added.
                EmptyMessage.Visibility = Visibility.Collapsed; // La lista non è mai vuota
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the list can be left partly filled, for
                // example with only the lens rows.
                FileLogger.Instance.WriteLine("RoiSettingsPage", $"Errore in RefreshRoiList: {ex}");
            }
        }

        /// <summary>
        /// Formats the saved modifier and key pair for the given target through
        /// AppConfigurationService.FormatHotkey. Returns an empty text when there is no
        /// configuration or the target is None.
        /// </summary>
        private string GetHotkeyDisplayText(HotkeyCaptureTarget target)
        {
            if (_appConfigurationService == null) return string.Empty;
            return target switch
            {
                HotkeyCaptureTarget.VerticalLens => AppConfigurationService.FormatHotkey(
                    _appConfigurationService.OverlayLensVerticalHotkeyModifier,
                    _appConfigurationService.OverlayLensVerticalHotkeyKey),
                HotkeyCaptureTarget.HorizontalLens => AppConfigurationService.FormatHotkey(
                    _appConfigurationService.OverlayLensHorizontalHotkeyModifier,
                    _appConfigurationService.OverlayLensHorizontalHotkeyKey),
                HotkeyCaptureTarget.Voice => AppConfigurationService.FormatHotkey(
                    _appConfigurationService.OverlayVoiceHotkeyModifier,
                    _appConfigurationService.OverlayVoiceHotkeyKey),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Re-reads every row's hotkey from configuration. This is also what replaces the capture
        /// prompt once a capture ends.
        /// </summary>
        private void UpdateHotkeyDisplayTexts()
        {
            foreach (var vm in _rois)
            {
                var target = GetCaptureTargetFromVm(vm);
                if (target != HotkeyCaptureTarget.None)
                    vm.HotkeyDisplayText = GetHotkeyDisplayText(target);
            }
        }

        /// <summary>
        /// The first matching flag wins. The rows built in RefreshRoiList set only one of them
        /// each.
        /// </summary>
        private static HotkeyCaptureTarget GetCaptureTargetFromVm(RoiViewModel vm)
        {
            if (vm.IsLensRoi) return HotkeyCaptureTarget.VerticalLens;
            if (vm.IsLensHorizontalRoi) return HotkeyCaptureTarget.HorizontalLens;
            if (vm.IsVoiceRoi) return HotkeyCaptureTarget.Voice;
            return HotkeyCaptureTarget.None;
        }

        private void HotkeyRecordButton_Click(object sender, RoutedEventArgs e)
        {
            // Expects the row view model in the button's Tag. Without app configuration there is
            // nowhere to save a hotkey, so nothing starts.
            if (sender is not Button btn || btn.Tag is not RoiViewModel vm || _appConfigurationService == null)
                return;
            var target = GetCaptureTargetFromVm(vm);
            if (target == HotkeyCaptureTarget.None)
                return;
            StartHotkeyCapture(target, vm);
        }

        private void HotkeyResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not RoiViewModel vm || _appConfigurationService == null)
                return;
            var target = GetCaptureTargetFromVm(vm);
            if (target == HotkeyCaptureTarget.None)
                return;
            // Default bindings: Ctrl+F1 for the large lens, Ctrl+F2 for the small lens and Ctrl+F3
            // for the voice area.
            const string defaultModifier = "Ctrl";
            var (resetModifier, defaultKey) = target switch
            {
                HotkeyCaptureTarget.VerticalLens => (defaultModifier, "F1"),
                HotkeyCaptureTarget.HorizontalLens => (defaultModifier, "F2"),
                HotkeyCaptureTarget.Voice => (defaultModifier, "F3"),
                _ => (string.Empty, string.Empty)
            };
            ResetHotkey(target, resetModifier, defaultKey);
        }

        private void StartHotkeyCapture(HotkeyCaptureTarget target, RoiViewModel vm)
        {
            // Registration mode is entered before any other check. That is why the early return
            // below has to schedule its end, to keep the two calls paired.
            if (Application.Current is App startApp)
                startApp.BeginHotkeyRegistrationMode();
            // Only one capture runs at a time. A capture already running is ended here without
            // scheduling the end of registration mode, because the new capture continues in that
            // mode.
            if (_captureTarget != HotkeyCaptureTarget.None)
                EndHotkeyCapture();

            var window = Window.GetWindow(this);
            if (window == null)
            {
                if (Application.Current is App earlyApp)
                    earlyApp.ScheduleEndHotkeyRegistrationMode();
                return;
            }

            _captureTarget = target;
            _capturingViewModel = vm;
            _captureWindow = window;
            // The prompt stays on the row until a commit or a cancel refreshes the texts.
            vm.HotkeyDisplayText = CapturePromptText;

            // PreviewKeyDown on the window sees keys before the focused control does, so keys can
            // be swallowed during capture.
            window.PreviewKeyDown += CaptureWindow_PreviewKeyDown;
            // Switching to another window cancels the capture.
            window.Deactivated += CaptureWindow_Deactivated;

            // The handle is zero if the native window does not exist yet. In that case only
            // keyboard capture works and side mouse buttons are not seen.
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd != IntPtr.Zero)
            {
                _captureHwndSource = HwndSource.FromHwnd(hwnd);
                _captureHwndSource?.AddHook(CaptureWndProc);
            }
        }

        /// <summary>
        /// Does nothing when no capture is active, so Unloaded, RefreshRoiList, deactivation and
        /// Escape can all call it freely.
        /// </summary>
        private void CancelHotkeyCapture()
        {
            if (_captureTarget == HotkeyCaptureTarget.None)
                return;
            EndHotkeyCapture();
            UpdateHotkeyDisplayTexts();
            if (Application.Current is App cancelApp)
                cancelApp.ScheduleEndHotkeyRegistrationMode();
        }

        /// <summary>
        /// Only unhooks events and resets the capture state. Restoring row texts and ending
        /// registration mode are left to the callers.
        /// </summary>
        private void EndHotkeyCapture()
        {
            if (_captureWindow != null)
            {
                _captureWindow.PreviewKeyDown -= CaptureWindow_PreviewKeyDown;
                _captureWindow.Deactivated -= CaptureWindow_Deactivated;
                _captureWindow = null;
            }
            if (_captureHwndSource != null)
            {
                _captureHwndSource.RemoveHook(CaptureWndProc);
                _captureHwndSource = null;
            }
            _captureTarget = HotkeyCaptureTarget.None;
            _capturingViewModel = null;
        }

        private void CaptureWindow_Deactivated(object? sender, EventArgs e) => CancelHotkeyCapture();

        private void CaptureWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (_captureTarget == HotkeyCaptureTarget.None)
                return;
            // Every key is swallowed during capture, including lone modifiers and unsupported
            // keys, so none of them reach the page's controls.
            e.Handled = true;
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. For
            // example, Alt+A arrives as System with SystemKey A, and this line turns it back into
            // A.
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            // Escape always cancels, so it can never be bound as a hotkey.
            if (key == System.Windows.Input.Key.Escape)
            {
                CancelHotkeyCapture();
                return;
            }
            // A modifier pressed alone keeps waiting for the main key.
            if (IsModifierKey(key))
                return;
            var keyStr = KeyToConfigString(key);
            // Unsupported keys such as arrows are ignored, and the capture stays active.
            if (keyStr == null)
                return;
            var modifierStr = GetModifierString(System.Windows.Input.Keyboard.Modifiers);
            CommitHotkeyCapture(modifierStr, keyStr);
        }

        private IntPtr CaptureWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (_captureTarget != HotkeyCaptureTarget.None && msg == WM_XBUTTONDOWN)
            {
                // For this message the high word of wParam identifies the button: 1 for the first
                // side button and 2 for the second. For example, 0x00020000 gives 2, which becomes
                // Mouse5.
                var xButton = (int)((wParam.ToInt64() >> 16) & 0xFFFF);
                if (xButton == 1 || xButton == 2)
                {
                    handled = true;
                    // Side buttons are always saved with the modifier "None", whatever keys are
                    // held.
                    CommitHotkeyCapture("None", xButton == 1 ? "Mouse4" : "Mouse5");
                }
            }
            // Always returns zero. Setting handled is what stops WPF from processing the message
            // further.
            return IntPtr.Zero;
        }

        private void CommitHotkeyCapture(string modifier, string key)
        {
            if (_appConfigurationService == null)
                return;
            // Copied before EndHotkeyCapture resets _captureTarget to None. Without this copy the
            // switch below would only ever see None.
            var target = _captureTarget;
            EndHotkeyCapture();
            switch (target)
            {
                case HotkeyCaptureTarget.VerticalLens:
                    _appConfigurationService.OverlayLensVerticalHotkeyModifier = modifier;
                    _appConfigurationService.OverlayLensVerticalHotkeyKey = key;
                    break;
                case HotkeyCaptureTarget.HorizontalLens:
                    _appConfigurationService.OverlayLensHorizontalHotkeyModifier = modifier;
                    _appConfigurationService.OverlayLensHorizontalHotkeyKey = key;
                    break;
                case HotkeyCaptureTarget.Voice:
                    _appConfigurationService.OverlayVoiceHotkeyModifier = modifier;
                    _appConfigurationService.OverlayVoiceHotkeyKey = key;
                    break;
                default:
                    return; // nothing was persisted
            }
            // The new combination is shown, the App re-registers its hotkeys from configuration,
            // and the committed key is passed along when the end of registration mode is
            // scheduled.
            UpdateHotkeyDisplayTexts();
            ReregisterAppHotkeys();
            if (Application.Current is App commitApp)
                commitApp.ScheduleEndHotkeyRegistrationMode(key);
        }

        private void ResetHotkey(HotkeyCaptureTarget target, string modifier, string key)
        {
            if (_appConfigurationService == null)
                return;
            // Only a capture on the same target is cancelled. A capture running on another row
            // continues.
            if (_captureTarget == target)
                CancelHotkeyCapture();
            switch (target)
            {
                case HotkeyCaptureTarget.VerticalLens:
                    _appConfigurationService.OverlayLensVerticalHotkeyModifier = modifier;
                    _appConfigurationService.OverlayLensVerticalHotkeyKey = key;
                    break;
                case HotkeyCaptureTarget.HorizontalLens:
                    _appConfigurationService.OverlayLensHorizontalHotkeyModifier = modifier;
                    _appConfigurationService.OverlayLensHorizontalHotkeyKey = key;
                    break;
                case HotkeyCaptureTarget.Voice:
                    _appConfigurationService.OverlayVoiceHotkeyModifier = modifier;
                    _appConfigurationService.OverlayVoiceHotkeyKey = key;
                    break;
            }
            UpdateHotkeyDisplayTexts();
            ReregisterAppHotkeys();
        }

        private static void ReregisterAppHotkeys()
        {
            if (Application.Current is App app)
                app.ReregisterGenericHotkeysFromConfig();
        }

        /// <summary>
        /// The Windows keys count as modifiers here too, so pressing only Win keeps the capture
        /// waiting.
        /// </summary>
        private static bool IsModifierKey(System.Windows.Input.Key key) =>
            key is System.Windows.Input.Key.LeftShift or System.Windows.Input.Key.RightShift
                or System.Windows.Input.Key.LeftCtrl or System.Windows.Input.Key.RightCtrl
                or System.Windows.Input.Key.LeftAlt or System.Windows.Input.Key.RightAlt
                or System.Windows.Input.Key.LWin or System.Windows.Input.Key.RWin;

        /// <summary>
        /// Held modifiers collapse into one saved value by priority. Ctrl+Alt becomes "AltGr" and
        /// Ctrl+Shift becomes "CtrlShift". Ctrl+Alt+Shift also gives "AltGr", Alt+Shift gives
        /// "Alt", and Win combined with any other modifier loses the Win part.
        /// </summary>
        private static string GetModifierString(System.Windows.Input.ModifierKeys modifiers)
        {
            var hasCtrl = modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control);
            var hasAlt = modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt);
            var hasShift = modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift);
            var hasWin = modifiers.HasFlag(System.Windows.Input.ModifierKeys.Windows);
            if (hasCtrl && hasAlt) return "AltGr";
            if (hasCtrl && hasShift) return "CtrlShift";
            if (hasCtrl) return "Ctrl";
            if (hasAlt) return "Alt";
            if (hasShift) return "Shift";
            if (hasWin) return "Win";
            return "None";
        }

        /// <summary>
        /// Supports F1–F12, numpad 0–9, the top-row digits, the letters A–Z, Enter, Tab and Space;
        /// any other key gives null. Each range relies on the WPF Key members being consecutive.
        /// For example, F5 minus F1 plus 1 is 5, giving "F5", and NumPad3 gives "NUMPAD3".
        /// </summary>
        private static string? KeyToConfigString(System.Windows.Input.Key key)
        {
            if (key >= System.Windows.Input.Key.F1 && key <= System.Windows.Input.Key.F12)
                return $"F{key - System.Windows.Input.Key.F1 + 1}";
            if (key >= System.Windows.Input.Key.NumPad0 && key <= System.Windows.Input.Key.NumPad9)
                return $"NUMPAD{key - System.Windows.Input.Key.NumPad0}";
            if (key >= System.Windows.Input.Key.D0 && key <= System.Windows.Input.Key.D9)
                return ((char)('0' + ((int)key - (int)System.Windows.Input.Key.D0))).ToString();
            if (key >= System.Windows.Input.Key.A && key <= System.Windows.Input.Key.Z)
                return ((char)('A' + ((int)key - (int)System.Windows.Input.Key.A))).ToString();
            return key switch
            {
                System.Windows.Input.Key.Return => "ENTER",
                System.Windows.Input.Key.Tab => "TAB",
                System.Windows.Input.Key.Space => "SPACE",
                _ => null
            };
        }

        private async void ModifyRoi_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is RoiViewModel roiVm)
            {
                // Snapshot of the saved voice area, so it can be written back if saving the new
                // one throws.
                System.Windows.Rect? originalVoiceRoi = null;
                if (roiVm.IsVoiceRoi)
                    originalVoiceRoi = _roiConfigurationService.GetVoiceRoi();

                // Holds every other region, so the rectangle being edited is never listed as an
                // existing one.
                var existingRois = new List<System.Windows.Rect>();
                var roiRects = _roiConfigurationService.GetRois().ToList();
                var voiceRoi = _roiConfigurationService.GetVoiceRoi();

                // Il ROI in modifica non è "esistente": non va incluso nella lista.
                if (roiVm.IsVoiceRoi)
                {
                    existingRois.AddRange(roiRects);
                    AddLensRoiToExisting(existingRois);
                    AddLensHorizontalRoiToExisting(existingRois);
                }
                else if (roiVm.IsLensRoi)
                {
                    existingRois.AddRange(roiRects);
                    if (voiceRoi.HasValue) existingRois.Add(voiceRoi.Value);
                    AddLensHorizontalRoiToExisting(existingRois);
                }
                else if (roiVm.IsLensHorizontalRoi)
                {
                    existingRois.AddRange(roiRects);
                    if (voiceRoi.HasValue) existingRois.Add(voiceRoi.Value);
                    AddLensRoiToExisting(existingRois);
                }

                // The settings window is hidden while the user selects. The finally block shows it
                // again even if the selection throws.
                var settingsWindow = Window.GetWindow(this) as SettingsWindow;
                if (settingsWindow != null) settingsWindow.Hide();

                try
                {
                    // For the voice row, roiToEdit is null when no area is defined yet, which
                    // starts a fresh selection. The current voice area is passed only when a lens
                    // is being edited.
                    var roiRect = await _roiSelectionService.SelectRoiAsync(
                        existingRois,
                        isInventory: false,
                        roiToEdit: roiVm.IsVoiceRoi ? (roiVm.VoiceRoiDefined ? roiVm.Roi : null) : roiVm.Roi,
                        voiceRoi: roiVm.IsVoiceRoi ? null : voiceRoi,
                        allowResize: true,
                        applyAreaConstraints: false);
                    if (roiRect.HasValue)
                    {
                        try
                        {
                            if (roiVm.IsVoiceRoi)
                            {
                                _roiConfigurationService.SetVoiceRoi(roiRect);
                                // The saved voice area is read back and compared to the selection
                                // within 0.1 on each of X, Y, Width and Height. A mismatch only
                                // shows a warning.
                                var verifyRoi = _roiConfigurationService.GetVoiceRoi();
                                if (!verifyRoi.HasValue ||
                                    Math.Abs(verifyRoi.Value.X - roiRect.Value.X) > 0.1 ||
                                    Math.Abs(verifyRoi.Value.Y - roiRect.Value.Y) > 0.1 ||
                                    Math.Abs(verifyRoi.Value.Width - roiRect.Value.Width) > 0.1 ||
                                    Math.Abs(verifyRoi.Value.Height - roiRect.Value.Height) > 0.1)
                                {
                                    System.Windows.MessageBox.Show("Attenzione: il ROI voce potrebbe non essere stato salvato correttamente. Riprova.",
                                        "Avviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                            }
                            else if (roiVm.IsLensRoi)
                            {
                                (System.Windows.Application.Current as App)?.ClearAdaptiveRoiSessionOverrides();
                                _roiConfigurationService.SetLensRoi(roiRect.Value);
                            }
                            else if (roiVm.IsLensHorizontalRoi)
                            {
                                (System.Windows.Application.Current as App)?.ClearAdaptiveRoiSessionOverrides();
                                _roiConfigurationService.SetLensHorizontalRoi(roiRect.Value);
                            }
                        }
                        catch (Exception saveEx)
                        {
                            System.Windows.MessageBox.Show("Errore nel salvataggio: " + saveEx.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                            // Only the voice area has a snapshot to restore. A failed lens save is
                            // just reported.
                            if (roiVm.IsVoiceRoi && originalVoiceRoi.HasValue)
                            {
                                try
                                {
                                    _roiConfigurationService.SetVoiceRoi(originalVoiceRoi);
                                }
                                catch
                                {
                                    // Ignora silenziosamente
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (settingsWindow != null) settingsWindow.Show();
                }
            }
        }

        private void DeleteRoi_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is RoiViewModel roiVm)
            {
                // Only the voice row can be deleted. The lens rows are reset to their defaults
                // through ResetLensRoi_Click instead.
                if (roiVm.IsLensRoi || roiVm.IsLensHorizontalRoi)
                    return;
                if (!roiVm.IsVoiceRoi)
                    return;
                if (System.Windows.MessageBox.Show(
                    $"Eliminare {roiVm.Name}?",
                    "Conferma eliminazione",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Saving null leaves the voice area undefined, so its row shows no rectangle
                    // and the next edit starts a fresh selection.
                    _roiConfigurationService.SetVoiceRoi(null);
                }
            }
        }

        private void AddLensRoiToExisting(List<System.Windows.Rect> existingRois)
        {
            var lensRoi = _roiConfigurationService.GetLensRoi();
            if (lensRoi.HasValue)
                existingRois.Add(lensRoi.Value);
        }

        private void AddLensHorizontalRoiToExisting(List<System.Windows.Rect> existingRois)
        {
            var lensHorizontalRoi = _roiConfigurationService.GetLensHorizontalRoi();
            if (lensHorizontalRoi.HasValue)
                existingRois.Add(lensHorizontalRoi.Value);
        }

        /// <summary>
        /// Saving null clears the lens override. The next refresh then shows the service default
        /// rectangle for that lens.
        /// </summary>
        private void ResetLensRoi_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is RoiViewModel roiVm && roiVm.IsAnyLensRoi)
            {
                try
                {
                    (System.Windows.Application.Current as App)?.ClearAdaptiveRoiSessionOverrides();
                    if (roiVm.IsLensHorizontalRoi)
                        _roiConfigurationService.SetLensHorizontalRoi(null);
                    else
                        _roiConfigurationService.SetLensRoi(null);
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.WriteLine("RoiSettingsPage", $"Errore ripristino ROI lente verticale: {ex}");
                            System.Windows.MessageBox.Show("Errore: " + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void LensTranslationEngineComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo || combo.Tag is not RoiViewModel vm || _appConfigurationService == null)
                return;
            // Because of the TwoWay binding, this handler also runs when the template first sets
            // SelectedItem. Nothing was selected before then, so that is no user change: the engine
            // is not saved again and the fallback is kept.
            if (!vm.ShowsTranslationEngine || e.RemovedItems.Count == 0)
                return;
            if (combo.SelectedItem is not string selected || string.IsNullOrWhiteSpace(selected))
                return;
            // An unexpected label is saved as the online engine, because of how DisplayToEngine
            // maps its input.
            var engine = DisplayToEngine(selected);
            if (vm.IsVoiceRoi)
                _appConfigurationService.VoiceTranslationEngine = engine;
            else if (vm.IsLensHorizontalRoi)
                _appConfigurationService.LensHorizontalTranslationEngine = engine;
            else if (vm.IsLensRoi)
                _appConfigurationService.LensVerticalTranslationEngine = engine;
            // Cambiare esplicitamente il motore di un ROI ne azzera il fallback online.
            LensTranslationRouterService.ResetOnlineFallbackFor(vm.IsLensRoi, vm.IsLensHorizontalRoi, vm.IsVoiceRoi);
        }

        private void ShowLensTranscription_Click(object sender, RoutedEventArgs e)
        {
            ShowTranscriptionWindow(TranscriptSource.Lens);
        }

        private void ShowVoiceTranscription_Click(object sender, RoutedEventArgs e)
        {
            ShowTranscriptionWindow(TranscriptSource.Voice);
        }

        private void ShowTranscriptionWindow(TranscriptSource source)
        {
            try
            {
                if (Application.Current is not App app)
                    return;

                TranscriptionStore store;
                try
                {
                    // If reading the store throws, no window is opened.
                    store = app.TranscriptionStore;
                }
                catch
                {
                    return;
                }

                // An already open window is reused: it is reloaded with the requested source and
                // brought to the front.
                if (_transcriptionWindow != null)
                {
                    _transcriptionWindow.Reload(source);
                    _transcriptionWindow.Activate();
                    return;
                }

                var owner = Window.GetWindow(this);
                if (owner == null)
                    return;

                var window = new TranscriptionWindow(store, source)
                {
                    Owner = owner
                };
                // Clearing the field on close lets the next click create a new window.
                window.Closed += (_, _) =>
                {
                    _transcriptionWindow = null;
                };
                _transcriptionWindow = window;
                window.Show();
            }
            catch
            {
                // Evita crash UI: la finestra di dettaglio non deve bloccare le impostazioni ROI.
            }
        }

        /// <summary>
        /// Row view model. Only HotkeyDisplayText raises change notifications, because the other
        /// values are set once when RefreshRoiList builds the row, and any change rebuilds the
        /// whole list.
        /// </summary>
        private sealed class RoiViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            public int Index { get; set; }
            public string Name { get; set; } = string.Empty;
            public System.Windows.Rect Roi { get; set; }
            /// <summary>False se l'area voce non è configurata.</summary>
            public bool VoiceRoiDefined { get; set; }
            public bool IsVoiceRoi { get; set; }
            public bool IsLensRoi { get; set; }
            public bool IsLensHorizontalRoi { get; set; }
            public bool IsAnyLensRoi => IsLensRoi || IsLensHorizontalRoi;
            public bool ShowsTranslationEngine => IsAnyLensRoi || IsVoiceRoi;
            /// <summary>
            /// Holds a display label, not an engine id. It starts as the offline label until
            /// RefreshRoiList sets it.
            /// </summary>
            public string TranslationEngine { get; set; } = EngineDisplayOffline;
            public List<string> EngineItems { get; set; } = new();

            private string _hotkeyDisplayText = string.Empty;
            public string HotkeyDisplayText
            {
                get => _hotkeyDisplayText;
                set
                {
                    // Assigning the same text again raises no change event.
                    if (_hotkeyDisplayText == value) return;
                    _hotkeyDisplayText = value;
                    OnPropertyChanged();
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each value other than None matches one row kind and one modifier and key pair in app
        /// configuration.
        /// </summary>
        private enum HotkeyCaptureTarget
        {
            None,
            VerticalLens,
            HorizontalLens,
            Voice
        }
    }
}
