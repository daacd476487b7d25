/*
 * Shows a tray icon with a three-item context menu. Menu clicks and double-clicks become
 * ShowRequested, UpdateRequested and ExitRequested events for the owner to handle. The icon comes
 * from an .ico file beside the executable when it exists and loads, otherwise from the stock
 * application icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Solraro.App.Tray;

/// <summary>
/// Servizio tray minimale (WinForms) incapsulato.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// Kept only so the loaded icon can be disposed; stays null when the stock icon is used, and
    /// the stock icon is never disposed.
    /// </summary>
    private Icon? _customIcon;

    public TrayIconService()
    {
        // Prova a caricare l'icona custom .ico
        Icon? iconToUse = null;
        try
        {
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Images", "solraro_icon_R_iconready.ico");
            if (File.Exists(iconPath))
            {
                iconToUse = new Icon(iconPath);
                _customIcon = iconToUse;
            }
        }
        catch
        {
            // Se fallisce, usa SystemIcons.Application come fallback
        }

        _notifyIcon = new NotifyIcon
        {
            Icon = iconToUse ?? SystemIcons.Application,
            Visible = true,
            Text = "Solraro"
        };

        var menu = new ContextMenuStrip();
        menu.Items.Add("Mostra pannello", null, (_, _) => ShowRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Aggiorna", null, (_, _) => UpdateRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Esci", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        _notifyIcon.ContextMenuStrip = menu;
        _notifyIcon.DoubleClick += (_, _) => ShowRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ShowRequested;
    public event EventHandler? UpdateRequested;
    public event EventHandler? ExitRequested;

    public void Dispose()
    {
        // Hidden before disposal so the icon leaves the notification area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _customIcon?.Dispose();
    }
}
