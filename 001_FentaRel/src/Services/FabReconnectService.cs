using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;

namespace FentaRel.Services
{
    /// <summary>
    /// Re-joins disconnected End connectors of fabrication parts that lie within 1 inch of another
    /// disconnected End connector, facing it, on a part of the same service. Touching ends are
    /// joined in place; across a small gap a part that is free on its other ends is moved onto its
    /// partner (SteadyFabConnectService), so a connected run is never dragged. Any other pair is
    /// skipped. All changes form one undo step.
    /// </summary>
    public class FabReconnectService
    {
        public const double MaxGapFeet = 1.0 / 12.0;

        private readonly Document _doc;

        public FabReconnectService(Document doc) { _doc = doc; }

        public sealed class Result
        {
            public int Candidates;
            public int Connected;
            public string Message = "";
        }

        public Result ReconnectAll()
        {
            return Reconnect(new FilteredElementCollector(_doc)
                .OfClass(typeof(FabricationPart))
                .Cast<FabricationPart>()
                .ToList());
        }

        public Result ReconnectFromElements(IList<Element> elements)
        {
            return Reconnect((elements ?? new List<Element>()).OfType<FabricationPart>().ToList());
        }

        private Result Reconnect(List<FabricationPart> parts)
        {
            var result = new Result();
            var ends = parts.Where(p => !p.IsAHanger())
                .SelectMany(p => ConnectorHelper.GetEndConnectors(p).Where(c => !c.IsConnected).Select(c => (Part: p, End: c)))
                .ToList();
            result.Candidates = ends.Count;

            // Every facing pair within the gap, nearest first; each end is used at most once.
            var pairs = new List<(FabricationPart A, Connector EndA, FabricationPart B, Connector EndB, double Gap)>();
            for (int i = 0; i < ends.Count; i++)
                for (int j = i + 1; j < ends.Count; j++)
                {
                    var a = ends[i]; var b = ends[j];
                    if (a.Part.Id == b.Part.Id || a.Part.ServiceId != b.Part.ServiceId) continue;
                    double gap = ConnectorHelper.DistanceToSafe(a.End, b.End);
                    if (double.IsNaN(gap) || gap > MaxGapFeet || !ConnectorHelper.IsAntiParallelTo(a.End, b.End)) continue;
                    pairs.Add((a.Part, a.End, b.Part, b.End, gap));
                }
            var used = new HashSet<string>();
            string Key(FabricationPart p, Connector c) => p.Id.Value + ":" + c.Id;

            int skipped = 0;
            using (var group = new TransactionGroup(_doc, "FentaRel: Fab Reconnect"))
            {
                group.Start();
                var steady = new SteadyFabConnectService(_doc);
                foreach (var pair in pairs.OrderBy(p => p.Gap))
                {
                    if (used.Contains(Key(pair.A, pair.EndA)) || used.Contains(Key(pair.B, pair.EndB))) continue;
                    bool joined;
                    if (ConnectorHelper.IsCoincidentTo(pair.EndA, pair.EndB))
                    {
                        using (var t = new Transaction(_doc, "Fab Reconnect – Join"))
                        {
                            t.Start();
                            joined = FabJoin.TryJoinVerified(_doc, pair.EndA, pair.EndB, out _);
                            if (joined) t.Commit(); else t.RollBack();
                        }
                    }
                    else if (!ConnectorHelper.HasOtherLiveConnections(pair.B, pair.EndB))
                        joined = steady.MoveConnect(pair.A, pair.B);
                    else if (!ConnectorHelper.HasOtherLiveConnections(pair.A, pair.EndA))
                        joined = steady.MoveConnect(pair.B, pair.A);
                    else
                        joined = false;   // both parts belong to connected runs: never dragged

                    if (joined)
                    {
                        result.Connected++;
                        used.Add(Key(pair.A, pair.EndA));
                        used.Add(Key(pair.B, pair.EndB));
                    }
                    else skipped++;
                }
                group.Assimilate();
            }

            result.Message = pairs.Count == 0
                ? "No disconnected ends of the same service face each other within 1 inch."
                : skipped == 0
                    ? "Every matched pair was joined."
                    : skipped + " pair(s) could not be joined safely and were left as they were.";
            return result;
        }
    }
}
