/*
 * Shows the general settings: the source and target translation languages and the voice TTS switch
 * are read from the shared AppConfigurationService into the controls, and each change is written
 * straight back to it. The page also shows the local app version, the remote version and whether
 * an update is waiting, all taken from the running App object. While the page is loaded it listens
 * to App.UpdateStatusChanged and marshals each notice onto the UI thread before touching controls.
 * A button starts a manual update check through App.TriggerUpdateAsync, which reports progress
 * through a status callback, and a flag keeps two checks from running at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.License;
using Solraro.App.Services.Logging;

namespace Solraro.App.Windows
{
    public partial class GeneralSettingsPage : UserControl
    {
        /// <summary>
        /// Assigned only after InitializeComponent, so it is still null when XAML loading raises
        /// control events; every handler below returns early in that case.
        /// </summary>
        private readonly AppConfigurationService _configService;
        /// <summary>
        /// True from the button click until the awaited check ends; a second click in that window
        /// returns at once.
        /// </summary>
        private bool _updateRunning;

        // Modello per i codici di riferimento delle lingue
        private sealed class LanguageItem
        {
            /// <summary>
            /// Code is the value compared with, and stored in, the configuration; DisplayName is
            /// only the Italian label.
            /// </summary>
            public string Code { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;
        }

        public GeneralSettingsPage(AppConfigurationService configService)
        {
            try
            {
                InitializeComponent();

                _configService = configService ?? throw new ArgumentNullException(nameof(configService));

                // Carica lo stato del checkbox TTS solo se i controlli sono stati creati correttamente
                if (VoiceTtsEnabledCheckBox != null)
                {
                    // Setting IsChecked raises Checked or Unchecked when the value changes; since
                    // _configService is already set, those handlers write the same value back.
                    VoiceTtsEnabledCheckBox.IsChecked = _configService.IsVoiceTtsEnabled;
                }
                // Runs after _configService is set, so SelectionChanged raised by the SelectedItem
                // assignments inside it can reach the configuration.
                InitializeLanguageComboBoxes();

                // Mostra versione locale corrente
                if (VersionText != null)
                {
                    var local = VersionService.GetAppVersion();
                    // An empty or whitespace version is shown as a dash.
                    VersionText.Text = string.IsNullOrWhiteSpace(local) ? "—" : local;
                }

                // Stato aggiornamento: collega eventi da App
                if (System.Windows.Application.Current is App app)
                {
                    // The application raises this event from any thread; OnUpdateStatusChanged
                    // moves the work onto the UI thread. The tab control unloads unselected tabs,
                    // so the page subscribes on every Loaded and rereads the state it missed.
                    this.Loaded += (_, _) => { app.UpdateStatusChanged += OnUpdateStatusChanged; UpdateUpdateAvailability(app.IsUpdateAvailable, app.RemoteVersion); };
                    // Inizializza con lo stato corrente
                    UpdateUpdateAvailability(app.IsUpdateAvailable, app.RemoteVersion);
                    SetAvailableVersion(app.RemoteVersion);
                    // Disconnetti evento su unload per sicurezza
                    this.Unloaded += (_, _) => { app.UpdateStatusChanged -= OnUpdateStatusChanged; };
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows; SettingsWindow catches the exception, logs it again and
                // leaves the General tab without content.
                var logger = FileLogger.Instance;
                logger.WriteLine("GeneralSettingsPage", $"ERRORE nel costruttore: {ex}");
                logger.WriteLine("GeneralSettingsPage", $"Stack trace: {ex.StackTrace}");
                throw;
            }
        }

        private void InitializeLanguageComboBoxes()
        {
            // Lingue sorgente supportate (Bergamot)
            var sourceLanguages = new System.Collections.Generic.List<LanguageItem>
            {
                new LanguageItem { Code = "auto", DisplayName = "Rilevamento automatico" },
                new LanguageItem { Code = "en", DisplayName = "Inglese" },
                new LanguageItem { Code = "es", DisplayName = "Spagnolo" },
                new LanguageItem { Code = "fr", DisplayName = "Francese" },
                new LanguageItem { Code = "de", DisplayName = "Tedesco" },
                new LanguageItem { Code = "pt", DisplayName = "Portoghese" },
                new LanguageItem { Code = "ru", DisplayName = "Russo" },
                new LanguageItem { Code = "ja", DisplayName = "Giapponese" },
                new LanguageItem { Code = "zh", DisplayName = "Cinese" },
                new LanguageItem { Code = "ko", DisplayName = "Coreano" },
            };

            SourceLanguageComboBox.ItemsSource = sourceLanguages;

            // Determina selezione sorgente
            string currentSourceLang = _configService.SourceLanguage;
            // Example: a stored source of "it" is not in this list (it is only a target), so the
            // lookup yields null and the selection falls back to "en".
            var selectedSource = sourceLanguages.FirstOrDefault(l => l.Code == currentSourceLang);
            if (selectedSource == null)
                selectedSource = sourceLanguages.First(l => l.Code == "en");

            // Setting SelectedItem raises SelectionChanged; through the handler below, a fallback
            // choice is written back into the configuration.
            SourceLanguageComboBox.SelectedItem = selectedSource;

            // Lingue target supportate (Bergamot)
            var targetLanguages = new System.Collections.Generic.List<LanguageItem>
            {
                new LanguageItem { Code = "it", DisplayName = "Italiano" },
                new LanguageItem { Code = "en", DisplayName = "Inglese" },
                new LanguageItem { Code = "es", DisplayName = "Spagnolo" },
                new LanguageItem { Code = "fr", DisplayName = "Francese" },
                new LanguageItem { Code = "de", DisplayName = "Tedesco" },
                new LanguageItem { Code = "pt", DisplayName = "Portoghese" },
                new LanguageItem { Code = "ru", DisplayName = "Russo" },
                new LanguageItem { Code = "ja", DisplayName = "Giapponese" },
                new LanguageItem { Code = "zh", DisplayName = "Cinese" },
                new LanguageItem { Code = "ko", DisplayName = "Coreano" },
                new LanguageItem { Code = "ar", DisplayName = "Arabo" },
                new LanguageItem { Code = "nl", DisplayName = "Olandese" },
                new LanguageItem { Code = "pl", DisplayName = "Polacco" },
                new LanguageItem { Code = "sv", DisplayName = "Svedese" },
                new LanguageItem { Code = "tr", DisplayName = "Turco" },
            };

            TargetLanguageComboBox.ItemsSource = targetLanguages;

            string currentTargetLang = _configService.TargetLanguage;
            // Example: a stored target of "auto" matches nothing here, because "auto" exists only
            // in the source list, so "it" is selected.
            var selectedTarget = targetLanguages.FirstOrDefault(l => l.Code == currentTargetLang);
            if (selectedTarget == null)
                selectedTarget = targetLanguages.First(l => l.Code == "it");

            TargetLanguageComboBox.SelectedItem = selectedTarget;
        }

        private void SourceLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards against events raised during InitializeComponent, before the constructor has
            // assigned the service.
            if (_configService == null)
            {
                return;
            }

            // SelectedItem is null when the selection is cleared; then nothing is written and the
            // stored language stays as it was.
            if (sender is ComboBox comboBox && comboBox.SelectedItem is LanguageItem selectedLanguage)
            {
                _configService.SourceLanguage = selectedLanguage.Code;
            }
        }

        private void TargetLanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_configService == null)
            {
                return;
            }

            if (sender is ComboBox comboBox && comboBox.SelectedItem is LanguageItem selectedLanguage)
            {
                _configService.TargetLanguage = selectedLanguage.Code;
            }
        }

        /// <summary>
        /// Checked and Unchecked together keep IsVoiceTtsEnabled in step with the box; the
        /// indeterminate state raises neither, so it changes nothing.
        /// </summary>
        private void VoiceTtsEnabledCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (_configService == null)
            {
                return;
            }

            if (sender is CheckBox checkBox && checkBox.IsChecked == true)
            {
                _configService.IsVoiceTtsEnabled = true;
            }
        }

        private void VoiceTtsEnabledCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (_configService == null)
            {
                return;
            }

            if (sender is CheckBox checkBox && checkBox.IsChecked == false)
            {
                _configService.IsVoiceTtsEnabled = false;
            }
        }

        // Apre i link (es. GitHub) in browser di default
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler;
                // without it the URL would be started as a program file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = e.Uri.AbsoluteUri,
                    UseShellExecute = true
                });
                // Handled is set only when the process started; if Start throws, the empty catch
                // discards the error and the event stays unhandled.
                e.Handled = true;
            }
            catch { }
        }

        // Forza il controllo aggiornamenti avviando lo stesso flusso usato all’avvio
        private async void UpdateAppButton_Click(object sender, RoutedEventArgs e)
        {
            if (_updateRunning) return;
            // Set before the first await, so a click arriving while the check is running sees the
            // flag and returns.
            _updateRunning = true;
            try
            {
                if (UpdateAppButton != null) UpdateAppButton.IsEnabled = false;
                SetUpdateStatus("Controllo aggiornamenti in corso...");
                if (System.Windows.Application.Current is App app)
                {
                    // SetUpdateStatus is passed as the progress callback; it moves itself onto the
                    // UI thread, so it may be called from any thread.
                    await app.TriggerUpdateAsync(statusCallback: SetUpdateStatus);
                }
                else
                {
                    SetUpdateStatus("Impossibile verificare gli aggiornamenti.");
                }
            }
            finally
            {
                // The finally clears the flag and re-enables the button however the await ends,
                // including when TriggerUpdateAsync throws.
                _updateRunning = false;
                if (UpdateAppButton != null) UpdateAppButton.IsEnabled = true;
            }
        }

        private void OnUpdateStatusChanged(bool available, string? remoteVersion)
        {
            if (Dispatcher.CheckAccess())
            {
                UpdateUpdateAvailability(available, remoteVersion);
            }
            else
            {
                // Invoke is synchronous, so the thread raising the event waits until the controls
                // have been updated.
                Dispatcher.Invoke(() => UpdateUpdateAvailability(available, remoteVersion));
            }
        }

        private void UpdateUpdateAvailability(bool available, string? remoteVersion)
        {
            // The available version is refreshed even when no update is pending, so the field
            // tracks the latest remote version either way.
            SetAvailableVersion(remoteVersion);
            if (UpdateAvailableText != null)
            {
                if (available)
                {
                    // Example: remoteVersion "1.2.3" gives "Aggiornamento disponibile (v1.2.3) –
                    // riavvio richiesto"; a null or blank version drops the bracketed part.
                    var versionInfo = string.IsNullOrWhiteSpace(remoteVersion) ? string.Empty : (" (v" + remoteVersion + ")");
                    UpdateAvailableText.Text = "Aggiornamento disponibile" + versionInfo + " – riavvio richiesto";
                    UpdateAvailableText.Visibility = Visibility.Visible;
                }
                else
                {
                    UpdateAvailableText.Text = string.Empty;
                    UpdateAvailableText.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void SetAvailableVersion(string? remoteVersion)
        {
            if (AvailableVersionText == null) return;
            AvailableVersionText.Text = string.IsNullOrWhiteSpace(remoteVersion) ? "—" : remoteVersion;
        }

        private void SetUpdateStatus(string message)
        {
            try
            {
                if (UpdateStatusText == null) return;
                if (Dispatcher.CheckAccess())
                {
                    // A null message clears the text instead of assigning null.
                    UpdateStatusText.Text = message ?? string.Empty;
                }
                else
                {
                    Dispatcher.Invoke(() => UpdateStatusText.Text = message ?? string.Empty);
                }
            }
            catch { }
        }
    }
}
