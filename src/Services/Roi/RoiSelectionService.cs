/*
 * Opens one RoiSelectionWindow at a time on the UI dispatcher and turns its selected, cancelled or
 * closed events into the awaited result of SelectRoiAsync. A flag marks a selection in progress,
 * raises SelectionStateChanged whenever it changes, and makes a call that overlaps a running
 * selection return null at once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Solraro.App.Services.Logging;
using Solraro.App.Services.Display;
using Solraro.App.Windows.Roi;

namespace Solraro.App.Services.Roi;

/// <summary>
/// ROI selection service: gestisce il processo di selezione area ROI su schermo.
/// Se gia' attivo ignora la richiesta.
/// </summary>
public sealed class RoiSelectionService : IRoiSelectionService
{
    private readonly IScreenBoundsProvider _screenBoundsProvider;
    private RoiSelectionWindow? _selectionWindow;
    private bool _isSelectionActive;

    /// <param name="screenBoundsProvider">Stesso schermo della capture OCR: altrimenti la finestra di selezione resta sul monitor primario e le coordinate sbagliano.</param>
    public RoiSelectionService(IScreenBoundsProvider screenBoundsProvider)
    {
        _screenBoundsProvider = screenBoundsProvider ?? throw new ArgumentNullException(nameof(screenBoundsProvider));
    }

    public bool IsSelectionActive
    {
        get => _isSelectionActive;
        private set
        {
            // The event is raised only on a real change, so setting the same value twice stays
            // silent.
            if (_isSelectionActive != value)
            {
                _isSelectionActive = value;
                SelectionStateChanged?.Invoke(this, value);
            }
        }
    }

    public event EventHandler<bool>? SelectionStateChanged;

    public async Task<Rect?> SelectRoiAsync(
        IReadOnlyList<Rect>? existingRois = null,
        bool isInventory = false,
        Rect? roiToEdit = null,
        Rect? voiceRoi = null,
        bool allowResize = true,
        bool applyAreaConstraints = false)
    {
        // A second call while a window is open returns null at once, which the caller cannot tell
        // apart from a cancel.
        if (IsSelectionActive)
        {
            FileLogger.Instance.WriteLine("RoiSelectionService", "Selezione già in corso, ignorata");
            return null;
        }

        IsSelectionActive = true;

        try
        {
            var tcs = new TaskCompletionSource<Rect?>();

            // The window is created and shown on the UI dispatcher thread; Invoke blocks until
            // Show returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _selectionWindow = new RoiSelectionWindow(_screenBoundsProvider, existingRois, isInventory, roiToEdit, voiceRoi, allowResize, applyAreaConstraints);
                // TrySetResult lets only the first of these events set the result; the Closed
                // handler covers a window shut with no pick and no cancel.
                _selectionWindow.RoiSelected += (_, roi) => tcs.TrySetResult(roi);
                _selectionWindow.SelectionCancelled += (_, _) => tcs.TrySetResult(null);
                _selectionWindow.Closed += (_, _) =>
                {
                    if (!tcs.Task.IsCompleted)
                    {
                        tcs.TrySetResult(null);
                    }
                };

                _selectionWindow.Show();
            });

            // ConfigureAwait(false) lets the rest of the method run off the UI thread, so closing
            // the window goes back through the dispatcher.
            var result = await tcs.Task.ConfigureAwait(false);

            // Cleanup UI on STA thread after selection
            Application.Current.Dispatcher.Invoke(() =>
            {
                _selectionWindow?.Close();
                _selectionWindow = null;
            });

            return result;
        }
        catch (Exception ex)
        {
            FileLogger.Instance.WriteLine("RoiSelectionService", $"Errore durante selezione ROI: {ex}");
            // Any exception, including one from the dispatcher, is logged and yields null, the
            // same as a cancel.
            return null;
        }
        finally
        {
            // The flag is cleared on every path, raising SelectionStateChanged with false.
            IsSelectionActive = false;
        }
    }
}
