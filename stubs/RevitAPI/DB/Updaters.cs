// Stand-in for the Revit API: dynamic updaters, run by a committing transaction on the elements their triggers match.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ChangePriority
    {
        Annotations, DetailComponents, DoorsOpeningsWindows, FloorsRoofsStructuralWalls, GridsLevelsReferencePlanes,
        MEPAccessoriesFittingsSegmentsWires, MEPCalculations, MEPFixtures, MEPSystems, Massing, Rooms, RoomsSpacesZones,
        Structure, Views
    }

    public class AddInId
    {
        public AddInId(Guid value) { Value = value; }
        public Guid Value { get; }
        public Guid GetGUID() => Value;
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid guid) { AddInId = addInId; Guid = guid; }
        public AddInId AddInId { get; }
        public Guid Guid { get; }
        public Guid GetGUID() => Guid;
        public override bool Equals(object obj) => obj is UpdaterId u && u.Guid == Guid && u.AddInId.Value == AddInId.Value;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public class ChangeType
    {
        internal enum Kind { Any, Addition, Deletion, Geometry, Parameter }
        internal ChangeType(Kind kind, ElementId parameter) { What = kind; Parameter = parameter; }
        internal Kind What;
        internal ElementId Parameter;
    }

    public partial class Element
    {
        public static ChangeType GetChangeTypeAny() => new ChangeType(ChangeType.Kind.Any, null);
        public static ChangeType GetChangeTypeElementAddition() => new ChangeType(ChangeType.Kind.Addition, null);
        public static ChangeType GetChangeTypeElementDeletion() => new ChangeType(ChangeType.Kind.Deletion, null);
        public static ChangeType GetChangeTypeGeometry() => new ChangeType(ChangeType.Kind.Geometry, null);
        public static ChangeType GetChangeTypeParameter(ElementId parameterId) => new ChangeType(ChangeType.Kind.Parameter, parameterId);
        public static ChangeType GetChangeTypeParameter(Parameter parameter) => new ChangeType(ChangeType.Kind.Parameter, parameter.Id);
    }

    public class UpdaterData
    {
        private readonly Document _document;
        private readonly ICollection<ElementId> _added, _modified, _deleted;
        private readonly Func<ElementId, ChangeType, bool> _triggered;

        internal UpdaterData(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, Func<ElementId, ChangeType, bool> triggered)
        {
            _document = document; _added = added; _modified = modified; _deleted = deleted; _triggered = triggered;
        }

        public Document GetDocument() => _document;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
        public bool IsChangeTriggered(ElementId id, ChangeType changeType) => _triggered(id, changeType);
    }

    public static class UpdaterRegistry
    {
        private class Registration
        {
            public IUpdater Updater;
            public Document Document;
            public bool Enabled = true;
            public readonly List<KeyValuePair<ElementFilter, ChangeType>> Triggers = new List<KeyValuePair<ElementFilter, ChangeType>>();
        }

        private static readonly List<Registration> Registrations = new List<Registration>();

        private static IEnumerable<Registration> For(UpdaterId id, Document document) =>
            Registrations.Where(r => r.Updater.GetUpdaterId().Equals(id) && (r.Document == null || document == null || r.Document == document));

        public static void RegisterUpdater(IUpdater updater) => RegisterUpdater(updater, null, false);
        public static void RegisterUpdater(IUpdater updater, bool isOptional) => RegisterUpdater(updater, null, isOptional);
        public static void RegisterUpdater(IUpdater updater, Document document) => RegisterUpdater(updater, document, false);

        /// <summary>
        /// The isOptional argument is ignored in this stub. In Revit it only decides whether a
        /// warning appears when a document changed by this updater is opened without the updater
        /// present.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, Document document, bool isOptional)
        {
            if (For(updater.GetUpdaterId(), document).Any()) throw new Exceptions.ArgumentException("The updater is already registered.");
            Registrations.Add(new Registration { Updater = updater, Document = document });
        }

        public static bool IsUpdaterRegistered(UpdaterId id) => For(id, null).Any();
        public static bool IsUpdaterRegistered(UpdaterId id, Document document) => For(id, document).Any();
        public static void UnregisterUpdater(UpdaterId id) => Registrations.RemoveAll(r => r.Updater.GetUpdaterId().Equals(id));
        public static void UnregisterUpdater(UpdaterId id, Document document) => Registrations.RemoveAll(r => r.Updater.GetUpdaterId().Equals(id) && r.Document == document);
        public static void EnableUpdater(UpdaterId id) { foreach (var r in For(id, null)) r.Enabled = true; }
        public static void DisableUpdater(UpdaterId id) { foreach (var r in For(id, null)) r.Enabled = false; }
        public static bool IsUpdaterEnabled(UpdaterId id) => For(id, null).Any(r => r.Enabled);
        public static void RemoveAllTriggers(UpdaterId id) { foreach (var r in For(id, null)) r.Triggers.Clear(); }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change) => AddTrigger(id, null, filter, change);

        public static void AddTrigger(UpdaterId id, Document document, ElementFilter filter, ChangeType change)
        {
            var list = For(id, document).ToList();
            if (list.Count == 0) throw new Exceptions.ArgumentException("The updater is not registered.");
            foreach (var r in list) r.Triggers.Add(new KeyValuePair<ElementFilter, ChangeType>(filter, change));
        }

        // called by a committing transaction with what changed since it started
        internal static void Run(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted,
            Func<ElementId, bool> geometryChanged, Func<ElementId, ElementId, bool> parameterChanged)
        {
            // Updaters run here in registration order, each at most once per commit. Revit uses
            // each updater's ChangePriority to set the order in which updaters execute.
            foreach (var r in Registrations.Where(r => r.Enabled && (r.Document == null || r.Document == document)).ToList())
            {
                Func<ElementId, ChangeType, bool> triggered = (id, change) =>
                {
                    switch (change.What)
                    {
                        case ChangeType.Kind.Addition: return added.Contains(id);
                        case ChangeType.Kind.Deletion: return deleted.Contains(id);
                        case ChangeType.Kind.Geometry: return modified.Contains(id) && geometryChanged(id);
                        case ChangeType.Kind.Parameter: return modified.Contains(id) && parameterChanged(id, change.Parameter);
                        default: return added.Contains(id) || modified.Contains(id) || deleted.Contains(id);
                    }
                };
                // deleted elements are gone, so deletion triggers match on the id alone
                Func<ElementId, bool> matches = id => r.Triggers.Any(t =>
                    (t.Value.What == ChangeType.Kind.Deletion || (document.GetElement(id) is Element e && t.Key.PassesFilter(e))) && triggered(id, t.Value));
                var a = added.Where(matches).ToList();
                var m = modified.Where(matches).ToList();
                var d = deleted.Where(matches).ToList();
                if (a.Count + m.Count + d.Count == 0) continue;
                r.Updater.Execute(new UpdaterData(document, a, m, d, triggered));
            }
        }
    }
}
