/*
 * Thirteen assembly categories; the default value is Pump, and Other is the last member.
 */
namespace FentaRel.Models
{
    public enum AssemblyCategory
    {
        Pump,
        Strainer,
        BallValve,
        ButterflyValve,
        CheckValve,
        FlexConnector,
        PressureGauge,
        TempGauge,
        Reducer,
        Elbow90,
        Tee,
        StraightPipe,
        Other
    }
}
