using System;
using System.Security.Cryptography;
using System.Text;

namespace FentaRel.Services
{
    /// <summary>
    /// Revit filter/parameter names share Autodesk's prohibited character set
    /// (\ : { } [ ] | ; &lt; &gt; ? ` ~). Labels containing those characters (or control
    /// characters) are rewritten with '-', trimmed and capped in length, and a short hash
    /// of the original label is appended so distinct labels stay distinct. Labels that are
    /// already valid are returned unchanged.
    /// </summary>
    internal static class SleeveColorFilterNames
    {
        /// <summary>
        /// Characters Revit rejects in filter and parameter names. Each one becomes '-' rather than
        /// being removed, so the label's length and spacing are kept.
        /// </summary>
        private const string Prohibited = "\\:{}[]|;<>?`~";
        private const int MaxLabelLength = 180;

        public static string ForLabel(string label)
        {
            string original = label ?? "";
            var sb = new StringBuilder(original.Length);
            foreach (char c in original)
                sb.Append(char.IsControl(c) || Prohibited.IndexOf(c) >= 0 ? '-' : c);

            string sanitized = sb.ToString().Trim();
            if (sanitized.Length > MaxLabelLength)
                sanitized = sanitized.Substring(0, MaxLabelLength).TrimEnd();
            if (sanitized.Length == 0)
                sanitized = "FentaRel Sleeve";

            // Returns only when nothing was replaced, trimmed or cut. Any change appends the hash.
            if (string.Equals(sanitized, original, StringComparison.Ordinal))
                return sanitized;

            using (var sha = SHA256.Create())
            {
                // Hashes the original label rather than the sanitized one, so two labels that
                // sanitize alike still get different suffixes.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(original.ToUpperInvariant()));
                var suffix = new StringBuilder(16);
                // Uses the first 8 bytes of the hash as 16 lowercase hex characters. The result is
                // at most 180 + 3 + 16 = 199 characters.
                for (int i = 0; i < 8; i++) suffix.Append(hash[i].ToString("x2"));
                return sanitized + " - " + suffix;
            }
        }
    }
}
