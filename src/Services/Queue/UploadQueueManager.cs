/*
 * Holds the one upload queue the program shares and uploads its jobs to Roblox Open Cloud one at a
 * time. EnqueueJob and RetryJob mark a job Queued and wake the worker, which takes queued jobs in
 * list order while the queue is not paused: it finds the job's account, caps the file at Roblox's
 * length, uploads it, writes the result onto the job and saves a history record. A job with no
 * account at all fails and pauses the queue. Awaits resume on the caller's context, so in the
 * program the bound Jobs collection only changes on the UI thread.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SelreVia.Models;
using SelreVia.Services.Audio;
using SelreVia.Services.Roblox;
using SelreVia.Services.Storage;

namespace SelreVia.Services.Queue
{
    public class UploadQueueManager
    {
        private static UploadQueueManager? _instance;
        public static UploadQueueManager Instance => _instance ??= new UploadQueueManager();

        private readonly RobloxOpenCloudService _robloxService = new RobloxOpenCloudService();
        private bool _isWorking;

        public ObservableCollection<AudioJob> Jobs { get; } = new ObservableCollection<AudioJob>();

        /// <summary>
        /// Raised whenever the pause state changes, including when the worker pauses the queue on
        /// its own.
        /// </summary>
        public event Action? OnQueueStateChanged;

        private bool _isPaused;
        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                if (_isPaused == value) return;
                _isPaused = value;
                OnQueueStateChanged?.Invoke();
                // Resuming picks up whatever was queued while paused.
                if (!value) StartWorkerIfIdle();
            }
        }

        public void EnqueueJob(AudioJob job)
        {
            job.Status = JobStatus.Queued;
            job.StatusMessage = "Menunggu giliran upload...";
            if (!Jobs.Contains(job)) Jobs.Add(job);
            StartWorkerIfIdle();
        }

        public void RetryJob(AudioJob job) => EnqueueJob(job);

        /// <summary>
        /// Takes the job out of the queue unless its upload is under way.
        /// </summary>
        public void CancelJob(AudioJob job)
        {
            if (job.Status == JobStatus.Uploading) return;
            Jobs.Remove(job);
        }

        /// <summary>
        /// Asks Roblox for the asset's verdict; a settled one (Approved, Rejected or Archived) is
        /// written onto the job and that asset's history rows, and returns true.
        /// </summary>
        public async Task<bool> CheckPendingJobModerationAsync(AudioJob job)
        {
            if (string.IsNullOrEmpty(job.RobloxAssetId)) return false;
            var account = await FindAccountAsync(job);
            if (account == null) return false;

            var check = await _robloxService.CheckAssetModerationAsync(job.RobloxAssetId, account);
            if (!check.Success || check.Status is not (JobStatus.Approved or JobStatus.Rejected or JobStatus.Archived))
            {
                return false;
            }

            job.Status = check.Status;
            job.StatusMessage = check.Message;
            await DatabaseService.Instance.UpdateHistoryStatusByAssetIdAsync(job.RobloxAssetId, check.Status, check.Status == JobStatus.Rejected ? check.Message : "");
            return true;
        }

        private void StartWorkerIfIdle()
        {
            if (_isWorking || IsPaused) return;
            _ = RunWorkerAsync();
        }

        private async Task RunWorkerAsync()
        {
            _isWorking = true;
            try
            {
                AudioJob? job;
                while (!IsPaused && (job = Jobs.FirstOrDefault(j => j.Status == JobStatus.Queued)) != null)
                {
                    await UploadJobAsync(job);
                }
            }
            finally
            {
                _isWorking = false;
            }
        }

        private static async Task<RobloxAccount?> FindAccountAsync(AudioJob job)
        {
            var accounts = await DatabaseService.Instance.GetAccountsAsync();
            return accounts.FirstOrDefault(a => a.Id == job.AccountId) ?? accounts.FirstOrDefault(a => a.IsActive) ?? accounts.FirstOrDefault();
        }

        private async Task UploadJobAsync(AudioJob job)
        {
            var account = await FindAccountAsync(job);
            if (account == null)
            {
                job.Status = JobStatus.Failed;
                job.StatusMessage = "Belum ada akun Roblox. Tambahkan akun di tab Accounts, lalu lanjutkan antrean.";
                IsPaused = true;
                return;
            }

            job.Status = JobStatus.Uploading;
            job.StatusMessage = "Mengunggah ke Roblox...";
            var progress = new Progress<double>(p =>
            {
                if (job.Status == JobStatus.Uploading) job.StatusMessage = $"Mengunggah: {p:P0}";
            });

            string cappedPath = Path.Combine(Path.GetDirectoryName(job.FilePathToUpload) ?? "", Path.GetFileNameWithoutExtension(job.FilePathToUpload) + "_capped.mp3");
            string uploadPath = await Task.Run(() => AudioEngineService.EnsureMaxDuration(job.FilePathToUpload, cappedPath));

            var result = await _robloxService.UploadAudioAssetAsync(uploadPath, job.RobloxName, job.Description, account, job.TargetType, job.TargetId, progress);
            job.RobloxAssetId = result.AssetId;
            job.Status = result.Status;
            job.StatusMessage = result.Message;

            var history = await DatabaseService.Instance.GetHistoryAsync();
            await DatabaseService.Instance.SaveHistoryAsync(new HistoryRecord
            {
                ProjectId = job.Id,
                SongName = job.SongName,
                RobloxAssetId = result.AssetId,
                Speed = job.SpeedMultiplier,
                VolumeDb = job.GainDb,
                DurationOriginal = job.DurationOriginal,
                DurationProcessed = job.DurationProcessed,
                AccountName = account.Name,
                TargetName = job.TargetName,
                Status = result.Status,
                RejectionReason = result.Status is JobStatus.Rejected or JobStatus.Failed ? result.Message : "",
                VersionNumber = history.Count(h => h.SongName == job.SongName) + 1,
                SourceFilePath = job.OriginalSourceFilePath,
                ProcessedFilePath = job.FilePathToUpload,
                ConfigurationJson = JsonSerializer.Serialize(new
                {
                    job.RobloxName,
                    job.Description,
                    job.SpeedMultiplier,
                    job.GainDb,
                    TargetType = job.TargetType.ToString(),
                    job.TargetId,
                    job.TargetName,
                    job.AccountId
                })
            });
        }
    }
}
