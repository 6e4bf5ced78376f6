using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FentaRel.Services;

namespace FentaRel.Commands;

/// <summary>
/// Keeps the MEP network identity stamped: every fabrication part or MEP curve added to the
/// document has its connected network walked, and members that carry no
/// FentaRel_MepNodeIdentity yet get one. Stamped members keep their stored identity.
/// </summary>
public class MepNetworkUpdater : IUpdater
{
    // Stable id — the updater is bound to documents by this identity, so never regenerate it.
    private static readonly UpdaterId _id = new(new AddInId(Channel.AddInGuid),
        new Guid("5B8E2C41-7D3A-4F96-B1E0-9A6C4D2F8E13"));

    public UpdaterId GetUpdaterId() => _id;
    public string GetUpdaterName() => "MEP Network Identity";
    public string GetAdditionalInformation()
        => "Stamps the FentaRel network identity on new fabrication parts, pipes and ducts.";
    public ChangePriority GetChangePriority() => ChangePriority.MEPAccessoriesFittingsSegmentsWires;

    public void Execute(UpdaterData data)
    {
        try
        {
            // Expired beta builds do nothing.
            if (AppRuntimeService.IsBetaBuildExpired())
                return;
            Document doc = data.GetDocument();
            if (doc == null || doc.IsLinked || doc.IsFamilyDocument || !doc.IsModifiable)
                return;
            var builder = new MepNetworkBuilder(doc, stampUnstamped: true, writtenBy: "MepNetworkUpdater");
            var walked = new HashSet<ElementId>();
            foreach (ElementId id in data.GetAddedElementIds())
            {
                // One walk stamps the whole network, so members of a network already walked in
                // this batch are skipped.
                if (walked.Contains(id)) continue;
                var network = builder.BuildFromElement(doc.GetElement(id));
                if (network == null) continue;
                foreach (var run in network.Runs)
                    foreach (var node in run.Nodes)
                        walked.Add(node.ElementId);
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch { /* identity stamping is best-effort and must never block an edit */ }
    }

    /// <summary>
    /// Register the updater and its trigger in <paramref name="doc"/>.
    /// Idempotent; failures are swallowed.
    /// </summary>
    public static void Register(Document doc)
    {
        try
        {
            if (doc == null || doc.IsLinked || doc.IsFamilyDocument) return;
            if (!UpdaterRegistry.IsUpdaterRegistered(_id, doc))
            {
                UpdaterRegistry.RegisterUpdater(new MepNetworkUpdater(), doc, true);
                var seeds = new LogicalOrFilter(
                    new ElementClassFilter(typeof(FabricationPart)),
                    new ElementClassFilter(typeof(MEPCurve)));
                UpdaterRegistry.AddTrigger(_id, doc, seeds, Element.GetChangeTypeElementAddition());
            }
        }
        catch { }
    }

    /// <summary>Remove the updater from a document.</summary>
    public static void Unregister(Document doc)
    {
        try
        {
            if (doc == null) return;
            if (UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                UpdaterRegistry.UnregisterUpdater(_id, doc);
        }
        catch { }
    }
}
