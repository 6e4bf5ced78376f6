/*
 * Plans pull boxes along 3D conduit polylines so that no section between pull points bends more
 * than 360 degrees in total. Plan checks the request's paths and drops consecutive near-duplicate
 * points from each one. It maps verified existing pull points onto the remaining anchors, then
 * walks each interior vertex adding up deflection angles. It closes a section at each verified
 * pull point, or just before a bend that would push the section over the limit. Each proposed box
 * gets a SHA-256 key built from route, group, earlier points and geometry, so equal inputs share
 * one box entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    public static class ConduitPullPlanner
    {
        /// <summary>
        /// Serves as the distance below which consecutive points count as the same, and as the bend
        /// in degrees below which an angle is rounded to zero.
        /// </summary>
        private const double Epsilon = 1e-8;
        private sealed class Point { internal double X, Y, Z; internal Point(double x,double y,double z){X=x;Y=y;Z=z;} }
        private static bool Finite(double x)=>!(double.IsNaN(x)||double.IsInfinity(x));
        /// <summary>
        /// Only JSON numeric tokens count; strings, booleans and missing values become NaN, which
        /// ReadPoint then rejects.
        /// </summary>
        private static double Number(JToken t){return t==null||(t.Type!=JTokenType.Float&&t.Type!=JTokenType.Integer)?double.NaN:(double)t;}
        /// <summary>
        /// Accepts a three-element array or an object with x, y and z. Any other shape, a
        /// non-finite value or a coordinate above 1e7 in magnitude yields null.
        /// </summary>
        private static Point ReadPoint(JToken t){var a=t as JArray;double x=Number(a!=null&&a.Count==3?a[0]:t is JObject?t["x"]:null),y=Number(a!=null&&a.Count==3?a[1]:t is JObject?t["y"]:null),z=Number(a!=null&&a.Count==3?a[2]:t is JObject?t["z"]:null);return !Finite(x)||!Finite(y)||!Finite(z)||Math.Abs(x)>1e7||Math.Abs(y)>1e7||Math.Abs(z)>1e7?null:new Point(x,y,z);}
        private static JObject Json(Point p)=>new JObject{["x"]=p.X,["y"]=p.Y,["z"]=p.Z};
        private static Point Sub(Point a,Point b)=>new Point(a.X-b.X,a.Y-b.Y,a.Z-b.Z);
        private static double Length(Point a)=>Math.Sqrt(a.X*a.X+a.Y*a.Y+a.Z*a.Z);
        private static double Distance(Point a,Point b)=>Length(Sub(a,b));
        /// <summary>
        /// There is no zero-length guard here; Plan only calls this on normalized neighbours, which
        /// are more than Epsilon apart.
        /// </summary>
        private static Point Direction(Point a,Point b){var d=Sub(b,a);double l=Length(d);return new Point(d.X/l,d.Y/l,d.Z/l);}
        /// <summary>
        /// The round-trip format with invariant culture gives the same text for equal doubles on
        /// any locale, so box hashes stay stable.
        /// </summary>
        private static string Signature(Point p)=>p.X.ToString("R",CultureInfo.InvariantCulture)+","+p.Y.ToString("R",CultureInfo.InvariantCulture)+","+p.Z.ToString("R",CultureInfo.InvariantCulture);
        private static string Hash(string value){using(var s=SHA256.Create())return string.Concat(s.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b=>b.ToString("x2")));}
        public static JObject Plan(JObject request)
        {
            var outputPaths=new JArray();var pullBoxes=new JArray();
            // The result shape is built up front, so early returns hand it back with only the
            // rejection in unresolved and no ok field.
            var unresolved=new JArray();var result=new JObject{["maxBendDegrees"]=360,["paths"]=outputPaths,["pullBoxes"]=pullBoxes,["unresolved"]=unresolved,["canApply"]=false,["verificationStatus"]="polyline-deflection-only-native-bends-and-fittings-pending",["placementStatus"]="proposal-not-placed",["existingPullPointIndexBasis"]="original-input-points-before-consecutive-duplicate-normalization",["sectionIndexNote"]="Indices identify normalized polyline anchors; explicit section start/end positions define inserted midpoint boundaries."};
            Action<string,string> reject=(key,msg)=>unresolved.Add(new JObject{["key"]=key,["reason"]=msg});
            var paths=request?["paths"] as JArray;
            if(paths==null||paths.Count==0||paths.Count>5000||paths.Any(p=>!(p is JObject))){reject("paths","Provide 1–5000 ordered path objects.");return result;}
            if(paths.Sum(p=>(long)((p["points"] as JArray)?.Count??0))>100000){reject("paths","Ordered path point total exceeds 100000.");return result;}
            // Keys are counted across all paths first so that every path sharing a key is
            // rejected, not only the later ones. Non-string keys count as empty.
            var counts=paths.GroupBy(p=>p["key"]?.Type==JTokenType.String?(string)p["key"]:"",StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.Count(),StringComparer.Ordinal);var boxes=new Dictionary<string,JObject>(StringComparer.Ordinal);
            // Ordinal key order makes the path output order, and the order of keys within a box's
            // pathKeys, independent of input order.
            foreach(var source in paths.OfType<JObject>().OrderBy(p=>p["key"]?.Type==JTokenType.String?(string)p["key"]:"",StringComparer.Ordinal))
            {
                var key=source["key"]?.Type==JTokenType.String?(string)source["key"]:"";if(string.IsNullOrWhiteSpace(key)||counts[key]!=1){reject(key??"path","Ordered path key must be nonempty and unique.");continue;}
                var input=source["points"] as JArray;if(input==null||input.Count<2||input.Count>2048){reject(key,"Each ordered path needs 2–2048 finite points.");continue;}
                var points=new List<Point>();var original=new Dictionary<int,int>();bool invalid=false;
                // The original map sends each input index to the anchor it collapsed into. For
                // example, inputs A, A, B give {0:0, 1:0, 2:1} and two points.
                for(int i=0;i<input.Count;i++){var p=ReadPoint(input[i]);if(p==null){invalid=true;break;}if(points.Count==0||Distance(points[points.Count-1],p)>Epsilon)points.Add(p);original[i]=points.Count-1;}
                if(invalid||points.Count<2){reject(key,"Path contains invalid coordinates or has no measurable straight leg.");continue;}
                // pointIndex refers to the input array before deduplication and is translated
                // through original. When two entries map to the same anchor, the first evidence
                // key wins. A bad entry is reported but does not abandon the path.
                var verified=new Dictionary<int,string>();foreach(var pp in (source["existingPullPoints"] as JArray)??new JArray()){var o=pp as JObject;var idx=Number(o?["pointIndex"]);var evidence=o!=null&&o["key"]?.Type==JTokenType.String?(string)o["key"]:null;if(o==null||o["verified"]?.Type!=JTokenType.Boolean||!(bool)o["verified"]||!Finite(idx)||idx!=Math.Floor(idx)||idx<0||idx>=input.Count||string.IsNullOrWhiteSpace(evidence)){reject(key,"Existing pull point was not explicitly verified at a valid original path index; no reset granted.");continue;}int normalized=original[(int)idx];if(!verified.ContainsKey(normalized))verified.Add(normalized,evidence);}                
                // run holds the degrees bent since the last boundary and total holds the degrees
                // for the whole path. start is the anchor index where the current section began.
                var sections=new JArray();var boxKeys=new JArray();double total=0;double run=0;int start=0;Point sectionStart=points[0];string startKind=verified.ContainsKey(0)?"verified-existing-pull-point":"path-start-endpoint-requires-review";
                // Appends the current section, then makes its end the next start and resets run,
                // so the sections chain without gaps.
                Action<Point,string,string,int> close=(end,kind,endKey,endIndex)=>{sections.Add(new JObject{["start"]=Json(sectionStart),["end"]=Json(end),["startKind"]=startKind,["endKind"]=kind,["endPullPointKey"]=endKey,["bendDegrees"]=run,["fromPointIndex"]=start,["throughPointIndex"]=endIndex});sectionStart=end;start=endIndex;startKind=kind;run=0;};
                // The bend is the angle between the incoming and outgoing unit directions, with
                // the dot product clamped against rounding. Straight gives 0, a right angle gives
                // 90 and a reversal gives 180; the angle always adds to total.
                for(int i=1;i<points.Count-1;i++){var v1=Direction(points[i-1],points[i]);var v2=Direction(points[i],points[i+1]);double dot=v1.X*v2.X+v1.Y*v2.Y+v1.Z*v2.Z;double angle=Math.Acos(Math.Max(-1,Math.Min(1,dot)))*180/Math.PI;if(angle<Epsilon)angle=0;total+=angle;
                    // The section ends at the vertex itself. The continue skips run+=angle, so
                    // this bend is counted in neither section's bendDegrees.
                    if(verified.ContainsKey(i)){close(points[i],"verified-existing-pull-point",verified[i],i);continue;}
                    // Exactly 360 is allowed. For example, five 90-degree bends reach 360 after
                    // four; the fifth would make 450, so a box goes at the midpoint of the leg
                    // entering that vertex. Route and group fall back to the path key when absent.
                    if(run+angle>360.00000001){var pos=new Point((points[i-1].X+points[i].X)/2,(points[i-1].Y+points[i].Y)/2,(points[i-1].Z+points[i].Z)/2);var route=source["upstreamRouteKey"]?.Type==JTokenType.String?(string)source["upstreamRouteKey"]:key;var group=source["pullGroupKey"]?.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string)source["pullGroupKey"])?(string)source["pullGroupKey"]:key;var hashSeed=route+"|"+group+"|"+string.Join(";",points.Take(i).Select(Signature))+"|"+Signature(pos)+"|"+Signature(v1)+"|"+Signature(v2);var boxKey="pull-"+Hash(hashSeed);
                        // The boxes map spans every path in this call, so an equal seed reuses the
                        // box and only adds this path's key.
                        if(!boxes.TryGetValue(boxKey,out var box))  
                        {  
                            box=new JObject{["key"]=boxKey,["position"]=Json(pos),["incomingDirection"]=Json(v1),["outgoingDirection"]=Json(v2),["upstreamRouteKey"]=route,["pullGroupKey"]=group,["segregationStatus"]="requires-circuit-segregation-review",["reason"]="next-bend-would-exceed-360-degrees",["placementStatus"]="requires-native-fit-access-and-sizing",["placed"]=false,["pathKeys"]=new JArray()};
                            boxes.Add(boxKey,box);pullBoxes.Add(box);
                        }
                        ((JArray)box["pathKeys"]).Add(key);boxKeys.Add(boxKey);close(pos,"proposed-pull-box",boxKey,i-1);
                    }
                    // After a box, close has already reset run, so this bend opens the new
                    // section.
                    run+=angle;
                }
                // The last section ends at the final anchor, and is marked verified only if a pull
                // point mapped to that anchor.
                close(points[points.Count-1],verified.ContainsKey(points.Count-1)?"verified-existing-pull-point":"destination-endpoint-requires-review",verified.ContainsKey(points.Count-1)?verified[points.Count-1]:null,points.Count-1);
                outputPaths.Add(new JObject{["key"]=key,["memberKey"]=source["memberKey"]?.DeepClone(),["sourceFingerprint"]=source["sourceFingerprint"]?.DeepClone(),["pullGroupKey"]=source["pullGroupKey"]?.DeepClone(),["circuitKeys"]=source["circuitKeys"]?.DeepClone()??new JArray(),["normalizedPoints"]=new JArray(points.Select(Json)),["totalBendDegrees"]=total,["sections"]=sections,["pullBoxKeys"]=boxKeys,["canApply"]=false});
            }
            // ok is true if at least one path was planned; rejected paths are still listed in
            // unresolved.
            result["ok"]=((JArray)result["paths"]).Count>0;return result;
        }
    }
}
