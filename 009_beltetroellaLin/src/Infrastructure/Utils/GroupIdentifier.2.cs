/*
 * Derives a stable bucket number from 0 to 9 for this machine by hashing the registry's
 * MachineGuid value with SHA-256 and reducing it modulo 10. The first GetGroup call computes the
 * number, and the process reuses it after that.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace beltetro.ellaLin.Infrastructure.Utils
{
    public static class GroupIdentifier
    {
        /// <summary>
        /// Null until the first GetGroup call, then holds the cached bucket.
        /// </summary>
        private static int? s_group;

        public static int GetGroup()
        {
            if (s_group.HasValue)
                return s_group.Value;

            int size            = 10;

            string path         = @"SOFTWARE\Microsoft\Cryptography";
            string key          = "MachineGuid";

            string value        = GetRegistryValue(RegistryHive.LocalMachine, path, key);
            return (int)(s_group = GetHashValue(value, size));
        }

        private static int GetHashValue(string input, int size)
        {
            using var sha256    = SHA256.Create();
            byte[] hash         = sha256.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));

            // The remainder x % 10 lies in -9..9, so Math.Abs cannot overflow; for example -1234
            // gives -4, then 4.
            int result          = Math.Abs(BitConverter.ToInt32(hash, 0) % size);
            return result;
        }

        private static string GetRegistryValue(RegistryHive hive, string path, string key)
        {
            string value        = null;

            using var baseKey   = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using var regKey    = baseKey.OpenSubKey(path);

            // A missing key yields null, which GetHashValue hashes as an empty string.
            if (regKey == null)
                return value;

            value               = regKey.GetValue(key)?.ToString();
            return value;
        }
    }
}
