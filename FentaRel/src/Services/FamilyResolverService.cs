using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Resolves the family/type pairs read from CAD blocks to Revit families: a user's
    /// mapping first, then a family loaded in the document, then an .rfa in the family
    /// library folders (loaded later by the model builder).
    /// </summary>
    public class FamilyResolverService
    {
        public enum ResolveSource
        {
            Unresolved,
            UserMapping,
            Document,
            LibraryFolder,
            RevitStock
        }

        public class ResolveRequest
        {
            public string Family { get; set; }
            public string Type { get; set; }
            public string Category { get; set; }
        }

        /// <summary>Family and Type repeat the request, so results can be keyed as the requests are.</summary>
        public class ResolveResult
        {
            public string Family { get; set; }
            public string Type { get; set; }
            public ResolveSource Source { get; set; }
            /// <summary>The Revit family name to use; null when unresolved.</summary>
            public string FamilyMatched { get; set; }
            public string TypeMatched { get; set; }
            /// <summary>The .rfa to load for LibraryFolder and RevitStock results.</summary>
            public string RfaPath { get; set; }
        }

        /// <summary>A user's pick of the Revit family (and, when set, type) for a CAD key.</summary>
        public class FamilyMapping
        {
            public string RevitFamily { get; set; }
            public string RevitType { get; set; }
        }

        // A vendor prefix is a short leading code followed by "_" or " - ", as in "ACME_Bar Joist".
        private static readonly Regex VendorPrefix = new Regex(@"^[A-Za-z0-9&]{1,12}(_| - )(?=\S)");

        /// <summary>The name without its vendor prefix; a name without one comes back unchanged.</summary>
        public static string StripVendorPrefix(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            return VendorPrefix.Replace(name, "", 1).Trim();
        }

        /// <summary>Names match when they agree ignoring case, spaces and punctuation.</summary>
        public static bool NameMatches(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(Canonical(a), Canonical(b), StringComparison.Ordinal);
        }

        private static string Canonical(string s)
        {
            return Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]", "");
        }

        /// <summary>
        /// One result per request. mappings (keyed "Family|Type" or "Family", any case) may be null.
        /// </summary>
        public List<ResolveResult> Resolve(IEnumerable<ResolveRequest> requests, Document doc,
            IDictionary<string, FamilyMapping> mappings = null)
        {
            var results = new List<ResolveResult>();
            if (requests == null) return results;
            var loaded = doc == null
                ? new List<Family>()
                : new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().ToList();
            List<string> rfaFiles = null;

            foreach (var req in requests)
            {
                if (req == null) continue;
                var result = new ResolveResult { Family = req.Family, Type = req.Type, Source = ResolveSource.Unresolved };
                results.Add(result);

                var mapping = FindMapping(mappings, req);
                if (mapping != null && !string.IsNullOrEmpty(mapping.RevitFamily))
                {
                    result.Source = ResolveSource.UserMapping;
                    result.FamilyMatched = mapping.RevitFamily;
                    result.TypeMatched = mapping.RevitType ?? req.Type;
                    continue;
                }

                string stripped = StripVendorPrefix(req.Family);
                var family = loaded.FirstOrDefault(f => NameMatches(f.Name, req.Family) || NameMatches(f.Name, stripped));
                if (family != null)
                {
                    result.Source = ResolveSource.Document;
                    result.FamilyMatched = family.Name;
                    result.TypeMatched = req.Type;
                    continue;
                }

                if (rfaFiles == null) rfaFiles = LibraryRfaFiles();
                string rfa = rfaFiles.FirstOrDefault(p =>
                    NameMatches(Path.GetFileNameWithoutExtension(p), req.Family) ||
                    NameMatches(Path.GetFileNameWithoutExtension(p), stripped));
                if (rfa != null)
                {
                    result.Source = ResolveSource.LibraryFolder;
                    result.FamilyMatched = Path.GetFileNameWithoutExtension(rfa);
                    result.TypeMatched = req.Type;
                    result.RfaPath = rfa;
                }
            }
            return results;
        }

        private static FamilyMapping FindMapping(IDictionary<string, FamilyMapping> mappings, ResolveRequest req)
        {
            if (mappings == null || string.IsNullOrEmpty(req.Family)) return null;
            foreach (var key in new[] { req.Family + "|" + req.Type, req.Family })
                foreach (var pair in mappings)
                    if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                        return pair.Value;
            return null;
        }

        // The .rfa files of the user's family folder, the family cache and the bundled library.
        private static List<string> LibraryRfaFiles()
        {
            var files = new List<string>();
            foreach (var root in new[] { FamilyLibraryService.UserFamilyFolder, FamilyLibraryService.CacheRoot, FamilyLibraryService.BundledLibraryRoot })
            {
                try
                {
                    if (!string.IsNullOrEmpty(root) && Directory.Exists(root))
                        files.AddRange(Directory.GetFiles(root, "*.rfa", SearchOption.AllDirectories));
                }
                catch { }
            }
            return files;
        }
    }
}
