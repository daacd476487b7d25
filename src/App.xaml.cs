/*
 * Shows a splash while the licence is validated, then builds one instance of each service and
 * wires them into the overlay controller, the main panel's view model, the translation overlay
 * window and the tray icon, before starting background update and glossary checks. The controller
 * raises its results from worker threads, and BuildOverlay moves each one onto the dispatcher,
 * where the lens-open flags, the transcript and the lens resize hotkeys are kept in step. Global
 * hotkeys are registered on the main panel's window handle once it exists, and a 50 ms timer polls
 * the side mouse buttons; both paths end in RunHotkeyAction. Screen captures hide the panel and
 * overlay through a counter that overlapping captures share. ExitApplication tears everything down
 * once, in a fixed order, running each step on its own so one failure does not skip the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Solraro.App.Services.Calibration;
using Solraro.App.Services.Capture;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Display;
using Solraro.App.Services.Hotkeys;
using Solraro.App.Services.License;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Ocr;
using Solraro.App.Services.Overlay;
using Solraro.App.Services.Roi;
using Solraro.App.Services.State;
using Solraro.App.Services.Transcription;
using Solraro.App.Services.Translation;
using Solraro.App.Services.Tts;
using Solraro.App.Services.Update;
using Solraro.App.Tray;
using Solraro.App.ViewModels;
using Solraro.App.Windows;

namespace Solraro.App;

/// <summary>
/// Start of the program: licence gate, then one shared instance of each service, the main panel,
/// the tray icon, the global hotkeys and the background update checks.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// WM_HOTKEY is the Win32 message posted to the window that registered a hotkey; HotkeyWndProc
    /// reacts only to it.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// Ids given to RegisterHotKey and returned in WM_HOTKEY's wParam; RunHotkeyAction switches on
    /// them, so they must stay distinct. The first three come from the configuration, and the last
    /// four are the Ctrl resize keys, which exist only while a lens is shown.
    /// </summary>
    private const int HotkeyIdVerticalLens = 0x5301;
    private const int HotkeyIdHorizontalLens = 0x5302;
    private const int HotkeyIdVoice = 0x5303;
    private const int HotkeyIdLensGrow = 0x5304;
    private const int HotkeyIdLensGrowNumpad = 0x5305;
    private const int HotkeyIdLensShrink = 0x5306;
    private const int HotkeyIdLensShrinkNumpad = 0x5307;
    /// <summary>
    /// Main-row and numpad plus and minus, so Ctrl with either key resizes the lens.
    /// </summary>
    private const uint VK_OEM_PLUS = 0xBB;
    private const uint VK_ADD = 0x6B;
    private const uint VK_OEM_MINUS = 0xBD;
    private const uint VK_SUBTRACT = 0x6D;
    /// <summary>Area limits of a resized lens, as fractions of the monitor area.</summary>
    private const double LensResizeMinAreaPercent = 0.02;
    /// <summary>
    /// With 1.0 a lens may grow to cover the whole monitor.
    /// </summary>
    private const double LensResizeMaxAreaPercent = 1.0;
    /// <summary>
    /// Win32 RegisterHotKey modifier flags; MOD_NOREPEAT stops a held key from sending repeated
    /// WM_HOTKEY messages.
    /// </summary>
    private const uint MOD_ALT = 0x1;
    private const uint MOD_CONTROL = 0x2;
    private const uint MOD_SHIFT = 0x4;
    private const uint MOD_WIN = 0x8;
    private const uint MOD_NOREPEAT = 0x4000;
    /// <summary>
    /// Side mouse buttons, read with GetAsyncKeyState by the poll timer and matched to configured
    /// keys named "Mouse4" and "Mouse5".
    /// </summary>
    private const int VK_XBUTTON1 = 0x05;
    private const int VK_XBUTTON2 = 0x06;
    /// <summary>
    /// Delay used by ScheduleEndHotkeyRegistrationMode before hotkeys are live again.
    /// </summary>
    private const int HotkeyRegistrationResumeDelayMs = 400;

    /// <summary>
    /// Null until BuildServicesAndPanel runs; methods that can run earlier check for null or
    /// return.
    /// </summary>
    private AppConfigurationService? _config;
    private IScreenBoundsProvider? _screenBoundsProvider;
    private RoiConfigurationService? _roiConfig;
    private RoiSelectionService? _roiSelection;
    private OverlayStateService? _stateService;
    private ScreenCaptureService? _captureService;
    private RapidOcrService? _ocrService;
    private WindowsTtsService? _ttsService;
    private GoogleTranslateService? _googleTranslator;
    private Ct2MarianTranslator? _marianTranslator;
    private OverlayController? _controller;
    private MainViewModel? _mainViewModel;
    private MainWindow? _mainWindow;
    private TrayIconService? _trayIcon;
    private KeyboardFallbackService? _keyboardFallback;
    private UpdateService? _updateService;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Main panel's HwndSource; null until OnMainWindowSourceInitialized, and every
    /// register/unregister method returns early while it is null.
    /// </summary>
    private HwndSource? _hotkeySource;
    private DispatcherTimer? _mouseHotkeyTimer;
    /// <summary>
    /// Button states from the previous poll, so a press is acted on once per edge and not on every
    /// 50 ms tick.
    /// </summary>
    private bool _mouseWasDown1;
    private bool _mouseWasDown2;
    /// <summary>
    /// True while a new hotkey is being recorded: generic and resize hotkeys are unregistered, and
    /// WM_HOTKEY messages and mouse polls are ignored.
    /// </summary>
    private bool _hotkeyRegistrationMode;
    private DispatcherTimer? _hotkeyResumeTimer;
    private TranslationOverlayViewModel? _overlayViewModel;
    private TranslationOverlayWindow? _overlayWindow;
    /// <summary>
    /// Lines of the previous subtitle update, used to add only new lines to the transcript.
    /// </summary>
    private HashSet<(string OriginalText, string TranslatedText)> _lastSubtitleLines = new();
    private bool _lensResizeHotkeysRegistered;
    /// <summary>
    /// Capture rect at the first resize step of a lens session; later steps are counted from it,
    /// not from the last resized rect. CloseLens clears it.
    /// </summary>
    private Rect? _lensResizeBaseline;
    private int _lensResizeSteps;
    /// <summary>
    /// Set once by ExitApplication. It blocks a second exit, stops windows being shown back after a
    /// capture, and makes UpdateLensResizeHotkeys unregister the resize keys.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Records whether the panel was visible when a capture hid it, so a panel hidden to the tray
    /// is not brought back.
    /// </summary>
    private bool _panelHiddenForCapture;
    /// <summary>
    /// Count of captures between hide and restore; changed only on the dispatcher.
    /// </summary>
    private int _capturesInProgress;
    // Set when a lens is started and cleared when the user closes it; its results show only
    // while it is set.
    private bool _verticalLensOpen;
    private bool _horizontalLensOpen;

    /// <summary>
    /// Receives the voice and lens transcript blocks built by AddTranscriptBlock.
    /// </summary>
    public TranscriptionStore TranscriptionStore { get; } = new();

    /// <summary>
    /// Written by SetUpdateStatus, which may run on a thread-pool thread.
    /// </summary>
    public bool IsUpdateAvailable { get; private set; }

    public string? RemoteVersion { get; private set; }

    /// <summary>Raised from any thread with (available, remoteVersion).</summary>
    public event Action<bool, string?>? UpdateStatusChanged;

    /// <summary>
    /// async void event handler, so every exception is caught here. The splash closes on every
    /// path, including licence refusal and failure.
    /// </summary>
    private async void App_Startup(object sender, StartupEventArgs e)
    {
        // Shown before any other window, so it is the application's MainWindow until
        // BuildServicesAndPanel replaces it.
        var splash = new SplashWindow();
        splash.Show();
        try
        {
            // A refused licence shuts down before any service or hotkey exists.
            if (!await PassLicenseGateAsync(splash))
            {
                Shutdown();
                return;
            }

            BuildServicesAndPanel();
            StartBackgroundUpdateChecks();
        }
        catch (Exception ex)
        {
            // The failure is logged in full, but the user sees only the message, then the program
            // shuts down.
            FileLogger.Instance.WriteLine("App", $"Errore all'avvio: {ex}");
            MessageBox.Show("Errore all'avvio: " + ex.Message, "Solraro", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
        finally
        {
            splash.Close();
        }
    }

    /// <summary>
    /// Only Valid passes. Anything else opens the licence window; closing it without a valid
    /// licence ends in a message and the caller shuts down.
    /// </summary>
    private static async Task<bool> PassLicenseGateAsync(Window splash)
    {
        // Created here because LicenseWindow needs the same instance to retry validation.
        var licenseService = new LicenseService();
        // ValidateLocal blocks on HTTP, so it runs off the UI thread.
        var status = await Task.Run(licenseService.ValidateLocal);
        FileLogger.Instance.WriteLine("App", $"Licenza: {status}");
        if (status == LicenseStatus.Valid)
            return true;

        // Hidden so the modal licence window is not covered by the splash.
        splash.Hide();
        var window = new LicenseWindow(licenseService, status);
        if (window.ShowDialog() == true && window.Status == LicenseStatus.Valid)
        {
            splash.Show();
            return true;
        }

        // If the window reports Valid but the dialog did not return true, the message describes
        // the status from the first check instead of Valid.
        MessageBox.Show(LicenseWindow.DescribeStatus(window.Status == LicenseStatus.Valid ? status : window.Status) +
                        "\n\nSolraro verrà chiuso.", "Solraro", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void BuildServicesAndPanel()
    {
        // Config and screen bounds come first because most services below take them.
        _config = new AppConfigurationService();
        _screenBoundsProvider = new DefaultScreenBoundsProvider();
        _roiConfig = new RoiConfigurationService(_screenBoundsProvider);
        _roiSelection = new RoiSelectionService(_screenBoundsProvider);
        _stateService = new OverlayStateService();
        _captureService = new ScreenCaptureService(_screenBoundsProvider);
        _ocrService = new RapidOcrService(_config);
        _ttsService = new WindowsTtsService();
        _googleTranslator = new GoogleTranslateService();
        _marianTranslator = new Ct2MarianTranslator();
        // One router per channel: vertical lens, horizontal lens and voice. The other two are made
        // from the vertical one with CreateForChannel.
        var verticalRouter = new LensTranslationRouterService(_config, _googleTranslator, _marianTranslator, LensTranslationRouterChannel.Vertical);
        var horizontalRouter = verticalRouter.CreateForChannel(LensTranslationRouterChannel.Horizontal);
        var voiceRouter = verticalRouter.CreateForChannel(LensTranslationRouterChannel.Voice);

        // The last two arguments let the controller hide the panel and overlay around each lens
        // capture and show them again afterwards.
        _controller = new OverlayController(
            _captureService,
            _ocrService,
            verticalRouter,
            _ttsService,
            _stateService,
            _roiConfig,
            _config,
            _screenBoundsProvider,
            lensTranslationService: verticalRouter,
            horizontalLensTranslationService: horizontalRouter,
            voiceTranslationService: voiceRouter,
            lensHideOverlayForCapture: HideWindowsForCaptureAsync,
            lensShowOverlayAfterCapture: RestoreWindowsAfterCaptureAsync);

        // The panel's buttons reach the app only through these callbacks: settings, hotkey help,
        // manual scan, full-screen lens, ROI selection and exit.
        _mainViewModel = new MainViewModel(
            _stateService,
            _roiConfig,
            _roiSelection,
            OpenSettings,
            () => _mainWindow?.ToggleHotkeysInfoPopup(),
            () => _controller.TriggerManualScanAsync(),
            () => _controller.RunFullScreenLensAsync(),
            SelectRoiAsync,
            ExitApplication);

        _mainWindow = new MainWindow(_mainViewModel, _config, _screenBoundsProvider);
        MainWindow = _mainWindow;
        // A saved position is used only when both coordinates were stored; otherwise the window
        // keeps its own startup location.
        if (_config.MainWindowLeft is double left && _config.MainWindowTop is double top)
        {
            _mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            _mainWindow.Left = left;
            _mainWindow.Top = top;
        }

        // Moving the panel to another monitor loads that monitor's ROI presets and stretches the
        // overlay over it.
        _mainWindow.MasterWindowMonitorChanged += (_, _) =>
        {
            _roiConfig.LoadRoiPresetsForMonitor(_screenBoundsProvider.GetMonitorId());
            _overlayWindow?.CoverMonitor();
        };
        // Hotkey registration needs the window handle, which exists only once the source is
        // initialised.
        _mainWindow.SourceInitializedReady += (_, _) => OnMainWindowSourceInitialized();
        _mainWindow.ShowOverlay();
        // The ROI service was built while the splash was the main window, so it holds the areas
        // of the splash's monitor; the shown panel's monitor is the one that counts.
        var panelMonitorId = _screenBoundsProvider.GetMonitorId();
        // Reloads only when the monitors differ, so saved areas are not reloaded for nothing.
        if (panelMonitorId != _roiConfig.CurrentMonitorId)
            _roiConfig.LoadRoiPresetsForMonitor(panelMonitorId);
        // Built after the presets are set, because the overlay view model takes the ROI
        // configuration.
        BuildOverlay();

        // The tray keeps the program reachable while the panel is hidden; its exit goes through
        // the same ExitApplication as the panel's.
        _trayIcon = new TrayIconService();
        _trayIcon.ShowRequested += (_, _) => _mainWindow.ShowOverlay();
        _trayIcon.UpdateRequested += async (_, _) => await CheckForUpdatesFromTrayAsync();
        _trayIcon.ExitRequested += (_, _) => ExitApplication();
    }

    /// <summary>
    /// Creates the translation overlay and joins the controller's events to it; the controller
    /// raises them from worker threads, so each handler runs on the dispatcher.
    /// </summary>
    private void BuildOverlay()
    {
        // Captured as locals so the handlers below do not re-read the nullable fields.
        var controller = _controller!;
        var vm = _overlayViewModel = new TranslationOverlayViewModel(_screenBoundsProvider, _roiConfig, _config);
        _overlayWindow = new TranslationOverlayWindow(vm, _screenBoundsProvider!);
        _overlayWindow.Show();

        // BeginInvoke queues the action and returns at once, so the controller's worker thread
        // does not wait for the UI.
        void OnUi(Action action) => Dispatcher.BeginInvoke(action);

        controller.SubtitleUpdated += (_, e) => OnUi(() =>
        {
            vm.SetSubtitle(e.Texts, e.CurrentIndex, e.Bounds, e.Roi);
            // Null texts count as an empty list. Example: previous lines {A, B}, new lines {B, C}:
            // only C goes to the transcript, and {B, C} becomes the set to compare against next
            // time.
            var lines = (e.Texts ?? Array.Empty<(string OriginalText, string TranslatedText)>()).ToList();
            AddTranscriptBlock(TranscriptSource.Voice, lines.Where(l => !_lastSubtitleLines.Contains(l)));
            _lastSubtitleLines = lines.ToHashSet();
        });
        // Both lenses show their results the same way, in the frame of the area they captured; a
        // lens the user closed shows nothing.
        void ShowLensResults(bool vertical, IReadOnlyList<TranslatedRegion> regions)
        {
            // Results that arrive after the user closed this lens are dropped.
            if (!(vertical ? _verticalLensOpen : _horizontalLensOpen))
                return;
            vm.SetFullScreenLensRegions(regions, isHorizontalLens: !vertical);
            if (vertical)
                vm.SetLensSessionActive(true);
            else
                vm.SetHorizontalLensSessionActive(true);
            // The controller's last capture rect for that lens places the follow frame and runtime
            // info where the text was read.
            var captureRect = vertical ? controller.LastVerticalLensScanCaptureRect : controller.LastHorizontalLensScanCaptureRect;
            vm.SetLensRoiAnchored(true);
            vm.UpdateLensFollowFrameFromScreenRect(captureRect);
            vm.UpdateLensRuntimeInfoFromScreenRect(captureRect);
            // Transcript and resize keys come last, after the view model has been told a session
            // is active, so UpdateLensResizeHotkeys can register Ctrl+Plus/Minus.
            AddLensTranscriptBlock(regions);
            UpdateLensResizeHotkeys();
        }
        controller.FullScreenLensResults += (_, regions) => OnUi(() => ShowLensResults(true, regions));
        controller.HorizontalFullScreenLensResults += (_, regions) => OnUi(() => ShowLensResults(false, regions));
        // Clears the previous labels before each vertical capture so they are not read back as
        // screen text.
        controller.VerticalLensScanCycleStarting += (_, _) => OnUi(vm.ClearFullScreenLensLabelsForCapture);
        controller.DebugOcrBoxesAvailable += (_, e) => OnUi(() => vm.SetDebugOcrBoxes(e.Boxes, e.CaptureRoiScreenPx));
        // Controller-requested shutdowns go through CloseLens, the same path as the hotkey, so the
        // open flags stay correct.
        controller.LensTurnOffRequested += (_, _) => OnUi(() => CloseLens(vertical: true));
        controller.HorizontalLensTurnOffRequested += (_, _) => OnUi(() => CloseLens(vertical: false));
        // Closes the vertical lens unless only the horizontal session is active. Horizontal only:
        // !true || false = false, so the horizontal lens closes. Both or neither active: the
        // vertical lens closes.
        vm.LensCloseRequested += () => OnUi(() => CloseLens(vertical: !vm.IsHorizontalLensSessionActive || vm.IsLensSessionActive));
        // Voice highlight follows the voice state and also a change of the voice area; the direct
        // call below sets it once at start.
        _stateService!.StateChanged += (_, state) => OnUi(() => ApplyVoiceState(state.IsVoiceEnabled));
        _roiConfig!.VoiceRoiChanged += (_, _) => OnUi(() => ApplyVoiceState(_stateService.CurrentState.IsVoiceEnabled));
        ApplyVoiceState(_stateService.CurrentState.IsVoiceEnabled);
    }

    private void ApplyVoiceState(bool voiceEnabled)
    {
        var vm = _overlayViewModel!;
        vm.SetVoiceSessionActive(voiceEnabled);
        // The highlight is drawn only when voice is on and a voice area exists; otherwise it is
        // cleared.
        if (voiceEnabled && _roiConfig!.GetVoiceRoi() is Rect voiceRoi)
            vm.UpdateVoiceRoiHighlightFromScreenRect(voiceRoi);
        else
            vm.ClearVoiceRoiHighlight();
    }

    /// <summary>Stops a lens's monitoring and tears its session down on the overlay.</summary>
    private void CloseLens(bool vertical)
    {
        // The flag is cleared before stopping, so a result already queued for this lens is dropped
        // by ShowLensResults.
        if (vertical)
        {
            _verticalLensOpen = false;
            _controller?.StopLensMonitoring();
        }
        else
        {
            _horizontalLensOpen = false;
            _controller?.StopHorizontalLensMonitoring();
        }

        // Resize baseline and step count are reset so the next session starts from its own size;
        // the resize keys are then rechecked and unregistered if the view model reports no
        // session.
        var vm = _overlayViewModel!;
        vm.ClearFullScreenLensRegions();
        vm.SetLensRoiAnchored(false);
        _lensResizeBaseline = null;
        _lensResizeSteps = 0;
        UpdateLensResizeHotkeys();
    }

    /// <summary>
    /// Alert regions are left out of the transcript.
    /// </summary>
    private void AddLensTranscriptBlock(IReadOnlyList<TranslatedRegion> regions) =>
        AddTranscriptBlock(TranscriptSource.Lens, regions
            .Where(r => !r.IsAlert)
            .Select(r => (r.OriginalText, r.TranslatedText)));

    private void AddTranscriptBlock(TranscriptSource source, IEnumerable<(string Original, string Translated)> lines)
    {
        // Keeps lines where either side has text; an empty block is not stored. Blocks are stamped
        // with local time.
        var block = lines.Where(l => !string.IsNullOrWhiteSpace(l.Original) || !string.IsNullOrWhiteSpace(l.Translated)).ToList();
        if (block.Count > 0)
            TranscriptionStore.AddBlock(source, DateTime.Now, block);
    }

    private void OnMainWindowSourceInitialized()
    {
        // The main panel's handle is the one every hotkey registers on.
        var handle = new WindowInteropHelper(_mainWindow!).Handle;
        _hotkeySource = HwndSource.FromHwnd(handle);
        // The hook lets HotkeyWndProc see WM_HOTKEY for this window.
        _hotkeySource?.AddHook(HotkeyWndProc);
        // First registration; before this point the source was null and the call would have done
        // nothing.
        ReregisterGenericHotkeysFromConfig();

        // Side buttons are polled every 50 ms; a press shorter than that may be missed.
        _mouseHotkeyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _mouseHotkeyTimer.Tick += MouseHotkeyTimer_Tick;
        _mouseHotkeyTimer.Start();

        // Gets the handle through a delegate and toggles the vertical lens on the dispatcher, the
        // same toggle the hotkey uses.
        _keyboardFallback = new KeyboardFallbackService(() => handle, () => Dispatcher.BeginInvoke(() => ToggleLens(vertical: true)));
        _keyboardFallback.Start();
    }

    private async Task HideWindowsForCaptureAsync()
    {
        // Runs on the dispatcher because the counter and the windows belong to the UI thread.
        await Dispatcher.InvokeAsync(() =>
        {
            // Overlapping captures: only the first one hides, and only the last restore shows.
            if (_capturesInProgress++ > 0)
                return;
            _panelHiddenForCapture = _mainWindow?.IsVisible == true;
            if (_panelHiddenForCapture)
                _mainWindow!.Hide();
            _overlayViewModel?.SetLensCloseAffordanceSuppressedForCapture(true);
            _overlayWindow?.Hide();
        });
        // Lets the desktop compositor drop the hidden window before the screen is grabbed.
        await Task.Delay(50).ConfigureAwait(false);
    }

    private Task RestoreWindowsAfterCaptureAsync() => Dispatcher.InvokeAsync(() =>
    {
        // During exit nothing is shown again, even when the count reaches zero.
        if (--_capturesInProgress > 0 || _exiting)
            return;
        if (_panelHiddenForCapture)
            _mainWindow?.Show();
        _panelHiddenForCapture = false;
        _overlayWindow?.Show();
        _overlayViewModel?.SetLensCloseAffordanceSuppressedForCapture(false);
    }).Task;

    private void OpenSettings()
    {
        // Only one settings window at a time; clearing the field on Closed lets the next call
        // create a new one.
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow(_roiConfig!, _roiSelection!, _config!, RecalibrateAsync);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }

        _settingsWindow.ShowNonBlocking(_mainWindow!);
    }

    private async Task<bool> RecalibrateAsync()
    {
        // A new CalibrationService is built for each run from the shared capture, OCR and bounds
        // services.
        var profile = await new CalibrationService(_captureService!, _ocrService!, _screenBoundsProvider!).CalibrateAsync();
        // A fallback profile means the calibration failed: the page says so, and nothing is kept.
        if (profile.FallbackUsed)
            return false;

        // Saved and made the current profile only on success.
        profile.Save();
        CalibratedThresholdsService.Instance.SetProfile(profile);
        return true;
    }

    private async Task SelectRoiAsync()
    {
        // Existing areas are passed to the selection; no value means the user cancelled.
        var roi = await _roiSelection!.SelectRoiAsync(_roiConfig!.GetRois().ToList());
        if (!roi.HasValue)
            return;
        try
        {
            _roiConfig.AddRoi(roi.Value);
        }
        catch (InvalidOperationException ex)
        {
            // AddRoi refuses an area past its limit; uncaught, this would end the program.
            FileLogger.Instance.WriteLine("App", $"Errore nel salvataggio area: {ex}");
            MessageBox.Show("Errore nel salvataggio area: " + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Drops the session sizes set by ResizeActiveLens for both lenses.
    /// </summary>
    public void ClearAdaptiveRoiSessionOverrides()
    {
        _roiConfig?.ClearSessionLensRoiOverride();
        _roiConfig?.ClearSessionLensHorizontalRoiOverride();
    }

    // --- Updates ---

    private void StartBackgroundUpdateChecks()
    {
        // Kept in the field so the tray check and TriggerUpdateAsync reuse it through ??=.
        _updateService = new UpdateService(_config!);
        var config = _config!;
        // Fire-and-forget on the thread pool. Each step has its own try, so the glossary update
        // still runs when the update check fails.
        _ = Task.Run(async () =>
        {
            try
            {
                var available = await _updateService.CheckForUpdatesAsync().ConfigureAwait(false);
                // Runs on a pool thread, so UpdateStatusChanged is raised there as well.
                SetUpdateStatus(available, _updateService.RemoteVersion);
                if (available)
                {
                    // Version read before the hop so the toast shows the value from this check.
                    var version = _updateService.RemoteVersion;
                    // The toast is a window, so it is created on the dispatcher.
                    await Dispatcher.InvokeAsync(() => ShowUpdateToast(true, version));
                }
            }
            catch (Exception ex)
            {
                FileLogger.Instance.WriteLine("App", $"Controllo aggiornamenti fallito: {ex.Message}");
            }

            try
            {
                await new GlossaryUpdateService(config).UpdateCommonGlossaryOnStartupAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                FileLogger.Instance.WriteLine("App", $"Aggiornamento glossario fallito: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// The tray's "Aggiorna": checks the manifest and always answers with the toast, either the
    /// download offer of the start-up check or the up-to-date note that closes itself.
    /// </summary>
    private async Task CheckForUpdatesFromTrayAsync()
    {
        // Reuses the start-up instance, or creates one if the background check has not made it
        // yet.
        var updateService = _updateService ??= new UpdateService(_config!);
        var available = await updateService.CheckForUpdatesAsync();
        SetUpdateStatus(available, updateService.RemoteVersion);
        ShowUpdateToast(available, updateService.RemoteVersion);
    }

    private static void ShowUpdateToast(bool available, string version)
    {
        var toast = new UpdateToastWindow();
        toast.Show();
        if (available)
            toast.ShowUpdateAvailable(version);
        else
            toast.ShowUpToDate();
    }

    private void SetUpdateStatus(bool available, string? remoteVersion)
    {
        IsUpdateAvailable = available;
        // A blank version is stored as null.
        RemoteVersion = string.IsNullOrWhiteSpace(remoteVersion) ? null : remoteVersion;
        UpdateStatusChanged?.Invoke(IsUpdateAvailable, RemoteVersion);
    }

    /// <summary>
    /// Checks the manifest; when a newer version exists, downloads the installer (its SHA-256 is
    /// checked by UpdateService), launches it and shuts the program down.
    /// </summary>
    public async Task TriggerUpdateAsync(Action<string>? statusCallback = null, IProgress<(long Received, long Total)>? progress = null)
    {
        // Falls back to a fresh configuration when called before BuildServicesAndPanel.
        var updateService = _updateService ??= new UpdateService(_config ?? new AppConfigurationService());
        statusCallback?.Invoke("Controllo aggiornamenti in corso...");
        // After ConfigureAwait(false), statusCallback and progress may run off the UI thread, so
        // callers that touch controls must marshal.
        var available = await updateService.CheckForUpdatesAsync().ConfigureAwait(false);
        SetUpdateStatus(available, updateService.RemoteVersion);
        if (!available)
        {
            statusCallback?.Invoke("Nessun aggiornamento disponibile.");
            return;
        }

        statusCallback?.Invoke($"Download della versione {updateService.RemoteVersion}...");
        // Null means the download failed or did not pass UpdateService's check.
        var installerPath = await updateService.DownloadInstallerAsync(default, progress).ConfigureAwait(false);
        if (installerPath == null)
        {
            statusCallback?.Invoke("Download non riuscito o file non valido.");
            return;
        }

        statusCallback?.Invoke("Avvio dell'installazione...");
        if (!updateService.LaunchInstaller(installerPath))
        {
            statusCallback?.Invoke("Impossibile avviare l'installazione.");
            return;
        }

        // ExitApplication closes windows, so it is run on the dispatcher.
        await Dispatcher.InvokeAsync(ExitApplication);
    }

    // --- Global hotkeys ---

    /// <summary>
    /// Registers the three configured hotkeys on the main panel's handle (once it exists);
    /// Mouse4 / Mouse5 are not registered but polled.
    /// </summary>
    public void ReregisterGenericHotkeysFromConfig()
    {
        // Returns before the window source exists; OnMainWindowSourceInitialized calls this again
        // once it does.
        if (_hotkeySource == null || _config == null)
            return;

        var hwnd = _hotkeySource.Handle;
        // Old bindings are removed first, so a changed key does not stay registered; in recording
        // mode they stay removed.
        UnregisterGenericHotkeys();
        if (_hotkeyRegistrationMode)
            return;

        foreach (var (id, modifier, key) in GetConfiguredHotkeys())
        {
            // Zero covers Mouse4, Mouse5 and unknown names; the mouse buttons are handled by the
            // poll timer instead.
            var vk = KeyToVirtualKey(key);
            if (vk == 0)
                continue;
            // One failure (for example, a key taken by another program) is logged and the other
            // hotkeys are still registered.
            if (!RegisterHotKey(hwnd, id, ModifierToFlags(modifier) | MOD_NOREPEAT, vk))
                FileLogger.Instance.WriteLine("App", $"Registrazione hotkey fallita: {AppConfigurationService.FormatHotkey(modifier, key)}");
        }
    }

    public void BeginHotkeyRegistrationMode()
    {
        // Stops a pending resume, so an earlier schedule cannot re-enable hotkeys in the middle of
        // a new recording.
        _hotkeyResumeTimer?.Stop();
        _hotkeyRegistrationMode = true;
        UnregisterGenericHotkeys();
        // With recording mode on, this unregisters the resize keys too.
        UpdateLensResizeHotkeys();
    }

    /// <summary>
    /// Resumes the hotkeys after a short delay, so the key just recorded does not fire.
    /// </summary>
    public void ScheduleEndHotkeyRegistrationMode(string? key = null)
    {
        FileLogger.Instance.WriteLine("App", $"Fine registrazione hotkey (tasto={key ?? "-"})");
        _hotkeyResumeTimer?.Stop();
        // A new timer each call, with the previous one stopped; the tick stops its own timer, so
        // it fires once.
        _hotkeyResumeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HotkeyRegistrationResumeDelayMs) };
        _hotkeyResumeTimer.Tick += (_, _) =>
        {
            _hotkeyResumeTimer?.Stop();
            _hotkeyRegistrationMode = false;
            ReregisterGenericHotkeysFromConfig();
            UpdateLensResizeHotkeys();
        };
        _hotkeyResumeTimer.Start();
    }

    /// <summary>
    /// Lazy and read from config on each call, so edited hotkeys take effect at the next
    /// registration or poll.
    /// </summary>
    private IEnumerable<(int Id, string Modifier, string Key)> GetConfiguredHotkeys()
    {
        var config = _config!;
        yield return (HotkeyIdVerticalLens, config.OverlayLensVerticalHotkeyModifier, config.OverlayLensVerticalHotkeyKey);
        yield return (HotkeyIdHorizontalLens, config.OverlayLensHorizontalHotkeyModifier, config.OverlayLensHorizontalHotkeyKey);
        yield return (HotkeyIdVoice, config.OverlayVoiceHotkeyModifier, config.OverlayVoiceHotkeyKey);
    }

    private void UnregisterGenericHotkeys()
    {
        if (_hotkeySource == null)
            return;
        UnregisterHotKey(_hotkeySource.Handle, HotkeyIdVerticalLens);
        UnregisterHotKey(_hotkeySource.Handle, HotkeyIdHorizontalLens);
        UnregisterHotKey(_hotkeySource.Handle, HotkeyIdVoice);
    }

    private IntPtr HotkeyWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Only known ids are marked handled; the return value is always zero.
        if (msg == WM_HOTKEY && !_hotkeyRegistrationMode)
        {
            handled = RunHotkeyAction(wParam.ToInt32());
        }

        return IntPtr.Zero;
    }

    private void MouseHotkeyTimer_Tick(object? sender, EventArgs e)
    {
        // High bit of GetAsyncKeyState means the button is down now.
        var down1 = (GetAsyncKeyState(VK_XBUTTON1) & 0x8000) != 0;
        var down2 = (GetAsyncKeyState(VK_XBUTTON2) & 0x8000) != 0;
        // Edges come from the current and previous states, with recording mode passed in; the
        // stored states are updated whether or not anything fires.
        var edges = MouseButtonPollEdges.Evaluate(down1, down2, _mouseWasDown1, _mouseWasDown2, _hotkeyRegistrationMode);
        _mouseWasDown1 = edges.WasDown1;
        _mouseWasDown2 = edges.WasDown2;
        // Nothing to do without a new press, or before the configuration exists.
        if (!edges.FireXButton1 && !edges.FireXButton2 || _config == null)
            return;

        foreach (var (id, modifier, key) in GetConfiguredHotkeys())
        {
            // Every configured hotkey bound to the pressed button runs, so two actions on the same
            // button both fire.
            var fired = (edges.FireXButton1 && key == "Mouse4") || (edges.FireXButton2 && key == "Mouse5");
            // Modifiers must match exactly, as checked by ModifiersHeld.
            if (fired && ModifiersHeld(modifier))
                RunHotkeyAction(id);
        }
    }

    private bool RunHotkeyAction(int id)
    {
        switch (id)
        {
            case HotkeyIdVerticalLens:
                ToggleLens(vertical: true);
                return true;
            case HotkeyIdHorizontalLens:
                ToggleLens(vertical: false);
                return true;
            case HotkeyIdVoice:
                // Only the state is toggled; StateChanged then updates the overlay through
                // ApplyVoiceState.
                _stateService?.SetVoiceEnabled(!_stateService.CurrentState.IsVoiceEnabled);
                return true;
            case HotkeyIdLensGrow:
            case HotkeyIdLensGrowNumpad:
                ResizeActiveLens(+1);
                return true;
            case HotkeyIdLensShrink:
            case HotkeyIdLensShrinkNumpad:
                ResizeActiveLens(-1);
                return true;
            // Unknown ids return false, so the message is left unhandled.
            default:
                return false;
        }
    }

    /// <summary>Closes the lens when it is open (shown or still scanning), else runs it.</summary>
    private void ToggleLens(bool vertical)
    {
        if (vertical ? _verticalLensOpen : _horizontalLensOpen)
            CloseLens(vertical);
        else
            RunLens(vertical);
    }

    private void RunLens(bool vertical)
    {
        // The flag is set before the scan starts, so ShowLensResults accepts its results; errors
        // in the scan are only logged by RunSafeAsync.
        if (vertical)
            _verticalLensOpen = true;
        else
            _horizontalLensOpen = true;
        _ = RunSafeAsync(() => vertical
            ? _controller!.RunFullScreenLensAsync()
            : _controller!.RunHorizontalFullScreenLensAsync());
    }

    /// <summary>
    /// Ctrl+Plus / Ctrl+Minus are registered only while a lens session is shown.
    /// </summary>
    private void UpdateLensResizeHotkeys()
    {
        if (_hotkeySource == null)
            return;
        var hwnd = _hotkeySource.Handle;
        // Recording mode and exit force the keys off even while a session is shown.
        var wanted = _overlayViewModel?.HasAnyLensSessionActive == true && !_hotkeyRegistrationMode && !_exiting;
        // No change, no call: this avoids registering the same ids twice or unregistering ids that
        // were never registered.
        if (wanted == _lensResizeHotkeysRegistered)
            return;

        _lensResizeHotkeysRegistered = wanted;
        if (wanted)
        {
            // Return values are not checked; a key taken elsewhere leaves only that binding
            // missing.
            RegisterHotKey(hwnd, HotkeyIdLensGrow, MOD_CONTROL | MOD_NOREPEAT, VK_OEM_PLUS);
            RegisterHotKey(hwnd, HotkeyIdLensGrowNumpad, MOD_CONTROL | MOD_NOREPEAT, VK_ADD);
            RegisterHotKey(hwnd, HotkeyIdLensShrink, MOD_CONTROL | MOD_NOREPEAT, VK_OEM_MINUS);
            RegisterHotKey(hwnd, HotkeyIdLensShrinkNumpad, MOD_CONTROL | MOD_NOREPEAT, VK_SUBTRACT);
        }
        else
        {
            UnregisterHotKey(hwnd, HotkeyIdLensGrow);
            UnregisterHotKey(hwnd, HotkeyIdLensGrowNumpad);
            UnregisterHotKey(hwnd, HotkeyIdLensShrink);
            UnregisterHotKey(hwnd, HotkeyIdLensShrinkNumpad);
        }
    }

    /// <summary>
    /// Resizes the active lens about its centre by LensResizeStepFactor per step, stores it as the
    /// session override of that lens's ROI and scans again.
    /// </summary>
    private void ResizeActiveLens(int direction)
    {
        var vm = _overlayViewModel;
        // Does nothing without a shown lens session or before the services exist.
        if (vm == null || _controller == null || _config == null || !vm.HasAnyLensSessionActive)
            return;

        // When both lens sessions are active, the vertical lens is resized.
        var vertical = vm.IsLensSessionActive;
        var current = vertical ? _controller.GetEffectiveLensCaptureRect() : _controller.GetEffectiveHorizontalLensCaptureRect();
        // The first step of a session fixes the baseline.
        var baseline = _lensResizeBaseline ??= current;
        var b = _screenBoundsProvider!.GetBounds();
        // Monitor bounds as a WPF Rect for the geometry helpers.
        var bounds = new Rect(b.Left, b.Top, b.Width, b.Height);
        var stepFactor = _config.LensResizeStepFactor;
        // A step that would not change the size stops here without touching the step count, so the
        // count moves only when the size does.
        if (!LensWheelStepGate.WouldStepChangeDimensions(current.Width, current.Height, baseline.Width, baseline.Height,
                _lensResizeSteps, direction, stepFactor, bounds.Width, bounds.Height, LensResizeMinAreaPercent, LensResizeMaxAreaPercent))
            return;

        // The target size is computed from the baseline and the total step count, not from the
        // current rect.
        _lensResizeSteps += direction;
        var (width, height) = LensWheelStepGate.ComputeClampedTargetDimensions(baseline.Width, baseline.Height,
            _lensResizeSteps, stepFactor, bounds.Width, bounds.Height, LensResizeMinAreaPercent, LensResizeMaxAreaPercent);
        // The new size is placed around the current centre and clamped to the monitor.
        var resized = LensResizeGeometry.ComputeCenterClampedSessionRect(
            current.Left + current.Width / 2, current.Top + current.Height / 2, width, height, bounds);

        if (vertical)
            _roiConfig!.SetSessionLensRoiOverride(resized);
        else
            _roiConfig!.SetSessionLensHorizontalRoiOverride(resized);
        // Rescans with the override; RunLens also keeps the lens marked open.
        RunLens(vertical);
    }

    /// <summary>
    /// Awaited and logged here so fire-and-forget hotkey work cannot end with an unobserved
    /// exception.
    /// </summary>
    private static async Task RunSafeAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            FileLogger.Instance.WriteLine("App", $"Errore hotkey: {ex}");
        }
    }

    /// <summary>Modifier names as the ROI page writes them (GetModifierString).</summary>
    private static uint ModifierToFlags(string modifier) => modifier switch
    {
        "Ctrl" => MOD_CONTROL,
        "Alt" => MOD_ALT,
        "Shift" => MOD_SHIFT,
        "Win" => MOD_WIN,
        "AltGr" => MOD_CONTROL | MOD_ALT,
        "CtrlShift" => MOD_CONTROL | MOD_SHIFT,
        _ => 0
    };

    private static bool ModifiersHeld(string modifier)
    {
        // Exact match: a "Ctrl" hotkey does not fire while Shift is also held. Codes 0x11, 0x12
        // and 0x10 are Ctrl, Alt and Shift; 0x5B and 0x5C are the left and right Win keys.
        var flags = ModifierToFlags(modifier);
        static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
        return ((flags & MOD_CONTROL) != 0) == Down(0x11)
            && ((flags & MOD_ALT) != 0) == Down(0x12)
            && ((flags & MOD_SHIFT) != 0) == Down(0x10)
            && ((flags & MOD_WIN) != 0) == (Down(0x5B) || Down(0x5C));
    }

    /// <summary>Keys as AppConfigurationService.NormalizeFunctionKey writes them; 0 for none.</summary>
    private static uint KeyToVirtualKey(string key)
    {
        // F1 to F12 map to 0x70 to 0x7B, e.g. "F5" gives 0x74; "F13" falls through to zero.
        if (key.Length >= 2 && key[0] == 'F' && int.TryParse(key.AsSpan(1), out var f) && f is >= 1 and <= 12)
            return (uint)(0x70 + f - 1);
        // "NUMPAD7" gives 0x67.
        if (key.Length == 7 && key.StartsWith("NUMPAD", StringComparison.Ordinal) && char.IsDigit(key[6]))
            return (uint)(0x60 + key[6] - '0');
        // For letters and digits the virtual-key code is the uppercase ASCII code, e.g. "a" gives
        // 0x41.
        if (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
            return char.ToUpperInvariant(key[0]);
        return key switch
        {
            "SPACE" => 0x20,
            "ENTER" => 0x0D,
            "TAB" => 0x09,
            _ => 0
        };
    }

    // --- Exit ---

    private void ExitApplication()
    {
        // Guards against a second exit, for example from the tray and an installer launch.
        if (_exiting)
            return;
        _exiting = true;

        // Logs and moves on, so one failing teardown step does not stop the ones after it.
        void Safe(Action action)
        {
            try { action(); }
            catch (Exception ex) { FileLogger.Instance.WriteLine("App", $"Errore in chiusura: {ex.Message}"); }
        }

        // Input sources are stopped first (poll timer, hotkeys, hook, fallback), so no action
        // starts during teardown; the controller goes before the services it uses.
        Safe(() => _mouseHotkeyTimer?.Stop());
        Safe(UnregisterGenericHotkeys);
        // _exiting is already set, so this unregisters the resize keys.
        Safe(UpdateLensResizeHotkeys);
        Safe(() => _hotkeySource?.RemoveHook(HotkeyWndProc));
        Safe(() => _keyboardFallback?.Dispose());
        Safe(() => _controller?.Dispose());
        Safe(() => _overlayWindow?.Close());
        Safe(() => _mainViewModel?.Dispose());
        Safe(() => _trayIcon?.Dispose());
        Safe(() => _marianTranslator?.Dispose());
        Safe(() => _googleTranslator?.Dispose());
        Safe(() => _ttsService?.Dispose());
        Safe(() => _ocrService?.Dispose());
        Safe(() => _roiConfig?.Dispose());
        // Shutdown comes last, after every resource has been released.
        Shutdown();
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a registration failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// High bit set means the key or button is down at the time of the call.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
}
