/*
 * Checks that an NWC geometry export is still consistent with its source: the source file's
 * SHA-256 must match the recorded fingerprint, the unit scale must match a known feet-per-unit
 * factor, and vertex coordinates must be finite and small enough. Each check throws on failure and
 * returns nothing on success.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
namespace FentaRel.Services.Hangers {
 internal static class TrapezeNwcSourceValidation {
  /// <summary>
  /// Produces a lowercase hex SHA-256 of the file contents, opened read-only while allowing other
  /// readers.
  /// </summary>
  internal static string HashFile(string path){using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))using(var sha=SHA256.Create())return string.Concat(sha.ComputeHash(stream).Select(b=>b.ToString("x2")));}
  internal static void RequireSourceHash(string path,string expected){
   // The fingerprint must be exactly 64 hex characters; case is ignored when comparing.
   if(string.IsNullOrWhiteSpace(expected) || expected.Length!=64 || expected.Any(c=>!Uri.IsHexDigit(c))) throw new InvalidDataException("The NWC export has no valid source fingerprint; export it again.");
   if(!File.Exists(path)) throw new FileNotFoundException("The source NWC/NWD is missing; its freshness cannot be verified.",path);
   if(!string.Equals(HashFile(path),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The NWC/NWD changed after its geometry export. Re-export it before reviewing supports.");
  }
  internal static void RequireUnits(string units,double scale){
   // Unit names are matched case-sensitively.
   var feetPerUnit=new System.Collections.Generic.Dictionary<string,double>(StringComparer.Ordinal){["Feet"]=1,["Inches"]=1/12.0,["Yards"]=3,["Miles"]=5280,["Meters"]=1/0.3048,["Centimeters"]=0.01/0.3048,["Millimeters"]=0.001/0.3048,["Kilometers"]=1000/0.3048,["Micrometers"]=0.000001/0.3048,["Mils"]=0.001/12,["Microinches"]=0.000001/12};
   // Scale must match within a relative 1e-9. For Inches, 0.0833 differs from 1/12 by about
   // 3.3e-5, far above 8.3e-11, so it throws.
   if(units==null || !feetPerUnit.TryGetValue(units,out double expected) || !TrapezeNwcGeometry.Finite(scale) || Math.Abs(scale-expected)>expected*0.000000001) throw new InvalidDataException("The NWC export has unknown or inconsistent units. Export it with recognized units before reviewing supports.");
  }
  /// <summary>
  /// A null array, or any NaN, infinite or 16384-or-larger coordinate, rejects the whole export.
  /// </summary>
  internal static void RequirePrecision(float[] vertices){if(vertices==null || vertices.Any(v=>float.IsNaN(v)||float.IsInfinity(v)||Math.Abs(v)>=16384f)) throw new InvalidDataException("NWC coordinates exceed the precision supported by this export. Export in project-internal coordinates near the origin.");}
 }
}
