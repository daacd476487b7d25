/*
 * Code-behind for a WPF settings panel that loads tuning values from AppConfigurationService into
 * sliders and text boxes, and writes each edit straight back to that service. Sliders commit on
 * every ValueChanged and then refresh their label from the service. The six numeric text boxes
 * commit through a Commit method when they lose focus or get Enter. Each commit parses with
 * ParseDoubleOrFallback and rewrites the box in invariant "F2" form. Two reset handlers write
 * fixed defaults to the service and then to the controls, an optional async callback runs
 * recalibration, and two ToggleButtons expand or collapse their sections.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Solraro.App.Services.Configuration;

namespace Solraro.App.Windows;

/// <summary>
/// Pagina per le impostazioni avanzate dell'app
/// </summary>
public partial class AdvancedSettingsPage : UserControl
{
    /// <summary>
    /// Set once in the constructor and shared by every handler, so each slider move or text commit
    /// changes the live configuration immediately.
    /// </summary>
    private readonly AppConfigurationService _configService;
    /// <summary>
    /// Optional recalibration action whose result reports success (true) or failure (false); when
    /// null the calibration section stays hidden and the click handler does nothing.
    /// </summary>
    private readonly Func<Task<bool>>? _onRecalibrateRequested;

    public AdvancedSettingsPage(AppConfigurationService configService, Func<Task<bool>>? onRecalibrateRequested = null)
    {
        // Must run before the fields are assigned or any named control is touched, so a
        // ValueChanged raised while the markup loads finds _configService still null; the null
        // guards in the slider handlers turn such events into no-ops.
        InitializeComponent();
        _configService = configService;
        _onRecalibrateRequested = onRecalibrateRequested;

        // Mostra la sezione calibrazione solo se il callback è fornito
        if (_onRecalibrateRequested != null)
        {
            // Visibility is only ever raised here, nothing in this class hides the section again.
            CalibrationSection.Visibility = Visibility.Visible;
        }

        // Carica valori da configurazione
        SubtitleScanIntervalSlider.Value = _configService.SubtitleScanIntervalMs;
        SubtitleTtsDebounceSlider.Value = _configService.SubtitleTtsDebounceMs;
        SubtitleMaxRegionsSlider.Value = _configService.SubtitleMaxRegions;
        SubtitleStabilityScansSlider.Value = _configService.SubtitleStabilityScans;
        SubtitleMinConfidenceSlider.Value = _configService.SubtitleMinConfidence;
        
        // Setting a slider Value above raises ValueChanged only when the value actually changes,
        // and that handler refreshes the label; these explicit calls fill the labels of sliders
        // whose value was already equal to the stored one.
        UpdateSubtitleScanIntervalText();
        UpdateSubtitleTtsDebounceText();
        UpdateSubtitleMaxRegionsText();
        UpdateSubtitleStabilityScansText();
        UpdateSubtitleMinConfidenceText();

        // Parametri grouping verticale Lente
        LensYGapTextBox.Text = _configService.LensYGroupGapK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        // Two decimals with the invariant culture, so 0.3 is shown as "0.30" with a dot on any
        // system locale; the Commit methods write back in the same format.
        LensYXAlignKTextBox.Text = _configService.LensYGroupParagraphsXAlignK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensYColLeftKTextBox.Text = _configService.LensYColumnLeftToleranceK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensUppercaseRatioTextBox.Text = _configService.LensYUppercaseRatioThreshold.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensYHeightKTextBox.Text = _configService.LensYHeightK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensYWidthRatioTextBox.Text = _configService.LensYWidthRatioK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The button is disabled for the whole await so a second click cannot start an overlapping
    /// recalibration; the finally block re-enables it after success, failure or an exception from
    /// the callback.
    /// </summary>
    private async void RicalibraButton_Click(object sender, RoutedEventArgs e)
    {
        if (_onRecalibrateRequested == null)
            return;

        RicalibraButton.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the MessageBox calls and the
            // IsEnabled change below require.
            bool ok = await _onRecalibrateRequested().ConfigureAwait(true);
            if (ok)
            {
                MessageBox.Show(
                    "Calibrazione completata.\n\nIl profilo è stato salvato per questo schermo (risoluzione e monitor attuali). Le soglie di raggruppamento del testo sono ora aggiornate.",
                    "Calibrazione",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    "Calibrazione non riuscita.\n\nControlla il log per i dettagli (cartella C:\\SolraroLogs oppure Documenti\\SolraroLogs).",
                    "Calibrazione",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            RicalibraButton.IsEnabled = true;
        }
    }

    private void SubtitleScanIntervalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_configService != null)
        {
            // The cast truncates toward zero, so a slider value of 249.7 is stored as 249; the
            // label then shows the stored integer, not the raw slider position.
            _configService.SubtitleScanIntervalMs = (int)e.NewValue;
            UpdateSubtitleScanIntervalText();
        }
    }

    private void UpdateSubtitleScanIntervalText()
    {
        // Reads the service rather than the slider, so the label always matches what was actually
        // stored.
        SubtitleScanIntervalText.Text = $"{_configService.SubtitleScanIntervalMs}ms";
    }

    private void SubtitleTtsDebounceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_configService != null)
        {
            _configService.SubtitleTtsDebounceMs = (int)e.NewValue;
            UpdateSubtitleTtsDebounceText();
        }
    }

    private void UpdateSubtitleTtsDebounceText()
    {
        SubtitleTtsDebounceText.Text = $"{_configService.SubtitleTtsDebounceMs}ms";
    }

    private void SubtitleMaxRegionsSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_configService != null)
        {
            _configService.SubtitleMaxRegions = (int)e.NewValue;
            UpdateSubtitleMaxRegionsText();
        }
    }

    private void UpdateSubtitleMaxRegionsText()
    {
        SubtitleMaxRegionsText.Text = $"{_configService.SubtitleMaxRegions} regioni";
    }

    private void SubtitleStabilityScansSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_configService != null)
        {
            _configService.SubtitleStabilityScans = (int)e.NewValue;
            UpdateSubtitleStabilityScansText();
        }
    }

    private void UpdateSubtitleStabilityScansText()
    {
        SubtitleStabilityScansText.Text = $"{_configService.SubtitleStabilityScans} scan";
    }

    private void SubtitleMinConfidenceSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_configService != null)
        {
            // Rounded to two decimals before storing, so a slider at 0.456 stores 0.46, which
            // matches the F2 label exactly.
            _configService.SubtitleMinConfidence = Math.Round(e.NewValue, 2);
            UpdateSubtitleMinConfidenceText();
        }
    }

    private void UpdateSubtitleMinConfidenceText()
    {
        // Invariant "F2" keeps the dot separator, e.g. 0.5 shows as "0.50".
        SubtitleMinConfidenceText.Text = _configService.SubtitleMinConfidence.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Writes the defaults to the service first, then to the sliders. Slider assignments that
    /// change the value re-fire ValueChanged, which stores the same numbers again. The explicit
    /// label updates cover sliders that were already at the default and raised no event.
    /// </summary>
    private void ResetVoiceFunction_Click(object? sender, RoutedEventArgs e)
    {
        _configService.SubtitleScanIntervalMs = 250;
        _configService.SubtitleTtsDebounceMs = 2500;
        _configService.SubtitleMaxRegions = 12;
        _configService.SubtitleStabilityScans = 2;
        _configService.SubtitleMinConfidence = 0.5;

        SubtitleScanIntervalSlider.Value = 250;
        SubtitleTtsDebounceSlider.Value = 2500;
        SubtitleMaxRegionsSlider.Value = 12;
        SubtitleStabilityScansSlider.Value = 2;
        SubtitleMinConfidenceSlider.Value = 0.5;

        UpdateSubtitleScanIntervalText();
        UpdateSubtitleTtsDebounceText();
        UpdateSubtitleMaxRegionsText();
        UpdateSubtitleStabilityScansText();
        UpdateSubtitleMinConfidenceText();

        MessageBox.Show(
            "Parametri Funzione Voce ripristinati ai valori di default.",
            "Solraro",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Blank or null text returns the fallback. Commas become dots, so "0,35" parses as 0.35.
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent ("1e-1" gives 0.1) but no
    /// thousands separators, so "1,234.5" becomes "1.234.5", fails, and returns the fallback.
    /// </summary>
    private static double ParseDoubleOrFallback(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
            return fallback;

        text = text.Trim().Replace(',', '.');

        return double.TryParse(
                   text,
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out var v)
            ? v
            : fallback;
    }

    /// <summary>
    /// Each of the six text boxes commits on LostFocus; the Enter handlers commit too and then move
    /// focus, which raises LostFocus and commits a second time. That second commit parses the
    /// already reformatted text and stores the same value.
    /// </summary>
    private void LensYGapTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitLensYGap();
    }

    private void LensYXAlignKTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitLensYXAlignK();
    }

    /// <summary>
    /// Enter commits and moves focus; marking the key handled stops it from reaching the text box
    /// or its parents.
    /// </summary>
    private void LensYXAlignKTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitLensYXAlignK();
            MoveFocusFrom(sender);
            e.Handled = true;
        }
    }

    private void CommitLensYXAlignK()
    {
        // The current service value is the fallback, so invalid text such as "abc" leaves the
        // setting unchanged and the box is rewritten to show it again.
        _configService.LensYGroupParagraphsXAlignK = ParseDoubleOrFallback(LensYXAlignKTextBox.Text, _configService.LensYGroupParagraphsXAlignK);
        LensYXAlignKTextBox.Text = _configService.LensYGroupParagraphsXAlignK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void LensYColLeftKTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitLensYColLeftK();
    }

    private void LensYColLeftKTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitLensYColLeftK();
            MoveFocusFrom(sender);
            e.Handled = true;
        }
    }

    private void CommitLensYColLeftK()
    {
        _configService.LensYColumnLeftToleranceK = ParseDoubleOrFallback(LensYColLeftKTextBox.Text, _configService.LensYColumnLeftToleranceK);
        LensYColLeftKTextBox.Text = _configService.LensYColumnLeftToleranceK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void LensYGapTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        CommitLensYGap();
        MoveFocusFrom(sender);
        e.Handled = true;
    }

    private void CommitLensYGap()
    {
        // With no service the method returns before touching the text box, so whatever the user
        // typed stays displayed.
        if (_configService == null)
            return;
        // A parsed value is stored as typed, with no range check here; "0,4" becomes 0.4 and the
        // box then shows "0.40".
        _configService.LensYGroupGapK = ParseDoubleOrFallback(LensYGapTextBox.Text, _configService.LensYGroupGapK);
        LensYGapTextBox.Text = _configService.LensYGroupGapK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void LensUppercaseRatioTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitLensUppercaseRatio();
    }

    private void LensUppercaseRatioTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        CommitLensUppercaseRatio();
        MoveFocusFrom(sender);
        e.Handled = true;
    }

    private void CommitLensUppercaseRatio()
    {
        if (_configService == null)
            return;
        _configService.LensYUppercaseRatioThreshold = ParseDoubleOrFallback(LensUppercaseRatioTextBox.Text, _configService.LensYUppercaseRatioThreshold);
        LensUppercaseRatioTextBox.Text = _configService.LensYUppercaseRatioThreshold.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void LensYHeightKTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitLensYHeightK();
    }

    private void LensYHeightKTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        CommitLensYHeightK();
        MoveFocusFrom(sender);
        e.Handled = true;
    }

    private void CommitLensYHeightK()
    {
        if (_configService == null)
            return;
        _configService.LensYHeightK = ParseDoubleOrFallback(LensYHeightKTextBox.Text, _configService.LensYHeightK);
        LensYHeightKTextBox.Text = _configService.LensYHeightK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void LensYWidthRatioTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitLensYWidthRatio();
    }

    private void LensYWidthRatioTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        CommitLensYWidthRatio();
        MoveFocusFrom(sender);
        e.Handled = true;
    }

    private void CommitLensYWidthRatio()
    {
        if (_configService == null)
            return;
        _configService.LensYWidthRatioK = ParseDoubleOrFallback(LensYWidthRatioTextBox.Text, _configService.LensYWidthRatioK);
        LensYWidthRatioTextBox.Text = _configService.LensYWidthRatioK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void MoveFocusFrom(object? sender)
    {
        if (sender is UIElement ui)
        {
            // Focus moves to the next tab stop in the focus scope, which leaves the text box and
            // so raises its LostFocus.
            ui.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
    }

    /// <summary>
    /// Stores the defaults and then reformats each box from the service, so 0.3 shows as "0.30".
    /// Setting Text does not trigger a commit here, because commits run only on LostFocus or Enter.
    /// </summary>
    private void ResetLensFunction_Click(object? sender, RoutedEventArgs e)
    {
        _configService.LensYGroupGapK = 0.3;
        _configService.LensYGroupParagraphsXAlignK = 1.0;
        _configService.LensYColumnLeftToleranceK = 2.0;
        _configService.LensYUppercaseRatioThreshold = 0.5;
        _configService.LensYHeightK = 0.15;
        _configService.LensYWidthRatioK = 0.5;

        LensYGapTextBox.Text = _configService.LensYGroupGapK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensYXAlignKTextBox.Text = _configService.LensYGroupParagraphsXAlignK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensYColLeftKTextBox.Text = _configService.LensYColumnLeftToleranceK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensUppercaseRatioTextBox.Text = _configService.LensYUppercaseRatioThreshold.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensYHeightKTextBox.Text = _configService.LensYHeightK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        LensYWidthRatioTextBox.Text = _configService.LensYWidthRatioK.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

        MessageBox.Show(
            "Parametri grouping verticale Lente (gap Y, allineamento X tra righe, tolleranza colonne, ratio maiuscole, altezza bbox, prima riga più corta) ripristinati ai valori di default.",
            "Solraro",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void VoiceFunctionToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton toggle)
        {
            // IsChecked is nullable; only true expands the section, and both false and an
            // indeterminate null collapse it.
            VoiceFunctionContent.Visibility = toggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // The arrow points down while the section is expanded and right while it is collapsed.
            VoiceFunctionArrow.Text = toggle.IsChecked == true ? "▼" : "▶";
        }
    }

    private void LensFunctionToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton toggle)
        {
            // Same pattern as the voice toggle: only IsChecked == true shows the content and sets
            // the down arrow.
            LensFunctionContent.Visibility = toggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            LensFunctionArrow.Text = toggle.IsChecked == true ? "▼" : "▶";
        }
    }
}
