// Stand-in for the Revit API: a straight duct, created between two points with an end connector at each end.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve
    {
        protected Duct()
        {
        }

        public DuctType DuctType => Document?.GetElement(GetTypeId()) as DuctType;

        public static Duct Create(Document document, ElementId mechanicalSystemTypeId, ElementId ductTypeId, ElementId levelId,
            XYZ startPoint, XYZ endPoint)
        {
            var duct = CurveElementCreation.Create<Duct>(document, BuiltInCategory.OST_DuctCurves, ductTypeId, levelId,
                startPoint, endPoint, Domain.DomainHvac);
            duct.AddParameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM.ToString(), StorageType.ElementId, mechanicalSystemTypeId);
            return duct;
        }
    }
}
