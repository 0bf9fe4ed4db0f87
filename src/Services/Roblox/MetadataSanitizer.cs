/*
 * Turns a raw track title into a short upload name and builds a length-capped description.
 * SanitizeRobloxName trims the title, drops a short trailing extension, replaces disallowed
 * characters with spaces, collapses whitespace, falls back to a default when nothing remains, and
 * truncates to 50 characters. SanitizeDescription wraps the title and preset text in a fixed
 * sentence capped at 500 characters. Both methods keep no state and share only the precompiled
 * regexes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SelreVia.Services.Roblox
{
    /// <summary>
    /// Enforces Roblox Open Cloud standard upload naming and descriptions.
    /// Filters characters, strips extensions, and enforces length boundaries.
    /// </summary>
    public static class MetadataSanitizer
    {
        private static readonly Regex DisallowedCharsRegex = new Regex(@"[^\w\s\-\(\)\.]", RegexOptions.Compiled);
        private static readonly Regex MultiSpaceRegex = new Regex(@"\s+", RegexOptions.Compiled);

        public static string SanitizeRobloxName(string rawTitle)
        {
            if (string.IsNullOrWhiteSpace(rawTitle)) return "SelreVia Track";

            string cleaned = rawTitle.Trim();

            // Strip File Extension if one was appended
            if (cleaned.Contains('.'))
            {
                int lastDot = cleaned.LastIndexOf('.');
                // Example: "song.mp3" has lastDot 4 and length 8, so 8 - 4 = 4 ≤ 5 and it becomes
                // "song". A leading dot at index 0 is kept, but a short tail such as "v1.2" also
                // shrinks to "v1".
                if (lastDot > 0 && (cleaned.Length - lastDot) <= 5)
                {
                    cleaned = cleaned.Substring(0, lastDot);
                }
            }

            // Replace unsupported unicode and characters with standard spaces
            cleaned = DisallowedCharsRegex.Replace(cleaned, " ");
            cleaned = MultiSpaceRegex.Replace(cleaned, " ").Trim();

            if (string.IsNullOrWhiteSpace(cleaned))
            {
                cleaned = "Audio Track";
            }

            // Truncate to hard limit of 50 characters
            if (cleaned.Length > 50)
            {
                // The second Trim removes a space left at the cut point, so the result may be
                // shorter than 50.
                cleaned = cleaned.Substring(0, 50).Trim();
            }

            return cleaned;
        }

        public static string SanitizeDescription(string originalTitle, string presetInfo)
        {
            string desc = $"{originalTitle} — Processed via SelreVia Workstation ({presetInfo}).";
            if (desc.Length > 500)
            {
                desc = desc.Substring(0, 500).Trim();
            }
            return desc;
        }
    }
}
