/*
 * Holds this machine's licence and asks the licence server about it. Trial claims, token
 * activation, status refreshes and song-quota use are each one POST of this machine's HWID (and
 * the token, where there is one) to the server, whose JSON answer decides the outcome and updates
 * CurrentLicense. The state, token included, is kept in the settings table so a restart keeps it,
 * and RefreshFromServerAsync checks it again. Without a configured server every action is refused
 * and nothing is sent.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using SelreVia.Models;
using SelreVia.Services.Storage;

namespace SelreVia.Services.Licensing
{
    public class LicenseService
    {
        private static LicenseService? _instance;
        public static LicenseService Instance => _instance ??= new LicenseService();

        private const string StateSettingKey = "license_state";

        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        public LicenseInfo CurrentLicense { get; private set; } = new LicenseInfo();

        private LicenseService()
        {
            try
            {
                // Microsoft.Data.Sqlite completes these calls synchronously, so waiting here
                // cannot deadlock the UI thread.
                string? saved = DatabaseService.Instance.GetSettingAsync(StateSettingKey).GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(saved))
                {
                    CurrentLicense = JsonSerializer.Deserialize<LicenseInfo>(saved) ?? CurrentLicense;
                }
            }
            catch { }
            CurrentLicense.Hwid = HwidService.GetHwid();
        }

        public Task<(bool success, string message)> ClaimTrialAsync()
        {
            return SendAsync("trial", CurrentLicense.Token, 0, deactivateOnRefusal: false);
        }

        public async Task<(bool success, string message)> ActivateTokenAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return (false, "Token lisensi tidak boleh kosong.");
            }
            return await SendAsync("activate", token.Trim(), 0, deactivateOnRefusal: false);
        }

        public Task<(bool success, string message)> RefreshFromServerAsync()
        {
            return SendAsync("status", CurrentLicense.Token, 0, deactivateOnRefusal: true);
        }

        /// <summary>
        /// Refuses with isPromptRequired when no licence is active or fewer than count songs
        /// remain; otherwise the server consumes count songs and its answer sets RemainingSongs.
        /// Lifetime skips the local count, but the server is still asked.
        /// </summary>
        public async Task<(bool hasQuota, string message, bool isPromptRequired)> EnsureAndConsumeSongQuotaAsync(int count)
        {
            if (!CurrentLicense.IsActive)
            {
                return (false, "Lisensi belum aktif. Klaim Trial Gratis atau aktivasi Token Lisensi terlebih dahulu.", true);
            }
            if (CurrentLicense.Tier != LicenseTier.Lifetime && CurrentLicense.RemainingSongs < count)
            {
                return (false, $"Kuota lagu tidak cukup: tersisa {CurrentLicense.RemainingSongs}, dibutuhkan {count}.", true);
            }

            var (success, message) = await SendAsync("consume", CurrentLicense.Token, count, deactivateOnRefusal: false);
            return (success, message, false);
        }

        /// <summary>
        /// Posts {hwid, token, count} to {server}/license/{action}. A success answer replaces the
        /// tier, quota and token; a refusal keeps them, except that a refused status check turns
        /// the licence inactive.
        /// </summary>
        private async Task<(bool success, string message)> SendAsync(string action, string token, int count, bool deactivateOnRefusal)
        {
            string? serverUrl = LicenseConfig.ServerUrl;
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                return (false, "Server lisensi belum dikonfigurasi.");
            }

            bool success;
            string message;
            try
            {
                var payload = new { hwid = CurrentLicense.Hwid, token, count };
                using var res = await HttpClient.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/license/" + action, payload);
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                var root = doc.RootElement;

                success = res.IsSuccessStatusCode && root.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True;
                message = root.TryGetProperty("message", out var msg) ? (msg.GetString() ?? "") : $"Server lisensi HTTP {(int)res.StatusCode}";

                if (success)
                {
                    CurrentLicense.IsActive = true;
                    if (root.TryGetProperty("tier", out var tier) && Enum.TryParse(tier.GetString(), true, out LicenseTier parsedTier)) CurrentLicense.Tier = parsedTier;
                    if (root.TryGetProperty("maxSongs", out var max)) CurrentLicense.MaxSongs = max.GetInt32();
                    if (root.TryGetProperty("remainingSongs", out var remaining)) CurrentLicense.RemainingSongs = remaining.GetInt32();
                    CurrentLicense.Token = root.TryGetProperty("token", out var tok) ? (tok.GetString() ?? token) : token;
                }
                else if (deactivateOnRefusal)
                {
                    CurrentLicense.IsActive = false;
                }
            }
            catch (Exception ex)
            {
                return (false, "Server lisensi tidak dapat dihubungi: " + ex.Message);
            }

            CurrentLicense.Message = message;
            await DatabaseService.Instance.SetSettingAsync(StateSettingKey, JsonSerializer.Serialize(CurrentLicense));
            return (success, message);
        }
    }
}
