/*
 * Reads the connectors of Revit fabrication parts in one scope (listed elements, the current
 * selection, the active view or the whole model) and writes them into a paged JSON result. Read
 * either captures a sorted owner list and creates a scan, or resumes an earlier scan from a
 * cursor. It checks that the document, view and selection are unchanged before and after reading.
 * It then loads service identities and builds one row per owner, with nested connector rows,
 * before adding coverage, page and summary sections. A single Budget, checked at almost every
 * step, enforces cancellation, a four-second limit and monitoring readiness, while wire-byte
 * checks cap the response size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP
{
    // Host fabrication connector inspection. Read-only and diagnostic.

    internal static class FabricationConnectorInspection
    {
        /// <summary>
        /// Per-owner connector cap; reaching a 65th connector marks the owner row truncated and
        /// stops reading its connectors.
        /// </summary>
        private const int MaxConnectors = 64;
        /// <summary>
        /// This is 2^53 − 1, the largest integer an IEEE double holds exactly, so ids within ±this
        /// survive JSON number handling without rounding.
        /// </summary>
        private const long MaxExactId = 9007199254740991L;

        /// <summary>
        /// The order matters here: revisions and identity inputs are captured first, then owners
        /// are captured or resumed, and the source is verified before rows are read and again
        /// after. Any failure before the row loop throws instead of producing a partial result.
        /// </summary>
        internal static void Read(
            Document doc,
            UIApplication app,
            IDictionary<string, string> query,
            JObject result,
            Func<bool> abandoned)
        {
            Budget budget = new Budget(abandoned);
            budget.Check();
            string scope = ProjectControlPolicy.Value(query, "scope");
            // The expected view id is read only for the active-view scope; for other scopes view
            // stays null and the check below is skipped.
            string view = scope == "active-view" ? ProjectControlPolicy.Value(query, "expectedViewUniqueId") : null;
            if (view != null && doc.ActiveView?.UniqueId != view)
            {
                throw new InvalidOperationException("The active view changed. Read project context and start the scan again.");
            }

            // Both revisions are taken before any reading so that EnsureSource can later detect
            // edits or view and selection changes that happened during the scan.
            long revision = FabricationConnectorMonitoring.Revision;
            long scopeRevision = FabricationConnectorMonitoring.ScopeRevision(scope);
            int limit = ProjectControlPolicy.ConnectorLimit(query);
            // The selection fingerprint is computed only for the selection scope; it becomes part
            // of the expected key and is compared again in EnsureSource.
            string selection = scope == "selection" ? SelectionFingerprint(app, budget) : null;
            // Compact JSON array of every identity input, handed to both Create and Resume as the
            // scan's expected key. Null values are kept in their position, so a scope with no view
            // still yields a fixed-length key.
            string expected = new JArray(
                ProjectControlPolicy.Value(query, "expectedBridgeInstanceId"),
                ProjectControlPolicy.Value(query, "expectedRevitVersion"),
                ProjectControlPolicy.Value(query, "expectedDocumentToken"),
                scope,
                view,
                selection,
                scopeRevision).ToString(Formatting.None);
            string resumeCursor = ProjectControlPolicy.Value(query, "cursor");
            FabricationConnectorScans.Scan scan;
            int priorReturned = 0;
            // Element-scope scans are never retained and never get a cursor, so the whole exact
            // list must fit in one page.
            bool retainScan = scope != "elements";
            if (resumeCursor != null)
            {
                // priorReturned receives how many owners earlier pages already returned, and it
                // sets the starting point of this page.
                scan = FabricationConnectorScans.Resume(resumeCursor, expected, revision, limit, out priorReturned);
            }
            else
            {
                bool capped;
                FabricationConnectorScans.Owner[] owners = Capture(doc, app, query, budget, out capped);
                budget.Check();
                // The source is verified between capture and Create, so a scan is never built from
                // owners captured while the document or scope was changing.
                EnsureSource(doc, app, scope, view, selection, revision, scopeRevision, budget);
                scan = FabricationConnectorScans.Create(expected, scope, revision, limit, owners, capped, false);
            }

            Dictionary<int, string> loadedServices = null;
            string serviceError = null;
            try
            {
                // Maps ServiceId to service name for the serviceLoaded and loadedServiceName
                // fields on owner rows; the map is limited to 2048 entries.
                loadedServices = new Dictionary<int, string>();
                foreach (FabricationService service in LoadedFabricationServices.Get(
                    FabricationConfiguration.GetFabricationConfiguration(doc)))
                {
                    budget.Check();
                    if (service == null || loadedServices.Count >= 2048)
                    {
                        throw new InvalidOperationException(
                            "Loaded service identity list is unavailable or exceeds 2048 entries.");
                    }
                    // ServiceId is the lookup key; a repeated identity makes the loaded list ambiguous.
                    if (loadedServices.ContainsKey(service.ServiceId))
                    {
                        throw new InvalidOperationException("Loaded service identities are ambiguous.");
                    }
                    loadedServices.Add(service.ServiceId, service.Name);
                }
            }
            catch (Exception exception) when (Recoverable(exception))
            {
                // On a recoverable failure the map becomes null and the message is kept, so every
                // owner row reports that service identities are unavailable instead of the whole
                // read failing.
                loadedServices = null;
                serviceError = exception.Message;
            }
            JArray rows = new JArray();
            int wireBytes = 0;
            // Takes the next page of owners by absolute position: for example, with priorReturned
            // 100 and limit 50, owners 100 to 149 are read.
            foreach (FabricationConnectorScans.Owner owner in scan.Owners.Skip(priorReturned).Take(limit))
            {
                budget.Check();
                JObject row = ReadOwner(doc, owner, loadedServices, serviceError, budget);
                // The byte count adds up across the whole page; once it passes the limit,
                // CheckWireBudget throws a cancellation, which Recoverable does not catch, so the
                // entire read fails rather than returning a cut-short page.
                wireBytes += WireBytes(row);
                CheckWireBudget(wireBytes);
                rows.Add(row);
            }
            budget.Check();
            // Verified again after reading, so rows taken from a document that changed mid-page
            // are discarded by the throw.
            EnsureSource(doc, app, scope, view, selection, revision, scopeRevision, budget);
            // A resumed scan must also still be current, on top of the source checks.
            if (resumeCursor != null && !FabricationConnectorScans.IsCurrent(scan))
            {
                throw new InvalidOperationException("Connector scan was invalidated. Start a new scan.");
            }
            // returned is the absolute count reached so far: 100 earlier owners plus 50 rows gives
            // 150, and with 200 candidates a cursor at 150 is issued.
            int returned = priorReturned + rows.Count;
            // Only a newly created scan that has further pages is retained.
            if (resumeCursor == null && retainScan && returned < scan.Owners.Length)
            {
                FabricationConnectorScans.Retain(scan);
            }
            // Resumed scans also get a next cursor while owners remain; only the Retain call above
            // is limited to newly created scans.
            string cursor = retainScan && returned < scan.Owners.Length
                ? FabricationConnectorScans.Cursor(scan, returned)
                : null;
            result["coverage"] = new JObject
            {
                ["scope"] = "host-project",
                ["nestedLinksSupported"] = false,
                ["completeModelScan"] = false,
                ["geometry"] = "fabrication-connectors",
                ["units"] = "Revit internal feet; host model coordinates",
                ["limitations"] = new JArray(
                    "Open ends may be intentional; connector findings are not certified defects.",
                    "Read-only host fabrication inspection; ordinary system-family owners, links and Navisworks backgrounds are unsupported.",
                    "Connector and bounding-box data does not certify solids, clashes, support, slope compliance or engineering capacity.",
                    "totalCandidates is a lower bound when sourceTruncated is true; errors and truncation make topology incomplete."
                )
            };
            result["connectorProtocolVersion"] = 1;
            result["scope"] = scope;
            result["viewUniqueId"] = view;
            result["scanId"] = scan.Id;
            result["documentRevision"] = revision;
            result["items"] = rows;
            // truncated is true both when more pages remain and when owner capture stopped at its
            // cap, so a client can tell from one flag that the page is not the complete picture.
            result["page"] = new JObject
            {
                ["limit"] = limit,
                ["returned"] = rows.Count,
                ["totalCandidates"] = scan.Owners.Length,
                ["truncated"] = cursor != null || scan.SourceTruncated,
                ["nextCursor"] = cursor,
                ["sourceTruncated"] = scan.SourceTruncated
            };
            // Flattens connector rows from every owner on this page; summary counts cover this
            // page only.
            JObject[] connectors = rows.SelectMany(row => ((JArray)row["connectors"]).Children<JObject>()).ToArray();
            // A connector is uncertain if it has errors, was truncated, has unknown physical
            // status, or is physical with unknown connection state. Such connectors are counted
            // separately and never as open or connected ends.
            Func<JObject, bool> uncertain = c => ((JArray)c["errors"]).Count > 0
                || (bool)c["truncated"]
                || c["physical"].Type == JTokenType.Null
                || ((bool?)c["physical"] == true && c["isConnected"].Type == JTokenType.Null);
            result["summary"] = new JObject
            {
                ["ownersReturned"] = rows.Count,
                ["excludedHangers"] = rows.Count(row => (string)row["status"] == "excluded" && (bool?)row["isHanger"] == true),
                ["missingOwners"] = rows.Count(row => (string)row["status"] == "missing"),
                ["errorOwners"] = rows.Count(row => (string)row["status"] == "error"),
                ["physicalOpenEnds"] = connectors.Count(c => !uncertain(c) && (bool?)c["physical"] == true && (bool?)c["isConnected"] == false),
                ["physicalConnectedEnds"] = connectors.Count(c => !uncertain(c) && (bool?)c["physical"] == true && (bool?)c["isConnected"] == true),
                ["unknownOrErrorConnectors"] = connectors.Count(uncertain),
                ["truncatedOwners"] = rows.Count(row => (bool)row["truncated"])
            };
        }

        // Fatal and cancellation exceptions are not recovered.
        private static bool Recoverable(Exception ex) => !ProjectControlPolicy.IsFatal(ex)
            && !(ex is OperationCanceledException);

        /// <summary>
        /// Throws if the monitored revision changed, the active document is no longer the same open
        /// document, the scope revision moved, or, for the relevant scopes, the active view id or
        /// the selection fingerprint no longer matches the captured value.
        /// </summary>
        private static void EnsureSource(Document doc, UIApplication app, string scope,
            string view, string selection, long revision, long scopeRevision, Budget budget)
        {
            if (FabricationConnectorMonitoring.Revision != revision
                || !DocumentSessionIdentity.SameOpenDocument(doc, app.ActiveUIDocument?.Document))
            {
                throw new InvalidOperationException("The document changed during connector inspection. Start a new scan.");
            }
            if (FabricationConnectorMonitoring.ScopeRevision(scope) != scopeRevision)
            {
                throw new InvalidOperationException("The view or selection changed during connector inspection. Start a new scan.");
            }
            if (scope == "active-view" && doc.ActiveView?.UniqueId != view)
            {
                throw new InvalidOperationException("The active view changed during connector inspection.");
            }
            if (scope == "selection"
                && SelectionFingerprint(app, budget) != selection)
            {
                throw new InvalidOperationException("The selection changed during connector inspection.");
            }
        }

        /// <summary>
        /// Produces an order-independent uppercase hex SHA-256 of the selected element ids:
        /// selecting ids 5 and 3 hashes the text "3,5" whatever the selection order. More than
        /// 50,000 ids throws, and ExactId throws for ids outside the exact range.
        /// </summary>
        private static string SelectionFingerprint(UIApplication app, Budget budget)
        {
            List<long> ids = new List<long>();
            foreach (ElementId id in app.ActiveUIDocument.Selection.GetElementIds())
            {
                budget.Check();
                if (ids.Count >= 50000)
                {
                    throw new InvalidOperationException("Selection exceeds the 50,000-owner inspection limit.");
                }
                ids.Add(ExactId(id.Value));
            }
            ids.Sort();
            using (SHA256 hash = SHA256.Create())
            {
                // BitConverter yields dash-separated hex pairs; removing the dashes gives a
                // 64-character string.
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(string.Join(",", ids)))).Replace("-", "");
            }
        }

        /// <summary>
        /// Builds the owner list for a new scan. Element scope keeps every requested unique id in
        /// request order, including missing ones, and returns early without the uniqueness check or
        /// sorting. Selection scope keeps only fabrication parts. Any other scope collects
        /// fabrication parts from the active view or the whole document and stops at 50,000,
        /// setting capped.
        /// </summary>
        private static FabricationConnectorScans.Owner[] Capture(Document doc, UIApplication app,
            IDictionary<string, string> query, Budget budget, out bool capped)
        {
            capped = false;
            string scope = ProjectControlPolicy.Value(query, "scope");
            List<FabricationConnectorScans.Owner> owners = new List<FabricationConnectorScans.Owner>();
            if (scope == "elements")
            {
                // Unique ids arrive as a single pipe-separated value.
                foreach (string id in ProjectControlPolicy.Value(query, "uniqueIds").Split('|'))
                {
                    budget.Check();
                    Element element = doc.GetElement(id);
                    // A missing element still becomes an owner with a null numeric id, so
                    // ReadOwner can report it as missing.
                    owners.Add(new FabricationConnectorScans.Owner(id, element == null ? (long?)null : ExactId(element.Id.Value)));
                }
                return owners.ToArray();
            }
            if (scope == "selection")
            {
                foreach (ElementId id in app.ActiveUIDocument.Selection.GetElementIds())
                {
                    budget.Check();
                    Element element = doc.GetElement(id);
                    if (element is FabricationPart)
                    {
                        owners.Add(new FabricationConnectorScans.Owner(element.UniqueId, ExactId(element.Id.Value)));
                    }
                }
            }
            else
            {
                // Only an active view that is valid for element iteration can be scanned.
                if (scope == "active-view" && !FilteredElementCollector.IsViewValidForElementIteration(doc, doc.ActiveView.Id))
                {
                    throw new InvalidOperationException("The active view cannot be used for an element scan. Choose a model view.");
                }
                using (FilteredElementCollector collector = scope == "active-view"
                    ? new FilteredElementCollector(doc, doc.ActiveView.Id)
                    : new FilteredElementCollector(doc))
                {
                    foreach (Element element in collector.OfClass(typeof(FabricationPart)))
                    {
                        budget.Check();
                        // capped is set only when a 50,001st part exists, so exactly 50,000 parts
                        // is not reported as capped.
                        if (owners.Count == 50000)
                        {
                            capped = true;
                            break;
                        }
                        owners.Add(new FabricationConnectorScans.Owner(element.UniqueId, ExactId(element.Id.Value)));
                    }
                }
            }
            // Every captured unique id must pass the policy check, and no two may be equal under
            // ordinal comparison; otherwise paging by position could skip or repeat owners.
            if (owners.Any(o => !ProjectControlPolicy.UniqueId(o.UniqueId))
                || owners.Select(o => o.UniqueId).Distinct(StringComparer.Ordinal).Count() != owners.Count)
            {
                throw new InvalidOperationException("Connector owner identities could not be captured uniquely.");
            }
            // The fixed sort by element id and then unique id gives every page of the scan the
            // same owner order.
            return owners
                .OrderBy(o => o.Id)
                .ThenBy(o => o.UniqueId, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Builds one owner row with every key present and defaulted to null. Status ends as
        /// present, missing, excluded or error, and errors from Put, service lookup, connectors or
        /// exceptions are collected in the row.
        /// </summary>
        private static JObject ReadOwner(Document doc, FabricationConnectorScans.Owner owner,
            Dictionary<int, string> loaded, string serviceError, Budget budget)
        {
            JArray errors = new JArray();
            JArray connectors = new JArray();
            JObject row = new JObject
            {
                ["uniqueId"] = owner.UniqueId,
                ["elementId"] = owner.Id,
                ["name"] = null,
                ["category"] = null,
                ["levelId"] = null,
                ["assemblyInstanceId"] = null,
                ["serviceId"] = null,
                ["status"] = "present",
                ["isHanger"] = null,
                ["boundsHost"] = null,
                ["serviceLoaded"] = null,
                ["loadedServiceName"] = null,
                ["connectors"] = connectors,
                ["errors"] = errors,
                ["truncated"] = false
            };
            try
            {
                Element element = doc.GetElement(owner.UniqueId);
                if (element == null)
                {
                    row["status"] = "missing";
                    AddError(errors, "The exact owner is no longer present.");
                    return row;
                }
                // The element found by unique id must be valid and carry that same unique id, so
                // an element replaced during inspection fails the row instead of being reported
                // under the wrong identity.
                if (!element.IsValidObject || element.UniqueId != owner.UniqueId
                    // A captured numeric id must still match the element found by its unique id.
                    || (owner.Id != null && element.Id.Value != owner.Id.Value))
                {
                    throw new InvalidOperationException("Owner identity changed during inspection.");
                }
                // elementId is refreshed from the live element, which also fills it for owners
                // captured with a null id.
                row["elementId"] = ExactId(element.Id.Value);
                Put(row, "name", () => element.Name, errors);
                Put(row, "category", () => element.Category?.Name, errors);
                Put(row, "levelId", () => element.LevelId == null ? (object)null : ExactId(element.LevelId.Value), errors);
                Put(row, "assemblyInstanceId", () => element.AssemblyInstanceId == null ? (object)null : ExactId(element.AssemblyInstanceId.Value), errors);
                FabricationPart part = element as FabricationPart;
                if (part == null)
                {
                    row["status"] = "excluded";
                    AddError(errors, "Only host fabrication parts are supported.");
                    return row;
                }
                Put(row, "isHanger", () => part.IsAHanger(), errors);
                // Without a hanger classification the code cannot tell whether to exclude the
                // part, so it throws and the catch below marks the row as error.
                if (row["isHanger"].Type == JTokenType.Null)
                {
                    throw new InvalidOperationException("Hanger classification is unavailable; connectors were not inspected.");
                }
                Put(row, "serviceId", () => part.ServiceId, errors);
                if (loaded == null)
                {
                    AddError(errors, "Loaded service identities are unavailable: " + serviceError);
                }
                else if (row["serviceId"].Type != JTokenType.Null)
                {
                    string name;
                    // The cast relies on serviceId being an integer token; a service id not in the
                    // map sets serviceLoaded false with a null name.
                    bool found = loaded.TryGetValue((int)row["serviceId"], out name);
                    row["serviceLoaded"] = found;
                    row["loadedServiceName"] = found ? name : null;
                }
                // Hangers are excluded only after their identity and service fields are filled, so
                // excluded rows still carry that information.
                if ((bool)row["isHanger"])
                {
                    row["status"] = "excluded";
                    AddError(errors, "Fabrication hanger excluded from pipework/ductwork connection diagnosis.");
                    return row;
                }
                budget.Check();
                // A null view asks for the element's model bounding box; the identity transform
                // keeps it in host model coordinates.
                Put(row, "boundsHost", () => ProjectControlInspection.Bounds(
                    element.get_BoundingBox(null), Transform.Identity), errors);
                ConnectorManager manager = part.ConnectorManager;
                ConnectorSet set = manager?.Connectors;
                if (set == null) throw new InvalidOperationException("Connector manager is unavailable.");
                HashSet<int> connectorIds = new HashSet<int>();
                // This byte count is per owner and separate from the page total in Read, so one
                // owner with large connector rows can fail the read on its own.
                int connectorWireBytes = 0;
                foreach (Connector connector in set)
                {
                    budget.Check();
                    if (connectors.Count >= MaxConnectors)
                    {
                        row["truncated"] = true;
                        AddError(errors, "Owner has more than 64 connectors; topology is incomplete.");
                        break;
                    }
                    JObject connectorRow = ReadConnector(connector, part, budget);
                    connectorWireBytes += WireBytes(connectorRow);
                    CheckWireBudget(connectorWireBytes);
                    if ((bool)connectorRow["truncated"])
                    {
                        row["truncated"] = true;
                    }
                    // A repeated connector id is nulled on the later connector and recorded as an
                    // error; the first connector with that id keeps it.
                    if (connectorRow["connectorId"].Type != JTokenType.Null
                        && !connectorIds.Add((int)connectorRow["connectorId"]))
                    {
                        connectorRow["connectorId"] = null;
                        AddError((JArray)connectorRow["errors"], "Duplicate connector identity; topology is unresolved.");
                    }
                    connectors.Add(connectorRow);
                }
                // Any collected error, including a field Put reported as unavailable, turns a
                // present row into an error row.
                if (errors.Count > 0) row["status"] = "error";
            }
            // Any recoverable read failure marks the whole owner row as failed.
            catch (Exception exception) when (Recoverable(exception))
            {
                // The row keeps whatever fields were already filled before the failure.
                row["status"] = "error";
                AddError(errors, exception.Message);
            }
            return row;
        }

        /// <summary>
        /// Turns the reader's result into a connector row, with enum values as strings, XYZ values
        /// as arrays and mates as owner and connector references. Budget checks and the Recoverable
        /// filter are passed in so the reader follows the same cancellation rules.
        /// </summary>
        private static JObject ReadConnector(Connector connector, FabricationPart owner, Budget budget)
        {
            FabricationConnectorReader.ReadResult r = FabricationConnectorReader.Read(connector, owner,
                budget.Check, Recoverable, false);
            JObject row = new JObject
            {
                ["connectorId"] = r.ConnectorId,
                ["connectorType"] = r.ConnectorType?.ToString(),
                ["physical"] = r.Physical,
                ["domain"] = r.Domain?.ToString(),
                ["shape"] = r.Shape?.ToString(),
                ["originFeet"] = Vector(r.Origin),
                ["direction"] = Vector(r.Direction),
                ["radiusFeet"] = r.Radius,
                ["widthFeet"] = r.Width,
                ["heightFeet"] = r.Height,
                ["isConnected"] = r.IsConnected,
                ["mates"] = new JArray(r.Mates.Select(m => new JObject
                {
                    ["ownerUniqueId"] = m.OwnerUniqueId,
                    ["ownerElementId"] = m.OwnerElementId,
                    ["connectorId"] = m.ConnectorId
                })),
                ["errors"] = new JArray(r.Errors),
                ["truncated"] = r.Truncated
            };
            return row;
        }

        private static JArray Vector(XYZ value) => value == null ? null : new JArray(value.X, value.Y, value.Z);

        /// <summary>
        /// Fills one row field from a reader delegate: a null value or a recoverable exception
        /// leaves the field null and adds a keyed error, while a fatal exception or a cancellation
        /// propagates.
        /// </summary>
        private static void Put(JObject row, string key, Func<object> read, JArray errors)
        {
            try
            {
                object value = read();
                // A value that is already a JToken is stored as it is; any other value is
                // converted with JToken.FromObject.
                row[key] = value == null ? JValue.CreateNull() : value is JToken token ? token : JToken.FromObject(value);
                if (row[key].Type == JTokenType.Null) AddError(errors, key + ": unavailable.");
            }
            // A null value is reported as unavailable; only recoverable failures are recorded here.
            catch (Exception exception) when (Recoverable(exception))
            {
                row[key] = JValue.CreateNull();
                AddError(errors, key + ": " + exception.Message);
            }
        }

        /// <summary>
        /// Keeps at most 128 entries: the 128th slot is always replaced by an omission notice, and
        /// later messages are dropped. Each message is cut to 4,000 characters, and a null message
        /// is replaced with a generic one.
        /// </summary>
        private static void AddError(JArray errors, string message)
        {
            if (errors.Count >= 128) return;
            if (errors.Count == 127) message = "Further diagnostic errors were omitted; inspection remains incomplete.";
            errors.Add(message == null ? "Unknown inspection failure." : message.Length > 4000 ? message.Substring(0, 4000) : message);
        }

        /// <summary>
        /// Measures the UTF-8 byte length of the token's compact JSON, the same form used for the
        /// response budget.
        /// </summary>
        private static int WireBytes(JToken value)
        {
            return System.Text.Encoding.UTF8.GetByteCount(value.ToString(Formatting.None));
        }

        private static void CheckWireBudget(int bytes)
        {
            // Throwing OperationCanceledException instead of InvalidOperationException keeps the
            // failure out of the per-owner and per-field catches, because Recoverable rejects it.
            if (bytes > 2031616)
            {
                throw new OperationCanceledException(
                    "Connector inspection exceeds the response budget. Retry with a smaller page or exact owner scope.");
            }
        }

        /// <summary>
        /// Returns the id unchanged if it fits within ±MaxExactId and throws otherwise, so no id is
        /// ever sent in a form a double would round.
        /// </summary>
        private static long ExactId(long value)
        {
            if (value < -MaxExactId || value > MaxExactId)
            {
                throw new InvalidOperationException("Element ID cannot be represented exactly by this inspection protocol.");
            }
            return value;
        }

        // Cancellation, time and monitoring checks for an expensive connector read.
        private sealed class Budget
        {
            private readonly Func<bool> _abandoned;
            /// <summary>
            /// The stopwatch starts when Budget is constructed, so the four-second limit covers the
            /// whole Read call, including capture and resume.
            /// </summary>
            private readonly Stopwatch _watch = Stopwatch.StartNew();
            internal Budget(Func<bool> abandoned) { _abandoned = abandoned; }

            /// <summary>
            /// Checks in this order: caller abandonment, then elapsed time, then monitoring
            /// readiness. The first two throw cancellations, and readiness throws
            /// InvalidOperationException; none of the three is caught as recoverable.
            /// </summary>
            internal void Check()
            {
                // A null abandoned delegate counts as never abandoned.
                if (_abandoned?.Invoke() == true)
                {
                    throw new OperationCanceledException(
                        "Connector inspection was cancelled. Start the read again when Revit is idle.");
                }
                if (_watch.ElapsedMilliseconds > 4000L)
                {
                    throw new OperationCanceledException(
                        "Connector inspection exceeded its four-second API-thread budget. Use a smaller scope or page.");
                }
                if (!FabricationConnectorMonitoring.Ready)
                {
                    throw new InvalidOperationException(
                        "Connector change monitoring is unavailable. Reopen Revit before inspecting connectors.");
                }
            }
        }
    }
}
