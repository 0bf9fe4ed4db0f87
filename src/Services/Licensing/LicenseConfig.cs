/*
 * Where licences are ordered and checked: the admin's Discord profile, the order message the user
 * copies there, and the licence server's address, read from SELREVIA_LICENSE_URL. With no address
 * set, LicenseService sends nothing and refuses every server action.
 */
using System;

namespace SelreVia.Services.Licensing
{
    public static class LicenseConfig
    {
        public const string DiscordProfileUrl = "https://discord.com/users/000000000000000000";

        public static string? ServerUrl => Environment.GetEnvironmentVariable("SELREVIA_LICENSE_URL");

        public static string BuildDiscordOrderTemplate(string hwid, string package)
        {
            return "Halo Admin, saya ingin membeli lisensi SelreVia." + Environment.NewLine +
                   $"Paket: {package}" + Environment.NewLine +
                   $"HWID: {hwid}" + Environment.NewLine +
                   "Mohon kirimkan Token Lisensi untuk HWID di atas. Terima kasih!";
        }
    }
}
