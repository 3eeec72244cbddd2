/*
 * Main window of a DICOM sender: it keeps a list of saved destinations, scans a folder into exams,
 * and sends the exams the user ticks to the chosen destination. Destination edits and the last
 * folder, transfer syntax and calling AE go into the shared SendConfig, which is saved after each
 * change. Choosing or saving a destination starts a background echo that drives the status dot,
 * and only the newest echo may update it. Scanning and sending share one busy flag and one
 * cancellation source, so only one of them runs at a time, and Cancel stops whichever is running.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using RadSend.Models;
using RadSend.Services;

namespace RadSend;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once when the window is built; every handler changes this instance and calls Save on
    /// it.
    /// </summary>
    private readonly SendConfig _config = SendConfig.Load();
    /// <summary>
    /// Bound as the ExamList source, so adding or clearing items updates the list on screen.
    /// </summary>
    private readonly ObservableCollection<ExamGroup> _exams = new();
    /// <summary>
    /// Cancellation for the scan or send in progress; a new source is made at the start of each,
    /// and CancelBtn_Click cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Cancellation for the newest auto-echo; AutoEchoAsync also compares against it to tell
    /// whether its result is stale.
    /// </summary>
    private CancellationTokenSource? _echoCts;
    /// <summary>
    /// True while a scan or send runs; it blocks a second scan and keeps Send disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while UpdateSendState writes the select-all box from code, so SelectAllCheck_Changed
    /// does not push that value back onto every exam.
    /// </summary>
    private bool _suppressSelectAll;

    public MainWindow()
    {
        InitializeComponent();

        ExamList.ItemsSource = _exams;

        foreach (var (label, _) in DicomSender.TransferSyntaxChoices)
            TransferSyntaxCombo.Items.Add(label);
        // FindIndex returns -1 when the saved transfer syntax uid is not among the choices, and
        // Math.Max turns that into the first choice.
        TransferSyntaxCombo.SelectedIndex = Math.Max(0,
            Array.FindIndex(DicomSender.TransferSyntaxChoices,
                c => c.uid == _config.LastTransferSyntax));

        CallingAeBox.Text = _config.CallingAe;
        FolderBox.Text = _config.LastFolder ?? "";

        RefreshDestinationCombo(_config.LastDestination);
        // With no saved destinations the editor card opens at once, because nothing can be sent
        // until one is added.
        if (_config.Destinations.Count == 0)
        {
            DestEditorCard.Visibility = Visibility.Visible;
            Log("Welcome — add a DICOM destination to get started.");
        }
        else
        {
            Log($"Loaded {_config.Destinations.Count} destination(s) from {Path.GetFileName(SendConfig.FilePath)}.");
        }

        UpdateSendState();
        // Fire-and-forget echo of the destination picked at startup; its result only updates the
        // status dot.
        if (SelectedDestination is { } startDest) _ = AutoEchoAsync(startDest);
    }

    /// <summary>
    /// Rebuilds the combo from the config and selects the entry named by select, matched without
    /// regard to case, or else the first one; a null or unknown name also falls back to the first.
    /// </summary>
    private void RefreshDestinationCombo(string? select)
    {
        DestinationCombo.Items.Clear();
        foreach (var d in _config.Destinations)
            DestinationCombo.Items.Add(d);

        if (DestinationCombo.Items.Count > 0)
        {
            var idx = _config.Destinations.FindIndex(
                d => string.Equals(d.Name, select, StringComparison.OrdinalIgnoreCase));
            // Setting SelectedIndex raises SelectionChanged, which fills the editor, saves
            // LastDestination and starts an auto-echo.
            DestinationCombo.SelectedIndex = idx >= 0 ? idx : 0;
        }
    }

    private DicomDestination? SelectedDestination => DestinationCombo.SelectedItem as DicomDestination;

    /// <summary>
    /// Copies the chosen destination into the editor fields and remembers it; when the combo has
    /// been emptied, the dot is reset to untested.
    /// </summary>
    private void DestinationCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (SelectedDestination is { } d)
        {
            DestNameBox.Text = d.Name;
            DestHostBox.Text = d.Host;
            DestPortBox.Text = d.Port.ToString();
            DestAeBox.Text = d.CalledAe;
            // Saving here means the next start selects the same destination.
            _config.LastDestination = d.Name;
            _config.Save();
            _ = AutoEchoAsync(d);
        }
        else
        {
            SetEchoStatus(EchoState.Unknown, "not tested");
        }

        UpdateSendState();
    }

    // ------------------------------------------------------------------
    // Destination echo status dot + auto-echo on select/save
    // ------------------------------------------------------------------

    private void SetEchoStatus(EchoState state, string text)
    {
        // The Ok and Failed colours come from the window resources, so the dot matches the theme;
        // Testing and Unknown use fixed colours.
        EchoDotBrush.Color = state switch
        {
            EchoState.Ok => ((SolidColorBrush)FindResource("Accent")).Color,
            EchoState.Failed => ((SolidColorBrush)FindResource("Danger")).Color,
            EchoState.Testing => (Color)ColorConverter.ConvertFromString("#F59E0B")!,
            _ => (Color)ColorConverter.ConvertFromString("#3F3F46")!,
        };
        EchoStatusText.Text = text;
        EchoStatusText.Foreground = state switch
        {
            EchoState.Ok => (SolidColorBrush)FindResource("Accent"),
            EchoState.Failed => (SolidColorBrush)FindResource("Danger"),
            _ => (SolidColorBrush)FindResource("TextMuted"),
        };
    }

    /// <summary>
    /// Runs an echo for each destination that gets selected or saved. Starting a new one cancels
    /// the previous one, so quick changes of selection leave only the last result on the dot.
    /// </summary>
    private async Task AutoEchoAsync(DicomDestination dest)
    {
        _echoCts?.Cancel();
        var cts = new CancellationTokenSource();
        _echoCts = cts;

        SetEchoStatus(EchoState.Testing, "testing...");
        var (ok, _) = await DicomSender.EchoAsync(dest, _config.CallingAe, cts.Token);

        // The captured cts is checked against the field because an earlier echo can finish after a
        // newer one has started; without this check a stale OK or failure would overwrite the
        // current status.
        if (cts.IsCancellationRequested || _echoCts != cts)
            return; // superseded by a newer selection/echo

        SetEchoStatus(ok ? EchoState.Ok : EchoState.Failed, ok ? "echo OK" : "echo failed");
    }

    private void NewDestBtn_Click(object sender, RoutedEventArgs e)
    {
        DestNameBox.Text = "";
        DestHostBox.Text = "";
        // The editor starts on the default port, and the user can change it.
        DestPortBox.Text = "104";
        DestAeBox.Text = "";
        DestNameBox.Focus();
        Log("New destination — fill in the fields and Save.");
    }

    private void ManageBtn_Click(object sender, RoutedEventArgs e)
    {
        DestEditorCard.Visibility = DestEditorCard.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Checks the editor fields, then either replaces the destination with the same name (case is
    /// ignored) or adds a new one, saves, and selects it.
    /// </summary>
    private void SaveDestBtn_Click(object sender, RoutedEventArgs e)
    {
        var host = DestHostBox.Text.Trim();
        var calledAe = DestAeBox.Text.Trim();
        // A port counts only if it parses and lies in 1..65535; "0", "70000" or text are all
        // rejected with a log line, and nothing is saved.
        if (host.Length == 0 || calledAe.Length == 0 ||
            !int.TryParse(DestPortBox.Text.Trim(), out var port) || port <= 0 || port > 65535)
        {
            Log("! Destination needs a host, a valid port, and a called AE title.");
            return;
        }

        var name = DestNameBox.Text.Trim();
        // An empty name is built from the called AE and the host, so AE "STORE" on host
        // "pacs-host" becomes "STORE@pacs-host".
        if (name.Length == 0)
        {
            name = $"{calledAe}@{host}";
            DestNameBox.Text = name;
        }

        // A blank calling AE box falls back to "RADSEND"; the echo and send handlers use the same
        // rule before they use the value.
        _config.CallingAe = string.IsNullOrWhiteSpace(CallingAeBox.Text) ? "RADSEND" : CallingAeBox.Text.Trim();

        var existing = _config.Destinations.FindIndex(
            d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
        var dest = new DicomDestination { Name = name, Host = host, Port = port, CalledAe = calledAe };

        // Matching by name means saving under an existing name overwrites that entry in place and
        // keeps its position in the list.
        if (existing >= 0)
        {
            _config.Destinations[existing] = dest;
            Log($"Updated destination \"{name}\".");
        }
        else
        {
            _config.Destinations.Add(dest);
            Log($"Added destination \"{name}\".");
        }

        _config.LastDestination = name;
        _config.Save();
        RefreshDestinationCombo(name);
        UpdateSendState();
        // RefreshDestinationCombo may already have started an echo through SelectionChanged; this
        // call supersedes it, so only one result reaches the dot.
        if (SelectedDestination is { } savedDest) _ = AutoEchoAsync(savedDest);
    }

    private void DeleteDestBtn_Click(object sender, RoutedEventArgs e)
    {
        // Removes every entry whose name matches the selected one, ignoring case, then selects the
        // first remaining destination, if there is one.
        if (SelectedDestination is not { } dest) return;
        _config.Destinations.RemoveAll(
            d => string.Equals(d.Name, dest.Name, StringComparison.OrdinalIgnoreCase));
        _config.Save();
        Log($"Deleted destination \"{dest.Name}\".");
        RefreshDestinationCombo(null);
        UpdateSendState();
    }

    /// <summary>
    /// Manual echo that writes the returned message to the log. It uses no cancellation token and
    /// is separate from _echoCts, and the button stays disabled until the call returns.
    /// </summary>
    private async void EchoBtn_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDestination is not { } dest)
        {
            Log("! Select (or save) a destination first.");
            return;
        }

        _config.CallingAe = string.IsNullOrWhiteSpace(CallingAeBox.Text) ? "RADSEND" : CallingAeBox.Text.Trim();
        _config.Save();

        EchoBtn.IsEnabled = false;
        Log($"Echo {dest.CalledAe}@{dest.Host}:{dest.Port} (calling {_config.CallingAe})...");
        SetEchoStatus(EchoState.Testing, "testing...");
        try
        {
            var (ok, message) = await DicomSender.EchoAsync(dest, _config.CallingAe, CancellationToken.None);
            Log(message);
            SetEchoStatus(ok ? EchoState.Ok : EchoState.Failed, ok ? "echo OK" : "echo failed");
        }
        finally
        {
            EchoBtn.IsEnabled = true;
        }
    }

    // ------------------------------------------------------------------
    // Exam list
    // ------------------------------------------------------------------

    private void BrowseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Opens at the current folder only if it still exists; a chosen folder starts a scan right
        // away.
        var picker = new OpenFolderDialog
        {
            Title = "Select the folder containing DICOM images",
            InitialDirectory = Directory.Exists(FolderBox.Text) ? FolderBox.Text : null,
        };
        if (picker.ShowDialog(this) == true)
        {
            FolderBox.Text = picker.FolderName;
            _ = ScanFolderAsync();
        }
    }

    private async void ScanBtn_Click(object sender, RoutedEventArgs e) => await ScanFolderAsync();

    /// <summary>
    /// Replaces the exam list with the result of scanning the folder. Progress&lt;T&gt; is created
    /// on the UI thread, so its callback can set the status text directly.
    /// </summary>
    private async Task ScanFolderAsync()
    {
        // Returns without a message while a scan or send is running.
        if (_busy) return;
        var folder = FolderBox.Text.Trim();
        if (!Directory.Exists(folder))
        {
            Log("! Folder does not exist.");
            return;
        }

        _config.LastFolder = folder;
        _config.Save();
        SetBusy(true, "Scanning...");
        // The list is emptied before the scan starts, so a canceled or failed scan leaves it
        // empty.
        _exams.Clear();
        EmptyHint.Visibility = Visibility.Collapsed;
        _cts = new CancellationTokenSource();

        Log($"Scanning {folder} ...");
        try
        {
            var progress = new Progress<(int scanned, int dicom)>(p =>
                StatusMessageText.Text = $"Scanning... {p.scanned} files ({p.dicom} DICOM)");
            var exams = await DicomScanner.ScanAsync(folder, progress, _cts.Token);

            foreach (var exam in exams)
            {
                // Each exam reports IsSelected changes, so ticking a row refreshes the Send
                // button, the summary text and the select-all state.
                exam.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(ExamGroup.IsSelected))
                        UpdateSendState();
                };
                _exams.Add(exam);
            }

            Log($"Found {exams.Count} exam(s), {exams.Sum(g => g.FileCount)} DICOM file(s).");
            if (exams.Count == 0)
            {
                EmptyHint.Text = "No DICOM files found in that folder.";
                EmptyHint.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException)
        {
            Log("Scan canceled.");
        }
        catch (Exception ex)
        {
            Log($"! Scan failed: {ex.Message}");
        }
        finally
        {
            SetBusy(false, null);
            UpdateSendState();
        }
    }

    /// <summary>
    /// Copies the select-all state onto every exam, and each change then calls UpdateSendState
    /// through the handler added during the scan.
    /// </summary>
    private void SelectAllCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSelectAll) return;
        var check = SelectAllCheck.IsChecked == true;
        foreach (var exam in _exams) exam.IsSelected = check;
    }

    // ------------------------------------------------------------------
    // Sending
    // ------------------------------------------------------------------

    private void TransferSyntaxCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Saves the uid of the chosen transfer syntax when the index is inside the choices array.
        var idx = TransferSyntaxCombo.SelectedIndex;
        if (idx >= 0 && idx < DicomSender.TransferSyntaxChoices.Length)
        {
            _config.LastTransferSyntax = DicomSender.TransferSyntaxChoices[idx].uid;
            _config.Save();
        }
    }

    /// <summary>
    /// Sends the ticked exams one after another, each in its own DicomSender.SendAsync call, and
    /// adds up the counts from each result.
    /// </summary>
    private async void SendBtn_Click(object sender, RoutedEventArgs e)
    {
        var dest = SelectedDestination;
        if (dest is null) { Log("! No destination selected."); return; }

        var selected = _exams.Where(x => x.IsSelected).ToList();
        if (selected.Count == 0) { Log("! No exams selected."); return; }

        _config.CallingAe = string.IsNullOrWhiteSpace(CallingAeBox.Text) ? "RADSEND" : CallingAeBox.Text.Trim();
        _config.Save();

        // An index of -1 (nothing selected) falls back to the first transfer syntax.
        var idx = Math.Max(0, TransferSyntaxCombo.SelectedIndex);
        var (tsLabel, tsUid) = DicomSender.TransferSyntaxChoices[idx];

        SetBusy(true, "Sending...");
        _cts = new CancellationTokenSource();
        ProgressCard.Visibility = Visibility.Visible;
        SendProgressBar.Value = 0;

        var totalFiles = selected.Sum(x => x.FileCount);
        Log($"Sending {selected.Count} exam(s) / {totalFiles} file(s) to {dest} as {tsLabel}...");

        try
        {
            // One association per exam so a failure in one exam's transfer syntax
            // doesn't abort the rest of the batch.
            var progress = new Progress<(int files, int totalFiles)>(p =>
            {
                // A total of zero gives 0% instead of dividing by zero.
                var pct = p.totalFiles == 0 ? 0.0 : (p.files * 100.0 / p.totalFiles);
                SendProgressBar.Value = pct;
                ProgressPctText.Text = $"{pct:0}%";
                StatusMessageText.Text = $"Sending {p.files}/{p.totalFiles} files";
            });
            var sent = 0;
            var failed = 0;
            var transcoded = 0;
            var fallback = 0;
            var doneFiles = 0;
            foreach (var exam in selected)
            {
                exam.Status = "Sending...";
                // Files already sent by earlier exams are added to this exam's count. With exams
                // of 10 and 30 files, 5 files into the second one report 15/40, shown as "38%".
                var offset = doneFiles;
                var examProgress = new Progress<(int files, int totalFiles)>(p =>
                    ((IProgress<(int files, int totalFiles)>)progress)
                        .Report((offset + p.files, totalFiles)));
                var result = await DicomSender.SendAsync(new[] { exam }, dest, _config.CallingAe,
                    tsUid, Log, examProgress, _cts.Token);
                sent += result.Sent;
                failed += result.Failed;
                transcoded += result.Transcoded;
                fallback += result.SentOriginalFallback;
                doneFiles += exam.FileCount;
                // An exam counts as Sent only if none of its files failed.
                exam.Status = result.Failed == 0 ? "Sent" : "Failed";
            }
            var summary = $"Done — {sent} sent, {failed} failed";
            if (transcoded > 0) summary += $", {transcoded} transcoded to {tsLabel}";
            if (fallback > 0) summary += $", {fallback} compressed file(s) sent as stored (no decode needed)";
            Log(summary + ".");
            StatusMessageText.Text = summary;
        }
        catch (OperationCanceledException)
        {
            // Only exams still in progress lose their status; those already finished keep Sent or
            // Failed.
            foreach (var exam in selected.Where(x => x.Status == "Sending..."))
                exam.Status = "";
            Log("Send canceled.");
            StatusMessageText.Text = "Canceled";
        }
        catch (Exception ex)
        {
            Log($"! Send failed: {ex.Message}");
            StatusMessageText.Text = "Failed";
        }
        finally
        {
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// Cancels whichever scan or send owns _cts; with neither started yet, nothing happens.
    /// </summary>
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>
    /// Turns busy mode on or off for the buttons; it shows the progress card when busy but does not
    /// hide it afterwards, so the final send summary stays visible.
    /// </summary>
    private void SetBusy(bool busy, string? status)
    {
        _busy = busy;
        ScanBtn.IsEnabled = !busy;
        BrowseBtn.IsEnabled = !busy;
        SendBtn.IsEnabled = !busy && CanSend();
        CancelBtn.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
        {
            ProgressCard.Visibility = Visibility.Visible;
            StatusMessageText.Text = status ?? "";
            ProgressPctText.Text = "";
        }
    }

    /// <summary>
    /// Sending needs a destination and at least one ticked exam.
    /// </summary>
    private bool CanSend() => SelectedDestination is not null && _exams.Any(x => x.IsSelected);

    /// <summary>
    /// Refreshes the Send button, the selection summary and the select-all box from the current
    /// exams.
    /// </summary>
    private void UpdateSendState()
    {
        SendBtn.IsEnabled = !_busy && CanSend();
        var selected = _exams.Count(x => x.IsSelected);
        var selectedFiles = _exams.Where(x => x.IsSelected).Sum(x => x.FileCount);
        SelectionSummaryText.Text = selected == 0
            ? (_exams.Count == 0 ? "" : $"{_exams.Count} exam(s) listed")
            : $"{selected} of {_exams.Count} exam(s) selected — {selectedFiles} file(s)";

        _suppressSelectAll = true;
        // All exams ticked gives true, some gives null (the mixed state), none gives false; an
        // empty list gives false. With 3 exams and 2 ticked, the box shows null.
        SelectAllCheck.IsChecked = _exams.Count > 0 && _exams.All(x => x.IsSelected) ? true
            : _exams.Any(x => x.IsSelected) ? null : false;
        _suppressSelectAll = false;
    }

    // ------------------------------------------------------------------
    // Log
    // ------------------------------------------------------------------

    private void Log(string message)
    {
        // Calls from other threads are passed to the UI thread, because the log is handed to
        // DicomSender.SendAsync as a callback.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => Log(message));
            return;
        }
        // Each entry gets the local time and a newline, and the view scrolls to the newest line.
        LogText.Text += $"[{DateTime.Now:HH:mm:ss}] {message}\n";
        LogScrollViewer.ScrollToEnd();
    }

    /// <summary>
    /// States of the echo status dot; Unknown means no echo has been run for the current selection.
    /// </summary>
    private enum EchoState { Unknown, Testing, Ok, Failed }
}
