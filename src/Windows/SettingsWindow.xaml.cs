/*
 * Hosts the settings tabs in one window: the main constructor builds the general, ROI and advanced
 * pages and puts each into its tab. Each page is created in its own try block, so a page that
 * fails to build is logged and its tab left empty while the others still appear. The ROI page is
 * built only when both ROI services are supplied. ShowNonBlocking shows the window modelessly from
 * any thread, and key preview closes it on Enter or Escape unless the ROI page is capturing a
 * hotkey.
 */
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Roi;
using Solraro.App.Windows.Roi;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solraro.App.Services.Logging;

namespace Solraro.App.Windows
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Costruttore predefinito necessario per il designer XAML.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// These stay null when the parameterless designer constructor is used, since only the main
        /// constructor assigns them.
        /// </summary>
        private readonly IRoiConfigurationService _roiConfigurationService;
        private readonly IRoiSelectionService _roiSelectionService;
        private readonly AppConfigurationService _appConfigurationService;
        /// <summary>
        /// Kept so PreviewKeyDown can ask the ROI page whether it is capturing a hotkey; when that
        /// page was not built, the null reference counts as not capturing.
        /// </summary>
        private GeneralSettingsPage? _generalSettingsPage;
        private RoiSettingsPage? _roiSettingsPage;

        public SettingsWindow(IRoiConfigurationService roiConfigurationService,
                              IRoiSelectionService roiSelectionService,
                              AppConfigurationService appConfigurationService,
                              Func<System.Threading.Tasks.Task<bool>>? onRecalibrateRequested = null)
        {
            try
            {
                InitializeComponent();

                // roiConfigurationService e roiSelectionService possono essere null in modalità designer
                _roiConfigurationService = roiConfigurationService;
                _roiSelectionService = roiSelectionService;
                // A null configuration service throws inside the outer try, so it is logged by the
                // outer catch and then rethrown to the caller.
                _appConfigurationService = appConfigurationService ?? throw new ArgumentNullException(nameof(appConfigurationService));

                // GeneralSettingsPage dipende solo da AppConfigurationService, quindi è sempre disponibile
                try
                {
                    var generalPage = new GeneralSettingsPage(_appConfigurationService);
                    _generalSettingsPage = generalPage;
                    GeneralTab.Content = generalPage;
                    // Forza layout pass per assicurare che i controlli siano visibili
                    generalPage.UpdateLayout();
                }
                catch (Exception ex)
                {
                    // The error is only logged; construction goes on and the General tab stays
                    // empty.
                    var logger = FileLogger.Instance;
                    logger.WriteLine("SettingsWindow", $"Errore nella creazione di GeneralSettingsPage: {ex}");
                    logger.WriteLine("SettingsWindow", $"Stack trace: {ex.StackTrace}");
                }

                // RoiSettingsPage dipende da servizi che potrebbero non essere disponibili
                if (_roiConfigurationService != null && _roiSelectionService != null)
                {
                    try
                    {
                        // Receives the same configuration service instance as the other pages, so
                        // they all read and write one shared configuration.
                        var roiPage = new RoiSettingsPage(_roiConfigurationService, _roiSelectionService, _appConfigurationService);
                        _roiSettingsPage = roiPage;
                        RoiTab.Content = roiPage;
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Instance.WriteLine("SettingsWindow", $"Errore nella creazione di RoiSettingsPage: {ex}");
                    }
                }

                try
                {
                    var advancedPage = new AdvancedSettingsPage(_appConfigurationService, onRecalibrateRequested);
                    AdvancedTab.Content = advancedPage;
                }
                catch (Exception ex)
                {
                    FileLogger.Instance.WriteLine("SettingsWindow", $"Errore nella creazione di AdvancedSettingsPage: {ex}");
                }
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-page blocks, such as
                // InitializeComponent or the null check; the exception is rethrown after logging.
                FileLogger.Instance.WriteLine("SettingsWindow", $"Errore nel costruttore: {ex}");
                throw;
            }
        }


        public void ShowNonBlocking(Window owner)
        {
            if (Application.Current?.Dispatcher is not null &&
                !Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the window has been shown on the UI
                // thread, then this call returns.
                Application.Current.Dispatcher.Invoke(() => ShowNonBlocking(owner));
                return;
            }

            // The owner is reassigned on every call, including when the window is already open.
            this.Owner = owner;

            // A second call on an open window brings it to the front instead of calling Show
            // again.
            if (this.IsVisible)
            {
                this.Activate();
                return;
            }

            // Show returns at once, unlike ShowDialog, so the owner stays usable while settings
            // are open.
            this.Show();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException unless the left button is down, which this
            // check ensures.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SettingsWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_roiSettingsPage?.IsCapturingHotkey ?? false)
            {
                // Lascia che il tab gestisca il tasto senza chiudere la finestra.
                return;
            }

            // Enter in a text box is left to the box, which commits its value (Advanced page).
            // Otherwise these keys are marked handled here, in the preview phase, and close the window.
            if ((e.Key == Key.Enter && e.OriginalSource is not TextBox) || e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        }
    }
}
