using System;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using FentaRel.Services.Clash.Core;

namespace FentaRel.Services.Clash
{
    /// <summary>
    /// Result of extracting one element.
    /// </summary>
    public sealed class ExtractionResult
    {
        /// <summary>The extracted body; null for Empty and Failed outcomes.</summary>
        public ClashMesh Mesh;

        public ExtractionOutcome Outcome;

        /// <summary>Catalog key of the element.</summary>
        public string Key;

        /// <summary>Human reason when Outcome is Empty or Failed; also set on Extracted
        /// when the walk saw something suspicious (missing instances, open shells).</summary>
        public string Reason = "";

        public long ElementId = -1;

        /// <summary>Document category name, or a marker when reading it threw.</summary>
        public string Category = "";

        public string ElementClass = "";

        /// <summary>Diagnostic notes, capped by ExtractorOptions.MaxNotes.</summary>
        public List<string> Notes = new List<string>();

        /// <summary>Triangle count of the body.</summary>
        public int Triangles;

        public int Vertices;

        /// <summary>Whole extraction time on the extraction thread, milliseconds.</summary>
        public double Ms;

        /// <summary>Time inside element.get_Geometry, cumulative over the retry.</summary>
        public double GeometryMs;

        /// <summary>Time walking and triangulating, cumulative over the retry.</summary>
        public double WalkMs;

        /// <summary>Valid closed solids accepted.</summary>
        public int SolidsKept;

        /// <summary>Solids removed as human-clearance boxes.</summary>
        public int SolidsDroppedClearance;

        /// <summary>Solids with no faces.</summary>
        public int SolidsDegenerate;

        /// <summary>Closed solids with zero or negative volume kept anyway (zero-thickness
        /// members); the mesh is not reported as closed.</summary>
        public int SolidsOpenShell;

        /// <summary>Loose surface meshes unioned (RVT stores some families this way).</summary>
        public int LooseMeshes;

        public int FacesTotal;

        public int FacesFailed;

        /// <summary>Instances whose GetInstanceGeometry or GetSymbolGeometry threw.</summary>
        public int InstanceAccessorFaults;

        /// <summary>Nested instances that produced no geometry at all. The mesh is partial.</summary>
        public int InstancesMissed;

        /// <summary>GeometryObjects whose handling threw and was skipped.</summary>
        public int ObjectsThrown;

        /// <summary>True when bodies are known to be missing, so the mesh understates the
        /// element. An Extracted result with this and a nonzero triangle count is not a
        /// failure to extract; it is an extraction known to be incomplete.</summary>
        public bool IsPartial => InstancesMissed > 0 || ObjectsThrown > 0;

        /// <summary>Resident bytes per triangle, for the log line.</summary>
        public double BytesPerTriangle =>
            Triangles == 0 || Mesh == null ? 0 : (double)Mesh.ApproxBytes / Triangles;

        /// <summary>Whether the fine pass had to be retried at Medium.</summary>
        public bool RetriedMedium;

        /// <summary>Number of solids in the final retained set.</summary>
        public int SolidCount;

        internal string WalkSummary() =>
            "solids kept " + SolidsKept
            + ", open-shell " + SolidsOpenShell
            + ", degenerate " + SolidsDegenerate
            + ", clearance dropped " + SolidsDroppedClearance
            + ", loose meshes " + LooseMeshes
            + ", faces failed " + FacesFailed + " of " + FacesTotal
            + ", instances missed " + InstancesMissed
            + " (accessor faults " + InstanceAccessorFaults + ")"
            + ", objects threw " + ObjectsThrown;

        internal void ResetWalkCounters()
        {
            SolidsKept = 0;
            SolidsDroppedClearance = 0;
            SolidsDegenerate = 0;
            SolidsOpenShell = 0;
            LooseMeshes = 0;
            FacesTotal = 0;
            FacesFailed = 0;
            InstanceAccessorFaults = 0;
            InstancesMissed = 0;
            ObjectsThrown = 0;
        }
    }

    /// <summary>
    /// Turns a live Revit element into a ClashMesh, safely.
    ///
    /// Every Revit exception is caught inside. A bad element cannot throw out of this
    /// method; it returns Failed or Empty with a reason. That is the point of the class.
    ///
    /// This must run on the Revit API thread, because Element and GeometryElement are
    /// not thread-safe. The caller is responsible for that.
    /// </summary>
    public static class ClashMeshExtractor
    {
        public static ExtractionResult Extract(Element element, string key, string source,
            Transform linkTransform, ExtractorOptions options)
        {
            options = options ?? new ExtractorOptions();
            var res = new ExtractionResult { Key = key };
            var sw = Stopwatch.StartNew();

            if (element == null)
            {
                res.Outcome = ExtractionOutcome.Failed;
                res.Reason = "null element";
                sw.Stop();
                res.Ms = sw.Elapsed.TotalMilliseconds;
                return res;
            }

            // Each metadata read is guarded separately, so one throwing property does not lose the
            // others or abort extraction.
            try { res.ElementId = element.Id.Value; } catch { }
            try { res.Category = element.Category?.Name ?? "(no category)"; }
            catch { res.Category = "(category threw)"; }
            res.ElementClass = element.GetType().Name;

            bool isFab = element is FabricationPart;
            // A null link transform means host coordinates; identity lets AddMesh skip the
            // per-point transform.
            Transform xf = linkTransform ?? Transform.Identity;
            double triLevel = ClampTriLevel(options.TriLevel);

            try
            {
                var soup = new Soup();
                bool includeNonVisible = isFab ? options.FabIncludeNonVisible : options.OtherIncludeNonVisible;

                WalkWithOptions(element, ViewDetailLevel.Fine, includeNonVisible, xf, triLevel, options, soup, res);

                if (soup.TriangleCount == 0 && isFab && options.RetryMediumForFab)
                {
                    res.RetriedMedium = true;
                    Note(res, options, "Fine pass gave 0 triangles (" + res.WalkSummary() + "); retried at Medium");
                    // The Fine pass's counters are cleared so the Medium pass's counts alone
                    // decide closure, partiality and the reason text; GeometryMs and WalkMs are
                    // not reset and keep accumulating over both passes.
                    res.ResetWalkCounters();
                    soup = new Soup();
                    // The retry always includes non-visible objects, whatever FabIncludeNonVisible
                    // says, to widen the search for any geometry at all.
                    WalkWithOptions(element, ViewDetailLevel.Medium, true, xf, triLevel, options, soup, res);
                }

                if (soup.TriangleCount > 0)
                {
                    // The mesh is claimed closed only when every face triangulated, at least one
                    // real solid was kept, and nothing came from loose meshes, open shells or
                    // missing bodies. Any one of these can leave holes.
                    bool closed = res.FacesFailed == 0 && res.SolidsKept > 0
                        && res.LooseMeshes == 0 && res.SolidsOpenShell == 0 && !res.IsPartial;

                    res.SolidCount = res.SolidsKept;

                    // The soup lists are copied to arrays here; the soup itself is dropped after
                    // this call.
                    res.Mesh = ClashMesh.Create(key, source, res.Category,
                        soup.Vertices.ToArray(), soup.Indices.ToArray(), closed, false, res.SolidsKept);
                    res.Mesh.ElementId = res.ElementId;
                    res.Outcome = ExtractionOutcome.Extracted;

                    if (res.IsPartial)
                        res.Reason = "extracted with bodies MISSING: "
                            + res.InstancesMissed + " nested instances, "
                            + res.ObjectsThrown + " objects threw; mesh not closed";
                    else if (res.SolidsOpenShell > 0)
                        res.Reason = res.SolidsOpenShell + " open-shell solids kept (volume <= 0); mesh not closed";
                }
                else if (isFab && options.ProxyFabWhenEmpty)
                {
                    string whyNot;
                    ClashMesh proxy = CuboidFromBoundingBox(element, xf, key, source, res.Category, out whyNot);
                    if (proxy != null)
                    {
                        proxy.ElementId = res.ElementId;
                        res.Mesh = proxy;
                        res.SolidCount = 1;
                        res.Outcome = ExtractionOutcome.Proxied;
                        res.Reason = "zero triangles at Fine" + (res.RetriedMedium ? " and Medium" : "")
                            + "; cuboid proxy from bounding box";
                    }
                    else
                    {
                        res.Outcome = ExtractionOutcome.Empty;
                        res.Reason = "zero triangles and no bounding box for a proxy (" + whyNot + ")";
                    }
                }
                else
                {
                    res.Outcome = ExtractionOutcome.Empty;
                    res.Reason = "zero triangles"
                        + (res.SolidsDroppedClearance > 0 ? " (" + res.SolidsDroppedClearance + " clearance solids dropped)" : "")
                        + (res.SolidsDegenerate > 0 ? " (" + res.SolidsDegenerate + " faceless solids)" : "")
                        + (res.IsPartial ? " (" + res.InstancesMissed + " instances missed, "
                            + res.ObjectsThrown + " objects threw)" : "");
                }
            }
            catch (Exception ex)
            {
                // Any mesh built before the throw is discarded, so a Failed result never carries
                // geometry.
                res.Mesh = null;
                res.Outcome = ExtractionOutcome.Failed;
                res.Reason = ex.GetType().Name + ": " + Flat(ex.Message, 160);
            }

            // Triangle and vertex counts come from the final mesh, which may be the cuboid proxy.
            // They stay zero for Empty and Failed.
            if (res.Mesh != null)
            {
                res.Triangles = res.Mesh.TriangleCount;
                res.Vertices = res.Mesh.VertexCount;
            }

            sw.Stop();
            res.Ms = sw.Elapsed.TotalMilliseconds;
            return res;
        }

        static void WalkWithOptions(
            Element element,
            ViewDetailLevel detail,
            bool includeNonVisible,
            Transform xform,
            double triLevel,
            ExtractorOptions options,
            Soup soup,
            ExtractionResult r)
        {
            var opt = new Options
            {
                DetailLevel = detail,
                ComputeReferences = false,
                IncludeNonVisibleObjects = includeNonVisible,
            };

            var tGeom = Stopwatch.StartNew();
            GeometryElement ge = element.get_Geometry(opt);
            tGeom.Stop();
            r.GeometryMs += tGeom.Elapsed.TotalMilliseconds;

            // A null GeometryElement leaves the soup empty, which the caller treats as zero
            // triangles, not as a failure.
            if (ge == null) return;

            var tWalk = Stopwatch.StartNew();
            Walk(element.Document, ge, xform, triLevel, options, soup, r, depth: 0);
            tWalk.Stop();
            r.WalkMs += tWalk.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Flattens a GeometryElement into the soup, descending into instances and
        /// unioning every shape whether it arrived as a Solid, a Mesh, or an instance.
        /// Depth is bounded so a bad parameter graph cannot recurse forever.
        /// </summary>
        static void Walk(
            Document doc,
            GeometryElement ge,
            Transform xform,
            double triLevel,
            ExtractorOptions options,
            Soup soup,
            ExtractionResult r,
            int depth)
        {
            // A depth of 17 or more stops the walk silently, and geometry below that depth is not
            // counted anywhere.
            if (ge == null || depth > 16) return;

            foreach (GeometryObject geoObj in ge)
            {
                if (geoObj == null) continue;

                try
                {
                    if (geoObj is Solid solid)
                    {
                        int solidFaces;
                        int shape = ClassifySolid(solid, out solidFaces);
                        // A faceless solid is skipped before the clearance test, so it counts as
                        // degenerate and never as dropped clearance.
                        if (shape == SolidNoFaces) { r.SolidsDegenerate++; continue; }

                        string clearReason;
                        // The clearance check runs before the kept or open-shell count, so a
                        // dropped solid never affects closure.
                        if (options.DropClearanceSolids && IsClearanceSolid(doc, solid, out clearReason))
                        {
                            r.SolidsDroppedClearance++;
                            Note(r, options, "dropped clearance solid: " + clearReason);
                            continue;
                        }

                        if (shape == SolidClosed)
                        {
                            r.SolidsKept++;
                        }
                        else
                        {
                            r.SolidsOpenShell++;
                            Note(r, options, "open-shell solid kept (volume <= 0, " + solidFaces + " faces)");
                        }

                        AddSolid(solid, xform, triLevel, options, soup, r);
                    }
                    else if (geoObj is Mesh mesh)
                    {
                        if (AddMesh(mesh, xform, soup)) r.LooseMeshes++;
                    }
                    else if (geoObj is GeometryInstance inst)
                    {
                        // Instance geometry already carries inst.Transform; only symbol
                        // geometry needs it pushed onto the parent transform. Both
                        // accessors are probed, because each one can be the thing that throws.
                        bool sawFault = false;
                        GeometryElement instGeo = null;
                        try { instGeo = inst.GetInstanceGeometry(); }
                        catch (Exception ex)
                        {
                            sawFault = true;
                            r.InstanceAccessorFaults++;
                            Note(r, options, "GetInstanceGeometry threw " + ex.GetType().Name + ": " + Flat(ex.Message, 80));
                        }

                        // An instance that returns an empty collection falls through to symbol
                        // geometry, not just one that threw.
                        if (instGeo != null && HasAny(instGeo))
                        {
                            // Instance geometry is already in the instance's placement, so only
                            // the parent transform is passed down.
                            Walk(doc, instGeo, xform, triLevel, options, soup, r, depth + 1);
                        }
                        else
                        {
                            GeometryElement symbolGeo = null;
                            try { symbolGeo = inst.GetSymbolGeometry(); }
                            catch (Exception ex)
                            {
                                sawFault = true;
                                r.InstanceAccessorFaults++;
                                Note(r, options, "GetSymbolGeometry threw " + ex.GetType().Name + ": " + Flat(ex.Message, 80));
                            }

                            if (symbolGeo != null)
                            {
                                Transform combined;
                                // Symbol geometry is in family coordinates. The parent transform
                                // is applied after the instance transform, for example parent ×
                                // instance.
                                try { combined = xform.Multiply(inst.Transform); }
                                catch (Exception ex)
                                {
                                    combined = xform;
                                    Note(r, options, "GeometryInstance.Transform threw " + ex.GetType().Name + "; parent transform used");
                                }
                                Walk(doc, symbolGeo, combined, triLevel, options, soup, r, depth + 1);
                            }
                            else if (sawFault)
                            {
                                r.InstancesMissed++;
                                Note(r, options, "nested instance MISSED: no geometry after accessor failure");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One bad object is skipped and counted, and the loop continues, so the rest
                    // of the element still contributes.
                    r.ObjectsThrown++;
                    Note(r, options, geoObj.GetType().Name + " threw " + ex.GetType().Name + ": " + Flat(ex.Message, 160));
                }
            }
        }

        /// <summary>
        /// Any throw while enumerating is treated as "no geometry", which sends the caller to the
        /// symbol accessor.
        /// </summary>
        static bool HasAny(GeometryElement ge)
        {
            try
            {
                foreach (GeometryObject obj in ge)
                    if (obj != null) return true;
            }
            catch { }
            return false;
        }

        const int SolidNoFaces = 0;
        const int SolidClosed = 1;
        const int SolidOpenShell = 2;

        static int ClassifySolid(Solid solid, out int faces)
        {
            faces = 0;
            try
            {
                // Any failure while reading the faces classifies the solid as faceless rather than
                // propagating.
                if (solid == null || solid.Faces == null) return SolidNoFaces;
                faces = solid.Faces.Size;
                if (faces <= 0) return SolidNoFaces;
            }
            catch { return SolidNoFaces; }

            // Volume throws on some open solids. A solid that has faces but cannot
            // report a positive volume is still real geometry; it just is not closed.
            // It is kept and counted, and the mesh as a whole is then not reported closed.
            try { return solid.Volume > 0 ? SolidClosed : SolidOpenShell; }
            catch { return SolidOpenShell; }
        }

        /// <summary>
        /// True when the solid is one of Revit's electrical clearance objects. These are
        /// the green equipment access boxes; they would otherwise enter the soup and turn
        /// every pair of equipment into a hit.
        ///
        /// Only the graphics style name and its category name are consulted.
        /// </summary>
        static bool IsClearanceSolid(Document doc, Solid solid, out string reason)
        {
            reason = null;
            try
            {
                ElementId gsid = ((GeometryObject)solid).GraphicsStyleId;
                if (gsid == null || gsid == ElementId.InvalidElementId || doc == null)
                    return false;

                if (!(doc.GetElement(gsid) is GraphicsStyle gs)) return false;

                string gsName = "";
                string catName = "";
                try { gsName = gs.Name ?? ""; } catch { }
                try { catName = gs.GraphicsStyleCategory?.Name ?? ""; } catch { }

                // Substring match, ignoring case, on either name; any style or subcategory
                // containing "clearance" is dropped.
                bool matched = gsName.IndexOf("clearance", StringComparison.OrdinalIgnoreCase) >= 0
                    || catName.IndexOf("clearance", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!matched) return false;

                double vol = 0;
                // Volume is read only for the note; if it throws, the note shows 0.
                try { vol = solid.Volume; } catch { }
                reason = "style='" + gsName + "' subcat='" + catName + "' vol=" + vol.ToString("0.####") + " ft3";
                return true;
            }
            catch { return false; }
        }

        /// <summary>Triangulates every face of a solid. A face that throws or triangulates
        /// to nothing is counted as FacesFailed, and the mesh no longer claims closure.</summary>
        static void AddSolid(Solid solid, Transform xform, double triLevel,
            ExtractorOptions options, Soup soup, ExtractionResult r)
        {
            foreach (Face face in solid.Faces)
            {
                r.FacesTotal++;
                Mesh mesh = null;
                try { mesh = face.Triangulate(triLevel); }
                catch (Exception ex)
                {
                    r.FacesFailed++;
                    Note(r, options, "face Triangulate threw " + ex.GetType().Name);
                    continue;
                }
                // A face that yields no triangles leaves a hole, so it counts as failed the same
                // as a throw.
                if (mesh == null || mesh.NumTriangles <= 0) { r.FacesFailed++; continue; }
                if (!AddMesh(mesh, xform, soup))
                {
                    r.FacesFailed++;
                    Note(r, options, "face mesh unreadable (Vertices or a triangle threw)");
                }
            }
        }

        /// <summary>
        /// Appends one Revit mesh to the soup, carried through the transform, with indices
        /// offset by the current vertex count. Returns false when the mesh is empty or
        /// unreadable, so the caller can decide whether that matters.
        ///
        /// A mesh that throws part way through is rolled back: the vertex and index lists
        /// are returned to their starting length, so a failed mesh never leaves vertices
        /// behind that no kept triangle references.
        /// </summary>
        static bool AddMesh(Mesh mesh, Transform xform, Soup soup)
        {
            if (mesh == null) return false;

            int tris;
            try { tris = mesh.NumTriangles; } catch { return false; }
            if (tris <= 0) return false;

            IList<XYZ> verts;
            try { verts = mesh.Vertices; } catch { return false; }
            if (verts == null || verts.Count == 0) return false;

            // Indices in the Revit mesh are local, so they are shifted by the vertices already in
            // the soup. If the soup holds 10 vertices, local index 2 becomes 12.
            int vertBase = soup.VertexCount;
            // These marks are taken before any append, so rollback returns both lists exactly to
            // this point.
            int vertMark = soup.Vertices.Count;
            int idxMark = soup.Indices.Count;

            bool noXf = xform == null || xform.IsIdentity;

            try
            {
                foreach (XYZ v in verts)
                {
                    XYZ p = noXf ? v : xform.OfPoint(v);
                    soup.Vertices.Add(p.X);
                    soup.Vertices.Add(p.Y);
                    soup.Vertices.Add(p.Z);
                }

                for (int i = 0; i < tris; i++)
                {
                    MeshTriangle t = mesh.get_Triangle(i);
                    soup.Indices.Add(vertBase + (int)t.get_Index(0));
                    soup.Indices.Add(vertBase + (int)t.get_Index(1));
                    soup.Indices.Add(vertBase + (int)t.get_Index(2));
                }
                return true;
            }
            catch
            {
                // Vertices are removed along with indices so no orphan vertex stays without a kept
                // triangle.
                soup.Vertices.RemoveRange(vertMark, soup.Vertices.Count - vertMark);
                soup.Indices.RemoveRange(idxMark, soup.Indices.Count - idxMark);
                return false;
            }
        }

        /// <summary>
        /// Last resort for a fabrication part whose solids were all dropped or degenerate:
        /// an 8-corner cuboid built from the view-independent bounding box. The proxy is
        /// axis-aligned in whatever coordinate space the box reports; for a host with its
        /// own transform the corners are carried through that transform. The caller marks
        /// the result Outcome.Proxied so no clash is ever claimed as proven against it.
        /// </summary>
        static ClashMesh CuboidFromBoundingBox(Element element, Transform xform, string key,
            string source, string category, out string why)
        {
            why = null;
            BoundingBoxXYZ bb = null;
            // A null view asks for the model bounding box, not one cropped to a view.
            try { bb = element.get_BoundingBox(null); }
            catch (Exception ex) { why = "get_BoundingBox threw " + ex.GetType().Name; }

            if (bb == null)
            {
                why = why ?? "get_BoundingBox returned null";
                return null;
            }

            XYZ min;
            XYZ max;
            Transform bxf;
            try
            {
                min = bb.Min;
                max = bb.Max;
                bxf = bb.Transform ?? Transform.Identity;
            }
            catch (Exception ex)
            {
                why = "bounding box read threw " + ex.GetType().Name;
                return null;
            }

            // A zero or inverted extent on any axis would give a degenerate cuboid, so no proxy is
            // built.
            if (max.X - min.X <= 0 || max.Y - min.Y <= 0 || max.Z - min.Z <= 0)
            {
                why = "bounding box is flat";
                return null;
            }

            // The box's own transform is applied first, then the link transform, matching the
            // order used for nested instances.
            Transform total = (xform ?? Transform.Identity).Multiply(bxf);

            double[] verts = new double[24];
            int k = 0;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose max over min on X, Y and Z. For example, i = 5 is
                // (maxX, minY, maxZ).
                var corner = new XYZ(
                    (i & 1) == 0 ? min.X : max.X,
                    (i & 2) == 0 ? min.Y : max.Y,
                    (i & 4) == 0 ? min.Z : max.Z);
                XYZ p = total.IsIdentity ? corner : total.OfPoint(corner);
                verts[k++] = p.X;
                verts[k++] = p.Y;
                verts[k++] = p.Z;
            }

            // Outward winding on every face, so ray casts and inside tests agree.
            // Corner indexing is i = x + 2y + 4z.
            int[] idx = new int[]
            {
                0, 2, 1,  1, 2, 3,   // -x
                4, 5, 6,  5, 7, 6,   // +x
                0, 1, 4,  1, 5, 4,   // -y
                2, 6, 3,  3, 6, 7,   // +y
                0, 4, 2,  2, 4, 6,   // -z
                1, 3, 5,  3, 7, 5    // +z
            };

            // The cuboid is both closed and marked as a proxy, and it counts as one solid.
            return ClashMesh.Create(key, source, category, verts, idx, true, true, 1);
        }

        static double ClampTriLevel(double v)
        {
            // The level is kept in 0.02 to 1.0. NaN and values below 0.02 become 0.02, so a bad
            // option can never ask for no detail.
            if (double.IsNaN(v) || v < 0.02) return 0.02;
            if (v > 1.0) return 1.0;
            return v;
        }

        static void Note(ExtractionResult r, ExtractorOptions o, string s)
        {
            // Once MaxNotes is reached, further notes are dropped silently; the counters still
            // record every event.
            if (r.Notes.Count < o.MaxNotes) r.Notes.Add(s);
        }

        internal static string Flat(string s, int max = 160)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Replace("\r", " ").Replace("\n", " ").Trim();
            // Example: a 200-character message with max 160 keeps 160 characters followed by
            // "...".
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        sealed class Soup
        {
            public readonly List<double> Vertices = new List<double>();
            public readonly List<int> Indices = new List<int>();
            /// <summary>
            /// Vertices holds flat x, y, z triples, so counts are a third of the list length.
            /// Indices likewise holds three per triangle.
            /// </summary>
            public int VertexCount => Vertices.Count / 3;
            public int TriangleCount => Indices.Count / 3;
        }
    }
}
