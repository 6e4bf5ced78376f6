using Autodesk.Revit.DB;

namespace FentaRel.Services
{
    public partial class CoordinationService
    {
        /// <summary>The level an MEP curve is drawn on: its reference level, else its own level.</summary>
        private static ElementId GetMEPCurveLevelId(MEPCurve mep)
        {
            try
            {
                var level = mep?.ReferenceLevel;
                if (level != null) return level.Id;
                return mep?.LevelId ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }
    }
}
