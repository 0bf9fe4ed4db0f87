/*
 * One link of a batch import, with its selection, progress and the files it produced; every
 * member raises PropertyChanged because the batch list shows them while the batch runs.
 */
using SelreVia.ViewModels;

namespace SelreVia.Models
{
    public class BatchUrlItem : BaseViewModel
    {
        private int _index;
        public int Index { get => _index; set => SetProperty(ref _index, value); }

        private string _rawUrl = string.Empty;
        public string RawUrl { get => _rawUrl; set => SetProperty(ref _rawUrl, value); }

        private string _title = string.Empty;
        public string Title { get => _title; set => SetProperty(ref _title, value); }

        private string _sourceType = string.Empty;
        public string SourceType
        {
            get => _sourceType;
            set
            {
                if (SetProperty(ref _sourceType, value)) OnPropertyChanged(nameof(FormattedSourceType));
            }
        }

        /// <summary>
        /// The label shown for SourceType, e.g. "YouTube" shows as "▶ YouTube".
        /// </summary>
        public string FormattedSourceType => SourceType switch
        {
            "YouTube" => "▶ YouTube",
            "Spotify" => "♫ Spotify",
            _ => "🔗 " + SourceType
        };

        private bool _isSelected;
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        private string _status = string.Empty;
        public string Status { get => _status; set => SetProperty(ref _status, value); }

        private string _statusMessage = string.Empty;
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        private double _progress;
        public double Progress { get => _progress; set => SetProperty(ref _progress, value); }

        private string _downloadedFilePath = string.Empty;
        public string DownloadedFilePath { get => _downloadedFilePath; set => SetProperty(ref _downloadedFilePath, value); }

        private string _processedFilePath = string.Empty;
        public string ProcessedFilePath { get => _processedFilePath; set => SetProperty(ref _processedFilePath, value); }
    }
}
