// Stand-in for the Revit API: a straight pipe, created between two points with an end connector at each end.
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve
    {
        protected Pipe()
        {
        }

        protected internal override void ReadJson(Newtonsoft.Json.Linq.JObject source)
        {
            base.ReadJson(source);
            Mechanical.CurveElementCreation.LinkDiameter(this, BuiltInCategory.OST_PipeCurves);
        }

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId,
            XYZ startPoint, XYZ endPoint)
        {
            var pipe = Mechanical.CurveElementCreation.Create<Pipe>(document, BuiltInCategory.OST_PipeCurves, pipeTypeId,
                levelId, startPoint, endPoint, Domain.DomainPiping);
            pipe.AddParameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM.ToString(), StorageType.ElementId, systemTypeId);
            return pipe;
        }
    }
}
