/*
 * Gathers a whole-project conduit catalog and the input for a whole-project plan from the active
 * document and from the document that ProjectSource resolves for a source key. ProjectCatalog
 * reads the panel network, box candidates and conduit sizes, and reshapes them for the pane. It
 * also fingerprints the raw reads so later requests can detect changes. ConduitProjectCatalog
 * wraps it with a health check and turns non-fatal errors into failure replies. ProjectPlanInput
 * rebuilds the catalog, checks the payload's controls, selection and fingerprint against it, and
 * reads each selected panel into level and size bindings. ProjectPlanReply then shapes a finished
 * review into the reply sent back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using FentaRel.Services.Electrical;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Microsoft.Web.WebView2.Core;
using Autodesk.Revit.UI;
using FentaRel.Services;
using FentaRel.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FentaRel.Commands;

public partial class FentaRelHubCommand : IExternalCommand
{
    private static JObject ProjectCatalog(Document doc, string sourceKey)
    {
        // Reads the network with no panel key, unlike the per-panel reads in ProjectPlanInput. A
        // missing "ok" counts as failure because null is not true, but "truncated" must be
        // explicitly true to fail.
        JObject network = new ConduitRackNetworkReader(doc).Read(sourceKey, null, 5000);
        if ((bool?)network["ok"] != true || (bool?)network["truncated"] == true)
        {
            throw new InvalidOperationException("The electrical panel inventory is unavailable or incomplete.");
        }

        // The box catalog is only checked for truncation, while the size catalog must also report
        // ok.
        JObject boxCatalog = ConduitAssemblyCatalog.Read(doc);
        JObject sizeCatalog = new ConduitRackSizeCatalogReader(doc).Read();
        if ((bool?)boxCatalog["truncated"] == true || (bool?)sizeCatalog["ok"] != true || (bool?)sizeCatalog["truncated"] == true)
        {
            throw new InvalidOperationException("The native conduit and box catalogs are incomplete.");
        }

        // Keeps conduit types that ProjectConduitTypeUsable accepts. Within them, only sizes
        // flagged for both sizing and size lists are kept. Inch diameters are divided by 12 into
        // feet, so 0.75 in becomes 0.0625 ft. The explicit double casts throw if a kept size lacks
        // either diameter, while a missing label stays null.
        JArray conduitTypes = new JArray(((JArray)sizeCatalog["conduitTypes"]).OfType<JObject>()
            .Where(t => ProjectConduitTypeUsable(doc, t))
            .Select(t => new JObject
            {
                ["uniqueId"] = t["uniqueId"].DeepClone(),
                ["name"] = t["name"].DeepClone(),
                ["sizes"] = new JArray(((JArray)t["sizes"]).OfType<JObject>()
                    .Where(s => (bool?)s["usedInSizing"] == true && (bool?)s["usedInSizeLists"] == true)
                    .Select(s => new JObject
                    {
                        ["nominalDiameterFt"] = (double)s["nominalDiameterIn"] / 12d,
                        ["outerDiameterFt"] = (double)s["outerDiameterIn"] / 12d,
                        ["nominalDiameterIn"] = s["nominalDiameterIn"].DeepClone(),
                        ["label"] = s["label"]?.DeepClone()
                    }))
            }));

        // Renames the box catalog fields to the names the pane uses: symbolUniqueId becomes
        // uniqueId and family becomes familyName. portCapability may be absent.
        JArray boxTypes = new JArray(((JArray)boxCatalog["candidates"]).OfType<JObject>()
            .Select(b => new JObject
            {
                ["uniqueId"] = b["symbolUniqueId"].DeepClone(),
                ["name"] = b["name"].DeepClone(),
                ["familyName"] = b["family"].DeepClone(),
                ["portCapability"] = b["portCapability"]?.DeepClone()
            }));

        // Both tokens carry the same document token, and canApply is always false in this reply.
        // Levels are sorted by elevation with an ordinal UniqueId tiebreak, so equal elevations
        // keep a stable order across calls.
        JObject catalog = new JObject
        {
            ["ok"] = true,
            ["documentToken"] = DocumentSessionIdentity.GetToken(doc),
            ["sessionToken"] = DocumentSessionIdentity.GetToken(doc),
            ["documentTitle"] = doc.Title,
            ["sourceKey"] = sourceKey,
            ["sources"] = network["sources"].DeepClone(),
            ["panels"] = network["panels"].DeepClone(),
            ["levels"] = new JArray(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.ProjectElevation)
                .ThenBy(l => l.UniqueId, StringComparer.Ordinal)
                .Select(l => new JObject
                {
                    ["uniqueId"] = l.UniqueId,
                    ["name"] = l.Name,
                    ["elevationFt"] = l.ProjectElevation
                })),
            ["conduitTypes"] = conduitTypes,
            ["boxTypes"] = boxTypes,
            ["summary"] = new JObject { ["panelCount"] = ((JArray)network["panels"]).Count },
            ["canApply"] = false
        };
        // The fingerprint covers the unfiltered conduit types and box candidates, not the filtered
        // arrays sent to the pane. A change to a type that was filtered out therefore still
        // changes it. ProjectPlanInput rebuilds this value and rejects a payload whose
        // sourceFingerprint differs.
        catalog["sourceFingerprint"] = ConduitRackNetworkModels.Fingerprint(new JObject
        {
            ["sourceKey"] = sourceKey,
            ["panels"] = network["panels"].DeepClone(),
            ["sources"] = network["sources"].DeepClone(),
            ["levels"] = catalog["levels"].DeepClone(),
            ["conduitTypes"] = sizeCatalog["conduitTypes"].DeepClone(),
            ["boxTypes"] = boxCatalog["candidates"].DeepClone()
        });
        return catalog;
    }

    /// <summary>
    /// Runs ProjectHealthy before touching the document. Exceptions that ConduitProjectFatal does
    /// not class as fatal become a ProjectFailure reply; fatal ones propagate to the caller.
    /// </summary>
    private static JObject ConduitProjectCatalog(UIDocument uidoc, JObject payload)
    {
        try
        {
            ProjectHealthy();
            return ProjectCatalog(ConduitRackRequireDocument(uidoc, payload), ConduitRackRequiredText(payload, "sourceKey"));
        }
        catch (Exception ex) when (!ConduitProjectFatal(ex))
        {
            return ProjectFailure(ex);
        }
    }

    /// <summary>
    /// Turns the pane's three prescribed sizes into schedule choices that all share one conduit
    /// type. Each size arrives in feet and is multiplied by 12, so 0.0625 ft becomes 0.75 in. The
    /// rack dimensions are fixed here rather than taken from the payload.
    /// </summary>
    private static JObject ProjectChoices(JObject payload)
    {
        JObject sizes = payload["sizes"] as JObject
            ?? throw new InvalidOperationException("Review the loaded lighting, branch and feeder size choices.");
        string type = ConduitRackRequiredText(sizes, "conduitTypeUniqueId");

        JObject Choice(string key) => new JObject
        {
            ["conduitTypeUniqueId"] = type,
            ["nominalDiameterIn"] = ConduitRackNumber(sizes, key, 0.001, 10d) * 12d
        };

        return new JObject
        {
            ["userPrescribedLayoutOptIn"] = true,
            ["lightingRoleOptIn"] = true,
            ["source"] = "Explicit whole-project prescribed-size controls reviewed by the user",
            ["lighting"] = Choice("lightingNominalDiameterFt"),
            ["branch"] = Choice("branchNominalDiameterFt"),
            ["equipmentFeed"] = Choice("feederNominalDiameterFt"),
            ["rack"] = new JObject
            {
                ["maxStrutWidthIn"] = 24,
                ["clearSpacingIn"] = 2,
                ["tierClearanceIn"] = 2,
                ["endAllowanceIn"] = 0.5,
                ["strutDepthIn"] = 1.625
            }
        };
    }

    private static JObject ProjectPlanInput(Document doc, JObject payload, out Dictionary<string, JObject> networks)
    {
        string sourceKey = ConduitRackRequiredText(payload, "sourceKey");
        Document sourceDoc = ProjectSource(doc, sourceKey);
        // Rebuilds the catalog from the current model, so the fingerprint comparison below
        // reflects the document as it is now. It throws if any inventory is incomplete.
        JObject catalog = ProjectCatalog(doc, sourceKey);
        JObject controls = payload["controls"] as JObject
            ?? throw new InvalidOperationException("Review project route controls.");

        // Both installation modes are optional: a missing key passes, but any present value must
        // be overhead or underground.
        foreach (string modeKey in new[] { "installationMode", "feederInstallationMode" })
        {
            if (controls[modeKey] != null && !new[] { "overhead", "underground" }.Contains((string)controls[modeKey]))
            {
                throw new InvalidOperationException("Invalid project installation mode.");
            }
        }

        // Generation and attachment modes are required. A missing key casts to null, which neither
        // list contains, so it throws.
        if (!new[] { "review", "verified" }.Contains((string)controls["generationMode"])
            || !new[] { "structure", "declared-length" }.Contains((string)controls["attachmentMode"]))
        {
            throw new InvalidOperationException("Review the explicit generation and support attachment modes.");
        }

        if ((string)catalog["sourceFingerprint"] != ConduitRackRequiredText(payload, "sourceFingerprint"))
        {
            throw new InvalidOperationException("The source or loaded catalogs changed. Refresh Whole project before planning.");
        }

        // Rejects a box symbol in the Electrical Equipment category, since placing it would change
        // the panel inventory being planned. Ids that do not resolve, or that resolve to other
        // categories, are not rejected here.
        foreach (JObject binding in (payload["boxBindings"] as JArray ?? new JArray()).OfType<JObject>())
        {
            if (doc.GetElement((string)binding["symbolUniqueId"]) is FamilySymbol symbol
                && symbol.Category?.Id.Value == (long)BuiltInCategory.OST_ElectricalEquipment)
            {
                throw new InvalidOperationException("Choose a conduit-fitting or electrical-fixture containment box. An Electrical Equipment box would alter the source panel inventory during this project queue.");
            }
        }

        // Keyed by panel uniqueId with ordinal comparison. Two catalog panels sharing an id would
        // make ToDictionary throw.
        Dictionary<string, JObject> all = ((JArray)catalog["panels"]).OfType<JObject>()
            .ToDictionary(p => (string)p["uniqueId"], StringComparer.Ordinal);
        List<string> selected = (bool?)payload["selectAllPanels"] == true
            ? all.Keys.ToList()
            : (payload["selectedPanelUniqueIds"] as JArray ?? new JArray()).Values<string>().ToList();
        // The selection must have 1 to 1000 ids, with no repeats, and every id must be in the
        // catalog. With selectAllPanels it is simply every catalog panel.
        if (selected.Count == 0
            || selected.Count > 1000
            || selected.Distinct(StringComparer.Ordinal).Count() != selected.Count
            || selected.Any(k => !all.ContainsKey(k)))
        {
            throw new InvalidOperationException("Choose exact unique available panels, or All panels.");
        }

        JArray panels = new JArray();
        JArray sizeBindings = new JArray();
        networks = new Dictionary<string, JObject>(StringComparer.Ordinal);
        JObject sizeCatalog = new ConduitRackSizeCatalogReader(doc).Read();
        JObject choices = ProjectChoices(payload);
        int progress = 0;

        // Panels are processed in ordinal id order so the output arrays are deterministic.
        // Progress is reported before each panel; with 4 panels it reads 0, 25, 50 and 75.
        foreach (string panelId in selected.OrderBy(k => k, StringComparer.Ordinal))
        {
            FentaRelPane.ReportProgress(progress++ * 100 / selected.Count, "Read electrical assignments", all[panelId]["name"]?.ToString());
            JObject network = new ConduitRackNetworkReader(doc).Read(sourceKey, panelId, 5000);
            if ((bool?)network["ok"] != true || (bool?)network["truncated"] == true)
            {
                throw new InvalidOperationException("A panel snapshot is incomplete: " + panelId);
            }

            // Add throws if two selected panels report the same selectedPanelKey.
            networks.Add((string)network["selectedPanelKey"], network);

            JArray levelBindings = new JArray();
            // Covers each member plus the panel itself, looked up in the source document. Elements
            // that are not found, or for which ProjectNativeLevel gives no level, get no level
            // binding.
            foreach (JObject member in ((JArray)network["members"]).OfType<JObject>().Concat(new[] { all[panelId] }))
            {
                Element element = sourceDoc.GetElement((string)member["uniqueId"]);
                Level level = element == null ? null : ProjectNativeLevel(sourceDoc, element);
                if (level != null)
                {
                    levelBindings.Add(new JObject
                    {
                        ["ownerKey"] = member["key"].DeepClone(),
                        ["sourceKey"] = sourceKey,
                        ["levelUniqueId"] = level.UniqueId
                    });
                }
            }

            panels.Add(new JObject
            {
                ["network"] = network.DeepClone(),
                ["levelBindings"] = levelBindings
            });

            // Only circuits of type "Circuit" with at least one member are scheduled, one at a
            // time. A circuit whose schedule is not ok contributes no size binding.
            foreach (JObject circuit in ((JArray)network["circuits"]).OfType<JObject>()
                .Where(c => (string)c["circuitType"] == "Circuit" && (c["members"] as JArray)?.Count > 0))
            {
                JObject scheduled = ConduitUserPrescribedScheduleFactory.Create(choices, sizeCatalog, new JArray(circuit.DeepClone()), (JArray)network["members"]);
                if ((bool?)scheduled["ok"] != true)
                {
                    continue;
                }

                Dictionary<string, JObject> bindingsByKey = ((JArray)scheduled["sizeBindings"]).OfType<JObject>()
                    .ToDictionary(b => (string)b["racewaySizeKey"], StringComparer.Ordinal);
                foreach (JObject scheduledCircuit in ((JArray)scheduled["schedule"]["circuits"]).OfType<JObject>())
                {
                    // Looks up the binding for the circuit's prescribed size key, which throws if
                    // the key is absent. Each circuit gets its own clone, stamped with its
                    // circuitKey.
                    JObject sizeBinding = (JObject)bindingsByKey[(string)scheduledCircuit["prescribedRacewaySizeKey"]].DeepClone();
                    sizeBinding["circuitKey"] = scheduledCircuit["key"].DeepClone();
                    sizeBindings.Add(sizeBinding);
                }
            }
        }

        // Cloned so the fingerprints and package mode added below do not modify the caller's
        // payload.
        JObject planControls = (JObject)(payload["controls"] as JObject
            ?? throw new InvalidOperationException("Review whole-project routing controls.")).DeepClone();
        // Fingerprints the user's native choices, so that a later change to sizes, boxes or color
        // coding can be detected against this plan.
        planControls["nativeChoicesFingerprint"] = ConduitRackNetworkModels.Fingerprint(new JObject
        {
            ["sizes"] = payload["sizes"]?.DeepClone(),
            ["boxBindings"] = payload["boxBindings"]?.DeepClone(),
            ["boxSymbolUniqueId"] = payload["boxSymbolUniqueId"]?.DeepClone(),
            ["colorCoding"] = payload["colorCoding"]?.DeepClone()
        });

        // Reads devices only for the selected networks, passing their keys in ordinal order.
        JObject deviceInventory = new ConduitProjectDeviceInventoryReader(doc)
            .Read(sourceKey, new JArray(networks.Keys.OrderBy(k => k, StringComparer.Ordinal)));
        planControls["deviceInventoryFingerprint"] = ConduitRackNetworkModels.Fingerprint(new JObject
        {
            ["devices"] = deviceInventory["devices"]?.DeepClone(),
            ["equipment"] = deviceInventory["equipment"]?.DeepClone(),
            ["unassigned"] = deviceInventory["unassigned"]?.DeepClone(),
            ["unresolved"] = deviceInventory["unresolved"]?.DeepClone(),
            ["truncated"] = deviceInventory["truncated"]?.DeepClone()
        });
        planControls["nativePackageMode"] = "whole-bank";

        return new JObject
        {
            ["panels"] = panels,
            ["schedule"] = new JObject { ["sizeBindings"] = sizeBindings },
            ["controls"] = planControls,
            ["deviceInventory"] = deviceInventory,
            ["projectPersistentIdentity"] = ProjectPersistentSourceIdentity(doc, networks)
        };
    }

    /// <summary>
    /// Reply "ok" is always true here. Whether the plan itself was complete is passed on separately
    /// as completeInventory.
    /// </summary>
    private static JObject ProjectPlanReply(ProjectReview review)
    {
        JObject reply = (JObject)review.Plan.DeepClone();
        reply["ok"] = true;
        reply["completeInventory"] = review.Plan["ok"].DeepClone();
        reply["reviewToken"] = review.Id;
        reply["documentToken"] = review.Token;
        reply["sessionToken"] = review.Token;
        reply["sourceFingerprint"] = review.CatalogFingerprint;
        // Starting requires the plan's ownedCoverage to be ok and the source key to be "host". At
        // least one level-bank or multi-level-bank task must also have a size for which
        // ProjectBoxBinding finds a box.
        reply["canStart"] = (bool?)review.Plan["ownedCoverage"]?["ok"] == true
            && (string)review.Payload["sourceKey"] == "host"
            && ((JArray)review.Plan["tasks"]).OfType<JObject>().Any(t =>
                new[] { "level-bank", "multi-level-bank" }.Contains((string)t["kind"])
                && ProjectBoxBinding(review.Payload, (double)t["sizeBinding"]["nominalDiameterFt"]) != null);
        reply["deviceInventory"] = review.Input["deviceInventory"]?.DeepClone();
        reply["unassignedDevices"] = review.Input["deviceInventory"]?["unassigned"]?.DeepClone();

        JObject summary = new JObject
        {
            ["panelCount"] = review.Plan["panelCount"]?.DeepClone(),
            ["activeCircuitCount"] = review.Plan["activeCircuitCount"]?.DeepClone(),
            ["memberOccurrenceCount"] = review.Plan["memberOccurrenceCount"]?.DeepClone()
        };
        // Counts distinct member keys across all read networks, so a device that appears under two
        // panels counts once. memberOccurrenceCount, copied from the plan above, is not
        // deduplicated this way.
        summary["uniqueDeviceCount"] = review.Networks.Values
            .SelectMany(n => ((JArray)n["members"]).OfType<JObject>().Select(m => (string)m["key"]))
            .Distinct(StringComparer.Ordinal)
            .Count();
        // Falls back to 0 when the inventory or its unassigned array is missing.
        summary["unassignedDeviceCount"] = (review.Input["deviceInventory"]?["unassigned"] as JArray)?.Count ?? 0;
        reply["summary"] = summary;
        return reply;
    }
}
