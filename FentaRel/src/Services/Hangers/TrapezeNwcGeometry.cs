/*
 * Builds a spatial index of NWC obstacle meshes and checks a proposed trapeze support envelope
 * against them for intersection, clearance and containment. The constructor copies each input mesh
 * into an owned mesh, marks closed single-shell meshes as solids, and inserts it into a uniform
 * grid. CheckEnvelope queries the grid with the clearance plus an export allowance, skips
 * obstacles matched to a verified native anchor, and hands each remaining pair to CheckPair.
 * CheckPair returns null when the pair is clear and a short conflict phrase otherwise. Every
 * conflict is collected into a CheckResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using FentaRel.Services.Clash.Core;
namespace FentaRel.Services.Hangers {
 internal sealed partial class TrapezeNwcGeometry {
  internal const double ExportPrecisionAllowanceFt = 0.0026041666666666665;
  public int MeshCount { get { return _index.Count; } }
  /// <summary>
  /// Sum of the triangle counts of all indexed meshes, fixed at construction.
  /// </summary>
  public long TriangleCount { get; }
  readonly UniformGridIndex<ClashMesh> _index = new UniformGridIndex<ClashMesh>(16.0);
  public TrapezeNwcGeometry(IEnumerable<ClashMesh> meshes){
   long total=0;
   foreach(var mesh in meshes ?? throw new ArgumentNullException("meshes")){
    // A null or triangle-less mesh throws, and the whole constructor fails, so no partially built
    // index is kept.
    if(mesh==null || mesh.TriangleCount==0) throw new ArgumentException("An NWC obstacle has no triangles.","meshes");
    var vertices=new double[mesh.VertexCount*3];
    for(int i=0;i<mesh.VertexCount;i++){var v=mesh.GetVertex(i);vertices[i*3]=v.X;vertices[i*3+1]=v.Y;vertices[i*3+2]=v.Z;}
    // Vertices and indices are copied, so later changes to the caller's mesh cannot alter the
    // indexed geometry.
    var owned=ClashMesh.Create(mesh.Key,mesh.Source,mesh.Category,vertices,(int[])mesh.Indices.Clone(),false,false,0);
    if(HasClosedSingleShell(owned)){owned.IsClosedHint=true;owned.SolidCount=1;}
    owned.DisplayName=mesh.DisplayName;var bounds=owned.Bounds;
    // Bounds outside the grid's supported range throw rather than being silently skipped.
    if(!UniformGridIndex<ClashMesh>.Fits(in bounds,_index.CellSize)) throw new ArgumentException("NWC obstacle bounds exceed the supported geometry range: "+mesh.Key);
    _index.Insert(owned,owned.Bounds);total+=owned.TriangleCount;
   }
   TriangleCount=total;
  }
  public CheckResult CheckEnvelope(ClashMesh envelope,double clearanceFt)
   => CheckEnvelope(envelope,clearanceFt,null,null);
  /// <summary>
  /// Anchors and identities may be null, in which case no obstacle is excused as a native anchor.
  /// </summary>
  internal CheckResult CheckEnvelope(ClashMesh envelope,double clearanceFt,IReadOnlyDictionary<string,string> nativeIdentities,IReadOnlyList<AnchorContact> anchors){
   var conflicts=new List<string>();
   bool unverifiedAnchor=false;
   if(!NativeRackSurfaces.IsPhysical(envelope) || envelope.TriangleCount==0) return new CheckResult(new[]{"The proposed support needs actual verified physical geometry for clearance review."});
   // Clearance must be finite and within 0 to 100 inclusive; NaN fails the Finite test.
   if(!Finite(clearanceFt) || clearanceFt<0 || clearanceFt>100) return new CheckResult(new[]{"The proposed support has an invalid clearance."});
   // The allowance widens every test. For a clearance of 0.5, query is 0.5 plus the allowance, and
   // the pre-filter compares squared bounds distance against query squared.
   double query=clearanceFt+ExportPrecisionAllowanceFt;var box=NativeRackSurfaces.QueryBounds(envelope).Expanded(query);
   if(!UniformGridIndex<ClashMesh>.Fits(in box,_index.CellSize)) return new CheckResult(new[]{"The proposed support exceeds the supported geometry range."});
   try{
    // Ordinal ordering by key keeps the conflict list in a repeatable order.
    foreach(int candidate in _index.Query(in box).OrderBy(i=>_index[i].Key,StringComparer.Ordinal)){
     var obstacle=_index[candidate];
     if(NativeRackSurfaces.QueryBounds(envelope).DistanceSq(NativeRackSurfaces.QueryBounds(obstacle))>query*query) continue;
     string label=string.IsNullOrWhiteSpace(obstacle.DisplayName)?obstacle.Key:obstacle.DisplayName;label=obstacle.Source+" / "+label;
     var matching=(anchors ?? Array.Empty<AnchorContact>()).Where(anchor=>TrapezeSupportGeometryRules.AllowsFlatAnchorContact(envelope,obstacle,anchor.Position)).ToArray();
     // An obstacle is skipped only when some anchor accepted by the flat-contact rule has a
     // NativeKey equal to the obstacle's mapped identity.
     if(matching.Length!=0 && nativeIdentities!=null && nativeIdentities.TryGetValue(obstacle.Key,out var identity) && matching.Any(anchor=>string.Equals(anchor.NativeKey,identity,StringComparison.Ordinal))) continue;
     string contact=CheckPair(envelope,obstacle,query);
     if(contact==null) continue;
     // An anchor-like contact whose identity cannot be confirmed is still reported, so IsClear
     // stays false and the unverified flag is raised.
     if(matching.Length!=0){unverifiedAnchor=true;conflicts.Add(label+": rod-tip contact may duplicate a native structural anchor, but its source/model/element identity is unverified. Review the NWC source mapping; clearance has not been confirmed.");continue;}
     else conflicts.Add(label+": "+contact);
    }
   }catch(Exception exception){
    // A failure stops the loop; conflicts found before it are kept and the failure itself becomes
    // a conflict.
    conflicts.Add("NWC clearance could not be verified: "+exception.Message);
   }
   return new CheckResult(conflicts,unverifiedAnchor);
  }
  /// <summary>
  /// The clearance passed here already includes the export allowance when called from
  /// CheckEnvelope.
  /// </summary>
  internal static string CheckPair(ClashMesh envelope,ClashMesh obstacle,double clearanceFt){
   if(!NativeRackSurfaces.IsPhysical(envelope) || envelope.TriangleCount==0 || obstacle==null || obstacle.TriangleCount==0)
    return "a readable closed support envelope and obstacle geometry are required.";
   if(!Finite(clearanceFt) || clearanceFt<0 || clearanceFt>100) return "the required clearance is invalid.";
   try{
    var envelopeBounds=NativeRackSurfaces.QueryBounds(envelope);var obstacleBounds=NativeRackSurfaces.QueryBounds(obstacle);
    if(envelopeBounds.DistanceSq(in obstacleBounds)>clearanceFt*clearanceFt) return null;
    // Pairs involving a native surface first try an analytic decision and fall back to triangle
    // BVH tests.
    if(NativeRackSurfaces.IsSurface(envelope) || NativeRackSurfaces.IsSurface(obstacle)){
     string analytic=NativeRackSurfaces.AnalyticPair(envelope,obstacle,clearanceFt,out bool analyticDecided);
     if(analyticDecided) return analytic;
     var candidateSurface=envelope.GetBvh();var obstacleSurface=obstacle.GetBvh();
     if(TriangleBvh.AnyIntersect(candidateSurface,obstacleSurface)) return "intersects the proposed support.";
     if(TriangleBvh.ClosestPair(candidateSurface,obstacleSurface,clearanceFt).Found) return "falls within the required clearance.";
     // Containment is tested only when the possibly containing mesh is parity-trusted.
     if(obstacle.ParityTrusted && Enumerable.Range(0,envelope.VertexCount).Any(i=>obstacleSurface.ContainsPoint(envelope.GetVertex(i)))) return "contains a native fabrication surface.";
     if(envelope.ParityTrusted && Enumerable.Range(0,obstacle.VertexCount).Any(i=>candidateSurface.ContainsPoint(obstacle.GetVertex(i)))) return "contains a native fabrication surface.";
     // Overlapping bounds with nothing else decided are flagged for review instead of passed.
     return NativeRackSurfaces.QueryBounds(envelope).Overlaps(NativeRackSurfaces.QueryBounds(obstacle))?"overlapping native fabrication surface bounds leave solid containment unresolved; review this contact.":null;
    }
    var candidate=envelope.GetBvh();var other=obstacle.GetBvh();
    if(TriangleBvh.AnyIntersect(candidate,other)) return "intersects the proposed support.";
    if(TriangleBvh.ClosestPair(candidate,other,clearanceFt).Found) return "falls within the required clearance.";
    if(!envelope.Bounds.Overlaps(obstacle.Bounds)) return null;
    if(!obstacle.ParityTrusted) return "overlapping bounds need review; the open obstacle surface does not prove solid clearance.";
    // With no intersection and no contact within clearance, one vertex per mesh tells whether that
    // whole mesh lies inside the other.
    if(other.ContainsPoint(envelope.GetVertex(envelope.Indices[0])) || candidate.ContainsPoint(obstacle.GetVertex(obstacle.Indices[0]))) return "contains or is contained by the proposed support.";
   }catch(Exception exception){
    return "clearance could not be verified: "+exception.Message;
   }
   return null;
  }
  internal static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
  internal sealed class CheckResult {
   /// <summary>
   /// Any conflict, including an unverified anchor note, makes the result not clear.
   /// </summary>
   public bool IsClear{get{return Conflicts.Count==0;}}
   public IReadOnlyList<string> Conflicts{get;}
   public bool HasUnverifiedAnchorContact{get;}
   internal CheckResult(IEnumerable<string> conflicts,bool unverifiedAnchor=false){Conflicts=new ReadOnlyCollection<string>(conflicts.ToList());HasUnverifiedAnchorContact=unverifiedAnchor;}
  }
  internal sealed class AnchorContact {
   public string NativeKey;public Vec3 Position;
  }
 }
}
