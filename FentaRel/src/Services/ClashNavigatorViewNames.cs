/*
 * Builds a per-account view name by appending a cleaned, length-limited form of the Autodesk ID to
 * a base name. When cleaning, trimming or truncation changed the ID, a short SHA-256 suffix of the
 * original is added so different IDs still give different names.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FentaRel.Services;

internal static class ClashNavigatorViewNames
{
    private const string Prohibited = "\\:{}[]|;<>?`~";
    private const int MaxIdLabelLength = 80;

    public static string ForAutodeskId(string baseName, string autodeskId)
    {
        // A missing ID throws, so no name is ever built without an account.
        if (string.IsNullOrWhiteSpace(autodeskId))
            throw new InvalidOperationException(
                "Your Autodesk account ID is unavailable. Sign in to your Autodesk " +
                "account in Revit before opening Clash Detect.");

        var raw = autodeskId;
        var clean = new StringBuilder(raw.Length);
        foreach (var ch in raw)
            clean.Append(char.IsControl(ch) || Prohibited.IndexOf(ch) >= 0 ? '-' : ch);

        var label = clean.ToString().Trim();
        if (label.Length > MaxIdLabelLength)
        {
            var cut = MaxIdLabelLength;
            // Backing off one character keeps the cut from splitting a surrogate pair.
            if (char.IsHighSurrogate(label[cut - 1])) cut--;
            label = label.Substring(0, cut).TrimEnd();
        }

        if (!string.Equals(label, raw, StringComparison.Ordinal))
        {
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            var suffix = new StringBuilder(16);
            // The first 8 hash bytes become 16 lowercase hex characters.
            for (var i = 0; i < 8; i++) suffix.Append(bytes[i].ToString("x2"));
            label = label + " - " + suffix;
        }
        return baseName + " — Autodesk " + label;
    }
}
