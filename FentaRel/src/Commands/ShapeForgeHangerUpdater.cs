using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using FentaRel.MCP;
using FentaRel.Models;
using FentaRel.Services;

namespace FentaRel.Commands;

/// <summary>
/// Keeps ShapeForge hangers on their hosts: when a fabrication part or MEP curve that has
/// cached ShapeForge hanger variants changes geometry, its hangers are placed again along it
/// (the same re-hang Sync Hangers runs). Off when the hanger settings turn ShapeForge sync off.
/// </summary>
public class ShapeForgeHangerUpdater : IUpdater
{
    // Stable id — the updater is bound to documents by this identity, so never regenerate it.
    private static readonly UpdaterId _id = new(new AddInId(Channel.AddInGuid),
        new Guid("8D4F6A20-3C1B-4E75-9F82-6B0D1E7A5C94"));

    public UpdaterId GetUpdaterId() => _id;
    public string GetUpdaterName() => "ShapeForge Hanger Sync";
    public string GetAdditionalInformation()
        => "Re-places ShapeForge hangers when their host pipe, duct or fabrication part moves.";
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
            // Only hosts pushed from ShapeForge in this session are in the cache.
            if (McpRoutes.ShapeForgeManifestByParent.IsEmpty)
                return;
            if (!HangerSettings.LoadForProject(doc).settings.ShapeForgeHangerSyncEnabled)
                return;
            var warnings = new List<string>();
            foreach (ElementId id in data.GetModifiedElementIds())
            {
                Element host = doc.GetElement(id);
                if (host == null || !McpRoutes.ShapeForgeManifestByParent.ContainsKey(host.UniqueId)) continue;
                // One host failing leaves the others to be re-hung.
                try { McpRoutes.RehangForTarget(doc.Application, doc, host, warnings); }
                catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
                catch { }
            }
        }
        catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
        catch { /* hanger sync is best-effort and must never block an edit */ }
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
                UpdaterRegistry.RegisterUpdater(new ShapeForgeHangerUpdater(), doc, true);
                var hosts = new LogicalOrFilter(
                    new ElementClassFilter(typeof(FabricationPart)),
                    new ElementClassFilter(typeof(MEPCurve)));
                UpdaterRegistry.AddTrigger(_id, doc, hosts, Element.GetChangeTypeGeometry());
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
