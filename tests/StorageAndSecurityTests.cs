/*
 * Covers MetadataSanitizer, EncryptionService and DatabaseService's accounts, history, settings
 * and workspace moves. Database tests start from FreshWorkspace. One test opens the SQLite file
 * directly to check that the stored session cookie differs from the plain value. The workspace
 * test checks that a switch copies files and settings and writes workspace_path.txt with one event
 * of each kind, and that a reset returns to the default root and removes that file.
 */
using Microsoft.Data.Sqlite;
using SelreVia.Models;
using SelreVia.Services.Roblox;
using SelreVia.Services.Security;
using SelreVia.Services.Storage;
using Xunit;

namespace SelreVia.Tests;

public class StorageAndSecurityTests
{
    [Fact]
    public void SanitizerCleansNamesAndCapsDescriptions()
    {
        // The star and the .mp3 extension are removed and the ends trimmed. Blank input becomes
        // "SelreVia Track", a name left empty after cleaning becomes "Audio Track", and names are
        // cut to 50 characters.
        Assert.Equal("My Song feat. X", MetadataSanitizer.SanitizeRobloxName("  My Song★ feat. X.mp3 "));
        Assert.Equal("SelreVia Track", MetadataSanitizer.SanitizeRobloxName("   "));
        Assert.Equal("Audio Track", MetadataSanitizer.SanitizeRobloxName("★★★"));
        Assert.Equal(50, MetadataSanitizer.SanitizeRobloxName(new string('a', 80)).Length);
        // Descriptions follow this fixed pattern and are cut to 500 characters.
        Assert.Equal("Song — Processed via SelreVia Workstation (2.3x).", MetadataSanitizer.SanitizeDescription("Song", "2.3x"));
        Assert.Equal(500, MetadataSanitizer.SanitizeDescription(new string('b', 600), "x").Length);
    }

    [Fact]
    public void EncryptionRoundTripsAndBadTextDecryptsEmpty()
    {
        string cipher = EncryptionService.Encrypt("my-api-key");
        Assert.NotEqual("my-api-key", cipher);
        Assert.Equal("my-api-key", EncryptionService.Decrypt(cipher));
        // Whitespace plaintext encrypts to empty, and text that is not valid ciphertext decrypts
        // to empty instead of throwing.
        Assert.Equal(string.Empty, EncryptionService.Encrypt("  "));
        Assert.Equal(string.Empty, EncryptionService.Decrypt("not base64!"));
    }

    [Fact]
    public async Task AccountsHistoryAndSettingsRoundTrip()
    {
        TestEnvironment.FreshWorkspace();
        var db = DatabaseService.Instance;

        // The first account gets an earlier CreatedAt, and the list is expected to return Two
        // before One.
        var first = new RobloxAccount { Name = "One", EncryptedApiKey = "k1", CreatorId = "1", CreatedAt = DateTime.UtcNow.AddMinutes(-1) };
        var second = new RobloxAccount { Name = "Two", EncryptedApiKey = "k2", CreatorId = "2", CommunityId = "9", IsActive = true, RoblosecurityCookie = "session-cookie" };
        await db.SaveAccountAsync(first);
        await db.SaveAccountAsync(second);
        var accounts = await db.GetAccountsAsync();
        Assert.Equal(new[] { "Two", "One" }, accounts.Select(a => a.Name));
        Assert.Equal("9", accounts[0].CommunityId);
        // LastUsed stays null for an account that was never used.
        Assert.Null(accounts[1].LastUsed);
        Assert.Equal("session-cookie", accounts[0].RoblosecurityCookie);
        // Reads the raw column: the stored cookie must not contain the plain value, even though
        // GetAccountsAsync returned it intact.
        using (var conn = new SqliteConnection($"Data Source={Path.Combine(db.WorkspaceRoot, "database", "selrevia.sqlite")}"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT roblosecurity_cookie FROM accounts WHERE id = $id";
            cmd.Parameters.AddWithValue("$id", second.Id);
            Assert.DoesNotContain("session-cookie", (string)cmd.ExecuteScalar()!);
        }

        // Activating one account clears the flag on the other.
        await db.SetActiveAccountAsync(first.Id);
        accounts = await db.GetAccountsAsync();
        Assert.True(accounts.Single(a => a.Id == first.Id).IsActive);
        Assert.False(accounts.Single(a => a.Id == second.Id).IsActive);
        await db.DeleteAccountAsync(second.Id);
        Assert.Single(await db.GetAccountsAsync());

        int historyEvents = 0;
        // Each history save and each status update raises HistoryChanged, so two events are
        // expected here.
        db.HistoryChanged += () => historyEvents++;
        await db.SaveHistoryAsync(new HistoryRecord { SongName = "Song", RobloxAssetId = "77", Speed = 2.3, Status = JobStatus.Pending, VersionNumber = 1 });
        // The row is found by its Roblox asset ID, and the rejection reason is stored with the new
        // status.
        await db.UpdateHistoryStatusByAssetIdAsync("77", JobStatus.Rejected, "moderated");
        var history = Assert.Single(await db.GetHistoryAsync());
        Assert.Equal(JobStatus.Rejected, history.Status);
        Assert.Equal("moderated", history.RejectionReason);
        Assert.Equal(2.3, history.Speed);
        Assert.Equal(2, historyEvents);

        Assert.Null(await db.GetSettingAsync("theme"));
        await db.SetSettingAsync("theme", "dark");
        // A second set on the same key overwrites the value instead of adding another.
        await db.SetSettingAsync("theme", "light");
        Assert.Equal("light", await db.GetSettingAsync("theme"));
    }

    [Fact]
    public async Task SwitchingTheWorkspaceCopiesDataAndResetGoesBackToTheDefault()
    {
        string oldRoot = TestEnvironment.FreshWorkspace();
        var db = DatabaseService.Instance;
        await db.SetSettingAsync("kept", "yes");
        // The file in exports shows whether workspace files are copied.
        File.WriteAllText(Path.Combine(oldRoot, "exports", "song.wav"), "data");

        int historyEvents = 0, workspaceEvents = 0;
        db.HistoryChanged += () => historyEvents++;
        db.WorkspaceChanged += () => workspaceEvents++;
        string newRoot = Path.Combine(TestEnvironment.TempRoot, "switched-" + Guid.NewGuid().ToString("N"));
        // true asks for the existing data to be copied to the new root.
        db.SwitchWorkspaceRoot(newRoot, true);

        Assert.Equal(newRoot, db.WorkspaceRoot);
        Assert.True(File.Exists(Path.Combine(newRoot, "exports", "song.wav")));
        Assert.Equal("yes", await db.GetSettingAsync("kept"));
        // The config lives under LocalApplicationData, which TestEnvironment points into the
        // temporary folder.
        string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelreVia", "workspace_path.txt");
        Assert.Equal(newRoot, File.ReadAllText(configPath));
        // Exactly one history event and one workspace event are expected from the switch.
        Assert.Equal((1, 1), (historyEvents, workspaceEvents));

        // The reset returns to the default root and deletes the saved path file.
        db.ResetWorkspaceRoot(false);
        Assert.Equal(DatabaseService.GetDefaultWorkspaceRoot(), db.WorkspaceRoot);
        Assert.False(File.Exists(configPath));
        // A blank path is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => db.SwitchWorkspaceRoot(" ", false));
    }
}
