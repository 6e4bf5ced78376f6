using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Joins disconnected fabrication ends: an open End connector within 1 inch of another open
    /// End connector of the same service, facing it, is connected. Touching ends are connected in
    /// place; across a small gap a part with no other connection is moved onto its partner first.
    /// Connected runs are never dragged, and pairs that cannot be joined safely are skipped.
    /// Runs in its own transaction unless the caller already has one open.
    /// </summary>
    public class FabReconnectService
    {
        private const double ReachFt = 1.0 / 12.0;
        private const double TouchFt = 1.0 / 256.0;
        private readonly Document _doc;

        public FabReconnectService(Document doc)
        {
            _doc = doc;
        }

        public class ReconnectResult
        {
            /// <summary>Open ends looked at.</summary>
            public int Candidates { get; set; }
            /// <summary>Pairs joined.</summary>
            public int Connected { get; set; }
            public int Skipped { get; set; }
            public string Message { get; set; } = "";
        }

        /// <summary>Reconnects the open ends of the given parts (to any fabrication part of the model).</summary>
        public ReconnectResult ReconnectFromElements(IEnumerable<Element> parts)
        {
            var scope = new HashSet<long>((parts ?? Enumerable.Empty<Element>()).OfType<FabricationPart>().Select(p => p.Id.Value));
            return Run(scope);
        }

        /// <summary>Reconnects every open fabrication end of the model.</summary>
        public ReconnectResult ReconnectAll() => Run(null);

        private ReconnectResult Run(HashSet<long> scope)
        {
            var result = new ReconnectResult();
            var open = new FilteredElementCollector(_doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>()
                .Where(p => !p.IsAHanger())
                .SelectMany(p => OpenEnds(p).Select(c => (Part: p, Connector: c)))
                .ToList();
            var used = new HashSet<string>(StringComparer.Ordinal);
            var skipped = new HashSet<string>(StringComparer.Ordinal);
            Transaction own = _doc.IsModifiable ? null : new Transaction(_doc, "FentaRel — Fab Reconnect");
            try
            {
                own?.Start();
                foreach (var (part, connector) in open.Where(o => scope == null || scope.Contains(o.Part.Id.Value)).ToList())
                {
                    if (used.Contains(Key(part, connector))) continue;
                    result.Candidates++;
                    var partner = open
                        .Where(o => o.Part.Id != part.Id && o.Part.ServiceId == part.ServiceId && !used.Contains(Key(o.Part, o.Connector)))
                        .Where(o => o.Connector.Origin.DistanceTo(connector.Origin) <= ReachFt)
                        .Where(o => Facing(connector, o.Connector))
                        .OrderBy(o => o.Connector.Origin.DistanceTo(connector.Origin))
                        .FirstOrDefault();
                    if (partner.Part == null) continue;
                    if (Join(part, connector, partner.Part, partner.Connector))
                    {
                        result.Connected++;
                        used.Add(Key(part, connector));
                        used.Add(Key(partner.Part, partner.Connector));
                    }
                    // The same pair comes up again from the partner's end; it counts once.
                    else if (skipped.Add(string.Join("|", new[] { Key(part, connector), Key(partner.Part, partner.Connector) }
                                 .OrderBy(k => k, StringComparer.Ordinal)))) result.Skipped++;
                }
                own?.Commit();
            }
            finally
            {
                if (own != null && own.HasStarted() && !own.HasEnded()) own.RollBack();
                own?.Dispose();
            }
            result.Message = result.Connected + " pair(s) joined"
                + (result.Skipped > 0 ? ", " + result.Skipped + " pair(s) skipped: neither part could move without dragging a connected run." : ".");
            return result;
        }

        // Touching ends connect in place; across a gap the part with no other connection moves.
        private bool Join(FabricationPart a, Connector ca, FabricationPart b, Connector cb)
        {
            try
            {
                XYZ gap = cb.Origin - ca.Origin;
                if (gap.GetLength() > TouchFt)
                {
                    if (IsFree(a)) ElementTransformUtils.MoveElement(_doc, a.Id, gap);
                    else if (IsFree(b)) ElementTransformUtils.MoveElement(_doc, b.Id, gap.Negate());
                    else return false;
                    ca = OpenEnds(a).OrderBy(c => c.Origin.DistanceTo(cb.Origin)).FirstOrDefault();
                    if (ca == null || ca.Origin.DistanceTo(cb.Origin) > TouchFt) return false;
                }
                ca.ConnectTo(cb);
                return true;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { return false; }
        }

        private static IEnumerable<Connector> OpenEnds(FabricationPart part)
        {
            var ends = new List<Connector>();
            try
            {
                foreach (Connector c in part.ConnectorManager.Connectors)
                    if (c.ConnectorType == ConnectorType.End && !c.IsConnected) ends.Add(c);
            }
            catch { }
            return ends;
        }

        private static bool IsFree(FabricationPart part)
        {
            try { return part.ConnectorManager.Connectors.Cast<Connector>().All(c => !c.IsConnected); }
            catch { return false; }
        }

        // Ends face each other when their outward directions are opposite.
        private static bool Facing(Connector a, Connector b)
        {
            try { return a.CoordinateSystem.BasisZ.DotProduct(b.CoordinateSystem.BasisZ) < -0.99; }
            catch { return false; }
        }

        private static string Key(Element part, Connector c) => part.Id.Value + ":" + c.Id;
    }
}
