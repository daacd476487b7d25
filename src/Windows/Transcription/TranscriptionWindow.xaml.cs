/*
 * Shows the stored transcript entries for one source, lens or voice, grouped into blocks. The
 * constructor and Reload rebuild the view from the store. Entries are filtered by source and
 * grouped by block id, with the highest block id first. Each block's lines keep sequence order and
 * show the capture time of the block's first line. With no entries the list is hidden and an empty
 * message is shown instead.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Solraro.App.Services.Transcription;

namespace Solraro.App.Windows.Transcription;

public partial class TranscriptionWindow : Window
{
    private readonly TranscriptionStore _store;

    public TranscriptionWindow(TranscriptionStore store, TranscriptSource source)
    {
        InitializeComponent();
        _store = store ?? throw new ArgumentNullException(nameof(store));
        // Reload is public and reads the store afresh on every call, so it can be called again
        // later with either source.
        Reload(source);
    }

    public void Reload(TranscriptSource source)
    {
        // Any source other than Lens gets the voice title.
        TitleTextBlock.Text = source == TranscriptSource.Lens
            ? "Trascrizione — Lenti"
            : "Trascrizione — Voce";

        var entries = _store.GetAll()
            .Where(entry => entry.Source == source)
            .OrderBy(entry => entry.Seq)
            .ToList();

        if (entries.Count == 0)
        {
            ContentScrollViewer.Visibility = Visibility.Collapsed;
            EmptyMessage.Visibility = Visibility.Visible;
            // Clearing ItemsSource drops any blocks left over from an earlier reload.
            BlocksList.ItemsSource = null;
            return;
        }

        ContentScrollViewer.Visibility = Visibility.Visible;
        EmptyMessage.Visibility = Visibility.Collapsed;

        var blocks = entries
            .GroupBy(entry => entry.BlockId)
            .OrderByDescending(group => group.Key)
            .Select(group =>
            {
                var ordered = group.OrderBy(entry => entry.Seq).ToList();
                // The block's time comes from its lowest-Seq entry, in 24-hour form such as
                // 14:05:09.
                return new TranscriptionBlockViewModel
                {
                    CapturedAtDisplay = ordered[0].CapturedAt.ToString("HH:mm:ss"),
                    Lines = ordered.Select(line => new TranscriptionLineViewModel
                    {
                        Original = line.Original,
                        Translated = line.Translated
                    }).ToList()
                };
            })
            .ToList();

        BlocksList.ItemsSource = blocks;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TranscriptionWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marking the key handled keeps Escape from reaching other handlers before the window
            // closes.
            e.Handled = true;
            Close();
        }
    }

    private sealed class TranscriptionBlockViewModel
    {
        public string CapturedAtDisplay { get; init; } = string.Empty;
        public IReadOnlyList<TranscriptionLineViewModel> Lines { get; init; } = Array.Empty<TranscriptionLineViewModel>();
    }

    private sealed class TranscriptionLineViewModel
    {
        public string Original { get; init; } = string.Empty;
        public string Translated { get; init; } = string.Empty;
    }
}
