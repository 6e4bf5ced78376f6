namespace FentaRel.Models
{
    /// <summary>
    /// Which face of a wall a detected dimension chains to.
    /// </summary>
    public enum DimWallReference
    {
        /// <summary>
        /// Centerline is value 0, so it is what default(DimWallReference) yields.
        /// </summary>
        Centerline,
        NearestFace,
        CoreCenterline,
        NearestCoreFace
    }
}
