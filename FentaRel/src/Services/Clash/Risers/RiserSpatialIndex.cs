/*
 * Buckets values by the 20-unit grid cells their XY bounds overlap, so Query gathers only values
 * from cells the search box touches. A box that fails Range, or whose cells would push total
 * entries past 250000, goes to the list that every query returns. A HashSet removes duplicates
 * across cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FentaRel.Services.Clash.Risers;

internal sealed class RiserSpatialIndex<T>
{
    const double Cell = 20.0; // wide boxes stay in one scan list.
    readonly Dictionary<string, List<T>> _cells = new();
    readonly List<T> _wide = new();
    int _entries;

    public void Add(RiserBounds box, T value)
    {
        // The cell count is multiplied as long so the product cannot overflow int before the
        // comparison.
        if (!Range(box, out int x0, out int x1, out int y0, out int y1) ||
            _entries + (long)(x1 - x0 + 1) * (y1 - y0 + 1) > 250000L)
        { _wide.Add(value); return; }

        for (int x = x0; x <= x1; x++)
        for (int y = y0; y <= y1; y++)
        {
            // Cell (-1, 3) gets the key "-1:3".
            var key = x + ":" + y;
            if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<T>();
            list.Add(value);
            _entries++;
        }
    }

    public List<T> Query(RiserBounds box)
    {
        var result = new HashSet<T>(_wide);
        if (!Range(box, out int x0, out int x1, out int y0, out int y1))
        {
            // A query box that is null, non-finite, inverted or over 256 cells returns every
            // stored value.
            foreach (var list in _cells.Values) foreach (var value in list) result.Add(value);
            return result.ToList();
        }
        for (int x = x0; x <= x1; x++)
        for (int y = y0; y <= y1; y++)
            if (_cells.TryGetValue(x + ":" + y, out var list))
                foreach (var value in list) result.Add(value);
        return result.ToList();
    }

    static bool Range(RiserBounds box, out int x0, out int x1, out int y0, out int y1)
    {
        x0 = x1 = y0 = y1 = 0;
        if (box == null || !box.Min.Finite || !box.Max.Finite ||
            box.Min.X > box.Max.X || box.Min.Y > box.Max.Y) return false;
        double ax = Math.Floor(box.Min.X / Cell), bx = Math.Floor(box.Max.X / Cell);
        double ay = Math.Floor(box.Min.Y / Cell), by = Math.Floor(box.Max.Y / Cell);
        // Example: (0,0) to (39,59) floors to x 0..1, y 0..2, six cells; the limits keep the int
        // casts in range.
        if (ax < int.MinValue + 1 || bx > int.MaxValue - 1 || ay < int.MinValue + 1 || by > int.MaxValue - 1 ||
            (bx - ax + 1.0) * (by - ay + 1.0) > 256.0) return false;
        x0 = (int)ax; x1 = (int)bx; y0 = (int)ay; y1 = (int)by;
        return true;
    }
}
