/*
 * Reads track, playlist and album details from Spotify's public embed pages, which need no API
 * key. Each page carries its data as JSON in the __NEXT_DATA__ script: the entity's name, artists
 * and duration in milliseconds, and for a collection its track list with the same fields and each
 * track's id. Links are matched on host and path (open.spotify.com/track|playlist|album/{id},
 * with or without an /intl-xx/ segment). Pages are fetched from https://open.spotify.com, or from
 * SELREVIA_SPOTIFY_URL when that is set; SpotifyUrl always stays the public track link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SelreVia.Models;

namespace SelreVia.Services.Download
{
    /// <summary>
    /// A Spotify playlist or album with its tracks in page order.
    /// </summary>
    public class SpotifyCollectionMetadata
    {
        public string Title { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public List<SpotifyTrackMetadata> Tracks { get; set; } = new();
    }

    public class SpotifyMetadataService
    {
        private const string PublicBaseUrl = "https://open.spotify.com";

        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        private static readonly Regex NextDataRegex = new Regex(@"<script[^>]*id=""__NEXT_DATA__""[^>]*>(.*?)</script>", RegexOptions.Compiled | RegexOptions.Singleline);

        public bool IsSpotifyTrack(string url) => ParseLink(url).Kind == "track";

        public bool IsSpotifyPlaylistOrAlbum(string url) => ParseLink(url).Kind is "playlist" or "album";

        public async Task<SpotifyTrackMetadata> GetTrackMetadataAsync(string url)
        {
            var (kind, id) = ParseLink(url);
            if (kind != "track") throw new ArgumentException("Link bukan lagu Spotify yang valid.", nameof(url));

            using var doc = await FetchEntityAsync(kind, id);
            return ReadTrack(EntityOf(doc), id);
        }

        public async Task<SpotifyCollectionMetadata> GetPlaylistOrAlbumMetadataAsync(string url)
        {
            var (kind, id) = ParseLink(url);
            if (kind is not ("playlist" or "album")) throw new ArgumentException("Link bukan Playlist/Album Spotify yang valid.", nameof(url));

            using var doc = await FetchEntityAsync(kind, id);
            var entity = EntityOf(doc);
            var result = new SpotifyCollectionMetadata
            {
                Title = entity.TryGetProperty("name", out var name) ? (name.GetString() ?? "") : "",
                Author = entity.TryGetProperty("subtitle", out var subtitle) ? (subtitle.GetString() ?? "") : JoinArtists(entity)
            };
            if (entity.TryGetProperty("trackList", out var list))
            {
                foreach (var track in list.EnumerateArray())
                {
                    result.Tracks.Add(ReadTrack(track, track.GetProperty("id").GetString() ?? ""));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the link kind (track, playlist or album) and id, or empty strings when the link
        /// is not an open.spotify.com link of those kinds.
        /// </summary>
        private static (string Kind, string Id) ParseLink(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) ||
                !uri.Host.Equals("open.spotify.com", StringComparison.OrdinalIgnoreCase))
            {
                return ("", "");
            }

            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (segments.Count > 0 && segments[0].StartsWith("intl-", StringComparison.OrdinalIgnoreCase)) segments.RemoveAt(0);
            if (segments.Count < 2) return ("", "");

            string kind = segments[0].ToLowerInvariant();
            return kind is "track" or "playlist" or "album" ? (kind, segments[1]) : ("", "");
        }

        private static async Task<JsonDocument> FetchEntityAsync(string kind, string id)
        {
            string baseUrl = Environment.GetEnvironmentVariable("SELREVIA_SPOTIFY_URL") is { Length: > 0 } overrideUrl ? overrideUrl.TrimEnd('/') : PublicBaseUrl;
            using var res = await HttpClient.GetAsync($"{baseUrl}/embed/{kind}/{id}");
            if (!res.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"Data Spotify untuk {kind} '{id}' tidak ditemukan (HTTP {(int)res.StatusCode}).");
            }

            var match = NextDataRegex.Match(await res.Content.ReadAsStringAsync());
            if (!match.Success)
            {
                throw new InvalidOperationException($"Halaman Spotify untuk {kind} '{id}' tidak memuat data lagu.");
            }
            return JsonDocument.Parse(match.Groups[1].Value);
        }

        private static JsonElement EntityOf(JsonDocument doc)
        {
            return doc.RootElement.GetProperty("props").GetProperty("pageProps").GetProperty("state").GetProperty("data").GetProperty("entity");
        }

        private static SpotifyTrackMetadata ReadTrack(JsonElement track, string id)
        {
            return new SpotifyTrackMetadata
            {
                Title = track.TryGetProperty("name", out var name) ? (name.GetString() ?? "") : "",
                Artist = JoinArtists(track),
                Duration = TimeSpan.FromMilliseconds(track.TryGetProperty("duration", out var dur) ? dur.GetDouble() : 0),
                SpotifyId = id,
                SpotifyUrl = $"{PublicBaseUrl}/track/{id}"
            };
        }

        private static string JoinArtists(JsonElement entity)
        {
            if (!entity.TryGetProperty("artists", out var artists)) return "";
            return string.Join(", ", artists.EnumerateArray().Select(a => a.GetProperty("name").GetString()));
        }
    }
}
