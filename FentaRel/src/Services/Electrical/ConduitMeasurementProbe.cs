/*
 * Builds elements in a Revit document only long enough to measure them, then undoes them and
 * checks the undo. When a transaction is already open, a SubTransaction is used and readback runs
 * before it is rolled back. Otherwise a TransactionGroup wraps a committed Transaction, readback
 * runs on the committed state, and the group is rolled back. A before/after element inventory
 * confirms the rollback. Other helpers parse bounded JSON points and collect solids from geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Newtonsoft.Json.Linq;
using InvalidOperationException = System.InvalidOperationException;
namespace FentaRel.Services.Electrical
{
    internal static class ConduitMeasurementProbe
    {
        internal static void Need(bool value,string message){ if(!value) throw new InvalidOperationException(message); }
        /// <summary>
        /// Only JSON integer or float tokens pass, so a string such as "3" is rejected even though
        /// it looks numeric.
        /// </summary>
        internal static double Number(JToken value){ Need(value!=null&&(value.Type==JTokenType.Integer||value.Type==JTokenType.Float),"A finite numeric measurement input is required."); double d=(double)value; Need(!double.IsNaN(d)&&!double.IsInfinity(d),"Measurement inputs must be finite."); return d; }
        /// <summary>
        /// Each axis must lie within ±1.0e7 feet; a point with x = 2e7 throws.
        /// </summary>
        internal static XYZ Point(JToken p){ Need(p is JObject,"Point must provide x/y/z in host feet."); XYZ x=new XYZ(Number(p["x"]),Number(p["y"]),Number(p["z"])); Need(Math.Abs(x.X)<=1.0e7&&Math.Abs(x.Y)<=1.0e7&&Math.Abs(x.Z)<=1.0e7,"Measurement point exceeds bounded coordinates."); return x; }
        internal static JObject Json(XYZ p) => new JObject{["x"]=p.X,["y"]=p.Y,["z"]=p.Z};
        internal static IEnumerable<Solid> Solids(GeometryElement geometry,int depth=0)
        {
            // Nested instances add one level each, so a seventeenth level of nesting throws.
            Need(geometry!=null && depth<=16,"Physical geometry is unavailable or exceeds nesting limit.");
            foreach(GeometryObject o in geometry)
            {
                // Solids with no faces are skipped silently, but a solid that has faces and a
                // volume of 1e-9 or less aborts the enumeration.
                if(o is Solid s){ if(s.Faces.Size>0){ Need(s.Volume>1e-9,"Faces-bearing measurement solid has zero/tiny volume."); yield return s;} continue; }
                if(o is GeometryInstance gi){ foreach(Solid i in Solids(gi.GetInstanceGeometry(),depth+1)) yield return i; continue; }
                // A single mesh fails the whole enumeration, while curves, points and other
                // geometry are ignored.
                if(o is Mesh) throw new InvalidOperationException("Mesh geometry cannot establish this native measurement.");
            }
        }
        /// <summary>
        /// The two type filters joined by OR match every element, both types and instances, mapping
        /// each id value to its UniqueId.
        /// </summary>
        internal static Dictionary<long,string> Inventory(Document doc)=>new FilteredElementCollector(doc).WherePasses(new LogicalOrFilter(new ElementIsElementTypeFilter(true),new ElementIsElementTypeFilter(false))).ToDictionary(e=>e.Id.Value,e=>e.UniqueId);
        internal static JObject Run(Document doc,string operation,Func<JObject> create,Func<JObject,JObject> readback,bool allowCallerTransaction)
        {
            Need(doc!=null&&doc.IsValidObject&&!doc.IsReadOnly,"An open editable document is required for rollback-only native measurement.");
            // Unless the caller opts in, an already open transaction is refused.
            Need(allowCallerTransaction||!doc.IsModifiable,"Takeoff calibration requires a quiescent document before assembly construction.");
            var before=Inventory(doc); JObject result=null; bool destroyed=false; Exception failure=null;
            try
            {
                using(RouteAutoHangerScope.Enter(doc))
                {
                    if(doc.IsModifiable)
                    {
                        using(var sub=new SubTransaction(doc))
                        {
                            sub.Start();
                            // A regeneration failure sets destroyed so the finally block skips a
                            // second rollback, and the exception passes through uncaught to the
                            // caller.
                            try
                            {
                                // Readback has to run here, before the rollback on the next line
                                // removes the created elements.
                                result=create(); doc.Regenerate(); result=readback(result);
                                Need(sub.RollBack()==TransactionStatus.RolledBack,"Native measurement subtransaction rollback failed.");
                                result["measurementCommitScope"]="caller-transaction-probe-only-final-native-build-commit-required";
                            }
                            catch(RegenerationFailedException){ destroyed=true; try{sub.RollBack();}catch{} throw; }
                            finally{ if(!destroyed&&sub.GetStatus()==TransactionStatus.Started) sub.RollBack(); }
                        }
                    }
                    else using(var group=new TransactionGroup(doc,operation))
                    {
                        group.Start();
                        try
                        {
                            using(var t=new Transaction(doc,operation))
                            {
                                // The committing transaction is used only when no transaction was
                                // open, so the commit stays inside the group and the group
                                // rollback undoes it.
                                t.Start();
                                var preprocessor=RoutingFailurePreprocessor.Apply(t);
                                result=create();
                                doc.Regenerate();
                                preprocessor.CommitOrThrow(t,operation);
                            }
                            // Readback runs after the commit, so it sees the committed,
                            // regenerated state.
                            result=readback(result);
                            Need(group.RollBack()==TransactionStatus.RolledBack,"Native measurement group rollback failed.");
                            result["measurementCommitScope"]="native-commit-readback-then-group-rollback";
                        }
                        catch(RegenerationFailedException){ destroyed=true; try{group.RollBack();}catch{} throw; }
                        finally{ if(!destroyed&&group.GetStatus()==TransactionStatus.Started) group.RollBack(); }
                    }
                }
            }
            catch(RegenerationFailedException){throw;}
            catch(Exception x){failure=x;}
            // Any captured failure waits until this check has run, so a broken rollback is
            // reported ahead of it. Matching needs equal counts and the same UniqueId for every
            // earlier id.
            var after=Inventory(doc); Need(before.Count==after.Count&&before.All(p=>after.TryGetValue(p.Key,out string u)&&u==p.Value),"Native measurement changed document identity inventory after rollback.");
            // The original exception is kept as the inner exception.
            if(failure!=null) throw new InvalidOperationException("Rollback-only native measurement failed: "+failure.Message,failure);
            result["probeRolledBack"]=true; result["canApply"]=false; return result;
        }
        /// <summary>
        /// Turns an exception into an error payload that marks the result incomplete and not
        /// applicable.
        /// </summary>
        internal static JObject Failure(Exception ex)=>new JObject{["ok"]=false,["complete"]=false,["canApply"]=false,["unresolved"]=new JArray(new JObject{["reason"]=ex.Message,["exceptionType"]=ex.GetType().FullName})};
    }
}
