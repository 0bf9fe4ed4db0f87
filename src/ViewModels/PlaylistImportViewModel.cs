/*
 * Loads a YouTube or Spotify playlist into a list of selectable tracks and imports the selected
 * ones. Import hands the selected tracks' links to a BatchUrlImportViewModel, so the same quota
 * check, download, processing and queuing run as for a batch of links; each batch item's status
 * is copied onto its track, and the batch's status line and progress onto this view model's.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using SelreVia.Models;
using SelreVia.Services.Download;

namespace SelreVia.ViewModels
{
    public class PlaylistImportViewModel : BaseViewModel
    {
        private readonly UrlDownloaderService _downloader = new UrlDownloaderService();
        /// <summary>
        /// The batch of the import under way, kept so CancelCommand can stop it.
        /// </summary>
        private BatchUrlImportViewModel? _batch;

        public ObservableCollection<PlaylistTrackItem> Tracks { get; } = new();

        private string _playlistUrl;
        public string PlaylistUrl { get => _playlistUrl; set => SetProperty(ref _playlistUrl, value); }

        private string _playlistTitle = string.Empty;
        public string PlaylistTitle { get => _playlistTitle; set => SetProperty(ref _playlistTitle, value); }

        private string _statusMessage = "Masukkan link playlist YouTube atau Spotify, lalu klik 'Muat Playlist'.";
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

        private double _overallProgress;
        public double OverallProgress { get => _overallProgress; set => SetProperty(ref _overallProgress, value); }

        public ICommand LoadPlaylistCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand DeselectAllCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand CloseCommand { get; }

        public event Action? RequestClose;
        public event Action? RequestOpenLicenseDialog;

        public PlaylistImportViewModel(string playlistUrl = "")
        {
            _playlistUrl = playlistUrl;
            LoadPlaylistCommand = new RelayCommand(async _ => await LoadPlaylistAsync(), _ => !IsBusy);
            SelectAllCommand = new RelayCommand(_ => { foreach (var t in Tracks) t.IsSelected = true; });
            DeselectAllCommand = new RelayCommand(_ => { foreach (var t in Tracks) t.IsSelected = false; });
            ImportCommand = new RelayCommand(async _ => await ImportSelectedAsync(), _ => !IsBusy && Tracks.Any(t => t.IsSelected));
            CancelCommand = new RelayCommand(_ => _batch?.CancelCommand.Execute(null), _ => IsBusy);
            CloseCommand = new RelayCommand(_ => RequestClose?.Invoke());
        }

        /// <summary>
        /// Replaces Tracks with the playlist's tracks; a failure becomes the status text.
        /// </summary>
        public async Task LoadPlaylistAsync()
        {
            if (string.IsNullOrWhiteSpace(PlaylistUrl))
            {
                StatusMessage = "Masukkan link playlist terlebih dahulu.";
                return;
            }

            IsBusy = true;
            StatusMessage = "Memuat daftar lagu playlist...";
            try
            {
                var playlist = await _downloader.FetchPlaylistAsync(PlaylistUrl.Trim());
                Tracks.Clear();
                foreach (var track in playlist.Tracks)
                {
                    Tracks.Add(track);
                }
                PlaylistTitle = playlist.Title;
                StatusMessage = $"{Tracks.Count} lagu dimuat dari '{playlist.Title}' oleh {playlist.Author}.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Gagal memuat playlist: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs the selected tracks through a new batch import and follows its progress.
        /// </summary>
        public async Task ImportSelectedAsync()
        {
            var selected = Tracks.Where(t => t.IsSelected).ToList();
            if (selected.Count == 0)
            {
                StatusMessage = "Pilih minimal satu lagu untuk diimpor.";
                return;
            }

            var batch = new BatchUrlImportViewModel();
            batch.RequestOpenLicenseDialog += () => RequestOpenLicenseDialog?.Invoke();
            batch.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(BatchUrlImportViewModel.OverallStatus)) StatusMessage = batch.OverallStatus;
                else if (e.PropertyName == nameof(BatchUrlImportViewModel.OverallProgress)) OverallProgress = batch.OverallProgress;
            };
            batch.RawUrlsInput = string.Join(Environment.NewLine, selected.Select(t => t.Url));
            foreach (var item in batch.Items)
            {
                var track = selected.FirstOrDefault(t => string.Equals(t.Url.Trim(), item.RawUrl, StringComparison.OrdinalIgnoreCase));
                if (track == null) continue;
                item.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(BatchUrlItem.Status)) track.Status = item.Status;
                };
            }

            _batch = batch;
            IsBusy = true;
            try
            {
                await batch.ExecuteBatchImportAsync();
            }
            finally
            {
                IsBusy = false;
                _batch = null;
            }
        }
    }
}
