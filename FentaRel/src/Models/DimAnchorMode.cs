namespace FentaRel.Models
{
    /// <summary>Where an end-to-end dimension's outer nodes come from.</summary>
    public enum DimAnchorMode
    {
        /// <summary>
        /// Centerline is value 0, so it is what default(DimAnchorMode) yields.
        /// </summary>
        Centerline,
        Connectors
    }
}
