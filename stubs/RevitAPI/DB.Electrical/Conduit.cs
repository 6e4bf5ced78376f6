// Stand-in for the Revit API: a straight conduit, created between two points with an end connector at each end.
namespace Autodesk.Revit.DB.Electrical
{
    public class Conduit : MEPCurve
    {
        protected Conduit()
        {
        }

        // the conduit run this conduit belongs to (kept in the model file)
        public ElementId RunId => ModelJson.ReadId(Data["run"]);

        protected internal override void ReadJson(Newtonsoft.Json.Linq.JObject source)
        {
            base.ReadJson(source);
            Mechanical.CurveElementCreation.LinkDiameter(this, BuiltInCategory.OST_Conduit);
        }

        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId) =>
            Mechanical.CurveElementCreation.Create<Conduit>(document, BuiltInCategory.OST_Conduit, conduitTypeId, levelId,
                startPoint, endPoint, Domain.DomainCableTrayConduit);
    }
}
