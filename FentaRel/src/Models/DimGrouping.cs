namespace FentaRel.Models
{
    /// <summary>
    /// What a dimension-detail group covers. Runs = one set per path; Parts =
    /// one set for each component in the run.
    /// </summary>
    public enum DimGrouping
    {
        /// <summary>
        /// Runs is value 0, so it is what default(DimGrouping) yields.
        /// </summary>
        Runs,
        Parts
    }
}
