/*
 * Proves that an element of exact runtime class Element, in one fixed category, is the insulation
 * wrapper of exactly one straight insulated FabricationPart pipe, and derives that jacket's
 * geometry and bounds. NativeIds, Resolve, ReadJacket and ActualJacketBounds each open a ReadOnly
 * scope. While the outermost scope on the thread is open, per-document caches hold the dependency
 * index, the flattened meshes, the validated jackets and the proofs. Resolve finds a wrapper's
 * single parent through the index and checks the parent's jacket against its connectors, outside
 * diameter and thickness. It then requires the wrapper's mesh to equal that jacket as a triangle
 * multiset. Every failed check throws InvalidOperationException rather than returning a partial
 * answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FentaRel.Services.Clash.Core;
using Autodesk.Revit.DB;

namespace FentaRel.Services.Hangers;
internal static class FabricationPipeInsulationProof
{
    /// <summary>
    /// Per-thread scope shared by every cache below. It is null outside a ReadOnly scope, and
    /// Current throws while it is null.
    /// </summary>
    [ThreadStatic] private static Operation active;

    /// <summary>
    /// Scopes nest: only the call that finds no active operation creates one, and only its Lease
    /// tears it down. Inner calls just add a Context for a document not seen yet, so a document
    /// keeps the same caches for the whole outer scope.
    /// </summary>
    internal static IDisposable ReadOnly(Document document)
    {
        if (document==null) throw new ArgumentNullException("document");
        bool ownsOperation=active==null;
        if (ownsOperation) active=new Operation();
        if (!active.Documents.ContainsKey(document)) active.Documents.Add(document,new Context(document));
        return new Lease(ownsOperation);
    }
    /// <summary>
    /// Valid only inside a ReadOnly scope that has registered this document; otherwise it throws
    /// rather than creating caches that nothing would clear.
    /// </summary>
    private static Context Current(Document document)
    {
        Context context; if (active==null || !active.Documents.TryGetValue(document,out context)) throw new InvalidOperationException("A native insulation read operation is required."); return context;
    }
    internal static bool IsWrapper(Element element)
    {
        // Exact runtime class: this excludes ordinary Pipe/Duct/CableTray
        // and every other derived element class. The category is checked directly
        // so no most-derived-class default can accidentally accept anything.
        return element?.GetType()==typeof(Element) && element.Category?.Id.Value==-2008221L;
    }
    /// <summary>
    /// Only insulated fabrication parts in this fixed category pass; a null element or any other
    /// class fails the cast and returns false.
    /// </summary>
    internal static bool IsNativeInsulatedPipe(Element element)
    {
        FabricationPart part=element as FabricationPart;
        return part!=null && part.Category?.Id.Value==-2008208L && part.HasInsulation;
    }
    /// <summary>
    /// Central assertion: every validation failure surfaces as InvalidOperationException with a
    /// common prefix.
    /// </summary>
    private static void Need(bool ok,string message)
    {
        if(!ok) throw new InvalidOperationException("Native fabrication pipe insulation needs review: "+message);
    }
    /// <summary>
    /// A non-qualifying owner yields an empty list, not an exception. Each indexed wrapper is fully
    /// proven through Resolve, so one bad wrapper makes the whole call throw instead of being
    /// skipped.
    /// </summary>
    internal static List<ElementId> NativeIds(FabricationPart owner)
    {
        if(!IsNativeInsulatedPipe(owner)) return new List<ElementId>();
        using(ReadOnly(owner.Document))
        {
            Context c=Current(owner.Document); c.Index(); List<ElementId> result=new List<ElementId>();
            List<ElementId> ids; if(!c.Wrappers.TryGetValue(owner.Id.Value,out ids)) return result;
            foreach(ElementId id in ids)
            {
                FabricationPart parent=Resolve(owner.Document.GetElement(id)).Owner;
                Need(parent.Id==owner.Id,"the direct wrapper does not belong uniquely to this pipe.");
                result.Add(id);
            }
            return result;
        }
    }
    /// <summary>
    /// Proofs are cached per wrapper id for the scope, so a second call skips the index, the jacket
    /// check and the mesh comparison.
    /// </summary>
    internal static Proof Resolve(Element wrapper)
    {
        Need(IsWrapper(wrapper),"the element is not the proven native pipe-insulation wrapper category and runtime class.");
        using(ReadOnly(wrapper.Document))
        {
            Context c=Current(wrapper.Document); Proof proof; if(c.Proofs.TryGetValue(wrapper.Id.Value,out proof)) return proof; c.Index();
            // A wrapper reported as a dependent of two fabrication parts has two entries in its
            // list and is rejected here, as is one that no part lists.
            List<FabricationPart> parents; Need(c.Parents.TryGetValue(wrapper.Id.Value,out parents) && parents.Count==1,"the insulation wrapper has no unique direct fabrication pipe parent.");
            FabricationPart owner=parents[0];
            // ReadJacket runs first so that the parent's own dimensions are validated before its
            // mesh is used as the reference for comparison.
            GeometryElement liveJacket=ReadJacket(owner);
            PhysicalTriangles actual=c.Triangles(owner);
            PhysicalTriangles proxy=c.Proxy(wrapper);
            // The comparison runs on both full triangle lists, with the wrapper read at Fine
            // detail including non-visible objects, and their orientation kept.
            Need(ExactNativeTriangleMultiset.Equal(actual.Vertices,actual.Indices,proxy.Vertices,proxy.Indices),"the complete oriented wrapper mesh does not exactly match its parent's public insulation geometry.");
            proof=new Proof{Owner=owner,Wrapper=wrapper,Geometry=liveJacket}; c.Proofs.Add(wrapper.Id.Value,proof); return proof;
        }
    }
    /// <summary>
    /// Successful validation is remembered in ValidJackets, so later calls in the same scope return
    /// the cached geometry without re-checking.
    /// </summary>
    internal static GeometryElement ReadJacket(FabricationPart owner)
    {
        using(ReadOnly(owner.Document))
        {
            Context c=Current(owner.Document);
            if(c.ValidJackets.Contains(owner.Id.Value)) return c.Jacket(owner);
            Need(IsNativeInsulatedPipe(owner) && owner.IsAStraight(),"a measurable straight native pipe with actual insulation is required.");
            Connector[] ends=owner.ConnectorManager.Connectors.Cast<Connector>().Where(x=>x.ConnectorType==ConnectorType.End).ToArray();
            Need(ends.Length==2,"the native insulated pipe needs exactly two verifiable ends.");
            double thickness=owner.InsulationThickness, pipeOd=RackPipeEnvelope.OutsideDiameter(owner);
            Need(TrapezeNwcGeometry.Finite(thickness)&&thickness>0.0&&TrapezeNwcGeometry.Finite(pipeOd)&&pipeOd>0.0,"actual outside diameter and insulation thickness are unavailable.");
            GeometryElement jacket=c.Jacket(owner); PhysicalTriangles triangles=c.Triangles(owner);
            // The axis runs from the first End connector to the second, so projections are
            // measured from ends[0] and should span 0 to length.
            XYZ a=ends[0].Origin,axis=ends[1].Origin-a; double length=axis.GetLength();
            Need(TrapezeNwcGeometry.Finite(length)&&length>0.000001,"the native pipe axis is invalid.");
            axis=axis/length; double min=double.PositiveInfinity,max=double.NegativeInfinity,maxRadius=0.0;
            // Distinct indices visit each shared vertex once. Vertices is a flat x,y,z array, so
            // vertex i sits at i*3 through i*3+2.
            foreach(int index in triangles.Indices.Distinct())
            {
                XYZ point=new XYZ(triangles.Vertices[index*3],triangles.Vertices[index*3+1],triangles.Vertices[index*3+2])-a; double projection=point.DotProduct(axis);
                min=Math.Min(min,projection); max=Math.Max(max,projection); maxRadius=Math.Max(maxRadius,(point-axis*projection).GetLength());
            }
            // All three checks use a 0.00001 tolerance in model units. For example, an outside
            // diameter of 0.2 and insulation of 0.05 require a largest radial distance of 0.15,
            // and a length of 10 requires projections to span 0 to 10.
            Need(Math.Abs(min)<=0.00001&&Math.Abs(max-length)<=0.00001&&Math.Abs(maxRadius-(pipeOd*0.5+thickness))<=0.00001,"the actual jacket endpoints or outside radius disagree with its parent's native dimensions.");
            c.ValidJackets.Add(owner.Id.Value); return jacket;
        }
    }

    /// <summary>
    /// The element may be the pipe itself or its wrapper. A wrapper only needs a unique parent
    /// here; it is not put through the full Resolve proof. A null transform means the points are
    /// used as they are.
    /// </summary>
    internal static Aabb ActualJacketBounds(Element element,Transform transform)
    {
        using(ReadOnly(element.Document))
        {
            Context c=Current(element.Document);
            PhysicalTriangles physical; FabricationPart owner;
            if(IsNativeInsulatedPipe(element))
            {
                owner=(FabricationPart)element; physical=c.Triangles(owner);
            }
            else
            {
                Need(IsWrapper(element),"the bounds source is not an actual native pipe jacket.");
                physical=c.Proxy(element); c.Index(); List<FabricationPart> parents;
                Need(c.Parents.TryGetValue(element.Id.Value,out parents) && parents.Count==1,"the insulation wrapper has no unique direct fabrication pipe parent.");
                owner=parents[0];
            }
            // Bounds start empty and grow by each transformed mesh vertex, so an empty mesh leaves
            // them empty and is rejected below.
            Aabb bounds=Aabb.Empty; Transform usable=transform??Transform.Identity;
            foreach(int index in physical.Indices.Distinct())
            {
                XYZ point=usable.OfPoint(new XYZ(physical.Vertices[index*3],physical.Vertices[index*3+1],physical.Vertices[index*3+2]));
                bounds.Include(point.X,point.Y,point.Z);
            }
            Need(!bounds.IsEmpty,"the actual jacket has no finite physical bounds.");
            // For a straight insulated pipe, the bounds are widened further by an axis-aligned box
            // around the two end origins, padded by RackPipeEnvelope.Radius.
            if(IsNativeInsulatedPipe(owner) && owner.IsAStraight())
            {
                Connector[] ends=owner.ConnectorManager.Connectors.Cast<Connector>().Where(x=>x.ConnectorType==ConnectorType.End).ToArray();
                Need(ends.Length==2,"the native insulated pipe needs exactly two verifiable ends.");
                double radius=RackPipeEnvelope.Radius(owner); Need(TrapezeNwcGeometry.Finite(radius)&&radius>0,"the native jacket radius is unavailable.");
                double[] low=new[]{Math.Min(ends[0].Origin.X,ends[1].Origin.X)-radius,Math.Min(ends[0].Origin.Y,ends[1].Origin.Y)-radius,Math.Min(ends[0].Origin.Z,ends[1].Origin.Z)-radius};
                double[] high=new[]{Math.Max(ends[0].Origin.X,ends[1].Origin.X)+radius,Math.Max(ends[0].Origin.Y,ends[1].Origin.Y)+radius,Math.Max(ends[0].Origin.Z,ends[1].Origin.Z)+radius};
                // All eight corners of that box are transformed and included, so under a rotation
                // the result still encloses the whole rotated box.
                for(int xi=0;xi<2;xi++)for(int yi=0;yi<2;yi++)for(int zi=0;zi<2;zi++)
                {
                    XYZ p=usable.OfPoint(new XYZ(xi==0?low[0]:high[0],yi==0?low[1]:high[1],zi==0?low[2]:high[2]));
                    Need(TrapezeNwcGeometry.Finite(p.X)&&TrapezeNwcGeometry.Finite(p.Y)&&TrapezeNwcGeometry.Finite(p.Z),"the native jacket envelope has nonfinite bounds."); bounds.Include(p.X,p.Y,p.Z);
                }
            }
            return bounds;
        }
    }
    /// <summary>
    /// Nested instances are flattened into one world-space vertex and index array. The result is
    /// then passed to ExactNativeTriangleMultiset.Keys before it is returned.
    /// </summary>
    internal static PhysicalTriangles Flatten(GeometryElement geometry)
    {
        Need(geometry!=null,"the native jacket has no geometry.");
        MeshBuffers state=new MeshBuffers{vertices=new List<double>(),indices=new List<int>()}; Walk(geometry,Transform.Identity,0,ref state);
        PhysicalTriangles result=new PhysicalTriangles{Vertices=state.vertices.ToArray(),Indices=state.indices.ToArray()}; ExactNativeTriangleMultiset.Keys(result.Vertices,result.Indices); return result;
    }
    private static void AddMesh(Mesh mesh,Transform transform,ref MeshBuffers state)
    {
        Need(mesh!=null&&mesh.NumTriangles>0,"a physical jacket face or mesh is empty.");
        // Each mesh's vertices are appended after the existing ones, so its local indices are
        // offset by the number of vertices already held. For example, a second mesh following 8
        // vertices maps its local index 2 to 10.
        int baseVertex=state.vertices.Count/3; foreach(XYZ vertex in mesh.Vertices){XYZ p=transform.OfPoint(vertex); state.vertices.Add(p.X); state.vertices.Add(p.Y); state.vertices.Add(p.Z);}
        for(int t=0;t<mesh.NumTriangles;t++)for(int n=0;n<3;n++){int local=(int)mesh.get_Triangle(t).get_Index(n); Need(local>=0&&local<mesh.Vertices.Count,"a native mesh index escapes its own source mesh."); state.indices.Add(baseVertex+local);}
    }
    private static void Walk(GeometryElement current,Transform transform,int depth,ref MeshBuffers state)
    {
        // Depth 0 is the top element, so up to 12 levels of nested instances are accepted before
        // the walk throws.
        Need(depth<=12,"nested jacket geometry exceeds the supported depth.");
        foreach(GeometryObject item in current)
        {
            GeometryInstance instance=item as GeometryInstance;
            // The instance transform is composed onto the parent's transform, so symbol geometry
            // lands in the outer element's coordinates.
            if(instance!=null){GeometryElement child=instance.GetSymbolGeometry(); Need(child!=null,"a native jacket instance is unavailable."); Walk(child,transform.Multiply(instance.Transform),depth+1,ref state); continue;}
            Mesh mesh=item as Mesh;
            if(mesh!=null){AddMesh(mesh,transform,ref state); continue;}
            // Solid faces are triangulated at level 0.5. A solid with no faces does not match here
            // or the skip list below, so it reaches the throw.
            Solid solid=item as Solid; if(solid!=null&&solid.Faces.Size>0){foreach(object face in solid.Faces)AddMesh(((Face)face).Triangulate(0.5),transform,ref state); continue;}
            // An open curve, point or polyline
            // represents no occupied solid volume.  Any other
            // object remains an error: never silently lose geometry.
            if(item is Curve || item is Point || item is PolyLine) continue;
            throw new InvalidOperationException("An unknown native insulation geometry object cannot be discarded: "+item.GetType().FullName);
        }
    }
    sealed class Operation{internal readonly Dictionary<Document,Context> Documents=new Dictionary<Document,Context>();}
    /// <summary>
    /// Dispose is idempotent. Only the owning lease clears the contexts and nulls the
    /// thread-static, which releases every cached Revit object.
    /// </summary>
    sealed class Lease:IDisposable{readonly bool owns; bool disposed; internal Lease(bool ownsOperation){owns=ownsOperation;} public void Dispose(){if(disposed)return; disposed=true; if(owns){active.Documents.Clear();active=null;}}}
    sealed class Context
    {
        internal readonly Document Document; internal bool Indexed; internal Exception IndexError;
        internal readonly Dictionary<long,List<FabricationPart>> Parents=new Dictionary<long,List<FabricationPart>>();
        internal readonly Dictionary<long,List<ElementId>> Wrappers=new Dictionary<long,List<ElementId>>();
        internal readonly Dictionary<long,GeometryElement> Jackets=new Dictionary<long,GeometryElement>();
        internal readonly Dictionary<long,PhysicalTriangles> ProxyTriangles=new Dictionary<long,PhysicalTriangles>();
        internal readonly Dictionary<long,PhysicalTriangles> JacketTriangles=new Dictionary<long,PhysicalTriangles>();
        internal readonly HashSet<long> ValidJackets=new HashSet<long>();
        internal readonly Dictionary<long,Proof> Proofs=new Dictionary<long,Proof>();
        internal Context(Document doc){Document=doc;}
        /// <summary>
        /// Builds the index once per scope by scanning every FabricationPart and keeping its
        /// dependent elements that pass IsWrapper. Wrappers maps part id to wrapper ids, and
        /// Parents maps wrapper id to every part that lists it.
        /// </summary>
        internal void Index()
        {
            // A recorded failure is rethrown on every later call, so a broken index is never
            // treated as complete.
            if(IndexError!=null) throw IndexError; if(Indexed) return;
            try{foreach(FabricationPart part in new FilteredElementCollector(Document).OfClass(typeof(FabricationPart)).Cast<FabricationPart>()){
                var list=new List<ElementId>(); Wrappers.Add(part.Id.Value,list);
                foreach(ElementId id in part.GetDependentElements(null)) if(IsWrapper(Document.GetElement(id))){ list.Add(id); List<FabricationPart> owners; if(!Parents.TryGetValue(id.Value,out owners)){owners=new List<FabricationPart>();Parents.Add(id.Value,owners);} owners.Add(part);}
            } Indexed=true;}
            catch(Autodesk.Revit.Exceptions.RegenerationFailedException){throw;} catch(Exception e){IndexError=e;throw;}
        }
        /// <summary>
        /// Jacket geometry, flattened triangles and wrapper proxy triangles are each read from
        /// Revit at most once per element id per scope.
        /// </summary>
        internal GeometryElement Jacket(FabricationPart owner){GeometryElement geometry; if(!Jackets.TryGetValue(owner.Id.Value,out geometry)){geometry=owner.GetInsulationLiningGeometry();Jackets.Add(owner.Id.Value,geometry);} return geometry;}
        internal PhysicalTriangles Triangles(FabricationPart owner){PhysicalTriangles t; if(!JacketTriangles.TryGetValue(owner.Id.Value,out t)){t=Flatten(Jacket(owner));JacketTriangles.Add(owner.Id.Value,t);} return t;}
        internal PhysicalTriangles Proxy(Element element){PhysicalTriangles t; if(!ProxyTriangles.TryGetValue(element.Id.Value,out t)){ using(Options options=new Options{DetailLevel=ViewDetailLevel.Fine,IncludeNonVisibleObjects=true}) t=Flatten(element.get_Geometry(options)); ProxyTriangles.Add(element.Id.Value,t);} return t;}
    }
    /// <summary>
    /// Ties a wrapper to its single proven parent and the parent's validated live jacket geometry.
    /// </summary>
    internal sealed class Proof{internal FabricationPart Owner; internal Element Wrapper; internal GeometryElement Geometry;}
    internal sealed class PhysicalTriangles{internal double[] Vertices; internal int[] Indices;}
    /// <summary>
    /// Passed by ref through Walk and AddMesh so that every level appends to the same two lists.
    /// </summary>
    private struct MeshBuffers{public List<double> vertices;public List<int> indices;}
}
