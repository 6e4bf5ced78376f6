using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Pre-placement pass: before placing a member of type X, ensure the family has a
    /// FamilySymbol named X. If it doesn't exist, parse the dimensions encoded in the DXF
    /// type name and duplicate the family's first existing symbol with the parsed values.
    ///
    /// Handles HSS, Concrete-Round-Column, Concrete-Rectangular / SP-Column and Footing
    /// families. Joist and girder families snap to the existing type with the nearest depth.
    /// </summary>
    public class TypeEnsurerService
    {
        public class EnsureRequest
        {
            public string DxfFamily;     // DXF block name, e.g. "CT-HSS-ROUND"
            public string DxfType;       // DXF type spec, e.g. "HSS6X6X1_4" or "12_Ø"
            public string Category;      // "Column" etc (informational)
        }

        public class EnsureResult
        {
            public string DxfKey;
            public string DxfFamily;
            public string DxfType;
            public string RevitFamilyName;     // matched family in doc, null if not found
            public string RevitTypeName;       // existing or newly-created type, null if family missing
            public bool TypeWasCreated;        // true if we duplicated, false if it existed or family missing
            public bool AlreadyExisted;        // type already in family
            public string Note;                // diagnostic info
        }

        /// <summary>
        /// For each (DXF family, type) request that lacks a matching Revit type, parse
        /// the type name to extract dimensions and create a new type by duplicating an
        /// existing one in the matched family.
        /// </summary>
        public List<EnsureResult> EnsureAll(IEnumerable<EnsureRequest> requests, Document doc,
                                            IDictionary<string, FamilyResolverService.ResolveResult> resolutions)
        {
            var results = new List<EnsureResult>();
            if (requests == null || doc == null) return results;

            // Materialize loaded Revit families once.
            var loadedFamilies = new FilteredElementCollector(doc)
                .OfClass(typeof(Family)).Cast<Family>().ToList();

            foreach (var req in requests)
            {
                if (req == null || string.IsNullOrEmpty(req.DxfFamily)) continue;
                results.Add(EnsureOne(req, doc, loadedFamilies, resolutions));
            }
            return results;
        }

        private EnsureResult EnsureOne(
            EnsureRequest req,
            Document doc,
            List<Family> loadedFamilies,
            IDictionary<string, FamilyResolverService.ResolveResult> resolutions)
        {
            var result = new EnsureResult
            {
                DxfKey   = req.DxfFamily + "|" + req.DxfType,
                DxfFamily = req.DxfFamily,
                DxfType   = req.DxfType,
            };

            // Match the family by name, with and without the vendor prefix.
            string canonical = FamilyResolverService.StripVendorPrefix(req.DxfFamily);
            // The first loaded family matching either the raw or the prefix-stripped name wins, so
            // enumeration order decides between several matches.
            var matched = loadedFamilies.FirstOrDefault(f =>
                FamilyResolverService.NameMatches(f.Name, req.DxfFamily) ||
                FamilyResolverService.NameMatches(f.Name, canonical));

            if (matched == null)
            {
                result.Note = "No matched Revit family";
                return result;
            }
            result.RevitFamilyName = matched.Name;

            Autodesk.Revit.DB.FamilySymbol exact = null;
            Autodesk.Revit.DB.FamilySymbol firstTemplate = null;
            Autodesk.Revit.DB.FamilySymbol depthSnapped = null;  // closest depth match for sized-type-only DXF

            // Depth-snap fallback for joist / girder types. When the DXF reports only the
            // sized prefix, the strict match misses; we fall back to the closest depth in
            // the family's symbols.
            bool isSizedFamily = StructuralModelBuilder.IsJoistOrGirderFamily(matched.Name);
            // A target of -1 disables depth snapping, because the candidate branch below requires
            // a positive target.
            int targetDepth = isSizedFamily ? StructuralModelBuilder.ExtractLeadingDepth(req.DxfType) : -1;
            // Starting at int.MaxValue lets the first symbol with a positive depth always become
            // the initial candidate.
            int bestDepthDiff = int.MaxValue;

            foreach (Autodesk.Revit.DB.ElementId id in matched.GetFamilySymbolIds())
            {
                var sym = doc.GetElement(id) as Autodesk.Revit.DB.FamilySymbol;
                if (sym == null) continue;
                // The template is the first readable symbol in the family's order, recorded before
                // the match test, so it is set even when the first symbol is the exact match.
                if (firstTemplate == null) firstTemplate = sym;

                // An exact or TypeMatches hit stops the scan at once; depth candidates collected
                // earlier are then ignored, since the exact branch returns first.
                if (string.Equals(sym.Name, req.DxfType, StringComparison.OrdinalIgnoreCase) ||
                    StructuralModelBuilder.TypeMatches(req.DxfType, sym.Name))
                {
                    exact = sym;
                    break;
                }
                // Depth-snap candidate: only for sized families handling joist/girder DXFs.
                if (isSizedFamily && targetDepth > 0)
                {
                    int symDepth = StructuralModelBuilder.ExtractLeadingDepth(sym.Name);
                    if (symDepth > 0)
                    {
                        int diff = Math.Abs(symDepth - targetDepth);
                        // Strict less-than keeps the earlier symbol on ties, e.g. target 18 with
                        // symbols 16 and 20 (both Δ2) snaps to whichever comes first.
                        if (diff < bestDepthDiff)
                        {
                            bestDepthDiff = diff;
                            depthSnapped = sym;
                        }
                    }
                }
            }

            // An exact match takes precedence over any depth-snapped candidate.
            if (exact != null)
            {
                result.RevitTypeName = exact.Name;
                result.AlreadyExisted = true;
                result.Note = "Existing type matched (no duplication)";
                return result;
            }

            // depthSnapped fallback for sized-only DXFs (joists/girders)
            if (depthSnapped != null)
            {
                result.RevitTypeName = depthSnapped.Name;
                result.AlreadyExisted = true;
                // A zero difference means the leading depth agrees even though the full type name
                // did not match.
                result.Note = bestDepthDiff == 0
                    ? "Depth-snap exact: " + req.DxfType + " → " + depthSnapped.Name
                    : $"Depth-snap nearest: {req.DxfType} → {depthSnapped.Name} (Δ{bestDepthDiff}\")";
                return result;
            }

            // Reached only when no id resolved to a FamilySymbol, so there is nothing to
            // duplicate.
            if (firstTemplate == null)
            {
                result.Note = "Family has no template type to duplicate from";
                return result;
            }

            // Parse dimensions from the type name. Each family has a known pattern;
            // returns null if no pattern matches (we then skip creation).
            var dims = ParseDimensions(matched.Name, req.DxfType);
            // With no parsed dimensions no type is created, so a family outside the four handled
            // patterns never gains new types.
            if (dims == null || dims.Count == 0)
            {
                result.Note = "No dimension parser matched DXF type: " + req.DxfType;
                return result;
            }

            // Compute the new type name from the matched family and the DXF type.
            string newTypeName = NormalizeTypeName(matched.Name, req.DxfType);

            try
            {
                // Any exception from Duplicate, such as a name already in use, is caught below and
                // reported in Note instead of propagating.
                var newSymbol = firstTemplate.Duplicate(newTypeName) as Autodesk.Revit.DB.FamilySymbol;
                if (newSymbol == null)
                {
                    result.Note = "Duplicate returned null for: " + newTypeName;
                    return result;
                }

                // Set each parsed dimension. Tolerate missing params silently.
                foreach (var kv in dims)
                {
                    // Parsed values are in feet; integer parameters get them truncated, and string
                    // parameters get the number's default text form.
                    var p = FFParamCompat.GetFF(newSymbol, kv.Key);
                    if (p == null || p.IsReadOnly) continue;
                    if (p.StorageType == StorageType.Double) p.Set(kv.Value);
                    else if (p.StorageType == StorageType.Integer) p.Set((int)kv.Value);
                    else if (p.StorageType == StorageType.String) p.Set(kv.Value.ToString());
                }

                // HSS Shape parameter (string). For square HSS use "Square"; for rectangular
                // use "Rectangular".
                if (matched.Name.Contains("HSS"))
                {
                    var shapePar = FFParamCompat.GetFF(newSymbol, "Shape");
                    if (shapePar != null && !shapePar.IsReadOnly && shapePar.StorageType == StorageType.String)
                    {
                        // Decide by equality of Ht and b dims: square if both equal.
                        bool isSquare =
                            dims.ContainsKey("Ht") && dims.ContainsKey("b") &&
                            Math.Abs(dims["Ht"] - dims["b"]) < 1e-6;
                        shapePar.Set(isSquare ? "Square" : "Rectangular");
                    }
                }

                result.RevitTypeName   = newSymbol.Name;
                result.TypeWasCreated  = true;
                result.Note            = "Duplicated from " + firstTemplate.Name;
            }
            catch (Exception ex)
            {
                result.Note = "Duplicate failed: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Parse the type-name encoding into a param → value map.
        /// Each family has a known prefix; we extract numbers and convert to feet.
        /// Returns null if no pattern matches.
        /// </summary>
        public static Dictionary<string, double> ParseDimensions(string familyName, string dxfTypeName)
        {
            string fn = familyName ?? "";
            string tn = dxfTypeName ?? "";

            if (fn.IndexOf("HSS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // "HSS6X6X1_4" or "HSS6X6X1/4" → Ht=6, b=6, t=1/4 (inches, stored in feet).
                var m = Regex.Match(tn, @"^HSS(\d+)[xX](\d+)[xX](\d+)[_/](\d+)$");
                if (m.Success)
                {
                    // The captured groups hold digits only, so these parses cannot fail on a
                    // successful match.
                    double ht = double.Parse(m.Groups[1].Value);
                    double b  = double.Parse(m.Groups[2].Value);
                    double t  = double.Parse(m.Groups[3].Value);
                    double den = double.Parse(m.Groups[4].Value);
                    return new Dictionary<string, double>
                    {
                        ["Ht"] = ht / 12.0,
                        ["b"]  = b  / 12.0,
                        ["t"]  = (t / den) / 12.0,
                    };
                }
            }

            if (fn.IndexOf("Concrete-Round-Column", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // "12_Ø" → Diameter=12 → b=12"
                var m = Regex.Match(tn, @"^(\d+)[_]?Ø");
                if (m.Success)
                {
                    double d = double.Parse(m.Groups[1].Value);
                    // Example: "12_Ø" gives b = 12/12 = 1.0 ft; the diameter is written to the "b"
                    // parameter.
                    return new Dictionary<string, double> { ["b"] = d / 12.0 };
                }
            }

            if (fn.IndexOf("Concrete-Rectangular", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fn.IndexOf("SP-Column", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // "16_x24_    SP" → b=16", h=24", optional " SP"
                var m = Regex.Match(tn, @"^(\d+)_x(\d+)_");
                if (m.Success)
                {
                    double b = double.Parse(m.Groups[1].Value);
                    double h = double.Parse(m.Groups[2].Value);
                    // Example: "16_x24_" gives b = 1.333 ft and h = 2.0 ft; anything after the
                    // second underscore is ignored here.
                    return new Dictionary<string, double> { ["b"] = b / 12.0, ["h"] = h / 12.0 };
                }
            }

            if (fn.IndexOf("Footing", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // "F-17.5" → square footing, Length = Width = 17 ft
                var m = Regex.Match(tn, @"^F-?(\d+)[._]\d+$");
                if (m.Success)
                {
                    // Only the digits before the separator are captured, so "F-17.5" gives 17 ft,
                    // and the thickness is always fixed at 1.5 ft.
                    double ft = double.Parse(m.Groups[1].Value);
                    return new Dictionary<string, double>
                    {
                        ["Length"] = ft,
                        ["Width"] = ft,
                        ["Foundation Thickness"] = 1.5,
                    };
                }
            }

            // Null also results when the family matches a pattern but the type name does not fit
            // it.
            return null;
        }

        /// <summary>
        /// Apply the type-name convention for the new Revit type.
        /// HSS:           uppercase, "_" → "/", whitespace removed (e.g. "HSS6X6X1/4")
        /// Concrete-Round: "12_Ø" → "12\""
        /// Concrete-Rect: "16_x24_    SP" → "16 x 24 SP"
        /// Footing:       "F-17.5" → "F17"
        /// </summary>
        public static string NormalizeTypeName(string familyName, string dxfTypeName)
        {
            string fn = familyName ?? "";
            string tn = dxfTypeName ?? "";

            if (fn.IndexOf("HSS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Example: "hss6x6x1_4" becomes "HSS6X6X1/4"; every underscore becomes a slash,
                // not only the fraction's.
                return Regex.Replace(tn.ToUpperInvariant().Replace("_", "/"), @"\s+", "");
            }
            if (fn.IndexOf("Concrete-Round-Column", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var m = Regex.Match(tn, @"^(\d+)[_]?Ø");
                if (m.Success) return m.Groups[1].Value + "\"";
            }
            if (fn.IndexOf("Concrete-Rectangular", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fn.IndexOf("SP-Column", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var m = Regex.Match(tn, @"^(\d+)_x(\d+)_(\s+SP)?");
                if (m.Success)
                {
                    string b = m.Groups[1].Value + " x " + m.Groups[2].Value;
                    // The SP test looks at the whole type name, not the optional regex group, so
                    // "SP" anywhere appends the suffix.
                    if (tn.Contains("SP")) b += " SP";
                    return b;
                }
            }
            if (fn.IndexOf("Footing", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var m = Regex.Match(tn, @"^F-?(\d+)[._]\d+$");
                if (m.Success) return "F" + m.Groups[1].Value;
            }

            // Unmatched names pass through unchanged and become the duplicate's name as given.
            return tn;
        }
    }
}
