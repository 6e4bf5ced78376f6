/*
 * Turns the resolved fabrication button into a placed FabricationPart, then decides what happens
 * to the source element. Run checks the context's commit flag and button, then creates the part at
 * BestCondition on the level. It next moves the part to the origin and writes dimensions,
 * connectors, spec strings, plan rotation and workset, in that order, before re-reading the part
 * to verify its location. If that check fails, the original is left untouched; if it passes, the
 * original is kept for QA, ghosted in the active view or deleted, in that order of preference.
 * ApplyConnectors reaches connector-spec members through reflection and falls back to named string
 * parameters, and every step reports through context notes or warnings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using FentaRel.Models;

namespace FentaRel.Services.Pipeline
{
    /// <summary>
    /// Creates a fabrication part from the resolved button, applies parameters + orientation,
    /// and optionally deletes/ghosts the original element.
    /// </summary>
    public class CommitToRevitStage : IPipelineStage
    {
        private readonly Document _doc;
        public CommitToRevitStage(Document doc) { _doc = doc; }
        public string StageName => "Commit to Revit";

        public void Run(FabConversionContext ctx)
        {
            // CanCommitToRevit being false means nothing is created; only a note is added.
            if (!ctx.CanCommitToRevit) { ctx.AddNote("CommitToRevit: skipped due to validation failures"); return; }
            if (ctx.TargetButton == null || !ctx.TargetButton.IsValid())
            {
                ctx.AddWarning("CommitToRevit: no valid button — cannot create fabrication part");
                return;
            }

            FabricationPart part = null;
            // A missing origin becomes XYZ.Zero, and a zero origin skips the move below, so in
            // that case the part stays where Create put it.
            XYZ origin = ctx.Origin ?? XYZ.Zero;
            // A null level id is normalised to InvalidElementId before being passed to Create.
            ElementId lvl = ctx.LevelId != null && ctx.LevelId != ElementId.InvalidElementId
                ? ctx.LevelId
                : ElementId.InvalidElementId;

            try
            {
                // Create failures become warnings, so a bad button/condition pair ends the stage
                // before any later edits or deletion.
                part = FabricationPart.Create(_doc, ctx.TargetButton, ctx.BestCondition, lvl);
            }
            catch (Exception ex)
            {
                ctx.AddWarning("CommitToRevit: FabricationPart.Create failed: " + ex.Message);
                return;
            }

            if (part == null) { ctx.AddWarning("CommitToRevit: FabricationPart.Create returned null"); return; }

            try
            {
                if (origin != XYZ.Zero)
                {
                    LocationPoint locPt = part.Location as LocationPoint;
                    if (locPt != null)
                    {
                        // The move is relative: delta is the target origin minus the part's
                        // current point. Example: a part at (1,0,0) with origin (5,2,0) is moved
                        // by (4,2,0).
                        XYZ delta = origin - locPt.Point;
                        ElementTransformUtils.MoveElement(_doc, part.Id, delta);
                    }
                }
            }
            catch (Exception ex) { ctx.AddNote("CommitToRevit: could not move part to origin: " + ex.Message); }

            // Each value is taken as inches and divided by 12 to give Revit's internal feet, so 18
            // becomes 1.5. Only writable double parameters are set; others are skipped silently,
            // and a failure on one key does not stop the rest.
            if (ctx.DimensionalParameters != null && ctx.DimensionalParameters.Count > 0)
            {
                foreach (KeyValuePair<string, double> kv in ctx.DimensionalParameters)
                {
                    try
                    {
                        Parameter p = FFParamCompat.GetFF(part, kv.Key);
                        if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                            p.Set(kv.Value / 12.0); /* inches -> feet */
                    }
                    catch (Exception ex) { ctx.AddNote("CommitToRevit: could not set dimension '" + kv.Key + "': " + ex.Message); }
                }
            }

            if (ctx.TargetConnectors.Count > 0)
            {
                ApplyConnectors(part, ctx);
            }

            // Spec strings are applied only once the spec is resolved; empty values are skipped
            // inside TrySetStringParam.
            if (ctx.Spec.IsResolved)
            {
                TrySetStringParam(part, "Gauge",    ctx.Spec.Gauge,    ctx);
                TrySetStringParam(part, "Material", ctx.Spec.Material, ctx);
                TrySetStringParam(part, "Seam",     ctx.Spec.Seam,     ctx);
                TrySetStringParam(part, "Joint",    ctx.Spec.Joint,    ctx);
                TrySetStringParam(part, "Insulation", ctx.Spec.Insulation, ctx);
            }

            // Only the plan bearing of BasisX is used: theta is atan2(Y, X), so BasisX (0,1,0)
            // gives a rotation of π/2 about a vertical axis. Any tilt out of the XY plane is not
            // applied, and angles within 1e-6 radians of zero skip the rotation.
            if (ctx.Orientation != null && ctx.Orientation != Transform.Identity)
            {
                try
                {
                    XYZ v = ctx.Orientation.BasisX;
                    double theta = Math.Atan2(v.Y, v.X);
                    if (Math.Abs(theta) > 1e-6)
                    {
                        // The axis passes through origin, where the part was moved above, so the
                        // part turns about its own placement point rather than about the model
                        // origin.
                        Line axis = Line.CreateBound(origin, origin + XYZ.BasisZ);
                        ElementTransformUtils.RotateElement(_doc, part.Id, axis, theta);
                    }
                    // This note is added whenever a non-identity orientation was given, even when
                    // theta was too small to rotate.
                    ctx.AddNote("CommitToRevit: orientation applied — verify placement in model");
                }
                catch (Exception ex) { ctx.AddNote("CommitToRevit: orientation error: " + ex.Message); }
            }

            // A WorksetId above zero is written to the element's workset parameter; a missing or
            // read-only parameter leaves the part's workset unchanged.
            if (ctx.Mapping != null && ctx.Mapping.WorksetId > 0)
            {
                try
                {
                    Parameter wp = part.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (wp != null && !wp.IsReadOnly) wp.Set(ctx.Mapping.WorksetId);
                }
                catch (Exception ex) { ctx.AddNote("CommitToRevit: could not set workset: " + ex.Message); }
            }

            bool partPlaced = false;
            try
            {
                // The part is fetched again from the document so the check sees its position after
                // the move and rotation; any exception leaves partPlaced false.
                FabricationPart placedPart = _doc.GetElement(part.Id) as FabricationPart;
                if (placedPart != null && placedPart.IsValidObject)
                {
                    // Placement passes when the point lies within 50 internal units (feet) of the
                    // intended origin, which is XYZ.Zero when none was given. A part whose
                    // location is not a point counts as placed.
                    LocationPoint locCheck = placedPart.Location as LocationPoint;
                    if (locCheck != null)
                        partPlaced = locCheck.Point.DistanceTo(origin) < 50.0;
                    else
                        partPlaced = true;
                }
            }
            catch { }

            // A failed check still records the new part as the result and marks the context
            // committed, but returns before the original can be ghosted or deleted.
            if (!partPlaced)
            {
                ctx.AddNote("CommitToRevit: fabrication part may be misplaced — original element NOT deleted. Verify placement before deleting.");
                ctx.ResultElementId = part.Id;
                ctx.WasCommitted    = true;
                return;
            }

            ctx.ResultElementId = part.Id;
            ctx.WasCommitted    = true;

            // Missing settings fall back to a default PipelineSettings instance.
            PipelineSettings cfg = ctx.Settings ?? new PipelineSettings();
            if (cfg.KeepOriginalsForQA)
            {
                ctx.AddNote("CommitToRevit: original kept — KeepOriginalsForQA is on");
                return;
            }

            // Ghosting needs a valid active view. When none is set, the original is kept.
            if (cfg.GhostOriginalsInsteadOfDelete)
            {
                try
                {
                    // The override halftones the source element and draws its projection lines in
                    // RGB 255,140,0, in that one view only. Every outcome of this branch returns,
                    // so a ghosted original, or one whose ghosting failed, never reaches Delete.
                    View view = _doc.GetElement(cfg.ActiveViewId) as View;
                    if (view != null)
                    {
                        OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                        ogs.SetHalftone(true);
                        ogs.SetProjectionLineColor(new Autodesk.Revit.DB.Color(255, 140, 0));
                        view.SetElementOverrides(ctx.SourceElementId, ogs);
                        ctx.AddNote("CommitToRevit: original ghosted (halftone/orange) — pending QA");
                        return;
                    }
                    ctx.AddNote("CommitToRevit: view not found for ghost override — original kept");
                    return;
                }
                catch (Exception ex) { ctx.AddNote("CommitToRevit: could not apply ghost override — " + ex.Message); return; }
            }

            try
            {
                // Deletion is reached only with both QA keeping and ghosting off; a failure is
                // noted and the new part stays.
                _doc.Delete(ctx.SourceElementId);
                ctx.AddNote("CommitToRevit: original element deleted");
            }
            catch (Exception ex) { ctx.AddNote("CommitToRevit: could not delete original — " + ex.Message); }
        }

        /// <summary>
        /// Writes a string to a fabrication parameter found through FFParamCompat.GetFF. Null or
        /// empty values are skipped, and a missing parameter produces a note, while one that is
        /// read-only or not string-typed is skipped without a note.
        /// </summary>
        private static void TrySetStringParam(FabricationPart part, string paramName, string value, FabConversionContext ctx)
        {
            if (string.IsNullOrEmpty(value)) return;
            try
            {
                Parameter p = FFParamCompat.GetFF(part, paramName);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    p.Set(value);
                else if (p == null)
                    ctx.AddNote("CommitToRevit: parameter '" + paramName + "' not found on fabrication part");
            }
            catch (Exception ex) { ctx.AddNote("CommitToRevit: could not set '" + paramName + "': " + ex.Message); }
        }

        /// <summary>
        /// Connector assignment via SetConnectorSpec reflection with three-tier fallback:
        ///   1. SetConnectorSpec(int specId) on the part's connector info — preferred path
        ///   2. Connector parameter write — fallback when SetConnectorSpec is unavailable or fails
        ///   3. Manual assignment note — last resort, records which connectors need manual assignment
        ///
        /// SpecId resolution:
        ///   - ConnectorDbIndex > 0: use it directly
        ///   - otherwise: look up the connector name on existing fabrication parts of the same service
        /// </summary>
        private void ApplyConnectors(FabricationPart part, FabConversionContext ctx)
        {
            // The reflection handles are declared before the lambda, which captures these locals.
            // It therefore sees the values assigned in the probe below and returns null until one
            // of them is set.
            PropertyInfo piConnectors = null;
            MethodInfo  miGetConns    = null;
            Func<FabricationPart, IEnumerable> getConnsOf = p =>
            {
                try
                {
                    if (piConnectors != null) return piConnectors.GetValue(p) as IEnumerable;
                    if (miGetConns != null) return miGetConns.Invoke(p, null) as IEnumerable;
                }
                catch { }
                return null;
            };

            PropertyInfo piConnSpec    = null;
            PropertyInfo piPartIdx     = null;
            MethodInfo   miSetSpec     = null;
            MethodInfo   miRebuildPart = null;
            bool specApiAvailable = false;

            try
            {
                // Probing order is a public Connectors property, else a parameterless
                // GetConnectors method. Members of the connector-info type are read from the first
                // item only, so a part with no connector infos leaves the spec API marked
                // unavailable.
                System.Type t = part.GetType();
                piConnectors = t.GetProperty("Connectors", BindingFlags.Public | BindingFlags.Instance);
                if (piConnectors == null)
                    miGetConns = t.GetMethod("GetConnectors", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);

                if (piConnectors != null || miGetConns != null)
                {
                    IEnumerable infos = getConnsOf(part);
                    if (infos != null)
                    {
                        foreach (object o in infos)
                        {
                            System.Type connInfoType = o.GetType();
                            piConnSpec = connInfoType.GetProperty("ConnectorSpec", BindingFlags.Public | BindingFlags.Instance);
                            piPartIdx  = connInfoType.GetProperty("Index",         BindingFlags.Public | BindingFlags.Instance);
                            miSetSpec  = connInfoType.GetMethod("SetConnectorSpec", BindingFlags.Public | BindingFlags.Instance);
                            break;
                        }
                        miRebuildPart = t.GetMethod("RebuildPart", BindingFlags.Public | BindingFlags.Instance);
                        // Both ConnectorSpec and SetConnectorSpec must exist. Index is optional,
                        // and RebuildPart is only invoked if it was found.
                        specApiAvailable = piConnSpec != null && miSetSpec != null;
                    }
                }
            }
            catch { }

            // cidPartApplied is only ever assigned false, so the rebuild at the end runs whenever
            // the spec API was detected.
            bool cidPartApplied   = false;

            foreach (FabConnectorAssignment ca in ctx.TargetConnectors)
            {
                // Assignments without a connector name are skipped entirely, with no note.
                if (string.IsNullOrEmpty(ca.ConnectorName)) continue;

                bool connApplied = false;

                if (specApiAvailable)
                {
                    // A positive ConnectorDbIndex is used as the SpecId as is. Otherwise the name
                    // is looked up on other parts in the same service, which returns -1 when
                    // nothing matches.
                    int specId = ca.ConnectorDbIndex > 0 ? ca.ConnectorDbIndex : ResolveConnectorSpecId(ca.ConnectorName, ctx.TargetServiceId, getConnsOf, piConnSpec);

                    if (specId > 0)
                    {
                        try
                        {
                            IEnumerable list = getConnsOf(part);
                            if (list != null)
                                foreach (object ci in list)
                                {
                                    // Each connector info is matched by its Index against
                                    // PartConnectorIndex. Without an Index property every info
                                    // reads as -1, so only an assignment with index -1 could
                                    // match.
                                    int idx = piPartIdx != null ? (int)piPartIdx.GetValue(ci) : -1;
                                    if (idx == ca.PartConnectorIndex)
                                    {
                                        miSetSpec.Invoke(ci, new object[] { specId });
                                        connApplied = true;
                                        cidPartApplied = false;
                                        break;
                                    }
                                }
                        }
                        catch (TargetInvocationException tie)
                        {
                            // Errors thrown inside SetConnectorSpec arrive wrapped by reflection,
                            // so the inner exception's message is preferred.
                            ctx.AddNote($"CommitToRevit: SetConnectorSpec failed for "
                                + $"'{ca.ConnectorName}' idx={ca.PartConnectorIndex}: "
                                + (tie.InnerException?.Message ?? tie.Message));
                        }
                        catch (Exception ex) { ctx.AddNote("CommitToRevit: SetConnectorSpec error: " + ex.Message); }

                        if (connApplied)
                        {
                            ctx.AddNote($"CommitToRevit: connector '{ca.ConnectorName}' "
                                + $"applied at index {ca.PartConnectorIndex} "
                                + $"via reflection (SpecId={specId})");
                            // A successful reflection write skips both fallbacks for this
                            // assignment.
                            continue;
                        }
                    }
                    else
                    {
                        ctx.AddNote($"CommitToRevit: could not resolve SpecId for '{ca.ConnectorName}' — trying parameter fallback");
                    }
                }

                if (!connApplied)
                {
                    // Reached when the spec API is missing, the SpecId could not be resolved, no
                    // connector info matched the index, or the invoke failed.
                    connApplied = TryWriteConnectorParam(part, ca.PartConnectorIndex, ca.ConnectorName, ctx);
                }

                if (!connApplied)
                    ctx.AddNote($"CommitToRevit: connector '{ca.ConnectorName}' at index {ca.PartConnectorIndex} — manual assignment may be required");
            }

            if (specApiAvailable && !cidPartApplied)
            {
                // RebuildPart runs once after all assignments rather than per connector, and its
                // failures are ignored.
                try { miRebuildPart?.Invoke(part, null); }
                catch { }
            }
        }

        /// <summary>
        /// Scans up to 30 fabrication parts whose ServiceId equals the target service, in collector
        /// order, reading their connector infos through the same reflection accessor. The first
        /// info whose ConnectorName equals the requested name, ignoring case, supplies its
        /// ConnectorSpec value as the SpecId. A result of -1 means no match, bad input or a
        /// collector failure.
        /// </summary>
        private int ResolveConnectorSpecId(string connectorName, int serviceId, Func<FabricationPart, IEnumerable> getConnectors, PropertyInfo piConnSpec)
        {
            if (string.IsNullOrEmpty(connectorName) || getConnectors == null || piConnSpec == null) return -1;

            /* Scan existing fabrication parts in project for connector info referencing this name. */
            List<FabricationPart> candidateParts;
            try
            {
                FilteredElementCollector fc = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FabricationPart));
                candidateParts = new List<FabricationPart>();
                foreach (object o in fc)
                {
                    FabricationPart fp = o as FabricationPart;
                    if (fp == null) continue;
                    if (fp.ServiceId != serviceId) continue;
                    candidateParts.Add(fp);
                    if (candidateParts.Count >= 30) break;
                }
            }
            catch { return -1; }

            PropertyInfo piName = null;
            foreach (FabricationPart fp in candidateParts)
            {
                IEnumerable infos = getConnectors(fp);
                if (infos == null) continue;
                foreach (object ci in infos)
                {
                    if (piName == null) piName = ci.GetType().GetProperty("ConnectorName", BindingFlags.Public | BindingFlags.Instance);
                    // ConnectorName is looked up once, from the first info seen; if that type
                    // lacks it, no name can be compared and the search ends with -1.
                    if (piName == null) return -1;
                    try
                    {
                        string name = piName.GetValue(ci) as string ?? "";
                        if (string.Equals(name, connectorName, StringComparison.OrdinalIgnoreCase))
                        {
                            return (int)piConnSpec.GetValue(ci);
                        }
                    }
                    catch { }
                }
            }
            return -1;
        }

        /// <summary>
        /// Path B connector assignment — write connector type to a named parameter on the
        /// fabrication part. Tried when SetConnectorSpec is unavailable or fails.
        ///
        /// Strategy: iterate candidate parameter name patterns:
        ///   "eM_Connector {0}", "C{0}", "Connection {0}", "Connector {0}", "Connection Type {0}", "Conn {0}"
        /// where {0} = 1-based index. If any parameter exists and accepts a string,
        /// set it to the connector description.
        /// </summary>
        private static bool TryWriteConnectorParam(
            FabricationPart part, int connIdx, string connectorDesc, FabConversionContext ctx)
        {
            // Example: connector index 0 tries "eM_Connector 1", then "C1", then "Connection 1",
            // and so on. An exception on one name moves on to the next, and false means no
            // candidate was a writable string parameter.
            string[] patterns = { "eM_Connector {0}", "C{0}", "Connection {0}", "Connector {0}", "Connection Type {0}", "Conn {0}" };
            foreach (string pattern in patterns)
            {
                string pname = string.Format(pattern, connIdx + 1);
                try
                {
                    Parameter p = FFParamCompat.GetFF(part, pname);
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    {
                        p.Set(connectorDesc);
                        ctx.AddNote($"CommitToRevit: connector '{connectorDesc}' written to "
                            + $"parameter '{pname}' (Path B fallback)");
                        return true;
                    }
                }
                catch { continue; }
            }
            return false;
        }
    }
}
