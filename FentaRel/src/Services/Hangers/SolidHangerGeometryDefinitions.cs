/*
 * Builds and reuses Revit DirectShapeType definitions made of solids, each solid painted with its
 * own RGB material, and turns such a type into placeable geometry instances. GetOrCreate first
 * checks a per-document cache, then scans the document for a type whose extensible-storage entity
 * matches this owner, format version and key. Only if none is found does it run the caller's
 * factory inside a subtransaction, where it builds, probes, paints and verifies the type before
 * stamping the entity. Callers need an open project transaction.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
namespace FentaRel.Services.Hangers
{
    internal static class SolidHangerGeometryDefinitions
    {
        /// <summary>
        /// Fixed schema id: Matches and MakeHardwareNonassignable find owned types only through
        /// this GUID, so changing it hides every existing definition from them.
        /// </summary>
        private static readonly Guid SchemaId=new Guid("b7d8dcc7-59af-4fa2-a17b-8bfb1e144147");
        private const string Owner="FentaRel.SolidHangerGeometryDefinitions";
        /// <summary>
        /// Written into every entity; Matches rejects a stored version that differs, so raising
        /// this makes GetOrCreate build fresh definitions.
        /// </summary>
        private const int FormatVersion=1;
        /// <summary>
        /// Maps each cache key to a type UniqueId, separately for each Document object, and lets
        /// entries go when the document is collected. Entries are only hints and are checked again
        /// by Matches before use.
        /// </summary>
        private static readonly ConditionalWeakTable<Document,Dictionary<string,string>> CachedIds=
            new ConditionalWeakTable<Document,Dictionary<string,string>>();
        /// <summary>
        /// Factory result: Solids[i] is painted with Colors[i], so both lists must be non-empty, of
        /// equal length, and each color three values in 0–255.
        /// </summary>
        internal sealed class DefinitionGeometry
        {
            internal IList<Solid> Solids;
            internal IList<int[]> Colors;
        }
        /// <summary>
        /// Turns each failed check into an InvalidOperationException that carries the user-facing
        /// message.
        /// </summary>
        private static void Need(bool valid,string message)
        {
            if(!valid)throw new InvalidOperationException(message);
        }
        /// <summary>
        /// Reuses the schema if it is already registered in the session; otherwise builds it with
        /// four simple fields, and Finish registers it so later Lookup calls find it.
        /// </summary>
        private static Schema DefinitionSchema()
        {
            Schema existing=Schema.Lookup(SchemaId);
            if(existing!=null)return existing;
            var builder=new SchemaBuilder(SchemaId);
            builder.SetSchemaName("FentaRelSolidHardwareDefinition");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Owner",typeof(string));
            builder.AddSimpleField("Version",typeof(int));
            builder.AddSimpleField("CacheKey",typeof(string));
            builder.AddSimpleField("SolidCount",typeof(int));
            return builder.Finish();
        }
        /// <summary>
        /// Returns false instead of creating the schema when it is not registered. A type counts
        /// only if it is live, in this document, Generic Model, and its entity matches owner,
        /// version and key with at least one solid.
        /// </summary>
        private static bool Matches(DirectShapeType type,Document doc,string key)
        {
            if(type==null||
               !type.IsValidObject||
               !type.Document.Equals(doc)||
               type.Category?.Id.Value!=(long)BuiltInCategory.OST_GenericModel)
                return false;
            Schema schema=Schema.Lookup(SchemaId);
            if(schema==null)return false;
            Entity entity=type.GetEntity(schema);
            return entity.IsValid()&&
                   entity.Get<string>(schema.GetField("Owner"))==Owner&&
                   entity.Get<int>(schema.GetField("Version"))==FormatVersion&&
                   entity.Get<string>(schema.GetField("CacheKey"))==key&&
                   entity.Get<int>(schema.GetField("SolidCount"))>0;
        }
        /// <summary>
        /// Sets NotAssignable on each still-assignable type whose entity carries this Owner and
        /// which worksharing allows editing, and returns how many were changed. ToList takes a
        /// snapshot before the loop modifies types.
        /// </summary>
        internal static int MakeHardwareNonassignable(Document doc)
        {
            Schema schema=Schema.Lookup(SchemaId);
            if(schema==null)return 0;
            int count=0;
            foreach(DirectShapeType type in new FilteredElementCollector(doc).
                OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>().ToList())
            {
                if(type.UserAssignability==DirectShapeTypeUserAssignability.NotAssignable)
                    continue;
                Entity entity=type.GetEntity(schema);
                if(!entity.IsValid()||entity.Get<string>(schema.GetField("Owner"))!=Owner||
                   !SolidHangerWorksharing.Editable(doc,type.Id))continue;
                type.UserAssignability=DirectShapeTypeUserAssignability.NotAssignable;
                count++;
            }
            return count;
        }
        /// <summary>
        /// The name is the prefix plus the first 20 uppercase hex characters of the SHA-256 of the
        /// key's UTF-8 bytes, so the same key always yields the same base name.
        /// </summary>
        private static string NameFor(string key)
        {
            using(var sha=SHA256.Create())
            {
                string identity=BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(key))).Replace("-","");
                return "FentaRel hardware " + identity.Substring(0,20);
            }
        }
        /// <summary>
        /// Materials are shared by name: {255,0,0} maps to "FentaRel solid hardware RGB 255-0-0". A
        /// material found by that name must already have exactly that color and zero transparency,
        /// or placement stops without recoloring it.
        /// </summary>
        private static ElementId MaterialFor(Document doc,int[] color)
        {
            Need(color!=null&&color.Length==3&&color.All(v=>v>=0&&v<=255),
                 "A hardware definition has an invalid RGB color.");
            string name="FentaRel solid hardware RGB "+string.Join("-",color);
            Material mat=new FilteredElementCollector(doc).OfClass(typeof(Material)).
                Cast<Material>().FirstOrDefault(m=>m.Name==name);
            if(mat==null)
            {
                mat=(Material)doc.GetElement(Material.Create(doc,name));
                mat.Color=new Color((byte)color[0],(byte)color[1],(byte)color[2]);
                mat.Transparency=0;
                return mat.Id;
            }
            Need(mat.Color.Red==color[0]&&mat.Color.Green==color[1]&&
                 mat.Color.Blue==color[2]&&mat.Transparency==0,
                 "An existing material conflicts with hardware RGB "+
                 string.Join("-",color)+". Rename the conflicting material before placement.");
            return mat.Id;
        }
        /// <summary>
        /// The box is expressed in its own transform, so all eight corners are transformed and
        /// their extremes taken, giving an axis-aligned box in model coordinates as
        /// [minX,minY,minZ,maxX,maxY,maxZ].
        /// </summary>
        private static double[] Bounds(Solid solid)
        {
            BoundingBoxXYZ box=solid.GetBoundingBox();
            Need(box!=null,"A hardware component has no measurable bounds.");
            var p=new List<XYZ>();
            for(int x=0;x<2;x++)for(int y=0;y<2;y++)for(int z=0;z<2;z++)
                p.Add(box.Transform.OfPoint(new XYZ(x==0?box.Min.X:box.Max.X,
                      y==0?box.Min.Y:box.Max.Y,z==0?box.Min.Z:box.Max.Z)));
            return new[]{p.Min(v=>v.X),p.Min(v=>v.Y),p.Min(v=>v.Z),
                         p.Max(v=>v.X),p.Max(v=>v.Y),p.Max(v=>v.Z)};
        }
        /// <summary>
        /// Expects the probe's fine-detail geometry to be one GeometryInstance and returns that
        /// instance's symbol geometry, the type's own solids; each must be a solid with faces and
        /// volume above 1e-12.
        /// </summary>
        private static List<Solid> SymbolSolids(DirectShape probe)
        {
            List<GeometryObject> instances=probe.
                get_Geometry(new Options {
                    DetailLevel=ViewDetailLevel.Fine,
                    ComputeReferences=true
                })?.Cast<GeometryObject>().ToList();
            Need(instances!=null&&instances.Count==1&&instances[0] is GeometryInstance,
                 "The hardware definition did not retain its native geometry reference.");
            var result=((GeometryInstance)instances[0]).GetSymbolGeometry().
                Cast<GeometryObject>().ToList();
            Need(result.Count>0&&result.All(g=>g is Solid s&&s.Faces.Size>0&&s.Volume>1e-12),
                 "The hardware definition contains missing or non-solid geometry.");
            return result.Cast<Solid>().ToList();
        }
        /// <summary>
        /// Checks that the type still resolves by UniqueId to the same element, then registers it
        /// in the DirectShapeLibrary as Owner plus UniqueId. An existing entry must point at this
        /// type, and a mismatch throws rather than being overwritten.
        /// </summary>
        private static string Register(Document doc,DirectShapeType type)
        {
            Need(type!=null&&type.IsValidObject&&type.Document.Equals(doc)&&
                 doc.GetElement(type.UniqueId) is DirectShapeType valid&&
                 valid.Id==type.Id,
                 "The reusable hardware definition is no longer valid. Retry placement.");
            string appId=Owner+":"+type.UniqueId;
            DirectShapeLibrary lib=DirectShapeLibrary.GetDirectShapeLibrary(doc);
            if(lib.ContainsType(appId))
                Need(lib.FindDefinitionType(appId)==type.Id,
                     "The reusable hardware registration no longer identifies its verified type. Retry placement.");
            else lib.AddDefinitionType(appId,type.Id);
            return appId;
        }
        /// <summary>
        /// Registration has to come first, because CreateGeometryInstance looks the type up by that
        /// id; the result is meant for DirectShape.SetShape.
        /// </summary>
        internal static IList<GeometryObject> Instance(Document doc,DirectShapeType type,
                                                       Transform pose)
        {
            Need(doc!=null&&pose!=null,
                 "A target document and hardware placement transform are required.");
            IList<GeometryObject> geometry=DirectShape.
                CreateGeometryInstance(doc,Register(doc,type),pose);
            Need(geometry!=null&&geometry.Count>0&&geometry.All(g=>g is GeometryInstance),
                 "Revit did not create a reusable native hardware instance.");
            return geometry;
        }
        /// <summary>
        /// An existing valid type is returned without calling build; the factory runs only when
        /// neither the cache nor the document scan finds one.
        /// </summary>
        internal static DirectShapeType GetOrCreate(Document doc,string cacheKey,
                                                    Func<DefinitionGeometry> build)
        {
            Need(doc!=null&&doc.IsValidObject&&!doc.IsFamilyDocument&&doc.IsModifiable,
                 "Reusable hardware definitions require an active project transaction.");
            Need(!string.IsNullOrWhiteSpace(cacheKey)&&build!=null,
                 "A hardware identity and geometry factory are required.");
            var perDocument=CachedIds.GetValue(doc,_=>new Dictionary<string,string>(StringComparer.Ordinal));
            string cached;
            // A stale entry, for a deleted type or one whose entity no longer matches, is dropped
            // and the lookup falls through to the scan.
            if(perDocument.TryGetValue(cacheKey,out cached))
            {
                DirectShapeType type=doc.GetElement(cached) as DirectShapeType;
                if(Matches(type,doc,cacheKey))return type;
                perDocument.Remove(cacheKey);
            }
            var matches=new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).
                Cast<DirectShapeType>().Where(t=>Matches(t,doc,cacheKey)).ToList();
            // Two matching types make the key ambiguous, so this throws rather than picking one.
            Need(matches.Count<=1,"More than one owned hardware definition has the same identity. Existing geometry was preserved.");
            if(matches.Count==1){perDocument[cacheKey]=matches[0].UniqueId;return matches[0];}
            // If any check below throws, the subtransaction is disposed uncommitted and rolled
            // back, discarding the new materials, type and probe.
            using(var sub=new SubTransaction(doc))
            {
                sub.Start();
                DefinitionGeometry definition=build();
                Need(definition?.Solids!=null&&definition.Colors!=null&&
                     definition.Solids.Count>0&&definition.Solids.Count==definition.Colors.Count,
                     "Hardware definition geometry and colors are incomplete.");
                var solids=definition.Solids.ToList();
                Need(solids.All(s=>s!=null&&s.Faces.Size>0&&s.Volume>1e-12),
                     "A hardware definition requires positive-volume native solids.");
                // Copies each color array so that later changes by the caller cannot alter these
                // colors.
                var colors=definition.Colors.Select(c=>c==null?null:c.ToArray()).ToList();
                var materials=colors.Select(c=>MaterialFor(doc,c)).ToList();
                // Input bounds are kept to pair each solid Revit returns with its input slot,
                // since the returned order is not relied on.
                var bounds=solids.Select(Bounds).ToList();
                string name=NameFor(cacheKey);
                // On a name clash, for example with a type whose entity did not match, an
                // 8-character random hex suffix keeps the name unique.
                if(new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).
                    Cast<DirectShapeType>().Any(t=>t.Name==name))
                    name+=" "+Guid.NewGuid().ToString("N").Substring(0,8);
                var type=DirectShapeType.Create(doc,name,new ElementId(BuiltInCategory.OST_GenericModel));
                type.UserAssignability=DirectShapeTypeUserAssignability.NotAssignable;
                type.SetShape(solids.Cast<GeometryObject>().ToList());
                // Temporary instance, present only so the type's symbol geometry can be read back;
                // it is deleted before commit.
                var probe=DirectShape.CreateElement(doc,new ElementId(BuiltInCategory.OST_GenericModel));
                probe.ApplicationId=Owner+".Verification";
                probe.SetShape(Instance(doc,type,Transform.Identity));
                SolidHangerDiagnostics.Run("definition.regenerate-before-readback",
                                           () => doc.Regenerate());
                var symbols=SymbolSolids(probe);
                Need(symbols.Count==solids.Count,"Revit changed the reusable hardware component count.");
                foreach(Solid observedSolid in symbols)
                {
                    double[] observed=Bounds(observedSolid);
                    // A returned solid fits a slot when all six bound values differ by less than
                    // 0.00025. Several slots may fit, as with identical solids, provided they all
                    // share one material.
                    var slots=Enumerable.Range(0,solids.Count).Where(i=>
                        bounds[i].Zip(observed,(a,b)=>Math.Abs(a-b)).Max()<0.00025).ToList();
                    Need(slots.Count>0&&slots.Select(i=>materials[i].Value).Distinct().Count()==1,
                         "The reusable hardware color map is ambiguous. Existing geometry was preserved.");
                    ElementId target=materials[slots[0]];
                    // Paint is applied to the type's faces, so every instance of the type shows
                    // these colors.
                    foreach(Face face in observedSolid.Faces)doc.Paint(type.Id,face,target);
                }
                // Regenerates and reads the geometry again so that each face is confirmed to
                // report the expected painted material.
                SolidHangerDiagnostics.Run("definition.regenerate-after-paint",
                                           () => doc.Regenerate());
                foreach(Solid observedSolid in SymbolSolids(probe))
                {
                    double[] observed=Bounds(observedSolid);
                    var slots=Enumerable.Range(0,solids.Count).Where(i=>
                        bounds[i].Zip(observed,(a,b)=>Math.Abs(a-b)).Max()<0.00025).ToList();
                    Need(slots.Count>0&&slots.Select(i=>materials[i].Value).Distinct().Count()==1,
                         "The reusable hardware readback color map is ambiguous.");
                    foreach(Face face in observedSolid.Faces)
                        Need(doc.IsPainted(type.Id,face)&&doc.GetPaintedMaterial(type.Id,face)==materials[slots[0]],
                             "A reusable hardware face did not retain its target-document material.");
                }
                doc.Delete(probe.Id);
                // The entity is written only after verification succeeds, so Matches can find
                // nothing but fully built definitions.
                Schema schema=DefinitionSchema();
                Entity entity=new Entity(schema);
                entity.Set(schema.GetField("Owner"),Owner);
                entity.Set(schema.GetField("Version"),FormatVersion);
                entity.Set(schema.GetField("CacheKey"),cacheKey);
                entity.Set(schema.GetField("SolidCount"),solids.Count);
                type.SetEntity(entity);
                Need(sub.Commit()==TransactionStatus.Committed,"The reusable hardware definition could not be committed.");
                // The cache is updated only after a successful commit.
                perDocument[cacheKey]=type.UniqueId;
                return type;
            }
        }
    }
}
