/*
 * Ranks conduit installation tasks by how ready they are for coordinate routing and gives each a
 * unique execution priority. Score checks the snapshots and controls, then orders the tasks.
 * Single-level overhead banks come first, taken round-robin across panels with the smallest first,
 * and all other tasks follow. Each eligible task, up to the maxPreflightTasks budget, is checked
 * against its panel's native circuits, members, level bindings and corridors, then passed to
 * ConduitRackRoutePlanner.Plan. Every task is kept in the output with a proof row explaining its
 * rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace FentaRel.Services.Electrical
{
public static class ConduitProjectReadinessPriority
{
    /// <summary>
    /// Returns text only for JSON string tokens; numbers, nulls and missing tokens give null, so
    /// key comparisons never coerce other types.
    /// </summary>
    static string S(JToken t){ return t != null && t.Type == JTokenType.String ? (string)t : null; }
    /// <summary>
    /// Accepts only JSON integer or float tokens and yields NaN for anything else, including
    /// numeric strings, so a missing or mistyped control fails the Finite check.
    /// </summary>
    static double N(JToken t){ return t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) ? (double)t : double.NaN; }
    static bool Finite(double n){ return !double.IsNaN(n) && !double.IsInfinity(n); }
    /// <summary>
    /// Builds an occurrence key as the lowercase 64-character hex SHA-256 of the UTF-8 text circuit
    /// + "|" + member; task memberOccurrenceKeys are compared against these exactly, so changing
    /// the format stops existing task keys from matching.
    /// </summary>
    static string Occurrence(string circuit,string member){ using (var sha=System.Security.Cryptography.SHA256.Create()) return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(circuit+"|"+member)).Select(b=>b.ToString("x2",System.Globalization.CultureInfo.InvariantCulture))); }
    public static JObject Score(JArray tasks, JArray panels, JArray levelCorridors, JObject controls)
    {
        // The result starts as a failure with the cloned tasks attached, so an early return still
        // hands back every task unchanged, with the reason in unresolved.
        JArray marked=new JArray(); JArray rows=new JArray(); JArray errors=new JArray(); JObject result=new JObject{["ok"]=false,["tasks"]=marked,["readiness"]=rows,["unresolved"]=errors,["canApply"]=false,["scope"]="Coordinate topology readiness only. All task/circuit/member coverage retained; native entry, ports, headroom, structure, fitting and clearance verification remain mandatory."};
        // Deep clones mean the priority fields written later never touch the caller's array.
        if(tasks!=null) foreach(JToken t in tasks) marked.Add(t.DeepClone());
        double minOffset=N(controls?["minimumOffsetFt"]), maxOffset=N(controls?["maximumOffsetFt"]), clearance=N(controls?["clearanceFt"]), approach=N(controls?["maxApproachDistanceFt"]);
        // maxPreflightTasks must be a JSON integer; any other type leaves cap at 0, which the
        // range check rejects.
        int cap=controls!=null && controls["maxPreflightTasks"]?.Type==JTokenType.Integer ? (int)controls["maxPreflightTasks"] : 0;
        // Rejects the call unless every task is an object with a non-blank key that is unique
        // under ordinal comparison. It also needs at most 10000 tasks, 256 panels and 1024 level
        // corridors, and cap in 1..200. The four numbers must be finite, with minOffset ≤
        // maxOffset, clearance in 0..10 and approach in (0, 1000].
        if(tasks==null || tasks.Count>10000 || tasks.Any(t=>!(t is JObject)) || tasks.OfType<JObject>().Any(t=>string.IsNullOrWhiteSpace(S(t["key"]))) || tasks.OfType<JObject>().Select(t=>S(t["key"])).Distinct(StringComparer.Ordinal).Count()!=tasks.Count || panels==null || panels.Count>256 || panels.Any(p=>!(p is JObject)) || levelCorridors==null || levelCorridors.Count>1024 || levelCorridors.Any(l=>!(l is JObject)) || cap<1 || cap>200 || new[]{minOffset,maxOffset,clearance,approach}.Any(v=>!Finite(v)) || minOffset>maxOffset || clearance<0 || clearance>10 || approach<=0 || approach>1000) { errors.Add("Complete bounded task/panel/level snapshots and explicit maxPreflightTasks1..200, height, clearance and approach controls required."); return result; }
        // Ranks mean 0 coordinate-ready, 1 handoff needed, 2 checked but blocked, and 3 not
        // checked. requiredMemberCount starts as the task's occurrence count and becomes the
        // distinct member count only if a check gets that far.
        List<Row> all=marked.OfType<JObject>().Select(t=>new Row{Task=t,Rank=3,Proof=new JObject{["taskKey"]=t["key"].DeepClone(),["status"]="notchecked-preflight-budget",["fullCircuitKeys"]=t["circuitKeys"]?.DeepClone(),["requiredMemberCount"]=(t["memberOccurrenceKeys"] as JArray)?.Count??0,["reachableMemberCount"]=0,["preflightChecked"]=false,["diagnostics"]=new JArray()}}).ToList();
        int checkedCount=0;
        var overhead=all.Where(r=>(string)r.Task["kind"]=="level-bank" && (string)r.Task["installationMode"]=="overhead").ToList();
        // Overhead level-bank tasks are queued per panel in ordinal key order. Each queue is
        // sorted by occurrence count ascending, with tasks lacking that array last, then by task
        // key.
        List<List<Row>> panelQueues=overhead.GroupBy(r=>S(r.Task["panelKey"]),StringComparer.Ordinal).OrderBy(g=>g.Key,StringComparer.Ordinal).Select(g=>g.OrderBy(r=>(r.Task["memberOccurrenceKeys"] as JArray)?.Count??int.MaxValue).ThenBy(r=>S(r.Task["key"]),StringComparer.Ordinal).ToList()).ToList();
        // Round-robin interleave: if panel A holds a1, a2 and panel B holds b1, the order is a1,
        // b1, a2, so one busy panel cannot use up the budget first.
        var preferred=new List<Row>(); for(int round=0;round<(panelQueues.Count==0?0:panelQueues.Max(q=>q.Count));round++) foreach(var q in panelQueues) if(round<q.Count) preferred.Add(q[round]);
        // All other tasks follow, sorted by panel and then key.
        preferred.AddRange(all.Except(overhead).OrderBy(r=>S(r.Task["panelKey"]),StringComparer.Ordinal).ThenBy(r=>S(r.Task["key"]),StringComparer.Ordinal));
        foreach(Row r in preferred)
        {
            JObject t=r.Task; JArray d=(JArray)r.Proof["diagnostics"]; string kind=S(t["kind"]), mode=S(t["installationMode"]);
            // Handoffs are tested before mode, so an underground or overhead task that names
            // required handoffs still gets rank 1 and does not use the cap.
            if(kind=="multi-level-bank" || kind=="riser-handoff" || (t["requiredHandoffTaskKeys"] as JArray)?.Count>0){ r.Rank=1; r.Proof["status"]="handoff-needed-native-atomic-plan"; d.Add("Exact cross-floor handoffs need a native atomic bank plan; no proxy source point inferred."); continue; }
            if(mode=="underground"){ r.Proof["status"]="notchecked-needs-actual-underground-datum"; d.Add("Actual underground datum and transitions require native package planning."); continue; }
            if(kind!="level-bank" || mode!="overhead") { r.Proof["status"]="notchecked-unsupported-task-mode"; continue; }
            // After cap checks, further eligible tasks keep the budget status and rank 3. A task
            // counts toward the cap from this point even if a later check blocks it, and then
            // stays at rank 2.
            if(checkedCount>=cap) continue; checkedCount++; r.Proof["preflightChecked"]=true; r.Rank=2; r.Proof["status"]="known-coordinate-input-or-topology-blocker";
            Action<string> blocked=s=>d.Add(s);
            string panelKey=S(t["panelKey"]), levelKey=S(t["levelKey"]);
            // The panel wrapper is found through its network's selectedPanelKey; both it and the
            // level snapshot must match exactly once.
            var others=panels.OfType<JObject>().Where(w=>S(w["network"]?["selectedPanelKey"])==panelKey).ToList();
            var levels=levelCorridors.OfType<JObject>().Where(l=>S(l["levelKey"])==levelKey).ToList();
            if(others.Count!=1 || levels.Count!=1) { blocked("Exact native panel wrapper and level corridor snapshot must resolve uniquely: "+panelKey+" / "+levelKey); continue; }
            JObject pr=others[0]; JObject net=pr["network"] as JObject; JObject level=levels[0]; double elev=N(level["levelElevationFt"]), od=N(t["sizeBinding"]?["outerDiameterFt"]); JObject reader=level["corridorRead"] as JObject;
            // The network must state truncated as explicitly false, while the corridor reader is
            // rejected only when truncated is true; the pattern binds rc, the corridor list passed
            // to the planner.
            if(net==null || net["ok"]?.Value<bool>()!=true || net["truncated"]?.Value<bool>()!=false || string.IsNullOrWhiteSpace(S(net["fingerprint"])) || !(net["circuits"] is JArray) || !(net["members"] is JArray) || !(net["panels"] is JArray) || !Finite(elev) || !Finite(od) || od<=0 || string.IsNullOrWhiteSpace(S(level["hostLevelUniqueId"])) || reader==null || reader["ok"]?.Value<bool>()!=true || reader["truncated"]?.Value<bool>()==true || !(reader["corridors"] is JArray rc) || rc.Count==0) { blocked("Actual native network/level/OD or loaded corridor inventory is missing/incomplete."); continue; }
            // A task covers one to three distinct string circuit keys.
            JArray taskCircuits=t["circuitKeys"] as JArray; if(taskCircuits==null || taskCircuits.Count<1 || taskCircuits.Count>3 || taskCircuits.Any(k=>k.Type!=JTokenType.String) || taskCircuits.Values<string>().Distinct(StringComparer.Ordinal).Count()!=taskCircuits.Count) { blocked("Exact bounded task circuit inventory required."); continue; }
            var selectedKeys=new HashSet<string>(taskCircuits.Values<string>(),StringComparer.Ordinal);
            var nativeCircs=((JArray)net["circuits"]).OfType<JObject>().Where(c=>selectedKeys.Contains(S(c["key"]))).ToList();
            var panelRows=((JArray)net["panels"]).OfType<JObject>().Where(p=>S(p["key"])==panelKey).ToList();
            // Each selected key must match exactly one native circuit of type Circuit that is
            // read, fed from this panel and has a non-empty, all-string member list. The panel
            // must appear once among the network's panel rows.
            if(nativeCircs.Count!=selectedKeys.Count || nativeCircs.Select(c=>S(c["key"])).Distinct(StringComparer.Ordinal).Count()!=nativeCircs.Count || panelRows.Count!=1 || nativeCircs.Any(c=>S(c["circuitType"])!="Circuit" || S(c["membershipStatus"])!="read" || S(c["baseEquipmentKey"])!=panelKey || !(c["members"] is JArray cm) || cm.Count==0 || cm.Any(k=>k.Type!=JTokenType.String))) { blocked("All exact native assigned circuits and their full member inventories are required."); continue; }
            // Gives one occurrence per circuit–member pair, sorted ordinally; a member on two
            // selected circuits yields two keys.
            var requiredOcc=nativeCircs.SelectMany(c=>((JArray)c["members"]).Values<string>().Select(m=>Occurrence(S(c["key"]),m))).OrderBy(k=>k,StringComparer.Ordinal).ToList();
            JArray taskOcc=t["memberOccurrenceKeys"] as JArray; if(taskOcc==null || taskOcc.Any(k=>k.Type!=JTokenType.String) || taskOcc.Values<string>().Distinct(StringComparer.Ordinal).Count()!=taskOcc.Count || !taskOcc.Values<string>().OrderBy(k=>k,StringComparer.Ordinal).SequenceEqual(requiredOcc,StringComparer.Ordinal)) { blocked("Task occurrence coverage differs from complete actual native circuit membership."); continue; }
            // Example: member M on circuits C1 and C2 gives two occurrences but one member.
            var memberKeys=nativeCircs.SelectMany(c=>((JArray)c["members"]).Values<string>()).Distinct(StringComparer.Ordinal).OrderBy(k=>k,StringComparer.Ordinal).ToList(); r.Proof["requiredMemberCount"]=memberKeys.Count;
            var memberRows=((JArray)net["members"]).OfType<JObject>().Where(m=>memberKeys.Contains(S(m["key"]),StringComparer.Ordinal)).ToList();
            if(memberRows.Count!=memberKeys.Count || memberRows.Select(m=>S(m["key"])).Distinct(StringComparer.Ordinal).Count()!=memberRows.Count) { blocked("An actual circuit member is missing/duplicated; no target may be removed for ranking."); continue; }
            var bindings=pr["levelBindings"] as JArray ?? new JArray(); bool bindingsOk=true;
            // The panel and every member need exactly one binding whose sourceKey|levelUniqueId
            // equals levelKey; sourceKey S with levelUniqueId L matches "S|L". The loop continues
            // after a failure so that every unbound owner is reported.
            foreach(string owner in memberKeys.Concat(new[]{panelKey}))
            { var owned=bindings.OfType<JObject>().Where(b=>S(b["ownerKey"])==owner).ToList(); if(owned.Count!=1 || S(owned[0]["sourceKey"])+"|"+S(owned[0]["levelUniqueId"]) !=levelKey) { bindingsOk=false; blocked("Exact native same-level binding unavailable: "+owner); } }
            if(!bindingsOk) continue;
            var members=new JArray(); bool membershipOk=true;
            foreach(JObject member in memberRows)
            {
                // Each selected circuit that lists this member must also appear in the member's
                // own circuitKeys.
                JArray original=member["circuitKeys"] as JArray; if(original==null || original.Any(k=>k.Type!=JTokenType.String) || nativeCircs.Any(c=>((JArray)c["members"]).Values<string>().Contains(S(member["key"])) && !original.Values<string>().Contains(S(c["key"])))) { membershipOk=false; blocked("Native reciprocal member membership missing: "+S(member["key"])); continue; }
                // The planner copy keeps only this task's circuits, so the member's other circuits
                // are not routed here.
                JObject clean=(JObject)member.DeepClone(); clean["circuitKeys"]=new JArray(original.Values<string>().Where(selectedKeys.Contains)); members.Add(clean);
            }
            if(!membershipOk) continue;
            var circuits=new JArray(nativeCircs.Select(c=>{ JObject x=(JObject)c.DeepClone(); x["memberKeys"]=c["members"].DeepClone(); return x; }));
            // The Z band is relative to the level: elevation 10 with offsets 8 and 12 gives 18..22
            // ft. A single conduit of the task's outer diameter is planned, with
            // width-insufficient edges filtered out.
            JObject routeResult=ConduitRackRoutePlanner.Plan(new JObject{["sourceFingerprint"]=net["fingerprint"].DeepClone(),["panel"]=panelRows[0].DeepClone(),["circuits"]=circuits,["members"]=members,["corridors"]=rc.DeepClone(),["filterInsufficientWidthEdges"]=true,["levelElevationFt"]=elev,["minimumZFt"]=elev+minOffset,["maximumZFt"]=elev+maxOffset,["clearanceFt"]=clearance,["outerDiameterFt"]=od,["conduitCount"]=1,["maxApproachDistanceFt"]=approach});
            var reached=(routeResult["orderedPaths"] as JArray ?? new JArray()).OfType<JObject>().Select(p=>S(p["memberKey"])).ToList();
            r.Proof["reachableMemberCount"]=reached.Distinct(StringComparer.Ordinal).Count(); r.Proof["routeDiagnostics"]=routeResult["unresolved"]?.DeepClone(); r.Proof["excludedCorridors"]=routeResult["excludedCorridors"]?.DeepClone(); r.Proof["corridorReaderDiagnostics"]=reader["unresolved"]?.DeepClone();
            // Rank 0 needs an ok, complete plan with empty unresolved and every member reached
            // exactly once; otherwise the task stays at rank 2 with the planner diagnostics kept.
            if(routeResult["ok"]?.Value<bool>()==true && routeResult["complete"]?.Value<bool>()==true && (routeResult["unresolved"] as JArray)?.Count==0 && reached.Count==memberKeys.Count && reached.Distinct(StringComparer.Ordinal).Count()==memberKeys.Count && memberKeys.All(reached.Contains)) { r.Rank=0; r.Proof["status"]="coordinate-ready-native-verification-required"; }
            else blocked("Full actual circuit targets are not all reachable within the explicit approach/width-qualified graph.");
        }
        // Priorities count up from 0 by rank, then required member count, panel key and task key,
        // so among equally ready tasks the smaller ones come first.
        int order=0; foreach(Row r in all.OrderBy(r=>r.Rank).ThenBy(r=>(int)r.Proof["requiredMemberCount"]).ThenBy(r=>S(r.Task["panelKey"]),StringComparer.Ordinal).ThenBy(r=>S(r.Task["key"]),StringComparer.Ordinal)){ r.Task["executionPriority"]=order++; r.Task["readinessRank"]=r.Rank; r.Task["readinessStatus"]=r.Proof["status"].DeepClone(); r.Proof["readinessRank"]=r.Rank; r.Proof["executionPriority"]=r.Task["executionPriority"].DeepClone(); }
        // Both arrays share the priority order, so index i in tasks matches index i in readiness.
        result["tasks"]=new JArray(all.OrderBy(r=>(int)r.Task["executionPriority"]).Select(r=>r.Task));
        result["readiness"]=new JArray(all.OrderBy(r=>(int)r.Task["executionPriority"]).Select(r=>r.Proof));
        result["ok"]=true; result["taskCount"]=all.Count; result["checkedTaskCount"]=checkedCount; result["preflightTaskCap"]=cap;
        result["coordinateReadyTaskCount"]=all.Count(r=>r.Rank==0); result["notCheckedTaskCount"]=all.Count(r=>r.Rank==3); result["allTasksRetained"]=all.Count==tasks.Count;
        // Per-panel coverage compares overhead single-level tasks tested against those left
        // untested by the cap, alongside the ready and handoff counts.
        result["panelPreflightCoverage"]=new JArray(all.GroupBy(r=>S(r.Task["panelKey"]),StringComparer.Ordinal).OrderBy(g=>g.Key,StringComparer.Ordinal).Select(g=>new JObject{["panelKey"]=g.Key,["totalTaskCount"]=g.Count(),["overheadSingleLevelTaskCount"]=g.Count(r=>(string)r.Task["kind"]=="level-bank" && (string)r.Task["installationMode"]=="overhead"),["testedTaskCount"]=g.Count(r=>(bool?)r.Proof["preflightChecked"]==true),["untestedOverheadSingleLevelTaskCount"]=g.Count(r=>(string)r.Task["kind"]=="level-bank" && (string)r.Task["installationMode"]=="overhead" && (bool?)r.Proof["preflightChecked"]!=true),["coordinateReadyTaskCount"]=g.Count(r=>r.Rank==0),["handoffNeededTaskCount"]=g.Count(r=>r.Rank==1)}));
        return result;
    }
    /// <summary>
    /// Pairs a cloned task, which is the same object returned in the result, with its proof row and
    /// current rank.
    /// </summary>
    sealed class Row{ internal JObject Task; internal JObject Proof; internal int Rank; }
}
}
