/*
 * Backs the main overlay window with toggles for scanning, playback and voice, commands that run
 * callbacks supplied by the owner, and a performance readout refreshed on a timer. The toggle
 * setters push each change into the overlay state service. The service's StateChanged events flow
 * back through ApplyState, which writes the fields without going through those setters. The async
 * commands hold a running flag while they await their callback, which both blocks a second run and
 * disables the matching buttons. Turning voice on with no voice area stored opens a dialog that
 * either saves a new area or switches voice off again, and Dispose detaches the event and stops
 * the timer.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Solraro.App.Commands;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Performance;
using Solraro.App.Services.Roi;
using Solraro.App.Services.State;

namespace Solraro.App.ViewModels;

public sealed class MainViewModel : ViewModelBase, IDisposable
{
    private readonly IOverlayStateService _stateService;
    private readonly IRoiConfigurationService _roiConfigurationService;
    private readonly IRoiSelectionService _roiSelectionService;
    /// <summary>
    /// Callbacks supplied by the owner. The view model only invokes them, wrapping the async ones
    /// in running flags.
    /// </summary>
    private readonly Action _openSettings;
    private readonly Action _showHotkeysInfo;
    private readonly Func<Task> _manualScan;
    private readonly Func<Task> _fullScreenLens;
    private readonly Func<Task> _selectRoi;
    private readonly Action _exitApplication;
    /// <summary>
    /// The monitor is created here and disposed in Dispose. Because it is a DispatcherTimer, each
    /// tick runs on the UI thread, so PerformanceInfo can be set directly.
    /// </summary>
    private readonly PerformanceMonitorService _performanceMonitor;
    private readonly DispatcherTimer _performanceTimer;
    /// <summary>
    /// These fields mirror the overlay state service. ApplyState writes them directly, so a change
    /// coming from the service is not sent back to it.
    /// </summary>
    private bool _isScanEnabled;
    private bool _isPlaybackActive;
    private bool _isVoiceEnabled;
    private bool _isManualScanRunning;
    private bool _isRoiSelectionRunning;
    private string _performanceInfo = string.Empty;

    public string PerformanceInfo
    {
        get => _performanceInfo;
        private set => SetProperty(ref _performanceInfo, value);
    }

    /// <summary>
    /// Used as the timer's tick handler and also called once from the constructor. It builds two
    /// lines, CPU then RAM, each with two percentages; the RAM line's second value has no decimals.
    /// Any exception from the snapshot turns the text into N/A, so a failed reading never escapes
    /// the tick on the UI thread.
    /// </summary>
    private void UpdatePerformanceInfo(object? sender, EventArgs e)
    {
        try
        {
            var snapshot = _performanceMonitor.GetSnapshot();
            PerformanceInfo = $"CPU {snapshot.CpuCoreCount} core: {snapshot.SolraroCpuPercent:F1}% / {snapshot.SystemCpuPercent:F1}%\n" +
                              $"RAM {snapshot.TotalRamGb} GB: {snapshot.SolraroRamPercent:F1}% / {snapshot.SystemRamPercent:F0}%";
        }
        catch
        {
            PerformanceInfo = "N/A";
        }
    }

    public MainViewModel(
        IOverlayStateService stateService,
        IRoiConfigurationService roiConfigurationService,
        IRoiSelectionService roiSelectionService,
        Action openSettings,
        Action showHotkeysInfo,
        Func<Task> manualScan,
        Func<Task> fullScreenLens,
        Func<Task> selectRoi,
        Action exitApplication)
    {
        _stateService = stateService;
        _roiConfigurationService = roiConfigurationService;
        _roiSelectionService = roiSelectionService;
        _openSettings = openSettings;
        _showHotkeysInfo = showHotkeysInfo;
        _manualScan = manualScan;
        _fullScreenLens = fullScreenLens;
        _selectRoi = selectRoi;
        _exitApplication = exitApplication;

        OpenSettingsCommand = new RelayCommand(_openSettings);
        // The lambda with ?.Invoke makes a null callback do nothing instead of throwing.
        ShowHotkeysInfoCommand = new RelayCommand(_ => _showHotkeysInfo?.Invoke(), null);
        // Manual scan and full-screen lens share IsManualScanRunning, so while either one runs,
        // both commands report that they cannot execute.
        ManualScanCommand = new RelayCommand(async _ => await ManualScanAsync(), _ => !IsManualScanRunning);
        FullScreenLensCommand = new RelayCommand(async _ => await FullScreenLensAsync(), _ => !IsManualScanRunning);
        SelectRoiCommand = new RelayCommand(async _ => await SelectRoiAsync(), _ => !IsRoiSelectionRunning);
        ExitCommand = new RelayCommand(_exitApplication);

        // The handler is subscribed before the current state is read, so a change that arrives
        // just after the read is still applied.
        _stateService.StateChanged += OnStateChanged;
        ApplyState(_stateService.CurrentState);

        _performanceMonitor = new PerformanceMonitorService();
        _performanceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.5)
        };
        _performanceTimer.Tick += UpdatePerformanceInfo;
        _performanceTimer.Start();
        // Fills the readout at once instead of leaving it empty until the first tick, 1.5 seconds
        // later.
        UpdatePerformanceInfo(null, EventArgs.Empty);
    }

    public bool IsScanEnabled
    {
        get => _isScanEnabled;
        set
        {
            // The service is notified only when SetProperty reports a change, so assigning the
            // same value again does nothing.
            if (SetProperty(ref _isScanEnabled, value))
            {
                _stateService.SetScanEnabled(value);
            }
        }
    }

    public bool IsPlaybackActive
    {
        get => _isPlaybackActive;
        set
        {
            if (SetProperty(ref _isPlaybackActive, value))
            {
                _stateService.SetPlaybackActive(value);
            }
        }
    }

    public bool IsVoiceEnabled
    {
        get => _isVoiceEnabled;
        set
        {
            if (SetProperty(ref _isVoiceEnabled, value))
            {
                _stateService.SetVoiceEnabled(value);

                // Se stiamo abilitando e non c'è ROI, proponiamo subito la selezione dell'area
                if (value && _roiConfigurationService != null && !_roiConfigurationService.HasVoiceRoi)
                {
                    // Task.Run followed by a dispatcher call puts off the message box until after
                    // the setter and its binding update have finished, and still shows it on the
                    // UI thread.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Each path that ends without a saved voice area calls
                            // SetVoiceEnabled(false) on the service, undoing the value that was
                            // just pushed.
                            await Application.Current.Dispatcher.InvokeAsync(async () =>
                            {
                                try
                                {
                                    var result = MessageBox.Show(
                                        "Per attivare la voce, devi selezionare l'area dei sottotitoli.\n\nVuoi selezionarla ora?",
                                        "Selezione Area Voce",
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Information);

                                    if (result == MessageBoxResult.Yes && _roiSelectionService != null)
                                    {
                                        // Aree di testo già salvate, se presenti
                                        var existingRois = _roiConfigurationService?.GetRois()?.ToList() ?? new List<Rect>();

                                        // A null roi means no area was chosen, and the else branch
                                        // below then switches voice off.
                                        var roi = await _roiSelectionService.SelectRoiAsync(existingRois, false, null, null, true, false);

                                        if (roi != null && _roiConfigurationService != null)
                                        {
                                            try
                                            {
                                                _roiConfigurationService.SetVoiceRoi(roi);
                                                MessageBox.Show("Area voce salvata con successo!", "Solraro", MessageBoxButton.OK, MessageBoxImage.Information);
                                            }
                                            catch (Exception ex)
                                            {
                                                FileLogger.Instance.WriteLine("MainViewModel", $"Errore nel salvataggio ROI voce: {ex}");
                                                MessageBox.Show("Errore nel salvataggio area voce: " + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                                                // Voice is switched off because saving failed and
                                                // there is still no usable area.
                                                _stateService.SetVoiceEnabled(false);
                                            }
                                        }
                                        else
                                        {
                                            _stateService.SetVoiceEnabled(false);
                                        }
                                    }
                                    else
                                    {
                                        _stateService.SetVoiceEnabled(false);
                                    }
                                }
                                catch (Exception dialogEx)
                                {
                                    FileLogger.Instance.WriteLine("MainViewModel", $"Errore durante selezione ROI voce: {dialogEx}");
                                    MessageBox.Show("Errore: " + dialogEx.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                                    _stateService.SetVoiceEnabled(false);
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            // Runs on the pool thread, so it uses a blocking Invoke to show the
                            // error and switch voice off on the UI thread.
                            FileLogger.Instance.WriteLine("MainViewModel", $"Errore critico durante selezione ROI voce: {ex}");
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                MessageBox.Show("Errore critico: " + ex.Message, "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
                                _stateService.SetVoiceEnabled(false);
                            });
                        }
                    });
                }
            }
        }
    }

    public bool IsManualScanRunning
    {
        get => _isManualScanRunning;
        private set
        {
            if (SetProperty(ref _isManualScanRunning, value))
            {
                // InvalidateRequerySuggested makes WPF check CanExecute again, so the scan buttons
                // are disabled and re-enabled as this flag changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public ICommand OpenSettingsCommand { get; }
    public ICommand ShowHotkeysInfoCommand { get; }
    public ICommand ManualScanCommand { get; }
    public ICommand FullScreenLensCommand { get; }
    public ICommand SelectRoiCommand { get; }
    public ICommand ExitCommand { get; }

    public bool IsRoiSelectionRunning
    {
        get => _isRoiSelectionRunning;
        private set
        {
            if (SetProperty(ref _isRoiSelectionRunning, value))
            {
                // Same as for the scan flag: the ROI command's availability is checked again
                // whenever selection starts or ends.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    private void OnStateChanged(object? sender, OverlayState state)
    {
        ApplyState(state);
    }

    /// <summary>
    /// Writes the backing fields through SetProperty with the public property names, so the view is
    /// notified. The public setters are bypassed because they would push the same values back into
    /// the service, and for voice could open the selection prompt again.
    /// </summary>
    private void ApplyState(OverlayState state)
    {
        SetProperty(ref _isScanEnabled, state.IsScanEnabled, nameof(IsScanEnabled));
        SetProperty(ref _isPlaybackActive, state.IsPlaybackActive, nameof(IsPlaybackActive));
        SetProperty(ref _isVoiceEnabled, state.IsVoiceEnabled, nameof(IsVoiceEnabled));
    }

    private async Task ManualScanAsync()
    {
        // Blocks a second run even when the command is executed without checking CanExecute first.
        if (IsManualScanRunning)
        {
            return;
        }

        IsManualScanRunning = true;
        try
        {
            await _manualScan();
        }
        finally
        {
            IsManualScanRunning = false;
        }
    }

    private async Task FullScreenLensAsync()
    {
        // Sets the same flag as the manual scan, so both commands are blocked while the lens runs.
        IsManualScanRunning = true;
        try
        {
            await _fullScreenLens();
        }
        finally
        {
            IsManualScanRunning = false;
        }
    }

    private async Task SelectRoiAsync()
    {
        if (IsRoiSelectionRunning)
        {
            return;
        }

        // The flag is cleared in the finally block below, so a failed selection still re-enables
        // the command.
        IsRoiSelectionRunning = true;
        try
        {
            await _selectRoi();
        }
        finally
        {
            IsRoiSelectionRunning = false;
        }
    }

    public void Dispose()
    {
        // Detaching the handler stops the state service from calling into this instance. The timer
        // is stopped and the monitor this class created is disposed.
        _stateService.StateChanged -= OnStateChanged;
        _performanceTimer?.Stop();
        _performanceMonitor?.Dispose();
    }
}
