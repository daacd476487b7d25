using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Solraro.App.Services.Display;
using Solraro.App.ViewModels;

namespace Solraro.App.Windows;

/// <summary>
/// Transparent, topmost window over the monitor of the screen-bounds provider that shows
/// everything of <see cref="TranslationOverlayViewModel"/>. Clicks pass through it, except over the
/// lens close affordance and the subtitle: a timer clears WS_EX_TRANSPARENT while the cursor is
/// over one of them.
/// </summary>
public partial class TranslationOverlayWindow : Window
{
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    /// <summary>
    /// WS_EX_TOOLWINDOW keeps the overlay off the taskbar and the Alt+Tab list.
    /// </summary>
    private const int WS_EX_TOOLWINDOW = 0x80;
    /// <summary>
    /// WS_EX_NOACTIVATE keeps clicks on the overlay from taking focus away from the window
    /// underneath.
    /// </summary>
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOACTIVATE = 0x0010;

    private readonly TranslationOverlayViewModel _viewModel;
    private readonly IScreenBoundsProvider _screenBoundsProvider;
    private readonly DispatcherTimer _hitTestTimer;
    private IntPtr _hwnd;
    /// <summary>
    /// Null until first set, so the first SetClickThrough always writes the style; later calls with
    /// an unchanged value skip the Win32 calls.
    /// </summary>
    private bool? _clickThrough;

    public TranslationOverlayWindow(TranslationOverlayViewModel viewModel, IScreenBoundsProvider screenBoundsProvider)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _screenBoundsProvider = screenBoundsProvider;
        DataContext = viewModel;
        // While WS_EX_TRANSPARENT is set the window receives no mouse input, so hover cannot come
        // from WPF events and the cursor position is polled every 50 ms instead.
        _hitTestTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _hitTestTimer.Tick += (_, _) => UpdateClickThrough();
        Closed += (_, _) => _hitTestTimer.Stop();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        // The HWND only exists from this point on; the new styles are ORed onto the existing ones.
        SetWindowLong(_hwnd, GWL_EXSTYLE, GetWindowLong(_hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
        SetClickThrough(true);
        // Earlier CoverMonitor calls returned early because _hwnd was zero, so this is the first
        // placement.
        CoverMonitor();
        _hitTestTimer.Start();
    }

    /// <summary>Places the window over the provider's monitor, in physical pixels.</summary>
    public void CoverMonitor()
    {
        // Calls before the handle exists are ignored; OnSourceInitialized places the window once
        // it does.
        if (_hwnd == IntPtr.Zero)
            return;
        var bounds = _screenBoundsProvider.GetBounds();
        // SetWindowPos works in physical pixels, bypassing the DPI-scaled Left, Top, Width and
        // Height of WPF.
        SetWindowPos(_hwnd, HWND_TOPMOST, bounds.Left, bounds.Top, bounds.Width, bounds.Height, SWP_NOACTIVATE);
    }

    private void UpdateClickThrough()
    {
        // A hidden overlay keeps its last click-through state.
        if (!IsVisible)
            return;
        var overInteractive = IsCursorOver(LensCloseAffordance) || IsCursorOver(SubtitleBorder);
        SetClickThrough(!overInteractive);
    }

    private bool IsCursorOver(FrameworkElement element)
    {
        // A collapsed or not yet measured element, or a failed cursor read, counts as not under
        // the cursor.
        if (!element.IsVisible || element.ActualWidth <= 0 || !GetCursorPos(out var cursor))
            return false;
        // PointFromScreen maps screen pixels into the element's own coordinates, so the test
        // compares directly with ActualWidth and ActualHeight, edges included.
        var point = element.PointFromScreen(new Point(cursor.X, cursor.Y));
        return point.X >= 0 && point.Y >= 0 && point.X <= element.ActualWidth && point.Y <= element.ActualHeight;
    }

    private void SetClickThrough(bool clickThrough)
    {
        if (_hwnd == IntPtr.Zero || _clickThrough == clickThrough)
            return;
        _clickThrough = clickThrough;
        var style = GetWindowLong(_hwnd, GWL_EXSTYLE);
        // Only the transparent bit is toggled; the styles set at startup stay.
        SetWindowLong(_hwnd, GWL_EXSTYLE, clickThrough ? style | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT);
    }

    private void LensCloseButton_Click(object sender, RoutedEventArgs e) => _viewModel.RequestCloseLens();

    private void LensCloseButton_MouseEnter(object sender, MouseEventArgs e) => _viewModel.SetLensCloseHovered(true);

    private void LensCloseButton_MouseLeave(object sender, MouseEventArgs e) => _viewModel.SetLensCloseHovered(false);

    /// <summary>
    /// Only the wheel direction is passed on: one step per event, whatever the size of the delta.
    /// </summary>
    private void Subtitle_MouseWheel(object sender, MouseWheelEventArgs e) => _viewModel.ScrollSubtitle(e.Delta > 0 ? 1 : -1);

    private void Subtitle_MouseEnter(object sender, MouseEventArgs e) => _viewModel.SetSubtitleFocused(true);

    private void Subtitle_MouseLeave(object sender, MouseEventArgs e) => _viewModel.SetSubtitleFocused(false);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out NativePoint point);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
}
