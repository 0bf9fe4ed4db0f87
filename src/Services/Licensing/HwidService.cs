/*
 * Gives this machine and user a stable identifier for the licence: a SHA-256 hash of machine facts,
 * shown as five groups of four hex digits. The same facts give the same HWID on every call.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SelreVia.Services.Licensing
{
    public static class HwidService
    {
        public static string GetHwid()
        {
            string facts = string.Join("|",
                Environment.MachineName,
                Environment.UserName,
                Environment.ProcessorCount,
                RuntimeInformation.OSArchitecture,
                RuntimeInformation.OSDescription);
            string hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(facts)));
            return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
        }
    }
}
