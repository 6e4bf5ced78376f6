/*
 * Turns a deck-insert choice and a rod diameter into a fixed specification record, then builds a
 * simple Revit solid envelope for that insert. Resolve checks the key and the rod size and passes
 * the rod to one of two private builders, each of which fills a Spec from hard-coded dimension
 * tables chosen by rod diameter. Build reads the Spec and places one or two vertical cylinders at
 * the given origin. The nested Spec exposes CacheKey, which changes whenever any value, text field
 * or the Revision constant differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers
{
    /// <summary>Versioned product provenance and deliberately visible hardware coordination detail.</summary>
    internal static class SolidHangerDeckInsert
    {
        /// <summary>
        /// Reference locations that the builders below join, with page anchors, into
        /// SourceReference.
        /// </summary>
        internal const string HiltiSource = "https://productdata.hilti.com/APQ_HC_RAW/ASSET_DOC_LOC_10124523.pdf";
        internal const string HiltiApprovalSource = "https://productdata.hilti.com/APQ_HC_RAW/ASSET_DOC_16806158.pdf";
        internal const string DewaltSource = "https://anchors.dewalt.com/anchors/_documents/uploads/DW_BangItplus-TP-EN_DDS1.pdf";
        /// <summary>
        /// Revision is the first segment of every CacheKey, so changing it makes every previously
        /// produced key differ.
        /// </summary>
        internal const string Revision = "insert-coordination-v1-20261024";

        /// <summary>
        /// Round-trip ("R") invariant formatting keeps cache keys exact and the same in every
        /// culture; a null value becomes a fixed marker, so it never collides with zero.
        /// </summary>
        private static string Number(double? value)
            => value == null ? "not-published" : value.Value.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Absolute tolerance of one millionth of an inch, used to match a rod diameter held as a
        /// double against the four supported sizes.
        /// </summary>
        private static bool Same(double a, double b) => Math.Abs(a - b) < 0.000001;

        internal static Spec Resolve(string anchorType, double rodInches)
        {
            // Null, empty or whitespace keys are treated like an explicit "none"; keys are trimmed
            // and matched case-insensitively below.
            string key = string.IsNullOrWhiteSpace(anchorType) ? "none" : anchorType.Trim();
            // Null means no insert is modeled, and the rod is not checked in this case.
            if (string.Equals(key, "none", StringComparison.OrdinalIgnoreCase)) return null;
            // The rod is checked before the key, so an unrecognized key with an unsupported rod
            // reports the rod error. Accepted values are 0.375, 0.5, 0.625 and 0.75, each within
            // the Same tolerance.
            if (double.IsNaN(rodInches) || double.IsInfinity(rodInches) ||
                (!Same(rodInches, .375) && !Same(rodInches, .5) && !Same(rodInches, .625) && !Same(rodInches, .75)))
                throw new InvalidOperationException("The sourced deck inserts support 3/8, 1/2, 5/8 or 3/4 inch attachment rods. Select an approved insert for this rod diameter.");
            if (string.Equals(key, "hiltiKcmMd", StringComparison.OrdinalIgnoreCase)) return Hilti(rodInches);
            if (string.Equals(key, "dewaltBangItPlus", StringComparison.OrdinalIgnoreCase)) return Dewalt(rodInches);
            // Reached only for a non-empty key that matches neither supported key.
            throw new InvalidOperationException("Choose None, Hilti KCM-MD or DEWALT Bang-It+ for the deck insert.");
        }

        /// <summary>
        /// Spec for the first insert family: 0.75 in rods get the largest size, 0.625 the middle,
        /// and 0.375 and 0.5 share the smallest size. Within that smallest size the insertion
        /// length still differs: 2.40 for 0.375 and 1.70 for 0.5. Thread and head-diameter values
        /// stay null and both offsets are zero, so Build models a single body cylinder.
        /// </summary>
        private static Spec Hilti(double rod)
        {
            bool big = Same(rod, .75);
            bool mid = Same(rod, .625);
            string size = big ? "5/8-3/4" : mid ? "3/8-1/2-5/8" : "3/8-1/2";
            // Head thickness is written in millimetres and divided by 25.4; for example 3.3 mm for
            // the smaller sizes gives about 0.130 in. ProductCode is empty rather than null.
            return new Spec
            {
                AnchorType = "hiltiKcmMd", Manufacturer = "Hilti",
                Model = "KCM-MD SP " + size, ProductCode = string.Empty, ColorCode = big ? "Gray" : mid ? "Red" : "Orange",
                RodInches = rod, NominalEmbedmentInches = big ? 2.65 : mid ? 2.63 : 2.13,
                EffectiveEmbedmentInches = big || mid ? 2.50 : 2.00, BodyDiameterInches = big ? 1.00 : mid ? .87 : .67,
                HeadDiameterInches = null, HeadThicknessInches = (big ? 3.7 : 3.3) / 25.4,
                ThreadEngagementInches = null, ThreadStartOffsetInches = null,
                InsertionLengthInches = big ? 2.10 : mid ? 1.70 : Same(rod, .375) ? 2.40 : 1.70,
                InsertionMeasurementBasis = "Hilti table 2 l_th, Short Plate, plastic off; measured insertion, not thread-only engagement",
                BottomOffsetInches = 0.0, RodTipOffsetInches = 0.0,
                GeometryBasis = "Coordination body envelope using published outside diameter and nominal embedment. Head/plate profile and removable plastic sleeve omitted. Deck-plane connection datum; internal insertion not modeled.",
                SelectionStatus = "Coordination only: add approved internal insertion to rod cut length",
                SourceReference = HiltiSource + "#page=3; table 2 page 4; " + HiltiApprovalSource + "#page=9"
            };
        }

        /// <summary>
        /// Spec for the second insert family, where 0.375 and 0.5 in rods share the smallest size
        /// but get different thread lengths and thread-start offsets.
        /// </summary>
        private static Spec Dewalt(double rod)
        {
            bool big = Same(rod, .75);
            bool mid = Same(rod, .625);
            // Thread engagement per rod: 0.75 gives 0.75, 0.625 gives 0.625, 0.375 gives 0.4375,
            // and 0.5 gives 0.5625.
            double thread = big ? .75 : mid ? .625 : Same(rod, .375) ? .4375 : .5625;
            // Offset of the thread start from the origin datum: +0.125 for 0.375 in rods,
            // otherwise -0.75, the same depth as BottomOffsetInches.
            double start = Same(rod, .375) ? .125 : -.75;
            // Rod tip equals start plus thread. For a 0.5 in rod that is -0.75 + 0.5625 = -0.1875;
            // for a 0.375 in rod it is 0.125 + 0.4375 = 0.5625.
            double rodTip = start + thread;
            // InsertionLengthInches adds 0.75 back to the tip, measuring from the -0.75 bottom: a
            // 0.5 in rod gives 0.5625, 0.375 gives 1.3125 and 0.75 gives 0.75. HeadDiameterInches
            // is always set here, and Build's second branch reads its Value.
            return new Spec
            {
                AnchorType = "dewaltBangItPlus", Manufacturer = "DEWALT",
                Model = "Bang-It+ Multi " + (big ? "5/8-3/4" : mid ? "3/8-1/2-5/8" : "3/8-1/2"),
                ProductCode = big ? "PFM3525834" : mid ? "PFM353381258" : "PFM3523812",
                ColorCode = big ? "Black" : mid ? "Orange" : "Gray", RodInches = rod,
                NominalEmbedmentInches = big || mid ? 2.375 : 2.00,
                EffectiveEmbedmentInches = big || mid ? 2.25 : 1.75,
                BodyDiameterInches = big || mid ? 1.00 : .70,
                HeadDiameterInches = big || mid ? 1.75 : 1.50, HeadThicknessInches = .125,
                ThreadEngagementInches = thread, ThreadStartOffsetInches = start,
                BottomOffsetInches = -.75,
                RodTipOffsetInches = rodTip,
                InsertionLengthInches = rodTip + .75,
                InsertionMeasurementBasis = "Metal entry mouth to rod tip: published approximate thread-start offset plus approximate internal thread length; sleeve removed",
                GeometryBasis = "Dimensioned installed metal coordination envelope. Body and circular head envelope use published dimensions; removable sleeve, base-plate outline, retaining spring and internal threads omitted.",
                SelectionStatus = "Published approximate insertion modeled; verify deck conditions and approved anchor selection",
                SourceReference = DewaltSource + "#page=4; ordering page 16"
            };
        }

        /// <summary>
        /// Returns the solids with a parallel color list holding one RGB triple per solid at the
        /// same index, all the same gray. Spec dimensions are inches measured along +Z from origin;
        /// Cylinder converts them to feet.
        /// </summary>
        internal static SolidHangerGeometryDefinitions.DefinitionGeometry Build(Document doc, Spec spec, XYZ origin)
        {
            if (doc == null || spec == null || origin == null) throw new ArgumentNullException("A document, insert specification and origin are required.");
            var solids = new List<Solid>();
            var colors = new List<int[]>();
            var material = new[] { 160, 165, 172 };
            // The comparison is exact and case-sensitive, and it matches because the builder
            // writes that exact key. Any other AnchorType takes the two-cylinder branch.
            if (spec.AnchorType == "hiltiKcmMd")
            {
                // One body cylinder from the datum up to nominal embedment; for example a 0.5 in
                // rod gives 0.67 in diameter by 2.13 in tall.
                solids.Add(Cylinder(origin, 0.0, spec.BodyDiameterInches, spec.NominalEmbedmentInches));
                colors.Add(material);
            }
            else
            {
                // The head ends exactly at nominal embedment, so the body stops one head thickness
                // lower. For a 0.5 in rod: 2.00 - 0.125 = 1.875.
                double base2 = spec.NominalEmbedmentInches - spec.HeadThicknessInches;
                // The body runs from BottomOffsetInches (-0.75) up to base2, so in that example
                // its height is 1.875 + 0.75 = 2.625 in.
                solids.Add(Cylinder(origin, spec.BottomOffsetInches, spec.BodyDiameterInches, base2 - spec.BottomOffsetInches));
                colors.Add(material);
                // In the same example the head is a 1.50 in disc from 1.875 to 2.0 in.
                solids.Add(Cylinder(origin, base2, spec.HeadDiameterInches.Value, spec.HeadThicknessInches));
                colors.Add(material);
            }
            return new SolidHangerGeometryDefinitions.DefinitionGeometry { Solids = solids, Colors = colors };
        }

        /// <summary>
        /// Extrudes a circle centered on origin's vertical axis, starting bottomInches above origin
        /// and rising heightInches. Inputs are inches and Revit works in feet, hence /12 for
        /// lengths and diameter/24 for the radius; a 1.00 in diameter gives a radius of about
        /// 0.0417 ft.
        /// </summary>
        private static Solid Cylinder(XYZ origin, double bottomInches, double diameterInches, double heightInches)
        {
            if (diameterInches <= 0.0 || heightInches <= 0.0) throw new InvalidOperationException("The deck insert envelope has invalid dimensions.");
            XYZ bottom = origin + XYZ.BasisZ * (bottomInches / 12.0);
            var loop = new CurveLoop();
            double radius = diameterInches / 24.0;
            // Two half arcs, 0 to π and π to 2π, meet end to end and close the loop in the
            // horizontal plane at the bottom elevation.
            loop.Append(Arc.Create(bottom, radius, 0.0, Math.PI, XYZ.BasisX, XYZ.BasisY));
            loop.Append(Arc.Create(bottom, radius, Math.PI, Math.PI * 2.0, XYZ.BasisX, XYZ.BasisY));
            // The extrusion runs along +Z, so the solid always spans from its bottom upward.
            return GeometryCreationUtilities.CreateExtrusionGeometry(new[] { loop }, XYZ.BasisZ, heightInches / 12.0, new SolidOptions(ElementId.InvalidElementId, ElementId.InvalidElementId));
        }

        /// <summary>
        /// All distances are inches relative to the origin datum, and negative offsets lie below it
        /// in Z.
        /// </summary>
        internal sealed class Spec
        {
            internal string AnchorType { get; set; }
            internal string Manufacturer { get; set; }
            internal string Model { get; set; }
            internal string ProductCode { get; set; }
            internal string ColorCode { get; set; }
            internal double RodInches { get; set; }
            internal double NominalEmbedmentInches { get; set; }
            internal double EffectiveEmbedmentInches { get; set; }
            /// <summary>
            /// Nullable fields hold values that are not published for that insert; CacheKey writes
            /// them as the fixed marker.
            /// </summary>
            internal double? ThreadEngagementInches { get; set; }
            internal double RodTipOffsetInches { get; set; }
            internal double BottomOffsetInches { get; set; }
            internal double InsertionLengthInches { get; set; }
            internal string InsertionMeasurementBasis { get; set; }
            internal string GeometryBasis { get; set; }
            internal string SelectionStatus { get; set; }
            internal double BodyDiameterInches { get; set; }
            internal double? HeadDiameterInches { get; set; }
            internal double HeadThicknessInches { get; set; }
            internal double? ThreadStartOffsetInches { get; set; }
            internal string SourceReference { get; set; }

            /// <summary>
            /// Joins Revision and every field with "|", so a change to any dimension, text or
            /// Revision gives a new key. Null strings join as empty segments.
            /// </summary>
            internal string CacheKey
            {
                get
                {
                    return string.Join("|", new[]
                    {
                        Revision, AnchorType, Model, ProductCode, Number(RodInches), Number(NominalEmbedmentInches),
                        Number(EffectiveEmbedmentInches), Number(ThreadEngagementInches), Number(RodTipOffsetInches),
                        Number(BottomOffsetInches), Number(BodyDiameterInches), Number(HeadDiameterInches),
                        Number(HeadThicknessInches), Number(ThreadStartOffsetInches), Number(InsertionLengthInches),
                        ColorCode, InsertionMeasurementBasis, GeometryBasis, SelectionStatus, SourceReference
                    });
                }
            }
        }
    }
}
