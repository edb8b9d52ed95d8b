/*
 * Derives a 20-character uppercase hexadecimal machine identifier by hashing a fixed prefix
 * together with two HKEY_LOCAL_MACHINE values through SHA-256. The result is cached in a static
 * field for the life of the process, and any failure caches "UNKNOWN" instead.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace XLRaterContracts.Licensing
{
    /// <summary>
    /// Stable, cross-user machine identifier based on HKLM registry values.
    /// Used by all three license paths: server validate, server activate, offline RSA cert.
    /// </summary>
    public static class MachineIdHelper
    {
        /// <summary>
        /// Null until the first call.
        /// </summary>
        private static string? _cached;

        public static string GetMachineId()
        {
            if (_cached != null) return _cached;

            try
            {
                string productId = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "ProductId", "") as string ?? "";

                string machineGuid = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", "") as string ?? "";

                // A missing registry value becomes an empty string and is still hashed.
                string raw = $"XLPP|{productId}|{machineGuid}";
                using var sha = SHA256.Create();
                // The 32-byte hash gives 64 hex digits once the dashes are removed, and only the
                // first 20 are kept.
                _cached = BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(raw))
                ).Replace("-", "").Substring(0, 20).ToUpperInvariant();
            }
            catch
            {
                _cached = "UNKNOWN";
            }

            return _cached;
        }

        /// <summary>
        /// Splits a 20-character id into four groups of five; shorter ids, such as "UNKNOWN", are
        /// returned unchanged.
        /// </summary>
        public static string GetMachineIdFormatted()
        {
            string id = GetMachineId();
            if (id.Length < 20) return id;
            // Format: XXXXX-XXXXX-XXXXX-XXXXX
            return $"{id.Substring(0, 5)}-{id.Substring(5, 5)}-{id.Substring(10, 5)}-{id.Substring(15, 5)}";
        }
    }
}
