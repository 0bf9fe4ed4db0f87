/*
 * Turns a user-supplied link into a saved audio file, or into a track list for import.
 * DownloadAudioAsync is the entry point: it refuses Spotify playlist/album links, sends Spotify
 * track links through DownloadSpotifyTrackAsync, downloads the best audio-only stream for YouTube
 * hosts, and streams any other absolute URL straight to disk. For Spotify tracks,
 * FindBestYoutubeMatchAsync searches YouTube and ranks up to six results by CalculateMatchPenalty,
 * lowest first. FetchPlaylistAsync and IsPlaylistUrl handle collections and produce numbered,
 * preselected items. The only state held is the shared static HttpClient, the YoutubeClient and
 * the _spotify instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SelreVia.Models;
using YoutubeExplode;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;

namespace SelreVia.Services.Download
{
    public class UrlDownloaderService
    {
        /// <summary>
        /// One HttpClient serves every instance, so direct downloads reuse connections, and the
        /// three-minute Timeout applies to each request sent through it.
        /// </summary>
        private static readonly HttpClient HttpClient = new()
        {
            Timeout = TimeSpan.FromMinutes(3)
        };

        /// <summary>
        /// Handles video lookups, stream manifests, playlist paging and search for both the YouTube
        /// and the matched-track paths.
        /// </summary>
        private readonly YoutubeClient _youtube = new();
        private readonly SpotifyMetadataService _spotify = new();

        /// <summary>
        /// The YouTube test needs both a list query parameter and a YouTube host substring anywhere
        /// in the text. Otherwise only _spotify's playlist/album check decides. Null or blank input
        /// returns false before any check runs.
        /// </summary>
        public bool IsPlaylistUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            
            // Standard YouTube playlists contain "list="
            bool isYt = (url.Contains("playlist?list=", StringComparison.OrdinalIgnoreCase) || 
                         url.Contains("&list=", StringComparison.OrdinalIgnoreCase) || 
                         url.Contains("?list=", StringComparison.OrdinalIgnoreCase)) && 
                        (url.Contains("youtube.com", StringComparison.OrdinalIgnoreCase) || 
                         url.Contains("youtu.be", StringComparison.OrdinalIgnoreCase));

            return isYt || _spotify.IsSpotifyPlaylistOrAlbum(url);
        }

        /// <summary>
        /// Returns every track of the collection, numbered from 1 in source order, each marked
        /// selected with Status "Pending". The Spotify branch runs when IsSpotifyPlaylistOrAlbum
        /// reports true, and every other input is treated as a YouTube playlist.
        /// </summary>
        public async Task<PlaylistMetadataResult> FetchPlaylistAsync(string url)
        {
            if (_spotify.IsSpotifyPlaylistOrAlbum(url))
            {
                var spotifyPlaylist = await _spotify.GetPlaylistOrAlbumMetadataAsync(url);
                var spotifyTracksList = new List<PlaylistTrackItem>();
                int index = 1;
                foreach (var st in spotifyPlaylist.Tracks)
                {
                    spotifyTracksList.Add(new PlaylistTrackItem
                    {
                        Index = index++,
                        VideoId = st.SpotifyId, // Use spotify ID as temporary ID
                        Title = st.Title,
                        Author = st.Artist,     // Artist comes from Spotify
                        Duration = st.Duration,
                        Url = st.SpotifyUrl,
                        IsSelected = true,
                        Status = "Pending"
                    });
                }

                return new PlaylistMetadataResult
                {
                    Title = spotifyPlaylist.Title,
                    Author = spotifyPlaylist.Author,
                    PlaylistUrl = url,
                    Tracks = spotifyTracksList
                };
            }
            else
            {
                // The explicit conversion parses the URL into a playlist ID. That same ID drives
                // both the header request and the video paging below.
                var playlistId = (YoutubeExplode.Playlists.PlaylistId)url;
                var playlist = await _youtube.Playlists.GetAsync(playlistId);

                var tracks = new List<PlaylistTrackItem>();
                int index = 1;
                // Pages through the whole playlist before returning, so a long playlist means many
                // requests.
                await foreach (var video in _youtube.Playlists.GetVideosAsync(playlistId))
                {
                    tracks.Add(new PlaylistTrackItem
                    {
                        Index = index++,
                        VideoId = video.Id.Value,
                        Title = video.Title,
                        Author = video.Author.ChannelTitle,
                        Duration = video.Duration,
                        Url = video.Url,
                        IsSelected = true,
                        Status = "Pending"
                    });
                }

                return new PlaylistMetadataResult
                {
                    Title = playlist.Title,
                    Author = playlist.Author?.ChannelTitle ?? "YouTube Creator",
                    PlaylistUrl = url,
                    Tracks = tracks
                };
            }
        }

        /// <summary>
        /// Returns the saved path and a title. When progress is given, it receives fractions from 0
        /// to 1. The folder is created first, even when the URL then turns out to be blank or
        /// invalid.
        /// </summary>
        public async Task<DownloadedAudioResult> DownloadAudioAsync(
            string url,
            string outputDirectory,
            IProgress<double>? progress = null)
        {
            Directory.CreateDirectory(outputDirectory);

            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("Audio URL cannot be empty.", nameof(url));

            // Check if the input link is a Spotify Playlist/Album
            if (_spotify.IsSpotifyPlaylistOrAlbum(url))
            {
                // Collections are refused here so that only single tracks reach the download paths
                // below. The message points the user to the importer instead.
                throw new InvalidOperationException("Link yang dimasukkan adalah Playlist/Album Spotify. Silakan gunakan Playlist Importer untuk memproses koleksi ini.");
            }

            // Check if the input link is a Spotify Track
            if (_spotify.IsSpotifyTrack(url))
            {
                return await DownloadSpotifyTrackAsync(url, outputDirectory, progress);
            }

            // Fallback to standard direct/YouTube URL download flow
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                throw new ArgumentException("Invalid audio URL format.", nameof(url));

            var host = uri.Host.ToLowerInvariant();
            string targetFilePath;

            // The host is matched with Contains, so subdomains of these hosts also take this path.
            if (host.Contains("youtube.com") || host.Contains("youtu.be"))
            {
                var video = await _youtube.Videos.GetAsync(url);
                var title = video.Title;

                var streamManifest = await _youtube.Videos.Streams.GetManifestAsync(url);
                var streamInfos = streamManifest.GetAudioOnlyStreams().ToList();

                // Prefers the highest-bitrate MP4 audio stream, which is saved as .m4a. Only if no
                // MP4 audio exists does it take the highest bitrate of any container.
                var streamInfo =
                    streamInfos
                        .Where(s => s.Container == Container.Mp4)
                        .GetWithHighestBitrate()
                    ?? streamInfos.GetWithHighestBitrate();

                if (streamInfo is null)
                    throw new InvalidOperationException("No audio stream found for this YouTube video.");

                var ext = streamInfo.Container == Container.Mp4 ? ".m4a" : $".{streamInfo.Container.Name}";

                // Invalid filename characters are removed rather than replaced, and the result is
                // capped at 40 characters. A six-hex-digit slice of a new GUID keeps two downloads
                // of the same title from overwriting each other. For example, "A/B: C" becomes "AB
                // C", giving yt_AB C_1a2b3c.m4a.
                var cleanTitle = string.Concat(title.Split(Path.GetInvalidFileNameChars())).Trim();
                if (cleanTitle.Length > 40)
                    cleanTitle = cleanTitle.Substring(0, 40).Trim();

                var guid = Guid.NewGuid().ToString("N").Substring(0, 6);
                var fileName = $"yt_{cleanTitle}_{guid}{ext}";
                targetFilePath = Path.Combine(outputDirectory, fileName);

                // Progress is handed straight to the library, which reports fractions of the
                // stream.
                await _youtube.Videos.Streams.DownloadAsync(
                    streamInfo,
                    targetFilePath,
                    progress);

                return new DownloadedAudioResult
                {
                    FilePath = targetFilePath,
                    Title = title
                };
            }

            // Only the ending of the path picks the extension. Any other or missing ending falls
            // back to .mp3, whatever the actual content.
            var fileExtension = ".mp3";
            var path = uri.AbsolutePath.ToLowerInvariant();
            if (path.EndsWith(".wav")) fileExtension = ".wav";
            else if (path.EndsWith(".ogg")) fileExtension = ".ogg";
            else if (path.EndsWith(".flac")) fileExtension = ".flac";
            else if (path.EndsWith(".m4a")) fileExtension = ".m4a";

            var safeGuid = Guid.NewGuid().ToString("N").Substring(0, 6);
            // A local timestamp to the second plus the GUID slice keeps two downloads started in
            // the same second apart.
            var defaultName = $"download_{DateTime.Now:yyyyMMdd_HHmmss}_{safeGuid}{fileExtension}";
            targetFilePath = Path.Combine(outputDirectory, defaultName);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in 8 KB
            // chunks rather than buffered whole. A non-success status throws before the file is
            // created.
            using var response = await HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength;
            await using var contentStream = await response.Content.ReadAsStreamAsync();
            await using var fileStream = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            long totalRead = 0;
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalRead += bytesRead;

                // Progress is reported only when the server sends a positive Content-Length. For
                // example, 4,096 of 8,192 bytes reports 0.5. Without that header the caller gets
                // no updates.
                if (totalBytes.HasValue && totalBytes.Value > 0)
                    progress?.Report((double)totalRead / totalBytes.Value);
            }

            return new DownloadedAudioResult
            {
                FilePath = targetFilePath,
                Title = Path.GetFileNameWithoutExtension(targetFilePath)
            };
        }

        /// <summary>
        /// Splits overall progress into fixed stages: 0.05 after the metadata, 0.15 after the
        /// match, then the stream download scaled into the remaining 0.85.
        /// </summary>
        private async Task<DownloadedAudioResult> DownloadSpotifyTrackAsync(
            string spotifyUrl,
            string outputDirectory,
            IProgress<double>? progress)
        {
            var spotifyTrack = await _spotify.GetTrackMetadataAsync(spotifyUrl);
            progress?.Report(0.05);

            var bestMatch = await FindBestYoutubeMatchAsync(spotifyTrack);
            progress?.Report(0.15);

            var streamManifest = await _youtube.Videos.Streams.GetManifestAsync(bestMatch.Id);
            var streamInfos = streamManifest.GetAudioOnlyStreams().ToList();

            var streamInfo =
                streamInfos
                    .Where(s => s.Container == Container.Mp4)
                    .GetWithHighestBitrate()
                ?? streamInfos.GetWithHighestBitrate();

            if (streamInfo is null)
                throw new InvalidOperationException($"Tidak ditemukan audio stream YouTube untuk lagu: {spotifyTrack.Artist} - {spotifyTrack.Title}");

            var ext = streamInfo.Container == Container.Mp4 ? ".m4a" : $".{streamInfo.Container.Name}";

            var displayTitle = $"{spotifyTrack.Artist} - {spotifyTrack.Title}";
            var cleanTitle = string.Concat(displayTitle.Split(Path.GetInvalidFileNameChars())).Trim();
            // The artist-title name allows 50 characters, ten more than the plain YouTube path.
            if (cleanTitle.Length > 50)
                cleanTitle = cleanTitle.Substring(0, 50).Trim();

            var guid = Guid.NewGuid().ToString("N").Substring(0, 6);
            var fileName = $"sp_{cleanTitle}_{guid}{ext}";
            var targetFilePath = Path.Combine(outputDirectory, fileName);

            // A library fraction of 0.5 maps to 0.15 + 0.425 = 0.575, and 1.0 maps to 1.0. When
            // the caller passes no progress, no wrapper is created.
            var internalProgress = progress == null ? null : new Progress<double>(p =>
            {
                progress.Report(0.15 + (p * 0.85));
            });

            await _youtube.Videos.Streams.DownloadAsync(
                streamInfo,
                targetFilePath,
                internalProgress);

            return new DownloadedAudioResult
            {
                FilePath = targetFilePath,
                Title = displayTitle
            };
        }

        /// <summary>
        /// Takes at most six results for title, artist and "audio". Only when that search yields
        /// nothing is the query retried without "audio", and the method throws if both come back
        /// empty.
        /// </summary>
        private async Task<Video> FindBestYoutubeMatchAsync(SpotifyTrackMetadata track)
        {
            string query = $"{track.Title} {track.Artist} audio";

            var candidates = new List<YoutubeExplode.Search.VideoSearchResult>();
            await foreach (var result in _youtube.Search.GetVideosAsync(query))
            {
                candidates.Add(result);
                if (candidates.Count >= 6) break;
            }

            if (candidates.Count == 0)
            {
                await foreach (var result in _youtube.Search.GetVideosAsync(track.Title + " " + track.Artist))
                {
                    candidates.Add(result);
                    if (candidates.Count >= 6) break;
                }
            }

            if (candidates.Count == 0)
                throw new InvalidOperationException($"Lagu '{track.Artist} - {track.Title}' tidak ditemukan di YouTube.");

            // OrderBy is stable, so candidates with equal penalties keep their search order and
            // the earlier result wins. The winner is fetched again as a full Video for the stream
            // lookup.
            var bestCandidate = candidates
                .OrderBy(c => CalculateMatchPenalty(c, track))
                .First();

            return await _youtube.Videos.GetAsync(bestCandidate.Id);
        }

        /// <summary>
        /// Lower is better. Duration counts only for tracks longer than 5 seconds and candidates
        /// with a known duration. A gap over 3 s costs 2.5 per second, and a gap over 45 s adds a
        /// further 600. For example, a 200 s track against a 210 s video costs 25, and against a
        /// 260 s video it costs 150 + 600 = 750.
        /// </summary>
        private static double CalculateMatchPenalty(YoutubeExplode.Search.VideoSearchResult candidate, SpotifyTrackMetadata track)
        {
            double penalty = 0;

            if (track.Duration.TotalSeconds > 5)
            {
                if (candidate.Duration.HasValue)
                {
                    double diff = Math.Abs(candidate.Duration.Value.TotalSeconds - track.Duration.TotalSeconds);
                    if (diff > 3)
                    {
                        penalty += diff * 2.5;
                    }
                    if (diff > 45)
                    {
                        penalty += 600;
                    }
                }
            }

            string candTitle = candidate.Title.ToLowerInvariant();
            string candAuthor = candidate.Author.ChannelTitle.ToLowerInvariant();
            string spotArtist = track.Artist.ToLowerInvariant();

            // The channel bonus and the title bonus each apply at most once. The artist test is a
            // plain substring check on lowercased names.
            if (candAuthor.Contains("topic") || candAuthor.Contains("vevo") || candAuthor.Contains(spotArtist))
            {
                penalty -= 30;
            }

            if (candTitle.Contains("official audio") || candTitle.Contains("audio"))
            {
                penalty -= 20;
            }

            // Variant words add 150 unless the source title itself contains "remix", so a remix
            // request is not pushed away from remix uploads. Because "8d audio" also contains
            // "audio", such a title also gets the -20 bonus, netting +130.
            if (!track.Title.Contains("remix", StringComparison.OrdinalIgnoreCase) &&
                (candTitle.Contains("remix") || candTitle.Contains("cover") || 
                 candTitle.Contains("live") || candTitle.Contains("slowed") || 
                 candTitle.Contains("8d audio") || candTitle.Contains("speed up") || candTitle.Contains("sped up")))
            {
                penalty += 150;
            }

            return penalty;
        }
    }
}
