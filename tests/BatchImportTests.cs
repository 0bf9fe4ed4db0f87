/*
 * Covers BatchUrlImportViewModel in two steps: turning pasted text into numbered Items, and
 * running ExecuteBatchImportAsync. The run downloads from an HttpListener on a free loopback port
 * that serves a test tone, and answers 404 for one path. The run test also checks that failing to
 * prepare the batch ends the run with IsProcessing false.
 */
using System.Net;
using SelreVia.ViewModels;
using Xunit;

namespace SelreVia.Tests;

public class BatchImportTests
{
    [Fact]
    public void PastedTextBecomesNumberedValidLinks()
    {
        var batch = new BatchUrlImportViewModel();
        // Of these seven lines, three become items. The invalid text, the repeat that differs only
        // in case, the ftp link and the blank line are dropped, and the spaces around the last
        // link are trimmed.
        batch.RawUrlsInput = string.Join("\n",
            "https://www.youtube.com/watch?v=abc",
            "not a link",
            "HTTPS://WWW.YOUTUBE.COM/watch?v=abc",
            "ftp://files.example/song.mp3",
            "",
            "https://open.spotify.com/track/7ouMYWpwJ422jRcDASZB7P",
            "  http://cdn.example/song.wav  ");

        Assert.Equal(new[] { 1, 2, 3 }, batch.Items.Select(i => i.Index));
        Assert.Equal(new[] { "YouTube", "Spotify", "Direct Audio" }, batch.Items.Select(i => i.SourceType));
        Assert.Equal("http://cdn.example/song.wav", batch.Items[2].RawUrl);
        Assert.All(batch.Items, i => Assert.True(i.IsSelected && i.Status == "Pending"));
        Assert.Equal("3 / 3 link terpilih", batch.SelectedCountSummary);

        // Clearing one item's selection updates the summary at once.
        batch.Items[0].IsSelected = false;
        Assert.Equal("2 / 3 link terpilih", batch.SelectedCountSummary);

        // Input of only whitespace clears the items and restores the prompt status.
        batch.RawUrlsInput = "   ";
        Assert.Empty(batch.Items);
        Assert.Equal("Masukkan atau paste daftar link audio (satu link per baris).", batch.OverallStatus);
    }

    [Fact]
    public async Task DirectLinksAreDownloadedAndProcessedAndA404FailsAlone()
    {
        string root = TestEnvironment.FreshWorkspace();
        // The tone is read once and served as the body for every path except /missing.wav.
        byte[] tone = File.ReadAllBytes(TestEnvironment.WriteTone(Path.Combine(TestEnvironment.TempRoot, "served.wav"), 1.5));
        int port = TestEnvironment.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // Serves one request at a time until the listener stops at the end of the test.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/missing.wav" ? 404 : 200;
                if (context.Response.StatusCode == 200) context.Response.OutputStream.Write(tone);
                context.Response.Close();
            }
        });

        // AutoEnqueueUpload is false, so processed files are not sent to upload. That avoids the
        // licence quota refusal, which the licensing test shows stops an upload batch before any
        // download.
        var batch = new BatchUrlImportViewModel(2.0, -2.0)
        {
            AutoEnqueueUpload = false,
            RawUrlsInput = $"http://127.0.0.1:{port}/a.wav\nhttp://127.0.0.1:{port}/missing.wav\nhttp://127.0.0.1:{port}/b.wav"
        };
        bool completed = false;
        batch.ImportCompleted += () => completed = true;

        await batch.ExecuteBatchImportAsync();

        // The 404 fails only its own item; the items on either side still finish.
        Assert.Equal(new[] { "Selesai", "Gagal", "Selesai" }, batch.Items.Select(i => i.Status));
        Assert.Contains("404", batch.Items[1].StatusMessage);
        Assert.All(new[] { batch.Items[0], batch.Items[2] }, item =>
        {
            // Processed files land in the workspace's exports folder.
            Assert.Equal(Path.Combine(root, "exports"), Path.GetDirectoryName(item.ProcessedFilePath));
            Assert.True(File.Exists(item.ProcessedFilePath));
        });
        // FirstDownloadedFilePath comes from the first item that succeeded.
        Assert.Equal(batch.Items[0].DownloadedFilePath, batch.FirstDownloadedFilePath);
        Assert.True(completed);
        Assert.Equal(1.0, batch.OverallProgress);
        Assert.StartsWith("Selesai! 2 link berhasil diproses, 1 gagal.", batch.OverallStatus);

        // A downloads folder that can't be made ends the run and releases the buttons.
        Directory.Delete(Path.Combine(root, "downloads"), true);
        // A plain file now takes the downloads folder's name, so the folder cannot be created on
        // the next run.
        File.WriteAllText(Path.Combine(root, "downloads"), "");
        await batch.ExecuteBatchImportAsync();
        Assert.False(batch.IsProcessing);
        Assert.StartsWith("Gagal menyiapkan batch", batch.OverallStatus);
    }
}
