/*
 * One row of upload history: what was uploaded, with which settings, to which account and target,
 * and how moderation judged it. Strings default to empty because DatabaseService hands them
 * straight to SQLite parameters.
 */
using System;

namespace SelreVia.Models
{
    public enum JobStatus
    {
        Draft,
        Pending,
        Queued,
        Uploading,
        Failed,
        Rejected,
        Approved,
        Archived
    }

    public class HistoryRecord
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ProjectId { get; set; } = string.Empty;
        public string SongName { get; set; } = string.Empty;
        public string RobloxAssetId { get; set; } = string.Empty;
        public double Speed { get; set; }
        public double VolumeDb { get; set; }
        public string Quality { get; set; } = string.Empty;
        public double DurationOriginal { get; set; }
        public double DurationProcessed { get; set; }
        public string AccountName { get; set; } = string.Empty;
        public string TargetName { get; set; } = string.Empty;
        public JobStatus Status { get; set; }
        public string RejectionReason { get; set; } = string.Empty;
        public int VersionNumber { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string SourceFilePath { get; set; } = string.Empty;
        public string ProcessedFilePath { get; set; } = string.Empty;
        public string ConfigurationJson { get; set; } = string.Empty;
    }
}
