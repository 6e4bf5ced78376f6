/*
 * Finds or creates one shared DirectShapeType per combination of rigid or spring, shield or plain,
 * and pipe size, and assigns it to generated hanger DirectShapes. Each such type carries an
 * ExtensibleStorage entity holding an owner string, a format version and a key, and KeyOf accepts
 * a type only when all three match. Assign calls GetOrCreate, then Icon, then changes the shape's
 * type inside a sub-transaction, rolling back if the change alters the geometry. Found type
 * UniqueIds are cached per Document. A thread-static depth counter, set by UpdaterScope, is passed
 * to type creation and icon calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using FentaRel.Services.TypeIcons;
using TypeCatalog = FentaRel.Services.TypeIcons.TypeCatalog;

namespace FentaRel.Services.Hangers
{
    // Shared types for generated solid hangers. Each type is identified by an
    // owned ExtensibleStorage marker holding its rigid/spring, shield and size key.
    internal static class SolidHangerTypes
    {
        private const string Owner = "FentaRel.SolidHangerType";
        private const int FormatVersion = 1;
        private static readonly Guid SchemaId = new Guid("c80ed79d-f68f-473a-933a-710aaaeb647a");
        /// <summary>
        /// The cache is keyed weakly by Document, so it goes away with the document. It maps a key
        /// to a UniqueId, and each hit is checked again because the element may have been deleted
        /// or undone.
        /// </summary>
        private static readonly ConditionalWeakTable<Document, Dictionary<string, string>> CachedIds = new ConditionalWeakTable<Document, Dictionary<string, string>>();

        /// <summary>
        /// Counted per thread so nested scopes work. InUpdater stays true until every scope from
        /// UpdaterScope is disposed.
        /// </summary>
        [ThreadStatic]
        private static int updaterDepth;

        internal static bool InUpdater
        {
            get { return updaterDepth > 0; }
        }

        internal static IDisposable UpdaterScope()
        {
            updaterDepth++;
            return new Scope();
        }

        /// <summary>
        /// Returns the registered schema if one exists and otherwise builds it. Only the creation
        /// path calls this, while KeyOf uses Lookup alone, so reading never registers the schema.
        /// </summary>
        private static Schema MarkerSchema()
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema != null)
                return schema;
            SchemaBuilder builder = new SchemaBuilder(SchemaId);
            builder.SetSchemaName("FentaRelSolidHangerType");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("Owner", typeof(string));
            builder.AddSimpleField("Version", typeof(int));
            builder.AddSimpleField("Key", typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Returns null unless the type is valid, in Generic Models, and holds an entity with this
        /// owner and format version. A null result means the type is not one of these hanger types.
        /// </summary>
        private static string KeyOf(DirectShapeType type)
        {
            Schema schema = Schema.Lookup(SchemaId);
            if (schema == null || type == null || !type.IsValidObject
                || type.Category == null || type.Category.Id.Value != (int)BuiltInCategory.OST_GenericModel)
                return null;
            Entity entity = type.GetEntity(schema);
            if (!entity.IsValid()
                || entity.Get<string>(schema.GetField("Owner")) != Owner
                || entity.Get<int>(schema.GetField("Version")) != FormatVersion)
                return null;
            return entity.Get<string>(schema.GetField("Key"));
        }

        /// <summary>
        /// For example, spring with no shield and size 2" gives "spring|plain|2"". ApplyIcon reads
        /// back only the first two '|' parts.
        /// </summary>
        internal static string KeyFor(bool spring, bool shield, string size)
        {
            return (spring ? "spring" : "rigid") + "|" + (shield ? "shield" : "plain") + "|" + size;
        }

        internal static string CurrentKey(DirectShape shape)
        {
            ElementId typeId = shape == null ? null : shape.GetTypeId();
            return typeId == null
                || typeId == ElementId.InvalidElementId
                ? null
                : KeyOf(shape.Document.GetElement(typeId) as DirectShapeType);
        }

        /// <summary>
        /// The cache is tried first. Next comes a document scan that picks the lowest Id if several
        /// types share the key. Only if both fail is a new type created. Creation uses a
        /// SubTransaction, so the document must already be inside a transaction.
        /// </summary>
        private static DirectShapeType GetOrCreate(Document doc, bool spring, bool shield, string size, out bool created)
        {
            created = false;
            string key = KeyFor(spring, shield, size);
            Dictionary<string, string> cache = CachedIds.GetValue(doc, d => new Dictionary<string, string>(StringComparer.Ordinal));
            string id;
            if (cache.TryGetValue(key, out id))
            {
                DirectShapeType cached = doc.GetElement(id) as DirectShapeType;
                if (cached != null && KeyOf(cached) == key) return cached;
            }
            DirectShapeType found = new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>()
                .Where(t => KeyOf(t) == key).OrderBy(t => t.Id.Value).FirstOrDefault();
            if (found == null)
            {
                using (SubTransaction tx = new SubTransaction(doc))
                {
                    tx.Start();
                    string baseName = SolidHangerSizeText.TypeName(spring, shield, size);
                    string name = baseName; int suffix = 2;
                    // Existing names are compared case-insensitively, so a clash yields "Name
                    // (2)", then "Name (3)", and so on.
                    var used = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
                    while (used.Contains(name)) name = baseName + " (" + (suffix++) + ")";
                    found = SharedPreviewTypes.Create(doc, name,
                        TypeCatalog.IconFor(doc, TypeCatalog.HangerKind(spring, shield)), InUpdater);
                    found.UserAssignability = DirectShapeTypeUserAssignability.NotAssignable;
                    Schema schema = MarkerSchema();
                    Entity entity = new Entity(schema);
                    entity.Set(schema.GetField("Owner"), Owner);
                    entity.Set(schema.GetField("Version"), FormatVersion);
                    entity.Set(schema.GetField("Key"), key);
                    found.SetEntity(entity);
                    if (tx.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException("Revit rolled back the new hanger type.");
                    created = true;
                }
            }
            // The UniqueId is stored, and every hit is checked with KeyOf before it is trusted.
            cache[key] = found.UniqueId;
            return found;
        }

        private static void Icon(Document doc, DirectShapeType type, bool spring, bool shield, bool created)
        {
            // An existing type is only touched when the document lets this session edit it.
            if (!created && !SolidHangerWorksharing.Free(doc, type.Id)) return;
            // Icon failures are logged and ignored so the type assignment can go on. A failure
            // while logging is swallowed too.
            try
            {
                TypeIcon.Apply(doc, type, IconOf(doc, type, spring, shield), !InUpdater);
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                // Regeneration failures are rethrown so they reach the caller instead of being
                // logged away.
                throw;
            }
            catch (Exception ex)
            {
                try { HangerTrace.Log("Solid hanger type icon skipped: " + ex.Message); }
                catch { }
            }
        }

        /// <summary>
        /// Returns every marked hanger type, ordered by Id.
        /// </summary>
        internal static List<DirectShapeType> IconTypes(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>()
                .Where(t => KeyOf(t) != null).OrderBy(t => t.Id.Value).ToList();
        }

        internal static void ApplyIcon(Document doc, DirectShapeType type)
        {
            string key = KeyOf(type);
            if (key == null) return;
            string[] parts = key.Split('|');
            // The flags are decoded from the stored key. Unlike Icon, this path lets exceptions
            // reach the caller.
            bool spring = parts[0] == "spring", shield = parts.Length > 1 && parts[1] == "shield";
            // Icon-only path: deliberately not using Icon(), whose error tolerance is
            // for the main element-assignment pipeline.
            TypeIcon.Apply(doc, type, IconOf(doc, type, spring, shield), !InUpdater);
        }

        private static string IconOf(Document doc, DirectShapeType type, bool spring, bool shield)
        {
            // An icon the type already has is kept. The catalog default for its hanger kind is
            // used only when it has none.
            return TypeIcon.CurrentIcon(doc, type) ?? TypeCatalog.IconFor(doc, TypeCatalog.HangerKind(spring, shield));
        }

        /// <summary>
        /// Returns null when the type is set or already right, and a message string otherwise. Only
        /// regeneration failures are thrown. geometryRetained is called after regeneration, and a
        /// false result rolls the change back.
        /// </summary>
        internal static string Assign(Document doc, DirectShape shape, bool spring, bool shield, string size, Func<bool> geometryRetained)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(size))
                    return "The hanger type was not set because the pipe size is unknown.";
                bool created;
                DirectShapeType type = GetOrCreate(doc, spring, shield, size, out created);
                Icon(doc, type, spring, shield, created);
                ElementId previous = shape.GetTypeId();
                // No change is made if the shape already has this type or any other marked type
                // with the same key, such as a duplicate.
                if (previous == type.Id
                    || previous != ElementId.InvalidElementId
                    && KeyOf(doc.GetElement(previous) as DirectShapeType) == KeyFor(spring, shield, size))
                    return null;
                using (SubTransaction tx = new SubTransaction(doc))
                {
                    tx.Start();
                    // SetTypeId is tried first, then ChangeTypeId. If Revit accepts neither, the
                    // sub-transaction is rolled back and the shape keeps its previous type.
                    if (shape.IsValidTypeId(type.Id)) shape.SetTypeId(type.Id);
                    else if (shape.IsValidType(type.Id)) shape.ChangeTypeId(type.Id);
                    else
                    {
                        tx.RollBack();
                        return previous == ElementId.InvalidElementId
                            ? "Revit did not accept the hanger type " + type.Name + "."
                            : "Revit could not change the hanger type to " + type.Name + ", so the hanger keeps its previous type.";
                    }
                    // Regeneration must happen before the check so the new type's effect on the
                    // shape is visible to geometryRetained.
                    doc.Regenerate();
                    if (!shape.IsValidObject || shape.GetTypeId() != type.Id
                        || !geometryRetained())
                    {
                        tx.RollBack();
                        return "Revit changed the hanger geometry when its type was set, so the hanger keeps its previous type.";
                    }
                    if (tx.Commit() != TransactionStatus.Committed)
                        return "Revit rolled back the hanger type.";
                }
                return null;
            }
            catch (Autodesk.Revit.Exceptions.RegenerationFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return "The hanger type was not set: " + ex.Message;
            }
        }

        /// <summary>
        /// The disposed flag means a second Dispose does not lower the depth again.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            private bool disposed;
            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                updaterDepth--;
            }
        }
    }
}
