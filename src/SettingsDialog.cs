/*
 * Manages the AI model's download and removal, and also shows language and about information. A
 * two-second timer and every action call Refresh, which picks a badge and status by checking in
 * order: not installed, failed to load, still analysing, ready. A download runs on a worker thread
 * and reports progress back to the UI, then starts the service. _cts also serves as the
 * downloading flag, which hides the other buttons and keeps Refresh from overwriting download
 * text. Closing the window stops the timer and cancels any download.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace PhotoManage;

/// <summary>
/// The settings window: AI content search (model status, download, removal), language and about.
/// Polls the model state and its analysis progress every couple of seconds while open, so a download
/// or a running analysis shows live numbers.
/// </summary>
public partial class SettingsDialog : Window
{
    readonly AiService _ai;
    readonly DispatcherTimer _timer;
    CancellationTokenSource? _cts;   // non-null while downloading

    public SettingsDialog(AiService ai, string version)
    {
        InitializeComponent();
        _ai = ai;
        AboutText.Text = "BELSAVEL Photo v" + version + " · Northwind Studio";
        DataText.Text = L.T("Indeksas ir miniatiūros: ") + Db.Dir;
        AiDownloadText.Text = L.F("Atsisiųsti modelį (≈{0})", Util.Size(AiModel.TotalSize));

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        Closed += (_, _) => { _timer.Stop(); _cts?.Cancel(); };

        // Setting SelectedIndex raises SelectionChanged, and _langReady stays false until
        // afterwards so Lang_Changed ignores that first event.
        LangBox.SelectedIndex = L.En ? 1 : 0;
        _langReady = true;

        Refresh();
    }

    bool _langReady;

    void Refresh()
    {
        var downloading = _cts is not null;
        var installed = AiModel.IsInstalled;
        // Exactly one of download, cancel or remove is visible: download when the model is absent
        // and idle, cancel while downloading, remove when it is installed and idle.
        AiDownload.Visibility = !installed && !downloading ? Visibility.Visible : Visibility.Collapsed;
        AiCancel.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
        AiRemove.Visibility = installed && !downloading ? Visibility.Visible : Visibility.Collapsed;
        if (downloading) return;   // progress/status are owned by the download callbacks

        if (!installed)
        {
            SetBadge(L.T("NEĮDIEGTA"), "TextMuted", "Sunk");
            AiStatus.Text = L.T("Modelis dar neatsisiųstas. Atsisiuntus, programa fone išanalizuos visas nuotraukas.");
            AiProgress.Visibility = Visibility.Collapsed;
            return;
        }
        // Files in place isn't enough — a model that fails to load must show that,
        // not "READY / analysis will run".
        var (done, total) = _ai.Counts();
        if (!_ai.IsReady)
        {
            SetBadge(L.T("KLAIDA"), "Blocking", "BlockingBg");
            AiStatus.Text = L.T("Modelis atsisiųstas, bet nepasileido. Pašalinkite jį ir atsisiųskite iš naujo.");
            AiProgress.Visibility = Visibility.Collapsed;
            return;
        }
        if (done < total)
        {
            SetBadge(L.T("ANALIZUOJAMA"), "Review", "ReviewBg");
            AiStatus.Text = L.F("Išanalizuota {0:N0} iš {1:N0} nuotraukų. Paieška jau veikia su tuo, kas išanalizuota.", done, total);
            AiProgress.Visibility = Visibility.Visible;
            // Progress is a fraction, so 250 of 1,000 gives 0.25, and the total check avoids
            // dividing by zero.
            AiProgress.Value = total > 0 ? (double)done / total : 0;
            return;
        }
        SetBadge(L.T("PARUOŠTA"), "Ok", "OkBg");
        AiStatus.Text = L.F("Išanalizuotos visos {0:N0} nuotraukos. Paieškos laukelyje įjunkite AI mygtuką.", total);
        AiProgress.Visibility = Visibility.Collapsed;
    }

    void SetBadge(string text, string fg, string bg)
    {
        AiBadgeText.Text = text;
        // Resource references keep the brushes tied to the named theme resources instead of
        // copying their current values.
        AiBadgeText.SetResourceReference(TextBlock.ForegroundProperty, fg);
        AiBadge.SetResourceReference(Border.BackgroundProperty, bg);
    }

    async void AiDownload_Click(object sender, RoutedEventArgs e)
    {
        // Set before Refresh so that Refresh sees a download in progress and shows only the cancel
        // button.
        _cts = new CancellationTokenSource();
        Refresh();
        SetBadge(L.T("SIUNČIAMA"), "Review", "ReviewBg");
        AiProgress.Visibility = Visibility.Visible;
        AiProgress.Value = 0;
        var total = AiModel.TotalSize;
        // Progress<long> is created on the UI thread, so its callback runs there and may touch
        // controls; done is a byte count shown as a fraction of TotalSize.
        var progress = new Progress<long>(done =>
        {
            AiProgress.Value = (double)done / total;
            AiStatus.Text = L.F("Atsisiunčiama: {0} iš {1}", Util.Size(done), Util.Size(total));
        });
        try
        {
            await Task.Run(() => AiModel.DownloadAsync(progress, _cts.Token));
            // Cleared as soon as the download finishes, so Refresh again reports the model state
            // instead of returning early.
            _cts = null;
            AiStatus.Text = L.T("Paleidžiamas modelis…");
            await Task.Run(() => _ai.Start());
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from the cancel button or from closing the window, and it is not
            // reported to the user.
            _cts = null;
        }
        catch (Exception ex)
        {
            _cts = null;
            Db.Log("model download failed: " + ex);
            MessageBox.Show(this, L.T("Nepavyko atsisiųsti modelio: ") + ex.Message,
                L.T("AI turinio paieška"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs after success, cancellation or failure to show the resulting state.
        Refresh();
    }

    void AiCancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    async void AiRemove_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            L.F("Pašalinti AI modelį ({0}) iš šio kompiuterio?\n\nJau atlikta analizė išsaugoma: atsisiuntus modelį vėl, nuotraukų iš naujo analizuoti nereikės.", Util.Size(AiModel.TotalSize)),
            L.T("AI turinio paieška"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // The service is stopped before the model files are removed, and both steps run off the UI
        // thread.
        await Task.Run(() => { _ai.Stop(); AiModel.Remove(); });
        Refresh();
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    void Lang_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_langReady || LangBox.SelectedItem is not ComboBoxItem item) return;
        var tag = (string)item.Tag;
        // Reselecting the current language does nothing.
        if (tag == L.Lang) return;
        // Saved before asking, so declining the restart still applies the new language at the next
        // launch.
        L.Save(tag);
        var msg = tag == "en"
            ? "The language changes when the app restarts. Restart now?"
            : "Kalba bus pakeista paleidus programą iš naujo. Paleisti iš naujo dabar?";
        if (MessageBox.Show(this, msg, "BELSAVEL Photo", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Starts a fresh copy of this executable, then shuts this one down.
        Process.Start(Environment.ProcessPath!);
        Application.Current.Shutdown();
    }
}
