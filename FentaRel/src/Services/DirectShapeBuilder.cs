/*
 * Builds Revit DirectShape elements that stand in for pipe valves, fittings, instruments and small
 * equipment at a point on a pipe, and colours them in a view. Create draws a type-specific symbol
 * from cylinders: ComputeFrame derives an orthonormal frame from the pipe direction, BuildGeometry
 * picks a per-type routine, and each routine assembles Cyl solids sized as multiples of the
 * nominal diameter. CreateFromRfa opens a family file instead, gathers its solids through
 * ExtractFamilyGeometry, and moves and possibly rescales them onto the point. ApplyColor is a
 * separate call that sets per-view graphic overrides on an element after it exists.
 */
using Autodesk.Revit.DB;
using FentaRel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FentaRel.Services
{
    /// <summary>
    /// Stateless helper; all lengths are in Revit internal units (feet) and every builder returns
    /// null rather than throwing.
    /// </summary>
    public static class DirectShapeBuilder
    {
        /// <summary>
        /// Lower bound in feet for both the radius and the half-length passed to Cyl, so no
        /// extrusion gets a zero or negative size.
        /// </summary>
        private const double MIN = 0.005;

        /// <summary>
        /// Draws the procedural symbol for type at center with its main axis along pipeDirection,
        /// and returns null if no solid could be built or any Revit call throws. Like any model
        /// change, DirectShape.CreateElement needs an open transaction on doc; without one the
        /// exception is caught here and the caller sees only null.
        /// </summary>
        public static DirectShape Create(Document doc, ComponentType type, XYZ center, XYZ pipeDirection, double nomDiamFt)
        {
            try
            {
                // A null or empty list means every Cyl call failed, so no element is created.
                var geometry = BuildGeometry(type, center, pipeDirection, nomDiamFt);
                if (geometry == null || geometry.Count == 0) return null;

                // Only ComponentType.Equipment goes to Generic Models; every other type,
                // instruments and tanks included, is filed under Pipe Fittings.
                var categoryId = type == ComponentType.Equipment
                    ? new ElementId(BuiltInCategory.OST_GenericModel)
                    : new ElementId(BuiltInCategory.OST_PipeFitting);

                var ds = DirectShape.CreateElement(doc, categoryId);
                ds.ApplicationId = "FentaRel";
                // Format "N" gives 32 hex digits without hyphens, so every element gets a distinct
                // data id.
                ds.ApplicationDataId = Guid.NewGuid().ToString("N");
                ds.SetShape(geometry);

                // Diameter is turned to whole inches for the name, e.g. 0.5 ft gives 6.0 and
                // "6\"", and 0.1 ft gives 1.2 which prints as "1\"".
                double diamInches = nomDiamFt * 12.0;
                string diamStr = $"{diamInches:F0}\"";
                ds.SetName(FamilyLibraryService.FormatTypeName(type) + " " + diamStr);
                return ds;
            }
            catch { return null; }
        }

        /// <summary>
        /// Carrega o geometry real de um arquivo RFA e posiciona no ponto dado.
        /// </summary>
        public static DirectShape CreateFromRfa(Document doc, string rfaPath, ComponentType type, XYZ center, XYZ pipeDirection, double nomDiamFt)
        {
            // A missing or empty path returns null before any document is opened.
            if (string.IsNullOrEmpty(rfaPath) || !File.Exists(rfaPath)) return null;

            try
            {
                // Opens the family file as a separate document; it is read only here, and the
                // finally block below closes it on every path out of the inner try, including the
                // early null returns.
                Document famDoc = doc.Application.OpenDocumentFile(rfaPath);
                if (famDoc == null) return null;

                try
                {
                    // Solids come back in the family document's own coordinates, so they still
                    // need to be moved onto center.
                    var geometry = ExtractFamilyGeometry(famDoc);
                    if (geometry == null || geometry.Count == 0) return null;

                    // Compute bounding box of geometry
                    XYZ bboxMin = null, bboxMax = null;
                    // Unions the bounding boxes of all solids with positive volume into one box;
                    // bboxMin stays null if none qualifies. For example, boxes (0,0,0)-(1,1,1) and
                    // (-1,0.5,0)-(0.5,2,1) give (-1,0,0)-(1,2,1).
                    foreach (GeometryObject g in geometry)
                    {
                        if (g is Solid s && s.Volume > 0)
                        {
                            var bb = s.GetBoundingBox();
                            if (bb != null)
                            {
                                if (bboxMin == null)
                                {
                                    bboxMin = bb.Min;
                                    bboxMax = bb.Max;
                                }
                                else
                                {
                                    bboxMin = new XYZ(
                                        Math.Min(bboxMin.X, bb.Min.X),
                                        Math.Min(bboxMin.Y, bb.Min.Y),
                                        Math.Min(bboxMin.Z, bb.Min.Z));
                                    bboxMax = new XYZ(
                                        Math.Max(bboxMax.X, bb.Max.X),
                                        Math.Max(bboxMax.Y, bb.Max.Y),
                                        Math.Max(bboxMax.Z, bb.Max.Z));
                                }
                            }
                        }
                    }

                    // No solid with volume means no box, so nothing is created.
                    if (bboxMin == null) return null;

                    // Translate geometry to center at pipe
                    XYZ geomCenter = (bboxMin + bboxMax) * 0.5;
                    // The offset moves the centre of the box onto the target point. No
                    // rotation toward the pipe direction is applied.
                    XYZ translation = center - geomCenter;

                    // Calculate scale factor based on pipe diameter vs geometry size
                    double geomSize = Math.Max(bboxMax.X - bboxMin.X,
                                       Math.Max(bboxMax.Y - bboxMin.Y,
                                                bboxMax.Z - bboxMin.Z));
                    double scale = 1.0;
                    // Scaling is considered only when both the geometry and the pipe are larger
                    // than 0.01 ft; otherwise the shape keeps its family size.
                    if (geomSize > 0.01 && nomDiamFt > 0.01)
                    {
                        double desiredSize = nomDiamFt * 4.0;
                        // The target size is four nominal diameters; if the largest box side is
                        // more than 5x or less than 0.1x of it, scale becomes 1/ratio so the side
                        // equals the target exactly. Example: nomDiamFt 0.5 gives a 2 ft target, a
                        // 12 ft family gives ratio 6, scale 1/6, and a 2 ft result.
                        double scaleRatio = geomSize / desiredSize;
                        // Rescale only outside a reasonable range (0.1x to 5x)
                        if (scaleRatio > 5.0) scale = 1.0 / scaleRatio;
                        else if (scaleRatio < 0.1) scale = 1.0 / scaleRatio;
                    }

                    Transform transform;
                    // scale is either exactly 1.0 or 1/ratio (below 0.2 or above 10), so this test
                    // picks pure translation only for the unscaled case.
                    if (Math.Abs(scale - 1.0) < 0.01)
                    {
                        transform = Transform.CreateTranslation(translation);
                    }
                    else
                    {
                        // Transform.Multiply applies its argument first, so a point is moved by
                        // -geomCenter to the origin, then scaled about the origin, then moved to
                        // center; the box centre thus lands on center at any scale.
                        transform = Transform.CreateTranslation(center)
                            .Multiply(Transform.Identity.ScaleBasis(scale))
                            .Multiply(Transform.CreateTranslation(geomCenter.Negate()));
                    }

                    // Apply transforms to all solids
                    var transformed = new List<GeometryObject>();
                    // Non-solid objects and zero-volume solids are dropped here; a solid whose
                    // transform throws is skipped instead of failing the whole element.
                    foreach (GeometryObject g in geometry)
                    {
                        if (g is Solid s && s.Volume > 0)
                        {
                            try
                            {
                                // The transformed solid is a separate Solid object, which is what
                                // lets the family document be closed before the element uses the
                                // geometry.
                                var ts = SolidUtils.CreateTransformed(s, transform);
                                if (ts != null && ts.Volume > 0)
                                    transformed.Add(ts);
                            }
                            catch { }
                        }
                    }

                    // If every transform failed, nothing is created, though the family file is
                    // still closed by the finally block.
                    if (transformed.Count == 0) return null;

                    var categoryId = type == ComponentType.Equipment
                        ? new ElementId(BuiltInCategory.OST_GenericModel)
                        : new ElementId(BuiltInCategory.OST_PipeFitting);

                    var ds = DirectShape.CreateElement(doc, categoryId);
                    ds.ApplicationId = "FentaRel";
                    ds.ApplicationDataId = Guid.NewGuid().ToString("N");
                    ds.SetShape(transformed);

                    // The name comes from the file name, not the type, e.g. "C:\\lib\\Valve.rfa"
                    // gives "[RFA] Valve".
                    string name = Path.GetFileNameWithoutExtension(rfaPath);
                    ds.SetName("[RFA] " + name);
                    return ds;
                }
                finally
                {
                    // false closes without saving, so the family file on disk is left unchanged.
                    famDoc.Close(false);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Extrai geometria real da família RFA carregada.
        /// </summary>
        private static List<GeometryObject> ExtractFamilyGeometry(Document famDoc)
        {
            // Errors from the collector or from single elements are swallowed, so the caller gets
            // whatever solids were gathered before the failure, possibly an empty list.
            var result = new List<GeometryObject>();
            try
            {
                var collector = new FilteredElementCollector(famDoc);
                // Only instances are visited; type elements in the family are skipped.
                var elements = collector.WhereElementIsNotElementType();

                // Fine detail level returns the most detailed geometry the family defines;
                // references are not needed because the solids are only copied into a shape.
                var opts = new Options
                {
                    ComputeReferences = false,
                    DetailLevel = ViewDetailLevel.Fine
                };

                foreach (Element elem in elements)
                {
                    try
                    {
                        GeometryElement geomElem = elem.get_Geometry(opts);
                        if (geomElem == null) continue;

                        foreach (GeometryObject obj in geomElem)
                        {
                            // A volume threshold of 1e-9 cubic feet filters out empty solids that
                            // Revit may return alongside real ones.
                            if (obj is Solid solid && solid.Volume > 0.000000001)
                            {
                                result.Add(solid);
                            }
                            else if (obj is GeometryInstance inst)
                            {
                                // Nested family instances are expanded one level with
                                // GetInstanceGeometry, which gives their solids in the family
                                // document's coordinates; only Solid objects at that level are
                                // kept.
                                GeometryElement instGeom = inst.GetInstanceGeometry();
                                if (instGeom != null)
                                {
                                    foreach (GeometryObject go in instGeom)
                                    {
                                        if (go is Solid s && s.Volume > 0.000000001)
                                            result.Add(s);
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // The list may hold solids from several elements, and they are not merged.
            return result;
        }

        /// <summary>
        /// Every geometry routine receives the same frame and the raw diameter d, and returns an
        /// unmerged list of cylinders. Types not listed, such as Equipment or Damper, fall to
        /// GenericBody.
        /// </summary>
        private static List<GeometryObject> BuildGeometry(ComponentType type, XYZ c, XYZ dir, double d)
        {
            ComputeFrame(dir, out XYZ fwd, out XYZ right, out XYZ up);
            switch (type)
            {
                case ComponentType.ButterflyValve:      return ButterflyValve(c, fwd, right, up, d);
                case ComponentType.GateValve:           return GateValve(c, fwd, right, up, d);
                case ComponentType.BallValve:           return BallValve(c, fwd, right, up, d);
                case ComponentType.CheckValve:          return CheckValve(c, fwd, right, up, d);
                case ComponentType.ControlValve:        return ControlValve(c, fwd, right, up, d);
                case ComponentType.Strainer:            return YStrainer(c, fwd, right, up, d);
                case ComponentType.FlexConnector:       return FlexConnector(c, fwd, right, up, d);
                case ComponentType.Flange:              return Flange(c, fwd, right, up, d);
                case ComponentType.Union:               return PipeUnion(c, fwd, right, up, d);
                case ComponentType.TemperatureSensor:   return TempSensor(c, fwd, right, up, d);
                case ComponentType.PressureGauge:       return PressureGauge(c, fwd, right, up, d);
                case ComponentType.FlowSwitch:          return FlowSwitch(c, fwd, right, up, d);
                case ComponentType.FlowMeter:           return FlowMeter(c, fwd, right, up, d);
                case ComponentType.SuctionDiffuser:     return SuctionDiffuser(c, fwd, right, up, d);
                case ComponentType.BalancingValve:      return BalancingValve(c, fwd, right, up, d);
                case ComponentType.AirSeparator:        return AirSeparator(c, fwd, right, up, d);
                case ComponentType.TripleDutyValve:     return TripleDutyValve(c, fwd, right, up, d);
                case ComponentType.PressureReducingValve: return PressureReducingValve(c, fwd, right, up, d);
                case ComponentType.ExpansionTank:       return ExpansionTank(c, fwd, right, up, d);
                default:                                return GenericBody(c, fwd, right, up, d);
            }
        }

        /// <summary>
        /// Adds two disks of radius 1.45*pipeR, one at each end of the body at +/-halfLen along
        /// fwd. Their half-thickness is 0.12*pipeR with a 0.02 ft floor, e.g. pipeR 0.25 gives
        /// radius 0.3625 and half-thickness 0.03.
        /// </summary>
        private static void Flanges(List<GeometryObject> g, XYZ c, XYZ fwd, double pipeR, double halfLen)
        {
            double fr2 = pipeR * 1.45;
            double th = Math.Max(pipeR * 0.12, 0.02);
            Add(g, Cyl(c - fwd * halfLen, fr2, fwd, th));
            Add(g, Cyl(c + fwd * halfLen, fr2, fwd, th));
        }

        /// <summary>
        /// Short wide body (half-length 0.30d, radius 1.05d) with a stem and a plate across the
        /// top. The pattern Cyl(c + up*(h*0.5), r, up, h*0.5), used by most routines, gives a
        /// cylinder from c to exactly c + up*h.
        /// </summary>
        private static List<GeometryObject> ButterflyValve(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.30;
            Add(g, Cyl(c, d * 1.05, fwd, hl));                           // corpo
            double ah = d * 2.0;
            Add(g, Cyl(c + up * (ah * 0.5), d * 0.08, up, ah * 0.5));    // haste
            // The plate lies along rt at the stem top, 2d above the centre.
            Add(g, Cyl(c + up * ah, d * 0.05, rt, d * 1.2));              // disco (placa)
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Body half-length 0.7d; the stem from c to 2.5d carries a thin handwheel disk and a
        /// crossbar along rt at its top.
        /// </summary>
        private static List<GeometryObject> GateValve(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.70;
            Add(g, Cyl(c, d * 0.90, fwd, hl));                           // corpo
            double ah = d * 2.5;
            Add(g, Cyl(c + up * (ah * 0.5), d * 0.35, up, ah * 0.5));    // haste
            Add(g, Cyl(c + up * ah, d * 0.8, up, d * 0.03));              // volante
            Add(g, Cyl(c + up * ah, d * 0.04, rt, d * 0.77));             // eixo
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Short stem of 0.6d topped by a rod along fwd standing for the lever.
        /// </summary>
        private static List<GeometryObject> BallValve(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.6;
            Add(g, Cyl(c, d * 0.85, fwd, hl));                           // corpo
            double ah = d * 0.6;
            Add(g, Cyl(c + up * (ah * 0.5), d * 0.06, up, ah * 0.5));     // haste
            Add(g, Cyl(c + up * ah, d * 0.04, fwd, d * 1.0));             // alavanca
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Check valve body with a bonnet tilted from up toward fwd by the 0.3 factor, about 16.7
        /// degrees.
        /// </summary>
        private static List<GeometryObject> CheckValve(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.7;
            Add(g, Cyl(c, d * 0.85, fwd, hl));                           // corpo
            double bh = d * 1.0;
            XYZ bonnetDir = (up + fwd * 0.3).Normalize();
            // The bonnet spans 0 to 0.8*bh along bonnetDir, so the top flange at bh*0.8 sits on
            // its end.
            Add(g, Cyl(c + bonnetDir * (bh * 0.4), d * 0.3, bonnetDir, bh * 0.4)); // bonnet
            Add(g, Cyl(c + bonnetDir * bh * 0.8, d * 0.5, bonnetDir, d * 0.03));   // flange topo
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Stem from c to 0.5d, then an actuator from 0.5d to 4d with a cap disk at its top.
        /// </summary>
        private static List<GeometryObject> ControlValve(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.7;
            Add(g, Cyl(c, d * 0.9, fwd, hl));                            // corpo
            double ah = d * 0.5;
            Add(g, Cyl(c + up * (ah * 0.5), d * 0.12, up, ah * 0.5));     // haste
            double actH = d * 3.5;
            XYZ actC = c + up * ah;
            Add(g, Cyl(actC + up * (actH * 0.5), d * 0.6, up, actH * 0.5)); // atuador
            Add(g, Cyl(actC + up * actH, d * 0.65, up, d * 0.04));         // tampa
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Main body half-length d, with a branch leaning forward and down.
        /// </summary>
        private static List<GeometryObject> YStrainer(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 1.0;
            Add(g, Cyl(c, d * 0.85, fwd, hl));                           // corpo principal
            // fwd - up normalised points 45 degrees below the pipe axis in the flow direction.
            XYZ dir = (fwd - up).Normalize();
            double bh = d * 1.5;
            XYZ branchC = c + dir * (bh * 0.5);
            // Branch spans 0 to bh from the centre, and the blank flange is placed at its far end.
            Add(g, Cyl(branchC, d * 0.5, dir, bh * 0.5));                // Y strainer branch
            XYZ bcap = c + dir * bh;
            Add(g, Cyl(bcap, d * 0.55, dir, d * 0.04));                  // blank flange
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Large body (radius 1.2d, half-length 1.2d) with an extra cap 0.9d upstream and a steep
        /// downward branch.
        /// </summary>
        private static List<GeometryObject> SuctionDiffuser(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 1.2;
            Add(g, Cyl(c, d * 1.2, fwd, hl));                            // body
            Add(g, Cyl(c - fwd * d * 0.90, d * 1.3, fwd, d * 0.25));      // inlet cap
            // 0.5*fwd - up points about 63.4 degrees below the pipe axis, steeper than the Y
            // strainer branch.
            XYZ dir = (fwd * 0.5 - up).Normalize();
            double bh = d * 1.8;
            // The branch spans -0.05*bh to 0.85*bh along dir, and the cap below is placed at
            // 0.85*bh, the branch end.
            XYZ branchC = c + dir * (bh * 0.4);
            Add(g, Cyl(branchC, d * 0.55, dir, bh * 0.45));
            XYZ bcap = c + dir * bh * 0.85;
            Add(g, Cyl(bcap, d * 0.62, dir, d * 0.04));
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Body of half-length 0.9d with rings and end collars drawn as slightly wider thin disks.
        /// </summary>
        private static List<GeometryObject> FlexConnector(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.90;
            Add(g, Cyl(c, d * 0.7, fwd, hl));                            // body central
            // i = -1, 0, 1 places rings at -0.5d, 0 and +0.5d along the axis.
            for (int i = -1; i <= 1; i++)                                 // 3 convoluções
            {
                XYZ bc = c + fwd * (d * 0.5 * i);
                Add(g, Cyl(bc, d * 0.78, fwd, d * 0.03));
            }
            Add(g, Cyl(c - fwd * hl, d * 0.82, fwd, d * 0.05));          // flange esq
            Add(g, Cyl(c + fwd * hl, d * 0.82, fwd, d * 0.05));          // flange dir
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// A standalone flange disk with a raised face and a ring of bolts; no Flanges call, since
        /// the part is itself a flange.
        /// </summary>
        private static List<GeometryObject> Flange(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double th = d * 0.08;
            Add(g, Cyl(c, d * 1.2, fwd, th));                             // disco principal
            Add(g, Cyl(c, d * 0.75, fwd, d * 0.1));                       // ressalto
            double boltR = d * 1.0;
            double boltD = Math.Max(d * 0.04, 0.008);
            // Eight bolts at 45-degree steps on a circle of radius d in the rt-up plane; e.g. bi =
            // 2 gives angle pi/2 and a bolt at c + up*d. boltD is used as the bolt radius, at
            // least 0.008 ft.
            for (int bi = 0; bi < 8; bi++)
            {
                double a = bi * Math.PI / 4;
                XYZ bc = c + rt * (boltR * Math.Cos(a)) + up * (boltR * Math.Sin(a));
                Add(g, Cyl(bc, boltD, fwd, th));
            }
            return g;
        }

        /// <summary>
        /// Two halves centred at +/-0.17d with half-length 0.2d overlap across the centre, where
        /// the nut disk is placed; end disks are at +/-0.3d.
        /// </summary>
        private static List<GeometryObject> PipeUnion(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            Add(g, Cyl(c - fwd * d * 0.17, d * 0.70, fwd, d * 0.2));     // metade esq
            Add(g, Cyl(c + fwd * d * 0.17, d * 0.70, fwd, d * 0.2));     // metade dir
            Add(g, Cyl(c, d * 0.80, fwd, d * 0.06));                      // porca central
            Flanges(g, c, fwd, d * 0.5, d * 0.3);
            return g;
        }

        /// <summary>
        /// No pipe body and no flanges: a small boss along fwd, a post from c to 2.5d and a head
        /// centred at 2.5d.
        /// </summary>
        private static List<GeometryObject> TempSensor(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            Add(g, Cyl(c, d * 0.3, fwd, d * 0.15));                       // bossa na tubulação
            double sl = d * 2.5;
            Add(g, Cyl(c + up * (sl * 0.5), d * 0.06, up, sl * 0.5));     // poste
            Add(g, Cyl(c + up * sl, d * 0.25, up, d * 0.200));            // cabeça
            return g;
        }

        /// <summary>
        /// Only a stem and a dial facing along rt; nothing is drawn along the pipe itself.
        /// </summary>
        private static List<GeometryObject> PressureGauge(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double sl = d * 1.2;
            Add(g, Cyl(c + up * (sl * 0.5), d * 0.08, up, sl * 0.5));     // haste
            XYZ hc = c + up * sl;
            Add(g, Cyl(hc, d * 0.35, rt, d * 0.04));                      // mostrador externo
            // The dial body spans -0.04d to +0.04d along rt, so the face disk at +0.04d sits on
            // its outer side.
            Add(g, Cyl(hc + rt * d * 0.04, d * 0.38, rt, d * 0.01));      // face
            return g;
        }

        /// <summary>
        /// Post from c to 0.9d and a head spanning 0.65d to 1.15d.
        /// </summary>
        private static List<GeometryObject> FlowSwitch(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double vlh = d * 0.9;
            Add(g, Cyl(c + up * (vlh * 0.5), d * 0.08, up, vlh * 0.5));   // poste válvula
            Add(g, Cyl(c + up * vlh, d * 0.25, up, d * 0.25));            // palheta
            // The lever is at 1.15d, the top of the head, shifted 0.2d along rt.
            Add(g, Cyl(c + up * (vlh + d * 0.25) + rt * d * 0.2, d * 0.04, rt, d * 0.15)); // lever
            return g;
        }

        /// <summary>
        /// Long body (half-length 1.5d) with a meter housing on top.
        /// </summary>
        private static List<GeometryObject> FlowMeter(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 1.5;
            Add(g, Cyl(c, d * 0.85, fwd, hl));                            // corpo
            Add(g, Cyl(c - fwd * hl, d * 1.1, fwd, d * 0.05));            // flange esq
            Add(g, Cyl(c + fwd * hl, d * 1.1, fwd, d * 0.05));            // flange dir
            double mh = d * 1.2;
            // The housing starts at 0.85d, the top of the body's radius, and runs 1.2d higher,
            // where the cap disk is placed.
            Add(g, Cyl(c + up * d * 0.85 + up * (mh * 0.5), d * 0.30, up, mh*0.5)); // body
            Add(g, Cyl(c + up * (d * 0.85 + mh), d * 0.35, up, d * 0.08)); // tampa
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Body with stem from c to 1.5d and a handwheel disk at its top.
        /// </summary>
        private static List<GeometryObject> BalancingValve(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.7;
            Add(g, Cyl(c, d * 0.85, fwd, hl));                            // corpo
            double ah = d * 1.5;
            Add(g, Cyl(c + up * (ah * 0.5), d * 0.32, up, ah * 0.5));    // haste
            // The lever is centred at 0.85d along rt, on the body's side surface, reaching 0.2d
            // either way.
            Add(g, Cyl(c + rt * d * 0.85, d * 0.08, rt, d * 0.20));       // alavanca
            Add(g, Cyl(c + up * ah, d * 0.45, up, d * 0.03));             // volante/manopla
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Vertical vessel of radius 1.5d from c up to 4d, closed by end disks, with a vent from
        /// 4.0d to 4.6d.
        /// </summary>
        private static List<GeometryObject> AirSeparator(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            // Vertical vessel (greater than horizontal pipe)
            double vh = d * 1.5;
            // The vessel sits above c rather than centred on it, so the shape rises from the
            // insertion point.
            double vesselH = d * 4.0; // Tall vessel
            Add(g, Cyl(c + up * (vesselH * 0.5), vh, up, vesselH * 0.5)); // vessel body
            Add(g, Cyl(c + up * vesselH, d * 1.55, up, d * 0.08));       // top dome
            Add(g, Cyl(c, d * 1.55, up, d * 0.08));                       // bottom dome
            Add(g, Cyl(c + up * (vesselH + d * 0.3), d * 0.15, up, d * 0.30)); // air vent top
            // The pipe flanges are placed at the vessel's mid-height, 2d above c, at +/-1.5d along
            // fwd, on the vessel wall.
            Flanges(g, c + up * (vesselH * 0.5), fwd, d * 0.5, vh);
            return g;
        }

        /// <summary>
        /// Wide body of half-length 1.2d with a stem to 2.5d, a side handwheel along rt, and disks
        /// at both body ends.
        /// </summary>
        private static List<GeometryObject> TripleDutyValve(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double vh = d * 1.2;
            Add(g, Cyl(c, d * 1.1, fwd, vh));                             // main body
            double sh = d * 2.5;
            Add(g, Cyl(c + up * (sh * 0.5), d * 0.45, up, sh * 0.5));     // stem
            Add(g, Cyl(c + up * sh, d * 0.55, up, d * 0.04));             // actuator top
            Add(g, Cyl(c + rt * d * 1.0, d * 0.10, rt, d * 0.25));         // hand wheel side
            // The inlet and outlet disks sit at +/-vh, the same positions as the disks from
            // Flanges below.
            Add(g, Cyl(c - fwd * vh, d * 1.15, fwd, d * 0.06));            // inlet damper
            Add(g, Cyl(c + fwd * vh, d * 1.15, fwd, d * 0.06));            // outlet damper
            Flanges(g, c, fwd, d * 0.5, vh);
            return g;
        }

        /// <summary>
        /// Body with a tall stem from c to 3d and a plate at its top.
        /// </summary>
        private static List<GeometryObject> PressureReducingValve(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.7;
            Add(g, Cyl(c, d * 0.85, fwd, hl));                             // valve body
            double sh = d * 3.0;
            Add(g, Cyl(c + up * (sh * 0.5), d * 0.45, up, sh * 0.5));      // stem
            Add(g, Cyl(c + up * sh, d * 0.52, up, d * 0.06));               // top plate
            // The lever is 0.7d upstream and 0.3d above the centre, lying along fwd.
            Add(g, Cyl(c - fwd * d * 0.7 + up * d * 0.3, d * 0.06, fwd, d * 0.15));  // adjustment lever
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Vertical tank of radius 2d from c to 5d with end disks, a mount below and a valve on
        /// top; no flanges are drawn.
        /// </summary>
        private static List<GeometryObject> ExpansionTank(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double th = d * 2.0;
            double tankH = d * 5.0;
            Add(g, Cyl(c + up * (tankH * 0.5), th, up, tankH * 0.5)); // main tank body
            Add(g, Cyl(c + up * tankH, d * 2.0, up, d * 0.12));       // top dome
            Add(g, Cyl(c, d * 2.0, up, d * 0.12));                     // bottom dome
            // The mount spans d below c up to c, so the shape reaches below the insertion point.
            Add(g, Cyl(c - up * d * 0.5, d * 0.35, up, d * 0.50));     // bottom mounting
            Add(g, Cyl(c + up * (tankH + d * 0.2), d * 0.12, up, d * 0.20)); // fill valve top
            return g;
        }

        /// <summary>
        /// Fallback shape: a plain body of half-length 0.6d with end disks.
        /// </summary>
        private static List<GeometryObject> GenericBody(XYZ c, XYZ fwd, XYZ rt, XYZ up, double d)
        {
            var g = new List<GeometryObject>();
            double hl = d * 0.6;
            Add(g, Cyl(c, d * 0.80, fwd, hl));
            Flanges(g, c, fwd, d * 0.5, hl);
            return g;
        }

        /// <summary>
        /// Builds a solid cylinder whose axis passes through center, reaching halfLength each way
        /// along axis. Returns null on any Revit failure, and Add drops nulls, so a failed part
        /// simply does not appear.
        /// </summary>
        private static Solid Cyl(XYZ center, double radius, XYZ axis, double halfLength)
        {
            try
            {
                // The clamp keeps a zero or tiny diameter from producing a degenerate profile or
                // extrusion.
                radius = Math.Max(radius, MIN);
                halfLength = Math.Max(halfLength, MIN);
                var ax = axis.Normalize();
                var bottom = center - ax * halfLength;

                XYZ xDir, yDir;
                // The cross product with Z is nearly zero for a vertical axis, so within about 2.6
                // degrees of vertical X is used instead; either way xDir and yDir are unit vectors
                // perpendicular to the axis and to each other.
                if (Math.Abs(ax.DotProduct(XYZ.BasisZ)) < 0.999)
                {
                    xDir = ax.CrossProduct(XYZ.BasisZ).Normalize();
                    yDir = ax.CrossProduct(xDir).Normalize();
                }
                else
                {
                    xDir = ax.CrossProduct(XYZ.BasisX).Normalize();
                    yDir = ax.CrossProduct(xDir).Normalize();
                }

                // Two semicircles in the plane perpendicular to the axis, centred on the bottom
                // point, join end to end into one closed loop for the extrusion.
                var arc1 = Arc.Create(bottom, radius, 0, Math.PI,         xDir, yDir);
                var arc2 = Arc.Create(bottom, radius, Math.PI, 2 * Math.PI, xDir, yDir);
                var circle = CurveLoop.Create(new List<Curve> { arc1, arc2 });
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { circle }, ax, halfLength * 2.0);
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps the null check in one place for every routine.
        /// </summary>
        private static void Add(List<GeometryObject> list, Solid solid)
        {
            if (solid != null) list.Add(solid);
        }

        /// <summary>
        /// Colours an element in one view with a solid fill in its type colour and dark edge lines.
        /// It does nothing if the view is null, the id is invalid, or the document has no solid
        /// fill pattern, and it needs an open transaction because it changes the view; any
        /// exception is swallowed.
        /// </summary>
        public static void ApplyColor(Document doc, View view, ElementId elementId, ComponentType type)
        {
            if (view == null || elementId == ElementId.InvalidElementId) return;
            try
            {
                var solidFillPatternId = ElementId.InvalidElementId;
                // Takes the first fill pattern that reports solid fill, and skips patterns whose
                // definition cannot be read.
                foreach (var fpe in new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>())
                    try { if (fpe.GetFillPattern().IsSolidFill) { solidFillPatternId = fpe.Id; break; } } catch { }
                if (solidFillPatternId == ElementId.InvalidElementId) return;

                var color    = GetComponentColor(type);
                var darkLine = new Color(45, 48, 52);

                // Foreground and background get the same pattern and colour so the surface reads
                // as one flat colour, and transparency 0 makes it fully opaque.
                var ogs = new OverrideGraphicSettings();
                ogs.SetSurfaceForegroundPatternId(solidFillPatternId);
                ogs.SetSurfaceForegroundPatternColor(color);
                ogs.SetSurfaceBackgroundPatternId(solidFillPatternId);
                ogs.SetSurfaceBackgroundPatternColor(color);
                ogs.SetProjectionLineColor(darkLine);
                ogs.SetCutLineColor(darkLine);
                ogs.SetSurfaceTransparency(0);

                view.SetElementOverrides(elementId, ogs);
            }
            catch { }
        }

        /// <summary>
        /// RGB colour per type, grouped as the inline comments show; Damper and Equipment have
        /// their own entries and anything else gets a neutral grey.
        /// </summary>
        private static Color GetComponentColor(ComponentType type)
        {
            switch (type)
            {
                // válvulas ação metálica (escuro)
                case ComponentType.ButterflyValve:       return new Color(125, 132, 140);
                case ComponentType.GateValve:            return new Color(115, 120, 128);
                case ComponentType.BallValve:            return new Color(185, 190, 198);
                case ComponentType.CheckValve:           return new Color(120, 125, 132);
                case ComponentType.TripleDutyValve:      return new Color(100, 108, 118);
                // válvulas balanceamento (bronze) — diferenciadas
                case ComponentType.BalancingValve:   return new Color(150, 100,  55);
                case ComponentType.PressureReducingValve:return new Color(160, 115,  65);
                // válvula controle — azul danfoss
                case ComponentType.ControlValve:     return new Color(35, 110, 185);
                // filtros (cobre)
                case ComponentType.Strainer:        return new Color(175, 140,  80);
                case ComponentType.SuctionDiffuser:  return new Color(165, 130,  72);
                // flex (borracha clara)
                case ComponentType.FlexConnector:    return new Color(195, 200, 208);
                // flange/união (aço)
                case ComponentType.Flange:           return new Color(105, 110, 118);
                case ComponentType.Union:            return new Color(170, 165, 155);
                // instrumentos (prata)
                case ComponentType.TemperatureSensor: return new Color(200, 205, 215);
                case ComponentType.PressureGauge:    return new Color(210, 215, 222);
                case ComponentType.FlowSwitch:       return new Color(190, 195, 205);
                case ComponentType.FlowMeter:        return new Color( 55,  95, 145);
                // equipamentos (azul acadêmico)
                case ComponentType.AirSeparator:     return new Color( 40,  80, 135);
                case ComponentType.ExpansionTank:    return new Color( 30,  72, 128);
                // legado / fallback
                case ComponentType.Damper:           return new Color(145, 150, 158);
                case ComponentType.Equipment:        return new Color( 65, 105, 155);
                default:                             return new Color(155, 160, 168);
            }
        }

        /// <summary>
        /// Builds a right-handed orthonormal frame for the geometry routines: fwd along the pipe,
        /// right horizontal when possible, and up perpendicular to both.
        /// </summary>
        private static void ComputeFrame(XYZ pipeDir, out XYZ fwd, out XYZ right, out XYZ up)
        {
            fwd = pipeDir.Normalize();
            // For a horizontal pipe fwd = (1,0,0), right = (0,-1,0) and up = (0,0,1), so up is the
            // world vertical. For a vertical pipe (0,0,1) the X fallback gives right = (0,1,0) and
            // up = (1,0,0).
            if (Math.Abs(fwd.DotProduct(XYZ.BasisZ)) < 0.999)
            {
                right = fwd.CrossProduct(XYZ.BasisZ).Normalize();
                // right x fwd rather than fwd x right keeps up on the +Z side for any non-vertical
                // pipe.
                up    = right.CrossProduct(fwd).Normalize();
            }
            else
            {
                right = fwd.CrossProduct(XYZ.BasisX).Normalize();
                up    = right.CrossProduct(fwd).Normalize();
            }
        }
    }
}
