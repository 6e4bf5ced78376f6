/*
 * Finds which MEP hosts (MEPCurve or FabricationPart elements) already carry supports, by scanning
 * fabrication parts, family instances and direct shapes and resolving each support to its host.
 * ReadCore returns the set of host id values, starting from the hosts that trapeze membership
 * reports as verified. ReadSupportPoints walks the same elements in the same order but returns
 * each host's support centre points, plus the hosts that are known to be supported but have no
 * location. Both try a direct host link first, then the host unique id stamped in the instance
 * comment, then a legacy parameter. Damaged solid catalog hangers add their hosts to damagedHosts,
 * and one that keeps no host id at all throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Services.Hangers
{
    internal static class HangerOwnershipIndex
    {
        internal static HashSet<long> Read(Document doc, out HashSet<long> damagedHosts)
            => ReadCore(doc, out damagedHosts, false);

        /// <summary>
        /// The reconcile variant does not count the hosts of solid catalog hangers whose identity
        /// reads back correctly; only other support kinds and damaged solid hangers still count.
        /// </summary>
        internal static HashSet<long> ReadForCatalogReconcile(Document doc, out HashSet<long> damagedHosts)
            => ReadCore(doc, out damagedHosts, true);

        private static HashSet<long> ReadCore(Document doc, out HashSet<long> damagedHosts, bool ignoreVerifiedCatalog)
        {
            // The damagedHosts set comes from the trapeze query and is extended further down by
            // damaged solid catalog hangers.
            var hosts = TrapezeMembership.GetVerifiedSupportedHostIds(doc, out damagedHosts);
            foreach (FabricationPart part in new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
            {
                bool isHanger = part.IsAHanger();
                string uid = StampedParent(part, out bool legacyRack);
                // A part counts either when Revit reports it as a hanger or when its comment
                // carries one of the rack prefixes; rack-stamped parts can only be resolved
                // through the stamp.
                if (isHanger || legacyRack)
                {
                    bool added = false;
                    if (isHanger)
                    {
                        // The hosted info is disposed by the using statement. Its HostId is
                        // preferred, and the stamp is used only when that id is missing or is not
                        // an MEP host.
                        using var info = part.GetHostedInfo();
                        added = Add(doc, hosts, info?.HostId);
                    }
                    if (!added) AddUniqueId(doc, hosts, uid);
                }
            }
            foreach (FamilyInstance hanger in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                string fam = (hanger.Symbol?.Family?.Name ?? "").ToLowerInvariant();
                // Matches family names by substring after lowercasing, so a family named "Pipe
                // Clevis Hanger" qualifies.
                bool looksLikeHanger = new[] { "hanger", "support", "trapeze", "clevis", "clamp", "riser" }.Any(fam.Contains);
                string uid = StampedParent(hanger);
                if (looksLikeHanger || uid != null)
                {
                    // Add returns true even when the host is already in the set, so a valid host
                    // link always skips the fallbacks below.
                    if (Add(doc, hosts, hanger.Host?.Id)) continue;
                }
                // The stamp fallback runs for every instance that did not resolve through its
                // host, but a null uid makes it do nothing.
                AddUniqueId(doc, hosts, uid);
                if (looksLikeHanger)
                {
                    Parameter legacy = FFParamCompat.GetFF(hanger, "FentaRel_ParentId");
                    // Families that look like hangers may also carry a legacy string parameter
                    // holding the parent unique id, which is tried as a further source.
                    if (legacy != null && legacy.StorageType == StorageType.String) AddUniqueId(doc, hosts, legacy.AsString());
                }
            }
            foreach (DirectShape shape in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
            {
                // Solid catalog hangers always end with continue, so the stamped-comment fallback
                // at the bottom never applies to them.
                if (shape.ApplicationId == "FentaRel.SolidCatalogHanger")
                {
                    if (SolidCatalogHangerService.ReadHostIdentity(shape, out string uid, out string parentUid))
                    {
                        if (!ignoreVerifiedCatalog) AddUniqueId(doc, hosts, uid);
                    }
                    else
                    {
                        // A hanger that has lost its identity and has no host uid stops the whole
                        // read, because there is nothing to record it under.
                        if (string.IsNullOrWhiteSpace(uid))
                            throw new System.InvalidOperationException(
                                "An owned solid hanger has lost its persistent host and canonical parent identity. Review it before placing additional supports.");
                        // Otherwise the host and parent uids are recorded as damaged; each is
                        // added only if it resolves to an MEP host.
                        AddUniqueId(doc, damagedHosts, uid);
                        AddUniqueId(doc, damagedHosts, parentUid);
                    }
                    continue;
                }
                // For generic DirectShape hangers the host id value is decoded from
                // ApplicationDataId; when decoding fails or the id is not an MEP host, the comment
                // stamp is tried instead.
                if (shape.ApplicationId == "FentaRel.DirectShapeHanger" &&
                    DirectShapeBuilder.TryDecodeDataId(shape.ApplicationDataId, out _, out long hostValue, out _) &&
                    Add(doc, hosts, new ElementId(hostValue))) continue;
                AddStampedParent(doc, hosts, shape);
            }
            return hosts;
        }

        internal static Dictionary<long, List<XYZ>> ReadSupportPoints(Document doc, out HashSet<long> damagedHosts, out HashSet<long> unplaced)
        {
            var points = new Dictionary<long, List<XYZ>>();
            var withoutPlace = new HashSet<long>();
            // A null point puts the host into the unplaced set instead of the point list, so one
            // host can appear in both results.
            void Mark(long host, XYZ point)
            {
                if (point == null) { withoutPlace.Add(host); return; }
                if (!points.TryGetValue(host, out var list)) points[host] = list = new List<XYZ>();
                list.Add(point);
            }
            // Uses the same host test as Add, but records the centre of the support instead of
            // only the host id.
            bool MarkId(ElementId id, Element support)
            {
                if (id == null || id == ElementId.InvalidElementId) return false;
                Element host = doc.GetElement(id);
                if (!(host is MEPCurve) && !(host is FabricationPart)) return false;
                Mark(id.Value, Centre(support));
                return true;
            }
            void MarkUniqueId(string uid, Element support)
            {
                if (string.IsNullOrWhiteSpace(uid)) return;
                // An unresolvable uid gives a null id, and MarkId rejects it; a malformed uid may
                // throw ArgumentException, which is ignored.
                try { MarkId(doc.GetElement(uid)?.Id, support); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                catch (System.ArgumentException) { }
            }
            var hosts = TrapezeMembership.GetVerifiedSupportedHostIds(doc, out damagedHosts);
            // Verified points are requested only when at least one verified host exists.
            var verified = hosts.Count == 0 ? new Dictionary<long, List<XYZ>>()
                : TrapezeMembership.GetVerifiedSupportPoints(doc);
            foreach (long host in hosts)
            {
                if (verified.TryGetValue(host, out var vps) && vps.Count > 0)
                {
                    foreach (var vp in vps) Mark(host, vp);
                    continue;
                }
                // A verified host with no verified points is reported as unplaced rather than
                // dropped.
                withoutPlace.Add(host);
            }
            foreach (FabricationPart part in new FilteredElementCollector(doc).OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
            {
                bool isHanger = part.IsAHanger();
                string uid = StampedParent(part, out bool legacyRack);
                if (isHanger || legacyRack)
                {
                    bool added = false;
                    if (isHanger)
                    {
                        using var info = part.GetHostedInfo();
                        added = MarkId(info?.HostId, part);
                    }
                    if (!added) MarkUniqueId(uid, part);
                }
            }
            foreach (FamilyInstance hanger in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                string fam = (hanger.Symbol?.Family?.Name ?? "").ToLowerInvariant();
                bool looksLikeHanger = new[] { "hanger", "support", "trapeze", "clevis", "clamp", "riser" }.Any(fam.Contains);
                string uid = StampedParent(hanger);
                if (looksLikeHanger || uid != null)
                {
                    if (MarkId(hanger.Host?.Id, hanger)) continue;
                }
                MarkUniqueId(uid, hanger);
                if (looksLikeHanger)
                {
                    Parameter legacy = FFParamCompat.GetFF(hanger, "FentaRel_ParentId");
                    if (legacy != null && legacy.StorageType == StorageType.String)
                        MarkUniqueId(legacy.AsString(), hanger);
                }
            }
            foreach (DirectShape shape in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
            {
                if (shape.ApplicationId == "FentaRel.SolidCatalogHanger")
                {
                    // Unlike ReadCore there is no ignore flag here, so solid catalog hangers with
                    // a valid identity are always marked.
                    if (SolidCatalogHangerService.ReadHostIdentity(shape, out string uid, out string parentUid))
                        MarkUniqueId(uid, shape);
                    else
                    {
                        if (string.IsNullOrWhiteSpace(uid))
                            throw new System.InvalidOperationException(
                                "An owned solid hanger has lost its persistent host and canonical parent identity. Review it before placing additional supports.");
                        // Damaged solid hangers add to damagedHosts but contribute no point.
                        AddUniqueId(doc, damagedHosts, uid);
                        AddUniqueId(doc, damagedHosts, parentUid);
                    }
                    continue;
                }
                if (shape.ApplicationId == "FentaRel.DirectShapeHanger" &&
                    DirectShapeBuilder.TryDecodeDataId(shape.ApplicationDataId, out _, out long hostValue, out _) &&
                    MarkId(new ElementId(hostValue), shape)) continue;
                MarkUniqueId(StampedParent(shape), shape);
            }
            unplaced = withoutPlace;
            return points;
        }

        /// <summary>
        /// Takes the centre of the model bounding box, for example Min (0,0,0) and Max (2,4,6) give
        /// (1,2,3) before the box transform, and falls back to the location point. Regeneration
        /// failures propagate; any other failure yields null, and the host is then reported as
        /// unplaced.
        /// </summary>
        private static XYZ Centre(Element support)
        {
            try
            {
                var b = support.get_BoundingBox(null);
                if (b != null) return b.Transform.OfPoint((b.Min + b.Max) * 0.5);
                return (support.Location as LocationPoint)?.Point;
            }
            catch (RegenerationFailedException) { throw; }
            catch { return null; }
        }

        private static void AddStampedParent(Document doc, HashSet<long> hosts, Element hanger)
            => AddUniqueId(doc, hosts, StampedParent(hanger));

        private static string StampedParent(Element hanger)
            => StampedParent(hanger, out _);

        /// <summary>
        /// Reads the host unique id from an instance comment "FentaRel|Hanger|",
        /// "FentaRel|PipeRack|" or "FentaRel|PipeRackClamp|" followed by the id; legacyRack is set
        /// for the two rack prefixes.
        /// </summary>
        private static string StampedParent(Element hanger, out bool legacyRack)
        {
            legacyRack = false;
            Parameter p = hanger.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            string c = p != null && p.StorageType == StorageType.String ? p.AsString() : null;
            if (c == null) return null;
            // Prefixes are tested in this order, ignoring case, and the first match wins; for
            // example "FentaRel|Hanger|xyz" gives "xyz" with legacyRack false.
            foreach (string prefix in new[] { "FentaRel|Hanger|", "FentaRel|PipeRack|", "FentaRel|PipeRackClamp|" })
            {
                if (!c.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                string uid = c.Substring(prefix.Length);
                // legacyRack stays true even when the id after a rack prefix is blank and null is
                // returned.
                legacyRack = prefix != "FentaRel|Hanger|";
                if (prefix == "FentaRel|PipeRack|")
                {
                    // Only the PipeRack form carries text after a second bar, which is cut off,
                    // e.g. "FentaRel|PipeRack|abc|2" gives "abc".
                    int suffix = uid.IndexOf('|');
                    if (suffix >= 0) uid = uid.Substring(0, suffix);
                }
                return string.IsNullOrWhiteSpace(uid) ? null : uid;
            }
            return null;
        }

        private static void AddUniqueId(Document doc, HashSet<long> hosts, string uid)
        {
            if (string.IsNullOrWhiteSpace(uid)) return;
            // A uid that resolves to nothing gives a null id, which Add rejects; an
            // ArgumentException from a malformed uid is ignored.
            try { Add(doc, hosts, doc.GetElement(uid)?.Id); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            catch (System.ArgumentException) { }
        }

        /// <summary>
        /// Accepts only MEPCurve or FabricationPart hosts and returns true for any such host, even
        /// one already in the set.
        /// </summary>
        private static bool Add(Document doc, HashSet<long> hosts, ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId) return false;
            Element host = doc.GetElement(id);
            if (!(host is MEPCurve) && !(host is FabricationPart)) return false;
            hosts.Add(id.Value);
            return true;
        }
    }
}
