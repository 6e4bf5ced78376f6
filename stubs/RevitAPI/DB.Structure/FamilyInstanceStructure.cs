// Stand-in for the Revit API: the structural role and material class of a family instance (kept in the model file).
using System;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        public StructuralType StructuralType => Data["structuralType"] == null
            ? StructuralType.NonStructural
            : (StructuralType)Enum.Parse(typeof(StructuralType), (string)Data["structuralType"]);

        public StructuralMaterialType StructuralMaterialType => Data["structuralMaterialType"] == null
            ? StructuralMaterialType.Undefined
            : (StructuralMaterialType)Enum.Parse(typeof(StructuralMaterialType), (string)Data["structuralMaterialType"]);
    }
}
