namespace FentaRel.Services
{
    /// <summary>
    /// Why a hanger could not go at a station tried along a run. The most frequent reason in a
    /// shortfall is reported; ties go to the lower value.
    /// </summary>
    internal enum AlternateWhy
    {
        Blocked,
        Beam,
        Zone,
        Rod,
        Wall,
        Structure,
        InsertNeedsDeck,
        Build,
        Budget
    }
}
