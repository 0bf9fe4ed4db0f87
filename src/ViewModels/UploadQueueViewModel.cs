/*
 * Presents the shared upload queue to the view and turns button clicks into calls on the queue
 * manager and the licence service. Jobs and the pause flag live in the UploadQueueManager
 * singleton, so this view model only passes changes through and raises notifications. Retry first
 * rechecks moderation for jobs that already have an asset id. A failed or rejected job must
 * consume one quota slot before it gets a fresh identity and is requeued.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SelreVia.Models;
using SelreVia.Services.Queue;
using SelreVia.Services.Licensing;

namespace SelreVia.ViewModels
{
    public class UploadQueueViewModel : BaseViewModel
    {
        /// <summary>
        /// The view binds straight to the manager's collection, so any change the manager makes
        /// shows up without copying.
        /// </summary>
        public ObservableCollection<AudioJob> Jobs => UploadQueueManager.Instance.Jobs;

        public bool IsPaused
        {
            get => UploadQueueManager.Instance.IsPaused;
            set
            {
                UploadQueueManager.Instance.IsPaused = value;
                // The button text is derived from IsPaused, so both notifications are raised
                // together.
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(PauseResumeButtonText));
            }
        }

        public string PauseResumeButtonText => IsPaused ? "Resume Queue" : "Pause Queue";

        public ICommand TogglePauseCommand { get; }
        public ICommand RetryJobCommand { get; }
        public ICommand CancelJobCommand { get; }
        public ICommand CopyAssetIdCommand { get; }
        public ICommand CopySpeedCommand { get; }
        public event Action<AudioJob>? RequestReconfigureJob;
        public ICommand ReconfigureJobCommand { get; }
        public ICommand CheckAllPendingCommand { get; }

        public UploadQueueViewModel()
        {
            TogglePauseCommand = new RelayCommand(() => IsPaused = !IsPaused);

            CheckAllPendingCommand = new RelayCommand(async () =>
            {
                // ToList takes a snapshot, so jobs the manager changes during the awaits below
                // cannot break the enumeration.
                var pending = Jobs.Where(j => j.Status == JobStatus.Pending && !string.IsNullOrEmpty(j.RobloxAssetId)).ToList();
                if (pending.Count == 0)
                    return; // Diam saja, tidak ada popup

                // Diam-diam periksa semua
                foreach (var job in pending)
                {
                    // Checks run one at a time, each awaited before the next starts.
                    await UploadQueueManager.Instance.CheckPendingJobModerationAsync(job);
                }
                // Diam saja setelah selesai, tidak ada popup
            });

            RetryJobCommand = new RelayCommand(async (p) =>
            {
                // The parameter is the job on the clicked row, and any other value is ignored.
                if (p is AudioJob job)
                {
                    // If it's a pending job and manually checked
                    if (!string.IsNullOrEmpty(job.RobloxAssetId) && 
                        (job.Status == JobStatus.Pending || job.Status == JobStatus.Queued))
                    {
                        job.StatusMessage = "Memeriksa status moderasi Roblox secara live...";
                        var result = await UploadQueueManager.Instance.CheckPendingJobModerationAsync(job);
                        // Only a true result ends the retry here. Any other result falls through
                        // to the status check and then to RetryJob.
                        if (result)
                            return;
                    }

                    // If it's a failed/rejected job, regenerate a new job Id / state
                    if (job.Status == JobStatus.Failed || job.Status == JobStatus.Rejected)
                    {
                        // Consume 1 slot from quota when restarting from a failed job
                        var (isAllowed, message, _) = await LicenseService.Instance.EnsureAndConsumeSongQuotaAsync(1);
                        // If the quota is refused, the job keeps its Id and asset id, shows the
                        // service's message, and is not requeued.
                        if (!isAllowed)
                        {
                            job.StatusMessage = message;
                            return;
                        }
                        // Identity is reset only after the slot is taken. For example, a Rejected
                        // job uses one slot and gets a new Id, while a Queued job with no asset id
                        // skips both blocks and is requeued without using quota.
                        job.Id = Guid.NewGuid().ToString("N");
                        job.RobloxAssetId = string.Empty;
                    }
                    
                    // Every path that did not return above reaches this call.
                    UploadQueueManager.Instance.RetryJob(job);
                }
            });

            CancelJobCommand = new RelayCommand((p) =>
            {
                if (p is AudioJob job)
                {
                    UploadQueueManager.Instance.CancelJob(job);
                }
            });

            CopyAssetIdCommand = new RelayCommand((p) =>
            {
                // Jobs with no asset id copy nothing.
                if (p is AudioJob job && !string.IsNullOrEmpty(job.RobloxAssetId))
                {
                    System.Windows.Clipboard.SetText(job.RobloxAssetId);
                }
            });

            CopySpeedCommand = new RelayCommand((p) =>
            {
                if (p is AudioJob job)
                {
                    System.Windows.Clipboard.SetText(job.FormattedRobloxSpeed);
                }
            });

            ReconfigureJobCommand = new RelayCommand((p) =>
            {
                if (p is AudioJob job)
                {
                    // The view model only raises the event, and with no subscriber nothing
                    // happens.
                    RequestReconfigureJob?.Invoke(job);
                }
            });

            // Subscribe to global event queue changes to keep pause status button in sync
            UploadQueueManager.Instance.OnQueueStateChanged += () =>
            {
                // This keeps the button in step when the manager changes the pause state on its
                // own.
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(PauseResumeButtonText));
            };
        }
    }
}
