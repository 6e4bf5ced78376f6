using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using FentaRel.Services;

namespace FentaRel.Commands
{
    /// <summary>
    /// Revit updater that gives newly drawn MEP parts their FentaRel network identity: the
    /// network of each unstamped part is walked and its unstamped members are stamped.
    /// Registered per document.
    /// </summary>
    public class MepNetworkUpdater : IUpdater
    {
        private static readonly UpdaterId _id = new UpdaterId(
            new AddInId(Channel.AddInGuid), new Guid("1f7f22fe-1228-4bf1-8623-ad6f78cfb856"));

        public UpdaterId GetUpdaterId() => _id;

        public string GetUpdaterName() => "MEP Network Identity";

        public string GetAdditionalInformation() =>
            "Stamps new pipe, duct and fabrication parts with their MEP network identity.";

        public ChangePriority GetChangePriority() => ChangePriority.MEPFixtures;

        public void Execute(UpdaterData data)
        {
            try
            {
                if (AppRuntimeService.IsBetaBuildExpired())
                    return;
                Document doc = data.GetDocument();
                var builder = new MepNetworkBuilder(doc, true, "MepNetworkUpdater");
                // A part stamped by an earlier walk in this call is skipped.
                foreach (var el in data.GetAddedElementIds().Select(id => doc.GetElement(id)))
                {
                    if (el == null || MepNetworkStorage.IsStamped(el)) continue;
                    builder.BuildFromElement(el);
                }
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException) { throw; }
            catch { /* identity stamping never blocks the user's edit */ }
        }

        public static void Register(Document doc)
        {
            try
            {
                if (doc == null || doc.IsLinked || doc.IsFamilyDocument) return;
                if (UpdaterRegistry.IsUpdaterRegistered(_id, doc))
                    return;
                UpdaterRegistry.RegisterUpdater(new MepNetworkUpdater(), doc, true);
                foreach (var type in new[] { typeof(FabricationPart), typeof(MEPCurve), typeof(FamilyInstance) })
                    UpdaterRegistry.AddTrigger(_id, doc, new ElementClassFilter(type), Element.GetChangeTypeElementAddition());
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
