using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace FentaRel.Services.Hangers
{
    /// <summary>Add the hanger's rod total and size to Revit schedules.</summary>
    internal static class SolidHangerScheduleFields
    {
        internal static readonly Guid HangerRodLengthGuid = new Guid("2c8a6fbc-a963-4a29-bd21-60bc838de046");
        internal static readonly Guid HangerSizeGuid = new Guid("8deff303-4d57-4d30-b7c2-726e411fd4ae");
        internal const string HangerRodLengthName = "FF_HangerRodLength";
        internal const string HangerSizeName = "FF_HangerSize";
        private const string GroupName = "FentaRel Hanger Schedule";
        private sealed class Field
        {
            internal string Name, FileType, Description;
            internal Guid Guid;
            internal ForgeTypeId Spec;
        }
        private static readonly Field[] Fields =
        {
            new Field { Name = HangerRodLengthName, Guid = HangerRodLengthGuid,
                Spec = SpecTypeId.Length, FileType = "LENGTH",
                Description = "Total length of all rods on a FentaRel DirectShape hanger" },
            new Field { Name = HangerSizeName, Guid = HangerSizeGuid,
                Spec = SpecTypeId.String.Text, FileType = "TEXT",
                Description = "Pipe size a FentaRel DirectShape hanger fits, with the insulation thickness on insulated pipe" }
        };

        private static void Need(bool valid, string message)
        {
            if (!valid) throw new System.InvalidOperationException(message);
        }

        /// <summary>Add a missing field in its own transaction. Nothing is added
        /// to the caller's transaction, so the field survives a rollback.</summary>
        internal static string EnsureInOwnTransaction(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument || doc.IsLinked) return null;
            var issues = new List<string>();
            try
            {
                var generic = doc.Settings.Categories[BuiltInCategory.OST_GenericModel];
                var missing = Fields.Where(field => NeedsBinding(doc, generic, field, issues)).ToList();
                if (missing.Count == 0) return Issue(issues);
                string names = Names(missing.Select(f => f.Name).ToList());
                if (doc.IsReadOnly)
                {
                    issues.Add("The project is read-only, so " + names + (missing.Count == 1 ? " was" : " were") + " not added.");
                    return Issue(issues);
                }
                // Never join or end a transaction that is already open
                if (doc.IsModifiable)
                {
                    issues.Add(names + " could not be added while another change is open.");
                    return Issue(issues);
                }
                using (var tx = new Transaction(doc, "FentaRel: add hanger schedule fields"))
                {
                    tx.Start();
                    var rollback = SolidHangerQuietRollback.Apply(tx);
                    Bind(doc, generic, missing, issues);
                    if (tx.Commit() != TransactionStatus.Committed)
                        issues.Add(names + " could not be added" + (rollback.Messages.Count > 0
                            ? ": " + string.Join(" ", rollback.Messages) : "."));
                }
            }
            catch (Exception ex)
            {
                issues.Add(HangerRodLengthName + " and " + HangerSizeName + " could not be added: " + ex.Message);
            }
            return Issue(issues);
        }

        private static void Bind(Document doc, Category generic, List<Field> missing, List<string> issues)
        {
            var app = doc.Application;
            string prior = null;
            bool switched = false;
            try
            {
                // Shared parameters are stored in an external text file.
                string file = Path.Combine(App.UserDataDir, "FentaRel_HangerScheduleFields.txt");
                string text = FileText();
                if (!File.Exists(file) || File.ReadAllText(file) != text)
                    File.WriteAllText(file, text, Encoding.Unicode);
                prior = app.SharedParametersFilename;
                app.SharedParametersFilename = file;
                switched = true;
                var group = app.OpenSharedParameterFile()?.Groups[GroupName];
                Need(group != null, "The hanger schedule field definitions could not be read.");
                foreach (var field in missing)
                    Bind(doc, field.Name, issues, () =>
                    {
                        var definition = group.Definitions[field.Name] as ExternalDefinition;
                        Need(definition?.GUID == field.Guid && definition.GetDataType() == field.Spec,
                            "The " + field.Name + " definition changed.");
                        var categories = app.Create.NewCategorySet();
                        categories.Insert(generic);
                        Need(doc.ParameterBindings.Insert(definition, app.Create.NewInstanceBinding(categories),
                            GroupTypeId.Data), "Revit did not accept the binding.");
                    });
            }
            finally
            {
                if (switched) try { app.SharedParametersFilename = prior ?? ""; } catch { }
            }
        }

        /// <summary>Write both fields. Reads must never change the document, so a
        /// field that is not in the project yet is reported here, not created.</summary>
        internal static string Write(DirectShape shape, double rodLengthFeet, string size, bool reportMissing)
        {
            var issues = new List<string>();
            var missing = new List<string>();
            try
            {
                SetLength(shape.get_Parameter(HangerRodLengthGuid), HangerRodLengthName, rodLengthFeet, missing, issues);
                SetText(shape.get_Parameter(HangerSizeGuid), HangerSizeName, size ?? "", missing, issues);
                Parameter total = null;
                try { total = SolidHangerParameters.RodLength(shape); } catch (System.InvalidOperationException) { }
                SetLength(total, "FF_RodLength", rodLengthFeet, null, null);
            }
            catch (RegenerationFailedException) { throw; }
            catch (Exception ex) { issues.Add("The hanger schedule fields were not written: " + ex.Message); }
            if (reportMissing && missing.Count > 0)
                issues.Insert(0, Names(missing) + (missing.Count == 1 ? " is" : " are")
                    + " not in this project yet. Update existing hangers in Hanger Settings adds "
                    + (missing.Count == 1 ? "it." : "them."));
            return Issue(issues);
        }

        private static void SetLength(Parameter p, string name, double feet, List<string> missing, List<string> issues)
        {
            if (p == null || p.StorageType != StorageType.Double) { missing?.Add(name); return; }
            if (p.HasValue && System.Math.Abs(p.AsDouble() - feet) <= 1e-9) return;
            if (p.IsReadOnly) issues?.Add(name + " is read-only on this hanger.");
            else if (!p.Set(feet)) issues?.Add("Revit did not accept the " + name + " value.");
        }

        private static void SetText(Parameter p, string name, string value, List<string> missing, List<string> issues)
        {
            if (p == null || p.StorageType != StorageType.String) { missing?.Add(name); return; }
            if ((p.AsString() ?? "") == value) return;
            if (p.IsReadOnly) issues?.Add(name + " is read-only on this hanger.");
            else if (!p.Set(value)) issues?.Add("Revit did not accept the " + name + " value.");
        }

        private static bool NeedsBinding(Document doc, Category generic, Field field, List<string> issues)
        {
            var shared = SharedParameterElement.Lookup(doc, field.Guid);
            if (shared == null)
            {
                if (Foreign(doc, field.Name)) { issues.Add("The project has another " + field.Name + " parameter. FentaRel left it unchanged."); return false; }
                return true;
            }
            var definition = shared.GetDefinition();
            if (definition.Name != field.Name || definition.GetDataType() != field.Spec)
            {
                issues.Add("The project changed the " + field.Name + " definition. FentaRel left it unchanged.");
                return false;
            }
            var binding = doc.ParameterBindings[definition];
            if (binding is InstanceBinding instance && instance.Categories.Contains(generic)) return false;
            if (binding != null) { issues.Add(field.Name + " is bound differently in this project. FentaRel left it unchanged."); return false; }
            return !Busy(doc, shared, field.Name, issues);
        }

        private static bool Foreign(Document doc, string name)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ParameterElement))
                .Cast<ParameterElement>().Any(p => string.Equals(p.GetDefinition()?.Name, name,
                    System.StringComparison.OrdinalIgnoreCase));
        }

        private static bool Busy(Document doc, Element definition, string name, List<string> issues)
        {
            if (!doc.IsWorkshared) return false;
            if (WorksharingUtils.GetCheckoutStatus(doc, definition.Id) != CheckoutStatus.OwnedByOtherUser
                && WorksharingUtils.GetModelUpdatesStatus(doc, definition.Id) != ModelUpdatesStatus.DeletedInCentral)
                return false;
            issues.Add(name + " is being changed by another user. Reload Latest, then use Update existing hangers to add it.");
            return true;
        }

        private static void Bind(Document doc, string name, List<string> issues, System.Action bind)
        {
            using (var sub = new SubTransaction(doc))
            {
                sub.Start();
                try { bind(); doc.Regenerate(); Need(sub.Commit() == TransactionStatus.Committed, "Revit rolled it back."); }
                catch (Exception ex)
                {
                    if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack();
                    if (ex is RegenerationFailedException) throw;
                    issues.Add(name + " could not be added to Generic Models: " + ex.Message);
                }
            }
        }

        private static string Names(List<string> names) { return string.Join(" and ", names); }

        private static string FileText()
        {
            return string.Join("\r\n", new[] {
                @"# This is a Revit shared parameter file.", @"# Do not edit manually.",
                "*META\tVERSION\tMINVERSION", "META\t2\t1", "*GROUP\tID\tNAME", "GROUP\t1\t" + GroupName,
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE"
            }.Concat(Fields.Select(f => "PARAM\t" + f.Guid.ToString("D") + "\t" + f.Name + "\t" + f.FileType +
                "\t\t1\t1\t" + f.Description + "\t0\t1")).Concat(new[] { "" }));
        }

        private static string Issue(List<string> issues)
        {
            return issues.Count == 0 ? null : string.Join(" ", issues.Distinct());
        }
    }
}
