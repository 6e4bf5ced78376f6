/*
 * Indexes items by axis-aligned boxes in a sparse uniform 3D grid, so nearby candidates can be
 * found without checking every pair. Insert gives each item an id equal to its insertion order and
 * adds that id to every cell its box touches. Query walks the cells under a box, which may be
 * expanded, and collects each id once. Results are candidates only: sharing a cell does not mean
 * the boxes overlap, so callers must test BoundsOf themselves.
 */
using System;
using System.Collections.Generic;

namespace FentaRel.Services.Clash.Core;

public sealed class UniformGridIndex<T>
{
    public const double DefaultCellFt = 16.0;
    /// <summary>
    /// Cap on the number of cells one item may cover; Insert throws above it, and Fits lets callers
    /// check first.
    /// </summary>
    public const long MaxCellsPerItem = 4_000_000;
    /// <summary>
    /// Cell indices are clamped to plus or minus this value, so they stay within the 21-bit field
    /// each axis gets in PackKey.
    /// </summary>
    private const int CellLimit = 2097151 / 2;
    private readonly Dictionary<long, List<int>> _cells = new();
    private readonly List<T> _items = new();
    private readonly List<Aabb> _bounds = new();

    public UniformGridIndex(double cellSizeFt = DefaultCellFt)
    {
        // Written as !(x > 0) so that NaN fails along with zero and negative sizes.
        if (!(cellSizeFt > 0d) || double.IsInfinity(cellSizeFt))
            throw new ArgumentOutOfRangeException(nameof(cellSizeFt), "cell size must be a positive finite length");
        CellSize = cellSizeFt;
    }

    public double CellSize { get; }
    public int Count => _items.Count;
    public int CellCount => _cells.Count;
    /// <summary>
    /// Largest number of ids held by any one cell so far; it only ever grows, because nothing
    /// removes ids.
    /// </summary>
    public int MaxItemsPerCell { get; private set; }
    public T this[int index] => _items[index];
    public Aabb BoundsOf(int index) => _bounds[index];
    public long CellSpan(in Aabb bounds) => CellSpan(in bounds, CellSize);

    public static long CellSpan(in Aabb bounds, double cellSize)
    {
        if (bounds.IsEmpty || !(cellSize > 0d)) return 0L;
        int minX = Cell(bounds.MinX, cellSize), maxX = Cell(bounds.MaxX, cellSize);
        int minY = Cell(bounds.MinY, cellSize), maxY = Cell(bounds.MaxY, cellSize);
        int minZ = Cell(bounds.MinZ, cellSize), maxZ = Cell(bounds.MaxZ, cellSize);
        // Counts in long because the product of three axis counts can overflow int; a box from x 0
        // to 20 with 16 ft cells covers cells 0 and 1, a count of 2 on that axis.
        return (long)(maxX - minX + 1) * (maxY - minY + 1) * (maxZ - minZ + 1);
    }

    public static bool Fits(in Aabb bounds, double cellSize)
    {
        var span = CellSpan(in bounds, cellSize);
        return span > 0 && span <= MaxCellsPerItem;
    }

    public int Insert(T item, in Aabb bounds)
    {
        if (bounds.IsEmpty)
            throw new ArgumentException("cannot index an empty box", nameof(bounds));
        int minX = Cell(bounds.MinX), maxX = Cell(bounds.MaxX);
        int minY = Cell(bounds.MinY), maxY = Cell(bounds.MaxY);
        int minZ = Cell(bounds.MinZ), maxZ = Cell(bounds.MaxZ);
        long span = (long)(maxX - minX + 1) * (maxY - minY + 1) * (maxZ - minZ + 1);
        // The span check runs before any state changes, so a rejected item leaves the index
        // untouched and does not use up an id.
        if (span > MaxCellsPerItem)
            throw new InvalidOperationException($"item spans {span} grid cells (limit {MaxCellsPerItem}); bounds {bounds}");
        int id = _items.Count;
        _items.Add(item);
        _bounds.Add(bounds);
        for (int ix = minX; ix <= maxX; ix++)
        for (int iy = minY; iy <= maxY; iy++)
        for (int iz = minZ; iz <= maxZ; iz++)
        {
            var key = PackKey(ix, iy, iz);
            if (!_cells.TryGetValue(key, out var list))
            {
                list = new List<int>(4);
                _cells[key] = list;
            }
            // Each id is added once per cell, and every cell's list keeps its ids in insertion
            // order.
            list.Add(id);
            if (list.Count > MaxItemsPerCell) MaxItemsPerCell = list.Count;
        }
        return id;
    }

    public void Query(in Aabb box, double expand, List<int> results, HashSet<int> seen)
    {
        if (results == null) throw new ArgumentNullException(nameof(results));
        if (seen == null) throw new ArgumentNullException(nameof(seen));
        if (box.IsEmpty) return;
        // Only a positive expand grows the box; zero or a negative value uses the box as given.
        var q = expand > 0d ? box.Expanded(expand) : box;
        int minX = Cell(q.MinX), maxX = Cell(q.MaxX);
        int minY = Cell(q.MinY), maxY = Cell(q.MaxY);
        int minZ = Cell(q.MinZ), maxZ = Cell(q.MaxZ);
        for (int ix = minX; ix <= maxX; ix++)
        for (int iy = minY; iy <= maxY; iy++)
        for (int iz = minZ; iz <= maxZ; iz++)
        {
            if (!_cells.TryGetValue(PackKey(ix, iy, iz), out var list)) continue;
            for (int i = 0; i < list.Count; i++)
            {
                var id = list[i];
                // seen filters out ids already reported, both from other cells and from earlier
                // calls when the caller reuses the set across queries.
                if (seen.Add(id)) results.Add(id);
            }
        }
    }

    public List<int> Query(in Aabb box, double expand = 0d)
    {
        var results = new List<int>();
        Query(box, expand, results, new HashSet<int>());
        return results;
    }

    private int Cell(double v) => Cell(v, CellSize);

    private static int Cell(double v, double cellSize)
    {
        // Uses floor rather than truncation, so -0.5 with 16 ft cells lands in cell -1, not cell
        // 0; coordinates beyond the limit collapse into the edge cell.
        double q = Math.Floor(v / cellSize);
        if (q < -CellLimit) return -CellLimit;
        if (q > CellLimit) return CellLimit;
        return (int)q;
    }

    /// <summary>
    /// Masks each index to its low 21 bits, keeping the two's-complement bits of negative indices,
    /// and places x, y and z in separate bit ranges of one long key.
    /// </summary>
    public static long PackKey(int x, int y, int z) =>
        ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);
}
