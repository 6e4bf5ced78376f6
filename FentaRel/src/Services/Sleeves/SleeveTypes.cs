/*
 * Sleeve kinds and damper shapes, plus a damper-opening record with sizes in feet, roundness and a
 * reason.
 */
namespace FentaRel.Services.Sleeves
{
    public enum DamperDuctShape { Rectangular, Round }

    public struct DamperOpening
    {
        public double WidthFt;
        public double HeightFt;
        public double CentreDzFt;
        public bool IsRound;
        public string Reason;
    }

    internal enum SleeveTypeKind { Wall, Floor, Damper, Footing }
}
