/*
 * Backs the hub's dockable pane: Execute and OpenClashDetect pass the access gate, bind the shared
 * pane to a router that looks up the active document on every call, and then show or open it.
 * ConduitRackHeadroom re-plans a route from the payload's planRequest and turns the plan's trunk
 * segments and level offsets into a headroom query for a reader. It reports every error as a
 * failure object rather than throwing. Clearance results are cached in static fields keyed by
 * document identity and active view, and ClearanceReusable decides when that cache can answer a
 * request. ResetSessionCaches empties those fields and other review caches so a replaced document
 * is not answered from old state.
 */
using System;
using System.Linq;
using FentaRel.Services;
using FentaRel.Services.Hangers;
using FentaRel.Services.Sheets;
using FentaRel.Services.SpoolItems;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using FentaRel.Models;
using FentaRel.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands
{
    /// <summary>
    /// Opens the FentaRel Genesis Hub in a dockable Revit pane—not a modal browser window.
    /// </summary>
    public partial class FentaRelHubCommand : IExternalCommand
    {
        private static JObject ConduitRackHeadroom(UIDocument uidoc,JObject payload)
        {
            try
            {
                // Each validation below throws InvalidOperationException, so its message reaches
                // the pane through the catch at the end as a ConduitRackFailure result.
                var doc=ConduitRackRequireDocument(uidoc,payload);
                var planRequest=payload["planRequest"] as JObject;
                if(planRequest==null) throw new InvalidOperationException("Study a route before measuring its headroom.");
                // The nested plan request passes the same document check as the outer payload
                // before it is planned.
                ConduitRackRequireDocument(uidoc,planRequest);
                var plan=ConduitRackPlan(uidoc,planRequest);
                // A missing or false "ok" both fail, using the plan's own error text when it has
                // one.
                if((bool?)plan["ok"]!=true) throw new InvalidOperationException((string)plan["error"]??"A current route proposal is required.");
                var routeSegments=(plan["trunkSegments"] as JArray)?.OfType<JObject>().ToList();
                if(routeSegments==null||routeSegments.Count==0||routeSegments.Count>64)
                    throw new InvalidOperationException("Headroom review requires between one and 64 shared route segments. Review a smaller route scope.");
                var keys=payload["sourceKeys"] as JArray;
                // Keys must be one to eight non-blank strings with no ordinal duplicates;
                // ["a","a"] gives a distinct count of 1 against 2 keys and is rejected.
                if(keys==null||keys.Count==0||keys.Count>8||keys.Any(k=>k.Type!=JTokenType.String||string.IsNullOrWhiteSpace((string)k))||keys.Values<string>().Distinct(StringComparer.Ordinal).Count()!=keys.Count)
                    throw new InvalidOperationException("Choose up to eight unique host or direct architectural/structural sources.");
                var level=ConduitRackRequireLevel(doc,planRequest);
                var diameter=ConduitRackNumber(planRequest,"outerDiameterFt",.001,10);
                var count=ConduitRackNumber(planRequest,"conduitCount",1,256);
                var gap=ConduitRackNumber(planRequest,"clearanceFt",0,100);
                // Width packs one tier side by side: 3 conduits of 0.1 ft with a 0.05 ft gap give
                // 0.3 + 2*0.05 = 0.4 ft, and height is one diameter. The Z band is absolute, the
                // level elevation plus each offset.
                var request=new JObject
                {
                    ["segments"]=new JArray(routeSegments.Select((s,i)=>new JObject{
                        ["key"]="route-"+i,
                        ["start"]=s["start"]?.DeepClone(),
                        ["end"]=s["end"]?.DeepClone()})),
                    ["sourceKeys"]=keys.DeepClone(),
                    ["minimumZFt"]=level.ProjectElevation+ConduitRackNumber(planRequest,"minimumOffsetFt",-1000,5000),
                    ["maximumZFt"]=level.ProjectElevation+ConduitRackNumber(planRequest,"maximumOffsetFt",-1000,5000),
                    ["envelopeWidthFt"]=count*diameter+System.Math.Max(0,count-1)*gap,
                    ["envelopeHeightFt"]=diameter,
                    ["clearanceFt"]=gap,
                };
                // Finds the nearest level at least 0.01 ft above this one, which skips levels at
                // the same elevation; it is null on the top level.
                var overhead=new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                    .Where(l=>l.ProjectElevation>level.ProjectElevation+.01)
                    .OrderBy(l=>l.ProjectElevation).FirstOrDefault();
                // The report band reaches at least 2 ft below the level, or lower if the minimum Z
                // is already below that.
                request["reportMinimumZFt"]=System.Math.Min(level.ProjectElevation-2,(double)request["minimumZFt"]);
                // The top is the larger of maximum Z + 5 and the overhead level + 3; with max Z 20
                // it is 25 for an overhead at 22 and 33 for one at 30.
                request["reportMaximumZFt"]=System.Math.Max((double)request["maximumZFt"]+5,overhead==null?(double)request["maximumZFt"]+5:overhead.ProjectElevation+3);
                // A declared envelope replaces only the computed width and height, each limited to
                // 0.001–100 ft, and the Z band set above stays as it is.
                var envelope=payload["envelope"] as JObject;
                if(envelope!=null)
                {
                    request["envelopeWidthFt"]=ConduitRackNumber(envelope,"widthFt",.001,100);
                    request["envelopeHeightFt"]=ConduitRackNumber(envelope,"heightFt",.001,100);
                }
                var result=new FentaRel.Services.Electrical.ConduitRackHeadroomReader(doc).Read(request);
                // Copies the plan's fingerprint, the level elevation and the envelope actually
                // used onto the result, and the basis records whether that envelope was derived or
                // user-declared.
                result["studyFingerprint"]=plan["studyFingerprint"];
                result["levelElevationFt"]=level.ProjectElevation;
                result["envelope"]=new JObject{
                    ["widthFt"]=request["envelopeWidthFt"],
                    ["heightFt"]=request["envelopeHeightFt"],
                    ["basis"]=envelope==null?"preliminary-one-tier-route-envelope":"user-declared-study-envelope",
                };
                result["scopeNote"]="Highest constant envelope center within the entered band and selected architectural/structural solids. Fittings, supports, other trades and beam openings require further review.";
                result["analyzedRouteScope"]="shared-trunk-segments-only";
                return result;
            }catch(Exception ex){return ConduitRackFailure(ex.Message);}
        }

        // Stable per-project identity. GetHashCode alone can RECYCLE after a
        // document is closed; adding the path and title keeps the key correct
        // for this session.
        private static string ClearanceDocKey(Document doc)
            => doc == null ? "" : $"{doc.GetHashCode()}|{doc.PathName}|{doc.Title}";

        /// <summary>
        /// Saves the result with the document key, the time and the active view id, which
        /// ClearanceReusable later compares. The view id stays -1 when there is no active view or
        /// reading it throws.
        /// </summary>
        private static void RememberClearance(Document doc, ClearanceCheckService.ClearanceResult r)
        {
            _lastClearance     = r;
            _lastClearanceDoc  = ClearanceDocKey(doc);
            _lastClearanceAt   = DateTime.Now;
            long vid = -1;
            try { vid = doc.ActiveView?.Id.Value ?? -1; } catch { /* ignore */ }
            _lastClearanceViewId = vid;
        }

        /// <summary>
        /// True when the cached result covers everything the request asks for —
        /// same project, same view-pin, same clearance, same linked-walls
        /// include. Anything else is a Rescan.
        /// </summary>
        private static bool ClearanceReusable(Document doc, string viewScope,
            double clearanceInches, bool includeLinked,
            double serviceAccessIn)
        {
            // Reads the field once so every check below works on the same cached result.
            var c = _lastClearance;
            // Failed or capped results are never reused.
            if (c == null || !c.Ok || c.Capped) return false;
            if (_lastClearanceDoc != ClearanceDocKey(doc)) return false;
            // Doubles are compared with a 1e-9 tolerance rather than exact equality.
            if (Math.Abs(c.RequiredInches - clearanceInches) > 1e-9) return false;
            if (c.IncludeLinkedWalls != includeLinked) return false;
            // A different service-access allowance re-judges every drain, so
            // it cannot be answered from a cache computed under another one.
            if (Math.Abs(c.ServiceAccessInches - serviceAccessIn) > 1e-9) return false;

            // A whole-model result answers any view scope. An active-view result is reused only
            // for an "active-plan" request made from the same view id, and -1 never matches.
            switch (c.Scope)
            {
                case ClearanceCheckService.CheckScope.WholeModel:
                    return true;
                case ClearanceCheckService.CheckScope.ActiveView:
                    if (viewScope != "active-plan") return false;
                    long vid = -1;
                    try { vid = doc.ActiveView?.Id.Value ?? -1; } catch { /* ignore */ }
                    return vid >= 0 && vid == _lastClearanceViewId;
                default:
                    return false;
            }
        }

        /// <summary>Drop every cached read, so a closed/replaced document can
        /// never be answered from a stale cache.</summary>
        internal static void ResetSessionCaches()
        {
            // Clears the review state held by other services first, then this class's clearance
            // and clash fields.
            ClearSlopePreview();
            CloseRiserReview();
            CloseClashReview();
            ClearClashResolver();
            TrapezeCoordinator.Invalidate();
            SheetRenameService.Invalidate();
            SpoolItemNumberingActions.Invalidate();
            SpoolEquipmentActions.Invalidate();

            // Clearance
            _lastClearance       = null;
            _lastClearanceDoc    = null;
            _lastClearanceViewId = -1;
            // The colored-id collection is emptied in place rather than set to null.
            _lastColoredIds.Clear();

            // Clash review
            _lastClashReport     = null;
            _lastClashRunAt      = DateTime.MinValue;
            _lastClashLabel      = "—";
            _lastClashClearanceFeet = 0;
            _lastClashDocument   = null;
            _lastClashReportId   = null;
            _lastCoordinatePlan   = null;
            _lastCoordinatePlanDoc = null;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                var uiapp = commandData.Application;
                // Closed beta: toolbar entry is license-gated (fail-closed).
                if (!BetaAccessGate.EnsureToolbarAccess(uiapp)) return Result.Succeeded;

                // The router reads the active UI document on each call, so actions go to whichever
                // document is active when the pane sends them, not the one active at bind time.
                FentaRelPane.Instance.Bind(uiapp, (app, action, payload) =>
                {
                    var doc = app?.ActiveUIDocument?.Document;
                    var uidoc = app?.ActiveUIDocument;
                    return Route(doc, uidoc, action, payload);
                }, "/rack-settings");
                // The pane is shown only after it is bound, so its first action already has a
                // router.
                var pane = uiapp.GetDockablePane(FentaRelPane.PaneId);
                pane.Show();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception is passed back to Revit through message with Result.Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Entry point for the FentaRel Clash button on the Reconciliation
        /// ribbon panel. Binds the shared dockable pane and opens the
        /// Clash Detective panel.
        /// </summary>
        internal static Result OpenClashDetect(UIApplication uiapp, ref string message)
        {
            try
            {
                var uiApp = uiapp;
                if (!BetaAccessGate.EnsureToolbarAccess(uiApp)) return Result.Succeeded;

                var pane = FentaRelPane.Instance;
                // Bind before navigating.
                pane.Bind(uiApp, (app, action, payload) =>
                    Route(app?.ActiveUIDocument?.Document, app?.ActiveUIDocument, action, payload), "/clash");
                // A false return from OpenPanel is reported as a failure with a message telling
                // the user to reopen the hub.
                if (!pane.OpenPanel("clash", uiapp.MainWindowHandle))
                {
                    message = "The Clash Detective panel could not open. Reopen the FentaRel Hub and try again.";
                    return Result.Failed;
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
