using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Services;

namespace FentaRel.Services
{
    /// <summary>
    /// Outcome of stamping a placed kit: the kit id, the spool id shared by
    /// all members, and any warnings raised along the way.
    /// </summary>
    public sealed class KitStampResult
    {
        public string KitId;
        public string SpoolId;
        public List<string> Warnings;
    }

    /// <summary>
    /// Stamps kit identity (FF_Kit) and part/spool numbering onto the members
    /// of a placed kit. Missing or read-only parameters are reported as
    /// warnings; never throws on a bad parameter.
    /// </summary>
    public static class KitStampService
    {
        public static KitStampResult StampKit(Document doc,
                                              IList<Element> members,
                                              string kitRecipeName)
        {
            KitStampResult res = new KitStampResult { Warnings = new List<string>() };
            // Null members are filtered out first, so placed[0] below is always a real element.
            List<Element> placed = (members ?? new List<Element>())
                .Where(m => m != null).ToList();
            // An empty result with only a warning is returned instead of throwing; KitId and
            // SpoolId stay null.
            if (doc == null || placed.Count == 0)
            {
                res.Warnings.Add("Nothing to stamp: no document or no kit members.");
                return res;
            }

            // 1) One spool for the whole kit + one KitId for the bag.
            List<Level> levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            Dictionary<ElementId, int> idxByLevel = new Dictionary<ElementId, int>();
            // Level indexes are 1-based in elevation order, for example the lowest of three levels
            // gets 1.
            for (int i = 0; i < levels.Count; i++) idxByLevel[levels[i].Id] = i + 1;

            // seed the spool/pill counters from what is already in the doc.
            Dictionary<string, int> spoolCounter = new Dictionary<string, int>();
            Dictionary<string, int> pillarCounter = new Dictionary<string, int>();
            // Counters are seeded from the document before any number is drawn, so new numbers
            // follow ones already in use.
            DuctPackageService.SeedCounters(doc, pillarCounter, spoolCounter);

            // The system and level of the first member decide the spool and the part numbering for
            // the whole kit.
            Element first = placed[0];
            string system = DuctPackageService.SystemFor(first);
            int levelIdx = DuctPackageService.LevelFor(first, doc, levels, idxByLevel);
            string spoolId = DuctPackageService.NextKitSpool(doc, system, levelIdx);
            // The 8-hex-digit suffix from a new Guid keeps kits with the same recipe name
            // distinct, for example "Pump|3f9a0c21".
            string kitId = (string.IsNullOrWhiteSpace(kitRecipeName) ? "kit" : kitRecipeName.Trim())
                           + "|" + Guid.NewGuid().ToString("N").Substring(0, 8);

            res.KitId = kitId; res.SpoolId = spoolId;

            foreach (Element e in placed)
            {
                // Each member gets the next number from the shared counter, so part order follows
                // member order.
                string pill = DuctPackageService.NextPill(pillarCounter, system, levelIdx);
                DuctPackageService.WritePart(e, system, pill, spoolId);
                // A member that fails the FF_Kit write still keeps its part and spool data; only a
                // warning is added.
                if (!SetStr(e, "FF_Kit", kitId))
                    res.Warnings.Add($"FF_Kit not stamped on element {e.Id} (parameter unbound or "
                        + "read-only) — run EnsureSpoolParametersBound, or the next export may renumber this member into a pipe package.");
            }
            return res;
        }

        private static bool SetStr(Element e, string name, string value)
        {
            try
            {
                // Any exception while reading or writing the parameter is swallowed and reported
                // as false, so one bad member never stops the loop.
                Parameter p = e == null ? null : FFParamCompat.GetFF(e, name);
                // Only writable string parameters are set; any other storage type counts as a
                // failure.
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                { p.Set(value); return true; }
            }
            catch { }
            return false;
        }
    }
}
