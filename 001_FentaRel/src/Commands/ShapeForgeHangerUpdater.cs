using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.MCP;
using FentaRel.Models;
using FentaRel.Services;

namespace FentaRel.Commands
{
    /// <summary>
    /// Revit updater that keeps ShapeForge hangers with their pipe or duct: when a run that
    /// carries them moves or changes size, its cached hanger variant is placed again.
    /// Registered per document; off when the project's hanger settings turn ShapeForge sync off.
    /// </summary>
    public class ShapeForgeHangerUpdater : IUpdater
    {
        private static readonly UpdaterId _id = new UpdaterId(
            new AddInId(Channel.AddInGuid), new Guid("c09d30d6-4304-4b66-a2eb-dc9c706a8637"));

        public UpdaterId GetUpdaterId() => _id;

        public string GetUpdaterName() => "ShapeForge Hanger Sync";

        public string GetAdditionalInformation() =>
            "Re-places ShapeForge hangers when the pipe or duct they hang moves.";

        public ChangePriority GetChangePriority() => ChangePriority.MEPAccessoriesFittingsSegmentsWires;

        public void Execute(UpdaterData data)
        {
            try
            {
                if (AppRuntimeService.IsBetaBuildExpired())
                    return;
                Document doc = data.GetDocument();
                // Only runs that ShapeForge hung this session have a cached variant to place.
                var targets = data.GetModifiedElementIds()
                    .Where(id => McpRoutes.ShapeForgeParentIdToUid.ContainsKey(id.Value))
                    .Select(id => doc.GetElement(id))
                    .Where(e => e != null)
                    .ToList();
                if (targets.Count == 0)
                    return;
                var (cfg, _) = HangerSettings.LoadForProject(doc);
                if (!cfg.ShapeForgeHangerSyncEnabled)
                    return;
                var warnings = new List<string>();
                foreach (var target in targets)
                    McpRoutes.RehangForTarget(doc.Application, doc, target, warnings);
                foreach (var warning in warnings)
                    HangerTrace.Log("ShapeForge sync: " + warning);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch (Exception ex)
            {
                HangerTrace.Log("ShapeForge sync kept the previous hangers: " + ex.Message);
            }
        }

        public static void Register(Document doc)
        {
            try
            {
                if (doc == null || doc.IsLinked || doc.IsFamilyDocument) return;
                if (UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    return;
                UpdaterRegistry.RegisterUpdater(new ShapeForgeHangerUpdater(), doc, true);
                UpdaterRegistry.AddTrigger(_id, doc, new ElementClassFilter(typeof(MEPCurve)), Element.GetChangeTypeGeometry());
                UpdaterRegistry.AddTrigger(_id, doc, new ElementClassFilter(typeof(FabricationPart)), Element.GetChangeTypeGeometry());
            }
            catch
            {
                // Best-effort.
            }
        }

        public static void Unregister(Document doc)
        {
            try
            {
                if (doc != null && UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    UpdaterRegistry.UnregisterUpdater(_id, doc);
            }
            catch { }
        }
    }
}
