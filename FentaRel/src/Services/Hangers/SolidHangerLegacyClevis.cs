/*
 * Builds an analytic clevis pipe hanger as a list of Revit solids from catalog dimensions in
 * inches. The list holds a U strap under the pipe, an inverted yoke above it, a pivot pin with
 * washers and nuts, a drop rod with its washer and nuts, and an optional half-ring shield. Build
 * reads the fabrication part's dimensions and hands them to BuildFromDimensions. That method
 * checks them, maps the nominal size to a pipe outside diameter, places each piece around a pipe
 * lying along X at the origin with Z up, and records the chosen values and each hole cut in the
 * caller's receipt. The shape helpers take inches and convert to feet only when making Revit
 * points and extrusion lengths.
 */
using System.Linq;
using System;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Hangers;

internal static class SolidHangerLegacyClevis
{
    internal static System.Collections.Generic.List<Autodesk.Revit.DB.Solid> Build(Autodesk.Revit.DB.FabricationPart native, Newtonsoft.Json.Linq.JObject donor, Newtonsoft.Json.Linq.JObject row, Autodesk.Revit.DB.ElementId material, Newtonsoft.Json.Linq.JObject receipt)
    {
        // Each dimension value is multiplied by 12, so the foot values Revit stores reach
        // BuildFromDimensions as inches; ToDictionary throws if two dimensions share a name.
        return BuildFromDimensions(native.GetDimensions().ToDictionary(x => x.Name, x => native.GetDimensionValue(x) * 12d), donor, row, material, receipt);
    }

    /// <summary>
    /// dimensions must be in inches, keyed by the native dimension names. row must carry an Options
    /// object for rod, strap, pivot and shield sizes, donor's relative text selects the shielded
    /// variant, and receipt is filled in place. rodTopOverride replaces the computed rod top
    /// elevation when given.
    /// </summary>
    internal static System.Collections.Generic.List<Autodesk.Revit.DB.Solid> BuildFromDimensions(System.Collections.Generic.Dictionary<string, double> dimensions, Newtonsoft.Json.Linq.JObject donor, Newtonsoft.Json.Linq.JObject row, Autodesk.Revit.DB.ElementId material, Newtonsoft.Json.Linq.JObject receipt, double? rodTopOverride = null)
    {
        DimensionReader reader = new DimensionReader();
        reader.dimensions = dimensions;
        // A missing Options entry leaves options null, which Option turns into its fallback of 0,
        // so the positivity check below then rejects the row.
        reader.options = (JObject)row["Options"];
        reader.dia = reader.Dimension("Diameter");
        double height = reader.Dimension("Height");
        double offset = reader.Dimension("Offset");
        double lap = reader.Dimension("Lap");
        double topLength = reader.Dimension("Top Length");
        // Absent dimensions read as 0, so a missing Diameter or Top Length fails here; Height must
        // also exceed half the nominal size.
        if (reader.dia <= 0.0 || height <= reader.dia / 2.0 || topLength <= 0.0)
            throw new System.InvalidOperationException("Native table lacks dimensions needed for a catalog-sized clevis.");
        double rodDia = reader.Option("Drop Rod Diameter", 0.0);
        double strapWidth = reader.Option("Bearer Width", 0.0);
        double strapThickness = reader.Option("Bearer Thickness", 0.0);
        double pivotDia = reader.Option("Roller Rod Diameter", 0.0);
        if (new double[]
        {
            rodDia,
            strapWidth,
            strapThickness,
            pivotDia
        }.Any(x => x <= 0.0))
            throw new System.InvalidOperationException("Native catalog row lacks positive rod, strap and pivot dimensions.");
        // A null relative value counts as no shield, and the text match ignores case.
        bool withShield = ((string)donor["relative"] ?? "").IndexOf("With Shield", StringComparison.OrdinalIgnoreCase) >= 0;
        // This table and the next are parallel: the index of the nominal size selects the outside
        // diameter, e.g. nominal 2 is index 5 and gives 2.375.
        double[] nominalSizes = new double[]
        {
            0.5,
            0.75,
            1.0,
            1.25,
            1.5,
            2.0,
            2.5,
            3.0,
            3.5,
            4.0
        };
        double[] outsideDiameters = new double[]
        {
            0.84,
            1.05,
            1.315,
            1.66,
            1.9,
            2.375,
            2.875,
            3.5,
            4.0,
            4.5
        };
        // A size not in the table within 0.0001, such as 0.625, gives -1 and stops the build.
        int sizeIndex = System.Array.FindIndex(nominalSizes, new System.Predicate<double>(reader.MatchesDiameter));
        if (sizeIndex < 0)
            throw new System.InvalidOperationException("Nominal pipe size lacks a reviewed outside-diameter mapping.");
        double pipeOd = outsideDiameters[sizeIndex];
        // Shield thickness is capped at half the strap thickness: a 0.25 strap gives min(0.0625,
        // 0.125) = 0.0625.
        double shieldThickness = System.Math.Min(0.0625, strapThickness / 2.0);
        double clearance = withShield ? 0.03125 : 0.0;
        // The saddle radius is the pipe radius, plus shield and clearance when shielded: 2-inch
        // pipe gives 1.1875 bare, or 1.1875 + 0.0625 + 0.03125 = 1.28125 shielded.
        double saddleRadius = pipeOd / 2.0 + (withShield ? shieldThickness + clearance : 0.0);
        // The pipe centre is the origin, so Height counts from the pipe bottom: Height 6 on 2.375
        // pipe puts the rod seat at 6 - 1.1875 = 4.8125.
        double rodSeat = height - pipeOd / 2.0;
        // The pivot drops below the seat by the larger of Offset and Top Length; the ear tops rise
        // 1.4 pivot diameters above it, leaving material around the pin hole.
        double pivotZ = rodSeat - System.Math.Max(offset, topLength);
        double earTop = pivotZ + pivotDia * 1.4;
        // When the pivot would sit at or below 65% of the saddle radius, it is raised to
        // saddleRadius plus the larger of Lap and three pivot diameters: saddle 1.1875, pivot 0.5
        // and Lap 0 give 2.6875, with the ear top at 3.3875.
        if (pivotZ <= saddleRadius * 0.65)
        {
            pivotZ = saddleRadius + System.Math.Max(lap, pivotDia * 3.0);
            earTop = pivotZ + pivotDia * 1.4;
        }
        // wing is the Y of the strap's mid-thickness, where the yoke legs land so that their pivot
        // holes line up with the ears.
        double wing = saddleRadius + strapThickness / 2.0;
        // Without an override, the rod reaches Rod Extn Above (default 12) over the seat.
        double rodTop = rodTopOverride ?? (reader.Dimension("Rod Extn Above", 12.0) + rodSeat);
        System.Collections.Generic.List<Solid> solids = new System.Collections.Generic.List<Solid>();
        JArray holeReport = new JArray();
        receipt["optionalHoleOperations"] = holeReport;
        // The order of this list matters because rodSolidIndex in the receipt points into it.
        Solid lower = UProfile(saddleRadius, saddleRadius + strapThickness, earTop, strapWidth, material);
        // The pivot cutter runs along Y from -wing-2 to wing+2, crossing both ears, with a radius
        // of 0.55 pivot diameters to give the pin clearance. A failed cut keeps the uncut strap
        // and is logged in holeReport.
        lower = TryCut(lower, Cylinder(new XYZ(0.0, -wing - 2.0, pivotZ), XYZ.BasisY, pivotDia * 0.55, 2.0 * (wing + 2.0), material), "lower pivot opening", holeReport);
        solids.Add(lower);
        double yokeWidth = strapWidth * 0.8;
        // The yoke legs end 0.7 pivot diameters below the pivot, so the same pivot hole passes
        // through them; the top band lies between rodSeat - thickness and rodSeat.
        Solid yoke = YokeProfile(wing, topLength / 2.0, rodSeat, pivotZ - pivotDia * 0.7, yokeWidth, strapThickness, material);
        // The rod cutter spans three strap thicknesses either side of the seat, enough to pierce
        // the yoke's top band.
        yoke = TryCut(yoke, Cylinder(new XYZ(0.0, 0.0, rodSeat - strapThickness * 3.0), XYZ.BasisZ, rodDia * 0.55, strapThickness * 6.0, material), "upper rod opening", holeReport);
        yoke = TryCut(yoke, Cylinder(new XYZ(0.0, -wing - 2.0, pivotZ), XYZ.BasisY, pivotDia * 0.55, 2.0 * (wing + 2.0), material), "upper pivot opening", holeReport);
        solids.Add(yoke);
        // The pin span reaches one strap thickness past each strap's mid-thickness, and the pin
        // extends one nut length further each way.
        double pinSpan = 2.0 * (wing + strapThickness);
        double pinNutLength = pivotDia * 0.65;
        double washerThickness = System.Math.Max(0.045, pivotDia * 0.12);
        solids.Add(Cylinder(new XYZ(0.0, -pinSpan / 2.0 - pinNutLength, pivotZ), XYZ.BasisY, pivotDia / 2.0, pinSpan + pinNutLength * 2.0, material));
        // Side -1 and then side +1 each add a washer and then a nut, giving list indices 3 to 6.
        // Each washer sits against the pin-span edge and its nut sits outside the washer, both
        // extruding toward +Y.
        foreach (int side in new int[]
        {
            -1,
            1
        })
        {
            double washerCenter = side * (pinSpan / 2.0 + washerThickness / 2.0);
            solids.Add(Ring(new XYZ(0.0, washerCenter - washerThickness / 2.0, pivotZ), XYZ.BasisY, pivotDia * 0.95, pivotDia * 0.55, washerThickness, material));
            // On the negative side, the nut starts a full nut length further out because its
            // extrusion also runs toward +Y.
            double nutStart = (side > 0) ? (pinSpan / 2.0 + washerThickness) : (-pinSpan / 2.0 - washerThickness - pinNutLength);
            solids.Add(HexNut(new XYZ(0.0, nutStart, pivotZ), XYZ.BasisY, pivotDia * 0.9, pivotDia * 0.55, pinNutLength, material));
        }
        // The rod begins below the seat by the larger of Rod Extn Below (default 0.5) and two
        // strap thicknesses, so it always passes through the yoke band, whose bottom is one
        // thickness below the seat.
        double rodStart = rodSeat - System.Math.Max(reader.Dimension("Rod Extn Below", 0.5), strapThickness * 2.0);
        solids.Add(Cylinder(new XYZ(0.0, 0.0, rodStart), XYZ.BasisZ, rodDia / 2.0, rodTop - rodStart, material));
        double rodNutLength = rodDia * 0.75;
        double rodWasherThickness = System.Math.Max(0.05, rodDia * 0.15);
        // The washer and upper nut stack upward from the seat, while the lower nut ends one strap
        // thickness below the seat, under the yoke band.
        solids.Add(Ring(new XYZ(0.0, 0.0, rodSeat), XYZ.BasisZ, rodDia * 1.15, rodDia * 0.55, rodWasherThickness, material));
        solids.Add(HexNut(new XYZ(0.0, 0.0, rodSeat + rodWasherThickness), XYZ.BasisZ, rodDia, rodDia * 0.55, rodNutLength, material));
        solids.Add(HexNut(new XYZ(0.0, 0.0, rodSeat - strapThickness - rodNutLength), XYZ.BasisZ, rodDia, rodDia * 0.55, rodNutLength, material));
        // Block Length is required only for shielded hangers; the shield sits directly on the pipe
        // outside diameter, inside the clearance counted in the saddle radius.
        if (withShield)
        {
            double shieldLength = reader.Option("Block Length", 0.0);
            if (shieldLength <= 0.0)
                throw new System.InvalidOperationException("Shield source lacks a positive catalog shield length.");
            solids.Add(HalfRing(pipeOd / 2.0, pipeOd / 2.0 + shieldThickness, shieldLength, material));
        }
        // Rejects any null or near-zero solid. The remaining receipt fields are written only after
        // this passes, so a throw here or at the shield check leaves just the hole report.
        if (solids.Any(s => s == null || s.Volume <= 1E-12))
            throw new System.InvalidOperationException("Analytic clevis produced an invalid or zero-volume part.");
        receipt["basis"] = "Anvil/B-Line native catalog dimensions; rebuilt analytic solid coordination model";
        receipt["sourceRow"] = row.DeepClone();
        receipt["shield"] = withShield;
        receipt["rodDiameterInches"] = rodDia;
        receipt["pivotDiameterInches"] = pivotDia;
        receipt["strapWidthInches"] = strapWidth;
        receipt["strapThicknessInches"] = strapThickness;
        receipt["shieldThicknessInches"] = (withShield ? shieldThickness : 0.0);
        receipt["shieldThicknessBasis"] = "Coordination sheet thickness, not a verified manufacturer gauge";
        receipt["clearanceInches"] = clearance;
        receipt["rodTopInches"] = rodTop;
        receipt["rodSeatInches"] = rodSeat;
        receipt["pivotElevationInches"] = pivotZ;
        receipt["nominalSizeInches"] = reader.dia;
        receipt["pipeOutsideDiameterInches"] = pipeOd;
        receipt["pipeOutsideDiameterBasis"] = "Reviewed NPS/steel outside-diameter table; 4-inch native source opening independently measures 4.5 inches";
        receipt["rodStartInches"] = rodStart;
        receipt["rodLengthInches"] = (rodTop - rodStart);
        // Index 7 is the rod cylinder: lower strap, yoke, pin, two washer-nut pairs, then the rod.
        // Adding solids before it means changing this number.
        receipt["rodSolidIndex"] = 7;
        return solids;
    }

    private static XYZ Ft(XYZ p)
    {
        // Every helper works in inches; this converts a point to Revit's feet.
        return p / 12.0;
    }

    private static SolidOptions Opt(ElementId m)
    {
        return new SolidOptions(m, ElementId.InvalidElementId);
    }

    private static CurveLoop Circle(XYZ center, XYZ axis, double radius)
    {
        // A full circle is built as two half arcs in the plane normal to axis. The reference
        // switches to X when the axis is near vertical, so the cross product does not vanish.
        XYZ reference = System.Math.Abs(axis.DotProduct(XYZ.BasisZ)) > 0.9 ? XYZ.BasisX : XYZ.BasisZ;
        XYZ basisY = axis.CrossProduct(reference).Normalize();
        XYZ centerFeet = Ft(center);
        double radiusFeet = radius / 12.0;
        CurveLoop curveLoop = new CurveLoop();
        curveLoop.Append(Arc.Create(centerFeet, radiusFeet, 0.0, System.Math.PI, reference, basisY));
        curveLoop.Append(Arc.Create(centerFeet, radiusFeet, System.Math.PI, 2.0 * System.Math.PI, reference, basisY));
        return curveLoop;
    }

    internal static Solid Cylinder(XYZ start, XYZ axis, double radius, double length, ElementId mat)
    {
        // Extrudes the circle from start along axis; radius and length are inches and are
        // converted to feet.
        return GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{ Circle(start, axis, radius) }, axis, length / 12.0, Opt(mat));
    }

    internal static Solid Ring(XYZ start, XYZ axis, double outer, double inner, double length, ElementId mat)
    {
        // outer and inner are radii, and the inner loop becomes a through hole in the extrusion.
        return GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{
            Circle(start, axis, outer),
            Circle(start, axis, inner)
        }, axis, length / 12.0, Opt(mat));
    }

    internal static Solid HexNut(XYZ start, XYZ axis, double corner, double hole, double length, ElementId mat)
    {
        // corner is the centre-to-vertex distance and hole is the bore radius; the six vertices
        // step 60 degrees from the reference axis in the plane normal to axis.
        XYZ reference = System.Math.Abs(axis.DotProduct(XYZ.BasisZ)) > 0.9 ? XYZ.BasisX : XYZ.BasisZ;
        XYZ side = axis.CrossProduct(reference).Normalize();
        XYZ[] corners = Enumerable.Range(0, 6).Select(i => Ft(start + (reference * System.Math.Cos((double)i * System.Math.PI / 3.0) + side * System.Math.Sin((double)i * System.Math.PI / 3.0)) * corner)).ToArray();
        CurveLoop curveLoop = new CurveLoop();
        for (int j = 0; j < 6; j++)
        {
            curveLoop.Append(Line.CreateBound(corners[j], corners[(j + 1) % 6]));
        }
        return GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{
            curveLoop,
            Circle(start, axis, hole)
        }, axis, length / 12.0, Opt(mat));
    }

    private static Solid HalfRing(double inner, double outer, double length, ElementId mat)
    {
        // The profile lies in the YZ plane at x = -length/2 inches, so the extrusion along X is
        // centred on the origin. The arcs trace the lower half only, forming a cradle under the
        // pipe.
        XYZ origin = new XYZ(-length / 24.0, 0.0, 0.0);
        CurveLoop curveLoop = new CurveLoop();
        curveLoop.Append(Arc.Create(origin, outer / 12.0, System.Math.PI, 2.0 * System.Math.PI, XYZ.BasisY, XYZ.BasisZ));
        curveLoop.Append(Line.CreateBound(origin + XYZ.BasisY * outer / 12.0, origin + XYZ.BasisY * inner / 12.0));
        curveLoop.Append(Arc.Create(origin, inner / 12.0, 0.0, System.Math.PI, XYZ.BasisY, -XYZ.BasisZ));
        curveLoop.Append(Line.CreateBound(origin - XYZ.BasisY * inner / 12.0, origin - XYZ.BasisY * outer / 12.0));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{ curveLoop }, XYZ.BasisX, length / 12.0, Opt(mat));
    }

    private static Solid Box(double x, double y, double z, double width, double depth, double height, ElementId mat, bool endCoordinates = false)
    {
        // With endCoordinates set, depth and height arrive as end y and z values and are turned
        // into extents, while width stays an extent. The rectangle starts at z and extrudes
        // upward.
        if (endCoordinates)
        {
            depth -= y;
            height -= z;
        }
        XYZ[] corners = new[]
        {
            new XYZ(x,y,z), new XYZ(x+width,y,z), new XYZ(x+width,y+depth,z), new XYZ(x,y+depth,z)
        }.Select(Ft).ToArray();
        CurveLoop curveLoop = new CurveLoop();
        for (int i = 0; i < 4; i++) curveLoop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{ curveLoop }, XYZ.BasisZ, height / 12.0, Opt(mat));
    }

    private static Solid SlantedStrap(XYZ a, XYZ b, double width, double thickness, ElementId mat)
    {
        // Offsets both ends of segment a-b by half the thickness at right angles to it in the YZ
        // plane, then extrudes along X by width, centred on the points' x.
        XYZ direction = (b - a).Normalize();
        XYZ offset = XYZ.BasisX.CrossProduct(direction).Normalize() * thickness / 2.0;
        XYZ[] corners = new[]
        {
            a+offset,
            b+offset,
            b-offset,
            a-offset
        }.Select(p => Ft(p - XYZ.BasisX * width / 2.0)).ToArray();
        CurveLoop curveLoop = new CurveLoop();
        for (int i = 0; i < 4; i++) curveLoop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{ curveLoop }, XYZ.BasisX, width / 12.0, Opt(mat));
    }

    private static Solid Cut(Solid a, Solid b)
    {
        return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Difference);
    }

    private static Solid Union(Solid a, Solid b)
    {
        return BooleanOperationsUtils.ExecuteBooleanOperation(a, b, BooleanOperationsType.Union);
    }

    private static Solid TryCut(Solid source, Solid cutter, string name, JArray report)
    {
        // Any exception from the boolean, or a result without positive volume, is recorded with
        // its message and the uncut source is returned, so a missing hole does not abort the
        // build; each call adds exactly one report entry.
        try
        {
            Solid result = Cut(source, cutter);
            if (result.Volume <= 0.0) throw new System.InvalidOperationException("Cut produced no positive body.");
            report.Add(new JObject{
                ["name"] = name,
                ["applied"] = true
            });
            return result;
        }
        catch (System.Exception ex)
        {
            report.Add(new JObject{
                ["name"] = name,
                ["applied"] = false,
                ["reason"] = ex.Message
            });
            return source;
        }
    }

    private static Solid UProfile(double inner, double outer, double earTop, double width, ElementId mat)
    {
        // Draws a U in the YZ plane: legs from z = 0 to earTop at ±inner and ±outer, joined by
        // lower half arcs, so the strap wraps under the pipe and rises to the ears. It is extruded
        // along X, centred on the origin.
        XYZ origin = new XYZ(-width / 24.0, 0, 0);
        XYZ P(double y, double z){ return origin + new XYZ(0,y/12.0,z/12.0); }
        CurveLoop loop = new CurveLoop();
        loop.Append(Line.CreateBound(P(-outer,earTop), P(-outer,0)));
        loop.Append(Arc.Create(origin, outer/12.0, Math.PI, 2*Math.PI, XYZ.BasisY, XYZ.BasisZ));
        loop.Append(Line.CreateBound(P(outer,0), P(outer,earTop)));
        loop.Append(Line.CreateBound(P(outer,earTop), P(inner,earTop)));
        loop.Append(Line.CreateBound(P(inner,earTop), P(inner,0)));
        loop.Append(Arc.Create(origin, inner/12.0, 0, Math.PI, XYZ.BasisY, -XYZ.BasisZ));
        loop.Append(Line.CreateBound(P(-inner,0), P(-inner,earTop)));
        loop.Append(Line.CreateBound(P(-inner,earTop), P(-outer,earTop)));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{ loop }, XYZ.BasisX, width/12.0, Opt(mat));
    }

    private static Solid YokeProfile(double wing, double topHalf, double topZ, double bottomZ, double width, double thickness, ElementId mat)
    {
        // Outer edge: from the leg feet at ±(wing + thickness/2) at bottomZ up to ±topHalf at
        // topZ. The inner edge is offset inward by thickness, giving two slanted legs and a top
        // bar over the pipe.
        XYZ[] points = new[] {
            new XYZ(-width/2,-wing-thickness/2,bottomZ),
            new XYZ(-width/2,-topHalf,topZ),
            new XYZ(-width/2,topHalf,topZ),
            new XYZ(-width/2,wing+thickness/2,bottomZ),
            new XYZ(-width/2,wing-thickness/2,bottomZ),
            new XYZ(-width/2,topHalf-thickness,topZ-thickness),
            new XYZ(-width/2,-topHalf+thickness,topZ-thickness),
            new XYZ(-width/2,-wing+thickness/2,bottomZ)
        }.Select(Ft).ToArray();
        CurveLoop loop = new CurveLoop();
        for(int i=0;i<points.Length;i++) loop.Append(Line.CreateBound(points[i], points[(i+1)%points.Length]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(new System.Collections.Generic.List<CurveLoop>{ loop }, XYZ.BasisX, width/12.0, Opt(mat));
    }

    private sealed class DimensionReader
    {
        public System.Collections.Generic.Dictionary<string, double> dimensions;
        public JObject options;
        public double dia;

        internal double Dimension(string name, double fallback = 0.0)
        {
            double value;
            // A missing name returns the fallback rather than throwing.
            if (!dimensions.TryGetValue(name, out value))
                return fallback;
            return value;
        }

        internal double Option(string name, double fallback)
        {
            // A null options object or a missing key yields the fallback.
            return ((double?)options?[name]).GetValueOrDefault(fallback);
        }

        internal bool MatchesDiameter(double n)
        {
            // Used as the predicate for Array.FindIndex over the nominal sizes; it compares
            // against dia with a 0.0001 tolerance.
            return System.Math.Abs(n - dia) < 0.0001;
        }
    }
}
