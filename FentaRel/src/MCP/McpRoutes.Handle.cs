/*
 * Answers one HTTP request against the Revit model: Handle takes the method, path, parsed query
 * map and raw body and always returns a JSON string. The target document is resolved first. Paths
 * under /pcag/ and /keynote/ are then forwarded to their own route classes, exact paths are
 * answered by the large switch, and any other POST goes to HandlePost. Most cases run
 * FilteredElementCollector queries, project the results into anonymous objects and pass them to
 * Ok, while early failures go through JsonError. Among the switch cases, /chain_continue and
 * /build_fab_header are the two that keep model changes, each inside a TransactionGroup that is
 * assimilated only on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP
{
    public partial class McpRoutes
    {
        /// <summary>
        /// Every outcome is a string, failures included. A case either returns JsonError itself or
        /// throws into the outer catch, which names the route and appends the stack trace. q holds
        /// query parameters and body the unparsed request text. uiApp is read through
        /// null-conditionals in /status and /documents, so those two cases still answer when it is
        /// null.
        /// </summary>
        public string Handle(string method, string path, Dictionary<string,string> q, string body,
                             Autodesk.Revit.UI.UIApplication uiApp)
        {
            // This single try spans document resolution, body parsing and every route. An
            // exception anywhere, including one thrown inside a forwarded /pcag/ or /keynote/
            // handler, becomes a JsonError response rather than escaping to the server loop.
            try
            {
                // The document is resolved once, before any routing, so the forwarded handlers and
                // every switch case work on the same doc. Most cases return "No document open."
                // when it is null. /documents, /status and /electrical_route_log do not need it.
                Document doc = ResolveDoc(uiApp, q);
                // jbody starts as an empty object so HandlePost receives a non-null JObject even
                // when the body is missing or unparsable.
                JObject jbody = new JObject();
                if (!string.IsNullOrEmpty(body))
                {
                    // A malformed body, or one whose top level is a JSON array, is silently
                    // ignored and jbody stays empty. /chain_continue and /build_fab_header
                    // therefore parse body again themselves, which lets them report "Bad JSON"
                    // with the parser's message.
                    try { jbody = JObject.Parse(body); } catch {}
                }

                // These prefix checks ignore case and run before the switch, which matches whole
                // paths with case-sensitive equality. The forwarded handlers receive the raw body
                // text and the resolved doc, but not jbody or uiApp.
                if (path != null && path.StartsWith("/pcag/", StringComparison.OrdinalIgnoreCase))
                    return PcagMcpRoutes.Handle(method, path, q, body, doc);

                if (path != null && path.StartsWith("/keynote/", StringComparison.OrdinalIgnoreCase))
                    return KeynoteMcpRoutes.Handle(method, path, q, body, doc);

                // A path reaches a case only on an exact match, so a trailing slash or different
                // letter case skips every case and ends at HandlePost or the unknown-endpoint
                // error. The HTTP method is not checked inside the cases, so GET and POST reach
                // them alike.
                switch (path)
                {
                    case "/status":
                        // Reports liveness even when no model is open. Port falls back to 0 when
                        // App.McpServer is null, the document path falls back to an empty string,
                        // and the title reads "(no document open)".
                        return Ok(new
                        {
                            status = "running",
                            port = App.McpServer?.Port ?? 0,
                            document = doc?.PathName ?? "",
                            title = doc?.Title ?? "(no document open)",
                            revit_version = uiApp?.Application?.VersionNumber ?? "unknown",
                            server_name = "FentaRel C# MCP Server",
                        });

                    case "/documents":
                    {
                        var list = new List<object>();
                        // ai counts only non-null documents, so each index equals the entry's
                        // position in the returned list. activeIdx stays -1 when no listed
                        // document matches the active one, for example when there is no active UI
                        // document.
                        int activeIdx = -1, ai = 0;
                        // The active document is recognised by comparing GetHashCode values with
                        // the active UI document's document. With no active UI document the
                        // comparison value becomes 0.
                        int activeHash = uiApp?.ActiveUIDocument?.Document?.GetHashCode() ?? 0;
                        var docs = uiApp?.Application?.Documents;
                        if (docs != null)
                        {
                            // Application.Documents holds every open document, so linked models
                            // and family documents appear here too, each labelled with its
                            // is_linked and is_family_doc flags.
                            foreach (Document d in docs)
                            {
                                if (d == null) continue;
                                bool isActive = d.GetHashCode() == activeHash;
                                if (isActive) activeIdx = ai;
                                list.Add(new
                                {
                                    index = ai,
                                    title = d.Title,
                                    path = d.PathName ?? "",
                                    is_linked = d.IsLinked,
                                    is_family_doc = d.IsFamilyDocument,
                                    is_active = isActive,
                                });
                                ai++;
                            }
                        }
                        return Ok(new { count = list.Count, active_index = activeIdx, documents = list });
                    }

                    case "/model_info":
                        if (doc == null) return JsonError("No document open.");
                        var pi = doc.ProjectInformation;
                        // The four project-information fields are coalesced to empty strings, so a
                        // model whose ProjectInformation is null still yields string values for
                        // them.
                        return Ok(new
                        {
                            project_name = pi?.Name ?? "",
                            project_number = pi?.Number ?? "",
                            client_name = pi?.ClientName ?? "",
                            building_name = pi?.BuildingName ?? "",
                            document_path = doc.PathName,
                            revit_version = uiApp.Application.VersionNumber,
                        });

                    case "/levels":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // Levels are sorted by ascending elevation before projection, so index
                        // order in the response runs bottom to top. Each elevation is in Revit's
                        // internal feet, rounded to 4 decimals; for example, 12.345678 becomes
                        // 12.3457.
                        var levels = new FilteredElementCollector(doc)
                            .OfClass(typeof(Level))
                            .Cast<Level>()
                            .OrderBy(l => l.Elevation)
                            .Select(l => new { id = l.Id.Value, name = l.Name, z = Math.Round(l.Elevation, 4) })
                            .ToList();
                        return Ok(new { count = levels.Count, levels });
                    }

                    case "/elements":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string category = GetQ(q, "category", "Walls");
                        // ParseInt receives the limit text together with 100, and the result caps
                        // how many elements are described below. It does not cap the total count.
                        int limit = ParseInt(GetQ(q, "limit", "100"), 100);
                        // CategoryMap called with a name returns a nullable BuiltInCategory, and
                        // null means the name is unknown. Called with no argument, it supplies the
                        // dictionary whose keys are listed in the error text.
                        var bic = CategoryMap(category);
                        if (bic == null) return JsonError($"Unknown category: {category}. Use: {string.Join(", ", CategoryMap().Keys)}");

                        // All non-type elements of the category are materialised first, so
                        // total_in_model reports the full count while only the first limit
                        // elements are described. For example, 340 walls with limit 100 give
                        // total_in_model 340 and returned 100.
                        var elements = new FilteredElementCollector(doc)
                            .OfCategory(bic.Value)
                            .WhereElementIsNotElementType()
                            .ToList();
                        var items = new List<object>();
                        foreach (var el in elements.Take(limit))
                        {
                            string lvl = null;
                            try
                            {
                                // FAMILY_LEVEL_PARAM covers family instances. Walls store their
                                // level in WALL_BASE_CONSTRAINT instead, so that parameter is the
                                // fallback. Elements with neither parameter, or with a level id
                                // that is invalid or does not resolve to a Level, keep level null.
                                var ref_level = el.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)
                                                 ?? el.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
                                if (ref_level?.AsElementId() != null && ref_level.AsElementId() != ElementId.InvalidElementId)
                                {
                                    var lv = doc.GetElement(ref_level.AsElementId()) as Level;
                                    lvl = lv?.Name;
                                }
                            }
                            catch {}
                            // An element with a null Name is labelled with its id's text, so name
                            // is non-null for every listed element.
                            items.Add(new
                            {
                                id = el.Id.Value,
                                name = el.Name ?? el.Id.ToString(),
                                level = lvl,
                            });
                        }
                        return Ok(new { category, total_in_model = elements.Count, returned = items.Count, elements = items });
                    }

                    case "/parameters":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string eidStr = GetQ(q, "element_id", "");
                        // element_id must parse as a long. An empty or non-numeric value returns
                        // this error before any lookup is attempted.
                        if (!long.TryParse(eidStr, out var eidLong))
                            return JsonError("Provide element_id as an integer.");
                        var el = doc.GetElement(new ElementId(eidLong));
                        if (el == null) return JsonError($"Element {eidLong} not found.");
                        var pars = new List<object>();
                        // Each parameter is read inside its own try, so one that throws is dropped
                        // rather than failing the whole response. count can therefore be lower
                        // than the element's real number of parameters.
                        foreach (Parameter p in el.Parameters)
                        {
                            try
                            {
                                // val stays null for StorageType.None, so such parameters are
                                // listed with a null value but keep their name and read_only flag.
                                object val = null;
                                switch (p.StorageType)
                                {
                                    case StorageType.String: val = p.AsString(); break;
                                    // Double values stay in internal units and are rounded to 6
                                    // decimals; for example, 10.1234567 becomes 10.123457.
                                    case StorageType.Double: val = Math.Round(p.AsDouble(), 6); break;
                                    case StorageType.Integer: val = p.AsInteger(); break;
                                    // ElementId values are sent as their long Value, so a
                                    // parameter pointing at nothing appears as the invalid id's
                                    // number rather than null.
                                    case StorageType.ElementId: val = p.AsElementId().Value; break;
                                }
                                pars.Add(new
                                {
                                    name = p.Definition.Name,
                                    value = val,
                                    read_only = p.IsReadOnly,
                                });
                            }
                            catch {}
                        }
                        return Ok(new { element_id = eidLong, count = pars.Count, parameters = pars });
                    }

                    case "/families":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string catF = GetQ(q, "category", "");
                        var fams = new FilteredElementCollector(doc)
                            .OfClass(typeof(Family))
                            .Cast<Family>()
                            .Where(f => string.IsNullOrEmpty(catF) || (f.FamilyCategory?.Name ?? "").ToLowerInvariant().Contains(catF.ToLowerInvariant()))
                            .Select(f => new { id = f.Id.Value, name = f.Name, category = f.FamilyCategory?.Name ?? "Unknown" })
                            .ToList();
                        return Ok(new { count = fams.Count, families = fams });
                    }

                    case "/family_types":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string famName = GetQ(q, "family_name", "");
                        Family family = null;
                        // family_name takes precedence over family_id. When it is given, the first
                        // family whose name matches exactly, with case counted, is used and
                        // family_id is ignored.
                        if (!string.IsNullOrEmpty(famName))
                        {
                            family = new FilteredElementCollector(doc)
                                .OfClass(typeof(Family))
                                .Cast<Family>()
                                .FirstOrDefault(f => f.Name == famName);
                        }
                        else if (long.TryParse(GetQ(q, "family_id", ""), out var famId))
                        {
                            // The as-cast turns an id that belongs to a non-family element into
                            // null, which leads to the same "Family not found." error as an
                            // unmatched name.
                            family = doc.GetElement(new ElementId(famId)) as Family;
                        }
                        if (family == null) return JsonError("Family not found.");
                        // GetFamilySymbolIds yields every type of the family. Ids that do not
                        // resolve to a FamilySymbol are filtered out, so count reflects only the
                        // types actually resolved.
                        var types = family.GetFamilySymbolIds()
                            .Select(tid => doc.GetElement(tid) as FamilySymbol)
                            .Where(s => s != null)
                            .Select(s => new { id = s.Id.Value, name = s.Name })
                            .ToList();
                        return Ok(new { family = family.Name, count = types.Count, types });
                    }

                    case "/fabrication_services":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // GetFabricationConfiguration returns null when the model has no
                        // fabrication configuration, and every fabrication endpoint below stops on
                        // that null with an error.
                        var fc = Autodesk.Revit.DB.FabricationConfiguration.GetFabricationConfiguration(doc);
                        if (fc == null) return JsonError("No fabrication configuration loaded in this model.");
                        var svcs = new List<object>();
                        int total = 0;
                        // total increases only after a service has been described without an
                        // exception, so index is the position in the returned list, not in
                        // GetAllServices. A service that throws is left out entirely.
                        foreach (FabricationService s in fc.GetAllServices())
                        {
                            try
                            {
                                int btnCount = 0;
                                // Button counts are summed across palettes. A palette whose
                                // GetButtonCount throws contributes 0; for example, palettes
                                // holding 4, a throwing palette, and 6 give button_count 10.
                                for (int p = 0; p < s.PaletteCount; p++)
                                {
                                    try { btnCount += s.GetButtonCount(p); } catch {}
                                }
                                svcs.Add(new { index = total, id = s.ServiceId, name = s.Name, palette_count = s.PaletteCount, button_count = btnCount });
                                total++;
                            }
                            catch {}
                        }
                        return Ok(new { count = svcs.Count, services = svcs });
                    }

                    case "/loaded_pipe_services":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var fcLoaded = Autodesk.Revit.DB.FabricationConfiguration.GetFabricationConfiguration(doc);
                        if (fcLoaded == null) return JsonError("No fabrication configuration loaded.");
                        IList<FabricationService> loaded;
                        // GetAllLoadedServices is tried first. If it throws, the full
                        // GetAllServices list is used instead, so the result can then include
                        // services that are not loaded.
                        try { loaded = fcLoaded.GetAllLoadedServices(); } catch { loaded = fcLoaded.GetAllServices(); }
                        var pipeSvcs = new List<object>();
                        foreach (FabricationService s in loaded)
                        {
                            // Services with a null name are skipped, and IsMechPipeServiceName
                            // decides which of the remaining names count as pipe services. This
                            // list carries no index field, unlike /fabrication_services.
                            if (s?.Name == null || !IsMechPipeServiceName(s.Name)) continue;
                            int btnCount = 0;
                            for (int p = 0; p < s.PaletteCount; p++)
                            {
                                try { btnCount += s.GetButtonCount(p); } catch {}
                            }
                            pipeSvcs.Add(new { id = s.ServiceId, name = s.Name, palette_count = s.PaletteCount, button_count = btnCount });
                        }
                        return Ok(new { count = pipeSvcs.Count, services = pipeSvcs });
                    }

                    case "/electrical_route_log":
                    {
                        try
                        {
                            // The log is a file named ElectricalRoute.json under App.UserDataDir.
                            // It is read without opening any document, so this route also works
                            // when doc is null.
                            string logPath = Path.Combine(App.UserDataDir, "ElectricalRoute.json");
                            if (!File.Exists(logPath))
                                return JsonError("No electrical route log yet — run Import xlsx + Commit & Route first.");
                            // The file's text is returned exactly as stored, without going through
                            // Ok. Whatever is in the file becomes the response body unchanged, and
                            // it is not parsed or checked here.
                            return File.ReadAllText(logPath);
                        }
                        catch (Exception lex)
                        {
                            return JsonError("Failed to read log: " + lex.Message);
                        }
                    }

                    case "/fabrication_parts":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string svcFilter = GetQ(q, "service", "");
                        // hangers is lower-cased, so "True" and "TRUE" also restrict the list to
                        // hangers. Any other value, including an absent one, keeps all parts.
                        string hangersOnly = GetQ(q, "hangers", "").ToLowerInvariant();
                        var idFilter = new HashSet<long>();
                        // ids is a comma list such as "123, 456,abc". Each entry is trimmed and
                        // non-numeric entries are dropped, giving {123, 456}. If nothing parses,
                        // the set stays empty and no id filter is applied at all.
                        string idsStr = GetQ(q, "ids", "");
                        if (!string.IsNullOrEmpty(idsStr))
                            foreach (string x in idsStr.Split(','))
                                if (long.TryParse(x.Trim(), out var n)) idFilter.Add(n);

                        var parts = new FilteredElementCollector(doc)
                            .OfClass(typeof(FabricationPart))
                            .Cast<FabricationPart>()
                            .Where(p =>
                            {
                                // The three filters combine with AND. An empty id set or an empty
                                // service text disables that test, and the service test is a
                                // case-insensitive substring match against ServiceName.
                                if (idFilter.Count > 0 && !idFilter.Contains(p.Id.Value)) return false;
                                if (hangersOnly == "true" && !p.IsAHanger()) return false;
                                if (!string.IsNullOrEmpty(svcFilter) &&
                                    (p.ServiceName ?? "").IndexOf(svcFilter, StringComparison.OrdinalIgnoreCase) < 0) return false;
                                return true;
                            })
                            .Select(p =>
                            {
                                // Passing null as the view asks for the model bounding box. It
                                // feeds both the centre fallback below and the z_min and z_max
                                // fields, and it may be null.
                                var bb = p.get_BoundingBox(null);
                                // Representative point: the part's location (point or
                                // curve midpoint), else the bounding box centre.
                                XYZ pt = null;
                                // Location reads are guarded, so a throw leaves pt null and the
                                // part is reported with null x, y and z instead of being dropped.
                                try
                                {
                                    var lp = p.Location as LocationPoint;
                                    if (lp != null) pt = lp.Point;
                                    if (pt == null)
                                    {
                                        var lc = p.Location as LocationCurve;
                                        if (lc != null && lc.Curve != null)
                                            pt = lc.Curve.Evaluate(0.5, true);
                                    }
                                    // The centre is the average of the box corners; a box from
                                    // (2,4,8) to (4,6,10) gives (3,5,9).
                                    if (pt == null && bb != null)
                                        pt = (bb.Min + bb.Max) * 0.5;
                                }
                                catch { }

                                long hostId = 0L;
                                // hostId stays 0 when the part has no hosted info, has no host id,
                                // or the call throws.
                                try { hostId = p.GetHostedInfo()?.HostId?.Value ?? 0L; } catch { }

                                // Connector detail, only when connectors=true.
                                List<object> conns = null;
                                // The connectors flag is read again for every part inside the
                                // projection. connectors is null in the output unless the flag is
                                // "true" in any letter case, and it is an empty list when the part
                                // has no ConnectorManager or reading it throws.
                                if (GetQ(q, "connectors", "").ToLowerInvariant() == "true")
                                {
                                    conns = new List<object>();
                                    try
                                    {
                                        var mgr = p.ConnectorManager;
                                        if (mgr != null)
                                        {
                                            foreach (Connector c in mgr.Connectors)
                                            {
                                                // Round connectors expose Radius,
                                                // rectangular and oval ones Width/Height.
                                                double? rRadius = null, rWidth = null, rHeight = null;
                                                try
                                                {
                                                    // Only round, rectangular and oval profiles fill a
                                                    // size. Round fills radius, the other two fill width
                                                    // and height, and any other shape leaves all three
                                                    // null.
                                                    if (c.Shape == Autodesk.Revit.DB.ConnectorProfileType.Round)
                                                    {
                                                        rRadius = c.Radius;
                                                    }
                                                    else if (c.Shape == Autodesk.Revit.DB.ConnectorProfileType.Rectangular ||
                                                             c.Shape == Autodesk.Revit.DB.ConnectorProfileType.Oval)
                                                    {
                                                        rWidth = c.Width;
                                                        rHeight = c.Height;
                                                    }
                                                }
                                                catch { }

                                                // Origin is rounded to 4 decimals in internal feet.
                                                // id is the connector's own index on its part, not
                                                // an element id.
                                                conns.Add(new
                                                {
                                                    id = c.Id,
                                                    conn_type = c.ConnectorType.ToString(),
                                                    shape = c.Shape.ToString(),
                                                    origin = new[]
                                                    {
                                                        Math.Round(c.Origin.X, 4),
                                                        Math.Round(c.Origin.Y, 4),
                                                        Math.Round(c.Origin.Z, 4),
                                                    },
                                                    radius = rRadius,
                                                    width  = rWidth,
                                                    height = rHeight,
                                                    is_connected = c.IsConnected,
                                                });
                                            }
                                        }
                                    }
                                    catch { }
                                }

                                // z_min and z_max come from the bounding box alone, so they can be
                                // present even when x, y and z are null, and the reverse.
                                return new
                                {
                                    id = p.Id.Value,
                                    service = p.ServiceName ?? "",
                                    item_id = p.ItemCustomId,
                                    is_hanger = p.IsAHanger(),
                                    is_straight = p.IsAStraight(),
                                    host_id = hostId,
                                    x = pt == null ? (double?)null : Math.Round(pt.X, 4),
                                    y = pt == null ? (double?)null : Math.Round(pt.Y, 4),
                                    z = pt == null ? (double?)null : Math.Round(pt.Z, 4),
                                    z_min = bb == null ? (double?)null : Math.Round(bb.Min.Z, 4),
                                    z_max = bb == null ? (double?)null : Math.Round(bb.Max.Z, 4),
                                    connectors = conns,
                                };
                            })
                            .ToList();
                        return Ok(new { count = parts.Count, parts });
                    }

                    case "/connectors":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string eidConn = GetQ(q, "element_id", "");
                        // An empty or non-numeric element_id returns the same error before any
                        // element lookup is attempted.
                        if (string.IsNullOrEmpty(eidConn) || !long.TryParse(eidConn, out var connElemId))
                            return JsonError("Provide element_id (numeric).");
                        var connEl = doc.GetElement(new ElementId(connElemId));
                        if (connEl == null) return JsonError($"Element {connElemId} not found.");
                        // ConnectorDiagnosticService is given a one-element array. count reports
                        // the number of entries returned by DumpElements, not the number of
                        // elements passed in.
                        var connResults = new FentaRel.Services.ConnectorDiagnosticService(doc).DumpElements(new[] { connEl });
                        return Ok(new { count = connResults.Count, connectors = connResults });
                    }

                    case "/connectors_for_selection":
                    {
                        if (doc == null) return JsonError("No document open.");
                        if (uiApp?.ActiveUIDocument == null) return JsonError("No active UI doc.");
                        // The selection comes from the active UI document, while ids are resolved
                        // in doc. Ids that do not resolve are dropped below, so the dumped set can
                        // be smaller than the selection.
                        var sel = uiApp.ActiveUIDocument.Selection.GetElementIds();
                        if (sel == null || sel.Count == 0) return JsonError("Selection is empty.");
                        var els = sel.Select(id => doc.GetElement(id))
                                     .Where(e => e != null).ToList();
                        var svc = new FentaRel.Services.ConnectorDiagnosticService(doc);
                        var results = svc.DumpElements(els);
                        return Ok(new { count = results.Count, connectors = results });
                    }

                    case "/system_converter/systems":
                    {
                        if (doc == null) return JsonError("No document open.");
                        IList<FentaRel.Services.SystemConversion.SystemSummary> list;
                        try
                        {
                            // SystemScopeResolver is built per request. Any exception from it or
                            // from ListSystems is reported with the route prefix instead of
                            // reaching the outer catch.
                            var resolver = new FentaRel.Services.SystemConversion.SystemScopeResolver(doc);
                            list = resolver.ListSystems();
                        }
                        catch (Exception sex)
                        {
                            return JsonError($"system_converter/systems failed: {sex.Message}");
                        }
                        var systems = new List<object>();
                        foreach (var s in list)
                        {
                            // Null summaries are skipped. Null strings in a summary become empty
                            // strings, while the counts and flags are copied as they are.
                            if (s == null) continue;
                            systems.Add(new
                            {
                                system_id        = s.SystemId,
                                name             = s.Name ?? "",
                                classification   = s.Classification ?? "",
                                domain           = s.Domain ?? "",
                                design_count     = s.DesignCount,
                                fab_count        = s.FabCount,
                                terminal_count   = s.TerminalCount,
                                has_design_parts = s.HasDesignParts,
                                has_fab_parts    = s.HasFabricationParts,
                                is_multiple_network = s.IsMultipleNetwork,
                                network_count    = s.NetworkCount,
                                is_empty            = s.IsEmpty,
                            });
                        }
                        return Ok(new { count = systems.Count, systems });
                    }

                    case "/connectors_scan":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string catScan = GetQ(q, "category", "Mechanical Equipment");
                        int limitScan = 50;
                        // int.TryParse writes 0 when parsing fails, so a non-numeric limit becomes
                        // 0 and the next line resets it to 50. Negative limits are reset the same
                        // way.
                        int.TryParse(GetQ(q, "limit", "50"), out limitScan);
                        if (limitScan <= 0) limitScan = 50;

                        // The key lookup ignores case, so "pipe fitting" selects OST_PipeFitting.
                        // Only these five names are accepted here; the wider CategoryMap is not
                        // consulted.
                        var catMapScan = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["Mechanical Equipment"] = BuiltInCategory.OST_MechanicalEquipment,
                            ["Pipe Accessory"]       = BuiltInCategory.OST_PipeAccessory,
                            ["Pipe Fitting"]         = BuiltInCategory.OST_PipeFitting,
                            ["Plumbing Fixtures"]    = BuiltInCategory.OST_PlumbingFixtures,
                            ["Specialty Equipment"]  = BuiltInCategory.OST_SpecialityEquipment,
                        };
                        if (!catMapScan.TryGetValue(catScan, out var bicScan))
                        {
                            return JsonError($"Unknown category. Try: {string.Join(", ", catMapScan.Keys)}");
                        }

                        var scanSvc = new FentaRel.Services.ConnectorDiagnosticService(doc);
                        // The scan runs inside a TransactionGroup, and RollBack follows
                        // unconditionally after it. Any transactions ScanLoadedFamilySymbols
                        // commits are therefore discarded and the model is left as it was, while
                        // the collected entries stay in memory.
                        using (var tgScan = new Autodesk.Revit.DB.TransactionGroup(doc, "MCP connectors_scan"))
                        {
                            tgScan.Start();
                            var all = scanSvc.ScanLoadedFamilySymbols(new[] { bicScan });
                            tgScan.RollBack();
                            // The limit is applied after the whole scan, so it trims the response
                            // but not the work done; for example, 120 entries with limit 50 return
                            // the first 50.
                            if (all.Count > limitScan) all = all.Take(limitScan).ToList();
                            return Ok(new { category = catScan, count = all.Count, entries = all });
                        }
                    }

                    case "/equipment_role":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string eidRole = GetQ(q, "element_id", "");
                        if (string.IsNullOrEmpty(eidRole) || !long.TryParse(eidRole, out var roleElemId))
                            return JsonError("Provide element_id (numeric).");
                        // The as-cast makes a missing element and a non-family element give the
                        // same "not a FamilyInstance" error.
                        var equip = doc.GetElement(new ElementId(roleElemId)) as FamilyInstance;
                        if (equip == null) return JsonError($"Element {roleElemId} is not a FamilyInstance.");
                        var roles = new List<object>();
                        var cm = equip.MEPModel?.ConnectorManager;
                        // Equipment without an MEP model or connector manager still returns
                        // success, with an empty roles list and a note.
                        if (cm == null) return Ok(new { count = 0, roles, note = "No MEPModel/ConnectorManager." });

                        var openPipe = new List<Connector>();
                        foreach (Connector c in cm.Connectors)
                        {
                            // Only unconnected End connectors in the piping domain are candidates.
                            // Curve connectors, already connected ends and duct or electrical
                            // connectors are ignored.
                            if (c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainPiping && !c.IsConnected)
                                openPipe.Add(c);
                        }

                        Connector suction = null, discharge = null;
                        foreach (Connector c in openPipe)
                        {
                            FlowDirectionType dir;
                            // A connector whose Direction read throws is treated as Bidirectional,
                            // so it gets neither tagged role and can only be assigned by the Z
                            // fallback below.
                            try { dir = c.Direction; } catch { dir = FlowDirectionType.Bidirectional; }
                            // The first open In connector becomes suction and the first open Out
                            // connector becomes discharge. Further connectors with the same
                            // direction are ignored.
                            if (suction == null && dir == FlowDirectionType.In) suction = c;
                            if (discharge == null && dir == FlowDirectionType.Out) discharge = c;
                        }
                        if (suction != null)
                            roles.Add(new
                            {
                                role = "Suction",
                                connector_index = IndexOfConn(cm, suction),
                                origin = XyzObj(suction.Origin),
                                direction = XyzObj(suction.CoordinateSystem.BasisZ),
                                flow = "In",
                                radius = SafeRadius(suction),
                            });
                        if (discharge != null)
                            roles.Add(new
                            {
                                role = "Discharge",
                                connector_index = IndexOfConn(cm, discharge),
                                origin = XyzObj(discharge.Origin),
                                direction = XyzObj(discharge.CoordinateSystem.BasisZ),
                                flow = "Out",
                                radius = SafeRadius(discharge),
                            });
                        // The Z fallback runs only when no direction produced a role and exactly
                        // two open pipe ends exist. The lower end is called Suction and the higher
                        // Discharge; for example, ends at Z 1.5 and 3.0 give Suction at 1.5. With
                        // one tagged role, or with three untagged ends, no fallback is made.
                        if (roles.Count == 0 && openPipe.Count == 2)
                        {
                            // OrderBy is stable, so two ends at the same Z keep their enumeration
                            // order and the first enumerated becomes Suction.
                            var byZ = openPipe.OrderBy(c => c.Origin.Z).ToList();
                            string[] fallbackRoles = { "Suction", "Discharge" };
                            for (int k = 0; k < 2; k++)
                            {
                                roles.Add(new
                                {
                                    role = fallbackRoles[k],
                                    connector_index = IndexOfConn(cm, byZ[k]),
                                    origin = XyzObj(byZ[k].Origin),
                                    direction = XyzObj(byZ[k].CoordinateSystem.BasisZ),
                                    flow = SafeDir(byZ[k]),
                                    radius = SafeRadius(byZ[k]),
                                    note = "Z-fallback (Direction not tagged)",
                                });
                            }
                        }
                        // open_pipe_connectors lets a client tell an empty roles list caused by
                        // zero open ends apart from one caused by untagged ends when there were
                        // not exactly two.
                        return Ok(new
                        {
                            element_id = roleElemId,
                            family = equip.Symbol?.Family?.Name,
                            type = equip.Symbol?.Name,
                            open_pipe_connectors = openPipe.Count,
                            roles,
                        });
                    }

                    case "/find_elements":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string catFind = GetQ(q, "category", "Mechanical Equipment");
                        string nameFind = GetQ(q, "name_contains", "");
                        // As in /connectors_scan, a failed parse yields 0, and the next line turns
                        // 0 or a negative limit into 50.
                        int.TryParse(GetQ(q, "limit", "50"), out var limitFind);
                        if (limitFind <= 0) limitFind = 50;

                        var catMapFind = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["Mechanical Equipment"] = BuiltInCategory.OST_MechanicalEquipment,
                            ["Pipe Accessory"]       = BuiltInCategory.OST_PipeAccessory,
                            ["Pipe Fitting"]         = BuiltInCategory.OST_PipeFitting,
                            ["Plumbing Fixtures"]    = BuiltInCategory.OST_PlumbingFixtures,
                            ["Specialty Equipment"]  = BuiltInCategory.OST_SpecialityEquipment,
                        };
                        if (!catMapFind.TryGetValue(catFind, out var bicFind))
                            return JsonError($"Unknown category. Try: {string.Join(", ", catMapFind.Keys)}");

                        string needle = (nameFind ?? "").ToLowerInvariant();
                        var found = new List<object>();
                        // The collector is enumerated lazily, so the break at the limit stops the
                        // walk early and no total count is computed.
                        foreach (Element fe in new FilteredElementCollector(doc).OfCategory(bicFind).WhereElementIsNotElementType())
                        {
                            // Only family instances carry a family and a symbol name. For other
                            // elements the family is empty and the type falls back to the
                            // element's own name.
                            string feFamily = fe is FamilyInstance fiFam ? (fiFam.Symbol?.Family?.Name ?? "") : "";
                            string feType = fe is FamilyInstance fiType ? (fiType.Symbol?.Name ?? "") : (fe.Name ?? "");
                            // The search text joins name, family and type; for example, "Pump-1 |
                            // Base Mounted Pump | 50 GPM" lower-cased. A name_contains of
                            // "mounted" then matches through the family part. An empty needle
                            // matches everything.
                            string hay = $"{fe.Name} | {feFamily} | {feType}".ToLowerInvariant();
                            if (needle.Length > 0 && !hay.Contains(needle)) continue;
                            found.Add(new
                            {
                                id = fe.Id.Value,
                                name = fe.Name,
                                family = feFamily,
                                type = feType,
                                level = (doc.GetElement(fe.LevelId) as Level)?.Name,
                            });
                            // count can never exceed the limit, because adding the limit-th match
                            // ends the loop.
                            if (found.Count >= limitFind) break;
                        }
                        return Ok(new { category = catFind, name_contains = nameFind, count = found.Count, elements = found });
                    }

                    case "/family_symbols":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string catSym = GetQ(q, "category", "Mechanical Equipment");
                        string nameSym = GetQ(q, "name_contains", "");
                        int.TryParse(GetQ(q, "limit", "100"), out var limitSym);
                        // A failed parse yields 0 here, and 0 or a negative limit becomes 100.
                        if (limitSym <= 0) limitSym = 100;

                        var catMapSym = new Dictionary<string, BuiltInCategory>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["Mechanical Equipment"] = BuiltInCategory.OST_MechanicalEquipment,
                            ["Pipe Accessory"]       = BuiltInCategory.OST_PipeAccessory,
                            ["Pipe Fitting"]         = BuiltInCategory.OST_PipeFitting,
                            ["Plumbing Fixtures"]    = BuiltInCategory.OST_PlumbingFixtures,
                            ["Specialty Equipment"]  = BuiltInCategory.OST_SpecialityEquipment,
                        };
                        if (!catMapSym.TryGetValue(catSym, out var bicSym))
                            return JsonError($"Unknown category. Try: {string.Join(", ", catMapSym.Keys)}");

                        string symNeedle = (nameSym ?? "").ToLowerInvariant();
                        var symbols = new FilteredElementCollector(doc)
                            .OfClass(typeof(FamilySymbol))
                            .Cast<FamilySymbol>()
                            .Where(s => s.Category != null && s.Category.Id.Value == (long)bicSym)
                            .ToList();
                        var symList = new List<object>();
                        foreach (FamilySymbol fs in symbols)
                        {
                            string fsFamily = fs.Family?.Name ?? "";
                            string fsName = fs.Name ?? "";
                            // Only family and type names are searched here, joined as "family |
                            // type" and lower-cased before the substring test.
                            string hay = (fsFamily + " | " + fsName).ToLowerInvariant();
                            if (symNeedle.Length > 0 && !hay.Contains(symNeedle)) continue;
                            // is_active reports whether the symbol has been activated in the
                            // model; the symbol is listed either way.
                            symList.Add(new { id = fs.Id.Value, family = fsFamily, name = fsName, is_active = fs.IsActive });
                            if (symList.Count >= limitSym) break;
                        }
                        return Ok(new { category = catSym, name_contains = nameSym, count = symList.Count, symbols = symList });
                    }

                    case "/chain_continue":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // This route needs the request body itself and re-parses it, so bad JSON
                        // is reported with the parser's message rather than falling back to an
                        // empty object as jbody does.
                        if (string.IsNullOrEmpty(body)) return JsonError("POST body required.");
                        JObject chainBody;
                        try { chainBody = JObject.Parse(body); }
                        catch (Exception pex) { return JsonError("Bad JSON: " + pex.Message); }

                        // A missing start_element_id becomes -1, and zero or negative values are
                        // rejected. A token that cannot convert to long throws and ends in the
                        // outer catch.
                        long startId = chainBody["start_element_id"]?.Value<long>() ?? -1L;
                        if (startId <= 0L) return JsonError("start_element_id required.");
                        // A missing start_connector_index is passed to ContinueChain as -1
                        // unchanged; its meaning is decided inside that service.
                        int startConn = chainBody["start_connector_index"]?.Value<int>() ?? -1;
                        var chain = ParseChainSteps(chainBody["chain"] as JArray);
                        // ParseChainSteps receives null when chain is absent or not an array. Both
                        // a null and an empty result are rejected before any transaction starts.
                        if (chain == null || chain.Count == 0) return JsonError("chain is empty.");

                        // Defaults apply when fields are absent: service id -1 and straight
                        // keyword "straight". connector_chains goes through ParseConnectorBindings
                        // in the same way chain goes through ParseChainSteps.
                        var chainCfg = new FentaRel.Services.FabHeaderConfig
                        {
                            DefaultServiceId = chainBody["default_service_id"]?.Value<int>() ?? -1,
                            DefaultStraightKeyword = chainBody["default_straight_keyword"]?.Value<string>() ?? "straight",
                            ConnectorChains = ParseConnectorBindings(chainBody["connector_chains"] as JArray),
                        };
                        // The service is built with the document's active view, so whatever it
                        // does with the view depends on which view is active when the request
                        // arrives.
                        var chainSvc = new FentaRel.Services.EquipmentHeaderService(doc, doc.ActiveView);
                        FentaRel.Services.FabHeaderResult chainRes;
                        // The transactions that ContinueChain runs are grouped. On success,
                        // Assimilate merges them into one undo step; otherwise RollBack discards
                        // all of them, so a failed chain leaves no partial parts behind.
                        using (var tgChain = new TransactionGroup(doc, "MCP chain_continue"))
                        {
                            tgChain.Start();
                            chainRes = chainSvc.ContinueChain(new ElementId(startId), startConn, chain, chainCfg);
                            if (chainRes.Success) tgChain.Assimilate();
                            else tgChain.RollBack();
                        }
                        // The response is built through Ok even when Success is false; the client
                        // must read success and message to tell the outcome. Created ids are sent
                        // as long values.
                        return Ok(new
                        {
                            success = chainRes.Success,
                            message = chainRes.Message,
                            coupling_count = chainRes.CouplingCount,
                            created_part_ids = chainRes.CreatedPartIds.Select(id => id.Value).ToList(),
                            warnings = chainRes.Warnings,
                        });
                    }

                    case "/build_fab_header":
                    {
                        if (doc == null) return JsonError("No document open.");
                        if (string.IsNullOrEmpty(body)) return JsonError("POST body required.");
                        JObject headerBody;
                        try { headerBody = JObject.Parse(body); }
                        catch (Exception hex) { return JsonError("Bad JSON: " + hex.Message); }

                        var equipIds = headerBody["equipment_ids"] as JArray;
                        // equipment_ids must be a non-empty JSON array; a missing field, a
                        // non-array value and an empty array all give this error.
                        if (equipIds == null || equipIds.Count == 0) return JsonError("equipment_ids array required.");
                        var equipment = new List<FamilyInstance>();
                        foreach (JToken tok in equipIds)
                        {
                            // Each token's text is parsed, so ids may be JSON numbers or numeric
                            // strings. Unparsable ids, and ids that do not resolve to a
                            // FamilyInstance, are skipped without any warning.
                            if (!long.TryParse(tok.ToString(), out var eqId)) continue;
                            if (doc.GetElement(new ElementId(eqId)) is FamilyInstance eqInst)
                                equipment.Add(eqInst);
                        }
                        // The header is attempted only when at least one id resolved to a family
                        // instance; partial lists go ahead with whatever was found.
                        if (equipment.Count == 0) return JsonError("No FamilyInstance found from equipment_ids.");

                        // auto_extend defaults to true. The suction, discharge and default chains
                        // are each parsed separately, and any of them may be absent; how absent
                        // chains are treated is left to CreateFabHeader.
                        var headerCfg = new FentaRel.Services.FabHeaderConfig
                        {
                            DefaultServiceId = headerBody["default_service_id"]?.Value<int>() ?? -1,
                            DefaultStraightKeyword = headerBody["default_straight_keyword"]?.Value<string>() ?? "straight",
                            AutoExtend = headerBody["auto_extend"]?.Value<bool>() ?? true,
                            SuctionChain = ParseChainSteps(headerBody["suction_chain"] as JArray),
                            DischargeChain = ParseChainSteps(headerBody["discharge_chain"] as JArray),
                            DefaultChain = ParseChainSteps(headerBody["default_chain"] as JArray),
                            ConnectorChains = ParseConnectorBindings(headerBody["connector_chains"] as JArray),
                        };
                        var headerSvc = new FentaRel.Services.EquipmentHeaderService(doc, doc.ActiveView);
                        FentaRel.Services.FabHeaderResult headerRes;
                        // Same grouping rule as /chain_continue: the group is kept as one undoable
                        // step only when CreateFabHeader reports success, and rolled back
                        // otherwise.
                        using (var tgHeader = new TransactionGroup(doc, "MCP build_fab_header"))
                        {
                            tgHeader.Start();
                            headerRes = headerSvc.CreateFabHeader(equipment, headerCfg);
                            if (headerRes.Success) tgHeader.Assimilate();
                            else tgHeader.RollBack();
                        }
                        return Ok(new
                        {
                            success = headerRes.Success,
                            message = headerRes.Message,
                            coupling_count = headerRes.CouplingCount,
                            created_part_ids = headerRes.CreatedPartIds.Select(id => id.Value).ToList(),
                            warnings = headerRes.Warnings,
                        });
                    }

                    case "/fabrication_part_types":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // Only a non-integer service_id hits this error. An id that parses but
                        // matches no service gets the not-found error below instead.
                        if (!int.TryParse(GetQ(q, "service_id", "0"), out var svcIdPt))
                            return JsonError("Provide service_id.");
                        var fcServ = Autodesk.Revit.DB.FabricationConfiguration.GetFabricationConfiguration(doc);
                        if (fcServ == null) return JsonError("No fabrication configuration loaded.");

                        Autodesk.Revit.DB.FabricationService svc = null;
                        // The services are searched in order, and the first one with a matching
                        // ServiceId is used.
                        foreach (Autodesk.Revit.DB.FabricationService s in fcServ.GetAllServices())
                            if (s.ServiceId == svcIdPt)
                            { svc = s; break; }
                        if (svc == null) return JsonError($"Service with id={svcIdPt} not found.");

                        var listPartTypes = new List<object>();
                        // flatIndex advances for every button position, including ones whose
                        // GetButton throws, so it keeps each button's position across palettes.
                        // With palettes of 3 and 2 buttons, palette 1 button 0 gets index 3. A
                        // palette whose GetButtonCount throws contributes nothing.
                        int flatIndex = 0;
                        for (int p = 0; p < svc.PaletteCount; p++)
                        {
                            int pn2 = 0;
                            try { pn2 = svc.GetButtonCount(p); } catch {}
                            for (int b = 0; b < pn2; b++)
                            {
                                try
                                {
                                    var btn = svc.GetButton(p, b);
                                    listPartTypes.Add(new
                                    {
                                        index         = flatIndex,
                                        palette_index = p,
                                        button_index  = b,
                                        button_name   = btn.Name
                                    });
                                }
                                catch {}
                                // The increment sits outside the try so that a skipped button
                                // still consumes its index, and later entries keep matching
                                // positions.
                                flatIndex++;
                            }
                        }
                        return Ok(new { service_id = svcIdPt, service_name = svc.Name, count = listPartTypes.Count, entries = listPartTypes });
                    }

                    case "/fab_button_conditions":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // Each of the three indexes must parse as an integer. The first one that
                        // fails returns its own error before the configuration is read.
                        if (!int.TryParse(GetQ(q, "service_id", "0"), out var condSvcId)) return JsonError("Provide service_id.");
                        if (!int.TryParse(GetQ(q, "palette_index", "0"), out var condPal)) return JsonError("Provide palette_index.");
                        if (!int.TryParse(GetQ(q, "button_index", "0"), out var condBtn)) return JsonError("Provide button_index.");
                        var fcCond = Autodesk.Revit.DB.FabricationConfiguration.GetFabricationConfiguration(doc);
                        if (fcCond == null) return JsonError("No fabrication configuration loaded.");

                        FabricationService condSvc = null;
                        foreach (FabricationService s in fcCond.GetAllServices())
                            if (s.ServiceId == condSvcId) { condSvc = s; break; }
                        if (condSvc == null) return JsonError($"Service with id={condSvcId} not found.");

                        FabricationServiceButton condButton = null;
                        // An out-of-range palette or button index that makes GetButton throw is
                        // turned into null, and so reported as "Button not found" rather than as
                        // an exception.
                        try { condButton = condSvc.GetButton(condPal, condBtn); } catch {}
                        if (condButton == null) return JsonError("Button not found at given palette/button index.");

                        int condCount = 0;
                        // A throwing ConditionCount leaves 0, so the response lists no conditions
                        // but still names the button.
                        try { condCount = condButton.ConditionCount; } catch {}
                        var conditions = new List<object>();
                        for (int ci = 0; ci < condCount; ci++)
                        {
                            string desc = "";
                            try { desc = condButton.GetConditionDescription(ci) ?? ""; } catch {}
                            // ParseMaxSizePublic turns the condition's description text into a
                            // size. Positive infinity marks a condition with no upper bound.
                            double maxSize = FentaRel.Services.HangerConditionPicker.ParseMaxSizePublic(desc);
                            // For a parsed size of 0.5, max_size is 0.5 and max_size_in is 6. For
                            // positive infinity both are null and unbounded is true.
                            bool unbounded = double.IsPositiveInfinity(maxSize);
                            conditions.Add(new
                            {
                                index = ci,
                                description = desc,
                                max_size = unbounded ? (double?)null : maxSize,
                                max_size_in = unbounded ? (double?)null : maxSize * 12d,
                                unbounded,
                            });
                        }
                        return Ok(new
                        {
                            service_id = condSvcId,
                            service_name = condSvc.Name,
                            palette_index = condPal,
                            button_index = condBtn,
                            button_name = condButton.Name,
                            condition_count = condCount,
                            conditions,
                        });
                    }

                    case "/probe_hosted_info":
                    {
                        if (doc == null) return JsonError("No document open.");
                        if (!long.TryParse(GetQ(q, "element_id", ""), out var probeId)) return JsonError("Provide element_id.");
                        // The as-cast makes a missing element and a non-fabrication element give
                        // the same error.
                        var probePart = doc.GetElement(new ElementId(probeId)) as FabricationPart;
                        if (probePart == null) return JsonError("Element is not a FabricationPart.");
                        var hosted = probePart.GetHostedInfo();
                        // Parts without hosted info return only the flag, so the reflection below
                        // runs only when there is something to inspect.
                        if (hosted == null) return Ok(new { has_hosted_info = false });

                        // Non-public members are included so that the listings show everything the
                        // runtime types expose.
                        var allMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                        // DeclaredOnly restricts method listings to members declared on the exact
                        // runtime type, leaving out inherited ones such as those from object.
                        var declaredMembers = allMembers | BindingFlags.DeclaredOnly;
                        // Each method is summarised as its name, return type, visibility and a
                        // single parameter string such as "ElementId hostId, Boolean flag".
                        Func<MethodInfo, object> describeMethod = mi =>
                        {
                            var ps = mi.GetParameters();
                            return new
                            {
                                name = mi.Name,
                                return_type = mi.ReturnType.FullName,
                                is_public = mi.IsPublic,
                                param_count = ps.Length,
                                parameters = string.Join(", ", ps.Select(pp => pp.ParameterType.Name + " " + pp.Name)),
                            };
                        };
                        Func<PropertyInfo, object> describeProperty = pr => new
                        {
                            name = pr.Name,
                            type = pr.PropertyType.FullName,
                            can_read = pr.CanRead,
                            can_write = pr.CanWrite,
                        };

                        var hostedProps = new List<object>();
                        // Every property value is read through reflection. A getter that throws,
                        // such as an indexer read without arguments, is kept with value "ERR:"
                        // plus the exception message instead of failing the probe.
                        foreach (PropertyInfo pr in hosted.GetType().GetProperties(allMembers))
                        {
                            object val = null;
                            string err = null;
                            try { val = pr.GetValue(hosted); } catch (Exception vex) { err = vex.Message; }
                            hostedProps.Add(new
                            {
                                name = pr.Name,
                                type = pr.PropertyType.FullName,
                                can_read = pr.CanRead,
                                can_write = pr.CanWrite,
                                value = val?.ToString() ?? (err != null ? "ERR:" + err : null),
                            });
                        }

                        // Unlike the properties, methods of the hosted-info object are limited to
                        // those declared on its own type.
                        var hostedMethods = hosted.GetType().GetMethods(declaredMembers).Select(describeMethod).ToList();

                        // Methods of the part are searched including inherited ones, and kept only
                        // when "Host" appears anywhere in their name, in any letter case.
                        var partHostMethods = probePart.GetType().GetMethods(allMembers)
                            .Where(mi => mi.Name.IndexOf("Host", StringComparison.OrdinalIgnoreCase) >= 0)
                            .Select(describeMethod)
                            .ToList();

                        var rodMethods = new List<object>();
                        var rodProps = new List<object>();
                        try
                        {
                            // Rod info is optional. When it is null or the call throws, both rod
                            // lists stay empty and the probe continues.
                            var rod = probePart.GetRodInfo();
                            if (rod != null)
                            {
                                rodMethods.AddRange(rod.GetType().GetMethods(declaredMembers).Select(describeMethod));
                                rodProps.AddRange(rod.GetType().GetProperties(allMembers).Select(describeProperty));
                            }
                        }
                        catch {}

                        var connMethods = new List<object>();
                        var connWritable = new List<object>();
                        try
                        {
                            // Only the first connector is inspected, on the assumption that all
                            // connectors share one runtime type. A part without connectors leaves
                            // both lists empty.
                            Connector first = null;
                            foreach (object co in probePart.ConnectorManager.Connectors)
                            {
                                first = (Connector)co;
                                break;
                            }
                            if (first != null)
                            {
                                foreach (MethodInfo mi in first.GetType().GetMethods(declaredMembers))
                                {
                                    string mn = mi.Name;
                                    // Methods are kept when their names start with "Set" or
                                    // "Move", compared case-sensitively, or contain "Origin",
                                    // "Position" or "Location" in any letter case.
                                    if (mn.StartsWith("Set") || mn.StartsWith("Move") ||
                                        mn.IndexOf("Origin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        mn.IndexOf("Position", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        mn.IndexOf("Location", StringComparison.OrdinalIgnoreCase) >= 0)
                                        connMethods.Add(describeMethod(mi));
                                }
                                // Of the connector's properties, only those with a setter are
                                // listed.
                                foreach (PropertyInfo pr in first.GetType().GetProperties(allMembers))
                                    if (pr.CanWrite) connWritable.Add(describeProperty(pr));
                            }
                        }
                        catch {}

                        // host_id is read from the hosted-info object directly, without the guard
                        // used in /fabrication_parts.
                        return Ok(new
                        {
                            has_hosted_info = true,
                            type = hosted.GetType().FullName,
                            host_id = hosted.HostId.Value,
                            properties = hostedProps,
                            methods = hostedMethods,
                            part_host_methods = partHostMethods,
                            rod_info_methods = rodMethods,
                            rod_info_properties = rodProps,
                            connector_methods = connMethods,
                            connector_writable_properties = connWritable,
                        });
                    }

                    case "/dump_fab_service":
                    {
                        if (doc == null) return JsonError("No document open.");
                        if (!int.TryParse(GetQ(q, "service_id", "0"), out var dumpSvcId)) return JsonError("Provide service_id.");
                        var fcDump = Autodesk.Revit.DB.FabricationConfiguration.GetFabricationConfiguration(doc);
                        if (fcDump == null) return JsonError("No fabrication configuration loaded.");

                        FabricationService dumpSvc = null;
                        foreach (FabricationService s in fcDump.GetAllServices())
                            if (s.ServiceId == dumpSvcId) { dumpSvc = s; break; }
                        if (dumpSvc == null) return JsonError($"Service id={dumpSvcId} not found.");

                        var palettes = new List<object>();
                        // Palettes that throw on GetButtonCount appear with button_count 0 and an
                        // empty buttons list.
                        for (int p = 0; p < dumpSvc.PaletteCount; p++)
                        {
                            int btnCount = 0;
                            try { btnCount = dumpSvc.GetButtonCount(p); } catch {}
                            var buttons = new List<object>();
                            for (int b = 0; b < btnCount; b++)
                            {
                                FabricationServiceButton button = null;
                                try { button = dumpSvc.GetButton(p, b); } catch {}
                                // Buttons whose GetButton throws are skipped, so a palette's
                                // buttons list can be shorter than its button_count.
                                if (button == null) continue;
                                int condCount = 0;
                                try { condCount = button.ConditionCount; } catch {}
                                var conds = new List<object>();
                                for (int ci = 0; ci < condCount; ci++)
                                {
                                    string desc = "";
                                    try { desc = button.GetConditionDescription(ci) ?? ""; } catch {}
                                    // Only the inch value is reported here. It is the parsed size
                                    // times 12, or null when the condition has no upper bound.
                                    double maxSize = FentaRel.Services.HangerConditionPicker.ParseMaxSizePublic(desc);
                                    conds.Add(new
                                    {
                                        index = ci,
                                        description = desc,
                                        max_size_in = double.IsPositiveInfinity(maxSize) ? (double?)null : maxSize * 12d,
                                    });
                                }
                                buttons.Add(new { button_index = b, name = button.Name, condition_count = condCount, conditions = conds });
                            }
                            palettes.Add(new { palette_index = p, button_count = btnCount, buttons });
                        }
                        return Ok(new { service_id = dumpSvcId, service_name = dumpSvc.Name, palette_count = dumpSvc.PaletteCount, palettes });
                    }

                    case "/views":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var views = new FilteredElementCollector(doc)
                            .OfClass(typeof(View))
                            .Cast<View>()
                            .Where(v => !v.IsTemplate)
                            .Select(v => new { id = v.Id.Value, name = v.Name, view_type = v.ViewType.ToString(), level = v.GenLevel?.Name })
                            .ToList();
                        return Ok(new { count = views.Count, views });
                    }

                    case "/tags":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var tags = new FilteredElementCollector(doc)
                            .OfClass(typeof(IndependentTag))
                            .Cast<IndependentTag>()
                            .Select(t => new { id = t.Id.Value, owner_view_id = t.OwnerViewId.Value })
                            .ToList();
                        return Ok(new { count = tags.Count, tags });
                    }

                    case "/rooms":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var rooms = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Rooms)
                            .WhereElementIsNotElementType()
                            .Select(r => new { id = r.Id.Value, name = r.Name, level = (r.Document.GetElement(r.LevelId) as Level)?.Name })
                            .ToList();
                        return Ok(new { count = rooms.Count, rooms });
                    }

                    case "/schedules":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var schedules = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewSchedule))
                            .Cast<ViewSchedule>()
                            .Where(s => !s.IsTemplate)
                            .Select(s => new { id = s.Id.Value, name = s.Name })
                            .ToList();
                        return Ok(new { count = schedules.Count, schedules });
                    }

                    case "/wall_types":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var wallTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(WallType))
                            .Select(wt => new { id = wt.Id.Value, name = wt.Name })
                            .ToList();
                        return Ok(new { count = wallTypes.Count, wall_types = wallTypes });
                    }

                    case "/parts":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var partList = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Parts)
                            .WhereElementIsNotElementType()
                            .Select(p => new { id = p.Id.Value, name = p.Name })
                            .ToList();
                        return Ok(new { count = partList.Count, parts = partList });
                    }

                    case "/coordination":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // The response is assembled as a JObject so each section can be filled, or
                        // replaced by an error field, on its own. A failure in one section leaves
                        // the other section in place.
                        var coord = new JObject();
                        try
                        {
                            // Non-workshared models get an empty worksets array plus a note, so
                            // clients always find the worksets key unless the read throws.
                            if (doc.IsWorkshared)
                            {
                                // Only user worksets are listed, and their ids are reported
                                // through IntegerValue.
                                var worksets = new FilteredWorksetCollector(doc)
                                    .OfKind(WorksetKind.UserWorkset)
                                    .Select(w => new { id = w.Id.IntegerValue, name = w.Name })
                                    .ToList();
                                coord["worksets"] = JArray.FromObject(worksets);
                            }
                            else
                            {
                                coord["worksets"] = new JArray();
                                coord["worksets_note"] = "Model is not workshared.";
                            }
                        }
                        catch (Exception wex)
                        {
                            coord["worksets_error"] = wex.Message;
                        }
                        try
                        {
                            // Link instances in the host model are listed by id and name; the
                            // linked documents themselves are not opened here.
                            var links = new FilteredElementCollector(doc)
                                .OfClass(typeof(RevitLinkInstance))
                                .Select(l => new { id = l.Id.Value, name = l.Name })
                                .ToList();
                            coord["linked_models"] = JArray.FromObject(links);
                        }
                        catch (Exception lkex)
                        {
                            coord["linked_models_error"] = lkex.Message;
                        }
                        return Ok(coord);
                    }

                    case "/linked_elements":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string catLinked = GetQ(q, "category", "Structural Framing");
                        // An unknown category gives null here, which makes every link skip below.
                        // The response is then an empty list with count 0 rather than an error.
                        var bicLinked = CategoryMap(catLinked);
                        var linkedItems = new List<object>();
                        foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList())
                        {
                            try
                            {
                                var linkDoc = link.GetLinkDocument();
                                // Unloaded links return a null document and are skipped, as are
                                // all links when the category is unknown.
                                if (linkDoc == null || !bicLinked.HasValue) continue;
                                var tf = link.GetTotalTransform();
                                // At most 200 elements are taken from each linked document, so
                                // count can reach 200 times the number of loaded links.
                                foreach (Element le in new FilteredElementCollector(linkDoc).OfCategory(bicLinked.Value).WhereElementIsNotElementType().ToList().Take(200))
                                {
                                    try
                                    {
                                        var lbb = le.get_BoundingBox(null);
                                        if (lbb == null) continue;
                                        // The box corners are moved into host coordinates with the
                                        // link's total transform, so z_min and z_max are
                                        // comparable with host-model elevations.
                                        XYZ lmin = tf.OfPoint(lbb.Min);
                                        XYZ lmax = tf.OfPoint(lbb.Max);
                                        linkedItems.Add(new
                                        {
                                            id = le.Id.Value,
                                            name = le.Name ?? le.Id.ToString(),
                                            link = link.Name,
                                            z_min = Math.Round(lmin.Z, 4),
                                            z_max = Math.Round(lmax.Z, 4),
                                        });
                                    }
                                    catch {}
                                }
                            }
                            catch {}
                        }
                        return Ok(new { category = catLinked, count = linkedItems.Count, elements = linkedItems });
                    }

                    case "/clash_check":
                    {
                        if (doc == null) return JsonError("No document open.");
                        if (!long.TryParse(GetQ(q, "element_id", ""), out var clashId)) return JsonError("Provide element_id.");
                        var clashEl = doc.GetElement(new ElementId(clashId));
                        if (clashEl == null) return JsonError("Element not found.");
                        var cbb = clashEl.get_BoundingBox(null);
                        // Elements without a model bounding box cannot be clash-checked and get an
                        // error.
                        if (cbb == null) return JsonError("Element has no bounding box.");
                        // The box is grown by 0.5 ft on every side for the coarse search; a box
                        // from (10,20,5) to (12,22,8) becomes (9.5,19.5,4.5) to (12.5,22.5,8.5).
                        var outline = new Outline(
                            new XYZ(cbb.Min.X - 0.5, cbb.Min.Y - 0.5, cbb.Min.Z - 0.5),
                            new XYZ(cbb.Max.X + 0.5, cbb.Max.Y + 0.5, cbb.Max.Z + 0.5));
                        // This first pass is a cheap box-overlap test. The real geometric test
                        // runs per candidate below.
                        var nearby = new FilteredElementCollector(doc)
                            .WherePasses(new BoundingBoxIntersectsFilter(outline))
                            .WhereElementIsNotElementType()
                            .ToList();
                        var clashes = new List<object>();
                        foreach (Element other in nearby)
                        {
                            try
                            {
                                // The element itself passes its own box filter, so it is skipped
                                // here.
                                if (other.Id == clashEl.Id) continue;
                                // A filter is built around each neighbour and tested against the
                                // checked element. Candidates whose test throws are dropped by the
                                // catch rather than reported as clashes.
                                if (new ElementIntersectsElementFilter(other).PassesFilter(clashEl))
                                    clashes.Add(new { id = other.Id.Value, name = other.Name ?? other.Id.ToString() });
                            }
                            catch {}
                        }
                        return Ok(new { element_id = clashId, count = clashes.Count, clashes });
                    }

                    case "/routing_space":
                    {
                        if (doc == null) return JsonError("No document open.");
                        double px = ParseDouble(GetQ(q, "x", "0"), 0d);
                        double py = ParseDouble(GetQ(q, "y", "0"), 0d);
                        double zRef = ParseDouble(GetQ(q, "z_ref", "0"), 0d);
                        double radius = ParseDouble(GetQ(q, "radius", "3"), 0d);
                        // The search box spans radius feet around (x, y) horizontally and 30 ft
                        // above and below z_ref.
                        var searchBox = new Outline(
                            new XYZ(px - radius, py - radius, zRef - 30d),
                            new XYZ(px + radius, py + radius, zRef + 30d));
                        var boxFilter = new BoundingBoxIntersectsFilter(searchBox);
                        var ceilZs = new List<double>();
                        var structZs = new List<double>();

                        // The local function fills the shared ceilZs and structZs lists. tf is
                        // null for the host model, and for a link it converts linked coordinates
                        // into host coordinates.
                        void CollectZs(Document src, Transform tf)
                        {
                            foreach (Element ce in new FilteredElementCollector(src).OfCategory(BuiltInCategory.OST_Ceilings).WherePasses(boxFilter).WhereElementIsNotElementType())
                            {
                                var cb = ce.get_BoundingBox(null);
                                if (cb == null) continue;
                                // Ceilings contribute the top of their bounding box.
                                ceilZs.Add(tf == null ? cb.Max.Z : tf.OfPoint(cb.Max).Z);
                            }
                            foreach (BuiltInCategory sc in new[] { BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_Floors })
                            {
                                foreach (Element se in new FilteredElementCollector(src).OfCategory(sc).WherePasses(boxFilter).WhereElementIsNotElementType())
                                {
                                    var sb = se.get_BoundingBox(null);
                                    if (sb == null) continue;
                                    // Structural framing and floors contribute the bottom of their
                                    // bounding box, which is the underside that limits routing
                                    // space.
                                    structZs.Add(tf == null ? sb.Min.Z : tf.OfPoint(sb.Min).Z);
                                }
                            }
                        }

                        CollectZs(doc, null);
                        foreach (RevitLinkInstance link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                        {
                            try
                            {
                                var linkDoc = link.GetLinkDocument();
                                // Each loaded link is searched with the same box. The box is given
                                // in host coordinates and is not transformed into the link's
                                // space.
                                if (linkDoc != null) CollectZs(linkDoc, link.GetTotalTransform());
                            }
                            catch {}
                        }

                        // Only surfaces above z_ref count. The ceiling is the highest such ceiling
                        // top and the structure is the lowest such structure bottom; for z_ref 10,
                        // ceilings at 9 and 12 give 12, and bottoms at 14 and 16 give 14.
                        double? ceilingZ = ceilZs.Any(z => z > zRef) ? ceilZs.Where(z => z > zRef).Max() : (double?)null;
                        double? structureZ = structZs.Any(z => z > zRef) ? structZs.Where(z => z > zRef).Min() : (double?)null;
                        // Clearance is structure minus ceiling, 2 in the example above, and null
                        // when either side is missing. It can be negative when a ceiling top lies
                        // above the lowest structure.
                        double? clearance = ceilingZ.HasValue && structureZ.HasValue
                            ? Math.Round(structureZ.Value - ceilingZ.Value, 4)
                            : (double?)null;
                        return Ok(new { x = px, y = py, z_ref = zRef, ceiling_z = ceilingZ, structure_z = structureZ, clearance });
                    }

                    case "/route_clash_check":
                    {
                        if (doc == null) return JsonError("No document open.");
                        double sx = ParseDouble(GetQ(q, "start_x", "0"), 0d);
                        double sy = ParseDouble(GetQ(q, "start_y", "0"), 0d);
                        double sz = ParseDouble(GetQ(q, "start_z", "0"), 0d);
                        double ex2 = ParseDouble(GetQ(q, "end_x", "0"), 0d);
                        double ey2 = ParseDouble(GetQ(q, "end_y", "0"), 0d);
                        double ez2 = ParseDouble(GetQ(q, "end_z", "0"), 0d);
                        double width = ParseDouble(GetQ(q, "width", "1"), 0d);
                        // The box is the axis-aligned hull of the two end points padded by width.
                        // Start (0,0,10), end (20,5,10) and width 1 give (-1,-1,9) to (21,6,11).
                        var routeBox = new Outline(
                            new XYZ(Math.Min(sx, ex2) - width, Math.Min(sy, ey2) - width, Math.Min(sz, ez2) - width),
                            new XYZ(Math.Max(sx, ex2) + width, Math.Max(sy, ey2) + width, Math.Max(sz, ez2) + width));
                        // Only box overlap is tested, and only the first 50 elements in collector
                        // order are kept; no total is reported.
                        var hits = new FilteredElementCollector(doc)
                            .WherePasses(new BoundingBoxIntersectsFilter(routeBox))
                            .WhereElementIsNotElementType()
                            .Take(50)
                            .Select(c => (object)new { id = c.Id.Value, name = c.Name ?? c.Id.ToString() })
                            .ToList();
                        return Ok(new { count = hits.Count, elements = hits });
                    }

                    case "/filter_by_parameter":
                    {
                        if (doc == null) return JsonError("No document open.");
                        string catParam = GetQ(q, "category", "Pipes");
                        string paramName = GetQ(q, "param_name", "");
                        string paramValue = GetQ(q, "param_value", "");
                        if (string.IsNullOrEmpty(paramName)) return JsonError("Provide param_name.");
                        var bicParam = CategoryMap(catParam);
                        // Unlike /linked_elements, an unknown category is reported as an error
                        // here.
                        if (!bicParam.HasValue) return JsonError("Unknown category: " + catParam);

                        var matches = new List<object>();
                        foreach (Element fe in new FilteredElementCollector(doc).OfCategory(bicParam.Value).WhereElementIsNotElementType().ToList())
                        {
                            try
                            {
                                // FFParamCompat.GetFF looks the parameter up by name on each
                                // element. Elements for which it returns null are skipped.
                                var prm = FFParamCompat.GetFF(fe, paramName);
                                if (prm == null) continue;
                                string valStr;
                                // The value is compared as text. Doubles use four decimals in
                                // internal units, so 0.083333 becomes "0.0833", and ElementId
                                // values become an empty string.
                                if (prm.StorageType == StorageType.String) valStr = prm.AsString() ?? "";
                                else if (prm.StorageType == StorageType.Double) valStr = prm.AsDouble().ToString("F4");
                                else if (prm.StorageType == StorageType.Integer) valStr = prm.AsInteger().ToString();
                                else valStr = "";
                                // With a param_value, ContainsCI decides whether the value text
                                // matches. Without one, elements whose value text is empty are
                                // dropped, so the result lists only elements that have a value.
                                if (!string.IsNullOrEmpty(paramValue) && !ContainsCI(valStr, paramValue)) continue;
                                if (string.IsNullOrEmpty(paramValue) && string.IsNullOrEmpty(valStr)) continue;

                                double? fx = null, fy = null, fz = null;
                                try
                                {
                                    // Point-located elements report their point, curve-located
                                    // ones the curve's normalized midpoint. Any other element, or
                                    // one whose read throws, gets null coordinates but stays in
                                    // the list.
                                    if (fe.Location is LocationPoint flp)
                                    {
                                        fx = Math.Round(flp.Point.X, 4);
                                        fy = Math.Round(flp.Point.Y, 4);
                                        fz = Math.Round(flp.Point.Z, 4);
                                    }
                                    else if (fe.Location is LocationCurve flc)
                                    {
                                        XYZ mid = flc.Curve.Evaluate(0.5, true);
                                        fx = Math.Round(mid.X, 4);
                                        fy = Math.Round(mid.Y, 4);
                                        fz = Math.Round(mid.Z, 4);
                                    }
                                }
                                catch {}
                                matches.Add(new { id = fe.Id.Value, name = fe.Name ?? fe.Id.ToString(), value = valStr, x = fx, y = fy, z = fz });
                            }
                            catch {}
                        }
                        return Ok(new { category = catParam, param_name = paramName, count = matches.Count, elements = matches });
                    }

                    case "/dimensions":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var dims = new FilteredElementCollector(doc)
                            .OfClass(typeof(Dimension))
                            .Cast<Dimension>()
                            .Select(d => new { id = d.Id.Value, owner_view_id = d.OwnerViewId.Value })
                            .ToList();
                        return Ok(new { count = dims.Count, dimensions = dims });
                    }

                    case "/electrical_recent_conduits":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // ParseInt receives 100 alongside the limit text; the result caps how many
                        // conduits are taken after sorting.
                        int limitConduits = ParseInt(GetQ(q, "limit", "100"), 100);
                        var conduits = new List<object>();
                        var recent = new FilteredElementCollector(doc)
                            .OfClass(typeof(Conduit))
                            .Cast<Conduit>()
                            .OrderByDescending(c => c.Id.Value)
                            .Take(limitConduits);
                        foreach (Conduit cd in recent)
                        {
                            try
                            {
                                var clc = cd.Location as LocationCurve;
                                // Conduits without a curve location are skipped, so count can be
                                // below the limit.
                                if (clc?.Curve == null) continue;
                                XYZ a = clc.Curve.GetEndPoint(0);
                                XYZ b = clc.Curve.GetEndPoint(1);
                                // Diameter is converted from feet to inches and rounded to the
                                // nearest eighth; 0.0729 ft gives 0.8748 in, times 8 is 6.998,
                                // rounded to 7 and divided by 8 gives 0.875. Length and end points
                                // are rounded to hundredths of a foot.
                                conduits.Add(new
                                {
                                    id = cd.Id.Value,
                                    diameter_in = Math.Round(cd.Diameter * 12d * 8d) / 8d,
                                    length_ft = Math.Round(a.DistanceTo(b) * 100d) / 100d,
                                    start = new[] { Math.Round(a.X * 100d) / 100d, Math.Round(a.Y * 100d) / 100d, Math.Round(a.Z * 100d) / 100d },
                                    end = new[] { Math.Round(b.X * 100d) / 100d, Math.Round(b.Y * 100d) / 100d, Math.Round(b.Z * 100d) / 100d },
                                    type_name = (doc.GetElement(cd.GetTypeId()) as ElementType)?.Name ?? "",
                                });
                            }
                            catch {}
                        }
                        var fittingFamilies = new Dictionary<string, int>();
                        try
                        {
                            // The fitting tally covers every conduit fitting in the model, not
                            // only those joined to the listed conduits. A failure while counting
                            // leaves the partial tally in place.
                            foreach (FamilyInstance fit in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ConduitFitting).WhereElementIsNotElementType().Cast<FamilyInstance>())
                            {
                                string fitFamily = fit.Symbol?.Family?.Name ?? "(no family)";
                                // Each family name's count starts at 1 and increases on repeats;
                                // fittings without a family share the "(no family)" key.
                                fittingFamilies[fitFamily] = fittingFamilies.TryGetValue(fitFamily, out var existing) ? existing + 1 : 1;
                            }
                        }
                        catch {}
                        return Ok(new { count = conduits.Count, conduits, fitting_families = fittingFamilies });
                    }

                    case "/selection":
                    {
                        // This case needs the active UI document rather than the resolved doc. The
                        // selection and view come from it, while element ids are looked up in doc.
                        if (uiApp?.ActiveUIDocument == null) return JsonError("No active document.");
                        var uidoc = uiApp.ActiveUIDocument;
                        // The active view is used for the view-specific bounding box, two geometry
                        // passes and the view block at the end of the response.
                        View view = uidoc.ActiveView;
                        var selIds = uidoc.Selection.GetElementIds();
                        var selItems = new List<object>();
                        foreach (ElementId selId in selIds)
                        {
                            Element se = doc.GetElement(selId);
                            if (se == null) continue;

                            // Each coordinate array defaults to three nulls, so every element
                            // carries point, curve_start and curve_end arrays whichever kind of
                            // location it has.
                            string locKind = "None";
                            double?[] point = new double?[3];
                            double?[] curveStart = new double?[3];
                            double?[] curveEnd = new double?[3];
                            bool curveHasRef = false;
                            if (se.Location is LocationCurve selCurve)
                            {
                                locKind = "Curve";
                                try
                                {
                                    XYZ c0 = selCurve.Curve.GetEndPoint(0);
                                    XYZ c1 = selCurve.Curve.GetEndPoint(1);
                                    curveStart = new double?[] { c0.X, c0.Y, c0.Z };
                                    curveEnd = new double?[] { c1.X, c1.Y, c1.Z };
                                    // curve_has_reference reports whether the location curve
                                    // carries a geometry Reference that other tools could attach
                                    // to.
                                    curveHasRef = selCurve.Curve.Reference != null;
                                }
                                catch {}
                            }
                            else if (se.Location is LocationPoint selPoint)
                            {
                                locKind = "Point";
                                point = new double?[] { selPoint.Point.X, selPoint.Point.Y, selPoint.Point.Z };
                            }

                            double?[] bbMin = new double?[3];
                            double?[] bbMax = new double?[3];
                            try
                            {
                                // The bounding box is taken for the active view and may differ
                                // from the model box; it stays as nulls when Revit returns none.
                                var sbb = se.get_BoundingBox(view);
                                if (sbb != null)
                                {
                                    bbMin = new double?[] { sbb.Min.X, sbb.Min.Y, sbb.Min.Z };
                                    bbMax = new double?[] { sbb.Max.X, sbb.Max.Y, sbb.Max.Z };
                                }
                            }
                            catch {}

                            // The local function captures the current element. Any exception
                            // leaves zero counts and the samples gathered so far, so one failing
                            // pass does not hide the others.
                            object GeometryPass(Func<Options> makeOptions)
                            {
                                int solids = 0, faces = 0, planar = 0;
                                var samples = new List<object>();
                                try
                                {
                                    GeometryElement ge = se.get_Geometry(makeOptions());
                                    CountFaces(ge, ref solids, ref faces, ref planar);
                                    // DescribeFaces receives 5 alongside the geometry and the
                                    // samples list.
                                    DescribeFaces(ge, samples, 5);
                                }
                                catch {}
                                return new { solids, faces, planar_faces = planar, samples };
                            }

                            // Four option sets are compared: the active view with and without
                            // non-visible objects, and fine detail with and without them. Faces
                            // that show up only in some passes can be spotted by comparing the
                            // results.
                            var geomView = GeometryPass(() => new Options { ComputeReferences = true, View = view });
                            var geomViewNonVis = GeometryPass(() => new Options { ComputeReferences = true, View = view, IncludeNonVisibleObjects = true });
                            var geomFine = GeometryPass(() => new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine });
                            var geomFineNonVis = GeometryPass(() => new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = true });

                            var fabConns = new List<object>();
                            try
                            {
                                // Connector detail is gathered only for fabrication parts; other
                                // elements get an empty list.
                                if (se is FabricationPart sfp && sfp.ConnectorManager != null)
                                {
                                    foreach (Connector sc in sfp.ConnectorManager.Connectors)
                                    {
                                        // Each field starts at "?" or null and is filled by its
                                        // own guarded read, so one property that throws does not
                                        // hide the rest.
                                        string domain = "?", connType = "?", flowDir = "?", desc = "";
                                        double? cw = null, chh = null, angle = null;
                                        int refCount = 0;
                                        var refOwners = new List<long>();
                                        try { domain = sc.Domain.ToString(); } catch {}
                                        try { connType = sc.ConnectorType.ToString(); } catch {}
                                        try { flowDir = sc.Direction.ToString(); } catch {}
                                        try { desc = sc.Description ?? ""; } catch {}
                                        try { angle = sc.Angle; } catch {}
                                        if (sc.Shape == ConnectorProfileType.Rectangular || sc.Shape == ConnectorProfileType.Oval)
                                        {
                                            try { cw = sc.Width; } catch {}
                                            try { chh = sc.Height; } catch {}
                                        }
                                        try
                                        {
                                            // all_refs_count counts every reference. Owner ids are
                                            // collected only for references that are connectors
                                            // with an owner, so the id list can be shorter than
                                            // the count.
                                            foreach (object ro in sc.AllRefs)
                                            {
                                                refCount++;
                                                if (ro is Connector oc && oc.Owner != null)
                                                    refOwners.Add(oc.Owner.Id.Value);
                                            }
                                        }
                                        catch {}
                                        fabConns.Add(new
                                        {
                                            id = sc.Id,
                                            origin = new double?[] { sc.Origin.X, sc.Origin.Y, sc.Origin.Z },
                                            shape = sc.Shape.ToString(),
                                            radius = sc.Shape == ConnectorProfileType.Round ? sc.Radius : (double?)null,
                                            width = cw,
                                            height = chh,
                                            domain,
                                            connector_type = connType,
                                            direction = flowDir,
                                            description = desc,
                                            angle,
                                            is_primary = (bool?)null,
                                            is_connected = sc.IsConnected,
                                            all_refs_count = refCount,
                                            all_refs_owner_ids = refOwners,
                                        });
                                    }
                                }
                            }
                            catch {}

                            var geomRefs = new List<object>();
                            try
                            {
                                // The same four option sets are rebuilt here for reference
                                // enumeration, and each pass name labels the references it yields.
                                string[] passNames = { "ViewOnly", "View+NonVis", "FullFine", "FullFine+NonVis" };
                                Options[] passOptions =
                                {
                                    new Options { ComputeReferences = true, View = view },
                                    new Options { ComputeReferences = true, View = view, IncludeNonVisibleObjects = true },
                                    new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine },
                                    new Options { ComputeReferences = true, DetailLevel = ViewDetailLevel.Fine, IncludeNonVisibleObjects = true },
                                };
                                for (int k = 0; k < passOptions.Length; k++)
                                {
                                    try
                                    {
                                        GeometryElement ge = se.get_Geometry(passOptions[k]);
                                        if (ge == null) continue;
                                        // EnumRefsRecursive is called for each top-level geometry
                                        // object with the pass name, an empty string and 50, and
                                        // appends into the shared geomRefs list.
                                        foreach (GeometryObject go in ge)
                                            EnumRefsRecursive(go, doc, passNames[k], "", geomRefs, 50);
                                    }
                                    catch {}
                                }
                            }
                            catch {}

                            object dimInfo = null;
                            try
                            {
                                if (se is Dimension dim)
                                {
                                    var dimRefs = new List<object>();
                                    try
                                    {
                                        foreach (Reference r in dim.References)
                                        {
                                            if (r == null) continue;
                                            // Missing ids are reported as -1.
                                            long refElemId = r.ElementId?.Value ?? -1L;
                                            long refLinkedId = r.LinkedElementId?.Value ?? -1L;
                                            string refName = "", refCat = "", refClass = "";
                                            // A positive LinkedElementId marks a reference into a
                                            // linked model. The ElementId is then expected to be
                                            // the link instance, and the target is looked up in
                                            // that link's document.
                                            bool isLinkedRef = refLinkedId > 0L;
                                            Element target = null;
                                            try
                                            {
                                                if (isLinkedRef)
                                                {
                                                    if (doc.GetElement(r.ElementId) is RevitLinkInstance rli)
                                                    {
                                                        var linkDoc = rli.GetLinkDocument();
                                                        if (linkDoc != null) target = linkDoc.GetElement(r.LinkedElementId);
                                                    }
                                                }
                                                else
                                                {
                                                    target = doc.GetElement(r.ElementId);
                                                }
                                            }
                                            catch {}
                                            // Name, category and class are read separately, so a
                                            // target that throws on one still reports the others.
                                            // A target that cannot be found leaves all three
                                            // empty.
                                            if (target != null)
                                            {
                                                try { refName = target.Name ?? ""; } catch {}
                                                try { refCat = target.Category?.Name ?? ""; } catch {}
                                                try { refClass = target.GetType().Name; } catch {}
                                            }
                                            dimRefs.Add(new
                                            {
                                                reference_type = r.ElementReferenceType.ToString(),
                                                element_id = refElemId,
                                                linked_element_id = refLinkedId,
                                                is_linked = isLinkedRef,
                                                element_name = refName,
                                                category = refCat,
                                                element_class = refClass,
                                                stable_rep = SafeStableRep(r, doc),
                                            });
                                        }
                                    }
                                    catch {}
                                    double?[] dimStart = new double?[3];
                                    double?[] dimEnd = new double?[3];
                                    try
                                    {
                                        // Start and end points are reported only when the
                                        // dimension's curve is a Line; other dimensions keep null
                                        // arrays.
                                        if (dim.Curve is Line dimLine)
                                        {
                                            XYZ d0 = dimLine.GetEndPoint(0);
                                            XYZ d1 = dimLine.GetEndPoint(1);
                                            dimStart = new double?[] { d0.X, d0.Y, d0.Z };
                                            dimEnd = new double?[] { d1.X, d1.Y, d1.Z };
                                        }
                                    }
                                    catch {}
                                    // A dimension without a single value reports 0 through
                                    // GetValueOrDefault, and segments tells how many segment
                                    // values it has.
                                    dimInfo = new
                                    {
                                        value = (double?)dim.Value.GetValueOrDefault(),
                                        segments = dim.NumberOfSegments,
                                        reference_count = dimRefs.Count,
                                        start = dimStart,
                                        end = dimEnd,
                                        references = dimRefs,
                                    };
                                }
                            }
                            catch {}

                            selItems.Add(new
                            {
                                id = se.Id.Value,
                                name = se.Name ?? "",
                                category = se.Category?.Name ?? "",
                                class_name = se.GetType().Name,
                                is_fabrication_part = se is FabricationPart,
                                is_dimension = se is Dimension,
                                location_kind = locKind,
                                point,
                                curve_start = curveStart,
                                curve_end = curveEnd,
                                curve_has_reference = curveHasRef,
                                bbox_min = bbMin,
                                bbox_max = bbMax,
                                fab_connectors = fabConns,
                                references = geomRefs,
                                dimension = dimInfo,
                                geometry_view = geomView,
                                geometry_view_nonvis = geomViewNonVis,
                                geometry_fine = geomFine,
                                geometry_fine_nonvis = geomFineNonVis,
                            });
                        }

                        // The view's orientation vectors default to null arrays if reading them
                        // throws.
                        double?[] viewDir = new double?[3];
                        double?[] rightDir = new double?[3];
                        double?[] upDir = new double?[3];
                        double? topClipZ = null;
                        try
                        {
                            viewDir = new double?[] { view.ViewDirection.X, view.ViewDirection.Y, view.ViewDirection.Z };
                            rightDir = new double?[] { view.RightDirection.X, view.RightDirection.Y, view.RightDirection.Z };
                            upDir = new double?[] { view.UpDirection.X, view.UpDirection.Y, view.UpDirection.Z };
                            // Only plan views have a view range. The top clip height is the
                            // elevation of the range's top level plus its offset; a level at 10
                            // with offset 8 gives 18.
                            if (view is ViewPlan plan)
                            {
                                PlanViewRange range = plan.GetViewRange();
                                ElementId topLevelId = range.GetLevelId(PlanViewPlane.TopClipPlane);
                                double topOffset = range.GetOffset(PlanViewPlane.TopClipPlane);
                                if (topLevelId != null && topLevelId != ElementId.InvalidElementId &&
                                    doc.GetElement(topLevelId) is Level topLevel)
                                    topClipZ = topLevel.Elevation + topOffset;
                            }
                        }
                        catch {}
                        return Ok(new
                        {
                            count = selItems.Count,
                            view = new
                            {
                                id = view.Id.Value,
                                name = view.Name,
                                view_type = view.ViewType.ToString(),
                                view_direction = viewDir,
                                right_direction = rightDir,
                                up_direction = upDir,
                                top_clip_z = topClipZ,
                            },
                            elements = selItems,
                        });
                    }

                    case "/sheets":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var sheets = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewSheet))
                            .Cast<ViewSheet>()
                            .Where(s => !s.IsTemplate && !s.IsPlaceholder)
                            .Select(s => new
                            {
                                id = s.Id.Value,
                                number = s.SheetNumber,
                                name = s.Name,
                                title_block = (new FilteredElementCollector(doc, s.Id)
                                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                                    .FirstOrDefault() as FamilyInstance)?.Symbol?.Family?.Name,
                            })
                            .ToList();
                        return Ok(new { count = sheets.Count, sheets });
                    }

                    case "/title_blocks":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var titleBlocks = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_TitleBlocks)
                            .WhereElementIsElementType()
                            .Cast<FamilySymbol>()
                            .Select(fs => new { id = fs.Id.Value, family = fs.Family?.Name, name = fs.Name })
                            .ToList();
                        return Ok(new { count = titleBlocks.Count, title_blocks = titleBlocks });
                    }

                    case "/view_templates":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var templates = new FilteredElementCollector(doc)
                            .OfClass(typeof(View))
                            .Cast<View>()
                            .Where(v => v.IsTemplate)
                            .Select(v => new { id = v.Id.Value, name = v.Name, view_type = v.ViewType.ToString() })
                            .ToList();
                        return Ok(new { count = templates.Count, templates });
                    }

                    case "/view_family_types":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var vfTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(ViewFamilyType))
                            .Cast<ViewFamilyType>()
                            .Select(v => new { id = v.Id.Value, family_name = v.FamilyName, name = v.Name, view_family = v.ViewFamily.ToString() })
                            .ToList();
                        return Ok(new { count = vfTypes.Count, types = vfTypes });
                    }

                    case "/text_note_types":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var noteTypes = new FilteredElementCollector(doc)
                            .OfClass(typeof(TextNoteType))
                            .Cast<TextNoteType>()
                            .Select(t => new { id = t.Id.Value, name = t.Name })
                            .ToList();
                        return Ok(new { count = noteTypes.Count, types = noteTypes });
                    }

                    case "/mep_system_elements":
                    {
                        if (doc == null) return JsonError("No document open.");
                        if (!long.TryParse(GetQ(q, "system_id", ""), out var systemId)) return JsonError("Provide system_id.");
                        // A missing element and a non-system element give the same "MEP System not
                        // found." error.
                        var mepSystem = doc.GetElement(new ElementId(systemId)) as MEPSystem;
                        if (mepSystem == null) return JsonError("MEP System not found.");

                        // terminals_only is compared case-insensitively with "true". In that mode
                        // the system's Elements list is returned directly, and members that throw
                        // are skipped.
                        if (GetQ(q, "terminals_only", "false").Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            var members = new List<object>();
                            foreach (Element me in mepSystem.Elements)
                            {
                                try { members.Add(new { id = me.Id.Value, name = me.Name, category = me.Category?.Name ?? "" }); }
                                catch {}
                            }
                            return Ok(new { system_id = systemId, name = mepSystem.Name, terminals_only = true, count = members.Count, elements = members });
                        }

                        FentaRel.Services.SystemConversion.SystemScope scope;
                        try
                        {
                            // Scope resolution is separate from the terminals-only branch, and its
                            // failure is reported with the route prefix rather than through the
                            // outer catch.
                            scope = new FentaRel.Services.SystemConversion.SystemScopeResolver(doc).Resolve(mepSystem.Id);
                        }
                        catch (Exception rex)
                        {
                            return JsonError("mep_system_elements: scope resolution failed: " + rex.Message);
                        }
                        var rows = new List<object>();
                        // The rows come from three groups in a fixed order: convertible, already
                        // fabrication, and excluded. Flex and terminal elements are counted but
                        // not listed as rows.
                        AddSystemScopeRows(doc, scope, scope.ConvertibleIds, "convertible", rows);
                        AddSystemScopeRows(doc, scope, scope.AlreadyFabIds, "already_fabrication", rows);
                        AddSystemScopeRows(doc, scope, scope.ExcludedByDoctrine.Keys, "excluded_by_doctrine", rows);
                        return Ok(new
                        {
                            system_id = systemId,
                            name = mepSystem.Name,
                            terminals_only = false,
                            domain = scope.Domain ?? "",
                            convertible_count = scope.ConvertibleIds.Count,
                            already_fab_count = scope.AlreadyFabIds.Count,
                            excluded_count = scope.ExcludedByDoctrine.Count,
                            flex_or_terminal_count = scope.FlexOrTerminalIds.Count,
                            open_end_count = scope.OpenEndCount,
                            count = rows.Count,
                            elements = rows,
                        });
                    }

                    case "/parts_mapper/services":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var fcMap = Autodesk.Revit.DB.FabricationConfiguration.GetFabricationConfiguration(doc);
                        if (fcMap == null) return JsonError("No fabrication configuration loaded.");
                        IList<FabricationService> mapServices;
                        // The same loaded-services fallback as /loaded_pipe_services is used, but
                        // every non-null service is returned, without the pipe-name filter.
                        try { mapServices = fcMap.GetAllLoadedServices(); } catch { mapServices = fcMap.GetAllServices(); }
                        var mapSvcs = new List<object>();
                        foreach (FabricationService s in mapServices)
                        {
                            if (s != null) mapSvcs.Add(new { id = s.ServiceId, name = s.Name ?? "" });
                        }
                        return Ok(new { count = mapSvcs.Count, services = mapSvcs });
                    }

                    case "/parts_mapper/scan":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // ScanGenericParts receives null and returns groups that each carry
                        // category, family, type, system type, count and size text.
                        var groups = new FentaRel.Services.FabricationMapperService(doc).ScanGenericParts(null);
                        var groupList = new List<object>();
                        foreach (var g in groups)
                        {
                            groupList.Add(new
                            {
                                category = g.Category ?? "",
                                family_name = g.FamilyName ?? "",
                                type_name = g.TypeName ?? "",
                                system_type = g.SystemType ?? "",
                                count = g.Count,
                                size_description = g.SizeDescription ?? "",
                            });
                        }
                        return Ok(new { count = groupList.Count, groups = groupList });
                    }

                    case "/parts_mapper/items":
                    {
                        if (doc == null) return JsonError("No document open.");
                        // A non-numeric service_id leaves 0 after TryParse, and any value of 0 or
                        // below is rejected.
                        int.TryParse(GetQ(q, "service_id", "-1"), out var itemsSvcId);
                        if (itemsSvcId <= 0) return JsonError("service_id query param required.");
                        var svcItems = new FentaRel.Services.FabricationMapperService(doc).GetServiceItems(itemsSvcId);
                        var itemList = new List<object>();
                        // Items are sorted by their name value, and a null name is sent as an
                        // empty string.
                        foreach (var kv in svcItems.OrderBy(k => k.Value))
                            itemList.Add(new { key = kv.Key, name = kv.Value ?? "" });
                        return Ok(new { service_id = itemsSvcId, count = itemList.Count, items = itemList });
                    }

                    case "/parts_mapper/auto_suggest":
                    {
                        if (doc == null) return JsonError("No document open.");
                        var scanned = new FentaRel.Services.FabricationMapperService(doc).ScanGenericParts(null);
                        // The scan feeds the suggester directly, with null as the second argument.
                        var suggestions = new FentaRel.Services.PartMappingAutoSuggester(doc).Suggest(scanned, null);
                        var sugList = new List<object>();
                        int high = 0, medium = 0, low = 0, none = 0;
                        foreach (var sg in suggestions)
                        {
                            // Suggestions are tallied by confidence. Any value other than High,
                            // Medium or Low falls into the none bucket.
                            switch (sg.Confidence)
                            {
                                case FentaRel.Services.SuggestionConfidence.High: high++; break;
                                case FentaRel.Services.SuggestionConfidence.Medium: medium++; break;
                                case FentaRel.Services.SuggestionConfidence.Low: low++; break;
                                default: none++; break;
                            }
                            sugList.Add(new
                            {
                                family_name = sg.Group?.FamilyName ?? "",
                                type_name = sg.Group?.TypeName ?? "",
                                category = sg.Group?.Category ?? "",
                                system_type = sg.Group?.SystemType ?? "",
                                count = sg.Group?.Count ?? 0,
                                size_description = sg.Group?.SizeDescription ?? "",
                                service_id = sg.ServiceId,
                                service_name = sg.ServiceName ?? "",
                                button_name = sg.ButtonName ?? "",
                                button_key = sg.ButtonKey,
                                confidence = sg.Confidence.ToString().ToLowerInvariant(),
                                reason = sg.Reason ?? "",
                            });
                        }
                        return Ok(new
                        {
                            count = sugList.Count,
                            summary = new { high, medium, low, none },
                            suggestions = sugList,
                        });
                    }

                    case "/parts_mapper/load_mappings":
                    {
                        try
                        {
                            // Mappings are loaded from MappingConfig.DefaultPath with no document
                            // needed. A load failure is reported with the route prefix.
                            var cfg = FentaRel.Models.MappingConfig.Load(
                                FentaRel.Models.MappingConfig.DefaultPath);
                            var out2 = new List<object>();
                            foreach (var m in cfg.Mappings)
                            {
                                out2.Add(new
                                {
                                    family_name        = m.FamilyName ?? "",
                                    type_name          = m.TypeName ?? "",
                                    service_id         = m.ServiceId,
                                    service_name       = m.ServiceName ?? "",
                                    item_custom_id     = m.ItemCustomId,
                                    palette_index      = m.PaletteIndex,
                                    button_index       = m.ButtonIndex,
                                    item_description   = m.ItemDescription ?? "",
                                    workset_id         = m.WorksetId,
                                    workset_name       = m.WorksetName ?? "",
                                    use_full_engine    = m.UseFullEngine
                                });
                            }
                            // The path is echoed back so clients can see which file the mappings
                            // came from.
                            return Ok(new
                            {
                                path    = FentaRel.Models.MappingConfig.DefaultPath,
                                count   = out2.Count,
                                mappings = out2,
                            });
                        }
                        catch (Exception exl)
                        {
                            return JsonError($"load_mappings failed: {exl.Message}");
                        }
                    }
                }

                // Only paths that matched no case reach here. POST requests are handed to
                // HandlePost with the leniently parsed jbody.
                if (method == "POST")
                    return HandlePost(path, jbody, doc, uiApp);

                // Any other method on an unknown path ends here, with the method and path in the
                // message.
                return JsonError($"Unknown endpoint: {method} {path}");
            }
            catch (Exception ex)
            {
                // The stack trace is appended to the message after a newline, and the text is
                // passed to JsonError.
                return JsonError($"Unhandled error in route '{path}': {ex.Message}\n{ex.StackTrace}");
            }
        }
    }
}
