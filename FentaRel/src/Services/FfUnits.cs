namespace FentaRel.Services
{
    /// <summary>
    /// Unit conversions for lengths given in inches where Revit works in feet.
    /// </summary>
    internal static class FfUnits
    {
        internal static double InToFt(double inches) => inches / 12.0;
    }
}
