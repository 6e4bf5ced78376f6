using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Clash.Core;
namespace FentaRel.Services.Hangers {
 internal sealed partial class TrapezeNwcGeometry {
  /// <summary>
  /// True when the triangles form one closed shell: vertices are matched by position, every edge
  /// is shared by exactly two triangles and all triangles join through shared edges.
  /// </summary>
  static bool HasClosedSingleShell(ClashMesh mesh){
   if(mesh==null || mesh.TriangleCount<4) return false;
   var ids=new Dictionary<(double,double,double),int>();
   int Id(Vec3 p){var key=(p.X,p.Y,p.Z);if(!ids.TryGetValue(key,out int id)){id=ids.Count;ids.Add(key,id);}return id;}
   var edges=new Dictionary<(int,int),List<int>>();
   for(int t=0;t<mesh.TriangleCount;t++){
    mesh.GetTriangle(t,out var a,out var b,out var c);int[] v={Id(a),Id(b),Id(c)};
    for(int i=0;i<3;i++){int p=v[i],q=v[(i+1)%3];if(p==q) return false;var key=p<q?(p,q):(q,p);
     if(!edges.TryGetValue(key,out var users)) edges.Add(key,users=new List<int>());users.Add(t);}
   }
   if(edges.Values.Any(users=>users.Count!=2)) return false;
   var parent=Enumerable.Range(0,mesh.TriangleCount).ToArray();
   int Root(int t){while(parent[t]!=t) t=parent[t]=parent[parent[t]];return t;}
   foreach(var users in edges.Values) parent[Root(users[0])]=Root(users[1]);
   return Enumerable.Range(0,mesh.TriangleCount).Select(Root).Distinct().Count()==1;
  }
 }
}
