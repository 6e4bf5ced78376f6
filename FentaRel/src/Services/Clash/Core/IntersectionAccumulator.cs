namespace FentaRel.Services.Clash.Core;

/// <summary>
/// Running tally of intersecting triangle pairs found by a BVH pair traversal:
/// pair count, coplanar count, the first pair, the extent of all intersection
/// segments and the mean of their midpoints.
/// </summary>
public sealed class IntersectionAccumulator
{
    private double _sx;
    private double _sy;
    private double _sz;

    public bool StopAtFirst;
    public int Count;
    public int CoplanarCount;

    public int FirstA = -1;
    public int FirstB = -1;
    public Aabb Extent = Aabb.Empty;

    public void Add(int triangleA, int triangleB, in Vec3 p1, in Vec3 p2, bool coplanar)
    {
        // Only the first pair added sets FirstA and FirstB. Later pairs leave them unchanged.
        if (Count == 0)
        {
            FirstA = triangleA;
            FirstB = triangleB;
        }
        Count++;
        if (coplanar) CoplanarCount++;

        // Midpoints are summed, not stored. Centre divides by Count, so segment midpoints (0,0,0)
        // and (2,0,0) give (1,0,0).
        Vec3 mid = Vec3.Mid(p1, p2);
        _sx += mid.X;
        _sy += mid.Y;
        _sz += mid.Z;
        // Both endpoints widen Extent. A coplanar pair adds its points like any other.
        Extent.Include(p1);
        Extent.Include(p2);
    }

    /// <summary>Mean of the intersection segment midpoints, or zero when empty.</summary>
    public Vec3 Centre => Count <= 0
        ? Vec3.Zero
        : new Vec3(_sx / Count, _sy / Count, _sz / Count);
}
