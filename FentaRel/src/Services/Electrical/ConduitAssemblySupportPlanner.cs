/*
 * Plans support stations for conduit banks from conduits already built in a Revit document, and
 * only reads the model. Plan checks each built section's conduit receipts against the live
 * elements. It groups the planned station intents by axis, lateral line, elevation, bank set and
 * tiers, and clusters each group's positions into regions. For each group it clips every bank's
 * straight conduits to those regions, intersects the banks' coverage with CommonSlices, spaces
 * stations with StationsForSlices, and records the conduit each station sits on in every bank. Any
 * failed check turns the whole plan into one unresolved entry.
 */
using System; using System.Collections.Generic; using System.Linq; using FentaRel.Services; using Newtonsoft.Json; using Newtonsoft.Json.Linq; using System.Globalization; using System.Security.Cryptography; using System.Text; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Electrical;
namespace FentaRel.Services.Electrical;
public sealed class ConduitAssemblySupportPlanner
{
    /// <summary>
    /// Only read through GetElement and validity checks; nothing here edits the model.
    /// </summary>
    readonly Document document;
    public ConduitAssemblySupportPlanner(Document document) { this.document=document??throw new ArgumentNullException(nameof(document));}
    /// <summary>
    /// Static convenience that builds a planner for one call, so the null-document check still
    /// applies.
    /// </summary>
    public static JObject Plan(Document document,JObject bankPlan,JArray builtSections,JObject policy=null)=>new ConduitAssemblySupportPlanner(document).Plan(bankPlan,builtSections,policy);
    /// <summary>
    /// Need is the single failure path: every rule violation throws InvalidOperationException,
    /// which Plan catches and reports as its message.
    /// </summary>
    static void Need(bool value,string message){if(!value) throw new InvalidOperationException(message);} static bool Finite(double value)=>!(double.IsNaN(value)||double.IsInfinity(value));
    /// <summary>
    /// Accepts only JSON Float or Integer tokens, so numeric strings and nulls are rejected rather
    /// than parsed.
    /// </summary>
    static double Num(JToken token){Need(token!=null&&(token.Type==JTokenType.Float||token.Type==JTokenType.Integer),"Numeric native support layout values are required.");var result=(double)token;Need(Finite(result),"A support layout value is nonfinite.");return result;}
    static XYZ Point(JToken token){Need(token is JObject,"Support points require x/y/z.");return new XYZ(Num(token["x"]),Num(token["y"]),Num(token["z"]));}
    /// <summary>
    /// Whitespace-only strings count as missing identity.
    /// </summary>
    static string Text(JToken token){Need(token!=null&&token.Type==JTokenType.String&&!string.IsNullOrWhiteSpace((string)token),"Explicit support/bank identity is required.");return (string)token;}
    /// <summary>
    /// N rounds to 7 decimals before formatting invariantly, so values that differ only past that
    /// point give the same signature text.
    /// </summary>
    static JObject Json(XYZ point)=>new JObject{["x"]=point.X,["y"]=point.Y,["z"]=point.Z}; static string N(double n)=>Math.Round(n,7).ToString("R",CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns the first 12 bytes of the SHA-256 digest as 24 lowercase hex characters.
    /// </summary>
    static string Hash(string value){using var sha=SHA256.Create();return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value)).Take(12).Select(b=>b.ToString("x2")));}
    /// <summary>
    /// Normalizes each pair so A&lt;=B, sorts, and merges pairs that overlap or sit within 1e-7;
    /// e.g. (3,1),(2,5),(7,8) becomes (1,5),(7,8). Pairs of length 1e-7 or less throw.
    /// </summary>
    static List<(double A,double B)> Union(IEnumerable<(double A,double B)> input){var ordered=input.Select(p=>(A:Math.Min(p.A,p.B),B:Math.Max(p.A,p.B))).OrderBy(p=>p.A).ThenBy(p=>p.B).ToList();Need(ordered.All(p=>Finite(p.A)&&Finite(p.B)&&p.B-p.A>0.0000001),"Every native straight interval must be finite and measurable.");var result=new List<(double A,double B)>();foreach(var p in ordered)if(result.Count==0||p.A>result[result.Count-1].B+0.0000001)result.Add(p);else{var r=result[result.Count-1];result[result.Count-1]=(r.A,Math.Max(r.B,p.B));}return result;}
    /// <summary>
    /// Returns the stretches where every bank has coverage; if any bank has no intervals the result
    /// is empty.
    /// </summary>
    public static JArray CommonSlices(JArray banks)
    {
        Need(banks!=null&&banks.Count>0&&banks.Count<=32,"Provide one to32 explicit bank interval inventories.");List<(double A,double B)> common=null;var keys=new HashSet<string>(StringComparer.Ordinal);
        // Each bank's own intervals are merged first, so overlapping pieces of one bank never
        // count twice.
        foreach(var token in banks){var bank=token as JObject;Need(bank!=null&&keys.Add(Text(bank["key"])),"Bank interval identities must be unique.");var arr=bank["intervals"] as JArray;Need(arr!=null&&arr.Count<=4096,"Bank intervals must be bounded explicit arrays.");var items=new List<(double A,double B)>();foreach(var interval in arr){var pair=interval as JArray;Need(pair!=null&&pair.Count==2,"Native interval requires two endpoints.");items.Add((Num(pair[0]),Num(pair[1])));}items=Union(items);
        // The first bank seeds the common set; each later bank keeps only pairwise overlaps longer
        // than 1e-7, so the set can only shrink.
        if(common==null)common=items;else{var intersections=new List<(double A,double B)>();foreach(var a in common)foreach(var b in items){double lo=Math.Max(a.A,b.A),hi=Math.Min(a.B,b.B);if(hi-lo>0.0000001)intersections.Add((lo,hi));}common=Union(intersections);}}
        return new JArray((common??new List<(double,double)>()).Select(p=>new JArray(p.A,p.B)));
    }
    public static JArray StationsForSlices(JArray slices,int rowCount,double maximumSpacingFt,double endOffsetFt)=>StationsForSlices(slices,rowCount,maximumSpacingFt,endOffsetFt,false);
    /// <summary>
    /// Slices shorter than about one foot are skipped and add no stations; the output is one flat
    /// list of along-axis values across all slices, capped at 256.
    /// </summary>
    public static JArray StationsForSlices(JArray slices,int rowCount,double maximumSpacingFt,double endOffsetFt,bool balancedManual)
    {
        Need(slices!=null&&rowCount>=1&&rowCount<=32&&Finite(maximumSpacingFt)&&maximumSpacingFt>0&&Finite(endOffsetFt)&&endOffsetFt>=0.5,"Explicit maximum spacing and at least six-inch end windows are required.");var stations=new JArray();foreach(var token in slices){var slice=token as JArray;Need(slice!=null&&slice.Count==2,"A straight slice requires two endpoints.");double start=Num(slice[0]),end=Num(slice[1]);Need(end>=start,"Common straight slice endpoints must be ordered.");if(end-start<0.999999)continue;IEnumerable<double> values;
            if(balancedManual)
            {
                // The end window is at least 0.5 but never more than half the slice, so short
                // slices still get a station.
                double edge=Math.Min(Math.Max(.5,endOffsetFt),(end-start)/2),lo=start+edge,hi=end-edge,interior=Math.Max(0,hi-lo),divisions=Math.Ceiling(interior/maximumSpacingFt);
                Need(Finite(interior)&&Finite(divisions)&&divisions+1+stations.Count<=256,"Balanced manual support station cap256 reached.");
                var exact=new List<double>();
                // Splits the interior into equal gaps no wider than the spacing; e.g. slice 0..10,
                // end 1, spacing 3 gives interior 8, 3 divisions and stations 1, 3.667, 6.333, 9.
                // A zero interior gives one station at lo.
                if(divisions==0)exact.Add(lo);else for(int i=0,segments=(int)divisions;i<=segments;i++)exact.Add(i==segments?hi:lo+interior*i/segments);
                values=exact;
            }
            else if(rowCount>=2)values=RouteSupportPlan.Stations(Enumerable.Repeat((start,end),rowCount),endOffsetFt,maximumSpacingFt);
            else{double edge=Math.Min(Math.Max(.5,endOffsetFt),(end-start)/2),lo=start+edge,hi=end-edge;var list=new List<double>();for(double x=lo;x<hi-.000001;x+=maximumSpacingFt){Need(list.Count<256,"Single-row support station cap256 reached.");list.Add(x);}if(list.Count==0||hi-list[list.Count-1]>.000001)list.Add(hi);values=list;}
            foreach(double value in values){Need(stations.Count<256,"Support station cap256 reached.");stations.Add(value);}}
        return stations;
    }
    public JObject Plan(JObject bankPlan,JArray builtSections,JObject policy=null)
    {
        // The result starts as failed; ok and complete are set only after every group succeeds.
        var stations=new JArray();var unresolved=new JArray();var result=new JObject{["ok"]=false,["complete"]=false,["supportStations"]=stations,["unresolved"]=unresolved,["basis"]="actual-native-straight-curve-common-overlap-after-fitting-trim",["mutations"]=false};
        try
        {
            // An explicit policy argument wins; the bank plan's supportPolicy is used only when
            // none is passed.
            Need(document.IsValidObject&&bankPlan!=null&&builtSections!=null&&builtSections.Count>0&&builtSections.Count<=64,"Fresh bank plan and bounded native section receipts are required.");policy??=bankPlan["supportPolicy"] as JObject;Need(policy!=null,"Exact original support spacing/end-window policy is required; it is never inferred.");
            double maximum=Num(policy["maximumSpacingFt"]),endOffset=Num(policy["endOffsetFt"]);Need(maximum>0&&endOffset>=0.5,"Native support planning requires positive spacing and end windows at least six inches.");
            var planned=bankPlan["supportStations"] as JArray;var banks=bankPlan["banks"] as JArray;Need(planned!=null&&planned.Count<=256&&planned.All(s=>s is JObject)&&builtSections.All(s=>s is JObject)&&banks!=null&&banks.Count>0&&banks.Count<=32,"Native support planning exceeds its pilot inventory.");
            // ToDictionary throws on a repeated key, and the count check rejects non-object bank
            // entries that OfType would drop.
            var bankByKey=banks.OfType<JObject>().ToDictionary(b=>Text(b["key"]),StringComparer.Ordinal);Need(bankByKey.Count==banks.Count,"Banks must be unique object records.");var members=new List<Member>();var used=new HashSet<long>();
            foreach(var section in builtSections.OfType<JObject>())
            {
                string bankKey=Text(section["bankKey"]);Need(bankByKey.ContainsKey(bankKey),"Native section refers to an unknown bank.");var native=section["native"] as JObject;JArray ids=native?["conduitIds"] as JArray,created=native?["createdElements"] as JArray;Need(ids!=null&&created!=null,"Native section physical ownership receipts are required.");
                // Each conduit ID may belong to only one section. Matching the live element's
                // UniqueId to the receipt rejects IDs that now point at another element, and the
                // measured outside diameter must equal the bank's within 1e-6.
                foreach(JToken idToken in ids){Need(idToken.Type==JTokenType.Integer,"Native conduit ID must be exact.");long id=(long)idToken;if(!used.Add(id))throw new InvalidOperationException("A native conduit appears in multiple section memberships.");Need(used.Count<=4096,"Native support member cap4096 reached.");var receipt=created.SingleOrDefault(r=>(long)r["id"]==id);var conduit=document.GetElement(new ElementId(id))as Conduit;Need(receipt!=null&&conduit!=null&&conduit.UniqueId==(string)receipt["uniqueId"],"An exact native conduit member disappeared or its ID was reused.");var curve=((conduit.Location as LocationCurve)?.Curve)as Line;Need(curve!=null,"Support member is not an actual straight editable conduit.");double od=conduit.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM)?.AsDouble()??double.NaN;Need(Finite(od)&&od>0&&Math.Abs(od-Num(bankByKey[bankKey]["outerDiameterFt"]))<.000001,"Actual native outside diameter differs from the bank plan.");members.Add(new Member{Bank=bankKey,Uid=conduit.UniqueId,Id=id,A=curve.GetEndPoint(0),B=curve.GetEndPoint(1),OD=od});}
            }
            var groups=new SortedDictionary<string,List<JObject>>(StringComparer.Ordinal);
            foreach(var stationIntent in planned.OfType<JObject>()){
                // Crossing Z with the horizontal unit axis gives the horizontal perpendicular;
                // e.g. along (1,0,0) gives lateral axis (0,1,0).
                var along=Point(stationIntent["along"]);Need(Math.Abs(along.Z)<.000001&&Math.Abs(along.GetLength()-1)<.000001,"Support intent axis must be horizontal and unit length.");var position=Point(stationIntent["position"]);var lateralAxis=XYZ.BasisZ.CrossProduct(along);
                string[] keysForIntent=((JArray)stationIntent["bankKeys"]).Values<string>().OrderBy(k=>k,StringComparer.Ordinal).ToArray();Need(keysForIntent.Length>0&&keysForIntent.Distinct().Count()==keysForIntent.Length&&keysForIntent.All(bankByKey.ContainsKey),"Support intent must identify exact unique bank members.");
                // Intents share a group only if axis, lateral coordinate, elevation, sorted bank
                // keys and tiers all match after rounding, so only their along-axis positions
                // differ.
                string signature=N(along.X)+","+N(along.Y)+"|"+N(position.DotProduct(lateralAxis))+"|"+N(position.Z)+"|"+string.Join(",",keysForIntent)+"|"+stationIntent["tiers"].ToString(Formatting.None);if(!groups.TryGetValue(signature,out var group)){group=new List<JObject>();groups.Add(signature,group);}group.Add(stationIntent);}
            // The first intent stands for the group because all members share its signature.
            foreach(var group in groups){var first=group.Value[0];var axis=Point(first["along"]);var lateralAxis=XYZ.BasisZ.CrossProduct(axis);var position=Point(first["position"]);double lat=position.DotProduct(lateralAxis);string[] bankKeys=((JArray)first["bankKeys"]).Values<string>().OrderBy(k=>k,StringComparer.Ordinal).ToArray();
                // Each intent claims a window of plus or minus the end offset; windows merge
                // unless the gap exceeds the spacing. E.g. origins 0, 4, 20 with end 1 and spacing
                // 5 give regions (-1,5) and (19,21).
                var origins=group.Value.Select(s=>Point(s["position"]).DotProduct(axis)).OrderBy(p=>p).ToList();var regions=new List<(double A,double B)>();double a=origins[0]-endOffset,b=origins[0]+endOffset;foreach(double origin in origins.Skip(1)){if(origin-endOffset>b+maximum+.000001){regions.Add((a,b));a=origin-endOffset;}b=origin+endOffset;}regions.Add((a,b));
                // A member counts for a bank only if it is level, parallel to the axis within
                // 1e-5, and lies on that bank's offset line; its extent is clipped to each region
                // separately, so one conduit can contribute several intervals.
                var slices=new JArray();var contributions=new Dictionary<string,List<Tuple<Member,double,double>>>(StringComparer.Ordinal);foreach(string bank in bankKeys){double lateral=lat+Num(bankByKey[bank]["lateralOffsetFt"]),vertical=position.Z+Num(bankByKey[bank]["verticalOffsetFt"]);var contributed=new List<Tuple<Member,double,double>>();foreach(var member in members.Where(m=>m.Bank==bank)){var direction=member.B-member.A;if(Math.Abs(direction.Z)>.00001||Math.Abs(direction.Normalize().DotProduct(axis))<.99999||Math.Abs(member.A.Z-vertical)>.00001||Math.Abs(member.A.DotProduct(lateralAxis)-lateral)>.00001||Math.Abs(member.B.DotProduct(lateralAxis)-lateral)>.00001)continue;double lo=Math.Min(member.A.DotProduct(axis),member.B.DotProduct(axis)),hi=Math.Max(member.A.DotProduct(axis),member.B.DotProduct(axis));foreach(var region in regions){double clippedLo=Math.Max(lo,region.A),clippedHi=Math.Min(hi,region.B);if(clippedHi-clippedLo>.0000001)contributed.Add(Tuple.Create(member,clippedLo,clippedHi));}}contributions.Add(bank,contributed);slices.Add(new JObject{["key"]=bank,["intervals"]=new JArray(contributed.Select(m=>new JArray(m.Item2,m.Item3)))});}
                // A group with no stations aborts the whole plan rather than being skipped.
                bool balancedManual=(string)bankPlan["manualMeasuredPlanning"]?["routingMode"]=="manual";var stationValues=StationsForSlices(CommonSlices(slices),bankKeys.Length,maximum,endOffset,balancedManual);if(stationValues.Count==0)throw new InvalidOperationException("Actual intended bank rows have no common straight slice with six-inch end clearances.");
                // Station keys hash the group signature and rounded station, so reruns give the
                // same keys. A station must fall strictly inside exactly one distinct conduit per
                // bank; grouping by UniqueId keeps one conduit's multiple clipped pieces from
                // counting as overlaps.
                foreach(JToken value in stationValues){Need(stations.Count<256,"Complete assembly support station cap256 reached.");double along=(double)value;XYZ point=axis*along+lateralAxis*lat+XYZ.BasisZ*position.Z;var station=(JObject)first.DeepClone();station["key"]="native-support-"+Hash(group.Key+"|"+N(along));station["position"]=Json(point);var actual=new JArray();foreach(string bank in bankKeys){var candidates=contributions[bank].Where(m=>along>m.Item2+.000001&&along<m.Item3-.000001).GroupBy(m=>m.Item1.Uid,StringComparer.Ordinal).Select(g=>g.First().Item1).ToList();Need(candidates.Count==1,"A station has zero or overlapping native members in one bank.");actual.Add(new JObject{["bankKey"]=bank,["conduitId"]=candidates[0].Id,["conduitUniqueId"]=candidates[0].Uid,["outerDiameterFt"]=candidates[0].OD});}station["actualMembers"]=actual;station["stationBasis"]="measured-native-common-straights-after-fitting-trim";stations.Add(station);}
            }
            // Any exception above reaches the catch, which clears all stations and leaves ok and
            // complete false.
            result["ok"]=true;result["complete"]=true;return result;
        }
        catch(Exception ex){stations.Clear();unresolved.Add(new JObject{["key"]="native-support-layout",["reason"]=ex.Message});return result;}
    }
    /// <summary>
    /// Snapshot of one verified conduit: owning bank, identity, straight endpoints and measured
    /// outside diameter.
    /// </summary>
    sealed class Member{internal string Bank,Uid;internal long Id;internal XYZ A,B;internal double OD;}
}
