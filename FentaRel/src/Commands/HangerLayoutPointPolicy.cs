namespace FentaRel.Commands
{
    /// <summary>
    /// Whether freshly placed fabrication hangers get the DirectShape snapshot. Converting a
    /// hanger changes its element identity, and layout points are placed against the fabrication
    /// hangers themselves, so with layout points on the hangers stay fabrication parts.
    /// </summary>
    internal static class HangerLayoutPointPolicy
    {
        internal static bool ConvertToLegacySnapshot(bool useDirectShapeAutoPlace, bool createLayoutPoints)
        {
            return useDirectShapeAutoPlace && !createLayoutPoints;
        }
    }
}
