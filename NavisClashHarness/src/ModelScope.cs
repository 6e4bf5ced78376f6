/*
 * Builds and checks the list of model roots a user can pick from an open Navisworks document, and
 * turns a saved pick back into native items. Discover walks the document's root items and splits a
 * container into its child entries only when every child looks like a model file. It pins each
 * entry to a Navisworks index path that must resolve back to the same item. Describe hashes the
 * source file before and after that walk and writes the catalog into the report. SelectedItems and
 * ResolveSelection later resolve the stored paths again and reject any entry whose path, guids or
 * document-root flag no longer match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using FentaRel.Services.Clash;

namespace NavisClashHarness
{
    internal static class ApplicationHost
    {
        /// <summary>
        /// Returns the first "20" plus two digits found in the location of the assembly that
        /// defines Document, for example "2026" from a path containing "...2026\...". It returns
        /// null when there is no match or the location can't be read.
        /// </summary>
        public static string NavisYearLabel
        {
            get
            {
                // The product year comes from the installed assembly, never from an arbitrary user path.
                try
                {
                    var match=System.Text.RegularExpressions.Regex.Match(
                        typeof(Document).Assembly.Location??"","20[0-9][0-9]");
                    return match.Success?match.Value:null;
                }
                catch { return null; }
            }
        }
    }

    /// <summary>
    /// Holds no state: every method works from the Document passed in, so stored paths are only
    /// meaningful against the same opened file that produced them.
    /// </summary>
    internal static class ModelScope
    {
        /// <summary>Lists model roots without reading geometry. A container becomes a child tree only when it
        /// unambiguously wraps one model file; every list entry has an exact Navisworks index path.</summary>
        public static FentaRel.Services.Clash.NwdModelScope.Catalog Discover(Document doc,string sourcePath,string hash)
        {
            var catalog=new FentaRel.Services.Clash.NwdModelScope.Catalog{SourcePath=Path.GetFullPath(sourcePath),SourceSha256=hash};
            // Roots and their children share this one counter, passed by ref into FileChildren, so
            // the 2048 cap covers the whole walk rather than each root.
            int inspected=0;
            // Diagnostics run only when the variable is exactly "1".
            bool diagnostics=Environment.GetEnvironmentVariable("FFCLASH_MODEL_SCOPE_DIAGNOSTICS")=="1";
            // Starts at -1 so the first root gets ordinal 0 after the increment below.
            int rootOrdinal=-1;
            int diagnosticCount=0;
            foreach(var root in doc.Models.RootItems)
            {
                rootOrdinal++;
                if(++inspected>2048)
                    throw new InvalidDataException("There are too many model roots to list safely. Publish a smaller NWD containing the trades you need.");
                bool mixedChildren;
                var candidates=FileChildren(root,ref inspected,out mixedChildren);
                // With no qualifying children, either because there are no file children or
                // because FileChildren cleared a mixed container, the root itself becomes the
                // single candidate.
                if(candidates.Count==0)candidates.Add(root);
                foreach(var candidate in candidates)
                {
                    // This 256 limit is the same one SelectedItems enforces on a chosen scope.
                    if(catalog.Models.Count>=256)
                        throw new InvalidDataException("This file has more than 256 model roots. Publish a smaller NWD containing the trades you need.");
                    var path=doc.Models.CreateIndexPath(candidate).ToArray();
                    // The nearest item in the ancestor chain, including the candidate itself, that
                    // carries a Model supplies the guid and file names. It may be null, in which
                    // case the id is built without a guid.
                    var candidateModel=candidate.AncestorsAndSelf.FirstOrDefault(a=>a.HasModel)?.Model;
                    // Logs the first 16 candidates plus any later one whose path is empty, deeper
                    // than 64 or holds a negative index. Because this runs before
                    // RequireExactPath, a path that is about to be rejected is still described.
                    if(diagnostics&&(diagnosticCount<16||path.Length==0||path.Length>64||path.Any(i=>i<0)))
                    {
                        diagnosticCount++;
                        DescribePath(doc,root,candidate,candidateModel,path,rootOrdinal,catalog.Models.Count,mixedChildren,hash);
                    }
                    // Throws unless the path round-trips to this exact item. The result is true
                    // only for the empty path of the verified sole document root.
                    bool documentRoot=RequireExactPath(doc,candidate,path,64);
                    var model=new FentaRel.Services.Clash.NwdModelScope.Model{NativePath=path,IsDocumentRoot=documentRoot};
                    model.Name=candidate.DisplayName??"Unnamed model";
                    // A display name with a model-file extension is used as the file name;
                    // otherwise the model's source file name, then its file name, then an empty
                    // string.
                    model.FileName=LooksLikeFile(candidate.DisplayName)?candidate.DisplayName:candidateModel?.SourceFileName??candidateModel?.FileName??"";
                    model.Id=FentaRel.Services.Clash.NwdModelScope.ModelId(
                        hash,path,candidateModel?.Guid.ToString("D"),documentRoot);
                    FentaRel.Services.Clash.NwdModelScope.Suggest(model);
                    // mixedChildren is true only when the candidate is the root itself, so this
                    // overrides whatever Suggest decided for that container.
                    if(mixedChildren)
                    {
                        model.Suggested=false;
                        model.Reason="This container mixes model files and other branches. Select the exact branches in Navisworks, or choose this whole container deliberately.";
                    }
                    catalog.Models.Add(model);
                }
            }
            if(catalog.Models.Count==0)
                throw new InvalidDataException("The Navisworks file has no model roots to prepare.");
            // A document-root entry stands for the whole file, so it may only appear alone;
            // SelectedItems applies the same rule to a chosen scope.
            if(catalog.Models.Any(m=>m.IsDocumentRoot)&&catalog.Models.Count!=1)
                throw new InvalidDataException("The model list contains a document root and other model choices. Nothing was prepared.");
            return catalog;
        }

        /// <summary>
        /// Wraps a failure to read the path in the same InvalidDataException form as
        /// RequireExactPath. Callers therefore see one exception type for every path problem.
        /// </summary>
        public static int[] ExactPath(Document doc,ModelItem item,int maxDepth,out bool isDocumentRoot)
        {
            int[] path;
            try { path=doc.Models.CreateIndexPath(item).ToArray(); }
            catch(Exception ex) { throw PathFailure(item,null,"native index path could not be read ("+ex.GetType().Name+")"); }
            isDocumentRoot=RequireExactPath(doc,item,path,maxDepth);
            return path;
        }

        /// <summary>
        /// Returns false for a non-empty path that resolves back to item. Returns true only for an
        /// empty path when the document has exactly one model and one root, and that root is this
        /// parentless item and its model's own root. Every other case throws.
        /// </summary>
        private static bool RequireExactPath(Document doc,ModelItem item,int[] path,int maxDepth)
        {
            if(path==null||path.Length>maxDepth||path.Any(i=>i<0))
                throw PathFailure(item,path,"invalid index path shape");
            ModelItem resolved;
            try { resolved=doc.Models.ResolveIndexPath(path); }
            catch(Exception ex) { throw PathFailure(item,path,"native path resolution failed ("+ex.GetType().Name+")"); }
            if(resolved==null||!resolved.Equals(item))
                throw PathFailure(item,path,"index path does not resolve to the exact native item");
            if(path.Length!=0) return false;
            // The API reads below may throw. The check's own InvalidDataException is rethrown
            // unchanged, while any other exception becomes a path failure naming its type.
            try
            {
                // Taking two roots is enough to tell a single root from several without
                // enumerating them all.
                var roots=doc.Models.RootItems.Take(2).ToArray();
                bool rootIdentity=doc.Models.Count==1&&roots.Length==1&&
                    roots[0].Equals(item)&&item.Parent==null&&item.HasModel&&
                    item.Model?.RootItem?.Equals(item)==true;
                if(!rootIdentity)
                    throw PathFailure(item,path,"empty index path is not the verified sole document root");
            }
            catch(InvalidDataException) { throw; }
            catch(Exception ex)
            {
                throw PathFailure(item,path,"document-root identity could not be read ("+ex.GetType().Name+")");
            }
            return true;
        }

        /// <summary>
        /// Accepts paths up to 1024 indices deep, unlike the 64 used for model roots. It then
        /// derives the key from the source hash, the path and the document-root flag.
        /// </summary>
        public static string ItemKey(Document doc,string sourceHash,ModelItem item)
        {
            bool root;
            var path=ExactPath(doc,item,1024,out root);
            return FentaRel.Services.Clash.NwdModelScope.ItemKey(sourceHash,path,root);
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw PathFailure(...).
        /// The display name is read defensively, cut to 120 characters, and has its control
        /// characters turned into spaces so the message stays on one printable line.
        /// </summary>
        private static InvalidDataException PathFailure(ModelItem item,int[] path,string reason)
        {
            string name;
            try { name=item?.DisplayName??"Unnamed item"; }
            catch { name="Unnamed item"; }
            name=new string((name??"").Take(120).Select(c=>char.IsControl(c)?' ':c).ToArray());
            return new InvalidDataException("The model item '"+name+"' has no exact location in this file (path length "+
                (path==null?"unknown":path.Length.ToString(CultureInfo.InvariantCulture))+"; "+reason+
                "). Nothing was prepared.");
        }

        /// <summary>
        /// Logs one JSON line of evidence about a candidate's native identity. Each probe is read
        /// on its own: a failing probe records only its exception type under key plus "Error", so
        /// one failure does not hide the others. Nothing escapes, because an outer failure is
        /// logged as unavailable.
        /// </summary>
        private static void DescribePath(Document doc,ModelItem root,ModelItem item,Model model,
            int[] path,int rootOrdinal,int candidateOrdinal,bool mixedChildren,string hash)
        {
            try
            {
                var evidence=new Dictionary<string,object>{
                    ["rootOrdinal"]=rootOrdinal,
                    ["candidateOrdinal"]=candidateOrdinal,
                    ["sourceHashValid"]=FentaRel.Services.Clash.NwdModelScope.IsHash(hash),
                    ["indexPathLength"]=path.Length,
                    ["indexPathFirst64"]=path.Take(64).ToArray(),
                    ["mixedChildren"]=mixedChildren
                };
                void Read(string key,Func<object> read)
                {
                    try { evidence[key]=read(); }
                    catch(Exception ex) { evidence[key+"Error"]=ex.GetType().Name; }
                }
                // The name is cut to at most 256 characters.
                Read("name",()=>(item.DisplayName??"").Substring(0,Math.Min(256,(item.DisplayName??"").Length)));
                Read("documentModelCount",()=>doc.Models.Count);
                Read("itemHasModel",()=>item.HasModel);
                Read("itemParentNull",()=>item.Parent==null);
                Read("candidateEqualsEnumeratedRoot",()=>item.Equals(root));
                Read("modelGuid",()=>model?.Guid.ToString("D"));
                Read("candidateEqualsModelRoot",()=>model?.RootItem?.Equals(item));
                Read("indexPathRoundTrip",()=>
                {
                    var resolved=doc.Models.ResolveIndexPath(path);
                    return resolved==null?"null":resolved.Equals(item)?"same-native-item":"different-native-item";
                });
                // The path-id round trip is a second identity check, independent of index paths;
                // any failure in it is logged as pathIdError.
                try
                {
                    var id=doc.Models.CreatePathId(item);
                    evidence["pathIdModelIndex"]=id.ModelIndex;
                    evidence["pathId"]=Convert.ToString(id.PathId,CultureInfo.InvariantCulture);
                    var resolved=doc.Models.ResolvePathId(id);
                    evidence["pathIdRoundTrip"]=resolved==null?"null":resolved.Equals(item)?"same-native-item":"different-native-item";
                }
                catch(Exception ex) { evidence["pathIdError"]=ex.GetType().Name; }
                Log.Info("model-scope-path-diagnostic: "+Json.Serialize(evidence).TrimEnd());
            }
            catch(Exception ex) { Log.Info("model-scope-path-diagnostic unavailable: "+ex.GetType().Name); }
        }

        /// <summary>
        /// Returns the root's children whose names look like model files, but only when no other
        /// kind of child is present. Example: children A.nwc and B.rvt yield both; A.nwc beside a
        /// branch named Levels yields none with mixed true; no file children yields none with mixed
        /// false.
        /// </summary>
        private static List<ModelItem> FileChildren(ModelItem root,ref int inspected,out bool mixedChildren)
        {
            var result=new List<ModelItem>();
            bool otherChild=false;
            foreach(var child in root.Children)
            {
                if(++inspected>2048)
                    throw new InvalidDataException("The model tree is too wide to list safely. Publish a smaller NWD containing the trades you need.");
                if(LooksLikeFile(child.DisplayName)) result.Add(child);
                else otherChild=true;
            }
            // Wrapping is only faithful when every visible child is a file; otherwise the whole container is mixed.
            mixedChildren=result.Count>0&&otherChild;
            if(mixedChildren)result.Clear();
            return result;
        }

        /// <summary>
        /// Compares only the extension, case-insensitively, with a fixed list. A null name becomes
        /// empty, and a name that Path.GetExtension rejects counts as not a file. ".ifczip" matches
        /// because the extension is the text from the last dot.
        /// </summary>
        private static bool LooksLikeFile(string name)
        {
            string extension;
            try { extension=Path.GetExtension(name??"").ToLowerInvariant(); }
            catch { return false; }
            return new[]{".nwc",".nwd",".rvt",".dwg",".ifc",".dgn",".ifczip"}.Contains(extension);
        }

        /// <summary>
        /// Uses the hash supplied with the open request when present, otherwise hashes the file
        /// now. The file is hashed again after discovery, and any difference aborts, so the
        /// reported hash belongs to an unchanged file.
        /// </summary>
        public static void Describe(Document doc,Options opt,JObj report)
        {
            string hash=opt.OpenSourceHash??FentaRel.Services.Clash.NwdModelScope.HashFile(opt.NwdPath);
            var catalog=Discover(doc,opt.NwdPath,hash);
            if(hash!=FentaRel.Services.Clash.NwdModelScope.HashFile(opt.NwdPath))
                throw new InvalidDataException("The file changed while the model list was read. Try again.");
            report.Set("modelScope",new JObj()
                .Set("sourcePath",catalog.SourcePath)
                .Set("sourceSha256",hash)
                .Set("models",catalog.Models.Select(m=>new JObj()
                    .Set("id",m.Id)
                    .Set("name",m.Name)
                    .Set("fileName",m.FileName)
                    .Set("nativePath",m.NativePath)
                    .Set("isDocumentRoot",m.IsDocumentRoot)
                    .Set("suggested",m.Suggested)
                    .Set("reason",m.Reason)).ToList()));
            Log.Info("model-list: "+catalog.Models.Count+" model roots; no triangles read");
        }

        /// <summary>
        /// Runs lazily as an iterator: the checks only run once enumeration starts, and a failure
        /// on a later model arrives after earlier models' items have been yielded. Each stored path
        /// must still resolve to an item whose fresh path and document-root flag equal the stored
        /// ones. The item and all its descendants are then yielded.
        /// </summary>
        public static IEnumerable<ModelItem> SelectedItems(Document doc,IEnumerable<FentaRel.Services.Clash.NwdModelScope.Model> models)
        {
            var selected=models==null?null:models.ToList();
            if(selected==null||selected.Count==0||selected.Count>256||
                selected.Any(m=>m==null)||(selected.Any(m=>m.IsDocumentRoot)&&selected.Count!=1))
                throw new InvalidDataException("The chosen model scope is incomplete or ambiguous. Nothing was prepared.");
            foreach(var model in selected)
            {
                if(model.NativePath==null)
                    throw new InvalidDataException("A chosen model has no exact path in this file.");
                var root=doc.Models.ResolveIndexPath(model.NativePath);
                if(root==null)
                    throw new InvalidDataException("A chosen model no longer exists in this file.");
                bool documentRoot;
                if(!ExactPath(doc,root,64,out documentRoot).SequenceEqual(model.NativePath)||
                    documentRoot!=model.IsDocumentRoot)
                    throw PathFailure(root,model.NativePath,"chosen path or document-root identity differs from the native item");
                foreach(var item in root.DescendantsAndSelf) yield return item;
            }
        }

        /// <summary>
        /// Accepts a saved selection of at most 1,048,576 bytes only when the hash, file-version
        /// guid, source guid, full path and Navisworks year all match the open document. Guids and
        /// paths are compared case-insensitively.
        /// </summary>
        public static List<FentaRel.Services.Clash.NwdModelScope.Model> ResolveSelection(Document doc,Options opt,string hash)
        {
            if(new FileInfo(opt.SelectionFile).Length>1048576L)
                throw new InvalidDataException("The selection request is too large.");
            var serializer=new JavaScriptSerializer();
            var selection=serializer.Deserialize<FentaRel.Services.Clash.NwdModelScope.Selection>(File.ReadAllText(opt.SelectionFile));
            var requestedBranches=FentaRel.Services.Clash.NwdModelScope.ValidateSelection(selection);
            if(selection.SourceSha256!=hash||
                !string.Equals(selection.SourceFileVersion,doc.DocumentInfo.Value.FileVersionGuid.ToString("D"),StringComparison.OrdinalIgnoreCase)||
                !string.Equals(selection.SourceGuid,doc.DocumentInfo.Value.SourceGuid.ToString("D"),StringComparison.OrdinalIgnoreCase)||
                !string.Equals(Path.GetFullPath(selection.SourcePath),Path.GetFullPath(opt.NwdPath),StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The saved Navisworks model no longer matches the selection. Select the items again.");
            if(selection.NavisYear!=2026)
                throw new InvalidDataException("The selection needs the matching Navisworks year.");
            var resolved=new List<FentaRel.Services.Clash.NwdModelScope.Model>();
            foreach(var branch in selection.Branches)
            {
                var root=doc.Models.ResolveIndexPath(branch.NativePath);
                if(root==null) throw new InvalidDataException("A selected branch is missing from the saved model. Select the items again.");
                var model=root.AncestorsAndSelf.FirstOrDefault(a=>a.HasModel)?.Model;
                Guid instanceGuid;
                Guid.TryParse(branch.InstanceGuid,out instanceGuid);
                // Each branch must resolve to an item whose owning model's root path, model guid
                // and instance guid equal the saved values, or the whole selection fails.
                if(model==null||!doc.Models.CreateIndexPath(model.RootItem).SequenceEqual(branch.ModelPath)||
                    !string.Equals(model.Guid.ToString("D"),branch.ModelGuid,StringComparison.OrdinalIgnoreCase)||
                    root.InstanceGuid!=instanceGuid)
                    throw new InvalidDataException("A selected branch differs from the saved model. Select the items again; no geometry was prepared.");
                // Every branch is verified, but only those in the set returned by
                // ValidateSelection become Model entries; the rest are checked and dropped.
                if(requestedBranches.Contains(branch))
                    resolved.Add(new FentaRel.Services.Clash.NwdModelScope.Model{Id=FentaRel.Services.Clash.NwdModelScope.ModelId(hash,branch.NativePath,branch.ModelGuid,false),
                        NativePath=branch.NativePath,Name=branch.Name??root.DisplayName,FileName=model.FileName});
            }
            return resolved;
        }

    }
}
