/*
 * One song waiting in, or passed through, the Roblox upload queue: the file to send, its name and
 * description, the account and target, and the settings it was processed with. Id, Status,
 * StatusMessage and RobloxAssetId raise PropertyChanged because the queue list shows them.
 */
using System;
using System.Globalization;
using SelreVia.ViewModels;

namespace SelreVia.Models
{
    public class AudioJob : BaseViewModel
    {
        private string _id = Guid.NewGuid().ToString("N");
        public string Id { get => _id; set => SetProperty(ref _id, value); }

        public string SongName { get; set; } = string.Empty;
        public string FilePathToUpload { get; set; } = string.Empty;
        public string OriginalSourceFilePath { get; set; } = string.Empty;
        public string RobloxName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public TargetType TargetType { get; set; } = TargetType.User;
        public string TargetId { get; set; } = string.Empty;
        public string TargetName { get; set; } = string.Empty;
        public double DurationOriginal { get; set; }
        public double DurationProcessed { get; set; }
        public double SpeedMultiplier { get; set; } = 1.0;
        public double GainDb { get; set; }

        private JobStatus _status = JobStatus.Draft;
        public JobStatus Status { get => _status; set => SetProperty(ref _status, value); }

        private string _statusMessage = string.Empty;
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        private string _robloxAssetId = string.Empty;
        public string RobloxAssetId { get => _robloxAssetId; set => SetProperty(ref _robloxAssetId, value); }

        /// <summary>
        /// The Studio PlaybackSpeed that restores the original tempo: 2.3x gives "0.435".
        /// </summary>
        public string FormattedRobloxSpeed => Math.Round(1.0 / SpeedMultiplier, 3).ToString("0.000", CultureInfo.InvariantCulture);
    }
}
