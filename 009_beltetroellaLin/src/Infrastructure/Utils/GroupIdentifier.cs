/*
 * Puts the machine in a stable group from 0 to 9 by SHA-256 hashing its MachineGuid registry
 * value; the first result is cached and reused by later calls.
 */
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace beltetro.ellaLin.Infrastructure.Utils
{
    public static class GroupIdentifier
    {
        private static int? s_group;

        public static int GetGroup()
        {
            if (s_group.HasValue)
                return s_group.Value;

            int size = 10;

            string path = @"SOFTWARE\Microsoft\Cryptography";
            string key = "MachineGuid";

            string value = GetRegistryValue(RegistryHive.LocalMachine, path, key);

            return (s_group = GetHashValue(value, size)).Value;
        }

        private static int GetHashValue(string input, int size)
        {
            using var sha256 = SHA256.Create();
            // A missing key or value is hashed as the empty string, so every such machine lands in
            // the same group.
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
            // The remainder keeps the sign of the first four hash bytes read as an int, so it lies
            // in -9..9 and Math.Abs maps it to 0..9, e.g. -123 % 10 = -3 becomes 3; Abs cannot
            // overflow here.
            return Math.Abs(BitConverter.ToInt32(hashBytes, 0) % size);
        }

        private static string GetRegistryValue(RegistryHive hive, string path, string key)
        {
            string value = null;

            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var subkey = baseKey.OpenSubKey(path))
            {
                if (subkey != null)
                    value = subkey.GetValue(key)?.ToString();
            }

            return value;
        }
    }
}
