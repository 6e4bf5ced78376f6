using Autodesk.Revit.DB;

namespace FentaRel.Commands;

/// <summary>Names of the parameters a fabrication part carries its spool identity in.</summary>
internal static class FabParams
{
    public const string ShopSpoolId = "FentaRel_SpoolId";
    public const string Spool = "FF_Spool";
    public const string Mark = "Mark";
}

/// <summary>Fabrication categories.</summary>
internal static class FabCategory
{
    internal static class Discovery
    {
        /// <summary>Every category fabrication parts are produced in: the full fab net.</summary>
        public static readonly BuiltInCategory[] ProductionCategories =
        {
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationContainment,
            BuiltInCategory.OST_FabricationHangers,
        };
    }
}
