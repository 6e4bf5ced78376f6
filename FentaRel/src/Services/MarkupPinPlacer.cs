using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    /// <summary>
    /// Creates markup pin + tag elements in the Revit model, tied to DB markups by id:
    /// a red flag-shaped DirectShape + a "❖ FF" TextNote tag. Re-running updates pins that
    /// already exist for an id and replaces the previous tags in the view, so a second click
    /// gives one clean pin set.
    /// </summary>
    internal static class MarkupPinPlacer
    {
        /// <summary>One pin request = one DB markup. PinTip is in Revit internal units (feet).</summary>
        internal sealed class PinRequest
        {
            public string Id;      // markup id — ties the element to the markup row
            public string Body;    // markup text, e.g., "A6.2/8 crown repairs"
            public XYZ PinTip;     // flag pole base; tag defaults to this point
            public XYZ TagPoint;   // optional override; defaults to PinTip
        }

        private const string AppId = "FentaRel";
        private const string TagToken = "❖ FF";
        private const string MaterialName = "FentaRel Markup";

        /// <summary>Replace-all: existing FentaRel markup pins in the model are
        /// matched by DB id (ApplicationData) so a second click updates in place without duplicating.</summary>
        public static void Place(Document doc, IList<PinRequest> requests,
            out int pins, out int tags, out bool view2d)
        {
            pins = 0;
            tags = 0;

            // Resolved once per call and shared by every pin; if lookup and creation both fail
            // this is InvalidElementId and the solids are built with no material.
            ElementId matId = GetOrCreateRedMaterial(doc);

            // Index existing markup pins by FentaRel id so re-runs update rather than duplicate.
            Dictionary<string, DirectShape> existing = FindExistingPins(doc);

            // Tags go as TextNote elements in the active view when — and only when — that
            // view is a real 2D view. A 3D view isn't a valid host for TextNote.Create.
            View view = null;
            // Reading ActiveView can throw when the document is closing; a null view just means no
            // tags are placed.
            try { view = doc.ActiveView; } catch { /* doc torn down */ }
            view2d = view != null && !view.IsTemplate
                && (view is ViewPlan || view is ViewSection || view is ViewDrafting);
            // Looked up only for 2D views. If no text type exists, pins are still placed but every
            // tag is skipped.
            ElementId ttId = view2d ? GetTextNoteTypeId(doc) : ElementId.InvalidElementId;

            // Delete the previous run's tags in this view before re-creating
            // (simplest idempotency for the 2D half; the 3D pins carry ApplicationData).
            if (view2d) DeleteExistingTags(doc, view);

            foreach (PinRequest r in requests)
            {
                // Null requests or requests without a tip are skipped entirely, so neither a pin
                // nor a tag is produced and no counter moves.
                if (r == null || r.PinTip == null) continue;

                Solid marker = BuildMarkerSolid(r.PinTip, matId);
                if (marker != null)
                {
                    bool reused = false;
                    // Reuse needs a non-empty id. Requests with a null or empty id always create a
                    // new shape, so repeating them duplicates pins.
                    if (!string.IsNullOrEmpty(r.Id) && existing.TryGetValue(r.Id, out DirectShape ds))
                    {
                        // A shape that rejects the new geometry is left as it is, and a second pin
                        // is created beside it.
                        try { ds.SetShape(new List<GeometryObject> { marker }); pins++; reused = true; }
                        catch { /* stale/invalid — fall through to create */ }
                    }
                    if (!reused)
                    {
                        try
                        {
                            ds = DirectShape.CreateElement(doc,
                                new ElementId(BuiltInCategory.OST_GenericModel));
                            ds.ApplicationId = AppId;
                            // Null is stored as empty, which FindExistingPins ignores, so id-less
                            // pins are never found again.
                            ds.ApplicationDataId = r.Id ?? "";
                            ds.SetShape(new List<GeometryObject> { marker });
                            try { ds.Name = "FF Markup"; } catch { /* name optional */ }
                            try
                            {
                                Parameter cm = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                                // The comment is written only on creation; reused pins keep the
                                // label from the run that created them.
                                if (cm != null && !cm.IsReadOnly) cm.Set(MarkupLabel(r.Body));
                            }
                            catch { /* comments field optional */ }
                            pins++;
                        }
                        catch { /* this pin's geometry failed — skip it, keep going */ }
                    }
                }

                if (view2d && ttId != ElementId.InvalidElementId)
                {
                    try
                    {
                        // The tag is placed even when the marker solid failed, so the tags count
                        // can exceed the pins count.
                        XYZ tp = r.TagPoint ?? r.PinTip;
                        TextNote.Create(doc, view.Id, tp, TagToken + "  " + MarkupLabel(r.Body), ttId);
                        tags++;
                    }
                    catch { /* place failed for this tag — skip, keep going */ }
                }
            }
        }

        /// <summary>Red flag on a short pole standing on the tip point; falls back to a small
        /// red cube floating above the tip if the flag geometry is rejected.</summary>
        private static Solid BuildMarkerSolid(XYZ tipPoint, ElementId matId)
        {
            var opts = new SolidOptions(matId, ElementId.InvalidElementId);

            // Flag profile in the XZ plane, extruded 0.15 ft along Y.
            try
            {
                // Every profile coordinate is multiplied by this, e.g. the 0.70 ft flag width
                // becomes 0.77 ft.
                double s = 1.1;   // scale up ~10%
                XYZ baseP = tipPoint;
                XYZ u = XYZ.BasisX;
                XYZ up = XYZ.BasisZ;
                var pts = new[]
                {
                    (-0.35 * s, 1.00 * s),   // top-left
                    ( 0.35 * s, 1.00 * s),   // top-right
                    ( 0.35 * s, 0.45 * s),   // bottom-right
                    ( 0.12 * s, 0.45 * s),   // ┐ junction at pole
                    ( 0.00 * s, 0.00 * s),   // └ pole base back at tipPoint
                    (-0.12 * s, 0.45 * s),
                    (-0.35 * s, 0.45 * s),
                }.Select(p => baseP + u * p.Item1 + up * p.Item2).ToList();
                var loop = new CurveLoop();
                for (int i = 0; i < pts.Count; i++)
                    loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
                // The direction follows the loop winding so the extrusion comes out as a valid
                // solid whichever way the points run.
                XYZ n = loop.IsCounterclockwise(XYZ.BasisY) ? XYZ.BasisY : -XYZ.BasisY;
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, n, 0.15, opts);
            }
            catch { /* flag failed → try the cube below */ }

            // Fallback: 0.8 ft square cube base, 0.64 ft tall, floating 0.4 ft above tip.
            try
            {
                double w = 0.4;
                // The 0.4 ft lift and half-width w give a 0.8 × 0.8 ft base; its height is w * 1.6
                // = 0.64 ft.
                XYZ baseP = tipPoint + new XYZ(0, 0, 0.4);
                var cubePts = new List<XYZ>
                {
                    baseP + new XYZ(-w, -w, 0.0),
                    baseP + new XYZ( w, -w, 0.0),
                    baseP + new XYZ( w,  w, 0.0),
                    baseP + new XYZ(-w,  w, 0.0),
                };
                var cube = new CurveLoop();
                for (int i = 0; i < 4; i++) cube.Append(Line.CreateBound(cubePts[i], cubePts[(i + 1) % 4]));
                XYZ n = cube.IsCounterclockwise(XYZ.BasisZ) ? XYZ.BasisZ : -XYZ.BasisZ;
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { cube }, n, w * 1.6, opts);
            }
            catch { return null; }
        }

        private static ElementId GetOrCreateRedMaterial(Document doc)
        {
            foreach (Material m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
            {
                // Matched by exact, case-sensitive name, so a material renamed in the model is not
                // found and a new one is created.
                if (string.Equals(m.Name, MaterialName, StringComparison.Ordinal)) return m.Id;
            }
            try
            {
                ElementId id = Material.Create(doc, MaterialName);
                if (doc.GetElement(id) is Material m)
                {
                    m.Color = new Color(226, 40, 40);
                    m.Transparency = 0;
                    try { m.UseRenderAppearanceForShading = false; } catch { /* ignore */ }
                }
                return id;
            }
            catch { return ElementId.InvalidElementId; }
        }

        private static Dictionary<string, DirectShape> FindExistingPins(Document doc)
        {
            var result = new Dictionary<string, DirectShape>();
            foreach (DirectShape d in new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>())
            {
                if (!string.Equals(d.ApplicationId, AppId, StringComparison.Ordinal)) continue;
                string dataId = d.ApplicationDataId;
                // With several pins sharing one id, only the first one collected gets updated; the
                // others stay untouched.
                if (string.IsNullOrEmpty(dataId) || result.ContainsKey(dataId)) continue;
                result[dataId] = d;
            }
            return result;
        }

        /// <summary>The project's default Text Type (or the first one present).</summary>
        private static ElementId GetTextNoteTypeId(Document doc)
        {
            ElementId id = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            // Null and invalid ids both fall back to the first text type found in the document.
            if (id != null && id != ElementId.InvalidElementId) return id;
            foreach (TextNoteType t in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>())
                return t.Id;
            return ElementId.InvalidElementId;
        }

        private static void DeleteExistingTags(Document doc, View view)
        {
            var ids = new List<ElementId>();
            foreach (TextNote n in new FilteredElementCollector(doc, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>())
            {
                string text = null;
                try { text = n.Text; } catch { /* deleted/invalid */ }
                // Any text note in this view whose text starts with the token is deleted,
                // including ones typed by hand with that prefix.
                if (text != null
                    && text.StartsWith(TagToken, StringComparison.Ordinal))
                    ids.Add(n.Id);
            }
            if (ids.Count > 0) { try { doc.Delete(ids); } catch { /* best effort */ } }
        }

        private static string MarkupLabel(string body)
        {
            string t = body ?? "";
            // Bodies over 90 characters keep their first 90 plus an ellipsis, e.g. 120 characters
            // become 91.
            if (t.Length > 90) t = t.Substring(0, 90) + "…";
            return t;
        }
    }
}
