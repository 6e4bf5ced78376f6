/*
 * Tracks a batch run as a JSON ledger. Create (or Resume) builds state from a prepared plan with
 * every task pending, then callers alternate Next, which marks one runnable task running, and
 * Record, which stores that task's outcome. Pause and RequestCancel set flags, and Status
 * summarises the state without changing it. Next, Record, Pause and RequestCancel each deep-clone
 * their input and return the changed copy, so callers must keep the returned state for the next
 * call. Tasks are matched by an ordinal "key", and requiredHandoffTaskKeys gates when a task may
 * be scheduled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.Electrical
{
    /// <summary>Pure bounded recovery authority for the exact current-model batch plan.</summary>
    public static class ConduitProjectRunLedger
    {
        /// <summary>
        /// Yields a value only for string-typed tokens; numbers, JSON nulls and missing keys give
        /// null, so state comparisons against literals are false for them.
        /// </summary>
        private static string S(JToken t) { return t == null || t.Type != JTokenType.String ? null : (string)t; }
        /// <summary>
        /// Rejecting a null state here makes every method that starts from Clone reject null input.
        /// </summary>
        private static JObject Clone(JObject state)
        {
            return (JObject)(state ?? throw new ArgumentNullException(nameof(state))).DeepClone();
        }
        /// <summary>
        /// Throws if "tasks" is missing or not an array, and silently skips non-object entries; the
        /// list holds the live task objects, so edits through it change the state.
        /// </summary>
        private static List<JObject> Tasks(JObject state)
        {
            return ((JArray)state["tasks"]).OfType<JObject>().ToList();
        }

        /// <summary>
        /// True only when both arrays hold strings alone, neither has duplicates, and they hold the
        /// same set regardless of order. For example, ["b","a"] matches ["a","b"], ["a","a"] never
        /// matches, two empty arrays match, and a missing token gives false.
        /// </summary>
        private static bool Exact(JToken a, JToken b)
        {
            if (a is JArray expected && b is JArray actual && !expected.Any(t => t.Type != JTokenType.String) && !actual.Any(t => t.Type != JTokenType.String))
            {
                string[] e = expected.Values<string>().OrderBy(k => k, StringComparer.Ordinal).ToArray();
                string[] f = actual.Values<string>().OrderBy(k => k, StringComparer.Ordinal).ToArray();
                return e.Distinct(StringComparer.Ordinal).Count() == e.Length && f.Distinct(StringComparer.Ordinal).Count() == f.Length && e.SequenceEqual(f, StringComparer.Ordinal);
            }
            return false;
        }


        /// <summary>Creates pending state from an exact prepared plan.</summary>
        public static JObject Create(JObject plan)
        {
            // completeInventory is optional and defaults to false, which later keeps Status from
            // ever reporting execution complete.
            if (plan == null || string.IsNullOrWhiteSpace(S(plan["inputFingerprint"])) ||
                !(plan["tasks"] is JArray) || !(plan["coverage"] is JArray) || !(plan["blockers"] is JArray))
                throw new ArgumentException("Complete batch plan with fingerprint, tasks, coverage and blockers required.");
            var state = new JObject {
                ["inputFingerprint"] = plan["inputFingerprint"].DeepClone(),
                ["tasks"] = plan["tasks"].DeepClone(),
                ["coverage"] = plan["coverage"].DeepClone(),
                ["plannedBlockers"] = plan["blockers"].DeepClone(),
                ["events"] = new JArray(), ["cancelRequested"] = false, ["paused"] = false,
                ["pauseReason"] = null,
                ["completeInventory"] = (bool?)plan["completeInventory"] ?? false,
                ["canApply"] = false
            };
            var tasks=Tasks(state);
            // Keys must be non-blank and unique under ordinal comparison, which lets Record locate
            // a task with SingleOrDefault.
            if(tasks.Any(t=>string.IsNullOrWhiteSpace(S(t["key"])))||tasks.Select(t=>S(t["key"])).Distinct(StringComparer.Ordinal).Count()!=tasks.Count)
                throw new ArgumentException("Unique task identities required.");
            foreach(var t in tasks)
            {
                // The bound keeps the later int cast in Next in range.
                if(t["executionPriority"]!=null&&(t["executionPriority"].Type!=JTokenType.Integer||(long)t["executionPriority"]<0||(long)t["executionPriority"]>1000000))
                    throw new ArgumentException("Optional executionPriority must be a bounded nonnegative integer <=1000000.");
                // Any state or outcome present in the plan is overwritten, so a new ledger always
                // starts with all tasks unrun.
                t["state"]="pending";t["outcome"]=null;
            }
            return state;
        }
        /// <summary>
        /// A task is runnable only when every listed key names a task already in native-verified
        /// state. A missing list means no prerequisites, and a key naming no task keeps it
        /// unrunnable forever.
        /// </summary>
        private static bool Dependencies(JObject task, List<JObject> tasks)
        {
            foreach (var key in ((task["requiredHandoffTaskKeys"] as JArray) ?? new JArray()).Values<string>())
                if (!tasks.Any(t => S(t["key"])==key && S(t["state"])=="native-verified"))
                    return false;
            return true;
        }

        /// <summary>Deterministic bounded scheduler: riser handoffs first, then ascending priority, then stable identity.</summary>
        public static JObject Next(JObject input)
        {
            var s=Clone(input);var tasks=Tasks(s);
            string reason=null;JObject next=null;
            // The checks run in priority order: a paused ledger schedules nothing, only one task
            // may run at a time, and a cancel request turns every pending task into cancelled
            // instead of starting one.
            if((bool?)s["paused"]??false)reason="paused-needs-fresh-plan";
            else if(tasks.Any(t=>S(t["state"])=="running"))reason="current-native-package-running";
            else if((bool?)s["cancelRequested"]??false){foreach(var t in tasks.Where(t=>S(t["state"])=="pending"))t["state"]="cancelled";reason="cancelled-before-next-package";}
            else
            {
                // Riser handoffs sort before all other kinds, then lower priority (missing counts
                // as 0), then key. A riser handoff with priority 5 therefore runs before another
                // kind with priority 0.
                next=tasks.Where(t=>S(t["state"])=="pending"&&Dependencies(t,tasks))
                    .OrderBy(t=>S(t["kind"])=="riser-handoff"?0:1)
                    .ThenBy(t=>(int?)t["executionPriority"]??0).ThenBy(t=>S(t["key"]),StringComparer.Ordinal).FirstOrDefault();
                // Separates pending work held back by unmet handoffs from having nothing left to
                // run.
                if(next==null)reason=tasks.Any(t=>S(t["state"])=="pending")?"required-native-handoff-blocked-or-pending":"no-pending-packages";
                else next["state"]="running";
            }
            // The returned task is a copy; the state copy is the one that records it as running.
            return new JObject{["state"]=s,["task"]=next?.DeepClone(),["reason"]=reason};
        }

        /// <summary>Records a receipt only while its source state fingerprint still matches; otherwise pauses.</summary>
        public static JObject Record(JObject input,string taskKey,JObject outcome)
        {
            var s=Clone(input);JObject task=Tasks(s).SingleOrDefault(t=>S(t["key"])==taskKey);
            // A null taskKey also lands here because no task key can equal it.
            if(task==null)throw new ArgumentException("Foreign task identity.");
            // A stale or missing receipt does not throw; it pauses the ledger, which blocks any
            // running task, and logs an event. After 10000 events only the eventsCapped flag is
            // set.
            if(outcome==null||S(outcome["inputFingerprint"])!=S(s["inputFingerprint"]))
            {
                s=Pause(s,"source-fingerprint-mismatch-needs-fresh-plan");
                JArray events=(JArray)s["events"];
                if(events.Count<10000)events.Add(new JObject{["taskKey"]=taskKey,["reason"]=s["pauseReason"].DeepClone()});
                else s["eventsCapped"]=true;
                return s;
            }
            string status=S(outcome["status"]);
            if(status!="native-verified"&&status!="coordination-review"&&status!="blocked"&&status!="cancelled")throw new ArgumentException("Unsupported task outcome.");
            // Each task takes one outcome. A task blocked by Pause already holds an outcome
            // object, so a later receipt for it throws.
            if(task["outcome"] is JObject)throw new ArgumentException("Duplicate task outcome; resume from a fresh plan for retry.");
            // A verified receipt needs an id and exactly the task's circuit and member occurrence
            // key sets.
            if(status=="native-verified"&&(string.IsNullOrWhiteSpace(S(outcome["verificationReceiptId"]))||!Exact(outcome["circuitKeys"],task["circuitKeys"])||!Exact(outcome["memberOccurrenceKeys"],task["memberOccurrenceKeys"])))
                throw new ArgumentException("Native receipt must exactly cover the task's circuits/member occurrences.");
            if(status=="coordination-review"&&string.IsNullOrWhiteSpace(S(outcome["reviewReceiptId"])))
                throw new ArgumentException("Review-only receipt identity required.");
            // The prior state is not checked, so a pending task can be recorded directly, which
            // Resume relies on.
            task["state"]=status;task["outcome"]=outcome.DeepClone();
            return s;
        }
        public static JObject Pause(JObject input, string reason)
        {
            // Reasons must be non-blank and at most 2048 characters.
            if (string.IsNullOrWhiteSpace(reason)||reason.Length>2048) throw new ArgumentException("Bounded explicit pause reason required.");
            var s=Clone(input);s["paused"]=true;s["pauseReason"]=reason;
            // Only running tasks change; they become blocked with an outcome carrying the reason
            // and current fingerprint. No method here clears paused, so recovery goes through
            // Create or Resume.
            foreach(var t in Tasks(s).Where(t=>S(t["state"])=="running")){t["state"]="blocked";t["outcome"]=new JObject{["status"]="blocked",["reason"]=reason,["inputFingerprint"]=s["inputFingerprint"].DeepClone()};}
            return s;
        }
        /// <summary>
        /// Pending tasks are cancelled only at the next Next call; a running task is left to
        /// finish.
        /// </summary>
        public static JObject RequestCancel(JObject input) { var s=Clone(input);s["cancelRequested"]=true;return s; }

        /// <summary>Conservatively applies server-read task receipts; document edits still need a fresh batch plan.</summary>
        public static JObject Resume(JObject plan, JArray serverReceipts)
        {
            // Replays receipts in order onto fresh state. A mismatched fingerprint pauses, while a
            // second receipt for one task or a non-object entry throws.
            var s = Create(plan);
            foreach (var r in serverReceipts ?? new JArray())
            {
                var o = r as JObject ?? throw new ArgumentException("Server receipt object required.");
                s = Record(s, S(o["taskKey"]), o);
            }
            return s;
        }

        public static JObject Status(JObject input)
        {
            var s = Clone(input);var tasks=Tasks(s);
            var counts = new JObject();
            foreach (var name in new[] { "pending", "running", "native-verified", "coordination-review", "blocked", "cancelled" })
                counts[name] = tasks.Count(t => S(t["state"]) == name);
            var coverage = new JArray(); int verified = 0;
            foreach (var c in ((JArray)s["coverage"]).OfType<JObject>()) {
                var row=(JObject)c.DeepClone();var keys=((c["taskKeys"] as JArray)??new JArray()).Values<string>().ToList();
                var linked=tasks.Where(t=>keys.Contains(S(t["key"]),StringComparer.Ordinal)).ToList();
                // Rows with no task keys are planned blockers. A key naming no task prevents the
                // all-verified result. Example: keys ["a","b"] with a verified and b under review
                // gives "coordination-review-not-cleared".
                string cov=keys.Count>0&&linked.Count==keys.Count&&linked.All(t=>S(t["state"])=="native-verified"&&Dependencies(t,tasks))?"all-native-tasks-verified":keys.Count==0?"planned-blocker":linked.Any(t=>S(t["state"])=="coordination-review")?"coordination-review-not-cleared":linked.Any(t=>S(t["state"])=="blocked"||!Dependencies(t,tasks))?"blocked-or-required-handoff-pending":"pending-native-work";
                row["coverageStatus"]=cov;if(cov=="all-native-tasks-verified")verified++;coverage.Add(row);
            }
            // Requires a complete inventory, no planned blockers, no pause, and every coverage row
            // and every task natively verified with handoffs met.
            bool execution=(bool?)s["completeInventory"]==true && ((JArray)s["plannedBlockers"]).Count==0 && !((bool?)s["paused"]??false) && coverage.Count>0 && verified==coverage.Count && tasks.Count>0 && tasks.All(t=>S(t["state"])=="native-verified"&&Dependencies(t,tasks));
            var runnerBlockers=new JArray(((JArray)s["plannedBlockers"]).Select(t=>t.DeepClone()));
            // Missing outcome reasons fall back to a fixed message.
            foreach(var t in tasks.Where(t=>S(t["state"])=="blocked"))runnerBlockers.Add(new JObject{["taskKey"]=t["key"].DeepClone(),["reason"]=t["outcome"]?["reason"]?.DeepClone()??new JValue("Native task blocked"),["outcome"]=t["outcome"]?.DeepClone()});
            // Pending tasks held back by unmet handoffs count as blockers too.
            foreach(var t in tasks.Where(t=>S(t["state"])=="pending"&&!Dependencies(t,tasks)))runnerBlockers.Add(new JObject{["taskKey"]=t["key"].DeepClone(),["reason"]="required-native-handoff-pending",["requiredHandoffTaskKeys"]=t["requiredHandoffTaskKeys"]?.DeepClone()});
            var current=tasks.FirstOrDefault(t=>S(t["state"])=="running");bool pending=tasks.Any(t=>S(t["state"])=="pending"&&Dependencies(t,tasks));bool anyPending=tasks.Any(t=>S(t["state"])=="pending");bool reviewOnly=tasks.Any(t=>S(t["state"])=="coordination-review");bool cancelled=tasks.Any(t=>S(t["state"])=="cancelled");
            // Earlier conditions win. Example: with nothing pending, no blockers, nothing
            // cancelled, and tasks all verified or under review with at least one review, the
            // result is "completed-with-review".
            string projectStatus=(bool?)s["paused"]??false?"paused":((bool?)s["cancelRequested"]??false)&&(current!=null||anyPending)?"cancel-requested":current!=null?"running":pending?"queued":!anyPending&&runnerBlockers.Count==0&&!cancelled&&!execution&&reviewOnly&&tasks.Count>0&&tasks.All(t=>S(t["state"])=="native-verified"||S(t["state"])=="coordination-review")?"completed-with-review":anyPending||runnerBlockers.Count>0?"blocked":cancelled?"cancelled":execution?"completed":"blocked";
            // Each task copy mirrors its state into a "status" field.
            var result=new JObject{["status"]=projectStatus,["tasks"]=new JArray(tasks.Select(t=>{var l=(JObject)t.DeepClone();l["status"]=l["state"].DeepClone();return l;})),["blockers"]=runnerBlockers};
            // Tasks under review count as completed, yet they never make execution complete.
            result["completedTaskCount"]=tasks.Count(t=>S(t["state"])=="native-verified"||S(t["state"])=="coordination-review");
            result["totalTaskCount"]=tasks.Count;result["currentTaskKey"]=current?["key"]?.DeepClone();
            result["inputFingerprint"]=s["inputFingerprint"].DeepClone();result["taskCounts"]=counts;
            result["taskCount"] = tasks.Count;
            result["activeCircuitCount"] = ((JArray)coverage).Count;
            result["verifiedCircuitCount"] = verified;
            // Sums the memberOccurrences arrays across coverage rows; rows without one add zero.
            result["memberOccurrenceCount"] = ((JArray)coverage).OfType<JObject>().Sum(c=>((c["memberOccurrences"] as JArray)?.Count??0));
            result["plannedBlockerCount"] = ((JArray)s["plannedBlockers"]).Count;
            // Counts every task with unmet handoffs, whatever its state.
            result["dependencyBlockedTaskCount"]=tasks.Count(t=>!Dependencies(t,tasks));result["paused"]=s["paused"].DeepClone();
            result["pauseReason"]=s["pauseReason"]?.DeepClone();result["cancelRequested"]=s["cancelRequested"].DeepClone();
            // wholeProjectCleared and canApply are always false here, even when execution is
            // complete.
            result["coverage"] = coverage; result["executionComplete"] = execution; result["wholeProjectCleared"]=false;
            result["canApply"]=false;
            result["verificationScope"]="Exact recorded server-native task receipts only; a coordination review or completed eligible subset never clears the whole project.";
            return result;
        }
    }
}
