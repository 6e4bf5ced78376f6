/*
 * Holds the identity data kept for one MEP element: its own, run, network and system guids, its
 * role, its neighbours, its connector positions, and who wrote it and when. Guids start empty, so
 * an identity counts as stamped only after all four are filled in.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FentaRel.Models {
    public sealed class MepNodeIdentity {
        public Guid NodeGuid { get; set; } = Guid.Empty;
        public Guid RunGuid { get; set; } = Guid.Empty;
        public Guid NetworkGuid { get; set; } = Guid.Empty;
        public Guid SystemGuid { get; set; } = Guid.Empty;
        public NodeRole Role { get; set; }
        public List<Guid> NeighborNodeGuids { get; set; } = new List<Guid>();
        public List<XyzSnap> ConnectorOrigins { get; set; } = new List<XyzSnap>();
        public int SchemaVersion { get; set; } = 1;
        public long WrittenUtcTicks { get; set; }
        public string WrittenBy { get; set; } = "";

        public bool IsFullyStamped =>
            NodeGuid != Guid.Empty && RunGuid != Guid.Empty &&
            NetworkGuid != Guid.Empty && SystemGuid != Guid.Empty;

        /// <summary>
        /// Records the current UTC time in ticks and the writer, with null stored as empty. It
        /// returns the same instance so calls can be chained.
        /// </summary>
        public MepNodeIdentity Touch(string writtenBy) {
            WrittenUtcTicks = DateTime.UtcNow.Ticks;
            WrittenBy = writtenBy ?? "";
            return this;
        }
    }

    /// <summary>
    /// A plain copy of a point's coordinates, kept free of Revit types so it can be stored and
    /// serialized.
    /// </summary>
    public struct XyzSnap {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public XyzSnap(double x, double y, double z) { X = x; Y = y; Z = z; }
    }
}
