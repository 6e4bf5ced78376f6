namespace FentaRel.Pcag
{
    /// <summary>
    /// Broad discipline binning for a PCAG BOM row, independent of the specific
    /// <see cref="Models.AssemblyCategory"/>. Lets a package scope itself to
    /// "all plumbing" without having to enumerate plumbing categories.
    /// </summary>
    public enum PcagDiscipline
    {
        /// <summary>
        /// Unknown is value 0, so it is what default(PcagDiscipline) yields, the value for rows
        /// with no discipline assigned.
        /// </summary>
        Unknown,
        Hvac,
        Pipe,
        Electrical,
        Plumbing,
        Fire,
        Mechanical
    }
}
