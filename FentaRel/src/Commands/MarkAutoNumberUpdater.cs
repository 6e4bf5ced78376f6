using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services;

namespace FentaRel.Commands
{
    /// <summary>
    /// Revit updater that gives each newly drawn fabrication part the next Mark number
    /// (prefix + number) when mark numbering is on in MarkNumberSettings. Numbers already used
    /// with the prefix are skipped. Registered per document.
    /// </summary>
    public class MarkAutoNumberUpdater : IUpdater
    {
        private static readonly UpdaterId _id = new UpdaterId(
            new AddInId(Channel.AddInGuid), new Guid("b0fbb3e4-4579-4af3-abcb-8fe21baae3e0"));

        private static readonly object _gate = new object();
        // Numbers in use per document and prefix, read from the model on first use.
        private static readonly Dictionary<string, HashSet<int>> _taken = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);

        public UpdaterId GetUpdaterId() => _id;

        public string GetUpdaterName() => "Mark Auto-Number";

        public string GetAdditionalInformation() =>
            "Numbers the Mark of new fabrication parts when mark numbering is on.";

        public ChangePriority GetChangePriority() => ChangePriority.MEPAccessoriesFittingsSegmentsWires;

        /// <summary>
        /// Forgets the numbers read so far, so the next part is numbered from what the model holds
        /// after a renumbering.
        /// </summary>
        public static void ResetCounters()
        {
            lock (_gate) _taken.Clear();
        }

        public void Execute(UpdaterData data)
        {
            try
            {
                if (AppRuntimeService.IsBetaBuildExpired())
                    return;
                if (!MarkNumberSettings.EnabledFor(MarkNumberSettings.DefaultPath))
                    return;
                var cfg = MarkNumberSettings.Load(MarkNumberSettings.DefaultPath);
                Document doc = data.GetDocument();
                foreach (var id in data.GetAddedElementIds())
                {
                    var part = doc.GetElement(id) as FabricationPart;
                    var mark = part?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                    // A part drawn with a mark (copied, or typed in) keeps it.
                    if (mark == null || mark.IsReadOnly || !string.IsNullOrEmpty(mark.AsString())) continue;
                    mark.Set(cfg.Prefix + Next(doc, cfg).ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { /* numbering never blocks the user's edit */ }
        }

        // The first free number from StartAt, upward or, counting down, downward (not below 1).
        private static int Next(Document doc, MarkNumberSettings cfg)
        {
            lock (_gate)
            {
                string key = (doc.PathName ?? "") + "|" + doc.Title + "|" + cfg.Prefix;
                if (!_taken.TryGetValue(key, out var taken))
                    _taken[key] = taken = ReadTaken(doc, cfg.Prefix ?? "");
                int n = Math.Max(1, cfg.StartAt);
                while (taken.Contains(n))
                {
                    if (cfg.CountDown && n > 1) n--;
                    else if (cfg.CountDown) { n = Math.Max(1, cfg.StartAt); while (taken.Contains(n)) n++; break; }
                    else n++;
                }
                taken.Add(n);
                return n;
            }
        }

        private static HashSet<int> ReadTaken(Document doc, string prefix)
        {
            var taken = new HashSet<int>();
            foreach (var part in new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)))
            {
                string mark = part.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                if (mark == null || !mark.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (int.TryParse(mark.Substring(prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                    taken.Add(n);
            }
            return taken;
        }

        public static void Register(Document doc)
        {
            try
            {
                if (doc == null || doc.IsLinked || doc.IsFamilyDocument) return;
                if (UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    return;
                UpdaterRegistry.RegisterUpdater(new MarkAutoNumberUpdater(), doc, true);
                UpdaterRegistry.AddTrigger(_id, doc, new ElementClassFilter(typeof(FabricationPart)), Element.GetChangeTypeElementAddition());
            }
            catch
            {
                // Best-effort.
            }
        }

        public static void Unregister(Document doc)
        {
            try
            {
                if (doc != null && UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    UpdaterRegistry.UnregisterUpdater(_id, doc);
            }
            catch { }
        }
    }
}
