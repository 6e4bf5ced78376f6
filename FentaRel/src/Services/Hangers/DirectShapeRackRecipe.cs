/*
 * Defines the one supported rack stock recipe: an id and label, the profile source with its
 * SHA-256 hash, channel, rod, washer and nut dimensions in inches, and a cut-length cap. It also
 * holds the channel cross-section as a fixed list of line and arc segments in an X/Z plane.
 * Require is the gate other code calls so that a saved recipe id either matches this recipe
 * exactly or stops the operation.
 */
using System;
using System.Collections.Generic;

namespace FentaRel.Services.Hangers;

internal static class DirectShapeRackRecipe
{
    internal const string Id = "US_P1000_12GA_3_8";
    internal const string Label = "US P1000 1-5/8 x 1-5/8, 12 ga / 3/8 rod";
    internal const string ProfileSourceUrl = "https://images.salsify.com/files/fl_attachment/qeuv5yytvrkinhqrihxs/p1000-stp.stp";
    internal const string ProfileSourceSha256 = "F1CF57613D46E37C2042BFC20E2468FD8813E18D89D3BCBD1EF1F8452AFBB8FB";
    internal const double WidthInches = 1.625;
    internal const double DepthInches = 1.625;
    internal const double WallInches = 0.105;
    internal const double RodDiameterInches = 0.375;
    internal const double RodThreadsPerInch = 16;
    internal const double WasherWidthInches = 1.625;
    internal const double WasherThicknessInches = 0.25;
    internal const double WasherHoleInches = 0.4375;
    internal const string NutSourceUrl = "https://www.alliedboltinc.com/pages/ProductPrint.aspx?id=660";
    internal const double NutAcrossFlatsInches = 0.5625;
    internal const double NutThicknessInches = 0.328125;
    /// <summary>
    /// 240 inches is 20 feet.
    /// </summary>
    internal const double MaximumCutLengthInches = 240;
    /// <summary>
    /// The comparison is ordinal and case-sensitive, and a null id never equals Id, so it throws as
    /// well.
    /// </summary>
    internal static void Require(string id) { if (!string.Equals(id, Id, StringComparison.Ordinal)) throw new InvalidOperationException("Choose a supported DirectShape rack stock recipe. The saved profile will not be substituted."); }
    /// <summary>
    /// A profile point has only X and Z; the section plane has no third coordinate.
    /// </summary>
    internal readonly struct Point { internal readonly double X,Z; internal Point(double x,double z){X=x;Z=z;} }
    internal readonly struct Segment
    {
        /// <summary>
        /// For a straight segment Mid is left at default (0,0), so code must check IsArc before
        /// reading Mid.
        /// </summary>
        internal readonly Point Start,End,Mid; internal readonly bool IsArc;
        internal Segment(double x,double z,double endX,double endZ){Start=new Point(x,z);End=new Point(endX,endZ);Mid=default;IsArc=false;}
        internal Segment(double x,double z,double endX,double endZ,double midX,double midZ){Start=new Point(x,z);End=new Point(endX,endZ);Mid=new Point(midX,midZ);IsArc=true;}
    }

    /// <summary>
    /// The 28 segments form one closed loop: each starts where the previous one ends, and the last
    /// returns to (1.52, .13625). The outer edge spans 0 to 1.625 on both axes, matching
    /// WidthInches and DepthInches. The inner edge sits WallInches in, for example outer x 1.625
    /// against inner x 1.52. Each arc carries a third point on the arc: the corner from (.13625, 0)
    /// to (0, .13625) passes (.0399, .0399), which lies at radius .13625 about (.13625, .13625).
    /// </summary>
    internal static IReadOnlyList<Segment> Profile { get; } = Array.AsReadOnly(new[]{
        new Segment(1.52,.13625,1.52,1.42625), new Segment(1.52,1.42625,1.42625,1.52,1.49254126073624,1.49254126073624), new Segment(1.42625,1.52,1.38625,1.52), new Segment(1.38625,1.52,1.355,1.48875,1.36415291308792,1.51084708691208),
        new Segment(1.355,1.48875,1.355,1.3965), new Segment(1.355,1.3965,1.25,1.3965,1.3025,1.344), new Segment(1.25,1.3965,1.25,1.48875), new Segment(1.25,1.48875,1.38625,1.625,1.28990670106333,1.58509329893667),
        new Segment(1.38625,1.625,1.42625,1.625), new Segment(1.42625,1.625,1.625,1.42625,1.56678747276083,1.56678747276083), new Segment(1.625,1.42625,1.625,.13625), new Segment(1.625,.13625,1.48875,0,1.58509329893667,.0399067010633329),
        new Segment(1.48875,0,.13625,0), new Segment(.13625,0,0,.13625,.0399067010633329,.0399067010633329), new Segment(0,.13625,0,1.42625), new Segment(0,1.42625,.19875,1.625,.0582125272391737,1.56678747276083),
        new Segment(.19875,1.625,.238749999999999,1.625), new Segment(.238749999999999,1.625,.374999999999999,1.48875,.335093298936666,1.58509329893667), new Segment(.374999999999999,1.48875,.374999999999999,1.3965), new Segment(.374999999999999,1.3965,.269999999999999,1.3965,.322499999999999,1.344),
        new Segment(.269999999999999,1.3965,.269999999999999,1.48875), new Segment(.269999999999999,1.48875,.238749999999999,1.52,.260847086912079,1.51084708691208), new Segment(.238749999999999,1.52,.19875,1.52), new Segment(.19875,1.52,.105,1.42625,.132458739263761,1.49254126073624),
        new Segment(.105,1.42625,.105,.13625), new Segment(.105,.13625,.13625,.105,.11415291308792,.11415291308792), new Segment(.13625,.105,1.48875,.105), new Segment(1.48875,.105,1.52,.13625,1.51084708691208,.11415291308792)});
}
