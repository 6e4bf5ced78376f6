/*
 * Answers read-only inspection requests against the active Revit project by routing a request path
 * to a context, catalog, elements, fabrication-connector or hanger-diagnostics reader, and returns
 * either a JSON snapshot or a policy error. Read first validates the query, then checks that the
 * bridge instance, Revit version and (for every route but context) the document token still match
 * what the caller expects. A caller therefore reads context first to learn the token. Each
 * snapshot echoes those three values as its target and carries a fixed coverage description.
 * Geometry is reported as axis-aligned bounds in host coordinates, derived from element bounding
 * boxes and link transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Services;
using Newtonsoft.Json.Linq;

namespace FentaRel.MCP
{
    internal static class ProjectControlInspection
    {
        /// <summary>
        /// The checks run in a fixed order: query validation, bridge and version match, a usable
        /// host project, a non-empty token, token match and then access. Any failure returns an
        /// error object rather than throwing. The abandoned callback is passed on only to the
        /// fabrication-connector and hanger readers.
        /// </summary>
        internal static JObject Read(string path, IDictionary<string,string> query, UIApplication app, string bridgeId,
            Func<bool> abandoned = null)
        {
            string validation = ProjectControlPolicy.Validate(path, query);
            if (validation != null) return ProjectControlPolicy.Error(validation);
            if (ProjectControlPolicy.Value(query, "expectedBridgeInstanceId") != bridgeId)
                return ProjectControlPolicy.Error("The bridge instance changed. Discover again.");
            if (app?.Application?.VersionNumber != ProjectControlPolicy.Value(query, "expectedRevitVersion"))
                return ProjectControlPolicy.Error("The Revit version changed. Discover again.");
            UIDocument uidoc = app?.ActiveUIDocument;
            Document doc = uidoc?.Document;
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument || doc.IsLinked)
                return ProjectControlPolicy.Error("A valid active host project is required.");
            string token = DocumentSessionIdentity.GetToken(doc);
            if (string.IsNullOrEmpty(token)) return ProjectControlPolicy.Error("The active project identity is unavailable.");
            // The context route is exempt from the token match because it is the route that hands
            // the token to the caller.
            if (path != "/project-control/v1/context" && token != ProjectControlPolicy.Value(query, "expectedDocumentToken"))
                return ProjectControlPolicy.Error("The active project changed or reopened. Read project context again.");
            JObject access = Commands.BetaAccessGate.AccessError(doc, uidoc);
            if (access != null) return ProjectControlPolicy.Error((string)access["error"] ?? "FentaRel access is unavailable.");
            var target = new JObject { ["expectedBridgeInstanceId"] = bridgeId,
                ["expectedRevitVersion"] = app.Application.VersionNumber, ["expectedDocumentToken"] = token };
            // capturedUtc is set here and overwritten after the route runs, so a returned snapshot
            // carries the time reading finished.
            var result = new JObject { ["ok"]=true, ["protocolVersion"]=1, ["capturedUtc"]=DateTime.UtcNow.ToString("O"),
                ["target"]=target, ["coverage"]=new JObject { ["scope"]="host-and-direct-revit-links",
                    ["nestedLinksSupported"]=false, ["completeModelScan"]=false,
                    ["geometry"]="axis-aligned-bounds-only", ["units"]="Revit internal feet; host model coordinates",
                    ["limitations"]=new JArray("Read-only snapshot, not a transaction or a complete clash scan.",
                        "Only direct loaded Revit links are supported; nested links and Navisworks geometry are not expanded.",
                        "Bounding boxes do not establish exact geometry, engineering capacity or clash-free clearance.") } };
            if (path == "/project-control/v1/context")
            {
                result["document"] = new JObject { ["title"]=doc.Title, ["path"]=doc.PathName,
                    ["documentToken"]=token, ["isReadOnly"]=doc.IsReadOnly, ["isWorkshared"]=doc.IsWorkshared };
                result["activeView"] = doc.ActiveView != null ? ViewIdentity(doc.ActiveView) : (JToken)JValue.CreateNull();
                var ids = uidoc.Selection.GetElementIds();
                var selection = new JArray();
                // Only the first ten selected ids are described, but count reports the full
                // selection size. For example, 25 selected elements give ten items, count 25 and
                // truncated true. An id whose element cannot be found is kept as a row with status
                // missing rather than being dropped.
                foreach (var id in ids.Take(10))
                {
                    Element e = doc.GetElement(id);
                    selection.Add((JToken)(e != null ? ElementIdentity(e) : new JObject{["elementId"]=id.Value,["status"]="missing"}));
                }
                result["selection"] = new JObject { ["items"]=selection, ["count"]=ids.Count,
                    ["limit"]=10, ["truncated"]=ids.Count>10, ["scope"]="actual-active-UIDocument-selection" };
            }
            else if (path == "/project-control/v1/catalog")
            {
                Catalog(doc, query, result);
            }
            else if (path == "/project-control/v1/elements")
            {
                Elements(doc, query, result);
            }
            else if (path == "/project-control/v1/fabrication-connectors")
            {
                FabricationConnectorInspection.Read(doc, app, query, result, abandoned);
            }
            else if (path == "/project-control/v1/hanger-diagnostics")
            {
                ProjectHangerInspection.Read(doc, app, query, result, abandoned);
            }
            else return ProjectControlPolicy.Error("Unknown native project inspection route.");
            // Identity is checked again after the route has run. Both the currently active
            // document and the token of the document that was read must be unchanged, otherwise
            // the whole snapshot is discarded.
            var after = app.ActiveUIDocument?.Document;
            if (!DocumentSessionIdentity.SameOpenDocument(after, doc) ||
                DocumentSessionIdentity.GetToken(doc) != token)
                return ProjectControlPolicy.Error("The active project changed while reading. Read context again.");
            result["capturedUtc"]=DateTime.UtcNow.ToString("O");
            return result;
        }

        /// <summary>
        /// Exceptions thrown here are not caught in this class and leave through Read.
        /// </summary>
        private static void Catalog(Document doc, IDictionary<string,string> query, JObject result)
        {
            string kind = ProjectControlPolicy.Value(query,"collection");
            int limit = ProjectControlPolicy.Limit(query);
            var items = new JArray(); bool truncated;
            // Loaded fabrication services are counted in full before slicing, so truncated
            // compares the complete count with the limit.
            if (kind=="loaded-services")
            {
                var services = LoadedFabricationServices.Get(FabricationConfiguration.GetFabricationConfiguration(doc));
                foreach (var service in services.Take(limit))
                {
                    if (service == null) throw new InvalidOperationException("Revit returned an unreadable loaded fabrication service.");
                    items.Add(new JObject{["serviceId"]=service.ServiceId,["name"]=service.Name,
                        ["paletteCount"]=service.PaletteCount});
                }
                truncated=services.Count>limit;
            }
            else
            {
            // Any collection name not matched here, including a missing one, falls back to listing
            // views.
            Type cls = kind=="levels"?typeof(Level):kind=="links"?typeof(RevitLinkInstance):
                kind=="sheets"?typeof(ViewSheet):kind=="fabrication-parts"?typeof(FabricationPart):typeof(View);
            using (var collector=new FilteredElementCollector(doc).OfClass(cls))
            {
            // Taking one element past the limit detects truncation without materializing the whole
            // collection. With limit 50, up to 51 elements are read and 50 are emitted.
            var materialized=collector.Cast<Element>().Take(limit+1).ToList();
            truncated=materialized.Count>limit;
            foreach (Element e in materialized.Take(limit))
            {
                JObject item;
                // Because the collector is filtered to a single class, at most one branch applies
                // per collection. The final cast relies on the View fallback.
                if (e is RevitLinkInstance link) item = LinkIdentity(link);
                else if (e is Level level) { item = Identity(e); item["elevationFeet"] = level.Elevation; }
                else if (e is ViewSheet sheet) { item = ViewIdentity(sheet); item["sheetNumber"] = sheet.SheetNumber; }
                else if (e is FabricationPart) item = ElementIdentity(e);
                else item = ViewIdentity((View)e);
                items.Add(item);
            }
            }
            }
            result["collection"]=kind; result["items"]=items; result["limit"]=limit;
            result["truncated"]=truncated; result["sourceScope"]="host-project";
            result["pagingSupported"]=false;
        }

        /// <summary>
        /// Elements are read from the host or from one direct link. The linked document token is
        /// checked before and after the loop, so a link reloaded mid-read fails the whole request.
        /// </summary>
        private static void Elements(Document host, IDictionary<string,string> query, JObject result)
        {
            string linkId = ProjectControlPolicy.Value(query,"linkInstanceUniqueId");
            string expectedToken = ProjectControlPolicy.Value(query,"expectedLinkedDocumentToken");
            Document source = host;
            Transform toHost = Transform.Identity;
            if (linkId != null)
            {
                // The lookup is by unique id, and the exact comparison rejects any element whose
                // UniqueId differs from the requested one.
                RevitLinkInstance link = host.GetElement(linkId) as RevitLinkInstance;
                if (link == null || link.UniqueId != linkId) throw new InvalidOperationException("The exact direct link instance was not found.");
                source = link.GetLinkDocument();
                if (source == null || !source.IsValidObject) throw new InvalidOperationException("The requested Revit link is unloaded or unavailable.");
                if (DocumentSessionIdentity.GetToken(source) != expectedToken)
                    throw new InvalidOperationException("The linked document changed or reopened. Read the link catalog again.");
                // The total transform maps link coordinates into host coordinates. For host
                // elements it stays the identity.
                toHost = link.GetTotalTransform() ??
                    throw new InvalidOperationException("The link transform is unavailable.");
            }
            result["source"]=new JObject{["linkInstanceUniqueId"]=linkId,
                ["expectedLinkedDocumentToken"]=expectedToken,
                ["transform"]=TransformData(toHost)};
            var rows = new JArray();
            int solidHangerChecks=0;
            // Ids are pipe-separated and not deduplicated, so "a|b|a" yields three rows in request
            // order. Each row fails on its own: non-fatal exceptions become an error row and the
            // loop continues.
            foreach (string uniqueId in ProjectControlPolicy.Value(query,"uniqueIds").Split('|'))
            {
                try
                {
                    Element element = source.GetElement(uniqueId);
                    if (element == null) { rows.Add(new JObject{["uniqueId"]=uniqueId,["status"]="missing"}); continue; }
                    if (element.UniqueId != uniqueId) throw new InvalidOperationException("Revit returned a different UniqueId; no fallback is permitted.");
                    var row = ElementIdentity(element);
                    row["status"]="present";
                    row["boundsHost"]=Bounds(element.get_BoundingBox(null), toHost);
                    if (element is DirectShape published &&
                        published.ApplicationId == "FentaRel.SolidCatalogHanger")
                    {
                        // The counter rises for every matching DirectShape before the check, so
                        // the first two are inspected (counter values 0 and 1) and the third and
                        // later ones get a truncated marker. This holds even if an earlier
                        // inspection threw.
                        row["solidHangerAttachment"] = solidHangerChecks++ < 2
                            ? FentaRel.Services.Hangers.SolidHangerAttachmentInspection.Read(published, toHost)
                            : new JObject{["status"]="truncated",
                                ["reason"]="At most two owned hanger details are inspected per elements request.",
                                ["limit"]=2};
                    }
                    rows.Add(row);
                }
                catch(Exception ex) when (!ProjectControlPolicy.IsFatal(ex)) { rows.Add(new JObject{["uniqueId"]=uniqueId,["status"]="error",["error"]=ex.Message}); }
            }
            if (linkId != null && DocumentSessionIdentity.GetToken(source) != expectedToken)
                throw new InvalidOperationException("The linked document changed during inspection.");
            result["elements"]=rows;
        }

        private static JObject Identity(Element element)
        {
            return new JObject { ["uniqueId"]=element.UniqueId, ["elementId"]=element.Id.Value, ["name"]=element.Name };
        }
        /// <summary>
        /// Category, level and assembly values become null when the element lacks them. serviceId
        /// is added only for fabrication parts.
        /// </summary>
        private static JObject ElementIdentity(Element element)
        {
            JObject item = Identity(element);
            item["category"] = element.Category?.Name;
            item["categoryId"] = element.Category?.Id?.Value;
            item["levelId"] = element.LevelId?.Value;
            item["assemblyInstanceId"]=element.AssemblyInstanceId?.Value;
            if (element is FabricationPart part) item["serviceId"] = part.ServiceId;
            return item;
        }
        private static JObject ViewIdentity(View view) { JObject item=Identity(view); item["viewType"]=view.ViewType.ToString(); item["isTemplate"]=view.IsTemplate; return item; }
        /// <summary>
        /// Unloaded links are still listed, with null token, title and path. The token reported
        /// here is the value Elements expects as expectedLinkedDocumentToken.
        /// </summary>
        private static JObject LinkIdentity(RevitLinkInstance link)
        {
            JObject item = Identity(link);
            Document linked = link.GetLinkDocument();
            bool loaded = linked != null && linked.IsValidObject;
            item["loaded"]=loaded; item["status"]=loaded ? "loaded":"unloaded-or-unavailable";
            item["linkedDocumentToken"]=loaded ? DocumentSessionIdentity.GetToken(linked):null;
            item["title"]=loaded ? linked.Title:null; item["path"]=loaded ? linked.PathName:null;
            item["transform"]=TransformData(link.GetTotalTransform());
            item["nestedLinksSupported"]=false;
            return item;
        }
        /// <summary>
        /// A null or non-finite coordinate throws. In Elements this becomes an error row for that
        /// element, while in Catalog it fails the whole read.
        /// </summary>
        private static JArray Point(XYZ point)
        {
            if (point == null || new[]{point.X,point.Y,point.Z}.Any(n=>double.IsNaN(n)||double.IsInfinity(n)))
                throw new InvalidOperationException("Nonfinite geometry cannot be inspected.");
            return new JArray(point.X,point.Y,point.Z);
        }
        internal static JObject TransformData(Transform transform)
        {
            return transform == null ? null : new JObject { ["origin"]=Point(transform.Origin),
                ["basisX"]=Point(transform.BasisX), ["basisY"]=Point(transform.BasisY), ["basisZ"]=Point(transform.BasisZ) };
        }
        /// <summary>
        /// Each of the eight box corners is picked by the bits of n: bit 0 chooses X, bit 1 chooses
        /// Y and bit 2 chooses Z, so n = 5 (binary 101) is (Max.X, Min.Y, Max.Z). Each corner goes
        /// through the box's own transform and then toHost, and the min and max are taken per axis.
        /// A rotated box therefore grows. For example, a box from (0,0) to (1,1) turned 45° about Z
        /// gives X from -0.707 to 0.707 and Y from 0 to 1.414.
        /// </summary>
        internal static JToken Bounds(BoundingBoxXYZ box, Transform toHost)
        {
            if (box == null) return JValue.CreateNull();
            // Starting at opposite infinities makes the first transformed corner set both bounds.
            var min=new[]{double.PositiveInfinity,double.PositiveInfinity,double.PositiveInfinity};
            var max=new[]{double.NegativeInfinity,double.NegativeInfinity,double.NegativeInfinity};
            for (int n=0;n<8;n++)
            {
                double[] p=Point(toHost.OfPoint(box.Transform.OfPoint(new XYZ((n&1)==0?box.Min.X:box.Max.X,
                    (n&2)==0?box.Min.Y:box.Max.Y,(n&4)==0?box.Min.Z:box.Max.Z)))).Values<double>().ToArray();
                for(int i=0;i<3;i++){min[i]=Math.Min(min[i],p[i]);max[i]=Math.Max(max[i],p[i]);}
            }
            return new JObject{["min"]=new JArray(min),["max"]=new JArray(max)};
        }
    }
}
