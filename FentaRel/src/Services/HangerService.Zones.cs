using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Helpers;
using FentaRel.Services.Hangers;

namespace FentaRel.Services
{
    public partial class HangerService
    {
        /// <summary>Nominal size of a pipe, duct or fabrication part in inches; 0 when unreadable.</summary>
        private static double GetSizeInches(Element elem) => HangerShapeResolver.GetNominalSizeInches(elem);

        /// <summary>
        /// Stretches of the host line (distances in feet from its start) that hangers keep clear of:
        /// every connected non-run connector, that is one lying between the line's ends, with
        /// BranchZoneMarginFt plus the branch's half size on each side. Null when there is none.
        /// </summary>
        private List<(double S, double E)> BuildBranchExclusionZones(Element host, Line line)
        {
            if (host == null || line == null) return null;
            var zones = new List<(double S, double E)>();
            double length = line.Length;
            XYZ start = line.GetEndPoint(0);
            XYZ dir = line.Direction;
            foreach (var c in ConnectorHelper.GetConnectors(host, false))
            {
                if (c.ConnectorType == ConnectorType.Logical || !c.IsConnected) continue;
                double at = (c.Origin - start).DotProduct(dir);
                // Connectors at the ends carry the run on; only those between them are branches.
                if (at <= BranchZoneMarginFt || at >= length - BranchZoneMarginFt) continue;
                double half = HalfSizeFeet(c) + BranchZoneMarginFt;
                zones.Add((Math.Max(0.0, at - half), Math.Min(length, at + half)));
            }
            return zones.Count == 0 ? null : zones.OrderBy(z => z.S).ToList();
        }

        /// <summary>
        /// Stretches at the ends of the host line where a fitting is connected: BranchZoneMarginFt
        /// in from each such end, so no hanger lands on the joint.
        /// </summary>
        private List<(double, double)> GetEndFittingExclusions(Element host, Line line)
        {
            var zones = new List<(double, double)>();
            if (host == null || line == null) return zones;
            double length = line.Length;
            XYZ start = line.GetEndPoint(0);
            XYZ dir = line.Direction;
            foreach (var c in ConnectorHelper.GetConnectors(host, false))
            {
                if (c.ConnectorType != ConnectorType.End || !c.IsConnected) continue;
                bool fitting = c.AllRefs.Cast<Connector>().Any(r =>
                    r.Owner != null && r.Owner.Id != host.Id && IsFitting(r.Owner));
                if (!fitting) continue;
                double at = (c.Origin - start).DotProduct(dir);
                if (at < length * 0.5) zones.Add((0.0, Math.Min(length, BranchZoneMarginFt)));
                else zones.Add((Math.Max(0.0, length - BranchZoneMarginFt), length));
            }
            return zones;
        }

        private static bool IsFitting(Element e)
        {
            if (e is FabricationPart fp)
            {
                try { return !fp.IsAStraight(); } catch { return true; }
            }
            return e is FamilyInstance;
        }

        // Half the size of a connector across the run, in feet.
        private static double HalfSizeFeet(Connector c)
        {
            try
            {
                if (c.Shape == ConnectorProfileType.Round) return c.Radius;
                return Math.Max(c.Width, c.Height) * 0.5;
            }
            catch { return 0.0; }
        }
    }
}
