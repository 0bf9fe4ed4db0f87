/*
 * One stored Roblox creator account: its display name, protected Open Cloud key, creator and
 * community ids and the default upload target. DatabaseService keys rows on Id, so a new account
 * gets a fresh id.
 */
using System;

namespace SelreVia.Models
{
    public enum TargetType
    {
        User,
        Group
    }

    public class RobloxAccount
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public string EncryptedApiKey { get; set; } = string.Empty;
        public string CreatorId { get; set; } = string.Empty;
        public TargetType DefaultTargetType { get; set; } = TargetType.User;
        public string DefaultTargetId { get; set; } = string.Empty;
        public string DefaultTargetName { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? LastUsed { get; set; }
        public string StatusMessage { get; set; } = string.Empty;
        public string CommunityId { get; set; } = string.Empty;
        public string CommunityName { get; set; } = string.Empty;
        public string RoblosecurityCookie { get; set; } = string.Empty;
        public bool LastConnectionSuccess { get; set; }
    }
}
