/*
 * Holds two fixed lookup tables keyed by the same hanger field names: one maps each name to a
 * shared-parameter GUID, and the other maps it to the Revit data type that field must have.
 * IsExpected joins the two against a document. It checks that a shared parameter with the given
 * GUID exists, has the expected data type and carries the matching name. Definitions gives callers
 * the GUID table. Both tables use ordinal, case-sensitive keys, so a name that differs only in
 * letter case is not found.
 */
using System;
using System.Collections.Generic;

namespace FentaRel.Services.Hangers;

/// <summary>
/// Holds no state; both tables are built once when the type is initialized and are exposed only as
/// read-only dictionary interfaces.
/// </summary>
internal static class SolidHangerLegacyFields
{
    /// <summary>
    /// Maps each field name to its shared-parameter GUID. Every key here also appears in Types, so
    /// IsExpected finds a data type for any name taken from this table. A new field must be added
    /// to both tables, or IsExpected returns false for it. The initializer assigns through the
    /// indexer, so a repeated key would not throw; the later GUID would silently replace the
    /// earlier one.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, Guid> All = new Dictionary<string,Guid>(StringComparer.Ordinal) { ["FF_AnchorEffectiveEmbedment"]=new("825de122-6f93-57d4-a35e-fa13299081c2"),
["FF_AnchorEmbedment"]=new("6ead0510-ed97-5e30-84d5-70fc3c493316"),
["FF_AnchorGeometryBasis"]=new("352ad27c-0dfa-5eaf-87d9-f98542a31120"),
["FF_AnchorInsertionBasis"]=new("2a6fdb4b-958d-52ab-a2ff-bf47b76258cf"),
["FF_AnchorInsertionLength"]=new("0ca1f72a-0786-5a82-ba08-01d6886a25b9"),
["FF_AnchorManufacturer"]=new("f00f886a-d789-509c-b9e6-316eecead112"),
["FF_AnchorModel"]=new("11cee8aa-5331-58a5-a55f-e1dc7e1ad809"),
["FF_AnchorQuantity"]=new("a19bbece-735b-52c1-a71a-d8d55d7a69b2"),
["FF_AnchorRodDiameter"]=new("a7f34e8b-2b8d-5c21-b497-d04cb90be8d0"),
["FF_AnchorSelectionStatus"]=new("22a5d0d4-8cbd-521f-993f-860153278692"),
["FF_AnchorThreadEngagement"]=new("e6511b95-25db-55b1-b1b5-71b020f996f3"),
["FF_AttachmentStatus"]=new("49421eac-ecd0-7ae8-5aee-5d8d5a85087f"),
["FF_CatalogId"]=new("1c5ba243-593c-79f5-af69-d46f6fd65226"),
["FF_IsolatorFrame"]=new("a135be4a-9969-eefe-374a-d46b0e050499"),
["FF_LowerRodDiameter"]=new("487bd605-ba5f-ae6a-3af6-b952e5a2b200"),
["FF_LowerRodLength"]=new("f1285e47-4931-b0ea-114b-95e57dc9de52"),
["FF_Manufacturer"]=new("f8ccc042-d527-5eef-326c-18f688a1eef2"),
["FF_Model"]=new("26309680-d42d-53f4-7727-1a2b8f274963"),
["FF_NominalSize"]=new("cb2f0a5f-bab1-21be-56d5-7cf8d08e0686"),
["FF_Quantity"]=new("64d26edd-9857-7b59-fd50-128c4d80d4a1"),
["FF_RodData"]=new("57ba4d96-3f8b-1e8d-8ca3-0b1f5cb7cea1"),
["FF_RodDropLength"]=new("4cbf30d7-2d79-a956-10e3-d342318b5d94"),
["FF_RodExposedLength"]=new("b04aad9f-8fe5-50a1-a8d5-66abeb9f220c"),
["FF_RodLength"]=new("af000001-f16e-4e00-9000-000000000004"),
["FF_RodSegmentCount"]=new("0d57e266-e65a-7abd-95b8-5bac6e2c6dc6"),
["FF_Shield"]=new("492a81b7-e1ff-eb87-6863-dd6f454cd06d"),
["FF_SpringIsolated"]=new("bc20a4da-571c-761d-ced1-7938abc1f9af"),
["FF_SpringLoadStatus"]=new("63716260-284c-5baf-17bb-da97839bf2c2"),
["FF_SpringLocation"]=new("840881b7-78f6-50e0-a3fd-418fa9121663"),
["FF_SupportType"]=new("6ec8ebb7-9c97-8a8e-15fd-cab92bfacb06"),
["FF_UpperRodDiameter"]=new("5173a242-4f56-8190-7deb-3be80805a5ef"),
["FF_UpperRodExposedLength"]=new("0b6731af-6ef8-53bc-b5d0-ec7830dbf799"),
["FF_UpperRodLength"]=new("cee25730-4b7c-19be-6ca0-4b5efa9504e5"),
["FentaRel_ParentId"]=new("af000001-f16e-4e00-9000-000000000002"),
["FentaRel_RodDiameter"]=new("af000001-f16e-4e00-9000-000000000003")
};
    /// <summary>
    /// A field matches only when the name is known, the shared parameter exists in the document
    /// under this GUID, and its data type equals the one in Types. The definition name must also
    /// equal the key, except that FF_RodLength also accepts a definition named FentaRel_RodLength.
    /// Returns false when the lookup finds nothing.
    /// </summary>
    internal static bool IsExpected(Autodesk.Revit.DB.Document document, System.Guid id, string name)
    { if(!Types.TryGetValue(name,out var expected)) return false; var definition=(Autodesk.Revit.DB.SharedParameterElement.Lookup(document,id) as Autodesk.Revit.DB.ParameterElement)?.GetDefinition() as Autodesk.Revit.DB.InternalDefinition; return definition!=null && definition.GetDataType()==expected && (definition.Name==name || (name=="FF_RodLength" && definition.Name=="FentaRel_RodLength")); }
    /// <summary>
    /// Returns the same All table whatever catalog is passed, including null, because the catalog
    /// argument is never read.
    /// </summary>
    internal static IReadOnlyDictionary<string, System.Guid> Definitions(SolidHangerCatalog catalog) => All;

    /// <summary>
    /// Gives the expected data type for each field name, which IsExpected compares with the
    /// definition's GetDataType. Lengths use Length, counts use Int.Integer, flags use
    /// Boolean.YesNo and the rest use String.Text. For example, FF_Quantity matches only an integer
    /// parameter, so a text parameter with that name and the right GUID is rejected.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Autodesk.Revit.DB.ForgeTypeId> Types = new Dictionary<string, Autodesk.Revit.DB.ForgeTypeId>(StringComparer.Ordinal) { ["FF_AnchorEffectiveEmbedment"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_AnchorEmbedment"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_AnchorGeometryBasis"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_AnchorInsertionBasis"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_AnchorInsertionLength"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_AnchorManufacturer"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_AnchorModel"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_AnchorQuantity"]=Autodesk.Revit.DB.SpecTypeId.Int.Integer,
["FF_AnchorRodDiameter"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_AnchorSelectionStatus"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_AnchorThreadEngagement"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_AttachmentStatus"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_CatalogId"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_IsolatorFrame"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_LowerRodDiameter"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_LowerRodLength"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_Manufacturer"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_Model"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_NominalSize"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_Quantity"]=Autodesk.Revit.DB.SpecTypeId.Int.Integer,
["FF_RodData"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_RodDropLength"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_RodExposedLength"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_RodLength"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_RodSegmentCount"]=Autodesk.Revit.DB.SpecTypeId.Int.Integer,
["FF_Shield"]=Autodesk.Revit.DB.SpecTypeId.Boolean.YesNo,
["FF_SpringIsolated"]=Autodesk.Revit.DB.SpecTypeId.Boolean.YesNo,
["FF_SpringLoadStatus"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_SpringLocation"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_SupportType"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FF_UpperRodDiameter"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_UpperRodExposedLength"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FF_UpperRodLength"]=Autodesk.Revit.DB.SpecTypeId.Length,
["FentaRel_ParentId"]=Autodesk.Revit.DB.SpecTypeId.String.Text,
["FentaRel_RodDiameter"]=Autodesk.Revit.DB.SpecTypeId.Length
};
}
