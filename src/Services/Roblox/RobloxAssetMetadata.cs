/*
 * Holds the details looked up for an existing asset: its identifiers, name, description, type,
 * creator, duration, timestamps and a restriction flag. Only AssetTypeName is computed, from the
 * type id; every other member is a plain settable property.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;

namespace SelreVia.Services.Roblox
{
    /// <summary>
    /// Represents metadata of a Roblox asset.
    /// </summary>
    public class RobloxAssetMetadata
    {
        public string AssetId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        
        /// <summary>
        /// 3 = Audio
        /// </summary>
        public int AssetTypeId { get; set; }
        
        /// <summary>
        /// Derives a display label from the type id: 3 reads as "Audio", and any other id, such as
        /// 8, reads as "Type #8".
        /// </summary>
        public string AssetTypeName => AssetTypeId == 3 ? "Audio" : $"Type #{AssetTypeId}";
        
        public long CreatorId { get; set; }
        public string CreatorName { get; set; } = string.Empty;
        
        public string CreatorType { get; set; } = "User";
        
        public double DurationSeconds { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        
        public bool IsPrivateRestricted { get; set; }
        
        /// <summary>
        /// Unlike the other strings, this has no default and stays null until set.
        /// </summary>
        public string FallbackSource { get; set; }
    }
}
