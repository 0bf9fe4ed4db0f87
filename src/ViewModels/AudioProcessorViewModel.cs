/*
 * Backs the main song editor. It takes a source from a file dialog, a URL download or a history
 * record and gives it to the audio engine for preview and waveform reading. It turns the speed,
 * gain and trim settings into a processed export that can be previewed and split into parts. Trim
 * values arrive either as seconds or as typed time text, each side rewrites the other, and
 * UpdateCalculations refreshes the speed-up summary after every change. Waveforms load in the
 * background, tagged with a load counter so only the newest source updates the view. One
 * dispatcher timer polls playback positions while a preview plays, and the two previews never play
 * together.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SelreVia.Models;
using SelreVia.Services.Audio;
using SelreVia.Services.Download;
using SelreVia.Services.Storage;
using System.Linq;

namespace SelreVia.ViewModels
{
    /// <summary>
    /// Commands, the dispatcher timer and the Progress&lt;double&gt; objects created here all run
    /// their callbacks on the UI thread that builds this view model, so every property below
    /// changes on that thread.
    /// </summary>
    public class AudioProcessorViewModel : BaseViewModel
    {
        /// <summary>
        /// One engine instance owns both preview players and does the processing and splitting;
        /// every load, play, seek and volume call in this class goes to it.
        /// </summary>
        private readonly AudioEngineService _audioEngine = new AudioEngineService();
        private readonly UrlDownloaderService _downloader = new UrlDownloaderService();

        private bool _isFileManagerMode = true;
        private string _sourceFilePath = string.Empty;
        private string _songTitle = "Untitled Audio";
        private string _urlInput = string.Empty;
        private bool _isDownloading = false;
        private string _downloadStatus = string.Empty;

        /// <summary>
        /// These start values equal the Default preset in ApplySpeedPreset, so the first view
        /// matches the selected preset without running it.
        /// </summary>
        private SpeedPresetType _selectedSpeedPreset = SpeedPresetType.Default;
        private double _speedMultiplier = 2.3;
        private double _gainDb = -4.0;

        private double _trimStartSeconds = 0;
        private double _trimEndSeconds = 0;
        /// <summary>
        /// These are the text twins of the trim seconds, in the m:ss.t form FormatSecondsWithTenths
        /// produces; the summary starts as the text UpdateCalculations gives for an empty
        /// selection.
        /// </summary>
        private string _trimStartInput = "0:00.0";
        private string _trimEndInput = "0:00.0";
        private string _formattedCalculatedSummary = "Selected: 0:00.0 → about 0:00.0 after speed-up, 1 part";

        private string _processedFilePath = string.Empty;
        private double _originalDurationSeconds = 0;
        private double _processedDurationSeconds = 0;
        private bool _isProcessing = false;
        private double _processProgress = 0;
        private string _processStatusMessage = "Ready";

        private bool _isOriginalPlaying = false;
        private bool _isProcessedPlaying = false;
        private double _originalCurrentTime = 0;
        private double _processedCurrentTime = 0;
        private float _originalVolume = 0.8f;
        private float _processedVolume = 0.8f;

        private bool _isMultipartMode = false;
        /// <summary>
        /// Target length of each split part, in seconds; UpdateCalculations never divides by less
        /// than 10.
        /// </summary>
        private double _multipartPartDuration = 120;
        public ObservableCollection<MultipartItem> MultipartParts { get; } = new ObservableCollection<MultipartItem>();

        private List<float> _originalPeaks = new List<float>();
        private List<float> _processedPeaks = new List<float>();

        /// <summary>
        /// Bumped on each source load; a background waveform result is applied only if the counter
        /// still holds the value taken when that load started.
        /// </summary>
        private int _sourceLoadVersion = 0;
        private float _masterPlaybackVolume = 0.8f;
        private AudioOutputDevice? _selectedOutputDevice;
        /// <summary>
        /// Polls engine positions every 25 ms and runs only while a preview plays (see
        /// SyncPlaybackTimer).
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _playbackTimer;

        /// <summary>
        /// Raised so the view can open dialogs; the playlist request carries the URL text, or the
        /// trimmed URL when a download detects a playlist.
        /// </summary>
        public event Action? RequestUploadConfigDialog;
        public event Action<string>? RequestPlaylistImportDialog;
        public event Action? RequestBatchUrlImportDialog;

        public bool IsFileManagerMode { get => _isFileManagerMode; set => SetProperty(ref _isFileManagerMode, value); }
        public string SourceFilePath { get => _sourceFilePath; set => SetProperty(ref _sourceFilePath, value); }
        public string SongTitle { get => _songTitle; set => SetProperty(ref _songTitle, value); }
        public string UrlInput { get => _urlInput; set => SetProperty(ref _urlInput, value); }
        public bool IsDownloading { get => _isDownloading; set => SetProperty(ref _isDownloading, value); }
        public string DownloadStatus { get => _downloadStatus; set => SetProperty(ref _downloadStatus, value); }

        public SpeedPresetType SelectedSpeedPreset
        {
            get => _selectedSpeedPreset;
            set
            {
                // The preset is applied only when SetProperty reports a change, so reselecting the
                // same preset does not overwrite hand-edited speed or gain.
                if (SetProperty(ref _selectedSpeedPreset, value))
                {
                    ApplySpeedPreset(value);
                }
            }
        }

        public double SpeedMultiplier
        {
            get => _speedMultiplier;
            set
            {
                if (SetProperty(ref _speedMultiplier, value))
                {
                    UpdateCalculations();
                }
            }
        }

        public double GainDb { get => _gainDb; set => SetProperty(ref _gainDb, value); }

        public double TrimStartSeconds
        {
            get => _trimStartSeconds;
            set
            {
                if (SetProperty(ref _trimStartSeconds, value))
                {
                    // This writes the backing text field, not TrimStartInput, so the parser and
                    // clamp in that setter do not run again; the view is notified separately.
                    _trimStartInput = FormatSecondsWithTenths(value);
                    OnPropertyChanged(nameof(TrimStartInput));
                    UpdateCalculations();
                }
            }
        }

        public double TrimEndSeconds
        {
            get => _trimEndSeconds;
            set
            {
                if (SetProperty(ref _trimEndSeconds, value))
                {
                    _trimEndInput = FormatSecondsWithTenths(value);
                    OnPropertyChanged(nameof(TrimEndInput));
                    UpdateCalculations();
                }
            }
        }

        public string TrimStartInput
        {
            get => _trimStartInput;
            set
            {
                if (SetProperty(ref _trimStartInput, value))
                {
                    if (TryParseTimeString(value, out double secs))
                    {
                        // Keeps the start at least 0.2 s before the end and never below zero; e.g.
                        // end 10.0 and typed "9.95" gives 9.8. Text that fails to parse stays as
                        // typed and the seconds keep their old value.
                        double clamped = Math.Clamp(secs, 0, Math.Max(0, TrimEndSeconds - 0.2));
                        // The backing field is written directly so the TrimStartSeconds setter
                        // does not reformat the text the user is still typing.
                        _trimStartSeconds = clamped;
                        OnPropertyChanged(nameof(TrimStartSeconds));
                        UpdateCalculations();
                    }
                }
            }
        }

        public string TrimEndInput
        {
            get => _trimEndInput;
            set
            {
                if (SetProperty(ref _trimEndInput, value))
                {
                    if (TryParseTimeString(value, out double secs))
                    {
                        // Until a duration is known, 3600 s is the upper bound.
                        double maxDur = OriginalDurationSeconds > 0 ? OriginalDurationSeconds : 3600;
                        // Keeps the end at least 0.2 s after the start; e.g. start 30 and typed
                        // "0:20" gives 30.2, while the text box keeps "0:20".
                        double clamped = Math.Clamp(secs, TrimStartSeconds + 0.2, maxDur);
                        _trimEndSeconds = clamped;
                        OnPropertyChanged(nameof(TrimEndSeconds));
                        UpdateCalculations();
                    }
                }
            }
        }

        public string FormattedCalculatedSummary { get => _formattedCalculatedSummary; private set => SetProperty(ref _formattedCalculatedSummary, value); }

        public string ProcessedFilePath { get => _processedFilePath; set => SetProperty(ref _processedFilePath, value); }

        public double OriginalDurationSeconds
        {
            get => _originalDurationSeconds;
            set
            {
                if (SetProperty(ref _originalDurationSeconds, value))
                {
                    // Both duration labels derive from this value and raise nothing themselves, so
                    // they are announced here before the summary is recalculated.
                    OnPropertyChanged(nameof(FormattedOriginalDuration));
                    OnPropertyChanged(nameof(FormattedOriginalDurationNoTenths));
                    UpdateCalculations();
                }
            }
        }

        public double ProcessedDurationSeconds
        {
            get => _processedDurationSeconds;
            set => SetProperty(ref _processedDurationSeconds, value);
        }

        public bool IsProcessing { get => _isProcessing; set => SetProperty(ref _isProcessing, value); }
        public double ProcessProgress { get => _processProgress; set => SetProperty(ref _processProgress, value); }
        public string ProcessStatusMessage { get => _processStatusMessage; set => SetProperty(ref _processStatusMessage, value); }

        public bool IsOriginalPlaying
        {
            get => _isOriginalPlaying;
            set
            {
                if (SetProperty(ref _isOriginalPlaying, value))
                {
                    // Starts or stops the position timer to follow the play flags.
                    SyncPlaybackTimer();
                }
            }
        }
        public bool IsProcessedPlaying
        {
            get => _isProcessedPlaying;
            set
            {
                if (SetProperty(ref _isProcessedPlaying, value))
                {
                    SyncPlaybackTimer();
                }
            }
        }

        public double OriginalCurrentTime
        {
            get => _originalCurrentTime;
            set
            {
                if (SetProperty(ref _originalCurrentTime, value))
                {
                    // Each position raises its label updates in its setter, so ticks, seeks and
                    // rewinds all refresh the text.
                    OnPropertyChanged(nameof(FormattedOriginalCurrent));
                    OnPropertyChanged(nameof(FormattedOriginalCurrentWithTenths));
                }
            }
        }
        public double ProcessedCurrentTime
        {
            get => _processedCurrentTime;
            set
            {
                if (SetProperty(ref _processedCurrentTime, value))
                {
                    OnPropertyChanged(nameof(FormattedProcessedCurrent));
                }
            }
        }

        public AudioOutputDevice? SelectedOutputDevice
        {
            get => _selectedOutputDevice;
            set
            {
                if (SetProperty(ref _selectedOutputDevice, value))
                {
                    // The engine receives -1 when no device is selected.
                    _audioEngine.OutputDeviceNumber = value?.DeviceNumber ?? -1;
                }
            }
        }

        public float MasterPlaybackVolume
        {
            get => _masterPlaybackVolume;
            set
            {
                if (SetProperty(ref _masterPlaybackVolume, value))
                {
                    // Master volume is copied into both preview volumes, whose setters pass it on
                    // to the engine.
                    OriginalVolume = value;
                    ProcessedVolume = value;
                    OnPropertyChanged(nameof(FormattedMasterVolume));
                }
            }
        }

        public float OriginalVolume
        {
            get => _originalVolume;
            set
            {
                if (SetProperty(ref _originalVolume, value))
                {
                    _audioEngine.SetOriginalVolume(value);
                    OnPropertyChanged(nameof(FormattedOriginalVolume));
                }
            }
        }

        public float ProcessedVolume
        {
            get => _processedVolume;
            set
            {
                if (SetProperty(ref _processedVolume, value))
                {
                    _audioEngine.SetProcessedVolume(value);
                    OnPropertyChanged(nameof(FormattedProcessedVolume));
                }
            }
        }

        /// <summary>
        /// Volumes run from 0 to 1 and show as rounded percentages; e.g. 0.8 shows as "80%" and
        /// 0.456 as "46%".
        /// </summary>
        public string FormattedMasterVolume => $"{(int)Math.Round(MasterPlaybackVolume * 100)}%";
        public string FormattedOriginalVolume => $"{(int)Math.Round(OriginalVolume * 100)}%";
        public string FormattedProcessedVolume => $"{(int)Math.Round(ProcessedVolume * 100)}%";

        public ObservableCollection<AudioOutputDevice> OutputDevices { get; } = new ObservableCollection<AudioOutputDevice>();

        public bool IsMultipartMode { get => _isMultipartMode; set => SetProperty(ref _isMultipartMode, value); }
        public double MultipartPartDuration
        {
            get => _multipartPartDuration;
            set
            {
                if (SetProperty(ref _multipartPartDuration, value))
                {
                    UpdateCalculations();
                }
            }
        }

        public List<float> OriginalPeaks { get => _originalPeaks; set => SetProperty(ref _originalPeaks, value); }
        public List<float> ProcessedPeaks { get => _processedPeaks; set => SetProperty(ref _processedPeaks, value); }

        /// <summary>
        /// The getters always derive text from the seconds and the setters discard any value. "mm"
        /// takes only the minutes component, so 3725 s shows as 02:05.
        /// </summary>
        public string FormattedOriginalDuration
        {
            get => TimeSpan.FromSeconds(OriginalDurationSeconds).ToString(@"mm\:ss");
            set { }
        }

        public string FormattedOriginalDurationNoTenths
        {
            // "m" drops the leading zero: 65 s shows as 1:05.
            get => TimeSpan.FromSeconds(OriginalDurationSeconds).ToString(@"m\:ss");
            set { }
        }

        public string FormattedProcessedDuration
        {
            get => TimeSpan.FromSeconds(ProcessedDurationSeconds).ToString(@"mm\:ss");
            set { }
        }

        public string FormattedOriginalCurrent
        {
            get => TimeSpan.FromSeconds(OriginalCurrentTime).ToString(@"mm\:ss");
            set { }
        }

        public string FormattedOriginalCurrentWithTenths
        {
            get => FormatSecondsWithTenths(OriginalCurrentTime);
            set { }
        }

        public string FormattedProcessedCurrent
        {
            get => TimeSpan.FromSeconds(ProcessedCurrentTime).ToString(@"mm\:ss");
            set { }
        }

        public string FormattedSelectedDuration
        {
            // Clamped at zero so an inverted pair never shows a negative length.
            get => FormatSecondsWithTenths(Math.Max(0, TrimEndSeconds - TrimStartSeconds));
            set { }
        }

        public ICommand SelectFileCommand { get; }
        public ICommand DownloadUrlCommand { get; }
        public ICommand ProcessAudioCommand { get; }
        public ICommand SplitMultipartCommand { get; }
        public ICommand PlayOriginalCommand { get; }
        public ICommand PauseOriginalCommand { get; }
        public ICommand PlayProcessedCommand { get; }
        public ICommand PauseProcessedCommand { get; }
        public ICommand SeekOriginalCommand { get; }
        public ICommand SeekProcessedCommand { get; }
        public ICommand SetStartToPlayheadCommand { get; }
        public ICommand SetEndToPlayheadCommand { get; }
        public ICommand ResetTrimCommand { get; }
        public ICommand OpenUploadDialogCommand { get; }
        public ICommand OpenPlaylistDialogCommand { get; }
        public ICommand OpenBatchUrlDialogCommand { get; }

        /// <summary>
        /// Wires the commands, subscribes to engine stop events, fills the device list and builds
        /// the timer. Selecting the first device also pushes its number to the engine.
        /// </summary>
        public AudioProcessorViewModel()
        {
            SelectFileCommand = new RelayCommand(ExecuteSelectFile);
            DownloadUrlCommand = new RelayCommand(async () => await ExecuteDownloadUrlAsync());
            OpenPlaylistDialogCommand = new RelayCommand(() => RequestPlaylistImportDialog?.Invoke(UrlInput));
            OpenBatchUrlDialogCommand = new RelayCommand(() => RequestBatchUrlImportDialog?.Invoke());
            ProcessAudioCommand = new RelayCommand(async () => await ExecuteProcessAudioAsync());
            SplitMultipartCommand = new RelayCommand(ExecuteSplitMultipart);
            PlayOriginalCommand = new RelayCommand(TogglePlayOriginal);
            // Each pause command clears its flag after the engine call, which also stops the timer
            // once nothing plays.
            PauseOriginalCommand = new RelayCommand(() => { _audioEngine.PauseOriginal(); IsOriginalPlaying = false; });
            PlayProcessedCommand = new RelayCommand(TogglePlayProcessed);
            PauseProcessedCommand = new RelayCommand(() => { _audioEngine.PauseProcessed(); IsProcessedPlaying = false; });
            // Seek commands act only on a double parameter and move the shown position at once,
            // because the timer does not tick while paused.
            SeekOriginalCommand = new RelayCommand(p => { if (p is double sec) { _audioEngine.SeekOriginal(sec); OriginalCurrentTime = sec; } });
            SeekProcessedCommand = new RelayCommand(p => { if (p is double sec) { _audioEngine.SeekProcessed(sec); ProcessedCurrentTime = sec; } });
            // The playhead markers use the same 0.2 s gap and 3600 s fallback as the typed trim
            // fields, but they go through the seconds setters, so the text fields are reformatted.
            SetStartToPlayheadCommand = new RelayCommand(() => { TrimStartSeconds = Math.Clamp(OriginalCurrentTime, 0, Math.Max(0, TrimEndSeconds - 0.2)); });
            SetEndToPlayheadCommand = new RelayCommand(() => { double maxDur = OriginalDurationSeconds > 0 ? OriginalDurationSeconds : 3600; TrimEndSeconds = Math.Clamp(OriginalCurrentTime, TrimStartSeconds + 0.2, maxDur); });
            // Reset covers the whole file; with no duration loaded it sets both ends to zero.
            ResetTrimCommand = new RelayCommand(() => { TrimStartSeconds = 0; TrimEndSeconds = OriginalDurationSeconds; });
            OpenUploadDialogCommand = new RelayCommand(() => RequestUploadConfigDialog?.Invoke());

            // Clearing the flags when the engine reports a stop keeps the play buttons and the
            // timer in step with real playback.
            _audioEngine.OriginalPlaybackStopped += () => IsOriginalPlaying = false;
            _audioEngine.ProcessedPlaybackStopped += () => IsProcessedPlaying = false;

            foreach (var dev in AudioEngineService.GetOutputDevices())
            {
                OutputDevices.Add(dev);
            }
            SelectedOutputDevice = OutputDevices.FirstOrDefault();

            _playbackTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(25)
            };

            // Each tick copies engine positions into the view; the setters raise the labels.
            _playbackTimer.Tick += (_, _) =>
            {
                if (IsOriginalPlaying)
                {
                    OriginalCurrentTime = _audioEngine.OriginalCurrentSeconds;
                }

                if (IsProcessedPlaying)
                {
                    ProcessedCurrentTime = _audioEngine.ProcessedCurrentSeconds;
                }
            };
        }

        private void SyncPlaybackTimer()
        {
            // Start and Stop are called only when the timer's state must change.
            bool anyPlaying = IsOriginalPlaying || IsProcessedPlaying;
            if (anyPlaying)
            {
                if (!_playbackTimer.IsEnabled) _playbackTimer.Start();
            }
            else
            {
                if (_playbackTimer.IsEnabled) _playbackTimer.Stop();
            }
        }

        /// <summary>
        /// Recomputes the summary from the trim, speed and part length. Every setter that affects
        /// these values calls it.
        /// </summary>
        public void UpdateCalculations()
        {
            double originalSelectedLength = Math.Max(0, TrimEndSeconds - TrimStartSeconds);
            // Speed is floored at 0.25 and part length at 10 s, so neither divisor is zero or
            // tiny. For example, a 0–600 s selection at 2.3x gives 260.9 s, and with 120 s parts
            // ceil(2.17) gives 3 parts.
            double processedSelectedLength = originalSelectedLength / Math.Max(0.25, SpeedMultiplier);

            // At least one part is reported, even for an empty selection.
            int parts = Math.Max(1, (int)Math.Ceiling(processedSelectedLength / Math.Max(10, MultipartPartDuration)));
            string origStr = FormatSecondsWithTenths(originalSelectedLength);
            string procStr = FormatSecondsWithTenths(processedSelectedLength);

            // A plural "s" appears only when there is more than one part.
            FormattedCalculatedSummary = $"Selected: {origStr} → about {procStr} after speed-up, {parts} part{(parts > 1 ? "s" : "")}";
            // FormattedSelectedDuration has no field of its own, so its change is announced here,
            // where every trim and speed change lands.
            OnPropertyChanged(nameof(FormattedSelectedDuration));
        }

        /// <summary>
        /// Sets both speed and gain for a named preset; Custom keeps the current values. The
        /// closing UpdateCalculations covers presets whose speed equals the current one, since the
        /// SpeedMultiplier setter then raises nothing.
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
                case SpeedPresetType.Custom:
                    break;
            }
            UpdateCalculations();
        }

        /// <summary>
        /// Returns silently when the file is missing. The engine loads the file for preview at
        /// once, while the duration, trim reset and waveform arrive later from
        /// LoadSourceWaveformAsync.
        /// </summary>
        public void LoadSourceFile(string path)
        {
            if (!File.Exists(path)) return;

            SourceFilePath = path;
            // The title starts as the file name; a download replaces it afterwards.
            SongTitle = Path.GetFileNameWithoutExtension(path);
            // The previous song's export no longer belongs to this source, so splitting and
            // uploading fall back to the new file until it is processed.
            ProcessedFilePath = string.Empty;

            _audioEngine.LoadOriginal(path);

            // Interlocked increment gives this load a distinct version even if loads overlap.
            int version = Interlocked.Increment(ref _sourceLoadVersion);
            // Fire and forget: the method returns before the waveform exists, and the task is not
            // awaited.
            _ = LoadSourceWaveformAsync(path, version);
        }

        /// <summary>
        /// Applies the peaks and resets the trim to the whole file once the duration is known; a
        /// zero duration leaves the trim and duration as they were.
        /// </summary>
        private async Task LoadSourceWaveformAsync(string path, int version)
        {
            var (peaks, fileDur) = await AudioEngineService.ExtractWaveformDataAsync(path, 120);

            // A newer load started while this one was reading; that newer task updates the view,
            // so this result is dropped.
            if (version != Volatile.Read(ref _sourceLoadVersion)) return;

            OriginalPeaks = peaks;
            if (fileDur > 0)
            {
                OriginalDurationSeconds = fileDur;
                // Setting the seconds also reformats both trim text fields through their setters.
                TrimStartSeconds = 0;
                TrimEndSeconds = fileDur;
                UpdateCalculations();
            }
        }

        private void ExecuteSelectFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Audio File",
                Filter = "Audio Files (*.mp3;*.wav;*.ogg;*.flac;*.m4a)|*.mp3;*.wav;*.ogg;*.flac;*.m4a|All Files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                LoadSourceFile(dialog.FileName);
            }
        }

        private async Task ExecuteDownloadUrlAsync()
        {
            if (string.IsNullOrWhiteSpace(UrlInput)) return;

            // Playlist links are handed to the playlist importer instead of being downloaded.
            if (_downloader.IsPlaylistUrl(UrlInput.Trim()))
            {
                DownloadStatus = "Playlist link detected. Opening Playlist Importer...";
                RequestPlaylistImportDialog?.Invoke(UrlInput.Trim());
                return;
            }

            IsDownloading = true;
            DownloadStatus = "Connecting & downloading audio stream...";

            try
            {
                string saveDir = Path.Combine(DatabaseService.Instance.WorkspaceRoot, "downloads");
                // The progress callback runs on the UI thread; a report of 0.42 shows as about 42
                // percent.
                var progress = new Progress<double>(p => DownloadStatus = $"Downloading: {p:P0}");

                var res = await _downloader.DownloadAudioAsync(UrlInput.Trim(), saveDir, progress);

                // The file is loaded before the title is set because LoadSourceFile would
                // otherwise overwrite the downloaded title with the file name.
                LoadSourceFile(res.FilePath);
                SongTitle = res.Title;
                DownloadStatus = $"Downloaded '{res.Title}' successfully!";
                // Switches the view back to file mode after a successful download.
                IsFileManagerMode = true;
            }
            catch (Exception ex)
            {
                // Any failure becomes status text; the finally block clears IsDownloading in every
                // case.
                DownloadStatus = $"Download failed: {ex.Message}";
            }
            finally
            {
                IsDownloading = false;
            }
        }

        /// <summary>
        /// Exports the trimmed, sped-up and gain-adjusted file into the workspace exports folder,
        /// then loads the result for preview and reads its waveform. Any exception becomes the
        /// status message, and IsProcessing is always cleared.
        /// </summary>
        public async Task ExecuteProcessAudioAsync()
        {
            // Returns before IsProcessing is set, so an invalid source never shows progress.
            if (string.IsNullOrEmpty(SourceFilePath) || !File.Exists(SourceFilePath))
            {
                ProcessStatusMessage = "Please select or download a valid source audio file first.";
                return;
            }

            IsProcessing = true;
            ProcessProgress = 0;
            ProcessStatusMessage = "Applying time stretch and gain limiter...";

            try
            {
                string workspaceExportRoot = Path.Combine(DatabaseService.Instance.WorkspaceRoot, "exports");
                var progress = new Progress<double>(p =>
                {
                    ProcessProgress = p;
                    ProcessStatusMessage = $"Processing: {p:P0}";
                });

                // The trim bounds are passed as seconds of the original file.
                var result = await _audioEngine.ProcessAudioAsync(
                    SourceFilePath,
                    workspaceExportRoot,
                    SpeedMultiplier,
                    GainDb,
                    progress,
                    TrimStartSeconds,
                    TrimEndSeconds);

                ProcessedFilePath = result.OutputPath;
                ProcessedDurationSeconds = result.ProcessedDuration;
                // The formatted duration has no setter hook, so it is raised here.
                OnPropertyChanged(nameof(FormattedProcessedDuration));

                // The engine gets the new file before the waveform is read, so the preview is
                // ready first.
                _audioEngine.LoadProcessed(ProcessedFilePath);

                var (procPeaks, _) = await AudioEngineService.ExtractWaveformDataAsync(ProcessedFilePath, 120);
                ProcessedPeaks = procPeaks;

                ProcessStatusMessage = $"Processed successfully ({ProcessedDurationSeconds:0.0}s, {SpeedMultiplier:0.0}x). Ready for Roblox upload!";
            }
            catch (Exception ex)
            {
                ProcessStatusMessage = $"Audio processing error: {ex.Message}";
            }
            finally
            {
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Splits the processed file if there is one, otherwise the source, into parts of
        /// MultipartPartDuration seconds (at least 10 s, as the summary counts them) under
        /// exports/parts, and replaces the shown list with the result.
        /// </summary>
        private void ExecuteSplitMultipart()
        {
            string fileToSplit = !string.IsNullOrEmpty(ProcessedFilePath) ? ProcessedFilePath : SourceFilePath;
            if (string.IsNullOrEmpty(fileToSplit) || !File.Exists(fileToSplit)) return;

            string outDir = Path.Combine(DatabaseService.Instance.WorkspaceRoot, "exports", "parts");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(outDir);

            var parts = _audioEngine.SplitMultipart(fileToSplit, outDir, Math.Max(10, MultipartPartDuration), SongTitle);
            MultipartParts.Clear();
            foreach (var p in parts)
            {
                MultipartParts.Add(p);
            }
        }

        /// <summary>
        /// Pauses if playing. Otherwise it first pauses the processed preview so only one plays,
        /// and rewinds when the position is within 0.2 s of the end so play restarts the song.
        /// </summary>
        private void TogglePlayOriginal()
        {
            if (IsOriginalPlaying)
            {
                _audioEngine.PauseOriginal();
                IsOriginalPlaying = false;
            }
            else
            {
                if (IsProcessedPlaying)
                {
                    _audioEngine.PauseProcessed();
                    IsProcessedPlaying = false;
                }
                // E.g. a duration of 180.0 and a position of 179.9 counts as finished and rewinds
                // to 0.
                if (OriginalDurationSeconds > 0 && OriginalCurrentTime >= OriginalDurationSeconds - 0.2)
                {
                    _audioEngine.SeekOriginal(0);
                    OriginalCurrentTime = 0;
                }
                _audioEngine.PlayOriginal();
                IsOriginalPlaying = true;
            }
        }

        /// <summary>
        /// Works like TogglePlayOriginal with the two previews swapped.
        /// </summary>
        private void TogglePlayProcessed()
        {
            if (IsProcessedPlaying)
            {
                _audioEngine.PauseProcessed();
                IsProcessedPlaying = false;
            }
            else
            {
                if (IsOriginalPlaying)
                {
                    _audioEngine.PauseOriginal();
                    IsOriginalPlaying = false;
                }
                if (ProcessedDurationSeconds > 0 && ProcessedCurrentTime >= ProcessedDurationSeconds - 0.2)
                {
                    _audioEngine.SeekProcessed(0);
                    ProcessedCurrentTime = 0;
                }
                _audioEngine.PlayProcessed();
                IsProcessedPlaying = true;
            }
        }

        /// <summary>
        /// Restores title, speed, gain and both paths from a history record and reloads whichever
        /// files still exist. The preset selection is left unchanged, and the trim resets to the
        /// full source once its waveform arrives. A missing source keeps its path, so processing
        /// then reports it.
        /// </summary>
        public void LoadFromHistory(HistoryRecord rec)
        {
            SongTitle = rec.SongName;
            // Setting the speed refreshes the summary through its setter.
            SpeedMultiplier = rec.Speed;
            GainDb = rec.VolumeDb;
            SourceFilePath = rec.SourceFilePath;
            ProcessedFilePath = rec.ProcessedFilePath;

            if (File.Exists(SourceFilePath))
            {
                _audioEngine.LoadOriginal(SourceFilePath);
                // Uses the same version pattern as LoadSourceFile, so an older pending waveform is
                // discarded.
                int version = Interlocked.Increment(ref _sourceLoadVersion);
                _ = LoadSourceWaveformAsync(SourceFilePath, version);
            }

            if (File.Exists(ProcessedFilePath))
            {
                _audioEngine.LoadProcessed(ProcessedFilePath);
                // The processed duration comes from the record, not from the file.
                ProcessedDurationSeconds = rec.DurationProcessed;
                OnPropertyChanged(nameof(FormattedProcessedDuration));

                _ = LoadProcessedWaveformAsync(ProcessedFilePath);
            }

            ProcessStatusMessage = $"Loaded configuration for '{rec.SongName}' (v{rec.VersionNumber}). Modify parameters and click Process Audio to create next version.";
        }

        /// <summary>
        /// Applies the peaks only if the processed path still names this file, compared ignoring
        /// case; a later load or processing run would have changed it.
        /// </summary>
        private async Task LoadProcessedWaveformAsync(string path)
        {
            var (peaks, _) = await AudioEngineService.ExtractWaveformDataAsync(path, 120);
            if (string.Equals(ProcessedFilePath, path, StringComparison.OrdinalIgnoreCase))
            {
                ProcessedPeaks = peaks;
            }
        }

        /// <summary>
        /// Formats as m:ss.t with tenths truncated, not rounded, and negatives become 0. E.g. 75.56
        /// gives "1:15.5", and 3725 gives "62:05.0" because minutes come from TotalMinutes and do
        /// not wrap at an hour.
        /// </summary>
        public static string FormatSecondsWithTenths(double seconds)
        {
            if (seconds < 0) seconds = 0;
            var ts = TimeSpan.FromSeconds(seconds);
            // Decimal keeps the fraction exact, so 75.3 gives tenths 3 rather than 2.999... cut
            // to 2.
            int tenths = (int)(((decimal)seconds - Math.Floor((decimal)seconds)) * 10);
            return $"{(int)ts.TotalMinutes}:{ts.Seconds:D2}.{tenths}";
        }

        /// <summary>
        /// Accepts a plain number of seconds or one m:ss pair; for anything else it returns false
        /// and leaves seconds at zero.
        /// </summary>
        public static bool TryParseTimeString(string? input, out double seconds)
        {
            seconds = 0;
            if (string.IsNullOrWhiteSpace(input)) return false;
            input = input.Trim();

            // The plain-number form is tried first with the invariant culture, so "75.5" is 75.5
            // s.
            if (double.TryParse(input, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double sec))
            {
                seconds = sec;
                return true;
            }

            // Needs exactly one colon: "1:15.5" gives 60 + 15.5 = 75.5, and "1:02:03" fails. The
            // minutes are read with the current culture and the seconds with the invariant one.
            var parts = input.Split(':');
            if (parts.Length == 2)
            {
                if (double.TryParse(parts[0], out double mins) &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s))
                {
                    seconds = (mins * 60.0) + s;
                    return true;
                }
            }
            return false;
        }
    }
}
