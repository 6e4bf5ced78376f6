/*
 * Audits and corrects the connector specifications on Revit fabrication parts against per-service
 * rules. Connector data is read first through FabricationPart members found by reflection: a
 * connector collection whose items carry ConnectorSpec and ConnectorName, plus SetConnectorSpec
 * and RebuildPart. When those members are missing, it falls back to numbered string parameters
 * such as "C1" or "Connection 1". Scan resolves the enabled rules to service ids, picks for each
 * part the first matching rule in narrowest-band-first order, and records each differing connector
 * as a ConnectorMismatch in a session. ApplyAll then writes the expected spec or description for
 * the pending, fixable rows, and ExportCsv writes the session to a file. The reflection lookups
 * are made once and cached in fields that every other method reads.
 */
using Autodesk.Revit.DB;
using FentaRel.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace FentaRel.Services
{
    /// <summary>
    /// The reflection cache fields are filled from the first part probed and reused for every later
    /// part this instance handles, so one instance carries one discovery result.
    /// </summary>
    public class ConnectorDefaultService
    {
        /// <summary>
        /// Every collector query in this class runs against this document.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Null when the configuration lookup throws; the configuration-based methods then return
        /// empty lists instead of failing.
        /// </summary>
        private readonly FabricationConfiguration _cfg;

        // ── Reflection cache ──────────────────────────────────────────────────
        private bool? _apiAvailable;
        /// <summary>
        /// TryInitApi sets at most one of this property and the method below as the source of the
        /// connector collection, and GetRawConnectors reads whichever is set.
        /// </summary>
        private PropertyInfo _piConnectors;
        private MethodInfo   _miGetConnectors;
        // We'll discover the item type dynamically on first use.
        private PropertyInfo _piConnSpec, _piConnName, _piConnIndex;
        /// <summary>
        /// Looked up on the runtime type of the first connector item seen. Null means specs can't
        /// be written through reflection: Scan then marks API rows as not fixable, and ApplyAll
        /// uses the parameter path instead.
        /// </summary>
        private MethodInfo   _miSetConnSpec;
        /// <summary>
        /// Optional. When present, it is invoked once after connector specs are written, and any
        /// exception it throws is ignored.
        /// </summary>
        private MethodInfo   _miRebuildPart;

        // Candidate parameter name templates used as fallback.
        private static readonly string[] ConnParamTemplates = new[]
        {
            "eM_Connector {0}",   // Autodesk content with space:   "eM_Connector 1"
            "C{0}",               // shorthand variant
            "Connection {0}",     // mixed-case alt Autodesk content
            "Connector {0}",      // mixed-case alt content
            "Connection Type {0}",
            "Conn {0}",
        };

        /// <summary>
        /// The service is usable even when the configuration can't be read; the failure is absorbed
        /// and only HasConfiguration reports it.
        /// </summary>
        public ConnectorDefaultService(Document doc)
        {
            _doc = doc;
            try   { _cfg = FabricationConfiguration.GetFabricationConfiguration(doc); }
            catch { _cfg = null; }
        }

        /// <summary>
        /// False means GetAllServices and GetConfigurationConnectors return empty lists.
        /// </summary>
        public bool HasConfiguration => _cfg != null;

        // =====================================================================
        //  Reflection helpers
        // =====================================================================

        /// <summary>
        /// Probe the FabricationPart's connector collection once per document.
        /// We look for several candidate names: "Connectors", "GetConnectors",
        /// then any member returning items with connector spec/name properties.
        /// </summary>
        private bool TryInitApi(FabricationPart part)
        {
            // Success and failure are both cached in the nullable flag. Probing therefore happens
            // once per instance, based on whichever part arrives first, and later parts reuse the
            // same members and result.
            if (_apiAvailable.HasValue) return _apiAvailable.Value;

            try
            {
                // The runtime type of the part is probed, not the declared FabricationPart type.
                var t = part.GetType();

                // 1) Readable property named "Connectors"
                _piConnectors = t.GetProperty("Connectors",
                    BindingFlags.Public | BindingFlags.Instance);

                // 2) Read-only accessor method named "GetConnectors"
                if (_piConnectors == null)
                    _miGetConnectors = t.GetMethod("GetConnectors",
                        BindingFlags.Public | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);

                // 3) Last resort: scan for any public member that returns an IEnumerable
                //    and whose item type has "ConnectorSpec" + "ConnectorName" properties.
                if (_piConnectors == null && _miGetConnectors == null)
                {
                    // Only the first item of each enumerable property is inspected. An empty or
                    // null collection gives no evidence and is skipped, and a getter that throws
                    // is absorbed by the catch so the scan continues.
                    foreach (var pi in t.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        // A string is an IEnumerable of chars, so it is excluded before the
                        // IEnumerable test.
                        if (pi.PropertyType == typeof(string)) continue;
                        if (!typeof(IEnumerable).IsAssignableFrom(pi.PropertyType)) continue;
                        try
                        {
                            var val = pi.GetValue(part) as IEnumerable;
                            if (val == null) continue;
                            foreach (var item in val)
                            {
                                var it = item.GetType();
                                if (it.GetProperty("ConnectorSpec", BindingFlags.Public | BindingFlags.Instance) != null &&
                                    it.GetProperty("ConnectorName", BindingFlags.Public | BindingFlags.Instance) != null)
                                {
                                    _piConnectors = pi;   // use this property
                                    break;
                                }
                                // The loop stops after the first item whether or not it qualified.
                                break;  // one item checked; move on
                            }
                            if (_piConnectors != null) break;
                        }
                        catch { }
                    }

                    // Also scan for a read-only method with no params returning IEnumerable
                    if (_piConnectors == null)
                    {
                        // These methods are invoked to look at their items. The name filter keeps
                        // the calls limited to parameterless methods whose names contain
                        // "Connector" or "Spec".
                        foreach (var mi in t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                        {
                            if (mi.GetParameters().Length != 0) continue;
                            if (mi.ReturnType == typeof(string)) continue;
                            if (!typeof(IEnumerable).IsAssignableFrom(mi.ReturnType)) continue;
                            // Only call methods with names that plausibly return connectors
                            if (mi.Name.IndexOf("Connector", StringComparison.OrdinalIgnoreCase) < 0 &&
                                mi.Name.IndexOf("Spec",      StringComparison.OrdinalIgnoreCase) < 0) continue;
                            try
                            {
                                var val = mi.Invoke(part, null) as IEnumerable;
                                if (val == null) continue;
                                foreach (var item in val)
                                {
                                    var it = item.GetType();
                                    if (it.GetProperty("ConnectorSpec", BindingFlags.Public | BindingFlags.Instance) != null &&
                                        it.GetProperty("ConnectorName", BindingFlags.Public | BindingFlags.Instance) != null)
                                    { _miGetConnectors = mi; break; }
                                    break;
                                }
                                if (_miGetConnectors != null) break;
                            }
                            catch { }
                        }
                    }
                }

                // If no source was found, the failure is cached, so later parts skip the whole
                // search.
                if (_piConnectors == null && _miGetConnectors == null)
                { _apiAvailable = false; return false; }

                // Peek at one connector item to cache the per-item type
                var collection = GetRawConnectors(part);
                // A source that returns null or throws also marks the API as unavailable.
                if (collection == null) { _apiAvailable = false; return false; }

                foreach (var item in collection)
                {
                    var it = item.GetType();
                    _piConnSpec  = it.GetProperty("ConnectorSpec",  BindingFlags.Public | BindingFlags.Instance);
                    _piConnName  = it.GetProperty("ConnectorName",  BindingFlags.Public | BindingFlags.Instance);
                    // Index is optional. Readers fall back to -1 or to the item's position when it
                    // is null.
                    _piConnIndex = it.GetProperty("Index",          BindingFlags.Public | BindingFlags.Instance);

                    // SetConnectorSpec on the item type
                    _miSetConnSpec = it.GetMethod("SetConnectorSpec", BindingFlags.Public | BindingFlags.Instance);
                    break;
                }

                // Looked up on the part's type and may stay null; callers use ?. when invoking it.
                _miRebuildPart = t.GetMethod("RebuildPart", BindingFlags.Public | BindingFlags.Instance);

                // Availability needs only the spec and name getters. The setter and Index may
                // still be null, which is why TrySetSpecOnPart and ApplyAll check _miSetConnSpec
                // separately.
                _apiAvailable = _piConnSpec != null && _piConnName != null;
                return _apiAvailable.Value;
            }
            catch
            { _apiAvailable = false; return false; }
        }

        /// <summary>
        /// Prefers the cached property over the cached method. A thrown exception, a non-enumerable
        /// result or no cached source all yield null.
        /// </summary>
        private IEnumerable GetRawConnectors(FabricationPart part)
        {
            try
            {
                if (_piConnectors != null)
                    return _piConnectors.GetValue(part) as IEnumerable;
                if (_miGetConnectors != null)
                    return _miGetConnectors.Invoke(part, null) as IEnumerable;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Null tells callers to use the parameter fallback for this part. A non-null result can
        /// still be empty.
        /// </summary>
        private IEnumerable GetConnectorsViaApi(FabricationPart part)
        {
            if (!TryInitApi(part)) return null;
            return GetRawConnectors(part);
        }

        // =====================================================================
        //  Connector description extraction (API first, then parameter fallback)
        // =====================================================================

        public IList<(int ServiceId, FabricationService Service)> GetAllServices()
        {
            // With no configuration, no service can be looked up, so the list is empty rather than
            // null.
            if (_cfg == null)
                return new List<(int, FabricationService)>();

            // The set ensures each service id is looked up in the configuration only once, however
            // many parts share it.
            var seen   = new HashSet<int>();
            var result = new List<(int ServiceId, FabricationService Service)>();
            try
            {
                foreach (var p in new FilteredElementCollector(_doc)
                    .OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
                {
                    int sid = p.ServiceId;
                    // Non-positive ids are skipped, and HashSet.Add returns false for an id
                    // already seen.
                    if (sid <= 0 || !seen.Add(sid)) continue;
                    try
                    {
                        var svc = _cfg.GetService(sid);
                        if (svc != null) result.Add((sid, svc));
                    }
                    catch { }   // skip services that fail either step
                }
            }
            catch { }
            // Sorted by service name, ignoring case; string.Compare places a null name before any
            // other name.
            result.Sort((a, b) =>
                string.Compare(a.Service?.Name, b.Service?.Name, StringComparison.OrdinalIgnoreCase));
            return result;
        }

        /// <summary>
        /// Collects all distinct connector specs observed on live fabrication parts for the given service.
        /// If <paramref name="shape"/> is specified, only parts matching that shape are considered.
        /// </summary>
        public IList<ConnectorSpecItem> GetObservedConnectorSpecs(int serviceId, string shape = "")
        {
            // Keyed by description, ignoring case, so "Flange" and "FLANGE" collapse into one
            // entry. The value is the spec id, or -1 when only the parameter path saw it.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Collect parts of the target service (and optionally shape)
                var parts = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FabricationPart)).Cast<FabricationPart>()
                    .Where(p => p.ServiceId == serviceId)
                    .ToList();

                // GetShape returns "" when the shape is unknown, so such parts are dropped
                // whenever a shape filter is given.
                if (!string.IsNullOrEmpty(shape))
                    parts = parts.Where(p => GetShape(p).Equals(shape, StringComparison.OrdinalIgnoreCase)).ToList();

                foreach (var p in parts)
                {
                    // After the first call has filled the reflection cache, this is only a
                    // collection read.
                    var apiConns = GetConnectorsViaApi(p);
                    if (apiConns != null)
                    {
                        foreach (var conn in apiConns)
                        {
                            try
                            {
                                // The (int) cast unboxes the value and throws if it is not an int.
                                // The catch then skips that connector.
                                int specId = (int)_piConnSpec.GetValue(conn);
                                string name = _piConnName.GetValue(conn) as string;
                                // Spec ids of zero or less and blank names are ignored.
                                if (specId > 0 && !string.IsNullOrWhiteSpace(name))
                                {
                                    result[name] = specId; // last one wins — all should be consistent
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // Parameter fallback
                        int cnt = GetConnectorCountParam(p);
                        // The parameter path reads at most 8 slots, as capped by
                        // GetConnectorCountParam.
                        for (int i = 0; i < cnt; i++)
                        {
                            string desc = ReadConnectorParam(p, i);
                            // IsConnectorString drops values that look like paths, GUIDs or
                            // numbers.
                            if (!string.IsNullOrWhiteSpace(desc) && IsConnectorString(desc))
                            {
                                // -1 means no spec id is known. Because both paths share the same
                                // keys, whichever path sees a description last decides its stored
                                // id.
                                result[desc] = -1; // unknown spec id from params
                            }
                        }
                    }
                }
            }
            catch { }

            // Each entry becomes a ConnectorSpecItem, ordered by description. If an exception
            // occurs above, whatever was gathered so far is returned.
            return result
                .Select(kv => new ConnectorSpecItem { SpecId = kv.Value, Description = kv.Key })
                .OrderBy(x => x.Description)
                .ToList();
        }

        /// <summary>
        /// Descriptions only, in the same order as GetObservedConnectorSpecs.
        /// </summary>
        public IList<string> GetObservedConnectors(int serviceId, string shape = "")
            => GetObservedConnectorSpecs(serviceId, shape).Select(x => x.Description).ToList();

        /// <summary>
        /// Returns a detailed snapshot of the live connectors on a part.
        /// Pulls from both the Revit DB connector manager AND the Fabrication API reflection layer.
        /// </summary>
        public IList<PartConnectorInfo> GetLiveConnectorsOnPart(FabricationPart part)
        {
            var res = new List<PartConnectorInfo>();
            // A null part yields an empty list rather than an exception.
            if (part == null) return res;

            // 1. Fabrication API (Connector Spec IDs)
            var apiConns = GetConnectorsViaApi(part);
            // The spec and name getters are checked again because GetConnectorsViaApi can return a
            // collection while the accessors are null.
            if (apiConns != null && _piConnSpec != null && _piConnName != null)
            {
                // The enumeration position is used as the index when the item has no Index
                // property.
                int idx = 0;
                foreach (var conn in apiConns)
                {
                    var info = new PartConnectorInfo();
                    try
                    {
                        // The (int) cast throws for a non-int Index. The catch then keeps the
                        // position as the index and leaves the spec fields at their defaults.
                        info.Index = _piConnIndex != null ? (int)_piConnIndex.GetValue(conn) : idx;
                        // A null spec value becomes 0 instead of failing the unboxing.
                        info.CurrentSpecId = (int)(_piConnSpec.GetValue(conn) ?? 0);
                        info.CurrentSpecName = _piConnName.GetValue(conn) as string ?? "";
                    }
                    catch { info.Index = idx; }
                    // Entries are added even when reading fails, so positions stay aligned with
                    // the manager loop below.
                    res.Add(info);
                    idx++;
                }
            }

            // 2. Manager (Shape, Size, IsConnected layout)
            try
            {
                // Connectors from the Revit ConnectorManager are paired by position. The i-th one
                // updates the i-th API entry, or adds a new entry with Index i when the API gave
                // fewer entries or none, so the merge assumes both enumerations list connectors in
                // the same order.
                var mgr = part.ConnectorManager;
                if (mgr != null)
                {
                    int i = 0;
                    foreach (Connector dbConn in mgr.Connectors)
                    {
                        PartConnectorInfo info;
                        if (i < res.Count)
                        {
                            info = res[i];
                        }
                        else
                        {
                            info = new PartConnectorInfo { Index = i };
                            res.Add(info);
                        }

                        // Each property is read in its own try, so one failing read leaves the
                        // other fields filled.
                        try { info.ConnectorType = dbConn.ConnectorType.ToString(); } catch { }
                        try { info.Shape = dbConn.Shape.ToString(); } catch { }
                        try { info.IsConnected = dbConn.IsConnected; } catch { }

                        try
                        {
                            // Round connectors report Radius, while rectangular and oval ones
                            // report Width and Height. Other profiles leave all three unset, and
                            // the values are stored in Revit's internal length unit (feet),
                            // unconverted.
                            if (dbConn.Shape == ConnectorProfileType.Round)
                            {
                                info.Radius = dbConn.Radius;
                            }
                            else if (dbConn.Shape == ConnectorProfileType.Rectangular || dbConn.Shape == ConnectorProfileType.Oval)
                            {
                                info.Width = dbConn.Width;
                                info.Height = dbConn.Height;
                            }
                        }
                        catch { }

                        // Counts every manager connector, so the position keeps advancing even
                        // when a read fails.
                        i++;
                    }
                }
            }
            catch { }

            return res;
        }

        /// <summary>
        /// Live-part connector spec setter. Returns a status string; "Applied" on success.
        /// </summary>
        public string TrySetSpecOnPart(FabricationPart part, int connectorIndex, int newSpecId)
        {
            // Failures are returned as messages instead of thrown; only the exact string "Applied"
            // means success.
            if (part == null)           return "Part is null.";
            if (newSpecId <= 0)         return "Target spec id is invalid.";
            // The API may be readable yet still lack SetConnectorSpec, so the setter is checked on
            // its own.
            if (!TryInitApi(part) || _miSetConnSpec == null)
                return "Connector-spec API not available on this Revit build.";

            try
            {
                var conns = GetConnectorsViaApi(part);
                // A non-null collection may be empty, which is then reported as an index not
                // found.
                if (conns == null) return "No connectors readable on part.";

                bool found = false;
                foreach (var conn in conns)
                {
                    int idx;
                    // Connectors are matched by their Index property. Without one, every item
                    // reports -1, so only a connectorIndex of -1 can match, and items whose index
                    // can't be read are skipped.
                    try { idx = _piConnIndex != null ? (int)_piConnIndex.GetValue(conn) : -1; }
                    catch { continue; }
                    if (idx == connectorIndex)
                    {
                        // Call SetConnectorSpec(int specId) on the item
                        _miSetConnSpec.Invoke(conn, new object[] { newSpecId });
                        // Only the first item with the requested index is changed.
                        found = true;
                        break;
                    }
                }

                // Nothing was written, so the rebuild below is skipped as well.
                if (!found) return $"Connector index {connectorIndex} not found.";

                // The rebuild runs once after the write, and its failure doesn't change the
                // result.
                try { _miRebuildPart?.Invoke(part, null); } catch { /* not all builds require it */ }
                return "Applied";
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps an exception thrown by the invoked member in a
                // TargetInvocationException, so the inner message is the one the Revit call
                // produced.
                return tie.InnerException?.Message ?? tie.Message;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // =====================================================================
        //  Diagnostic
        // =====================================================================

        /// <summary>
        /// Returns a human-readable dump of everything we know about a FabricationPart's
        /// connectors: the reflection API result and every non-empty string parameter.
        /// </summary>
        public string DiagnosePart(ElementId id)
        {
            var sb = new StringBuilder();
            // GetElement may return null for an id not in the document; the checks below handle
            // both null and non-fabrication elements.
            var el = _doc.GetElement(id);
            var part = el as FabricationPart;

            // For anything other than a FabricationPart, only the id and category are reported
            // before returning.
            if (part == null)
            {
                // ElementId.Value is the id's numeric value; the ?. prints an empty value for a
                // null id.
                sb.AppendLine($"Element {id?.Value} is NOT a FabricationPart.");
                sb.AppendLine("Category: " + (el?.Category?.Name ?? "(null)"));
                return sb.ToString();
            }

            sb.AppendLine($"Element Id : {part.Id.Value}");
            sb.AppendLine($"Service    : {part.ServiceName}  (Id={part.ServiceId})");

            // ── Part 1: Reflection API ────────────────────────────────────────
            var apiOk = TryInitApi(part);
            // Calling TryInitApi here may be the first probe, so diagnosing a part also fills the
            // cache that later scans reuse.
            sb.AppendLine($"Reflection API available: {apiOk}");
            if (!apiOk)
                sb.AppendLine("  → Will fall back to C1/Connection1/… parameters for reads & writes.");

            sb.AppendLine();
            sb.AppendLine("── Connectors (Reflection API) ──");
            // Null exactly when apiOk is false, because the cached flag makes both calls agree.
            var conns = GetConnectorsViaApi(part);
            if (conns != null)
            {
                bool any = false;
                foreach (var conn in conns)
                {
                    try
                    {
                        // Read errors are printed inline for that connector and don't set the
                        // flag, so an all-failing list is also reported as empty.
                        int spec = (int)_piConnSpec.GetValue(conn);
                        string name = _piConnName.GetValue(conn) as string ?? "";
                        int idx  = _piConnIndex != null ? (int)_piConnIndex.GetValue(conn) : -1;
                        sb.AppendLine($"  [{idx}]  Spec={spec}  Name='{name}'");
                        any = true;
                    }
                    catch (Exception ex) { sb.AppendLine("  <error reading connector: " + ex.Message + ">"); }
                }
                // Printed when no connector was read successfully, including an empty collection.
                if (!any) sb.AppendLine("  (Connectors list is empty)");
            }
            else sb.AppendLine("  (API unavailable — see parameter section below)");

            // ── Part 2: Named connector parameter probe ───────────────────────
            sb.AppendLine();
            sb.AppendLine("── Named Connector Params (C1 / Connection 1 / …) ──");
            bool foundAny = false;
            // Slots 1 to 8 are probed in order, and the loop stops at the first slot where no
            // template resolves. For example, if slots 1 and 3 exist but 2 doesn't, only slot 1 is
            // listed.
            for (int i = 0; i < 8; i++)
            {
                var (paramName, val) = ReadConnectorParamWithName(part, i);
                if (paramName == null) break;
                // Values are tagged with the same IsConnectorString test that the parameter
                // fallback uses.
                string flag = IsConnectorString(val ?? "") ? " ✓" : " ✗ not a connector string";
                sb.AppendLine($"  {paramName} = \"{val}\"{flag}");
                foundAny = true;
            }
            if (!foundAny)
                sb.AppendLine("  (none — no C1/Connection 1/… parameters exist on this part)");

            // ── Part 3: ALL non-empty string parameters ───────────────────────
            sb.AppendLine();
            sb.AppendLine("── ALL String Parameters ──");
            try
            {
                var rows = new List<(string Name, string Value)>();
                // Lists every parameter with string storage and a non-blank value, whatever its
                // name, to show where connector text might be stored.
                foreach (Parameter p in part.Parameters)
                {
                    if (p.StorageType != StorageType.String) continue;
                    var sval = p.AsString();
                    if (!string.IsNullOrWhiteSpace(sval))
                        rows.Add((p.Definition.Name, sval));
                }

                // Sorted by parameter name, ignoring case, so the dump has a stable order.
                rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                foreach (var (name, val) in rows)
                {
                    string flag = IsConnectorString(val) ? "  <- CONNECTOR CANDIDATE" : "";
                    // Long values are cut to 80 characters by Trunc.
                    sb.AppendLine($"  [{name}] = \"{Trunc(val, 80)}\"{flag}");
                }
                if (rows.Count == 0) sb.AppendLine("  (no non-empty string parameters found)");
            }
            catch (Exception ex) { sb.AppendLine("  <error: " + ex.Message + ">"); }

            // ── Part 4: Runtime assembly probe ───────────────────────────────
            sb.AppendLine();
            sb.AppendLine("── Runtime Fabrication API Surface ──");
            // Appends a listing of every loaded type whose namespace contains "Fabrication", which
            // can be long.
            sb.Append(DumpFabricationApiSurface());

            return sb.ToString();
        }

        /// <summary>
        /// Enumerates all types in any loaded assembly whose namespace
        /// contains "Fabrication" and lists their public methods and properties. Run once on demand.
        /// </summary>
        private static string DumpFabricationApiSurface()
        {
            var sb = new StringBuilder();
            try
            {
                // Every assembly loaded in the current AppDomain is scanned, not just the Revit
                // ones.
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    // GetTypes can throw when an assembly has types that fail to load. Such
                    // assemblies are skipped whole.
                    try { types = asm.GetTypes(); }
                    catch { continue; }
                    foreach (var t in types)
                    {
                        if (t.Namespace == null) continue;
                        // Matches "Fabrication" anywhere in the namespace, ignoring case.
                        if (t.Namespace.IndexOf("Fabrication", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        sb.AppendLine($"  {t.FullName}");
                        // Static and instance members are both listed. GetMembers also returns the
                        // public get_ and set_ accessors, which appear here as methods next to
                        // their properties.
                        foreach (var mi in t.GetMembers(
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                        {
                            if (mi.MemberType == MemberTypes.Method || mi.MemberType == MemberTypes.Property)
                                sb.AppendLine($"    {mi.MemberType}: {mi.Name}");
                        }
                    }
                }
            }
            catch (Exception ex) { sb.AppendLine("  <error: " + ex.Message + ">"); }
            return sb.ToString();
        }

        // =====================================================================
        //  Scan  (reflection API first, parameter fallback)
        // =====================================================================

        public ConnectorDefaultSession Scan(IList<ConnectorDefaultRule> rules,
                                             Action<int, string, string> progress = null)
        {
            // The session always starts in Audit mode and records the document title.
            var session = new ConnectorDefaultSession { ProjectName = _doc.Title, Mode = ConnectorScanMode.Audit };
            // Only enabled rules are considered, and ResolveRules drops any rule whose service
            // name matches no part in the model. With nothing left, an empty session is returned
            // before any part is scanned.
            var resolved = ResolveRules(rules.Where(r => r.IsEnabled).ToList());
            session.Rules.AddRange(resolved);
            if (!resolved.Any()) return session;

            // Pre-index rules by ServiceId; sort each bucket by size-band width ASC (most specific first)
            var byService = new Dictionary<int, List<ConnectorDefaultRule>>();
            // Rules are bucketed by resolved ServiceId so that each part only tests the rules for
            // its own service.
            foreach (var r in resolved)
            {
                if (!byService.TryGetValue(r.ServiceId, out var lst))
                    byService[r.ServiceId] = lst = new List<ConnectorDefaultRule>();
                lst.Add(r);
            }
            // Narrowest band first: a 0–12 in rule (width 12) is tried before a 0–48 in rule
            // (width 48), so the narrower rule wins when both match. List.Sort isn't stable, so
            // rules of equal width have no fixed order.
            foreach (var lst in byService.Values)
                lst.Sort((a, b) => (a.MaxSizeInches - a.MinSizeInches).CompareTo(
                                   b.MaxSizeInches - b.MinSizeInches));

            progress?.Invoke(5, "Collecting fabrication parts…", "");
            // Every fabrication part in the document is scanned; parts whose service has no rule
            // are skipped inside the loop.
            var allParts = new FilteredElementCollector(_doc)
                .OfClass(typeof(FabricationPart)).Cast<FabricationPart>()
                .ToList();

            int total = allParts.Count;
            int rowIdx = 1;

            for (int pi = 0; pi < allParts.Count; pi++)
            {
                var p = allParts[pi];
                // Progress runs from 10 to 95 across the parts. For example, with 200 parts, part
                // 100 reports 10 + 100*85/200 = 52, and Math.Max guards against division by zero.
                progress?.Invoke(10 + pi * 85 / Math.Max(1, total),
                    "Scanning…", p.ServiceName ?? "");

                // Parts of services without any rule are skipped.
                if (!byService.TryGetValue(p.ServiceId, out var svcRules)) continue;

                // Size is 0 when none of the three size parameters exists on the part.
                double size  = GetSizeInches(p);
                string shape = GetShape(p);

                ConnectorDefaultRule matchedRule = null;
                // The first rule whose Matches returns true is used, which after the sort is the
                // narrowest band.
                foreach (var r in svcRules)
                    if (r.Matches(size, shape)) { matchedRule = r; break; }

                if (matchedRule == null) continue;

                string target = matchedRule.TargetConnectorDescription;
                // A rule with a blank target never produces mismatches.
                if (string.IsNullOrWhiteSpace(target)) continue;

                // ── Path A: Reflection API ──────────────────────────────────
                var apiConns = GetConnectorsViaApi(p);
                // Path A. The continue at the end of this branch skips the parameter path, even
                // when the API returns no connectors.
                if (apiConns != null)
                {
                    foreach (var conn in apiConns)
                    {
                        try
                        {
                            // A value that isn't an int throws here, and the catch drops that
                            // connector from the audit.
                            int    specId = (int)_piConnSpec.GetValue(conn);
                            string name   = _piConnName.GetValue(conn) as string ?? "";
                            int    idx    = _piConnIndex != null
                                              ? (int)_piConnIndex.GetValue(conn) : -1;

                            // Match by SpecId if rule knows the expected id; otherwise by
                            // normalised description (case-insensitive, trimmed).
                            bool isMatch;
                            // Example for the name check: "slip & drive" and " Slip & Drive" both
                            // normalise to "SLIP & DRIVE" and match.
                            if (matchedRule.TargetConnectorSpecId > 0)
                                isMatch = specId == matchedRule.TargetConnectorSpecId;
                            else
                                isMatch = Norm(name) == Norm(target);

                            if (isMatch) continue;

                            // Fixability on this path depends only on whether the SetConnectorSpec
                            // method was found.
                            bool canFix = _miSetConnSpec != null;
                            // Row numbers start at 1 and keep increasing across both paths and all
                            // parts.
                            session.Mismatches.Add(new ConnectorMismatch
                            {
                                RowIndex               = rowIdx++,
                                PartId                 = p.Id,
                                PartDescription        = $"{p.ServiceName}  [{p.Id.Value}]",
                                ServiceId              = p.ServiceId,
                                ServiceName            = p.ServiceName ?? "",
                                ConnectorIndex         = idx,
                                ConnectorParamName     = $"Connector[{idx}]",
                                ActualConnectorDesc    = !string.IsNullOrWhiteSpace(name) ? name : $"Spec {specId}",
                                ExpectedConnectorDesc  = target,
                                ExpectedConnectorSpecId = matchedRule.TargetConnectorSpecId,
                                CanBeFixed             = canFix,
                                SkipReason             = canFix ? "" : "SetConnectorSpec not available."
                            });
                        }
                        catch { }
                    }
                    continue;
                }

                // ── Path B: Parameter fallback ──────────────────────────────
                int connCount = GetConnectorCountParam(p);
                // Path B. Blank slots are skipped rather than reported as mismatches.
                for (int ci = 0; ci < connCount; ci++)
                {
                    string actual = ReadConnectorParam(p, ci);
                    if (string.IsNullOrWhiteSpace(actual)) continue;
                    if (Norm(actual) == Norm(target)) continue;

                    // A row can be fixed only if its slot resolves to a writable string parameter,
                    // the same test ApplyPartViaParameter makes before writing.
                    var param = GetConnectorParam(p, ci);
                    bool canFix = param != null && !param.IsReadOnly && param.StorageType == StorageType.String;
                    session.Mismatches.Add(new ConnectorMismatch
                    {
                        RowIndex               = rowIdx++,
                        PartId                 = p.Id,
                        PartDescription        = $"{p.ServiceName}  [{p.Id.Value}]",
                        ServiceId              = p.ServiceId,
                        ServiceName            = p.ServiceName ?? "",
                        ConnectorIndex         = ci,
                        ConnectorParamName     = GetConnectorParamName(p, ci),
                        ActualConnectorDesc    = actual,
                        ExpectedConnectorDesc  = target,
                        ExpectedConnectorSpecId = matchedRule.TargetConnectorSpecId,
                        CanBeFixed             = canFix,
                        SkipReason             = canFix ? "" : "Parameter is read-only."
                    });
                }
            }

            // The final message reports the session's TotalCount.
            progress?.Invoke(100, "Scan complete.", $"{session.TotalCount} mismatch(es) found.");
            return session;
        }

        // =====================================================================
        //  Apply
        // =====================================================================

        public int ApplyAll(ConnectorDefaultSession session, Action<int, string, string> progress = null)
        {
            // Only rows that are still Pending and fixable are attempted, so calling ApplyAll
            // again does not retry rows that already Applied or Failed.
            var eligible = session.Mismatches
                .Where(m => m.Status == ConnectorApplyStatus.Pending && m.CanBeFixed)
                .ToList();

            // Group by part so we can rebuild once per part after all connector specs are set
            var byPart = new Dictionary<ElementId, List<ConnectorMismatch>>();
            // Rows are grouped by part so that each part is fetched once and rebuilt once after
            // all its connectors are set.
            foreach (var m in eligible)
            {
                if (!byPart.TryGetValue(m.PartId, out var lst))
                    byPart[m.PartId] = lst = new List<ConnectorMismatch>();
                lst.Add(m);
            }

            int applied = 0;
            int pi = 0;
            // Math.Max keeps the divisor at least 1. With 4 parts, the third part reports 2*100/4
            // = 50 percent.
            int totalParts = Math.Max(1, byPart.Count);

            foreach (var kv in byPart)
            {
                int pct = pi * 100 / totalParts;
                pi++;

                var partId   = kv.Key;
                var mismatch = kv.Value;

                try
                {
                    // A part deleted since the scan fails all of its rows with the same reason.
                    var part = _doc.GetElement(partId) as FabricationPart;
                    if (part == null)
                    {
                        foreach (var m in mismatch)
                        { m.Status = ConnectorApplyStatus.Failed; m.FailureReason = "Element not found."; }
                        continue;
                    }

                    var firstMismatch = mismatch[0];
                    progress?.Invoke(pct, "Applying…",
                        $"{firstMismatch.PartDescription}  ({mismatch.Count} connector(s))");

                    var apiConns = GetConnectorsViaApi(part);
                    // The API path needs both a readable collection and the setter; otherwise the
                    // rows are written as parameter text. Either way the document is modified,
                    // which Revit allows only inside an open transaction, and none is started
                    // here, so the caller must supply one.
                    if (apiConns != null && _miSetConnSpec != null)
                    {
                        applied += ApplyPartViaApi(part, apiConns, mismatch);
                    }
                    else
                    {
                        applied += ApplyPartViaParameter(part, mismatch);
                    }
                }
                catch (Exception ex)
                {
                    // An unexpected exception fails every row of that part with the same message.
                    foreach (var m in mismatch)
                    { m.Status = ConnectorApplyStatus.Failed; m.FailureReason = ex.Message; }
                }
            }

            progress?.Invoke(100, "Done.", $"{applied} connector(s) updated.");
            // The count covers only rows marked Applied during this call.
            return applied;
        }

        /// <summary>
        /// Writes spec ids through the reflected setter. Rows that can't be resolved or located end
        /// as Failed, so no row stays Pending.
        /// </summary>
        private int ApplyPartViaApi(FabricationPart part,
                                    IEnumerable apiConns,
                                    List<ConnectorMismatch> mismatches)
        {
            // Build index → mismatch map, resolving missing spec ids if possible
            var byIdx = new Dictionary<int, ConnectorMismatch>();
            foreach (var m in mismatches)
            {
                int specId = m.ExpectedConnectorSpecId;
                // A rule given only by description gets its id from the first live connector in
                // the same service whose name matches after Norm.
                if (specId <= 0 && !string.IsNullOrWhiteSpace(m.ExpectedConnectorDesc))
                    specId = ResolveSpecIdByName(m.ExpectedConnectorDesc, part.ServiceId);

                if (specId <= 0)
                {
                    m.Status = ConnectorApplyStatus.Failed;
                    m.FailureReason = "Could not resolve spec ID for '" + m.ExpectedConnectorDesc + "'.";
                    continue;
                }
                // The resolved id is written back into the row, so the CSV export shows the id
                // that was used.
                m.ExpectedConnectorSpecId = specId;
                // If two rows share an index, only the later one stays in the map; the earlier
                // remains Pending and is failed by the sweep below.
                byIdx[m.ConnectorIndex] = m;
            }

            // Nothing resolvable means there is nothing to write, and the part is not rebuilt.
            if (byIdx.Count == 0) return 0;

            int count = 0;
            foreach (var conn in apiConns)
            {
                int idx;
                // Items without a readable Index are skipped; without an Index property all items
                // report -1.
                try { idx = _piConnIndex != null ? (int)_piConnIndex.GetValue(conn) : -1; }
                catch { continue; }

                if (!byIdx.TryGetValue(idx, out var m)) continue;

                try
                {
                    // Each matching connector is written once.
                    _miSetConnSpec.Invoke(conn, new object[] { m.ExpectedConnectorSpecId });
                    m.Status = ConnectorApplyStatus.Applied;
                    count++;
                }
                catch (TargetInvocationException tie)
                {
                    m.Status = ConnectorApplyStatus.Failed;
                    m.FailureReason = tie.InnerException?.Message ?? tie.Message;
                }
                catch (Exception ex)
                {
                    m.Status = ConnectorApplyStatus.Failed;
                    m.FailureReason = ex.Message;
                }
            }

            // Any row still Pending had no connector with its index on the part.
            foreach (var m in mismatches)
                if (m.Status == ConnectorApplyStatus.Pending)
                { m.Status = ConnectorApplyStatus.Failed;
                  m.FailureReason = $"Connector index {m.ConnectorIndex} not found on part."; }

            // Single rebuild per part (not per connector)
            try { _miRebuildPart?.Invoke(part, null); } catch { }
            return count;
        }

        /// <summary>
        /// Writes the expected description text into the slot parameter; the spec id is not used on
        /// this path.
        /// </summary>
        private int ApplyPartViaParameter(FabricationPart part, List<ConnectorMismatch> mismatches)
        {
            int count = 0;
            foreach (var m in mismatches)
            {
                // The same template lookup as Scan, so ConnectorIndex 0 maps to the "…1"
                // parameters.
                var param = GetConnectorParam(part, m.ConnectorIndex);
                if (param == null || param.IsReadOnly || param.StorageType != StorageType.String)
                {
                    m.Status = ConnectorApplyStatus.Failed;
                    m.FailureReason = "Parameter not writable.";
                    continue;
                }
                try
                {
                    // Parameter.Set throws when Revit rejects the value or no transaction is open,
                    // which the catch records as a failure.
                    param.Set(m.ExpectedConnectorDesc);
                    m.Status = ConnectorApplyStatus.Applied;
                    count++;
                }
                catch (Exception ex)
                {
                    m.Status = ConnectorApplyStatus.Failed;
                    m.FailureReason = ex.Message;
                }
            }
            return count;
        }

        // =====================================================================
        //  Available specs from model configuration
        // =====================================================================

        public IList<ConnectorSpecItem> GetConfigurationConnectors()
        {
            // Returns the union of spec descriptions from the model's FabricationConfiguration.
            // We use reflection broadly because the method name has varied across releases.
            var result = new List<ConnectorSpecItem>();
            // Without a configuration the list is empty.
            if (_cfg == null) return result;
            try
            {
                var t = _cfg.GetType();

                // Candidate method/property names: Autodesk has shipped several
                MethodInfo miGetConns = null;
                // Candidate names are tried in order, and only parameterless public instance
                // methods count.
                foreach (string name in new[]
                {
                    "GetAllConnectorDefinitions",
                    "GetConnectorDefinitions",
                    "GetAllConnectors",
                    "GetConnectors"
                })
                {
                    miGetConns = t.GetMethod(name,
                        BindingFlags.Public | BindingFlags.Instance,
                        null, Type.EmptyTypes, null);
                    if (miGetConns != null) break;
                }

                // Last-resort scan
                if (miGetConns == null)
                {
                    // Unlike TryInitApi, this fallback takes the first method that passes the
                    // filters without invoking it to test its items.
                    foreach (var mi in t.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    {
                        if (mi.GetParameters().Length != 0) continue;
                        if (mi.ReturnType == typeof(string)) continue;
                        if (!typeof(IEnumerable).IsAssignableFrom(mi.ReturnType)) continue;
                        if (mi.Name.IndexOf("Connector", StringComparison.OrdinalIgnoreCase) < 0 &&
                            mi.Name.IndexOf("Spec",      StringComparison.OrdinalIgnoreCase) < 0) continue;
                        miGetConns = mi;
                        break;
                    }
                }

                if (miGetConns == null) return result;

                // A result that isn't enumerable ends with an empty list.
                var collection = miGetConns.Invoke(_cfg, null) as IEnumerable;
                if (collection == null) return result;

                // Property lookups are repeated for each item, so collections that mix item types
                // still work.
                foreach (var item in collection)
                {
                    var it = item.GetType();
                    // The label property is tried in the order Name, ConnectorName, Description;
                    // items without a non-blank label are skipped.
                    var piName = it.GetProperty("Name",
                        BindingFlags.Public | BindingFlags.Instance)
                        ?? it.GetProperty("ConnectorName",
                            BindingFlags.Public | BindingFlags.Instance)
                        ?? it.GetProperty("Description",
                            BindingFlags.Public | BindingFlags.Instance);

                    // The id property is tried in the order Id, ConnectorId, SpecId.
                    var piId = it.GetProperty("Id",
                        BindingFlags.Public | BindingFlags.Instance)
                        ?? it.GetProperty("ConnectorId",
                            BindingFlags.Public | BindingFlags.Instance)
                        ?? it.GetProperty("SpecId",
                            BindingFlags.Public | BindingFlags.Instance);

                    var name = piName?.GetValue(item) as string;
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    int specId = -1;
                    if (piId != null)
                    {
                        var rawId = piId.GetValue(item);
                        // Only int and long ids are taken; any other id type leaves -1.
                        if (rawId is int i) specId = i;
                        else if (rawId is long lid) specId = (int)lid;
                    }
                    result.Add(new ConnectorSpecItem { Description = name, SpecId = specId });
                }
            }
            catch { }

            // Duplicate descriptions are collapsed ignoring case, keeping the first seen, and the
            // result is sorted by description.
            return result
                .GroupBy(x => x.Description, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => x.Description)
                .ToList();
        }

        // =====================================================================
        //  CSV export
        // =====================================================================

        public void ExportCsv(ConnectorDefaultSession session, string filePath)
        {
            // Overwrites any existing file. Encoding.UTF8 makes StreamWriter write a byte-order
            // mark first.
            using (var w = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
            {
                // The header names the 11 columns written for each row below.
                w.WriteLine("RowIndex,PartId,ServiceId,ServiceName,ConnectorParam,ActualConnector,ExpectedConnector,SpecId,CanBeFixed,Status,FailureReason");
                // The text fields are wrapped by Q, which doubles embedded quotes; numbers,
                // booleans and enum names are written bare.
                foreach (var m in session.Mismatches)
                    w.WriteLine($"{m.RowIndex},{m.PartId?.Value},{m.ServiceId},{Q(m.ServiceName)}," +
                                $"{m.ConnectorParamName},{Q(m.ActualConnectorDesc)},{Q(m.ExpectedConnectorDesc)}," +
                                $"{m.ExpectedConnectorSpecId},{m.CanBeFixed},{m.Status},{Q(m.FailureReason)}");
            }
        }

        // =====================================================================
        //  Parameter fallback helpers
        // =====================================================================

        /// <summary>
        /// Returns the string connector Parameter for connector slot <paramref name="connIdx"/>
        /// (0-based), trying each template until one resolves.
        /// </summary>
        private static Parameter GetConnectorParam(FabricationPart part, int connIdx)
        {
            // For slot 0 the names tried are "eM_Connector 1", "C1", "Connection 1", "Connector
            // 1", "Connection Type 1", "Conn 1". The first one that resolves with string storage
            // wins.
            foreach (var template in ConnParamTemplates)
            {
                // connIdx is 0-based while the parameter names are 1-based, hence the + 1.
                var param = FFParamCompat.GetFF(part, string.Format(template, connIdx + 1));
                if (param != null && param.StorageType == StorageType.String)
                    return param;
            }
            return null;
        }

        /// <summary>Returns the parameter name that resolved, or the first template's expansion.</summary>
        private static string GetConnectorParamName(FabricationPart part, int connIdx)
        {
            // Unlike GetConnectorParam, any storage type counts here, so the reported name can be
            // a non-string parameter.
            foreach (var template in ConnParamTemplates)
            {
                string name = string.Format(template, connIdx + 1);
                if (FFParamCompat.GetFF(part, name) != null) return name;
            }
            // When nothing resolves, the first template is returned, e.g. "eM_Connector 3" for
            // slot 2.
            return string.Format(ConnParamTemplates[0], connIdx + 1);
        }

        /// <summary>
        /// Null means either no matching parameter or a failed read.
        /// </summary>
        private static string ReadConnectorParam(FabricationPart part, int connIdx)
        {
            try { return GetConnectorParam(part, connIdx)?.AsString(); }
            catch { return null; }
        }

        /// <summary>
        /// Same search as GetConnectorParam, but returns the resolved name too, for the diagnostic
        /// dump.
        /// </summary>
        private static (string paramName, string value) ReadConnectorParamWithName(
            FabricationPart part, int connIdx)
        {
            foreach (var template in ConnParamTemplates)
            {
                string name  = string.Format(template, connIdx + 1);
                var    param = FFParamCompat.GetFF(part, name);
                if (param != null && param.StorageType == StorageType.String)
                    return (name, param.AsString());
            }
            // (null, null) tells DiagnosePart to stop probing further slots.
            return (null, null);
        }

        /// <summary>
        /// The result is capped at 8 slots.
        /// </summary>
        private static int GetConnectorCountParam(FabricationPart part)
        {
            // Prefer the connector collection size when available
            try
            {
                // The manager's connector count is preferred when positive: 10 connectors give 8,
                // and 2 give 2.
                int sz = part.ConnectorManager?.Connectors?.Size ?? 0;
                if (sz > 0) return Math.Min(sz, 8);
            }
            catch { }

            // Fallback: count how many numbered params exist
            int count = 0;
            // Otherwise the slots are counted up to the first gap: if slots 1 and 2 resolve but 3
            // doesn't, the count is 2.
            for (int i = 0; i < 8; i++)
            {
                if (GetConnectorParam(part, i) == null) break;
                count = i + 1;
            }
            return count;
        }

        /// <summary>Tries to find a ConnectorSpecId for a given description name by scanning project parts.</summary>
        private int ResolveSpecIdByName(string connectorName, int serviceId)
        {
            // Depends on the reflection cache. When the API is unavailable, every part yields null
            // and the method returns -1.
            try
            {
                foreach (var p in new FilteredElementCollector(_doc)
                    .OfClass(typeof(FabricationPart)).Cast<FabricationPart>()
                    .Where(p => p.ServiceId == serviceId)
                    .ToList())
                {
                    var apiConns = GetConnectorsViaApi(p);
                    if (apiConns == null) continue;
                    foreach (var conn in apiConns)
                    {
                        try
                        {
                            var nm = _piConnName.GetValue(conn) as string;
                            // The first live connector whose name matches after Norm decides the
                            // id; later parts are not checked.
                            if (Norm(nm) == Norm(connectorName))
                                return (int)_piConnSpec.GetValue(conn);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // -1 is the "unresolved" value that ApplyPartViaApi turns into a failure.
            return -1;
        }

        // =====================================================================
        //  Data helpers
        // =====================================================================

        /// <summary>
        /// Returns true if the string looks like a Revit connector type name —
        /// not a file path, not a pure number, not a too-short abbreviation.
        /// </summary>
        private static bool IsConnectorString(string s)
        {
            // Examples: "Slip & Drive" passes; "12-34" fails as a number; "a/b" fails as a path.
            if (string.IsNullOrWhiteSpace(s)) return false;
            int len = s.Length;
            // Values under 3 or over 120 characters are rejected.
            if (len < 3 || len > 120) return false;
            // Exclude RVT path strings
            if (s.IndexOf(".rvt", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Exclude GUIDs
            if (s.Contains('{') || s.Contains('}')) return false;
            // Exclude UNC/file paths (backslash or forward slash)
            if (s.Contains('\\') || s.Contains('/')) return false;
            // Exclude pure numbers
            if (s.All(c => char.IsDigit(c) || c == '-' || c == ' ')) return false;
            // Exclude single-word all-alnum tokens longer than 36 chars (raw ids, not names)
            if (len > 36 && s.All(c => char.IsLetterOrDigit(c) || c == '-')) return false;
            // Anything that survives all the exclusions counts as a connector name.
            return true;
        }

        /// <summary>
        /// Returns the part's size in inches, or 0 when no size parameter exists.
        /// </summary>
        private static double GetSizeInches(FabricationPart part)
        {
            // Diameter is tried first, then width, then duct size. The stored value is in feet, so
            // 0.5 becomes 0.5 × 12 = 6 inches.
            var p = part.get_Parameter(BuiltInParameter.FABRICATION_PART_ACTUAL_DIAMETER_PARAM)
                 ?? part.get_Parameter(BuiltInParameter.FABRICATION_PART_ACTUAL_WIDTH_PARAM)
                 ?? part.get_Parameter(BuiltInParameter.FABRICATION_DUCT_ACTUAL_SIZE_PARAM);
            return p == null ? 0.0 : p.AsDouble() * 12.0;
        }

        /// <summary>
        /// Returns "Round", "Rectangular", "Oval" or "" when unknown.
        /// </summary>
        private static string GetShape(FabricationPart part)
        {
            // Prefer live connector geometry over service name heuristics
            try
            {
                // Any failure reading the connectors drops through to the service-name guess.
                var conns = part.ConnectorManager?.Connectors;
                if (conns != null)
                    foreach (Connector conn in conns)
                    {
                        // The first connector with one of these three profiles decides; connectors
                        // with other profiles are passed over.
                        switch (conn.Shape)
                        {
                            case ConnectorProfileType.Round:       return "Round";
                            case ConnectorProfileType.Rectangular: return "Rectangular";
                            case ConnectorProfileType.Oval:        return "Oval";
                        }
                    }
            }
            catch { }

            // Fallback: service name string match
            string n = (part.ServiceName ?? "").ToLowerInvariant();
            // The substrings are checked in this order, so "Rectangular Supply" gives
            // "Rectangular" and a name containing both "round" and "oval" gives "Round".
            if (n.Contains("round"))  return "Round";
            if (n.Contains("rect"))   return "Rectangular";
            if (n.Contains("oval"))   return "Oval";
            // "" never equals a rule's shape filter in GetObservedConnectorSpecs.
            return "";
        }

        /// <summary>
        /// Maps each rule's service name to a service id taken from live parts. The input rules are
        /// left untouched; copies with the resolved ServiceId are returned.
        /// </summary>
        private List<ConnectorDefaultRule> ResolveRules(List<ConnectorDefaultRule> rules)
        {
            // Keys ignore case. If parts with the same service name carry different ids, the last
            // part enumerated decides.
            var nameToId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var p in new FilteredElementCollector(_doc)
                    .OfClass(typeof(FabricationPart)).Cast<FabricationPart>())
                    if (!string.IsNullOrEmpty(p.ServiceName))
                        nameToId[p.ServiceName] = p.ServiceId;
            }
            catch { }

            var result = new List<ConnectorDefaultRule>();
            foreach (var r in rules)
            {
                // Rules for services with no part in the model are dropped.
                if (!nameToId.TryGetValue(r.ServiceName, out int sid)) continue;
                // Only these listed fields are carried into the copy.
                result.Add(new ConnectorDefaultRule
                {
                    ServiceId                   = sid,
                    ServiceName                 = r.ServiceName,
                    TargetConnectorDescription  = r.TargetConnectorDescription,
                    TargetConnectorSpecId       = r.TargetConnectorSpecId,
                    IsEnabled                   = r.IsEnabled,
                    MinSizeInches               = r.MinSizeInches,
                    MaxSizeInches               = r.MaxSizeInches,
                    Shape                       = r.Shape
                });
            }
            return result;
        }

        /// <summary>
        /// Null-safe trim and upper-case used for all description comparisons: " c1 " becomes "C1".
        /// </summary>
        private static string Norm(string s) => (s ?? "").Trim().ToUpperInvariant();
        /// <summary>
        /// CSV quoting: a"b becomes "a""b", and null becomes "".
        /// </summary>
        private static string Q(string s)    => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        /// <summary>
        /// Long text is cut to n - 3 characters plus "…": a 100-character value with n = 80 becomes
        /// 77 characters plus the ellipsis.
        /// </summary>
        private static string Trunc(string s, int n)
            => s == null ? "" : (s.Length > n ? s.Substring(0, n - 3) + "…" : s);
    }
}
