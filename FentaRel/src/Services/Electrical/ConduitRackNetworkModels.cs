/*
 * Shared helpers that build "source|uniqueId" keys, turn Revit points into JSON objects, and hash
 * JSON payloads into stable fingerprints.
 */
using System; using System.Linq; using System.Security.Cryptography; using System.Text; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical {
public static class ConduitRackNetworkModels {
 public static string Key(string sourceKey,string uniqueId){return sourceKey+"|"+uniqueId;}
 /// <summary>
 /// Returns null when the point is missing or any of its coordinates is NaN or infinite.
 /// </summary>
 internal static JObject Point(Autodesk.Revit.DB.XYZ p){return p==null||!Finite(p.X)||!Finite(p.Y)||!Finite(p.Z)?null:new JObject{["x"]=p.X,["y"]=p.Y,["z"]=p.Z};}
 static bool Finite(double x){return !double.IsNaN(x)&&!double.IsInfinity(x);}
 /// <summary>
 /// The hash is SHA-256 of the compact canonical form, written as 64 lowercase hex characters.
 /// </summary>
 public static string Fingerprint(JToken value){using(var h=SHA256.Create())return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(Canonical(value).ToString(Formatting.None))).Select(b=>b.ToString("x2")));}
 static JToken Canonical(JToken value){
  // Properties are sorted ordinally and every "fingerprint" property is dropped at each depth, so
  // a stored fingerprint does not change its own hash. Array order is kept.
  if(value is JObject o)return new JObject(o.Properties().Where(p=>p.Name!="fingerprint").OrderBy(p=>p.Name,StringComparer.Ordinal).Select(p=>new JProperty(p.Name,Canonical(p.Value))));
  if(value is JArray a)return new JArray(a.Select(Canonical));
  return value.DeepClone();
 }
}}
