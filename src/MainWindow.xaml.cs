/*
 * The main window: it creates the editor, queue and accounts view models, gives each tab its own
 * as DataContext, and answers their requests by opening the upload, playlist, batch and licence
 * dialogs. Confirming an upload uses licence quota, processes the song when its settings changed
 * or nothing is processed yet, and queues one AudioJob per song (one per split part in multipart
 * mode). The History tab lists DatabaseService's history, and the Settings tab switches or resets
 * the workspace folder; accounts and history reload when the workspace changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using SelreVia.Models;
using SelreVia.Services.Audio;
using SelreVia.Services.Licensing;
using SelreVia.Services.Queue;
using SelreVia.Services.Roblox;
using SelreVia.Services.Storage;
using SelreVia.ViewModels;
using SelreVia.Views.Dialogs;

namespace SelreVia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The three view models live as long as the window; each tab binds to its own, and the
        /// upload and reconfigure flows below read and write the editor's fields directly.
        /// </summary>
        private readonly AudioProcessorViewModel _editor = new AudioProcessorViewModel();
        private readonly UploadQueueViewModel _queue = new UploadQueueViewModel();
        private readonly AccountsViewModel _accounts = new AccountsViewModel();

        public MainWindow()
        {
            InitializeComponent();
            EditorTab.DataContext = _editor;
            QueueTab.DataContext = _queue;
            AccountsTab.DataContext = _accounts;
            // The preset box lists every SpeedPresetType value, in declaration order.
            PresetBox.ItemsSource = Enum.GetValues<SpeedPresetType>();

            // A click on either waveform passes its position in seconds to the editor's matching
            // seek command, so the original and processed players seek independently.
            OriginalWaveform.SeekRequested += sec => _editor.SeekOriginalCommand.Execute(sec);
            ProcessedWaveform.SeekRequested += sec => _editor.SeekProcessedCommand.Execute(sec);

            // The view models only raise requests, and the window answers each one by opening the
            // matching dialog with itself as Owner.
            _editor.RequestUploadConfigDialog += async () => await OpenUploadConfigAsync();
            _editor.RequestPlaylistImportDialog += OpenPlaylistImport;
            _editor.RequestBatchUrlImportDialog += OpenBatchUrlImport;
            _queue.RequestReconfigureJob += async job => await ReconfigureJobAsync(job);

            // Both handlers go through the window's Dispatcher, so the list and text box are
            // always updated on the UI thread.
            DatabaseService.Instance.HistoryChanged += () => Dispatcher.InvokeAsync(LoadHistoryAsync);
            DatabaseService.Instance.WorkspaceChanged += () => Dispatcher.InvokeAsync(LoadWorkspaceAsync);
            // On first show the workspace loads before the history, and the second load waits for
            // the first to finish.
            Loaded += async (_, _) =>
            {
                await LoadWorkspaceAsync();
                await LoadHistoryAsync();
            };
        }

        private async Task LoadWorkspaceAsync()
        {
            TxtWorkspaceRoot.Text = DatabaseService.Instance.WorkspaceRoot;
            await _accounts.LoadAccountsAsync();
        }

        private async Task LoadHistoryAsync()
        {
            HistoryList.ItemsSource = await DatabaseService.Instance.GetHistoryAsync();
        }

        /// <summary>
        /// Picks the account flagged IsActive, or else the first stored account; with no accounts
        /// it is null and the upload falls back to the "Belum ada akun" label and empty ids.
        /// </summary>
        private RobloxAccount? ActiveAccount => _accounts.Accounts.FirstOrDefault(a => a.IsActive) ?? _accounts.Accounts.FirstOrDefault();

        private async Task OpenUploadConfigAsync()
        {
            var account = ActiveAccount;
            // Batch mode needs multipart mode and at least one part; in multipart mode with no
            // parts the whole song is uploaded as a single job.
            bool isBatch = _editor.IsMultipartMode && _editor.MultipartParts.Count > 0;
            // The permission line appears only for an account with a community id, shown as "Name
            // (id)".
            string? permissionInfo = account != null && !string.IsNullOrWhiteSpace(account.CommunityId)
                ? $"{account.CommunityName} ({account.CommunityId})"
                : null;

            var dialog = new UploadConfigDialog(
                _editor.SongTitle,
                _editor.OriginalDurationSeconds,
                _editor.ProcessedDurationSeconds,
                _editor.SpeedMultiplier,
                _editor.GainDb,
                account?.Name ?? "Belum ada akun",
                account?.DefaultTargetName ?? "Personal Inventory",
                isBatch,
                isBatch ? _editor.MultipartParts.Select(p => p.Title).ToList() : null,
                permissionInfo)
            {
                Owner = this
            };
            // A cancelled dialog returns before the licence is touched, so no quota is used.
            if (dialog.ShowDialog() != true) return;

            // Quota is asked for one song per queued job: four split parts consume four songs and
            // a single song consumes one.
            var (hasQuota, message, isPromptRequired) = await LicenseService.Instance.EnsureAndConsumeSongQuotaAsync(isBatch ? _editor.MultipartParts.Count : 1);
            if (!hasQuota)
            {
                MessageBox.Show(this, message, "Lisensi", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The licence dialog opens only when the refusal asks for a prompt, which happens
                // when no licence is active or too few songs remain; a refusal from the server
                // only shows its message.
                if (isPromptRequired) new LicenseDialog { Owner = this }.ShowDialog();
                return;
            }

            // The dialog's speed and gain are copied into the editor before processing, so
            // ExecuteProcessAudioAsync runs with the settings just confirmed.
            if (dialog.HasPreprocessingChanged || !File.Exists(_editor.ProcessedFilePath))
            {
                _editor.SpeedMultiplier = dialog.SpeedMultiplier;
                _editor.GainDb = dialog.GainDb;
                await _editor.ExecuteProcessAudioAsync();
                if (!File.Exists(_editor.ProcessedFilePath)) return;
                // Parts are cut from the processed file, so a new processing run needs new parts.
                if (isBatch) _editor.SplitMultipartCommand.Execute(null);
            }

            // Each entry is a title, a file path and a processed duration; a part from 30 s to 75
            // s gives 45 s.
            var songs = isBatch
                ? _editor.MultipartParts.Select(p => (p.Title, p.ProcessedFilePath, p.EndSeconds - p.StartSeconds)).ToList()
                : new List<(string, string, double)> { (_editor.SongTitle, _editor.ProcessedFilePath, _editor.ProcessedDurationSeconds) };
            // Each job's original duration is the processed duration times the speed, so 60 s
            // processed at 2.0x records 120 s.
            foreach (var (title, path, duration) in songs)
            {
                // Part jobs get a RobloxName sanitized from their own titles, because the name
                // typed in the dialog belongs to one song; every job shares the dialog's
                // description.
                UploadQueueManager.Instance.EnqueueJob(new AudioJob
                {
                    SongName = title,
                    FilePathToUpload = path,
                    OriginalSourceFilePath = _editor.SourceFilePath,
                    RobloxName = isBatch ? MetadataSanitizer.SanitizeRobloxName(title) : dialog.RobloxName,
                    Description = dialog.Description,
                    AccountId = account?.Id ?? "",
                    AccountName = account?.Name ?? "Roblox Account",
                    TargetType = account?.DefaultTargetType ?? TargetType.User,
                    TargetId = account?.DefaultTargetId ?? account?.CreatorId ?? "",
                    TargetName = account?.DefaultTargetName ?? "Personal Inventory",
                    DurationOriginal = duration * _editor.SpeedMultiplier,
                    DurationProcessed = duration,
                    SpeedMultiplier = _editor.SpeedMultiplier,
                    GainDb = _editor.GainDb
                });
            }
            // After queuing, the Queue tab is shown so the new jobs are visible.
            MainTabs.SelectedItem = QueueTab;
        }

        private void OpenPlaylistImport(string url)
        {
            var viewModel = new PlaylistImportViewModel(url);
            var dialog = new PlaylistImportDialog(viewModel) { Owner = this };
            // A given URL starts loading before the dialog opens; with a blank URL the dialog
            // opens empty.
            if (!string.IsNullOrWhiteSpace(url)) viewModel.LoadPlaylistCommand.Execute(null);
            dialog.ShowDialog();
        }

        private void OpenBatchUrlImport()
        {
            var viewModel = new BatchUrlImportViewModel(_editor.SpeedMultiplier, _editor.GainDb);
            // When the batch finishes, the first downloaded file goes into the editor; its title
            // replaces the song title only when the download supplied one.
            viewModel.ImportCompleted += () =>
            {
                if (string.IsNullOrEmpty(viewModel.FirstDownloadedFilePath)) return;
                _editor.LoadSourceFile(viewModel.FirstDownloadedFilePath);
                _editor.SongTitle = viewModel.FirstDownloadedTitle ?? _editor.SongTitle;
            };
            new BatchUrlImportDialog(viewModel) { Owner = this }.ShowDialog();
        }

        private async Task ReconfigureJobAsync(AudioJob job)
        {
            // The dialog is rebuilt from the job's stored values, without batch parts or
            // permission info.
            var dialog = new UploadConfigDialog(job.SongName, job.DurationOriginal, job.DurationProcessed, job.SpeedMultiplier, job.GainDb, job.AccountName, job.TargetName)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true) return;

            // The name and description are applied before reprocessing, so they stay on the job
            // even when reprocessing fails.
            job.RobloxName = dialog.RobloxName;
            job.Description = dialog.Description;
            // Reprocessing starts again from the original source, not from the file already
            // processed, and writes into the workspace's exports folder.
            if (dialog.HasPreprocessingChanged)
            {
                try
                {
                    job.StatusMessage = "Memproses ulang audio dengan konfigurasi baru...";
                    var result = await new AudioEngineService().ProcessAudioAsync(
                        job.OriginalSourceFilePath,
                        Path.Combine(DatabaseService.Instance.WorkspaceRoot, "exports"),
                        dialog.SpeedMultiplier,
                        dialog.GainDb);
                    job.FilePathToUpload = result.OutputPath;
                    job.DurationProcessed = result.ProcessedDuration;
                    job.SpeedMultiplier = dialog.SpeedMultiplier;
                    job.GainDb = dialog.GainDb;
                }
                catch (Exception ex)
                {
                    // On failure the error stays in the job's status message, and the job is not
                    // retried.
                    job.StatusMessage = $"Audio processing error: {ex.Message}";
                    return;
                }
            }
            // The retry command queues the job again with its updated file, name and settings.
            _queue.RetryJobCommand.Execute(job);
        }

        private void LoadHistory_Click(object sender, RoutedEventArgs e)
        {
            // History rows carry their HistoryRecord as DataContext, and any other sender is
            // ignored.
            if (sender is FrameworkElement { DataContext: HistoryRecord record })
            {
                _editor.LoadFromHistory(record);
                MainTabs.SelectedItem = EditorTab;
            }
        }

        private void ChangeWorkspace_Click(object sender, RoutedEventArgs e)
        {
            var picker = new Microsoft.Win32.OpenFolderDialog { Title = "Pilih folder workspace" };
            if (picker.ShowDialog(this) != true) return;
            // Yes copies the current data into the new folder, No switches without copying, and
            // Cancel leaves the workspace unchanged.
            var copy = MessageBox.Show(this, "Salin data workspace saat ini (database, projects, cache, downloads, exports) ke folder baru?", "Workspace", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (copy == MessageBoxResult.Cancel) return;
            RunWorkspaceChange(() => DatabaseService.Instance.SwitchWorkspaceRoot(picker.FolderName, copy == MessageBoxResult.Yes));
        }

        private void ResetWorkspace_Click(object sender, RoutedEventArgs e)
        {
            var copy = MessageBox.Show(this, "Salin data workspace saat ini ke folder default?", "Workspace", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (copy == MessageBoxResult.Cancel) return;
            RunWorkspaceChange(() => DatabaseService.Instance.ResetWorkspaceRoot(copy == MessageBoxResult.Yes));
        }

        /// <summary>
        /// Any exception from the switch or reset is shown in an error box instead of escaping the
        /// click handler.
        /// </summary>
        private void RunWorkspaceChange(Action change)
        {
            try
            {
                change();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Gagal mengganti workspace: {ex.Message}", "Workspace", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenLicense_Click(object sender, RoutedEventArgs e)
        {
            // The licence dialog is modal and owned by this window.
            new LicenseDialog { Owner = this }.ShowDialog();
        }
    }
}
