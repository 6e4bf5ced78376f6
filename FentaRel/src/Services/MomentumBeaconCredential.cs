/*
 * Loads a stored credential string from a text file in a fixed subfolder. It tries the per-user
 * application data folder first, then the machine-wide one, and returns the first value that
 * decodes, or null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FentaRel.Services
{
    internal static class MomentumBeaconCredential
    {
        public static string Read()
        {
            foreach (var root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData })
            {
                try
                {
                    var path = Path.Combine(Environment.GetFolderPath(root), "Momentum", "tenant-api-key.txt");
                    if (!File.Exists(path)) continue;
                    // A file that is missing, cannot be read or decodes to nothing moves the
                    // search on to the next folder.
                    var value = Decode(File.ReadAllText(path), bytes => ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
                    if (!string.IsNullOrEmpty(value)) return value;
                }
                catch { }
            }
            return null;
        }

        internal static string Decode(string value, Func<byte[], byte[]> unprotect)
        {
            value = value?.Trim();
            if (string.IsNullOrEmpty(value)) return null;
            // After the 7-character prefix, the rest is base64 that is unprotected through the
            // delegate; any failure returns null.
            if (value.StartsWith("DPAPI1:", StringComparison.Ordinal))
            {
                try { value = Encoding.UTF8.GetString(unprotect(Convert.FromBase64String(value.Substring(7)))).Trim(); }
                catch { return null; }
            }
            // The value is returned trimmed. A blank value, one that still starts with the prefix
            // stem, or one that spans more than one line is rejected.
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith("DPAPI", StringComparison.Ordinal) || value.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                return null;
            return value;
        }
    }
}
