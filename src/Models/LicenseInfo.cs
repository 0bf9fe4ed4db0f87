/*
 * The licence state LicenseService keeps for this machine: its tier, the song quota and the token,
 * plus the texts the licence dialog shows for them.
 */
namespace SelreVia.Models
{
    public enum LicenseTier
    {
        None,
        Trial,
        Starter,
        Regular,
        Pro,
        Lifetime
    }

    public class LicenseInfo
    {
        public string Hwid { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public LicenseTier Tier { get; set; } = LicenseTier.None;
        public int MaxSongs { get; set; }
        public int RemainingSongs { get; set; }
        public bool IsActive { get; set; }
        public string Message { get; set; } = string.Empty;

        public string TierDisplay => Tier switch
        {
            LicenseTier.Trial => "Trial (3 Lagu)",
            LicenseTier.Starter => "Starter Pack",
            LicenseTier.Regular => "Regular Pack",
            LicenseTier.Pro => "Pro Pack",
            LicenseTier.Lifetime => "Lifetime",
            _ => "Tanpa Lisensi"
        };

        public string HeaderBadgeText => IsActive ? TierDisplay.ToUpperInvariant() : "BELUM AKTIF";

        /// <summary>
        /// Shows only the first and last four characters, e.g. "ABCD••••WXYZ"; a short or blank
        /// token shows as "-".
        /// </summary>
        public string MaskedToken => Token.Length > 8 ? Token[..4] + "••••" + Token[^4..] : "-";
    }
}
