/*
 * Geometric checks on trapeze rack support meshes. They find the top of a horizontal bearer under
 * a pipe, a mesh's extent along a direction, whether rods keep a clearance from a pipe segment, a
 * pipe's section radius at a station, and whether a flat anchor contact is acceptable. The readers
 * throw InvalidOperationException with a user-facing message when input is unreadable or no
 * qualifying geometry is found. RodPipeClearanceError instead returns such a message, or null when
 * clearance holds. In the bearer, rod and pipe checks, each mesh must pass NativeRackSurfaces or
 * ParityTrusted before its triangles are measured. Distances are compared against ContactTolerance
 * or the much tighter JoinTolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Clash.Core;
namespace FentaRel.Services.Hangers
{
    /// <summary>Verified rack-support vertical, rod, bearing and clearance rules.</summary>
    internal static partial class TrapezeSupportGeometryRules
    {
        /// <summary>
        /// Quarter-inch contact allowance in feet; a twelfth of the value, so the numerator
        /// is the intended inches over 12.
        /// </summary>
        internal const double ContactTolerance = 0.25 / 12.0;
        internal const double JoinTolerance = 0.03125 / 24.0;

        internal static double BearerTopAt(IReadOnlyList<ClashMesh> bearers, Vec3 centre, Vec3 across, Vec3 along)
        {
            if (bearers == null || bearers.Count == 0 || !centre.IsFinite || !across.IsFinite || !along.IsFinite) throw new InvalidOperationException("The physical bearer top is unreadable.");
            // x and y are the station's coordinates on the across and along axes; top starts at
            // negative infinity so the first qualifying triangle sets it.
            double x = Vec3.Dot(centre,across), y=Vec3.Dot(centre,along), top=double.NegativeInfinity;
            foreach(var m in bearers){ if(!NativeRackSurfaces.IsPhysical(m))throw new InvalidOperationException("The bearer has no verified actual physical geometry.");
                // A triangle whose vertex heights span more than JoinTolerance is skipped, so
                // sloped or vertical faces never set the top.
                for(int t=0;t<m.TriangleCount;t++){m.GetTriangle(t,out var a,out var b,out var c); if(Math.Max(a.Z,Math.Max(b.Z,c.Z))-Math.Min(a.Z,Math.Min(b.Z,c.Z))>JoinTolerance)continue;
                    var cut=new List<double>(); Edge(a,b,across,along,x,cut); Edge(b,c,across,along,x,cut); Edge(c,a,across,along,x,cut);
                    // The triangle counts when the range of its cut values overlaps y ± 0.25. With
                    // y = 10 and cut values 9.6 and 9.9, max 9.9 ≥ 9.75 and min 9.6 ≤ 10.25, so
                    // its mean height competes; the highest such mean is the top.
                    if(cut.Count>=2 && cut.Max()>=y-.25 && cut.Min()<=y+.25)top=Math.Max(top,(a.Z+b.Z+c.Z)/3.0);}}
            if(!TrapezeNwcGeometry.Finite(top))throw new InvalidOperationException("No physical horizontal bearer top was found beneath a selected pipe at this rack station.");return top;
        }
        internal static (double Min,double Max) Projection(ClashMesh mesh,Vec3 direction)
        { if(mesh==null||mesh.VertexCount==0||!direction.IsFinite||direction.Length<1e-9)throw new InvalidOperationException("Physical support extents are unreadable.");
          // Vertices (0,0,0) and (2,1,0) with direction (1,0,0) give (0, 2). Direction is not
          // normalized, so a longer direction scales both values.
          double min=double.PositiveInfinity,max=double.NegativeInfinity;for(int i=0;i<mesh.VertexCount;i++){var p=mesh.GetVertex(i);double d=Vec3.Dot(p,direction);min=Math.Min(min,d);max=Math.Max(max,d);}return(min,max);}
        internal static string RodPipeClearanceError(IReadOnlyList<ClashMesh> rods,Vec3 start,Vec3 end,double radius,double clearance)
        { if(rods==null||rods.Count==0||!start.IsFinite||!end.IsFinite||!TrapezeNwcGeometry.Finite(radius)||radius<=0||!TrapezeNwcGeometry.Finite(clearance)||clearance<0)return "The actual rod-to-pipe surface clearance is unreadable.";
          foreach(var m in rods){ if(m==null||!m.ParityTrusted)return "A physical rod body could not be measured.";
            // Fails at the first triangle nearer the segment than radius + clearance −
            // JoinTolerance. With radius 0.1 and clearance 0.05, a triangle 0.14 away fails and
            // one 0.15 away passes.
            for(int t=0;t<m.TriangleCount;t++){m.GetTriangle(t,out var a,out var b,out var c); if(TriangleTests.SegmentTriangleDistance(start,end,a,b,c,out _,out _)<radius+clearance-JoinTolerance)return "An actual rod surface falls within the requested clearance of a pipe or its insulation. The native bearer and rods need a wider span.";}}
          return null; }
        internal static double PipeSectionRadius(IReadOnlyList<ClashMesh> solids,Vec3 centre,Vec3 along)
        { if(solids==null||solids.Count==0||!centre.IsFinite||!along.IsFinite||along.Length<1e-6)throw new InvalidOperationException("The physical pipe section is unreadable.");
          // radius and crossings are shared by the SectionEdge calls across all meshes.
          along=along.Normalized();double radius=0;int crossings=0;
          foreach(var m in solids){ if(!NativeRackSurfaces.IsPhysical(m)||m.TriangleCount==0)throw new InvalidOperationException("The physical pipe section is not a measurable closed solid.");
            for(int t=0;t<m.TriangleCount;t++){m.GetTriangle(t,out var a,out var b,out var c);SectionEdge(a,b,centre,along,ref radius,ref crossings);SectionEdge(b,c,centre,along,ref radius,ref crossings);SectionEdge(c,a,centre,along,ref radius,ref crossings);}}
          // Fewer than four crossings over all meshes, or a zero radius, means no section was
          // found.
          if(crossings<4||!TrapezeNwcGeometry.Finite(radius)||radius<=0)throw new InvalidOperationException("No physical pipe section crosses this rack station.");
          return radius; }
        /// <summary>
        /// For a native rack surface carrying rod evidence, contact is accepted only if the rod
        /// top, the obstacle's lowest point and the obstacle surface all lie within JoinTolerance
        /// of the anchor. When those preconditions do not hold, the bounding-box test below
        /// decides.
        /// </summary>
        internal static bool AllowsFlatAnchorContact(ClashMesh support,ClashMesh obstacle,Vec3 anchor)
        { if(NativeRackSurfaces.IsSurface(support) && support.Tag is NativeRackSurfaces.Evidence nativeEvidence && nativeEvidence.Rod!=null && obstacle?.ParityTrusted==true && anchor.IsFinite)
            return Vec3.Distance(nativeEvidence.Rod.Top,anchor)<=JoinTolerance && Math.Abs(obstacle.Bounds.MinZ-anchor.Z)<=JoinTolerance && obstacle.GetBvh().DistanceToSurface(anchor,out _,out _)<=JoinTolerance;
          if(support==null||obstacle==null||!support.ParityTrusted||!obstacle.ParityTrusted||!anchor.IsFinite)return false;
          var box=support.Bounds;double embed=Math.Max(box.Size.X,box.Size.Y);
          // The support must have a horizontal size above zero and at most 8/48, and be at least
          // twice as tall as that size. It must be centred on the anchor in X and Y, top out at it
          // and reach below it. A 0.05 × 0.05 × 0.5 box passes the size tests since 0.5 ≥ 0.1.
          if(embed<=0 || embed>8.0/48.0 || box.Size.Z<embed*2 || Math.Abs(box.Centre.X-anchor.X)>ContactTolerance || Math.Abs(box.Centre.Y-anchor.Y)>ContactTolerance || Math.Abs(box.MaxZ-anchor.Z)>ContactTolerance || box.MinZ>=anchor.Z-ContactTolerance || Math.Abs(obstacle.Bounds.MinZ-anchor.Z)>JoinTolerance)return false;
          // Both surfaces must actually touch the anchor: the support within ContactTolerance, the
          // obstacle within JoinTolerance.
          return support.GetBvh().DistanceToSurface(anchor,out _,out _)<=ContactTolerance && obstacle.GetBvh().DistanceToSurface(anchor,out _,out _)<=JoinTolerance; }
        /// <summary>
        /// Grows radius to the farthest point from centre and counts one crossing.
        /// </summary>
        private static void Hit(Vec3 p,Vec3 centre,ref double radius,ref int crossings){radius=Math.Max(radius,Vec3.Distance(p,centre));crossings++;}
    }
}
