/*
 * Small records handed between the audio engine, the downloader and the editor: a split part, an
 * output device, a downloaded file, a fetched playlist, a Spotify track and the speed presets.
 */
using System;
using System.Collections.Generic;

namespace SelreVia.Models
{
    public enum SpeedPresetType
    {
        Normal,
        Slow,
        Default,
        Fast,
        Faster,
        Ultra,
        Custom
    }

    /// <summary>
    /// One stretch of a longer song, bounded by StartSeconds and EndSeconds, together with the file
    /// processed for it.
    /// </summary>
    public class MultipartItem
    {
        public int PartIndex { get; set; }
        public string Title { get; set; } = string.Empty;
        public double StartSeconds { get; set; }
        public double EndSeconds { get; set; }
        public string ProcessedFilePath { get; set; } = string.Empty;
        /// <summary>
        /// Nothing sets this at construction, so a new part starts as Draft, the first and zero
        /// value of JobStatus.
        /// </summary>
        public JobStatus Status { get; set; }
    }

    public class AudioOutputDevice
    {
        public int DeviceNumber { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class DownloadedAudioResult
    {
        public string FilePath { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
    }

    public class PlaylistMetadataResult
    {
        public string Title { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string PlaylistUrl { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list rather than null, so tracks can be added or counted straight
        /// away.
        /// </summary>
        public List<PlaylistTrackItem> Tracks { get; set; } = new();
    }

    public class SpotifyTrackMetadata
    {
        public string Title { get; set; } = string.Empty;
        public string Artist { get; set; } = string.Empty;
        /// <summary>
        /// SpotifyMetadataService fills this from the page's duration in milliseconds and leaves it
        /// at zero when the page gives none.
        /// </summary>
        public TimeSpan Duration { get; set; }
        public string SpotifyId { get; set; } = string.Empty;
        /// <summary>
        /// Always the public open.spotify.com/track/{id} link, even when the pages were fetched
        /// from SELREVIA_SPOTIFY_URL.
        /// </summary>
        public string SpotifyUrl { get; set; } = string.Empty;
    }
}
