/*
 * Runs the shared UploadQueueManager end to end. Each job from NewJob carries a freshly written
 * tone and an account saved by AddAccountAsync. UploadAsync enqueues the jobs, then polls until
 * each reaches a status in Settled and the history rows exist. The key "sim" is expected to give a
 * simulated upload; another key sends the job to the server at SELREVIA_ROBLOX_URL, whose recorded
 * assets are inspected. Because the manager is shared, tests reset IsPaused or remove the jobs
 * they add.
 */
using SelreVia.Models;
using SelreVia.Services.Queue;
using SelreVia.Services.Roblox;
using SelreVia.Services.Security;
using SelreVia.Services.Storage;
using SelreVia.StandIns;
using SelreVia.ViewModels;
using Xunit;

namespace SelreVia.Tests;

public class UploadQueueTests
{
    /// <summary>
    /// Pending counts as settled, so the poll ends once a job has been handed off, even if it has
    /// not been moderated.
    /// </summary>
    private static readonly JobStatus[] Settled = { JobStatus.Approved, JobStatus.Rejected, JobStatus.Archived, JobStatus.Failed, JobStatus.Pending };

    private static async Task<RobloxAccount> AddAccountAsync(string apiKey)
    {
        // An active account whose creator and default target are both 1001. The API key is stored
        // encrypted, as the accounts table holds it.
        var account = new RobloxAccount
        {
            Name = "Uploader",
            EncryptedApiKey = EncryptionService.Encrypt(apiKey),
            CreatorId = "1001",
            DefaultTargetId = "1001",
            DefaultTargetName = "Personal Inventory",
            IsActive = true
        };
        await DatabaseService.Instance.SaveAccountAsync(account);
        return account;
    }

    /// <summary>
    /// With a null account, AccountId and TargetId are empty, which the orphan-job test relies on.
    /// </summary>
    private static AudioJob NewJob(string root, RobloxAccount? account, string songName)
    {
        return new AudioJob
        {
            SongName = songName,
            RobloxName = songName,
            Description = "Processed for the test",
            FilePathToUpload = TestEnvironment.WriteTone(Path.Combine(root, "exports", Guid.NewGuid().ToString("N") + ".wav"), 1.0),
            AccountId = account?.Id ?? "",
            TargetId = account?.CreatorId ?? "",
            TargetName = "Personal Inventory",
            SpeedMultiplier = 2.3,
            GainDb = -4.0
        };
    }

    private static async Task UploadAsync(params AudioJob[] jobs)
    {
        // An earlier test may leave the queue paused, so it is resumed before jobs are added.
        UploadQueueManager.Instance.IsPaused = false;
        foreach (var job in jobs) UploadQueueManager.Instance.EnqueueJob(job);
        await TestEnvironment.WaitUntil(() => jobs.All(j => Settled.Contains(j.Status)));
        // Waits separately for history rows, since a job's status can settle before its row is
        // written.
        await TestEnvironment.WaitUntil(() => DatabaseService.Instance.GetHistoryAsync().Result.Count >= jobs.Length);
    }

    [Fact]
    public async Task SimulatedUploadsEndApprovedWithVersionedHistory()
    {
        string root = TestEnvironment.FreshWorkspace();
        var account = await AddAccountAsync("sim");
        var first = NewJob(root, account, "Sim Song");
        var second = NewJob(root, account, "Sim Song");

        await UploadAsync(first, second);

        Assert.Equal(JobStatus.Approved, first.Status);
        // Simulated asset IDs are expected to start with 1800.
        Assert.StartsWith("1800", first.RobloxAssetId);
        var history = await DatabaseService.Instance.GetHistoryAsync();
        // Two uploads of the same song name get versions 1 and 2.
        Assert.Equal(new[] { 1, 2 }, history.Select(h => h.VersionNumber).OrderBy(v => v));
        var row = history.Single(h => h.RobloxAssetId == first.RobloxAssetId);
        Assert.Equal(JobStatus.Approved, row.Status);
        Assert.Equal("Uploader", row.AccountName);
        Assert.Equal(2.3, row.Speed);
        // The job's settings are saved as JSON, with the speed included.
        Assert.Contains("\"SpeedMultiplier\":2.3", row.ConfigurationJson);
    }

    [Fact]
    public async Task UploadThroughOpenCloudThenArchiveIsFollowed()
    {
        string root = TestEnvironment.FreshWorkspace();
        var account = await AddAccountAsync("real-key");
        var job = NewJob(root, account, "Stand In Song");
        // An mp3 of the same name left from another song must not be sent in place of this wav.
        File.WriteAllText(Path.ChangeExtension(job.FilePathToUpload, ".mp3"), "stale mp3");

        await UploadAsync(job);

        Assert.Equal(JobStatus.Approved, job.Status);
        // Looks up the asset the server recorded under the returned ID, to compare its name,
        // description, creator and file size with the job.
        var asset = RobloxStandIn.Assets[job.RobloxAssetId];
        Assert.Equal("Stand In Song", asset.DisplayName);
        Assert.Equal("Processed for the test", asset.Description);
        Assert.Contains("1001", asset.CreatorJson);
        // Matching the wav's length shows the wav was sent, not the stale mp3 beside it.
        Assert.Equal(new FileInfo(job.FilePathToUpload).Length, asset.File.Length);
        var row = Assert.Single(await DatabaseService.Instance.GetHistoryAsync());
        Assert.Equal((job.RobloxAssetId, JobStatus.Approved), (row.RobloxAssetId, row.Status));

        // After archiving, the moderation check reports a change and marks both the job and its
        // history row Archived.
        Assert.True(await new RobloxOpenCloudService().ArchiveAssetAsync(job.RobloxAssetId, account));
        Assert.True(await UploadQueueManager.Instance.CheckPendingJobModerationAsync(job));
        Assert.Equal(JobStatus.Archived, job.Status);
        Assert.Equal(JobStatus.Archived, Assert.Single(await DatabaseService.Instance.GetHistoryAsync()).Status);
    }

    [Fact]
    public async Task JobWithoutAnyAccountFailsAndPausesTheQueue()
    {
        string root = TestEnvironment.FreshWorkspace();
        var manager = UploadQueueManager.Instance;
        manager.IsPaused = false;
        int stateChanges = 0;
        Action onChange = () => stateChanges++;
        manager.OnQueueStateChanged += onChange;
        // The handler and IsPaused are reset in finally, because the manager instance is shared by
        // every test.
        try
        {
            var job = NewJob(root, null, "Orphan Song");
            manager.EnqueueJob(job);
            await TestEnvironment.WaitUntil(() => job.Status == JobStatus.Failed);

            Assert.True(manager.IsPaused);
            // The pause is the only queue state change expected.
            Assert.Equal(1, stateChanges);
            Assert.Contains("akun", job.StatusMessage);
            // A job that fails for lack of an account writes no history.
            Assert.Empty(await DatabaseService.Instance.GetHistoryAsync());
        }
        finally
        {
            manager.OnQueueStateChanged -= onChange;
            manager.IsPaused = false;
        }
    }

    [Fact]
    public async Task RetryingAFailedJobStopsAtTheLicenceRefusal()
    {
        var viewModel = new UploadQueueViewModel();
        // This job was never enqueued; the test watches how a retry of it is handled.
        var job = new AudioJob { Status = JobStatus.Failed, RobloxAssetId = "", StatusMessage = "Upload exception" };
        string id = job.Id;

        viewModel.RetryJobCommand.Execute(job);
        // The retry runs asynchronously, so the test waits for the licence refusal message to
        // appear.
        await TestEnvironment.WaitUntil(() => job.StatusMessage.StartsWith("Lisensi belum aktif"));

        Assert.Equal(id, job.Id);
        Assert.Equal(JobStatus.Failed, job.Status);
        // After the refusal the job keeps its Id and its Failed status, and is not added to the
        // view model's list.
        Assert.DoesNotContain(job, viewModel.Jobs);
    }

    [Fact]
    public void CancelTakesOnlyJobsThatAreNotUploading()
    {
        var manager = UploadQueueManager.Instance;
        var uploading = new AudioJob { Status = JobStatus.Uploading };
        var waiting = new AudioJob { Status = JobStatus.Draft };
        // Added straight to Jobs, without EnqueueJob, so no upload starts and the Uploading status
        // stays as set.
        manager.Jobs.Add(uploading);
        manager.Jobs.Add(waiting);

        manager.CancelJob(uploading);
        manager.CancelJob(waiting);

        Assert.Contains(uploading, manager.Jobs);
        Assert.DoesNotContain(waiting, manager.Jobs);
        // The uploading job is removed by hand, because CancelJob keeps it and the list is shared.
        manager.Jobs.Remove(uploading);
    }
}
