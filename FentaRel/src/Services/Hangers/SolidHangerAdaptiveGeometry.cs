/*
 * Resizes a hanger's stored solids and its JSON description to a given SolidHangerSizing.
 * PrepareRuntime copies the source JSON and moves the rod seat, spring frame points and rods to
 * the new heights, in feet. Rebuild then reads that runtime JSON and replaces solids by index. The
 * first 11 or 12 become a new clevis placed at the pipe center, and the threaded rod becomes a new
 * cylinder. With a spring, two connection solids become a washer and a nut. Call PrepareRuntime
 * first, because Rebuild reads keys it writes, such as adaptiveSpringTranslationFeet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers;

/// <summary>Scales only hanger-owned, explicitly mapped solids to the same contract as parametric hangers.</summary>
internal static class SolidHangerAdaptiveGeometry
{
    /// <summary>
    /// Points are read and written as three-number JSON arrays. Ft turns inches into feet, and
    /// every shape helper below applies it before creating Revit curves.
    /// </summary>
    private static XYZ Point(JToken token) => new XYZ((double)token[0], (double)token[1], (double)token[2]);
    private static JArray Json(XYZ p) => new JArray(p.X, p.Y, p.Z);
    private static XYZ Ft(XYZ p) => p / 12.0;
    private static SolidOptions Opt(ElementId material) => new SolidOptions(material, ElementId.InvalidElementId);

    /// <summary>
    /// Works on a deep copy, so the caller's JObject is left unchanged. Stored points are in feet,
    /// while the SolidHangerSizing values are in inches measured up from the pipe center.
    /// </summary>
    internal static JObject PrepareRuntime(JObject source, SolidHangerSizing fit)
    {
        JObject runtime = (JObject)source.DeepClone();
        XYZ pipe = Point(source["sourcePipeCenterFeet"]);
        runtime["rodSeatFeet"] = Json(pipe + XYZ.BasisZ * (fit.Top / 12.0));
        var rods = ((JArray)runtime["rods"]).OfType<JObject>().ToList();

        if (fit.Spring)
        {
            // delta is the new seat height minus the old seat height above the pipe. For example,
            // Top = 10 in with an old seat 0.75 ft up gives 0.8333 − 0.75 ≈ 0.0833 ft, so the
            // spring frame and upper rods rise one inch.
            double delta = fit.Top / 12.0 - (Point(source["rodSeatFeet"]).Z - pipe.Z);
            runtime["adaptiveSpringTranslationFeet"] = delta;
            foreach (string key in new[] { "springLowerConnectionFeet", "springUpperConnectionFeet", "springFrameOriginFeet" })
                runtime[key] = Json(Point(runtime[key]) + XYZ.BasisZ * delta);
            foreach (JObject r in rods.Where(r => (string)r["role"] == "upper"))
            {
                r["startFeet"] = Json(Point(r["startFeet"]) + XYZ.BasisZ * delta);
                r["endFeet"] = Json(Point(r["endFeet"]) + XYZ.BasisZ * delta);
            }
        }

        // Single throws unless there is exactly one non-upper rod, and that rod gets its ends
        // recomputed. Without a spring, its end is placed 12 in above fit.Top.
        JObject threaded = rods.Single(r => (string)r["role"] != "upper");
        threaded["startFeet"] = Json(pipe + XYZ.BasisZ * (fit.RodStart / 12.0));
        threaded["diameterFeet"] = fit.Rod / 12.0;
        if (fit.Spring)
        {
            XYZ springLower = Point(runtime["springLowerConnectionFeet"]);
            // The rod end clears the washer and nut stacked on the spring's lower connection, plus
            // 1/16 in. For a 0.5 in rod that is 0.075 + 0.375 + 0.0625 = 0.5125 in above the
            // connection.
            double washer = Math.Max(0.05, fit.Rod * 0.15), nut = fit.Rod * 0.75;
            threaded["endFeet"] = Json(springLower + XYZ.BasisZ * ((washer + nut + 0.0625) / 12.0));
            JObject upperOuter = rods.Single(r => (string)r["role"] == "upper");
            // At least 0.1 in (0.008333 ft) must remain between the moved upper rod's start and
            // the new threaded end.
            if (Point(upperOuter["startFeet"]).Z - Point(threaded["endFeet"]).Z < 0.008333333333333333)
                throw new InvalidOperationException("The chosen rod hardware does not fit the spring frame's separate lower connection.");
        }
        else
            threaded["endFeet"] = Json(pipe + XYZ.BasisZ * ((fit.Top + 12.0) / 12.0));

        runtime["rodDiameterFeet"] = fit.Rod / 12.0;
        runtime["pipeOutsideDiameterInches"] = fit.Outside;
        return runtime;
    }

    /// <summary>
    /// Expects runtime from PrepareRuntime and source solids whose first 11 or 12 entries are
    /// clevis parts in Clevis order. It returns a new list.
    /// </summary>
    internal static List<Solid> Rebuild(IList<Solid> source, JObject runtime, SolidHangerSizing fit, ElementId material)
    {
        XYZ pipe = Point(runtime["sourcePipeCenterFeet"]);
        Transform tr = Transform.CreateTranslation(pipe);
        var clevis = Clevis(fit, material);
        // Clevis yields the U strap, yoke, bolt, two washers, two bolt nuts, rod, top washer and
        // two rod nuts, plus the shield half ring when fit.Shield is set.
        int expected = fit.Shield ? 12 : 11;
        if (clevis.Count != expected || source.Count < expected)
            throw new InvalidOperationException("The solid catalog's clevis component mapping is unsupported.");

        var result = source.ToList();
        if (fit.Spring)
        {
            // Moves the spring-frame and upper-rod solids by the same delta that PrepareRuntime
            // applied to their points.
            var moved = Transform.CreateTranslation(XYZ.BasisZ * (double)runtime["adaptiveSpringTranslationFeet"]);
            foreach (int i in ((JArray)runtime["springSolidIndexes"]).Values<int>()
                .Concat(((JArray)runtime["rods"]).OfType<JObject>().Where(r => (string)r["role"] == "upper").Select(r => (int)r["solidIndex"])))
                result[i] = SolidUtils.CreateTransformed(result[i], moved);
        }
        // Clevis parts are built around the origin and then translated to the pipe center. This
        // step runs after the spring move.
        for (int i = 0; i < clevis.Count; i++)
            result[i] = SolidUtils.CreateTransformed(clevis[i], tr);

        JObject rod = ((JArray)runtime["rods"]).OfType<JObject>().Single(r => (string)r["role"] != "upper");
        XYZ start = Point(rod["startFeet"]), end = Point(rod["endFeet"]);
        // The rod's points are in feet but Cylinder takes inches, hence the ×12. The length is the
        // vertical span from start to end.
        result[(int)rod["solidIndex"]] = Cylinder(start * 12.0, XYZ.BasisZ, fit.Rod / 2.0, (end.Z - start.Z) * 12.0, material);

        if (fit.Spring)
        {
            int[] hardware = ((JArray)runtime["springHardwareSolidIndexes"]).Values<int>().ToArray();
            // Both hardware indexes must lie past the clevis block and inside the source list.
            if (hardware.Length != 2 || hardware.Any(i => i < expected || i >= source.Count))
                throw new InvalidOperationException("Spring connection hardware lacks an explicit component mapping.");
            XYZ lower = Point(runtime["springLowerConnectionFeet"]) * 12.0;
            double washer = Math.Max(0.05, fit.Rod * 0.15);
            // The washer sits on the lower connection and the nut starts on top of it, matching
            // the stack that PrepareRuntime cleared.
            result[hardware[0]] = Ring(lower, XYZ.BasisZ, fit.Rod * 1.15, fit.Rod * 0.55, washer, material);
            result[hardware[1]] = Hex(lower + XYZ.BasisZ * washer, XYZ.BasisZ, fit.Rod, fit.Rod * 0.55, fit.Rod * 0.75, material);
        }

        if (result.Any(s => s == null || s.Volume <= 1e-12))
            throw new InvalidOperationException("Automatic hanger geometry contains a non-solid component.");
        return result;
    }

    /// <summary>
    /// Dimensions are in inches, with the pipe center at the origin, Y across the clevis and Z up.
    /// </summary>
    private static List<Solid> Clevis(SolidHangerSizing f, ElementId material)
    {
        double r = f.Radius, t = f.Thickness, bolt = f.Bolt, rod = f.Rod, wing = f.Wing;
        var solids = new List<Solid>();
        // Cutter for the bolt hole at pivot height, with radius 0.55 × bolt. It runs along Y and
        // reaches 2 in past each yoke leg.
        Solid boltSolid = Cylinder(new XYZ(0, -wing - 2, f.Pivot), XYZ.BasisY, bolt * 0.55, 2 * (wing + 2), material);
        solids.Add(Cut(UProfile(r, r + t, f.EarTop, f.Width, material), boltSolid));
        // The yoke legs stop 0.7 × bolt below the pivot, and the yoke is 80% of the strap width.
        // Its top plate gets a rod hole of radius 0.55 × rod.
        Solid yoke = Yoke(wing, f.TopHalf, f.Top, f.Pivot - bolt * 0.7, f.Width * 0.8, t, material);
        yoke = Cut(yoke, Cylinder(new XYZ(0, 0, f.Top - t * 3), XYZ.BasisZ, rod * 0.55, t * 6, material));
        solids.Add(Cut(yoke, boltSolid));

        // fitting spans the outer faces of the yoke legs, and the bolt sticks out boltLength
        // beyond them on each side.
        double fitting = 2 * (wing + t), boltLength = bolt * 0.65, hardware = Math.Max(0.045, bolt * 0.12);
        solids.Add(Cylinder(new XYZ(0, -fitting / 2 - boltLength, f.Pivot), XYZ.BasisY, bolt / 2, fitting + boltLength * 2, material));
        foreach (int side in new[] { -1, 1 })
        {
            // Each washer covers fitting/2 to fitting/2 + hardware, and its nut continues outward.
            // On the negative side the nut starts at its outer end because the extrusion runs
            // along +Y.
            double y = side * (fitting / 2 + hardware / 2);
            solids.Add(Ring(new XYZ(0, y - hardware / 2, f.Pivot), XYZ.BasisY, bolt * 0.95, bolt * 0.55, hardware, material));
            solids.Add(Hex(new XYZ(0, side > 0 ? fitting / 2 + hardware : -fitting / 2 - hardware - boltLength, f.Pivot), XYZ.BasisY, bolt * 0.9, bolt * 0.55, boltLength, material));
        }

        // The rod runs from RodStart to 12 in above Top, the same span PrepareRuntime uses without
        // a spring.
        solids.Add(Cylinder(new XYZ(0, 0, f.RodStart), XYZ.BasisZ, rod / 2, f.Top + 12 - f.RodStart, material));
        double nut = rod * 0.75, washer = Math.Max(0.05, rod * 0.15);
        solids.Add(Ring(new XYZ(0, 0, f.Top), XYZ.BasisZ, rod * 1.15, rod * 0.55, washer, material));
        solids.Add(Hex(new XYZ(0, 0, f.Top + washer), XYZ.BasisZ, rod, rod * 0.55, nut, material));
        // The lower nut sits just under the yoke's top plate, which is t thick.
        solids.Add(Hex(new XYZ(0, 0, f.Top - t - nut), XYZ.BasisZ, rod, rod * 0.55, nut, material));
        if (f.Shield)
            solids.Add(HalfRing(f.Envelope / 2, f.Envelope / 2 + f.ShieldThickness, f.ShieldLength, material));
        return solids;
    }

    /// <summary>
    /// Picks a reference direction that is not parallel to the axis and builds the circle as two
    /// half arcs.
    /// </summary>
    private static CurveLoop Circle(XYZ center, XYZ axis, double radius)
    {
        XYZ ax = Math.Abs(axis.DotProduct(XYZ.BasisZ)) > .9 ? XYZ.BasisX : XYZ.BasisZ;
        XYZ minor = axis.CrossProduct(ax).Normalize();
        XYZ c = Ft(center);
        var loop = new CurveLoop();
        loop.Append(Arc.Create(c, radius / 12, 0, Math.PI, ax, minor));
        loop.Append(Arc.Create(c, radius / 12, Math.PI, 2 * Math.PI, ax, minor));
        return loop;
    }
    private static Solid Cylinder(XYZ start, XYZ axis, double radius, double length, ElementId mat) =>
        GeometryCreationUtilities.CreateExtrusionGeometry(new[] { Circle(start, axis, radius) }, axis, length / 12, Opt(mat));
    private static Solid Ring(XYZ start, XYZ axis, double outer, double inner, double length, ElementId mat) =>
        GeometryCreationUtilities.CreateExtrusionGeometry(new[] { Circle(start, axis, outer), Circle(start, axis, inner) }, axis, length / 12, Opt(mat));
    /// <summary>
    /// corner is the distance from the axis to each of the six vertices, and the hole loop bores
    /// through the prism.
    /// </summary>
    private static Solid Hex(XYZ start, XYZ axis, double corner, double hole, double length, ElementId mat)
    {
        XYZ ax = Math.Abs(axis.DotProduct(XYZ.BasisZ)) > .9 ? XYZ.BasisX : XYZ.BasisZ;
        XYZ minor = axis.CrossProduct(ax).Normalize();
        XYZ[] p = Enumerable.Range(0, 6).Select(i => Ft(start + (ax * Math.Cos(i * Math.PI / 3) + minor * Math.Sin(i * Math.PI / 3)) * corner)).ToArray();
        var loop = new CurveLoop();
        for (int i = 0; i < 6; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % 6]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop, Circle(start, axis, hole) }, axis, length / 12, Opt(mat));
    }
    /// <summary>
    /// Builds the lower half of a ring in the YZ plane and extrudes it along X, starting at
    /// −length/2 so it is centered on X = 0.
    /// </summary>
    private static Solid HalfRing(double inner, double outer, double length, ElementId mat)
    {
        XYZ origin = new XYZ(-length / 24, 0, 0);
        var loop = new CurveLoop();
        loop.Append(Arc.Create(origin, outer / 12, Math.PI, 2 * Math.PI, XYZ.BasisY, XYZ.BasisZ));
        loop.Append(Line.CreateBound(origin + XYZ.BasisY * outer / 12, origin + XYZ.BasisY * inner / 12));
        loop.Append(Arc.Create(origin, inner / 12, 0, Math.PI, XYZ.BasisY, -XYZ.BasisZ));
        loop.Append(Line.CreateBound(origin - XYZ.BasisY * inner / 12, origin - XYZ.BasisY * outer / 12));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisX, length / 12, Opt(mat));
    }
    /// <summary>
    /// Builds the same lower half ring as HalfRing but with both sides carried straight up to
    /// earTop, forming a U strap.
    /// </summary>
    private static Solid UProfile(double inner, double outer, double earTop, double width, ElementId mat)
    {
        XYZ o = new XYZ(-width / 24, 0, 0);
        XYZ P(double y, double z) => o + new XYZ(0, y / 12, z / 12);
        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(P(-outer, earTop), P(-outer, 0)));
        loop.Append(Arc.Create(o, outer / 12, Math.PI, 2 * Math.PI, XYZ.BasisY, XYZ.BasisZ));
        loop.Append(Line.CreateBound(P(outer, 0), P(outer, earTop)));
        loop.Append(Line.CreateBound(P(outer, earTop), P(inner, earTop)));
        loop.Append(Line.CreateBound(P(inner, earTop), P(inner, 0)));
        loop.Append(Arc.Create(o, inner / 12, 0, Math.PI, XYZ.BasisY, -XYZ.BasisZ));
        loop.Append(Line.CreateBound(P(-inner, 0), P(-inner, earTop)));
        loop.Append(Line.CreateBound(P(-inner, earTop), P(-outer, earTop)));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisX, width / 12, Opt(mat));
    }
    private static Solid Yoke(double wing, double topHalf, double topZ, double bottomZ, double width, double thickness, ElementId mat)
    {
        // The outer edge runs from the left leg foot over the top to the right foot, and the inner
        // edge returns, so the legs and top plate are t thick.
        XYZ[] p = new[] { new XYZ(-width / 2, -wing - thickness / 2, bottomZ), new XYZ(-width / 2, -topHalf, topZ), new XYZ(-width / 2, topHalf, topZ), new XYZ(-width / 2, wing + thickness / 2, bottomZ), new XYZ(-width / 2, wing - thickness / 2, bottomZ), new XYZ(-width / 2, topHalf - thickness, topZ - thickness), new XYZ(-width / 2, -topHalf + thickness, topZ - thickness), new XYZ(-width / 2, -wing + thickness / 2, bottomZ) }.Select(Ft).ToArray();
        var loop = new CurveLoop();
        for (int i = 0; i < p.Length; i++) loop.Append(Line.CreateBound(p[i], p[(i + 1) % p.Length]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisX, width / 12, Opt(mat));
    }
    private static Solid Cut(Solid body, Solid cutter)
    {
        var result = BooleanOperationsUtils.ExecuteBooleanOperation(body, cutter, BooleanOperationsType.Difference);
        // An empty or missing result throws instead of returning a part without its hole.
        if (result == null || result.Volume <= 1e-12)
            throw new InvalidOperationException("Automatic clevis hardware could not retain its required drilled opening.");
        return result;
    }
}
