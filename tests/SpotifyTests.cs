/*
 * Exercises UrlDownloaderService's Spotify playlist and album parsing against the server at
 * SELREVIA_SPOTIFY_URL, and PlaylistImportViewModel, which loads the tracks and sends the selected
 * ones to the batch import. The tests cover parsed titles, authors, durations and track URLs, and
 * which links count as playlists. They also cover the refusal to download a whole collection, an
 * unknown ID, and the licence refusal when importing.
 */
using SelreVia.Services.Download;
using SelreVia.ViewModels;
using Xunit;

namespace SelreVia.Tests;

public class SpotifyTests
{
    /// <summary>
    /// The trailing query is kept to show that the link still resolves with it attached.
    /// </summary>
    private const string PlaylistUrl = "https://open.spotify.com/playlist/37i9dQZF1DXcBWIGoYBM5M?si=abc";

    [Fact]
    public async Task SpotifyPlaylistBecomesNumberedSelectedTracks()
    {
        var playlist = await new UrlDownloaderService().FetchPlaylistAsync(PlaylistUrl);

        Assert.Equal("Roblox Speed Mix", playlist.Title);
        Assert.Equal("Selre Curator", playlist.Author);
        // Tracks are numbered from 1, and each starts selected and Pending.
        Assert.Equal(new[] { 1, 2 }, playlist.Tracks.Select(t => t.Index));
        Assert.All(playlist.Tracks, t => Assert.True(t.IsSelected && t.Status == "Pending"));
        var second = playlist.Tracks[1];
        Assert.Equal("Paper Skies", second.Title);
        Assert.Equal("Aster, Ren", second.Author);
        // 185500 milliseconds is 3 minutes 5.5 seconds.
        Assert.Equal(TimeSpan.FromMilliseconds(185500), second.Duration);
        Assert.Equal("https://open.spotify.com/track/7ouMYWpwJ422jRcDASZB7P", second.Url);

        // An album link with a region segment in its path still resolves.
        var album = await new UrlDownloaderService().FetchPlaylistAsync("https://open.spotify.com/intl-id/album/1DFixLWuPkv3KT3TnV35m3");
        Assert.Equal("Luma", album.Author);
        Assert.Equal("Coastline", album.Tracks[0].Title);
    }

    [Fact]
    public void PlaylistLinksAreRecognised()
    {
        var downloader = new UrlDownloaderService();
        // A list parameter counts only on a YouTube host. Spotify playlists and albums count,
        // single tracks do not, and a Spotify path on another host does not.
        Assert.True(downloader.IsPlaylistUrl("https://www.youtube.com/playlist?list=PL123"));
        Assert.True(downloader.IsPlaylistUrl(PlaylistUrl));
        Assert.True(downloader.IsPlaylistUrl("https://open.spotify.com/album/1DFixLWuPkv3KT3TnV35m3"));
        Assert.False(downloader.IsPlaylistUrl("https://open.spotify.com/track/7ouMYWpwJ422jRcDASZB7P"));
        Assert.False(downloader.IsPlaylistUrl("https://example.com/song.mp3?list=1"));
        Assert.False(downloader.IsPlaylistUrl("https://evil.example/open.spotify.com/playlist/1"));
    }

    [Fact]
    public async Task SpotifyCollectionsAreNotDownloadedAndUnknownIdsFail()
    {
        var downloader = new UrlDownloaderService();
        // Downloading a Spotify collection directly is refused, and the message points to the
        // Playlist Importer.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            downloader.DownloadAudioAsync(PlaylistUrl, Path.Combine(TestEnvironment.TempRoot, "dl")));
        Assert.Contains("Playlist Importer", refused.Message);

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            downloader.FetchPlaylistAsync("https://open.spotify.com/playlist/doesNotExist"));
        // The error for an unknown ID names that ID.
        Assert.Contains("doesNotExist", unknown.Message);
    }

    [Fact]
    public async Task PlaylistImporterLoadsTracksAndImportsThroughTheBatchPipeline()
    {
        var viewModel = new PlaylistImportViewModel(PlaylistUrl);

        await viewModel.LoadPlaylistAsync();
        Assert.Equal("Roblox Speed Mix", viewModel.PlaylistTitle);
        Assert.Equal(2, viewModel.Tracks.Count);

        // Only the second track stays selected. The licence is inactive, so the import stops with
        // the licence prompt.
        viewModel.Tracks[0].IsSelected = false;
        bool licencePrompted = false;
        viewModel.RequestOpenLicenseDialog += () => licencePrompted = true;
        await viewModel.ImportSelectedAsync();
        Assert.StartsWith("Lisensi belum aktif", viewModel.StatusMessage);
        Assert.True(licencePrompted);

        // A failed load is reported in StatusMessage and leaves Tracks empty instead of throwing.
        var failing = new PlaylistImportViewModel("https://open.spotify.com/playlist/doesNotExist");
        await failing.LoadPlaylistAsync();
        Assert.StartsWith("Gagal memuat playlist", failing.StatusMessage);
        Assert.Empty(failing.Tracks);
    }
}
