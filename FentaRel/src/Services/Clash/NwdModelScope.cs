/*
 * Checks a user's branch selection and a chosen set of models against the source file's identity,
 * and builds stable SHA-256 keys for models, items and whole selections. ValidateSelection
 * verifies the file identity and each branch, then reduces the branches to their outermost roots.
 * Select matches wanted model IDs against a catalog whose hash must equal the expected file hash.
 * Suggest pre-ticks models by trade words in their names. Every failed check throws
 * InvalidDataException with a user-facing message instead of returning a partial result.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Clash{public static class NwdModelScope{public const int MaxModels=256;
public static List<Branch> ValidateSelection(Selection selection){Guid g;Guid inst;
// The identity needs a hash in IsHash form, a non-empty version GUID, a parseable source GUID and
// one of the two accepted year values.
if(selection==null||!IsHash(selection.SourceSha256)||!Guid.TryParse(selection.SourceFileVersion,out g)||g==Guid.Empty||!Guid.TryParse(selection.SourceGuid,out inst)||(selection.NavisYear!=2025&&selection.NavisYear!=2026))throw new InvalidDataException("The Navisworks selection needs a fresh file and version check. Choose the items in Navisworks again.");
// Even with a valid identity, geometry that differs from the saved file is refused; the caller's
// reason is shown when present.
if(!selection.CanReadSavedGeometry)throw new InvalidDataException(string.IsNullOrWhiteSpace(selection.UnavailableReason)?"The open model has geometry changes that are not in the saved file. Its live clashes can still be read, but the saved geometry cannot be prepared from this selection.":selection.UnavailableReason);
if(selection.Branches==null||selection.Branches.Count==0||selection.Branches.Count>MaxModels)throw new InvalidDataException("Select between 1 and 256 branches in the Navisworks Selection Tree first.");
// Each branch needs 1 to 64 non-negative path indices lying under its own model path, plus
// parseable model and instance GUIDs; the out variable only receives parse results.
foreach(var r in selection.Branches)if(r==null||r.NativePath==null||r.NativePath.Length==0||r.NativePath.Length>64||r.NativePath.Any(n=>n<0)||r.ModelPath==null||r.ModelPath.Length==0||!IsInside(r.NativePath,r.ModelPath)||!Guid.TryParse(r.ModelGuid,out inst)||!Guid.TryParse(r.InstanceGuid,out inst))throw new InvalidDataException("A selected branch has no exact model identity. Choose a model or branch in the Navisworks Selection Tree again.");
var roots=new List<Branch>();
// Sorting by depth puts ancestors first, so a branch is kept only if no kept path equals or
// contains it. For example, [0,2,5], [0,2] and [1] yield roots [0,2] and [1]. A repeated path is
// tolerated only when its model path, model GUID and instance GUID agree.
foreach(var root in selection.Branches.OrderBy(r=>r.NativePath.Length)){var prior=roots.FirstOrDefault(x=>x.NativePath.SequenceEqual(root.NativePath));if(prior!=null&&(!prior.ModelPath.SequenceEqual(root.ModelPath)||Guid.Parse(prior.ModelGuid)!=Guid.Parse(root.ModelGuid)||Instance(prior)!=Instance(root)))throw new InvalidDataException("The same selected branch has conflicting identities. Choose the items in Navisworks again.");if(!roots.Any(prior=>IsInside(root.NativePath,prior.NativePath)))roots.Add(root);}
return roots;}

static Guid Instance(Branch branch)=>Guid.Parse(branch.InstanceGuid);
/// <summary>
/// Only 64 lowercase hex characters pass, the form Hash and HashFile produce.
/// </summary>
public static bool IsHash(string? text)=>text!=null&&text.Length==64&&text.All(c=>(c>='0'&&c<='9')||(c>='a'&&c<='f'));
public static string Hash(string text){using var sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();}
/// <summary>
/// FileShare.Read lets other readers open the file but refuses writers while it is hashed.
/// </summary>
public static string HashFile(string path){using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);using var sha=SHA256.Create();return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
/// <summary>
/// Indices are joined with dots, so [0,3] hashes as "0.3"; a document root must pass an empty path,
/// and any other model 1 to 64 indices.
/// </summary>
public static string ModelId(string sourceHash,int[] path,string modelGuid,bool isDocumentRoot=false)=>IsHash(sourceHash)&&ValidExactPath(path,64,isDocumentRoot)?Hash("FentaRel-model-scope-1|"+sourceHash+"|"+string.Join(".",path)+"|"+modelGuid):throw new InvalidDataException("A model has no exact location in this file.");
/// <summary>
/// Same path rules as ModelId but up to 1024 levels; only the path part is hashed.
/// </summary>
public static string ItemKey(string sourceHash,int[] path,bool isDocumentRoot=false)=>IsHash(sourceHash)&&ValidExactPath(path,1024,isDocumentRoot)?"n:"+sourceHash+":p:"+Hash(string.Join(".",path)):throw new InvalidDataException("A selected item has no exact location in this file.");
static bool ValidExactPath(int[]? path,int maxDepth,bool isDocumentRoot)=>path!=null&&path.Length<=maxDepth&&!path.Any(i=>i<0)&&(isDocumentRoot?path.Length==0:path.Length>0);

/// <summary>
/// Matches whole tokens of the upper-cased name plus file name without extension. The first
/// matching test wins, so a name with tokens A and STEEL stays unchecked as architecture. "MEPS" or
/// "ARCHIVE" match nothing and fall to the unclear case.
/// </summary>
public static void Suggest(Model model){
 var name=(model.Name+" "+System.IO.Path.GetFileNameWithoutExtension(model.FileName??"")).ToUpperInvariant();
 var tokens=new HashSet<string>(System.Text.RegularExpressions.Regex.Split(name,"[^A-Z0-9]+"),StringComparer.Ordinal);
 if(Has("ARCH","ARCHITECT","ARCHITECTURE","ARCHITECTURAL","AR","A")){model.Suggested=false;model.Reason="Architecture name; left unchecked.";return;}
 if(Has("STRUCT","STRUCTURE","STRUCTURAL","STR","STRU","STEEL","S")){model.Suggested=true;model.Reason="Structure name; suggested. Confirm this is the model you need.";return;}
 if(Has("MEP","MECH","MECHANICAL","HVAC","DUCT","DUCTWORK","PIPE","PIPING","PLUMB","PLUMBING","ELEC","ELECTRICAL","SPRINKLER","SPRINKLERS","FIRE","FP","HV","MP","M","P","E")){model.Suggested=true;model.Reason="MEP name; suggested. Confirm this is another trade you need.";return;}
 model.Suggested=false;model.Reason="Trade is unclear from the name; choose it only if you need it.";
 bool Has(params string[] names)=>names.Any(tokens.Contains);}
public static List<Model> Select(Catalog catalog,string expectedHash,IEnumerable<string> wanted){if(catalog==null||!IsHash(expectedHash)||catalog.SourceSha256!=expectedHash)throw new InvalidDataException("The Navisworks file changed. Read the model list again before preparing geometry.");
 // A document-root model is allowed only as the sole entry; IDs must be distinct.
 if(catalog.Models==null||catalog.Models.Count==0||catalog.Models.Count>MaxModels||catalog.Models.Any(m=>m==null||!IsHash(m.Id)||!ValidExactPath(m.NativePath,64,m.IsDocumentRoot))||catalog.Models.Select(m=>m.Id).Distinct().Count()!=catalog.Models.Count||(catalog.Models.Any(m=>m.IsDocumentRoot)&&catalog.Models.Count!=1))throw new InvalidDataException("The model list is incomplete. Nothing was prepared.");
 var ids=wanted?.ToArray();if(ids==null||ids.Length==0||ids.Length>MaxModels||ids.Any(id=>!IsHash(id))||ids.Distinct().Count()!=ids.Length)throw new InvalidDataException("Choose at least one model, up to 256 models. Nothing is selected automatically.");
 // Results follow the order of the wanted IDs, and an unknown ID aborts the whole selection.
 var result=ids.Select(id=>catalog.Models.SingleOrDefault(m=>m.Id==id)??throw new InvalidDataException("A selected model no longer matches this file. Read the model list again.")).ToList();
 // Any pair where one path is a prefix of the other is refused, including identical paths.
 if(result.Any(a=>result.Any(b=>!ReferenceEquals(a,b)&&IsInside(a.NativePath,b.NativePath))))throw new InvalidDataException("The selection includes a model and its parent. Choose one level only.");
 return result;}
/// <summary>
/// True when the item path starts with every index of the root path, so equal paths count as
/// inside; an empty root contains nothing.
/// </summary>
public static bool IsInside(int[]? itemPath,int[]? rootPath){if(itemPath==null||rootPath==null||rootPath.Length==0||itemPath.Length<rootPath.Length)return false;for(int i=0;i<rootPath.Length;i++)if(itemPath[i]!=rootPath[i])return false;return true;}
/// <summary>
/// Ordinal sorting makes the key independent of arrival order: {b,a} and {a,b} both hash
/// source|a|b. Duplicates are refused rather than collapsed.
/// </summary>
public static string SelectionKey(string sourceHash,IEnumerable<string> ids){if(!IsHash(sourceHash))throw new InvalidDataException("The source file was not identified.");var value=ids?.OrderBy(s=>s,StringComparer.Ordinal).ToArray();if(value==null||value.Length==0||value.Length>MaxModels||value.Any(s=>!IsHash(s))||value.Distinct().Count()!=value.Length)throw new InvalidDataException("Choose the models to prepare first.");return Hash(sourceHash+"|"+string.Join("|",value));} 
public sealed class Catalog{public string? SourcePath{get;set;}public string? SourceSha256{get;set;}public List<Model> Models{get;set;}=new();}
public sealed class Model{public string? Id{get;set;}public string? Name{get;set;}public string? FileName{get;set;}public int[]? NativePath{get;set;}public bool IsDocumentRoot{get;set;}public bool Suggested{get;set;}public string? Reason{get;set;}}
public sealed class Selection{public string? SourcePath{get;set;}public string? SourceSha256{get;set;}public string? SourceFileVersion{get;set;}public string? SourceGuid{get;set;}public bool CanReadSavedGeometry{get;set;}public string? UnavailableReason{get;set;}public int NavisYear{get;set;}public List<Branch> Branches{get;set;}=new();}
public sealed class Branch{public int[]? NativePath{get;set;}public string? InstanceGuid{get;set;}public string? ModelGuid{get;set;}public int[]? ModelPath{get;set;}public string? Name{get;set;}public string? SourceFileName{get;set;}}
}}
