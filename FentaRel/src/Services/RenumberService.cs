using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Fabrication;

namespace FentaRel.Services
{
    /// <summary>
    /// Walks a user-supplied list of fabrication-part IDs and writes a sequential
    /// value to a chosen parameter. Operates inside a single Revit transaction.
    /// </summary>
    public class RenumberService
    {
        private readonly Document _doc;

        public RenumberService(Document doc)
        {
            _doc = doc;
        }

        public class Settings
        {
            public string ParameterName  { get; set; } = "Mark";   // built-in or FF_ custom param name
            public string Prefix         { get; set; } = "";
            public string Suffix         { get; set; } = "";
            public int    Start          { get; set; } = 1;
            public int    Step           { get; set; } = 1;
            public int    PadWidth       { get; set; } = 0;        // 0 = no leading zeros
            public bool   SkipIfValueSet { get; set; } = false;    // keep existing values
        }

        public int Apply(IList<ElementId> ids, Settings cfg)
        {
            int updated = 0;
            // The sequence advances for every element that gets past the checks, so
            // skipped-but-set values keep their slot; with Start 1 and Step 1 the third processed
            // element gets 3.
            int seq     = cfg.Start;

            foreach (var id in ids)
            {
                var elem = _doc.GetElement(id);
                // Missing, read-only and non-text parameters are skipped without using a sequence
                // number.
                if (elem == null) continue;

                Parameter param = ResolveParam(elem, cfg.ParameterName);
                if (param == null || param.IsReadOnly) continue;
                if (param.StorageType != StorageType.String) continue;   // text-only for now

                if (cfg.SkipIfValueSet && !string.IsNullOrEmpty(param.AsString()))
                {
                    // An existing value still uses up its number, so the numbers of later elements
                    // stay the same whether or not this one is written.
                    seq += cfg.Step;
                    continue;
                }

                // "D" pads with zeros to at least PadWidth digits: 7 with PadWidth 3 becomes
                // "007", while 1234 stays "1234".
                string numStr = cfg.PadWidth > 0
                    ? seq.ToString("D" + cfg.PadWidth)
                    : seq.ToString();

                try
                {
                    param.Set(cfg.Prefix + numStr + cfg.Suffix);
                    updated++;
                }
                catch { /* skip elements that reject the value */ }

                // The number is used up even when Set throws, which leaves a gap in the sequence.
                seq += cfg.Step;
            }

            return updated;
        }

        /// <summary>
        /// Tries built-in (Mark / BuiltInParameter.ALL_MODEL_MARK) first, then the
        /// project's FF_* shared parameters via the existing compat class.
        /// </summary>
        private static Parameter ResolveParam(Element e, string paramName)
        {
            // Built-in "Mark"
            if (paramName.Trim().ToLowerInvariant() == "mark")
            {
                // Mark and Comments are matched case-insensitively and ignoring spaces; if the
                // element lacks the built-in, the lookup moves on to the FF layer.
                var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                if (p != null) return p;
            }
            // Built-in "Comments"
            if (paramName.Trim().ToLowerInvariant() == "comments")
            {
                var p = e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                if (p != null) return p;
            }
            // Try FF_ shared params via the existing compat layer.
            return FFParamCompat.GetFF(e, paramName);
        }

        /// <summary>Returns the list of "common" parameter names users can pick from.</summary>
        public static IList<string> CommonParameters => new List<string>
        {
            "Mark",
            "Comments",
            "FF_Spool",
            "SHOP_ItemID",
            "Assembly Code"
        };
    }
}
