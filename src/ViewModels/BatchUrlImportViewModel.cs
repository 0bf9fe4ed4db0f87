/*
 * Turns pasted text into a list of selectable HTTP/HTTPS links and runs the selected ones through
 * a sequential pipeline: download, optional time stretch and gain, and optional queuing of an
 * upload job. Setting RawUrlsInput rebuilds Items through ParseUrls, and each item reports
 * selection changes back so the selection summary stays current. ExecuteBatchImportAsync first
 * consumes license quota when uploads are queued, then works through the selected items one at a
 * time, updating each item's status, its progress and the overall progress. IsProcessing blocks
 * reparsing and clearing while a batch runs, and the shared CancellationTokenSource lets
 * CancelCommand stop the batch between items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SelreVia.Models;
using SelreVia.Services.Download;
using SelreVia.Services.Audio;
using SelreVia.Services.Storage;
using SelreVia.Services.Queue;
using SelreVia.Services.Roblox;
using SelreVia.Services.Licensing;

namespace SelreVia.ViewModels
{
    public class BatchUrlImportViewModel : BaseViewModel
    {
        /// <summary>
        /// One downloader and one engine instance serve every item of every batch this view model
        /// runs.
        /// </summary>
        private readonly UrlDownloaderService _downloader = new UrlDownloaderService();
        private readonly AudioEngineService _audioEngine = new AudioEngineService();
        /// <summary>
        /// Created fresh at the start of each batch and read by ExecuteCancel; it stays null until
        /// the first batch starts, so cancelling before then does nothing.
        /// </summary>
        private CancellationTokenSource? _cts;

        public ObservableCollection<BatchUrlItem> Items { get; } = new();

        private string _rawUrlsInput = string.Empty;
        public string RawUrlsInput
        {
            get => _rawUrlsInput;
            set
            {
                // Parsing runs only when the text actually changes, so assigning the same text
                // again keeps the current items and their selection.
                if (SetProperty(ref _rawUrlsInput, value))
                {
                    ParseUrls(value);
                }
            }
        }

        private bool _isParsing;
        public bool IsParsing
        {
            get => _isParsing;
            set => SetProperty(ref _isParsing, value);
        }

        private bool _isProcessing;
        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing, value);
        }

        private double _overallProgress;
        public double OverallProgress
        {
            get => _overallProgress;
            set => SetProperty(ref _overallProgress, value);
        }

        /// <summary>
        /// ParseUrls restores this same prompt whenever the input becomes blank.
        /// </summary>
        private string _overallStatus = "Masukkan atau paste daftar link audio (satu link per baris).";
        public string OverallStatus
        {
            get => _overallStatus;
            set => SetProperty(ref _overallStatus, value);
        }

        /// <summary>
        /// When off, downloaded files are left unprocessed and no job is queued, whatever
        /// AutoEnqueueUpload says.
        /// </summary>
        private bool _autoProcessAudio = true;
        public bool AutoProcessAudio
        {
            get => _autoProcessAudio;
            set => SetProperty(ref _autoProcessAudio, value);
        }

        /// <summary>
        /// Also decides whether license quota is checked and consumed; with it off, the batch runs
        /// without any quota call.
        /// </summary>
        private bool _autoEnqueueUpload = true;
        public bool AutoEnqueueUpload
        {
            get => _autoEnqueueUpload;
            set => SetProperty(ref _autoEnqueueUpload, value);
        }

        private SpeedPresetType _selectedSpeedPreset = SpeedPresetType.Default;
        public SpeedPresetType SelectedSpeedPreset
        {
            get => _selectedSpeedPreset;
            set
            {
                // Only a real change applies the preset, so re-selecting the preset already chosen
                // leaves manually edited speed and gain untouched.
                if (SetProperty(ref _selectedSpeedPreset, value))
                {
                    ApplySpeedPreset(value);
                }
            }
        }

        /// <summary>
        /// These starting values match the Default preset; the constructor may override them
        /// without changing SelectedSpeedPreset.
        /// </summary>
        private double _speedMultiplier = 2.3;
        public double SpeedMultiplier
        {
            get => _speedMultiplier;
            set => SetProperty(ref _speedMultiplier, value);
        }

        private double _gainDb = -4.0;
        public double GainDb
        {
            get => _gainDb;
            set => SetProperty(ref _gainDb, value);
        }

        /// <summary>
        /// Computed on every read; nothing raises its notification automatically, so each method
        /// that changes Items or a selection calls OnPropertyChanged for it.
        /// </summary>
        public string SelectedCountSummary
        {
            get
            {
                int selected = Items.Count(t => t.IsSelected);
                return $"{selected} / {Items.Count} link terpilih";
            }
        }

        /// <summary>
        /// Set by the first successful download over this view model's life and never reset, not
        /// even by clearing the list; no change notification is raised for either property.
        /// </summary>
        public string? FirstDownloadedFilePath { get; private set; }
        public string? FirstDownloadedTitle { get; private set; }

        public ICommand PasteClipboardCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand DeselectAllCommand { get; }
        public ICommand StartBatchImportCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand CloseCommand { get; }

        public event Action? ImportCompleted;
        public event Action? RequestClose;
        public event Action? RequestOpenLicenseDialog;

        /// <summary>
        /// The values are written to the fields directly, so no change notification fires and
        /// SelectedSpeedPreset keeps Default even when the given values match another preset.
        /// </summary>
        public BatchUrlImportViewModel(double initialSpeed = 2.3, double initialGain = -4.0)
        {
            _speedMultiplier = initialSpeed;
            _gainDb = initialGain;

            PasteClipboardCommand = new RelayCommand(_ => ExecutePasteClipboard());
            ClearAllCommand = new RelayCommand(_ => ExecuteClearAll());
            SelectAllCommand = new RelayCommand(_ => ToggleAll(true));
            DeselectAllCommand = new RelayCommand(_ => ToggleAll(false));
            // Enabled only while idle with at least one item selected; the button refreshes when
            // CommandManager requeries, since RelayCommand ties CanExecuteChanged to it.
            StartBatchImportCommand = new RelayCommand(async _ => await ExecuteBatchImportAsync(), _ => !IsProcessing && Items.Any(t => t.IsSelected));
            CancelCommand = new RelayCommand(_ => ExecuteCancel(), _ => IsProcessing);
            CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());
        }

        /// <summary>
        /// Assigns through the properties so bound controls see the new values; each faster preset
        /// pairs a higher speed with a lower gain, for example Fast gives 2.5x at -4.5 dB, and a
        /// preset value not listed leaves both unchanged.
        /// </summary>
        private void ApplySpeedPreset(SpeedPresetType preset)
        {
            switch (preset)
            {
                case SpeedPresetType.Normal:
                    SpeedMultiplier = 1.0;
                    GainDb = 0.0;
                    break;
                case SpeedPresetType.Slow:
                    SpeedMultiplier = 2.1;
                    GainDb = -3.5;
                    break;
                case SpeedPresetType.Default:
                    SpeedMultiplier = 2.3;
                    GainDb = -4.0;
                    break;
                case SpeedPresetType.Fast:
                    SpeedMultiplier = 2.5;
                    GainDb = -4.5;
                    break;
                case SpeedPresetType.Faster:
                    SpeedMultiplier = 2.7;
                    GainDb = -5.0;
                    break;
                case SpeedPresetType.Ultra:
                    SpeedMultiplier = 2.9;
                    GainDb = -6.0;
                    break;
            }
        }

        /// <summary>
        /// Rebuilds Items from scratch, so earlier selections and statuses are lost on every edit
        /// of the input.
        /// </summary>
        public void ParseUrls(string input)
        {
            // During a batch the list is frozen: the input text can still change, but Items keeps
            // the items being processed.
            if (IsProcessing) return;

            Items.Clear();

            if (string.IsNullOrWhiteSpace(input))
            {
                OverallStatus = "Masukkan atau paste daftar link audio (satu link per baris).";
                OnPropertyChanged(nameof(SelectedCountSummary));
                return;
            }

            var lines = input.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var distinctLines = lines.Select(l => l.Trim()).Where(l => !string.IsNullOrWhiteSpace(l)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Index counts only accepted links, so numbering stays consecutive (1, 2, 3) even when
            // invalid lines sit between them.
            int index = 1;
            foreach (var line in distinctLines)
            {
                if (Uri.TryCreate(line, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    // The label comes from a plain substring match on the whole line, so a host
                    // name found anywhere in the URL, even in its query, picks that label;
                    // anything else counts as direct audio.
                    string sourceType = "Direct Audio";
                    if (line.Contains("youtube.com", StringComparison.OrdinalIgnoreCase) || line.Contains("youtu.be", StringComparison.OrdinalIgnoreCase))
                    {
                        sourceType = "YouTube";
                    }
                    else if (line.Contains("spotify.com", StringComparison.OrdinalIgnoreCase))
                    {
                        sourceType = "Spotify";
                    }

                    var item = new BatchUrlItem
                    {
                        Index = index++,
                        RawUrl = line,
                        Title = line,
                        SourceType = sourceType,
                        IsSelected = true,
                        Status = "Pending",
                        StatusMessage = "Menunggu antrean batch"
                    };

                    // Each item reports its own selection changes so the summary updates when the
                    // user ticks a single row.
                    item.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == nameof(BatchUrlItem.IsSelected))
                        {
                            OnPropertyChanged(nameof(SelectedCountSummary));
                        }
                    };

                    Items.Add(item);
                }
            }

            OnPropertyChanged(nameof(SelectedCountSummary));
            OverallStatus = Items.Count > 0
                ? $"Berhasil mendeteksi {Items.Count} link valid. Klik 'Mulai Proses Batch' untuk memproses semuanya."
                : "Tidak ditemukan link HTTP/HTTPS yang valid. Silakan periksa kembali format teks Anda.";
        }

        /// <summary>
        /// Only non-blank clipboard text replaces the input, and it goes through RawUrlsInput so it
        /// gets parsed; clipboard errors appear as status text instead of being thrown.
        /// </summary>
        private void ExecutePasteClipboard()
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        RawUrlsInput = text;
                    }
                }
            }
            catch (Exception ex)
            {
                OverallStatus = $"Gagal membaca clipboard: {ex.Message}";
            }
        }

        private void ExecuteClearAll()
        {
            // Ignored during a batch so the list being processed is not emptied.
            if (IsProcessing) return;
            // An empty input already clears Items through ParseUrls when the text changed; the
            // explicit Clear covers input that was already empty.
            RawUrlsInput = string.Empty;
            Items.Clear();
            OverallProgress = 0.0;
            OverallStatus = "Daftar link telah dibersihkan.";
            OnPropertyChanged(nameof(SelectedCountSummary));
        }

        private void ToggleAll(bool select)
        {
            foreach (var item in Items)
            {
                item.IsSelected = select;
            }
            OnPropertyChanged(nameof(SelectedCountSummary));
        }

        /// <summary>
        /// Only signals the token; the loop checks it before each item, so the item in progress
        /// still finishes downloading and processing.
        /// </summary>
        private void ExecuteCancel()
        {
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                _cts.Cancel();
                OverallStatus = "Membatalkan proses batch...";
            }
        }

        public async Task ExecuteBatchImportAsync()
        {
            var selectedItems = Items.Where(t => t.IsSelected).ToList();
            if (selectedItems.Count == 0)
            {
                OverallStatus = "Pilih minimal satu link untuk diproses.";
                return;
            }

            // Quota is checked and consumed for the whole selected count before any download, and
            // only when uploads will be queued; a refusal ends the call before IsProcessing is set
            // and may ask the host to open the license dialog.
            if (AutoEnqueueUpload)
            {
                OverallStatus = "Memverifikasi kuota lisensi di server...";
                var (hasQuota, errorMessage, isPromptRequired) = await LicenseService.Instance.EnsureAndConsumeSongQuotaAsync(selectedItems.Count);
                if (!hasQuota)
                {
                    OverallStatus = errorMessage;
                    if (isPromptRequired)
                    {
                        RequestOpenLicenseDialog?.Invoke();
                    }
                    return;
                }
            }

            IsProcessing = true;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            OverallProgress = 0.0;
            int total = selectedItems.Count;
            int completed = 0;
            int failed = 0;

            // Downloads and processed exports go to separate folders under the workspace root;
            // CreateDirectory does nothing when they already exist.
            var workspaceDownload = Path.Combine(DatabaseService.Instance.WorkspaceRoot, "downloads");
            var workspaceExport = Path.Combine(DatabaseService.Instance.WorkspaceRoot, "exports");

            List<RobloxAccount> allAccounts;
            try
            {
                Directory.CreateDirectory(workspaceDownload);
                Directory.CreateDirectory(workspaceExport);

                allAccounts = await DatabaseService.Instance.GetAccountsAsync();
            }
            catch (Exception ex)
            {
                // Without its folders or accounts no item can run, so the batch ends here and the
                // buttons are released.
                OverallStatus = $"Gagal menyiapkan batch: {ex.Message}";
                IsProcessing = false;
                return;
            }
            // Uses the active account, or else the first one; with no accounts it is null and
            // queued jobs fall back to empty IDs and default names.
            var activeAccount = allAccounts.FirstOrDefault(a => a.IsActive) ?? allAccounts.FirstOrDefault();

            for (int i = 0; i < total; i++)
            {
                var item = selectedItems[i];
                // Checked only here, at the start of each item, so a stop takes effect between
                // items.
                if (token.IsCancellationRequested)
                {
                    OverallStatus = $"Proses batch dihentikan oleh pengguna. {completed} selesai, {failed} gagal.";
                    break;
                }

                item.Status = "Mengunduh...";
                item.StatusMessage = "Mengunduh audio stream...";
                OverallStatus = $"[{i + 1}/{total}] Mengunduh ({item.FormattedSourceType}): {item.RawUrl}...";

                try
                {
                    // Progress<T> posts callbacks to the context captured at construction, which
                    // is the UI thread here, so item properties are updated there.
                    var progress = new Progress<double>(p =>
                    {
                        item.Progress = p * 0.45; // Download phase is 45% of total item progress
                        item.StatusMessage = $"Mengunduh: {p:P0}";
                    });

                    var result = await _downloader.DownloadAudioAsync(item.RawUrl, workspaceDownload, progress);

                    item.DownloadedFilePath = result.FilePath;
                    item.Title = result.Title;

                    // Records only the first success of this view model's life.
                    if (string.IsNullOrEmpty(FirstDownloadedFilePath))
                    {
                        FirstDownloadedFilePath = result.FilePath;
                        FirstDownloadedTitle = result.Title;
                    }

                    if (AutoProcessAudio)
                    {
                        item.Status = "Memproses...";
                        item.StatusMessage = $"Time stretch ({SpeedMultiplier:0.0}x)...";
                        OverallStatus = $"[{i + 1}/{total}] Memproses audio: '{item.Title}' ({SpeedMultiplier:0.0}x)...";

                        var processProgress = new Progress<double>(p =>
                        {
                            // Processing fills 0.45 to 0.90, so p = 0.5 gives 0.675; the last 0.10
                            // is reached only when the item finishes and Progress is set to 1.0.
                            item.Progress = 0.45 + (p * 0.45); // Processing is 45% of total item progress
                            item.StatusMessage = $"Memproses audio: {p:P0}";
                        });

                        // Speed and gain are read for each item, so changing them mid-batch
                        // affects the items not yet processed.
                        var procResult = await _audioEngine.ProcessAudioAsync(
                            result.FilePath,
                            workspaceExport,
                            SpeedMultiplier,
                            GainDb,
                            processProgress);

                        item.ProcessedFilePath = procResult.OutputPath;

                        if (AutoEnqueueUpload)
                        {
                            // The job is named and described from the title the downloader
                            // returned, sanitized by MetadataSanitizer; DurationOriginal is always
                            // 0 here.
                            var job = new AudioJob
                            {
                                SongName = item.Title,
                                FilePathToUpload = procResult.OutputPath,
                                OriginalSourceFilePath = result.FilePath,
                                RobloxName = MetadataSanitizer.SanitizeRobloxName(item.Title),
                                Description = MetadataSanitizer.SanitizeDescription(item.Title, $"{SpeedMultiplier:0.0}x"),
                                AccountId = activeAccount?.Id ?? "",
                                AccountName = activeAccount?.Name ?? "Roblox Account",
                                TargetType = activeAccount?.DefaultTargetType ?? TargetType.User,
                                TargetId = activeAccount?.DefaultTargetId ?? activeAccount?.CreatorId ?? "",
                                TargetName = activeAccount?.DefaultTargetName ?? "Personal Inventory",
                                DurationOriginal = 0.0,
                                DurationProcessed = procResult.ProcessedDuration,
                                SpeedMultiplier = SpeedMultiplier,
                                GainDb = GainDb
                            };

                            // Queuing only hands the job over, so the item is marked as ready in
                            // the queue, not as uploaded.
                            UploadQueueManager.Instance.EnqueueJob(job);
                            item.Status = "Siap di Antrean";
                            item.StatusMessage = "Berhasil masuk ke Roblox Upload Queue";
                        }
                        else
                        {
                            item.Status = "Selesai";
                            item.StatusMessage = "Audio berhasil diproses & disimpan";
                        }
                    }
                    else
                    {
                        // Without processing, the item's bar jumps from at most 0.45 straight to
                        // 1.0 below.
                        item.Status = "Terunduh";
                        item.StatusMessage = "Audio berhasil diunduh";
                    }

                    item.Progress = 1.0;
                    completed++;
                }
                catch (Exception ex)
                {
                    // A failure at any stage marks only this item as failed and resets its bar;
                    // the loop then goes on with the next item.
                    item.Status = "Gagal";
                    item.StatusMessage = $"Error: {ex.Message}";
                    item.Progress = 0.0;
                    failed++;
                }

                // Update global overall progress
                OverallProgress = (double)(i + 1) / total;
            }

            // Cleared once the loop ends, whether it ran to the end or broke on cancellation.
            IsProcessing = false;

            // ImportCompleted fires only for a run that was not cancelled, even when some items
            // failed; a cancelled run raises no event and leaves the status as last set.
            if (!token.IsCancellationRequested)
            {
                OverallStatus = $"Selesai! {completed} link berhasil diproses, {failed} gagal. Siap diunggah ke Roblox!";
                ImportCompleted?.Invoke();
            }
        }
    }
}
