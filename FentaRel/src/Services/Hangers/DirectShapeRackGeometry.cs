/*
 * Builds, records and rechecks a two-rod trapeze rack as one Generic Model DirectShape made of
 * seven native solids: a drilled channel plus a rod, square washer and hex nut at each end. Build
 * lays the parts out in a horizontal frame and can end each rod on structure found by an upward
 * ray. It stores the placement values and SHA-256 mesh fingerprints as JSON on the element, then
 * reads the shape back to compare. VerifyStoredRecipe rebuilds the solids from that JSON alone,
 * and Verify adds pipe bearing, rod clearance and anchor checks. RefreshInPlace rebuilds an owned
 * rack inside a sub-transaction and keeps the result only if every check passes.
 */
using Autodesk.Revit.DB;
using FentaRel.Models;
using FentaRel.Services.Clash.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FentaRel.Services.Hangers {
/// <summary>Generic Model DirectShape rack geometry from the US P1000 stock recipe. Pipe clamps and structural anchors remain unmodeled.</summary>
internal static class DirectShapeRackGeometry {
    private static Vec3 V(XYZ p) => new Vec3(p.X,p.Y,p.Z);
    private static bool Finite(double n) => TrapezeNwcGeometry.Finite(n);
    /// <summary>
    /// Most checks in this class go through Need, so a broken rule surfaces as an
    /// InvalidOperationException carrying the given message.
    /// </summary>
    private static void Need(bool ok,string message) { if(!ok) throw new InvalidOperationException(message); }
    /// <summary>
    /// Converts inches to feet, the Revit internal length unit; the stock dimensions below are
    /// written in inches and pass through here, e.g. Ft(1.625) is about 0.1354 ft.
    /// </summary>
    private static double Ft(double inches)=>inches/12;
    /// <summary>
    /// Places the rack at the given station, with rod centres at leftRod and rightRod measured
    /// along across and the channel's bearing top at elevation bottom, all in feet. It must run
    /// inside the caller's open transaction. When existing is passed, that owned shape's geometry
    /// and record are replaced; otherwise a new element is created.
    /// </summary>
    internal static DirectShape Build(Document doc,PipeRackRule rule,PipeRackSettings settings,System.Collections.Generic.IList<Element> pipes,XYZ along,XYZ across,double station,double leftRod,double rightRod,double bottom,double requiredRodClearanceFeet=0,DirectShape? existing=null) {
        Need(doc is not null&&doc.IsModifiable,"A DirectShape rack requires the caller's active transaction."); DirectShapeRackRecipe.Require(rule.DirectShapeRecipeId); ValidateFrame(along,across);
        // Separate clamps are refused because only the rack is modelled, and the free rod length
        // is held to 6–240 inches. rightRod must exceed leftRod, so the two rods are distinct and
        // ordered.
        Need(Finite(requiredRodClearanceFeet)&&requiredRodClearanceFeet>=0,"The reviewed rod clearance is invalid."); Need(!rule.UseSeparateClamps,"This DirectShape stock recipe is rack-only. Separate pipe clamps are not modeled; choose that explicit saved mode or keep the existing ITM/RFA clamp standard."); Need(Finite(rule.DirectShapeRodLengthInches)&&rule.DirectShapeRodLengthInches is >=6 and <=240,"Set the DirectShape free rod cut length between 6 and 240 inches."); Need(Finite(leftRod)&&Finite(rightRod)&&rightRod>leftRod&&Finite(bottom),"The DirectShape rack layout is unreadable.");
        // The channel reaches 0.8125 inch beyond each rod centre: for rods at -0.8 and 0.8 ft the
        // span is 1.6 + 0.1354 = 1.7354 ft, which must not exceed 20 ft.
        double span=rightRod-leftRod+Ft(1.625); Need(span<=Ft(240),"The selected group exceeds this stock recipe's 20-foot channel cut length. Select another compatible stock detail.");
        // Local frame: X along the pipes, Y across them, Z up. The origin sits at the station,
        // midway between the rods and on the bearing plane, so the local rod positions are
        // symmetric about Y = 0.
        Transform frame=Transform.Identity; frame.BasisX=along; frame.BasisY=across; frame.BasisZ=XYZ.BasisZ; frame.Origin=along*station+across*((leftRod+rightRod)*.5)+XYZ.BasisZ*bottom;
        // plusZ puts each rod bottom 2.453125 inches below the bearing plane; anchors gets one
        // JSON record per rod that found structure.
        var bottoms=new System.Collections.Generic.List<XYZ>(); var tops=new System.Collections.Generic.List<XYZ>(); var anchors=new JArray(); double plusZ=-Ft(2.453125);
        // One pass per rod at local Y = ∓ half the rod spacing; index 0 is the leftRod side.
        foreach(double y0 in new[]{-(rightRod-leftRod)*.5,(rightRod-leftRod)*.5}) {
            // By default a rod's top is its bottom raised by the configured free cut length.
            XYZ b=frame.OfPoint(new XYZ(0,y0,plusZ)), t=b+XYZ.BasisZ*Ft(rule.DirectShapeRodLengthInches); JObject? c=null;
            // The structure search starts at the rod's point on the bearing plane, not at its
            // bottom.
            if(settings.AttachRodsToStructure) c=FindContact(doc,settings,frame.OfPoint(new XYZ(0,y0,0)));
            // On contact the rod instead ends at the measured structure point. bottoms.Count still
            // equals the current rod's index here, so the anchor records rod 0 or 1.
            if(c is not null) { t=DirectShapeRackStorage.Point(c["position"]); c["rodIndex"]=bottoms.Count; anchors.Add(c); }
            // Whichever top was chosen must be more than 0.375 inch above the bearing plane, so
            // structure lower than that rejects the rack.
            Need(t.Z>bottom+Ft(.375),"The rack's rod cut leaves no usable height above the channel."); bottoms.Add(b); tops.Add(t);
        }
        // roles is filled in step with the returned list, so roles[i] names solids[i].
        var roles=new System.Collections.Generic.List<string>(); var solids=CreateSolids(frame,span,bottoms,tops,roles);
        // An existing element is reused only if DirectShapeRackStorage.IsOwned accepts it.
        var shape=existing??DirectShape.CreateElement(doc,new ElementId(BuiltInCategory.OST_GenericModel)); Need(existing is null||DirectShapeRackStorage.IsOwned(existing),"Only an owned stock rack may be refreshed in place.");
        // Only a new element gets a new GUID, so a refreshed rack keeps the ApplicationDataId that
        // RefreshInPlace compares afterwards. Regenerate runs before the read-back below.
        shape.ApplicationId="FentaRel.DirectShapeRack"; if(existing is null) shape.ApplicationDataId=Guid.NewGuid().ToString("N"); shape.SetShape(solids.Cast<GeometryObject>().ToList()); shape.Name="FentaRel Shared Rack — US P1000 1-5/8 x 1-5/8, 12 ga / 3/8 rod"; doc.Regenerate();
        // The read-back must yield one parity-trusted mesh per created solid.
        var actual=TrapezeSupportGeometry.Extract(shape); Need(actual.Count==solids.Count && actual.All(m=>m.ParityTrusted),"The DirectShape rack did not retain every native closed Solid.");
        // Each created solid is triangulated on its own and labelled with its role.
        var classified=solids.Select((solid,index)=>new {Role=roles[index],Mesh=Mesh(solid, roles[index])}).ToList();
        // The sorted per-component fingerprints must equal the sorted fingerprints of the meshes
        // read back. This shows each solid came through SetShape unchanged, whatever order the
        // meshes are returned in.
        Need(classified.Select(m=>Fingerprint(m.Mesh)).OrderBy(h=>h,StringComparer.Ordinal).SequenceEqual(actual.Select(Fingerprint).OrderBy(h=>h,StringComparer.Ordinal)),"The DirectShape rack changed its stock solids during creation.");
        // Per-role fingerprints let Verify later tell which actual mesh is the channel and which
        // meshes are the rods.
        var componentSolids=new JArray(classified.Select(item=>new JObject{["role"]=item.Role,["geometryFingerprint"]=Fingerprint(item.Mesh)}));
        // The record holds the values VerifyStoredRecipe needs to rebuild the solids: origin,
        // axes, station, channel length, bearing top and rod ends. It also holds the pipe set and
        // fingerprint, the attachment policy, anchors, the whole-shape fingerprint and a cut list
        // whose rod cuts are the measured bottom-to-top lengths.
        var saved=new JObject { ["recipeId"]=rule.DirectShapeRecipeId,["profileSource"]=new JObject{["manufacturer"]="Atkore Unistrut USA",["part"]="P1000 stock, shop-drilled rod holes, 12 ga",["url"]="https://images.salsify.com/files/fl_attachment/qeuv5yytvrkinhqrihxs/p1000-stp.stp",["sha256"]="F1CF57613D46E37C2042BFC20E2468FD8813E18D89D3BCBD1EF1F8452AFBB8FB",["widthInches"]=1.625,["depthInches"]=1.625,["wallInches"]=.105},
            ["pipeUids"]=new JArray(pipes.Select(p=>p.UniqueId).OrderBy(id=>id,StringComparer.Ordinal)),
            ["pipeFingerprint"]=TrapezeCoordinator.PipeFingerprint(pipes),
            ["minimumRodClearanceFeet"]=requiredRodClearanceFeet,
            ["attachmentPolicy"]=new JObject{["UseFloors"]=settings.UseFloors,["UseRoofs"]=settings.UseRoofs,["UseStructuralFraming"]=settings.UseStructuralFraming,["UseStructuralColumns"]=settings.UseStructuralColumns,["IncludeLinkedStructure"]=settings.IncludeLinkedStructure},
            ["origin"]=DirectShapeRackStorage.Point(frame.Origin),["along"]=DirectShapeRackStorage.Point(along),["across"]=DirectShapeRackStorage.Point(across),["stationFeet"]=station,
            ["channelLengthFeet"]=span,["bearingTopFeet"]=bottom,["rodBottoms"]=new JArray(bottoms.Select(DirectShapeRackStorage.Point)),["rodTops"]=new JArray(tops.Select(DirectShapeRackStorage.Point)),["rodLengthsFeet"]=new JArray(bottoms.Zip(tops,(a,b)=>(b-a).GetLength())),["anchors"]=anchors,["revitHosted"]=false,
            ["componentSolids"]=componentSolids,
            ["geometryFingerprint"]=Fingerprint(actual),
            ["cutList"]=new JArray(
                new JObject{["item"]="Unistrut USA P1000 stock, shop-drilled rod holes, 12 ga",["quantity"]=1,["cutLengthFeet"]=span},
                new JObject{["item"]="3/8-16 threaded rod; smooth coordination geometry",["quantity"]=2,["cutsFeet"]=new JArray(bottoms.Zip(tops,(a,b)=>(b-a).GetLength()))},
                new JObject{["item"]="P1063 pattern square washer, 1/4 inch GR33 stock",["quantity"]=2,["widthInches"]=1.625,["thicknessInches"]=.25,["holeInches"]=.4375},
                new JObject{["item"]="3/8-16 finished hex nut; published basic coordination dimensions",["quantity"]=2,["acrossFlatsInches"]=.5625,["thicknessInches"]=.328125,["sourceUrl"]="https://www.alliedboltinc.com/pages/ProductPrint.aspx?id=660"}),
            ["fixingScope"]="Pipe clamps and structural anchors are not modeled or approved. Rod-to-structure records prove measured surface contact only. Thread forms and nut chamfers are suppressed." };
        // The record is written last, after the read-back checks have passed.
        DirectShapeRackStorage.Write(shape,saved);
        return shape;
    }

    /// <summary>
    /// Creates the seven solids in world coordinates from the frame, channel length and rod ends,
    /// adding a role name for each. VerifyStoredRecipe calls it again with saved values and
    /// compares fingerprints of the result with the element's own.
    /// </summary>
    private static System.Collections.Generic.List<Solid> CreateSolids(
        Transform frame,double span,System.Collections.Generic.IList<XYZ> bottoms,
        System.Collections.Generic.IList<XYZ> tops,System.Collections.Generic.IList<string> roles)
    {
        // Maps a recipe profile point given in inches to local feet: X is shifted by 0.8125 inch
        // and Z by 1.625 inch. Every point lies on the plane Y = -span/2, where the extrusion
        // starts.
        XYZ Point(DirectShapeRackRecipe.Point v)=>new XYZ(Ft(v.X-.8125),-span*.5,Ft(v.Z-1.625));
        var c=new CurveLoop();
        // Arc segments pass through their mid point, so the three recipe points fix each arc.
        foreach(var seg in DirectShapeRackRecipe.Profile)
            c.Append(seg.IsArc?Arc.Create(Point(seg.Start),Point(seg.End),Point(seg.Mid))
                :Line.CreateBound(Point(seg.Start),Point(seg.End)));
        // Extruding span feet along local +Y from -span/2 centres the channel on the frame origin,
        // across the pipes.
        Solid channel=GeometryCreationUtilities.CreateExtrusionGeometry(
            new System.Collections.Generic.List<CurveLoop>{c},XYZ.BasisY,span);
        // The channel is moved into world coordinates before the holes are cut at the world rod
        // positions.
        channel=SolidUtils.CreateTransformed(channel,frame);
        // Each hole is a 7/16 inch cylinder that starts 2 ft below the bearing plane and is 3 ft
        // tall, so it runs well past the channel on both sides. Only the rod bottom's X and Y are
        // used.
        foreach(var b in bottoms)
            channel=BooleanOperationsUtils.ExecuteBooleanOperation(
                channel,Cylinder(new XYZ(b.X,b.Y,frame.Origin.Z-Ft(2)),Ft(.4375)*.5,Ft(3)),
                BooleanOperationsType.Difference);
        // The channel comes first, followed by the rod, washer and nut of each end: 1 + 2×3 = 7
        // solids.
        var solids=new System.Collections.Generic.List<Solid>{channel}; roles.Add("channel");
        // The washer underside is 1.875 inch below the bearing plane; at 0.25 inch thick, its top
        // sits 1.625 inch below.
        double nominalCenter=frame.Origin.Z-Ft(1.875);
        // The nut sits directly under the washer with its bottom at -2.203125 inch, which leaves
        // 0.25 inch of rod below it because rods start at -2.453125 inch.
        double nutBottom=nominalCenter-Ft(.328125);
        // Hexagon corner radius from the 0.5625 inch across-flats size: 0.5625 / (2·cos 30°) ≈
        // 0.3248 inch.
        double nutRadius=Ft(.5625)/(2*Math.Cos(Math.PI/6));
        for(int i=0;i<2;i++) {
            var b=bottoms[i]; var t=tops[i];
            // The rod is a 3/8 inch cylinder that uses only the Z difference, so it stands
            // vertically at the bottom's X and Y.
            solids.Add(Cylinder(b,Ft(.375)*.5,t.Z-b.Z)); roles.Add("rod"+i);
            // US P1063 basic pattern: 1-5/8 in square, 1/4 in, 7/16 in hole.
            var inverse=frame.Inverse;
            // The washer is laid out in frame-local coordinates so its square edges follow the
            // along and across axes.
            var local=inverse.OfPoint(new XYZ(b.X,b.Y,nominalCenter));
            double h=Ft(1.625)*.5;
            // A square with 1.625 inch sides, centred on the rod in local Y, with local X centred
            // at zero.
            var outer=Polygon(new[]{new XYZ(-h,local.Y-h,local.Z),new XYZ(h,local.Y-h,local.Z),new XYZ(h,local.Y+h,local.Z),new XYZ(-h,local.Y+h,local.Z)});
            // This inner loop becomes the 7/16 inch hole through the extrusion.
            var hole=Circle(new XYZ(0,local.Y,local.Z),Ft(.4375)*.5);
            Solid washer=GeometryCreationUtilities.CreateExtrusionGeometry(
                new System.Collections.Generic.List<CurveLoop>{outer,hole},XYZ.BasisZ,Ft(.25));
            solids.Add(SolidUtils.CreateTransformed(washer,frame)); roles.Add("washer"+i);
            // ASME B18.2.2 basic dimensions only; finite thread helix and twenty-four
            // cosmetic nut chamfer edges are deliberately omitted from this small model.
            const double nutThickness=.328125;
            // Corners are placed at 60-degree steps in world X and Y around the rod axis, at the
            // nut's bottom.
            var points=Enumerable.Range(0,6).Select(k=>new XYZ(
                b.X+nutRadius*Math.Cos(k*Math.PI/3),b.Y+nutRadius*Math.Sin(k*Math.PI/3),nutBottom)).ToArray();
            // The nut is the hexagon with a 3/8 inch bore, extruded up by its thickness so its top
            // meets the washer underside.
            solids.Add(GeometryCreationUtilities.CreateExtrusionGeometry(
                new System.Collections.Generic.List<CurveLoop>{Polygon(points),Circle(new XYZ(b.X,b.Y,nutBottom),Ft(.375)*.5)},
                XYZ.BasisZ,Ft(nutThickness)));
            roles.Add("nut"+i);
        }
        // Any missing, empty, non-finite or near-zero-volume result stops the build.
        Need(solids.All(solid=>solid is not null&&solid.Faces.Size>0&&Finite(solid.Volume)&&solid.Volume>1E-10),"A rack stock component is not a positive native Solid.");
        return solids;
    }

    /// <summary>
    /// A full circle in the world XY plane made from two half arcs, 0 to π and π to 2π, joined end
    /// to end into one closed loop.
    /// </summary>
    private static CurveLoop Circle(XYZ centre,double radius) {
        var result=new CurveLoop();
        result.Append(Arc.Create(centre,radius,0,Math.PI,XYZ.BasisX,XYZ.BasisY));
        result.Append(Arc.Create(centre,radius,Math.PI,Math.PI*2,XYZ.BasisX,XYZ.BasisY));
        return result;
    }
    /// <summary>
    /// Joins consecutive points with straight lines, and the modulo closes the last point back to
    /// the first, so callers pass each corner once.
    /// </summary>
    private static CurveLoop Polygon(XYZ[] points) {
        var result=new CurveLoop();
        for(int i=0;i<points.Length;i++)
            result.Append(Line.CreateBound(points[i],points[(i+1)%points.Length]));
        return result;
    }

    /// <summary>
    /// A vertical cylinder extruded along world +Z from the circle at start, so start is its bottom
    /// centre.
    /// </summary>
    private static Solid Cylinder(XYZ start,double radius,double length)=>GeometryCreationUtilities
        .CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{Circle(start,radius)},XYZ.BasisZ,length);

    /// <summary>
    /// Triangulates every face at level of detail 0.5 into a flat list. Each triangle adds three
    /// fresh vertices, so the index list counts 0, 1, 2, ... and no vertex is shared between
    /// triangles.
    /// </summary>
    private static ClashMesh Mesh(Solid solid,string key) {
        var coords=new System.Collections.Generic.List<double>(); var idx=new System.Collections.Generic.List<int>();
        foreach(Face face in solid.Faces) {
            // A face that triangulates to nothing stops the check, because its area would
            // otherwise be missing from the fingerprint.
            var tri=face.Triangulate(.5); Need(tri is not null&&tri.NumTriangles>0,"A stock Solid face cannot be measured.");
            for(int t=0;t<tri.NumTriangles;t++) for(int v=0;v<3;v++) {
                XYZ p=tri.get_Triangle(t).get_Vertex(v); idx.Add(coords.Count/3); coords.Add(p.X); coords.Add(p.Y); coords.Add(p.Z);
            }
        }
        return ClashMesh.Create(key,"Revit","Stock rack",coords.ToArray(),idx.ToArray(),true,false);
    }
    /// <summary>
    /// Returns an order-independent SHA-256 hex digest of every triangle in the meshes. Coordinates
    /// are rounded to 7 decimals with the invariant culture. Each triangle is written from
    /// whichever of its three rotations sorts first, which keeps its winding but ignores the
    /// starting vertex. The triangle strings are sorted before hashing, so the order of meshes and
    /// triangles does not change the result.
    /// </summary>
    internal static string Fingerprint(System.Collections.Generic.IEnumerable<ClashMesh> meshes) {
        string Point(Vec3 v)=>string.Join(",",new[]{v.X,v.Y,v.Z}.Select(n=>Math.Round(n,7).ToString("F7",System.Globalization.CultureInfo.InvariantCulture)));
        var triangles=new System.Collections.Generic.List<string>();
        foreach(var mesh in meshes) for(int i=0;i<mesh.TriangleCount;i++) {
            mesh.GetTriangle(i,out var a,out var b,out var c); string[] action={Point(a),Point(b),Point(c)};
            // For a triangle A, B, C whose B string sorts lowest, the candidates A;B;C, B;C;A and
            // C;A;B yield B;C;A.
            triangles.Add(new[]{string.Join(";",action),string.Join(";",new[]{action[1],action[2],action[0]}),string.Join(";",new[]{action[2],action[0],action[1]})}.OrderBy(s=>s,StringComparer.Ordinal).First());
        }
        using SHA256 sha=SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n",triangles.OrderBy(s=>s,StringComparer.Ordinal))))).Replace("-","");
    }
    /// <summary>
    /// The single-mesh form, used for the per-component fingerprints.
    /// </summary>
    private static string Fingerprint(ClashMesh mesh)=>Fingerprint(new[] {mesh});

    /// <summary>
    /// Casts a ray straight up from a rod's bearing point to the nearest face in an enabled
    /// structural category and returns a JSON anchor record. It returns null when no category is
    /// enabled, no usable 3D view exists or nothing is hit. It throws on a hit that cannot be
    /// resolved, is not a flat downward face, or does not fully cover the rod tip.
    /// </summary>
    private static JObject? FindContact(Document doc,PipeRackSettings settings,XYZ bearing) {
        var cats=new System.Collections.Generic.List<BuiltInCategory>();
        if(settings.UseFloors) cats.Add(BuiltInCategory.OST_Floors);
        if(settings.UseRoofs) cats.Add(BuiltInCategory.OST_Roofs);
        if(settings.UseStructuralFraming) cats.Add(BuiltInCategory.OST_StructuralFraming);
        if(settings.UseStructuralColumns) cats.Add(BuiltInCategory.OST_StructuralColumns);
        // ReferenceIntersector works in a 3D view; the first non-template, non-perspective one is
        // used.
        var view=new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
            .FirstOrDefault(v=>!v.IsTemplate&&!v.IsPerspective);
        if(view is null||cats.Count==0) return null;
        // Search upward from the rod's point on the bearing plane, using only the
        // structural categories enabled in the settings.
        XYZ searchStart=bearing+XYZ.BasisZ*1e-5;
        // Linked models are searched only when the settings include linked structure.
        using var intersector=new ReferenceIntersector(new ElementMulticategoryFilter(cats),FindReferenceTarget.Face,view) { FindReferencesInRevitLinks=settings.IncludeLinkedStructure };
        var result=intersector.FindNearest(searchStart,XYZ.BasisZ); if(result is null) return null;
        Reference reference=result.GetReference(); Element host=doc.GetElement(reference.ElementId);
        var link=host as RevitLinkInstance;
        // A hit in a link reports the link instance as host, and the actual element is then read
        // from the link document through LinkedElementId.
        Element? contact=link is null?host:link.GetLinkDocument()?.GetElement(reference.LinkedElementId);
        Need(contact is not null,"The DirectShape rack's structural contact is unavailable.");
        // A linked reference is converted into a link-document reference before the linked element
        // is asked for its face.
        var structureFace=contact is null?null:contact.GetGeometryObjectFromReference(link is null?reference:reference.CreateReferenceInLink()) as Face;
        // The hit point is the search start raised by the ray's proximity, and the link's total
        // transform is passed when the hit is in a link.
        var attached=SolidHangerFaceAttachment.Resolve(structureFace,result,reference,link?.GetTotalTransform(),searchStart+XYZ.BasisZ*result.Proximity);
        // The face normal must point down within a dot product of -0.99999, about 0.26 degrees.
        Need(attached.Normal.Normalize().DotProduct(XYZ.BasisZ)<-.99999,"DirectShape rack rods currently require a measurable flat structural underside.");
        // Meshes of the contact element are taken with the link transform when it is linked.
        var structure=TrapezeSupportGeometry.Extract(contact!,link?.GetTotalTransform());
        double radius=Ft(.375)*.5;
        // Eight probes on the 3/16 inch rod radius, at 45-degree steps, must each lie within 1e-5
        // ft of a trusted structure surface, so the whole rod end meets the face and not only its
        // centre.
        for(int i=0;i<8;i++) {
            var probe=attached.Point+new XYZ(radius*Math.Cos(i*Math.PI/4),radius*Math.Sin(i*Math.PI/4),0);
            Need(structure.Any(mesh=>mesh.ParityTrusted&&mesh.GetBvh().DistanceToSurface(V(probe),out _,out _)<=1e-5),"The complete rod tip does not meet a verified structural face.");
        }
        // The key marks host or link: h: plus the element uid in the host, or l:, the link uid, a
        // colon and the element uid for a link. Verify compares it, along with the stable
        // reference, against a fresh search.
        return new JObject { ["key"]=(link is null?"h:":"l:"+link.UniqueId+":")+contact!.UniqueId,
            ["position"]=DirectShapeRackStorage.Point(attached.Point),["structureUid"]=contact!.UniqueId,
            ["linkUid"]=link?.UniqueId,["stableReference"]=reference.ConvertToStableRepresentation(doc),
            ["kind"]="measured-surface-contact-anchor-not-modeled" };
    }
    /// <summary>
    /// Both axes must be finite unit vectors within 1e-6, horizontal and perpendicular, ordered so
    /// along × across points up. This makes the frame a horizontal rotation plus a translation.
    /// </summary>
    private static void ValidateFrame(XYZ along,XYZ across) { Need(along is not null&&across is not null&&Finite(along.X)&&Finite(along.Y)&&Finite(along.Z)&&Finite(across.X)&&Finite(across.Y)&&Finite(across.Z)&&Math.Abs(along.GetLength()-1)<1e-6&&Math.Abs(across.GetLength()-1)<1e-6&&Math.Abs(along.Z)<1e-6&&Math.Abs(across.Z)<1e-6&&Math.Abs(along.DotProduct(across))<1e-6&&along.CrossProduct(across).DotProduct(XYZ.BasisZ)>.999999,"The DirectShape rack needs an orthonormal right-handed horizontal frame."); }
    /// <summary>
    /// Shows the element still matches its own saved record: the pipe set, the frame, and the rod
    /// axes and lengths. The geometry is rebuilt from the saved values with CreateSolids and must
    /// hash the same as both the actual shape and the stored fingerprint.
    /// </summary>
    internal static void VerifyStoredRecipe(Element shape,System.Collections.Generic.IEnumerable<string> pipeUids) {
        var saved=DirectShapeRackStorage.Read(shape); Need(saved is not null,"A recorded rack is not an owned DirectShape.");
        // Pipe sets are compared as ordinal sets, so order and duplicates in pipeUids do not
        // matter.
        Need(new System.Collections.Generic.HashSet<string>(((JArray)saved["pipeUids"]!).Values<string>(),StringComparer.Ordinal).SetEquals(pipeUids),"The saved DirectShape pipe group changed.");
        var frame=Transform.Identity;frame.Origin=DirectShapeRackStorage.Point(saved["origin"]);frame.BasisX=DirectShapeRackStorage.Point(saved["along"]);
        frame.BasisY=DirectShapeRackStorage.Point(saved["across"]);frame.BasisZ=XYZ.BasisZ;
        ValidateFrame(frame.BasisX,frame.BasisY);
        // Because along and across are horizontal and orthogonal, origin · along gives back the
        // station and origin.Z gives the bearing top; both must agree with the saved numbers.
        Need(Math.Abs(frame.Origin.DotProduct(frame.BasisX)-(double)saved["stationFeet"]!)<1e-6&&Math.Abs(frame.Origin.Z-(double)saved["bearingTopFeet"]!)<1e-6,"The stored stock frame and bearing plane disagree.");
        // The channel length must exceed the 1.625 inch allowance, so the rods are apart, and must
        // stay within 20 ft.
        double spanFeet=(double)saved["channelLengthFeet"]!; Need(Finite(spanFeet)&&spanFeet>Ft(1.625)&&spanFeet<=Ft(240),"The saved stock cut length is invalid.");
        var bottoms=((JArray)saved["rodBottoms"]!).Select(DirectShapeRackStorage.Point).ToArray(); var tops=((JArray)saved["rodTops"]!).Select(DirectShapeRackStorage.Point).ToArray(); double plusZ=-Ft(2.453125);
        for(int i=0;i<2;i++) {
            XYZ l=frame.Inverse.OfPoint(bottoms[i]);
            // The expected local rod Y comes back from the span as ∓(span − 1.625 in)/2, reversing
            // Build's allowance; a 1.7354 ft span gives ∓0.8 ft.
            double localY=(i==0?-1:1)*(spanFeet-Ft(1.625))*.5;
            // Each bottom must sit at that local Y on the drilled axis and at the nut depth, with
            // its top directly above it and its saved length equal to the measured distance,
            // within 1e-6 ft.
            Need(Math.Abs(l.X)<1e-6&&Math.Abs(l.Y-localY)<1e-6&&Math.Abs(l.Z-plusZ)<1e-6&&Math.Abs(tops[i].X-bottoms[i].X)<1e-6&&Math.Abs(tops[i].Y-bottoms[i].Y)<1e-6&&tops[i].Z>bottoms[i].Z&&Math.Abs((double)saved["rodLengthsFeet"]![i]!-tops[i].DistanceTo(bottoms[i]))<1e-6,"A saved rod cut or shop-drilled axis is inconsistent.");
        }
        var rebuildRoles=new System.Collections.Generic.List<string>();
        // The rebuild uses only saved values, so any mismatch means the geometry or the record has
        // changed.
        var rebuilt=CreateSolids(frame,spanFeet,bottoms,tops,rebuildRoles).Select((solid,index)=>Mesh(solid, rebuildRoles[index])).ToList();
        var actual=TrapezeSupportGeometry.Extract(shape);
        // Seven trusted meshes are required: the channel plus two rods, two washers and two nuts.
        Need(actual.Count==7&&actual.All(m=>m.ParityTrusted)&&Fingerprint(actual)==Fingerprint(rebuilt)&&Fingerprint(actual)==(string)saved["geometryFingerprint"],"The actual rack no longer matches its verified closed stock recipe.");
    }
    /// <summary>
    /// Checks that the supported pipes still exist and are unchanged, then runs the full Verify
    /// with the attachment policy stored at placement and a 20 ft width limit.
    /// </summary>
    internal static void VerifyStoredCoverage(Element shape,System.Collections.Generic.IEnumerable<string> pipeUids) {
        var saved=DirectShapeRackStorage.Read(shape);Need(saved is not null,"The recorded rack lost its stock provider identity.");
        var pipes=pipeUids.ToArray().Select(shape.Document.GetElement).ToList();
        Need(pipes.All(pipe=>pipe is not null&&pipe.IsValidObject),"A supported pipe was deleted.");
        Need((string)saved["pipeFingerprint"]==TrapezeCoordinator.PipeFingerprint(pipes),"A supported pipe, insulation or physical connection moved or changed. Review the existing rack before placing another.");
        // The saved policy's property names are the PipeRackSettings names written by Build, so it
        // deserializes back into settings for the anchor search.
        var policy=((JObject)saved["attachmentPolicy"]!).ToObject<PipeRackSettings>()!;
        Verify(shape,pipes,policy,(double)saved["minimumRodClearanceFeet"]!,Ft(240));
    }
    /// <summary>
    /// Rebuilds an existing owned rack for its pipe group at the saved station and axes,
    /// re-measuring the pipes to get the rod positions and the bearing height. The change is kept
    /// only if every later check passes.
    /// </summary>
    internal static DirectShape RefreshInPlace(Document doc,DirectShape? rack,PipeRackRule rule,PipeRackSettings settings,System.Collections.Generic.IList<Element> pipes,double requiredRodClearanceFeet,double maximumWidthFeet=30) {
        Need(doc is not null&&doc.IsModifiable&&rack is not null&&rack.Document.Equals(doc),"An explicit rack refresh requires its document and caller's active transaction.");
        // The rack must first still match its saved recipe and have complete verified membership
        // for these pipes.
        VerifyStoredRecipe(rack,pipes.Select(pipe=>pipe.UniqueId)); Need(TrapezeMembership.FindExistingForRefresh(doc,pipes.Select(pipe=>pipe.UniqueId),rack.UniqueId),"The rack has no complete verified shared membership to preserve.");
        // Identity, ApplicationDataId and Mark are captured before the rebuild so they can be
        // compared afterwards.
        var saved=DirectShapeRackStorage.Read(rack)!; string identity=rack.UniqueId,applicationDataId=rack.ApplicationDataId,mark=rack.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
        // Re-measure the selected pipes with the same insulated envelope and
        // bottom-bearing measurement as placement before changing the geometry.
        string pipeFingerprint=TrapezeCoordinator.PipeFingerprint(pipes);
        XYZ along=DirectShapeRackStorage.Point(saved["along"]),across=DirectShapeRackStorage.Point(saved["across"]);
        // edge is the buffer in feet and normalHalf is the rod radius, 3/16 inch.
        double edge=settings.StrutEdgeBufferInches/12,normalHalf=Ft(.375)*.5;
        Need(Finite(edge)&&edge>=0,"The refresh edge buffer is invalid.");
        var measurements=pipes.Select(pipe=>TrapezeSupportGeometry.MeasurePipe(pipe,along,(double)saved["stationFeet"]!)).ToList();
        // Rod centres sit outboard of the outermost insulated pipe faces by the buffer plus the
        // rod radius. For pipes spanning -0.5 to 0.7 ft across with a 1 inch buffer, left ≈ -0.5 −
        // 0.0833 − 0.0156 = -0.599 ft and right ≈ 0.799 ft.
        double left=measurements.Min(p=>p.Centre.DotProduct(across)-p.Radius)-edge-normalHalf;
        double right=measurements.Max(p=>p.Centre.DotProduct(across)+p.Radius)+edge+normalHalf;
        // The channel bears at the lowest insulated pipe bottom.
        double bearing=measurements.Min(p=>p.Centre.Z-p.Radius);
        // The rebuild and checks run in a sub-transaction so a failure can be undone without
        // ending the caller's transaction.
        using var subtransaction=new SubTransaction(doc);Need(subtransaction.Start()==TransactionStatus.Started,"Cannot start the guarded in-place refresh.");
        // On any failure a sub-transaction that is still started is rolled back. If the rollback
        // cannot be confirmed, a RackRollbackException replaces the error; otherwise the original
        // exception is rethrown.
        try {
            // Passing rack as existing makes Build update that element, so its return value is not
            // needed.
            Build(doc,rule,settings,pipes,along,across,(double)saved["stationFeet"]!,left,right,bearing,requiredRodClearanceFeet,rack);
            using(FabricationPipeInsulationProof.ReadOnly(doc)) {
                // Here Verify uses the current settings and the caller's width limit rather than
                // the saved policy.
                var verified=Verify(rack,pipes,settings,requiredRodClearanceFeet,maximumWidthFeet);
                var supports=TrapezeCoordinator.SupportedIds(doc,pipes);
                var obstacles=TrapezeNwcObstacles.Capture(doc,supports);Need(obstacles.IsValid,"The current coordination sources are unavailable for refresh.");
                // Every verified mesh of the rack is checked against the captured obstacles at the
                // required clearance, with the verified anchors passed along.
                foreach(var rod in verified.Meshes) {
                    var result=obstacles.CheckEnvelope(rod,requiredRodClearanceFeet,verified.Anchors);
                    Need(result.IsClear,"The refreshed stock rack conflicts with current coordination geometry: "+string.Join(" ",result.Conflicts.Take(3)));
                }
                TrapezeSupportGeometry.VerifySupportedPipeContact(verified.Meshes,pipes);TrapezeSupportGeometry.CheckNative(doc,verified.Meshes,supports,new[] {rack.Id},verified.Anchors,requiredRodClearanceFeet);
                // The pipes must be unchanged by the rebuild, and the rack must keep its UniqueId,
                // ApplicationDataId and Mark.
                Need(pipeFingerprint==TrapezeCoordinator.PipeFingerprint(pipes)&&rack.UniqueId==identity&&rack.ApplicationDataId==applicationDataId&&rack.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString()==mark,"The refresh changed its rack identity, Mark or a selected pipe/connection.");
                // Full group membership must still verify, so a single-station refresh cannot
                // leave the group partly valid.
                Need(TrapezeMembership.FindExisting(doc,pipes.Select(pipe=>pipe.UniqueId)),"Other stations in this group require review; no partial in-place refresh was retained. Single-station refresh requires otherwise valid group coverage.");
            }
            // A commit that does not report Committed throws into the rollback path.
            Need(subtransaction.Commit()==TransactionStatus.Committed,"Revit rejected the in-place rack refresh.");return rack;
        } catch { var status=subtransaction.GetStatus();if(status==TransactionStatus.Started)status=subtransaction.RollBack();if(status!=TransactionStatus.RolledBack) throw new RackRollbackException("The guarded rack refresh could not verify rollback. Stop the enclosing transaction; no further rack recovery is safe.");throw; }
    }
     /// <summary>
     /// Result of Verify: the channel length as Width, the station, whether both rods found
     /// structure, the seven meshes and the re-found anchors.
     /// </summary>
     internal sealed class Verified { internal double Width,Station;internal bool Attached;internal System.Collections.Generic.List<ClashMesh> Meshes=new();internal System.Collections.Generic.List<TrapezeSupportGeometry.Anchor> Anchors=new(); }
     /// <summary>
     /// Rechecks a rack against its record and its pipes: the recipe and fingerprints, the
     /// component roles and the width limit. It also checks that each pipe bottom lies on the
     /// bearing plane and on the channel top, that rods clear each pipe, that rod bodies cover
     /// their cuts, and that each saved anchor still resolves to the same structure point.
     /// </summary>
     internal static Verified Verify(Element shape,System.Collections.Generic.IList<Element> pipes,PipeRackSettings settings,double clearance,double maximumWidth) {
         VerifyStoredRecipe(shape,pipes.Select(pipe=>pipe.UniqueId));
         var saved=DirectShapeRackStorage.Read(shape); Need(saved is not null,"The selected rack is not an owned DirectShape stock assembly.");
         Need(saved["pipeUids"] is JArray pipeUids&&new System.Collections.Generic.HashSet<string>(pipeUids.Values<string>(),StringComparer.Ordinal).SetEquals(pipes.Select(p=>p.UniqueId)),"The DirectShape rack does not retain every selected pipe.");
         var meshes=TrapezeSupportGeometry.Extract(shape);
         Need(meshes.Count==7&&meshes.All(m=>m.ParityTrusted),"The DirectShape rack lost a native closed stock Solid.");
         Need((string)saved["geometryFingerprint"]==Fingerprint(meshes),"The DirectShape rack changed from its saved stock recipe geometry.");
         var components=saved["componentSolids"] as JArray;
         // Finds a role's mesh through its stored fingerprint; exactly one actual mesh must carry
         // that fingerprint.
         ClashMesh Component(string role) {
             var entry=components?.OfType<JObject>().SingleOrDefault(z=>(string)z["role"]==role);
             Need(entry is not null,"A DirectShape rack stock role is missing.");
             var matches=meshes.Where(mesh=>Fingerprint(mesh)==(string)entry!["geometryFingerprint"]!).ToList();
             Need(matches.Count==1,"A DirectShape stock component cannot be identified from its actual Solid.");
             return matches[0];
         }
         // The stored component list must have one entry per actual mesh.
         Need(components?.Count==meshes.Count,"The DirectShape rack's stock component list is incomplete.");
         var channel=Component("channel");
         var rods=new[] {Component("rod0"),Component("rod1")};
         var along=DirectShapeRackStorage.Point(saved["along"]);
         var across=DirectShapeRackStorage.Point(saved["across"]);
        var station=(double)saved["stationFeet"]!;
        var width=(double)saved["channelLengthFeet"]!;
        // The 1e-5 ft tolerance allows for rounding at the width limit.
        Need(Finite(width) && width>0 && width<=maximumWidth+1E-5,"The DirectShape rack exceeds the requested physical width.");
        var bottoms=((JArray)saved["rodBottoms"]!).Select(DirectShapeRackStorage.Point).ToArray();
        var tops=((JArray)saved["rodTops"]!).Select(DirectShapeRackStorage.Point).ToArray();
        Need(bottoms.Length==2&&tops.Length==2,"The DirectShape rack requires exactly two rods.");
        foreach(var pipe in pipes) {
            var m=TrapezeSupportGeometry.MeasurePipe(pipe,along,station);
            double bottom=m.Centre.Z-m.Radius;
            // 1/96 ft is 1/8 inch: each pipe's insulated bottom must be within that of the saved
            // bearing top.
            Need(Math.Abs(bottom-(double)saved["bearingTopFeet"]!)<=1.0/96,"Every selected pipe needs to share the actual insulated bottom plane.");
            // The channel top measured at the pipe centre must also be within 1/8 inch of that
            // bottom.
            Need(Math.Abs(TrapezeSupportGeometryRules.BearerTopAt(new[] {channel},V(m.Centre),V(across),V(along))-bottom)<=1.0/96,"The native channel lips do not bear on every insulated pipe bottom.");
            // A rod too close to a pipe throws TrapezeClearanceException with the rule's message
            // instead of the general exception.
            string? clash=TrapezeSupportGeometryRules.RodPipeClearanceError(rods,V(m.Start),V(m.End),m.Radius,clearance);
            if(clash is not null) throw new TrapezeClearanceException(clash);
        }
        // The end points are pulled in by 1e-5 ft so coverage is tested inside the rod's own end
        // faces.
        for(int r=0;r<2;r++)
            Need(TrapezeSupportGeometryRules.CoversSegment(new[] {rods[r]},V(bottoms[r]+XYZ.BasisZ*1e-5),V(tops[r]-XYZ.BasisZ*1e-5)),"An actual DirectShape rod body does not continuously cover its saved cut.");
        // Attached is true only when both rods found structure at build time.
        var v=new Verified {Width=width,Station=station,Meshes=meshes,Attached=((JArray)saved["anchors"]!).Count==2};
        foreach(var anchor in (JArray) saved["anchors"]!) {
            int rod=(int)anchor["rodIndex"]!;Need(rod>=0&&rod<2,"The saved rod contact index is invalid.");
            // The contact is searched again from the rod top's X and Y at the bearing plane, using
            // the given settings.
            var actual=FindContact(shape.Document,settings,new XYZ(tops[rod].X,tops[rod].Y,(double)saved["bearingTopFeet"]!));
            // It must be the same element and stable reference, found within 1e-5 ft of the saved
            // rod top; Verify changes no geometry either way.
            Need(actual is not null&&(string)actual["key"]==(string)anchor["key"]&&(string)actual["stableReference"]==(string)anchor["stableReference"]&&DirectShapeRackStorage.Point(actual["position"]).DistanceTo(tops[rod])<=1e-5,"A DirectShape rod's structural contact moved, was deleted or is stale. Review the complete existing rack group; geometry was preserved.");
            // The newly found position, not the saved one, is what gets returned to the caller.
            v.Anchors.Add(new TrapezeSupportGeometry.Anchor {Key=(string)anchor["key"]!,Position=DirectShapeRackStorage.Point(actual!["position"])});
        }
        return v;
    }
}
}
