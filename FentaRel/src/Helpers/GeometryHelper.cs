using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace FentaRel.Helpers
{
    /// <summary>
    /// Helpers de geometría compartidos por los comandos de detección e implementación.
    /// </summary>
    public static class GeometryHelper
    {
        /// <summary>
        /// Extrae el solid sólido más grande de un elemento.
        /// </summary>
        /// <param name="element">Elemento del que extraer la geometría.</param>
        /// <returns>El <see cref="Solid"/> de mayor volumen, o null si no se encuentra.</returns>
        public static Solid GetSolid(Element element)
        {
            if (element == null) return null;

            // -- Fabrication parts:
            //      1) Try the solid extracted without a view.
            //      2) If none is found, extract it through the geometry cache 3D view.
            //      3) As a last resort, build a cuboid from the element's bounding box.
            if (element is FabricationPart)
            {
                var liveOpts = new Options
                {
                    ComputeReferences = true,
                    DetailLevel = ViewDetailLevel.Fine,
                    IncludeNonVisibleObjects = true
                };
                // The first attempt uses no view, so the result does not depend on which view the
                // user has open. The view-based attempt runs only when this one yields nothing.
                Solid direct = ExtractLargestSolid(element.get_Geometry(liveOpts));
                if (direct != null) return direct;

                // -- View-based extraction through the geometry cache 3D view.
                View3D activeView = EnsureGeometryCacheView(element.Document);
                if (activeView != null)
                {
                    // References are off here because this pass only needs volume. The cache view
                    // hides every category it can, yet it is still passed as the view context for
                    // parts that expose solids only through a view.
                    Solid viaViewSolid = ExtractLargestSolid(element.get_Geometry(new Options
                    {
                        ComputeReferences = false,
                        IncludeNonVisibleObjects = true,
                        View = activeView
                    }));
                    if (viaViewSolid != null) return viaViewSolid;
                }

                // The model-space bounding box is used because it is the last resort; a part with
                // no box at all ends as null.
                return CuboidFromBoundingBox(element.get_BoundingBox(null));
            }

            // -- Normal elements (walls, floors, structural, etc.) --
            var opt = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = true };
            Solid best = ExtractLargestSolid(element.get_Geometry(opt));
            if (best != null) return best;

            // Fallback: extract solid from bounding box.
            return CuboidFromBoundingBox(element.get_BoundingBox(null));
        }

        /// <summary>
        /// Extrae el solid sólido más grande de un elemento cuando se consulta dentro de una vista activa.
        /// </summary>
        public static Solid GetSolidInView(Element element, View view)
        {
            var opt = new Options
            {
                ComputeReferences = true,
                View = view
            };

            Solid best = ExtractLargestSolid(element.get_Geometry(opt));
            if (best != null) return best;

            // Fabrication Parts no siempre exponen Solid útiles en la vista. Mantén
            // el fallback por bounding box solo para ellos; en otros elementos puede
            // ampliar falsamente la geometría y producir candidatos espurios.
            if (element is FabricationPart)
                return CuboidFromBoundingBox(element.get_BoundingBox(view));

            return null;
        }

        /// <summary>
        /// Returns the first non-template 3D view in the document, or null if none exist.
        /// </summary>
        private static View3D GetDefault3DView(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate);
            }
            catch { return null; }
        }

        // Name of the 3D view used to extract geometry independently of the view the user has active.
        private const string GeometryCacheViewName = "FentaRel_GeometryCache";

        /// <summary>
        /// Devuelve la vista 3D de trabajo con el nombre <see cref="GeometryCacheViewName"/>: la reutiliza si
        /// ya existe en el documento o la crea como vista isométrica la primera vez que se pide.
        /// </summary>
        /// <remarks>
        /// La vista se deja con nivel de detalle bajo, sin caja de recorte ni caja de sección y con todas
        /// las categorías que lo permiten ocultas. Si no se puede crear, se devuelve la primera vista 3D
        /// que no sea plantilla.
        /// </remarks>
        internal static View3D EnsureGeometryCacheView(Document doc)
        {
            if (doc == null) return null;
            try
            {
                // Reuse an existing FentaRel cache 3D view (e.g. created in a previous session).
                View3D cache = new FilteredElementCollector(doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate
                        && string.Equals(v.Name, GeometryCacheViewName, StringComparison.OrdinalIgnoreCase));
                // The name match ignores case, so a user view with the same name in different case
                // is reused and gets its settings and category visibility overwritten.
                if (cache != null)
                {
                    // Reapply the view settings on the existing cache view.
                    try { cache.DetailLevel = ViewDetailLevel.Coarse; } catch { }
                    try { cache.CropBoxActive = false; } catch { }
                    try { cache.IsSectionBoxActive = false; } catch { }
                    try { HideEveryCategoryIn(cache); } catch { }
                    return cache;
                }
            }
            catch { }

            try
            {
                ElementId isoId = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional)?.Id;
                // If the document has no 3D view family type, the first non-template 3D view is
                // used instead. That view is the user's own and is not hidden or reset.
                if (isoId == null || isoId == ElementId.InvalidElementId)
                    return GetDefault3DView(doc); // safety-net fallback if the doc has no 3D view type.

                // Creating a view changes the document, so this path needs an open transaction.
                // Without one it throws and falls back to an existing 3D view.
                View3D cache = View3D.CreateIsometric(doc, isoId);
                if (cache == null) return GetDefault3DView(doc);

                // If renaming fails, the next call will not find this view and will create another
                // one.
                try { cache.Name = GeometryCacheViewName; } catch { }

                // No crop or section box constraints on the cache view.
                try { cache.CropBoxActive = false; } catch { }
                try { cache.CropBoxVisible = false; } catch { }
                try { cache.IsSectionBoxActive = false; } catch { }

                try { cache.DetailLevel = ViewDetailLevel.Coarse; } catch { }

                try { HideEveryCategoryIn(cache); } catch { }

                return cache;
            }
            catch
            {
                // If ViewFamily.ThreeDimensional creation fails for any reason, fall back to the
                // user's own first 3D view instead of returning null.
                return GetDefault3DView(doc);
            }
        }

        /// <summary>
        /// Loops every category in <paramref name="view"/>'s owner document and hides each one whose
        /// visibility can be controlled in that view. Categories that refuse are skipped.
        /// </summary>
        private static void HideEveryCategoryIn(View view)
        {
            if (view == null) return;
            Document doc = view.Document;
            if (doc == null) return;

            var hidableCategories = new System.Collections.Generic.List<ElementId>();
            foreach (Category cat in doc.Settings.Categories)
            {
                if (cat == null) continue;
                // Categories are gathered first and hidden afterwards. Each hide is tried on its
                // own so that one category that refuses does not stop the others.
                if (cat.get_AllowsVisibilityControl(view)) hidableCategories.Add(cat.Id);
            }

            if (hidableCategories.Count == 0) return;

            foreach (ElementId catId in hidableCategories)
            {
                try { view.SetCategoryHidden(catId, true); } catch { }
            }
        }

        /// <summary>
        /// Construye un prisma rectangular sólido que ocupa todo el bounding box.
        /// Útil como alternativa cuando no se obtiene geometría de sólido.
        /// </summary>
        public static Solid CuboidFromBoundingBox(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;

            try
            {
                var min = bb.Min;
                var max = bb.Max;

                double grosor = max.X - min.X;
                double anchura = max.Y - min.Y;
                double altura = max.Z - min.Z;

                // Skip degenerate bounding boxes.
                if (grosor <= 0.000001 || anchura <= 0.000001 || altura <= 0.000001)
                    return null;

                XYZ v1 = new XYZ(min.X, min.Y, min.Z);
                XYZ v2 = new XYZ(max.X, min.Y, min.Z);
                XYZ v3 = new XYZ(max.X, max.Y, min.Z);
                XYZ v4 = new XYZ(min.X, max.Y, min.Z);

                var curveLoop = CurveLoop.Create(new System.Collections.Generic.List<Autodesk.Revit.DB.Curve>
                {
                    Line.CreateBound(v1, v2),
                    Line.CreateBound(v2, v3),
                    Line.CreateBound(v3, v4),
                    Line.CreateBound(v4, v1)
                });

                var loops = new System.Collections.Generic.List<CurveLoop> { curveLoop };
                // The loop lies on the box's bottom face (Z = min.Z), so extruding it up along +Z
                // by the box height fills the box exactly; a box 2 x 3 x 4 ft becomes a 2 x 3 base
                // raised 4 ft. The box's Transform is not applied, so Min and Max are taken as
                // model coordinates.
                return GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, altura);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extrae el <see cref="Solid"/> con mayor volumen de un <see cref="GeometryElement"/>,
        /// recorriendo recursivamente los <see cref="GeometryInstance"/>.
        /// </summary>
        private static Solid ExtractLargestSolid(GeometryElement geomElem)
        {
            if (geomElem == null) return null;

            Solid best = null;
            // Starting at zero means a zero-volume solid is never chosen; if every solid is empty
            // the result stays null and callers fall back to the bounding box.
            double bestVol = 0;

            CollectLargestSolid(geomElem, ref best, ref bestVol);

            return best;
        }

        private static void CollectLargestSolid(GeometryElement geomElem, ref Solid best, ref double bestVol)
        {
            if (geomElem == null) return;

            foreach (GeometryObject geomObj in geomElem)
            {
                // A strictly larger volume is needed to replace the best, so on equal volumes the
                // first solid found wins. Faceless solids are skipped because bounding-box or
                // view-less extraction can return empty solids with zero or undefined volume.
                if (geomObj is Solid solid && solid.Faces.Size > 0 && solid.Volume > bestVol)
                {
                    best = solid;
                    bestVol = solid.Volume;
                }
                else if (geomObj is GeometryInstance inst)
                {
                    // Instance geometry is already transformed into model space, so solids from
                    // nested families compare directly with top-level ones.
                    CollectLargestSolid(inst.GetInstanceGeometry(), ref best, ref bestVol);
                }
            }
        }

        /// <summary>
        /// Obtiene el punto central del bounding box de un elemento.
        /// </summary>
        public static XYZ GetCenter(Element element)
        {
            var bb = element.get_BoundingBox(null);
            // With no bounding box the result is the origin, which callers cannot tell apart from
            // a real centre at zero.
            if (bb == null) return XYZ.Zero;
            return (bb.Min + bb.Max) * 0.5;
        }

        /// <summary>
        /// Obtiene el centro del bounding box de un elemento en una vista activa.
        /// </summary>
        public static XYZ GetCenterInView(Element element, View view)
        {
            var bb = element.get_BoundingBox(view);
            // If the view gives no box, the model-space centre is used instead.
            return bb == null ? GetCenter(element) : (bb.Min + bb.Max) * 0.5;
        }

        /// <summary>
        /// Punto representativo para una etiqueta inteligente en la vista indicada.
        /// Para elementos con curva de ubicación usa su punto medio; si no, intenta anclar sobre la
        /// cara plana más grande orientada hacia el observador y, en último caso, usa el centro del
        /// bounding box en la vista.
        /// </summary>
        public static XYZ GetSmartTagAnchorInView(Element element, View view)
        {
            if (element?.Location is LocationCurve locationCurve && locationCurve.Curve != null)
            {
                // Normalized parameter 0.5 is the midpoint along the curve's parameter, which
                // gives the geometric middle for lines and arcs.
                try { return locationCurve.Curve.Evaluate(0.5, true); }
                catch { }
            }

            try
            {
                var opt = new Options
                {
                    ComputeReferences = false,
                    IncludeNonVisibleObjects = true,
                    View = view
                };
                var geom = element.get_Geometry(opt);
                if (geom == null) return GetCenterInView(element, view);

                XYZ viewerDir = GetViewerDirection(view);
                PlanarFace bestFace = null;
                double bestArea = 0;

                foreach (GeometryObject go in geom)
                {
                    Solid solid = go as Solid;
                    if (solid == null && go is GeometryInstance inst)
                        solid = GetLargestSolid(inst.GetInstanceGeometry());
                    if (solid == null) continue;

                    foreach (Face face in solid.Faces)
                    {
                        if (!(face is PlanarFace pf)) continue;
                        XYZ normal = pf.FaceNormal;
                        if (normal == null || normal.IsZeroLength()) continue;
                        // Only faces within 45 degrees of the viewer direction count, so side
                        // faces seen edge-on are never chosen as anchors.
                        if (normal.AngleTo(viewerDir) > Math.PI / 4.0) continue;

                        double area = face.Area;
                        if (area > bestArea)
                        {
                            bestArea = area;
                            bestFace = pf;
                        }
                    }
                }

                if (bestFace != null)
                {
                    var uv = bestFace.GetBoundingBox();
                    var mid = (uv.Min + uv.Max) * 0.5;
                    // The centre of the face's UV box may lie outside a non-rectangular face, such
                    // as an L-shaped face, but the point is still on the face's plane.
                    return bestFace.Evaluate(mid);
                }
            }
            catch { }

            return GetCenterInView(element, view);
        }

        private static XYZ GetViewerDirection(View view)
        {
            // Plan views always look down, so +Z is used for them without reading ViewDirection.
            if (view is ViewPlan)
                return XYZ.BasisZ;

            // ViewDirection points from the model towards the viewer, and the 45-degree test
            // compares face normals against it.
            try { return view.ViewDirection; }
            catch { return XYZ.BasisZ; }
        }

        private static Solid GetLargestSolid(GeometryElement ge)
        {
            Solid best = null;
            double bestVol = 0;
            foreach (GeometryObject go in ge)
            {
                if (go is Solid solid && solid.Volume > bestVol)
                {
                    best = solid;
                    bestVol = solid.Volume;
                }
            }
            return best;
        }

        /// <summary>
        /// Comprueba si dos bounding boxes se solapan en el plano XY (planta).
        /// </summary>
        /// <param name="padding">Margen extra en pies para la comprobación.</param>
        public static bool OverlapXY(BoundingBoxXYZ a, BoundingBoxXYZ b, double padding = 0.0)
        {
            if (a == null || b == null) return false;

            // Padding is added to both boxes, so the gap that still counts as overlap is 2 x
            // padding; with padding 0.5 ft, boxes 0.9 ft apart in X overlap. Z is ignored.
            return !(a.Max.X + padding < b.Min.X - padding) &&
                   !(b.Max.X + padding < a.Min.X - padding) &&
                   !(a.Max.Y + padding < b.Min.Y - padding) &&
                   !(b.Max.Y + padding < a.Min.Y - padding);
        }

        /// <summary>
        /// Obtiene la Reference de cara más alineada con la dirección dada.
        /// </summary>
        public static Reference GetFaceReference(Element element, XYZ direction)
        {
            var opt = new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine };
            var geom = element.get_Geometry(opt);
            return BestFaceRef(geom, direction);
        }

        private static Reference BestFaceRef(GeometryElement geomElem, XYZ direction)
        {
            Reference bestRef = null;
            // Starting at MinValue means any face with a reference is accepted, even one facing
            // away from the direction.
            double bestDot = double.MinValue;

            foreach (GeometryObject obj in geomElem)
            {
                if (obj is Solid solid)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (face.Reference == null) continue;
                        try
                        {
                            // The normal is sampled at UV (0.5, 0.5). This is only a true mid-face
                            // sample when the face's parameters run over 0..1; on planar faces the
                            // normal is the same everywhere.
                            double dot = face.ComputeNormal(new UV(0.5, 0.5)).DotProduct(direction);
                            if (dot > bestDot)
                            {
                                bestDot = dot;
                                bestRef = face.Reference;
                            }
                        }
                        catch { }
                    }
                }
                else if (obj is GeometryInstance inst)
                {
                    var found = BestFaceRef(inst.GetInstanceGeometry(), direction);
                    // The first instance that yields any reference returns at once, so it wins
                    // over better-aligned faces on solids found later.
                    if (found != null) return found;
                }
            }

            return bestRef;
        }

        /// <summary>
        /// Punto medio de una curva.
        /// </summary>
        public static XYZ MidPoint(Curve curve)
        {
            // This is the parameter midpoint, the same as in the tag anchor.
            return curve.Evaluate(0.5, true);
        }

        /// <summary>
        /// Proyecta un punto al punto más cercano de la curva, prolongada sin límites cuando es posible.
        /// </summary>
        public static XYZ ClosestPointOnCurve(XYZ point, Curve curve)
        {
            if (curve == null) return point;

            Curve c;
            // Unbinding lets the projection land beyond the curve's ends. Curves that cannot be
            // unbound are projected as bounded clones, and the input curve is never modified.
            try { c = curve.Clone(); c.MakeUnbound(); }
            catch { c = curve.Clone(); }

            IntersectionResult result = c.Project(point);
            // If projection fails, the input point is returned unchanged.
            return result?.XYZPoint ?? point;
        }

        /// <summary>
        /// Obtiene las referencias de las caras laterales exterior e interior de un muro.
        /// </summary>
        public static System.Collections.Generic.IList<Reference> GetWallFaceReferences(Wall wall)
        {
            var faces = new System.Collections.Generic.List<Reference>();
            try
            {
                // Walls with no side faces add nothing. An exception leaves the list empty or
                // holding only the exterior faces.
                var exterior = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                var interior = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);
                if (exterior != null) faces.AddRange(exterior);
                if (interior != null) faces.AddRange(interior);
            }
            catch { }
            return faces;
        }

        /// <summary>
        /// Obtiene la referencia de la línea de referencia del muro.
        /// </summary>
        public static Reference GetWallCenterlineRef(Wall wall)
        {
            try
            {
                var geom = wall.get_Geometry(new Options { ComputeReferences = true, IncludeNonVisibleObjects = true });
                foreach (GeometryObject obj in geom)
                {
                    if (obj is Line l && l.Reference != null) return l.Reference;
                    if (obj is Arc a && a.Reference != null) return a.Reference;
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Comprueba si dos solids se intersecan (Boolean Intersect con volumen > 0).
        /// </summary>
        public static bool SolidsIntersect(Solid a, Solid b)
        {
            if (a == null || b == null) return false;
            try
            {
                Solid result = BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Intersect);
                // The 1e-9 cubic-ft threshold treats touching faces or numerical slivers as no
                // intersection.
                return result != null && result.Volume > 1.0e-9;
            }
            catch { return false; }
        }
    }
}
