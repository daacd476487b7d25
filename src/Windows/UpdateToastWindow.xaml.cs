/*
 * A small notice in the bottom-right corner of the work area that reports update state.
 * ShowUpdateAvailable offers a download button. ShowUpToDate shows a confirmation and starts a
 * four-second countdown after which the toast closes itself. SetStatus, BeginDownload and
 * SetDownloadProgress let callers update the text and the progress bar. Clicking the action button
 * runs the app's update routine with callbacks that marshal status text and byte counts onto this
 * window's dispatcher.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Solraro.App.Windows;

public partial class UpdateToastWindow : Window
{
    /// <summary>
    /// Only ShowUpToDate creates this timer, and ShowUpdateAvailable stops it, so an earlier
    /// countdown cannot close a toast that has switched to offering an update.
    /// </summary>
    private DispatcherTimer? _autoCloseTimer;

    public UpdateToastWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => PositionBottomRight();
        // ActualWidth and ActualHeight are zero before layout, so the corner position is set once
        // loaded and again whenever the size changes, keeping a 16-pixel margin.
        SizeChanged += (_, _) => PositionBottomRight();
    }

    public void ShowUpdateAvailable(string version)
    {
        _autoCloseTimer?.Stop();
        ToastTitle.Text    = "🔄 Aggiornamento disponibile";
        ToastMessage.Text  = $"Versione {version} pronta.";
        ToastMessage.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#FF4FC3F7"));
        ActionButton.Content    = "Scarica ora";
        ActionButton.Visibility = Visibility.Visible;
        ActionButton.IsEnabled  = true;
        ToastProgress.Visibility = Visibility.Collapsed;
    }

    public void ShowUpToDate()
    {
        ToastTitle.Text   = "✅ Solraro è aggiornata";
        ToastMessage.Text = "Stai usando l'ultima versione disponibile.";
        ToastMessage.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#FF4CAF50"));
        ActionButton.Visibility = Visibility.Collapsed;
        ToastProgress.Visibility = Visibility.Collapsed;
        _autoCloseTimer?.Stop();
        _autoCloseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _autoCloseTimer.Tick += AutoCloseTimer_Tick;
        _autoCloseTimer.Start();
    }

    public void SetDownloadProgress(double pct)
    {
        ToastProgress.Visibility = Visibility.Visible;
        ToastProgress.IsIndeterminate = false;
        // The argument is a fraction that is scaled by 100, so 0.25 sets the bar to 25.
        ToastProgress.Value = pct * 100;
    }

    public void SetStatus(string msg) => ToastMessage.Text = msg;

    public void BeginDownload()
    {
        ActionButton.IsEnabled   = false;
        ToastProgress.Visibility = Visibility.Visible;
        ToastProgress.IsIndeterminate = true;
        ToastProgress.Value = 0;
    }

    private void AutoCloseTimer_Tick(object? sender, EventArgs e)
    {
        // Stopping the timer first means no further tick fires on a closed window.
        _autoCloseTimer?.Stop();
        Close();
    }

    private void PositionBottomRight()
    {
        var work = SystemParameters.WorkArea;
        Left = work.Right  - ActualWidth  - 16;
        Top  = work.Bottom - ActualHeight - 16;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        ActionButton.IsEnabled       = false;
        ToastProgress.Visibility     = Visibility.Visible;
        ToastProgress.IsIndeterminate = true;
        ToastProgress.Value          = 0;

        var dlProgress = new Progress<(long Received, long Total)>(t =>
        {
            Dispatcher.Invoke(() =>
            {
                // A total of zero or less leaves the bar indeterminate. For example, 52,428,800 of
                // 104,857,600 bytes gives a value of 50 and the text "50 MB / 100 MB".
                if (t.Total > 0)
                {
                    ToastProgress.IsIndeterminate = false;
                    ToastProgress.Value           = (double)t.Received / t.Total * 100;
                    ToastProgressText.Text        = $"{t.Received / 1_048_576.0:F0} MB / {t.Total / 1_048_576.0:F0} MB";
                    ToastProgressText.Visibility  = Visibility.Visible;
                }
            });
        });

        await ((App)Application.Current).TriggerUpdateAsync(
            msg => Dispatcher.Invoke(() => ToastMessage.Text = msg),
            dlProgress);
    }
}
