/*
 * Pairs a Revit element with its stored identity (node, run, network and system guids plus role).
 * It exposes that identity's fields directly and reads connectors from the live element.
 * ElementIdCompat turns an ElementId into a long by reflection, so the same code works whether the
 * API offers Value or IntegerValue.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace FentaRel.Models {
    public sealed class MepNode {
        public ElementId ElementId { get; }
        public Element Element { get; }
        public MepNodeIdentity Identity { get; }

        public MepNode(Element element, MepNodeIdentity identity) {
            // A null element throws. A null identity is replaced by an unstamped one with empty
            // guids.
            Element = element ?? throw new ArgumentNullException(nameof(element));
            ElementId = element.Id;
            Identity = identity ?? new MepNodeIdentity();
        }

        public Guid NodeGuid => Identity.NodeGuid;
        public Guid RunGuid => Identity.RunGuid;
        public Guid NetworkGuid => Identity.NetworkGuid;
        public Guid SystemGuid => Identity.SystemGuid;
        public NodeRole Role => Identity.Role;

        /// <summary>
        /// The element is checked in a fixed order: fabrication part, then MEP curve, then family
        /// instance. The first match supplies the connectors. If an exception is thrown partway, it
        /// is swallowed and whatever was gathered so far is returned.
        /// </summary>
        public IList<Connector> GetLiveConnectors() {
            var result = new List<Connector>();
            if (Element == null) return result;

            try {
                if (Element is FabricationPart fp && fp.ConnectorManager != null) {
                    foreach (Connector c in fp.ConnectorManager.Connectors) result.Add(c);
                    return result;
                }
                if (Element is MEPCurve curve && curve.ConnectorManager != null) {
                    foreach (Connector c in curve.ConnectorManager.Connectors) result.Add(c);
                    return result;
                }
                if (Element is FamilyInstance fi) {
                    if (fi.MEPModel?.ConnectorManager != null) {
                        foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors) result.Add(c);
                    }
                    return result;
                }
            } catch { }
            return result;
        }

        /// <summary>
        /// Counts as built only when all four guids are set and at least one neighbour has been
        /// recorded.
        /// </summary>
        public bool IsBuilt => Identity.IsFullyStamped && Identity.NeighborNodeGuids.Count > 0;

        public override string ToString() =>
            $"MepNode[{ElementId.IntegerValueCompat()} role={Role} run={RunGuid.ToString().Substring(0, 8)}]";
    }

    internal static class ElementIdCompat {
        /// <summary>
        /// Looks for the 64-bit Value property first, then the older IntegerValue. It returns -1
        /// for a null id or when neither property yields a number.
        /// </summary>
        public static long IntegerValueCompat(this ElementId id) {
            if (id == null) return -1;
            var p64 = typeof(ElementId).GetProperty("Value");
            if (p64 != null) {
                var v = (object)p64.GetValue(id);
                if (v is long l) return l;
                if (v is int i) return i;
            }
            var p32 = typeof(ElementId).GetProperty("IntegerValue");
            if (p32 != null) {
                var v = (object)p32.GetValue(id);
                if (v is int i) return i;
            }
            return -1L;
        }
    }
}
