/*
 * Turns a triangle mesh (flat vertex coordinates plus index triples) into a sorted list of string
 * keys, then compares two meshes by those lists. Each key names a triangle's three vertices by
 * their exact IEEE bit patterns. The starting vertex is normalized by picking the smallest cyclic
 * rotation, so index order and triangle order do not matter. Degenerate, nonfinite or out-of-range
 * input throws instead of producing keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FentaRel.Services.Hangers;

internal static class ExactNativeTriangleMultiset
{
    // Unordered triangles with ordered, exact vertices are a geometry identity, not a serialized-field order. Row order never affects a match.
    internal static string[] Keys(double[] vertices,int[] indices)
    {
        if(vertices==null||vertices.Length==0||vertices.Length%3!=0||indices==null||indices.Length==0||indices.Length%3!=0||vertices.Any(n=>double.IsNaN(n)||double.IsInfinity(n))) throw new InvalidOperationException("A native insulation mesh is incomplete or nonfinite.");
        var result=new List<string>();
        for(int i=0;i<indices.Length;i+=3)
        {
            // Vertex checks each index against the vertex count before it is used to read
            // coordinates.
            int a=indices[i],b=indices[i+1],c=indices[i+2];string ka=Vertex(a),kb=Vertex(b),kc=Vertex(c);
            double ux=vertices[b*3]-vertices[a*3],uy=vertices[b*3+1]-vertices[a*3+1],uz=vertices[b*3+2]-vertices[a*3+2];
            double vx=vertices[c*3]-vertices[a*3],vy=vertices[c*3+1]-vertices[a*3+1],vz=vertices[c*3+2]-vertices[a*3+2];
            double cx=uy*vz-uz*vy,cy=uz*vx-ux*vz,cz=ux*vy-uy*vx;
            // A zero cross product means a zero-area triangle; overflow to infinity or NaN is
            // rejected the same way.
            if((cx==0&&cy==0&&cz==0)||double.IsInfinity(cx)||double.IsInfinity(cy)||double.IsInfinity(cz)||double.IsNaN(cx)||double.IsNaN(cy)||double.IsNaN(cz))throw new InvalidOperationException("A native insulation triangle is degenerate or nonfinite.");
            // Only cyclic rotations are compared, so (0,1,2) and (1,2,0) give the same key but
            // reversed winding (0,2,1) does not.
            result.Add(new[]{ka+";"+kb+";"+kc,kb+";"+kc+";"+ka,kc+";"+ka+";"+kb}.OrderBy(s=>s,StringComparer.Ordinal).First());
        }
        // Duplicate triangles stay in the list, so two meshes match only if each triangle occurs
        // the same number of times.
        return result.OrderBy(s=>s,StringComparer.Ordinal).ToArray();
        // Bits are compared with no tolerance, so 1.0 and 1.0000000001 differ; -0.0 equals 0 and
        // is written as +0.
        string Vertex(int index){if(index<0||index>=vertices.Length/3)throw new InvalidOperationException("A native insulation triangle index is invalid.");return string.Join(",",Enumerable.Range(0,3).Select(axis=>BitConverter.DoubleToInt64Bits(vertices[index*3+axis]==0?0:vertices[index*3+axis]).ToString("X16",CultureInfo.InvariantCulture)));}
    }
    /// <summary>
    /// Both meshes go through the same validation, so invalid input on either side throws rather
    /// than returning false.
    /// </summary>
    internal static bool Equal(double[] a,int[] ai,double[] b,int[] bi)=>Keys(a,ai).SequenceEqual(Keys(b,bi),StringComparer.Ordinal);
}
