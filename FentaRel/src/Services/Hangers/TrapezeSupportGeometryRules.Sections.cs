using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Clash.Core;
namespace FentaRel.Services.Hangers
{
    /// <summary>Section cuts, continuous rod coverage and pipe/clamp envelope checks.</summary>
    internal static partial class TrapezeSupportGeometryRules
    {
        /// <summary>
        /// Where edge p-q crosses the vertical plane across·v = x, adds the crossing's along
        /// coordinate to cut; an edge lying in the plane adds both ends.
        /// </summary>
        private static void Edge(Vec3 p,Vec3 q,Vec3 across,Vec3 along,double x,List<double> cut)
        { double dp=Vec3.Dot(p,across)-x, dq=Vec3.Dot(q,across)-x;
          if(Math.Abs(dp)<=JoinTolerance&&Math.Abs(dq)<=JoinTolerance){cut.Add(Vec3.Dot(p,along));cut.Add(Vec3.Dot(q,along));return;}
          if((dp<0)==(dq<0)&&Math.Abs(dp)>JoinTolerance&&Math.Abs(dq)>JoinTolerance)return;
          double t=Math.Abs(dp-dq)<1e-15?0:dp/(dp-dq);t=Math.Max(0,Math.Min(1,t));
          cut.Add(Vec3.Dot(p,along)+(Vec3.Dot(q,along)-Vec3.Dot(p,along))*t); }
        /// <summary>
        /// Where edge p-q crosses the section plane through centre with normal along, the
        /// crossing counts as a hit; ends on the plane count once (half-open test).
        /// </summary>
        private static void SectionEdge(Vec3 p,Vec3 q,Vec3 centre,Vec3 along,ref double radius,ref int crossings)
        { double dp=Vec3.Dot(new Vec3(p.X-centre.X,p.Y-centre.Y,p.Z-centre.Z),along), dq=Vec3.Dot(new Vec3(q.X-centre.X,q.Y-centre.Y,q.Z-centre.Z),along);
          if((dp<0)==(dq<0))return;
          double t=dp/(dp-dq);
          Hit(new Vec3(p.X+(q.X-p.X)*t,p.Y+(q.Y-p.Y)*t,p.Z+(q.Z-p.Z)*t),centre,ref radius,ref crossings); }
        /// <summary>
        /// True when every part of segment start-end lies inside the closed physical meshes: the
        /// segment is cut where it crosses their triangles and each piece's midpoint must be inside.
        /// </summary>
        internal static bool CoversSegment(IReadOnlyList<ClashMesh> meshes,Vec3 start,Vec3 end)
        { if(meshes==null||meshes.Count==0||!start.IsFinite||!end.IsFinite||meshes.Any(m=>m==null||!m.ParityTrusted))return false;
          var dir=new Vec3(end.X-start.X,end.Y-start.Y,end.Z-start.Z);var cuts=new List<double>{0.0,1.0};
          foreach(var m in meshes)for(int t=0;t<m.TriangleCount;t++){m.GetTriangle(t,out var a,out var b,out var c);if(TriangleTests.RayTriangle(start,dir,a,b,c,out double hit)&&hit>0&&hit<1)cuts.Add(hit);}
          cuts.Sort();
          for(int i=1;i<cuts.Count;i++){ if(cuts[i]-cuts[i-1]<1e-12)continue;double mid=(cuts[i]+cuts[i-1])/2;var p=new Vec3(start.X+dir.X*mid,start.Y+dir.Y*mid,start.Z+dir.Z*mid);
            if(!meshes.Any(m=>m.GetBvh().ContainsPoint(p)))return false;}
          return true; }
        /// <summary>
        /// Returns null when no support body enters the insulated pipe cylinder about start-end
        /// (surface contact within the join tolerance is allowed), otherwise an error message.
        /// </summary>
        internal static string PipePenetrationError(IReadOnlyList<ClashMesh> bodies,Vec3 start,Vec3 end,double radius)
        { if(bodies==null||bodies.Count==0||!start.IsFinite||!end.IsFinite||!TrapezeNwcGeometry.Finite(radius)||radius<=0)return "The actual pipe contact envelope is unreadable.";
          foreach(var m in bodies){ if(!NativeRackSurfaces.IsPhysical(m))return "A support body could not be measured against the pipe.";
            for(int t=0;t<m.TriangleCount;t++){m.GetTriangle(t,out var a,out var b,out var c); if(TriangleTests.SegmentTriangleDistance(start,end,a,b,c,out _,out _)<radius-JoinTolerance)return "An actual support surface penetrates the insulated pipe.";}}
          return null; }
        /// <summary>
        /// Returns null when the clamp wraps the insulated pipe section at centre: it must not enter
        /// the pipe, must reach its surface within the contact tolerance, and must span the full
        /// section across and vertically; otherwise an error message.
        /// </summary>
        internal static string ClampPipeError(IReadOnlyList<ClashMesh> clamps,Vec3 start,Vec3 end,Vec3 centre,Vec3 across,double radius)
        { if(clamps==null||clamps.Count==0||!start.IsFinite||!end.IsFinite||!centre.IsFinite||!across.IsFinite||across.Length<1e-9||!TrapezeNwcGeometry.Finite(radius)||radius<=0)return "The clamp or pipe envelope is unreadable.";
          across=across.Normalized();double nearest=double.PositiveInfinity;double lo=double.PositiveInfinity,hi=double.NegativeInfinity,low=double.PositiveInfinity,high=double.NegativeInfinity;
          foreach(var m in clamps){ if(!NativeRackSurfaces.IsPhysical(m))return "The clamp body could not be measured.";
            var span=Projection(m,across);lo=Math.Min(lo,span.Min);hi=Math.Max(hi,span.Max);low=Math.Min(low,m.Bounds.MinZ);high=Math.Max(high,m.Bounds.MaxZ);
            for(int t=0;t<m.TriangleCount;t++){m.GetTriangle(t,out var a,out var b,out var c);double d=TriangleTests.SegmentTriangleDistance(start,end,a,b,c,out _,out _);
              if(d<radius-JoinTolerance)return "The clamp body penetrates the insulated pipe.";nearest=Math.Min(nearest,d);}}
          if(nearest>radius+ContactTolerance)return "The clamp does not reach the insulated pipe surface.";
          double x=Vec3.Dot(centre,across);
          if(lo>x-radius+ContactTolerance||hi<x+radius-ContactTolerance||low>centre.Z-radius+ContactTolerance||high<centre.Z+radius-ContactTolerance)return "The clamp does not wrap the insulated pipe section.";
          return null; }
    }
}
