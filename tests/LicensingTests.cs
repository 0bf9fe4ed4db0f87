/*
 * Runs LicenseService against the server at SELREVIA_LICENSE_URL, whose trial, token and refresh
 * requests are all refused. It checks that the licence stays inactive and still carries this
 * machine's HWID. Other tests cover a missing server address, the HWID format and the order
 * template, and a batch import with uploads that stops at the quota refusal before anything is
 * downloaded.
 */
using SelreVia.Services.Licensing;
using SelreVia.ViewModels;
using Xunit;

namespace SelreVia.Tests;

public class LicensingTests
{
    /// <summary>
    /// Prefix expected at the start of each refused server message.
    /// </summary>
    private const string StandInRefusal = "Server lisensi stand-in menolak permintaan";

    [Fact]
    public async Task ServerActionsAreRefusedAndTheLicenceStaysInactive()
    {
        var service = LicenseService.Instance;

        var (trialOk, trialMessage) = await service.ClaimTrialAsync();
        var (tokenOk, tokenMessage) = await service.ActivateTokenAsync("ABCD-1234-EFGH-5678");
        var (refreshOk, refreshMessage) = await service.RefreshFromServerAsync();

        // None of the three server actions may succeed.
        Assert.False(trialOk || tokenOk || refreshOk);
        Assert.All(new[] { trialMessage, tokenMessage, refreshMessage }, m => Assert.StartsWith(StandInRefusal, m));
        Assert.False(service.CurrentLicense.IsActive);
        // Even when inactive, the licence is tied to this machine's HWID.
        Assert.Equal(HwidService.GetHwid(), service.CurrentLicense.Hwid);
        Assert.Equal("BELUM AKTIF", service.CurrentLicense.HeaderBadgeText);

        // A blank token is rejected with its own message.
        var (blankOk, blankMessage) = await service.ActivateTokenAsync("   ");
        Assert.False(blankOk);
        Assert.Equal("Token lisensi tidak boleh kosong.", blankMessage);

        // With no active licence, the quota check fails and asks for the licence prompt.
        var (hasQuota, quotaMessage, isPromptRequired) = await service.EnsureAndConsumeSongQuotaAsync(1);
        Assert.False(hasQuota);
        Assert.True(isPromptRequired);
        Assert.Contains("Lisensi belum aktif", quotaMessage);
    }

    [Fact]
    public async Task WithoutAServerAddressNothingIsSent()
    {
        // The variable is saved and restored in finally because every test shares the process
        // environment. TestEnvironment disables parallel tests, so no other test sees it cleared.
        string? url = Environment.GetEnvironmentVariable("SELREVIA_LICENSE_URL");
        Environment.SetEnvironmentVariable("SELREVIA_LICENSE_URL", null);
        try
        {
            var (ok, message) = await LicenseService.Instance.ClaimTrialAsync();
            Assert.False(ok);
            Assert.Equal("Server lisensi belum dikonfigurasi.", message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELREVIA_LICENSE_URL", url);
        }
    }

    [Fact]
    public void OrderTemplateNamesThePackageAndTheHwid()
    {
        string hwid = HwidService.GetHwid();
        // The HWID must be the same on every call and have five groups of four uppercase hex
        // digits.
        Assert.Equal(hwid, HwidService.GetHwid());
        Assert.Matches("^([0-9A-F]{4}-){4}[0-9A-F]{4}$", hwid);

        string template = LicenseConfig.BuildDiscordOrderTemplate(hwid, "Pro Pack - 100 Lagu");
        Assert.Contains("Paket: Pro Pack - 100 Lagu", template);
        Assert.Contains("HWID: " + hwid, template);
    }

    [Fact]
    public async Task BatchImportWithUploadsStopsAtTheQuotaRefusal()
    {
        string root = TestEnvironment.FreshWorkspace();
        // The link is never fetched: the quota refusal comes first, which the empty downloads
        // folder and the still Pending item confirm.
        var batch = new BatchUrlImportViewModel { RawUrlsInput = "http://127.0.0.1:9/song.wav" };
        bool licencePrompted = false;
        batch.RequestOpenLicenseDialog += () => licencePrompted = true;

        await batch.ExecuteBatchImportAsync();

        Assert.StartsWith("Lisensi belum aktif", batch.OverallStatus);
        Assert.True(licencePrompted);
        Assert.Equal("Pending", batch.Items[0].Status);
        Assert.Empty(Directory.GetFiles(Path.Combine(root, "downloads")));
    }
}
