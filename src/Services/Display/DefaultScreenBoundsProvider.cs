using System;
using System.Drawing;
using System.Windows.Interop;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace Solraro.App.Services.Display;

/// <summary>
/// Bounds of the monitor that holds the main panel (the primary monitor until the panel has a
/// handle), in physical pixels. The monitor id is the display's device name.
/// </summary>
public sealed class DefaultScreenBoundsProvider : IScreenBoundsProvider
{
    private IntPtr _mainWindowHandle;

    public Rectangle GetBounds() => GetScreen()?.Bounds ?? ScreenBoundsHelper.GetSafeScreenBounds();

    public string GetMonitorId() => GetScreen()?.DeviceName ?? string.Empty;

    private WinFormsScreen? GetScreen()
    {
        try
        {
            // The handle can only be read on the UI thread; worker threads use the last one seen.
            var app = System.Windows.Application.Current;
            if (app != null && app.Dispatcher.CheckAccess() && app.MainWindow != null)
                _mainWindowHandle = new WindowInteropHelper(app.MainWindow).Handle;

            return _mainWindowHandle != IntPtr.Zero
                ? WinFormsScreen.FromHandle(_mainWindowHandle)
                : WinFormsScreen.PrimaryScreen;
        }
        catch
        {
            return null;
        }
    }
}
