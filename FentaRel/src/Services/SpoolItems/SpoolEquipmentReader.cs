/*
 * Traces, breadth first, the connector network around one mechanical equipment unit into a
 * snapshot of nodes with their ports, partner connector keys, existing labels and identity data.
 * The trace expands from the unit to all of its partners, and after that only through
 * non-equipment transit elements: pipes, ducts, fittings, accessories and fabrication parts. Other
 * equipment, and fittings with more than two connectors, are recorded but not expanded. The trace
 * stops with Complete set to false after 5000 nodes or 5 seconds. An error while reading an
 * element is kept on that node and as a snapshot warning instead of ending the trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Services.SpoolItems
{
    internal static class SpoolEquipmentReader
    {
        /// <summary>
        /// Node count at which the trace stops; it is checked with the 5 second limit before each
        /// element is read.
        /// </summary>
        private const int MaximumElements = 5000;

        private static bool CategoryIs(Element e, BuiltInCategory category) =>
            e?.Category?.Id == new ElementId(category);

        internal static bool IsEquipment(Element e) =>
            e != null && CategoryIs(e, BuiltInCategory.OST_MechanicalEquipment);

        /// <summary>
        /// A FabricationPart counts only in the fabrication ductwork or pipework categories.
        /// </summary>
        private static bool IsFabrication(Element e) =>
            e is FabricationPart &&
            (CategoryIs(e, BuiltInCategory.OST_FabricationDuctwork) ||
             CategoryIs(e, BuiltInCategory.OST_FabricationPipework));

        /// <summary>
        /// Marks elements the trace may pass through; Read clears this for pipe and duct fittings
        /// with more than two connectors.
        /// </summary>
        private static bool IsTransit(Element e) =>
            IsFabrication(e) || e is MEPCurve ||
            CategoryIs(e, BuiltInCategory.OST_PipeFitting) ||
            CategoryIs(e, BuiltInCategory.OST_PipeAccessory) ||
            CategoryIs(e, BuiltInCategory.OST_DuctFitting) ||
            CategoryIs(e, BuiltInCategory.OST_DuctAccessory);

        /// <summary>
        /// Only end, curve and logical curve connectors count; all others are ignored for ports and
        /// partners.
        /// </summary>
        private static bool IsPhysical(Connector c) =>
            c != null && (c.ConnectorType == ConnectorType.End || c.ConnectorType == ConnectorType.Curve || c.ConnectorType == ConnectorType.LogicalCurve);

        private static bool IsMepDomain(Connector c) => c.Domain == Domain.DomainPiping || c.Domain == Domain.DomainHvac;

        /// <summary>
        /// A connector with id 2 gives the owner's unique id followed by "#2", with the id written
        /// in invariant digits.
        /// </summary>
        private static string Key(Connector c) => c.Owner.UniqueId + "#" + c.Id.ToString(CultureInfo.InvariantCulture);

        public static SpoolEquipmentSnapshot Read(Document doc, Element equipment)
        {
            var result = new SpoolEquipmentSnapshot { Root = equipment.UniqueId };
            var queue = new Queue<Element>();
            // Holds unique ids already enqueued, so each element is read at most once even when
            // several neighbours reach it.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var clock = Stopwatch.StartNew();
            queue.Enqueue(equipment); seen.Add(equipment.UniqueId);
            while (queue.Count > 0)
            {
                if (result.Nodes.Count >= MaximumElements || clock.Elapsed.TotalSeconds > 5)
                {
                    result.Complete = false;
                    result.Warnings.Add("This connected network exceeded the preview limit. No labels can be applied from a partial trace.");
                    break;
                }
                var e = queue.Dequeue();
                var node = new SpoolEquipmentNode
                {
                    Id = e.Id.ToString(), UniqueId = e.UniqueId, Name = Name(e),
                    Mark = ParameterText(e, BuiltInParameter.ALL_MODEL_MARK),
                    Equipment = IsEquipment(e), Fabrication = IsFabrication(e), Transit = IsTransit(e)
                };
                // The node is added before its details are read, so an element that fails below
                // still appears, with Error set.
                result.Nodes.Add(node);
                try
                {
                    node.Service = (e as FabricationPart)?.ServiceName ?? NamedText(e, "System Name");
                    node.Size = NamedText(e, "Size", "Overall Size", "Diameter");
                    node.ItemNumber = ParameterText(e, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    node.Spool = NamedText(e, "FF_Spool", "FentaRel_Spool", "SHOP_Spool", "Spool Number");
                    node.ProtectedIdentity = ProtectedIdentity(e);
                    node.ExistingAssociation = SpoolEquipmentStorage.ReadRaw(e);
                    node.ExistingEquipment = SpoolEquipmentStorage.Read(e)?["equipmentLabel"]?.ToString() ?? "";
                    var manager = FentaRel.Helpers.ConnectorHelper.GetConnectorManager(e);
                    var all = (manager?.Connectors.Cast<Connector>().Where(IsPhysical).Where(IsMepDomain).ToArray()) ?? Array.Empty<Connector>();
                    // Throwing here is caught below, so the node keeps an error and the whole
                    // trace is marked incomplete.
                    if (all.Length > 256)
                        throw new InvalidOperationException("This component has too many connectors to review safely.");
                    // Branched fittings such as tees keep their ports but lose Transit, so their
                    // neighbours are not enqueued.
                    if ((CategoryIs(e, BuiltInCategory.OST_PipeFitting) || CategoryIs(e, BuiltInCategory.OST_DuctFitting)) && all.Length > 2)
                        node.Transit = false;
                    foreach (var c in all)
                    {
                        var port = ReadPort(c);
                        node.Ports.Add(port);
                        // Unconnected connectors still become ports, with no partners.
                        if (!c.IsConnected) continue;
                        foreach (Connector ref_ in c.AllRefs)
                        {
                            // A partner must be a physical pipe or duct connector on another
                            // element in this same document, and each side must report the
                            // connection.
                            if (!IsPhysical(ref_) || !IsMepDomain(ref_) || ref_.Owner.Id == e.Id || !ReferenceEquals(ref_.Owner.Document, doc) ||
                                !c.IsConnectedTo(ref_) || !ref_.IsConnectedTo(c)) continue;
                            var partner = Key(ref_);
                            if (!port.Partners.Contains(partner)) port.Partners.Add(partner);
                            // Neighbours are enqueued only from the root or from non-equipment
                            // transit elements, so reaching other equipment ends a branch.
                            if (e.UniqueId == result.Root || (!node.Equipment && node.Transit))
                                if (seen.Add(ref_.Owner.UniqueId)) queue.Enqueue(ref_.Owner);
                        }
                    }
                    // A root without ports becomes a node error and a warning, not an exception
                    // out of Read.
                    if (e.UniqueId == result.Root && node.Ports.Count == 0)
                        throw new InvalidOperationException("The selected unit has no physical pipe or duct connectors.");
                }
                catch (Exception ex)
                {
                    node.Error = "Element " + node.Id + ": " + ex.Message;
                    result.Complete = false; result.Warnings.Add(node.Error);
                }
            }
            return result;
        }

        private static SpoolEquipmentPort ReadPort(Connector connector)
        {
            var port = new SpoolEquipmentPort
            {
                Key = Key(connector),
                Domain = connector.Domain == Domain.DomainPiping ? "Piping" : "Ductwork"
            };
            var t = connector.CoordinateSystem;
            // Origin and the three basis vectors are joined with semicolons, each point written as
            // "x,y,z".
            port.Geometry = Point(connector.Origin) + ";" + Point(t.BasisX) + ";" + Point(t.BasisY) + ";" + Point(t.BasisZ);
            // Description, system and classification are optional; a failed read leaves the field
            // as it was.
            try { port.Name = connector.Description ?? ""; } catch { }
            try
            {
                var system = connector.MEPSystem;
                if (system != null) { port.SystemId = system.UniqueId; port.System = system.Name ?? ""; }
            }
            catch { }
            try
            {
                var classification = connector.Domain == Domain.DomainPiping
                    ? connector.PipeSystemType.ToString()
                    : connector.DuctSystemType.ToString();
                // System types containing "Undefined", or equal to "Fitting", are not kept as a
                // classification.
                if (classification.IndexOf("Undefined", StringComparison.OrdinalIgnoreCase) < 0 && classification != "Fitting")
                    port.Classification = classification;
            }
            catch { }
            if (string.IsNullOrWhiteSpace(port.System)) port.System = port.Classification;
            // A piping connector with id 3 and no description, system or usable classification is
            // named "Piping port 3".
            if (string.IsNullOrWhiteSpace(port.Name))
                port.Name = (string.IsNullOrWhiteSpace(port.System) ? port.Domain : port.System) + " port " + connector.Id;
            return port;
        }

        /// <summary>
        /// Round-trip formatting keeps every digit, so a string comparison of geometry sees any
        /// change in coordinates.
        /// </summary>
        private static string Point(XYZ p) =>
            p.X.ToString("R", CultureInfo.InvariantCulture) + "," +
            p.Y.ToString("R", CultureInfo.InvariantCulture) + "," +
            p.Z.ToString("R", CultureInfo.InvariantCulture);

        private static string ProtectedIdentity(Element element)
        {
            // Each listed parameter name becomes a key even when its value is blank, giving a
            // fixed set of keys in compact JSON.
            var j = new JObject { ["typeId"] = element.GetTypeId().ToString(), ["assemblyId"] = element.AssemblyInstanceId.ToString() };
            foreach (var name in new[] { "FF_System", "FF_PillNumber", "FF_Kit", "FF_Spool", "FentaRel_Spool", "SHOP_Spool", "Spool Number", "Spool", "FentaRel_SpoolId" })
                j[name] = NamedText(element, name);
            return j.ToString(Formatting.None);
        }

        internal static string Name(Element e)
        {
            // A family instance is shown as "FamilyName : type or instance name", with "Equipment"
            // when its symbol is null.
            if (e is FamilyInstance fi) return (fi.Symbol?.FamilyName ?? "Equipment") + " : " + e.Name;
            return e.Name ?? e.Id.ToString();
        }

        internal static string ParameterText(Element e, BuiltInParameter parameter)
        {
            var p = e.get_Parameter(parameter); if (p == null) return "";
            // Non-string parameters use their formatted display value; a missing parameter gives
            // an empty string.
            return p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        }

        /// <summary>
        /// Returns the first non-blank value in the order the names are given; for example, Size
        /// wins over Diameter when both are set.
        /// </summary>
        private static string NamedText(Element e, params string[] names)
        {
            foreach (var name in names)
            {
                var parameter = FFParamCompat.GetFF(e, name);
                var value = parameter == null ? "" : (parameter.StorageType == StorageType.String ? parameter.AsString() : parameter.AsValueString()) ?? "";
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return "";
        }
    }
}
