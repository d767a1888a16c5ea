/*
 * Buckets triangles into a uniform 3D grid by their bounding boxes, in a compact offset-plus-items
 * layout. Build first counts triangles per cell, then prefix-sums those counts into start offsets,
 * then writes triangle indices through per-cell cursors. Query walks the cells under a box and
 * uses a caller-owned stamp array to report each triangle once. The arrays are kept by reference
 * and the scratch buffers are reused, so calling Build again replaces the previous contents.
 */
namespace NorroRia.Bake;

/// <summary>
/// Uniform grid over a mesh's triangle bounding boxes. A box query scans only
/// the cells under the query box and returns each triangle once, even when it
/// straddles several cells, instead of testing every triangle of the mesh.
/// </summary>
public sealed class TriangleGrid
{
    private float _cell, _minX, _minY, _minZ;
    private int _nx, _ny, _nz, _cells;
    private int[] _start = Array.Empty<int>(), _items = Array.Empty<int>();
    private float[] _v = Array.Empty<float>();
    private uint[] _t = Array.Empty<uint>();

    public TriangleGrid() { }

    public TriangleGrid(float[] xyz, uint[] tris, float cellCm) => Build(xyz, tris, cellCm);

    public void Build(float[] xyz, uint[] tris, float cellCm)
    {
        // Cells reflect vertex positions at the time of Build, so changes to xyz afterwards are
        // not seen until Build runs again.
        _v = xyz; _t = tris; _cell = cellCm;
        float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
        // Bounds cover only the vertices that some triangle references.
        for (int k = 0; k < tris.Length; k++)
        {
            int i = (int)tris[k] * 3;
            minX = Math.Min(minX, xyz[i]); maxX = Math.Max(maxX, xyz[i]);
            minY = Math.Min(minY, xyz[i + 1]); maxY = Math.Max(maxY, xyz[i + 1]);
            minZ = Math.Min(minZ, xyz[i + 2]); maxZ = Math.Max(maxZ, xyz[i + 2]);
        }
        // An empty mesh collapses to zero bounds. Each axis then spans (int)(cell/cell)+2 = 3
        // cells.
        if (tris.Length == 0) { minX = minY = minZ = maxX = maxY = maxZ = 0; }
        _minX = minX - cellCm; _minY = minY - cellCm; _minZ = minZ - cellCm;
        // The grid is padded by one cell below, and the +2 keeps the max inside. For example, with
        // min 0, max 10 and cell 2: _minX is -2, _nx is 12/2+2 = 8, and 10 maps to cell 6.
        _nx = Math.Max(1, (int)((maxX - _minX) / cellCm) + 2);
        _ny = Math.Max(1, (int)((maxY - _minY) / cellCm) + 2);
        _nz = Math.Max(1, (int)((maxZ - _minZ) / cellCm) + 2);
        int tc = tris.Length / 3;
        _cells = _nx * _ny * _nz;
        // Each cell's count is stored one slot ahead, at c+1, so the prefix sum turns _start into
        // begin offsets with _start[_cells] as the total.
        if (_start.Length < _cells + 1) _start = new int[_cells + 1];
        else Array.Clear(_start, 0, _cells + 1);
        var start = _start;
        var rng = _range;
        // Each triangle's cell range is cached as six ints so the fill pass does not recompute it.
        if (rng.Length < tc * 6) _range = rng = new int[tc * 6];
        for (int t = 0; t < tc; t++)
        {
            Aabb(t, out var lo, out var hi);
            Range(lo, hi, out int x0, out int y0, out int z0, out int x1, out int y1, out int z1);
            rng[t * 6] = x0; rng[t * 6 + 1] = y0; rng[t * 6 + 2] = z0;
            rng[t * 6 + 3] = x1; rng[t * 6 + 4] = y1; rng[t * 6 + 5] = z1;
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                        start[(x * _ny + y) * _nz + z + 1]++;
        }
        // After this, cell c owns _items[start[c] .. start[c+1]).
        for (int c = 1; c <= _cells; c++) start[c] += start[c - 1];
        // _items only ever grows, so it may be longer than the number of entries in use.
        if (_items.Length < start[_cells]) _items = new int[start[_cells]];
        if (_fill.Length < _cells) _fill = new int[_cells];
        else Array.Clear(_fill, 0, _cells);
        var fill = _fill;
        for (int t = 0; t < tc; t++)
        {
            int x0 = rng[t * 6]; int y0 = rng[t * 6 + 1]; int z0 = rng[t * 6 + 2];
            int x1 = rng[t * 6 + 3]; int y1 = rng[t * 6 + 4]; int z1 = rng[t * 6 + 5];
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        int c = (x * _ny + y) * _nz + z;
                        // fill[c] is the next free slot within cell c's run.
                        _items[_start[c] + fill[c]++] = t;
                    }
        }
    }

    private void Aabb(int t, out (float X, float Y, float Z) lo, out (float X, float Y, float Z) hi)
    {
        int a = (int)_t[t * 3] * 3, b = (int)_t[t * 3 + 1] * 3, c = (int)_t[t * 3 + 2] * 3;
        lo = (Math.Min(_v[a], Math.Min(_v[b], _v[c])),
              Math.Min(_v[a + 1], Math.Min(_v[b + 1], _v[c + 1])),
              Math.Min(_v[a + 2], Math.Min(_v[b + 2], _v[c + 2])));
        hi = (Math.Max(_v[a], Math.Max(_v[b], _v[c])),
              Math.Max(_v[a + 1], Math.Max(_v[b + 1], _v[c + 1])),
              Math.Max(_v[a + 2], Math.Max(_v[b + 2], _v[c + 2])));
    }

    private void Range(
        (float X, float Y, float Z) lo,
        (float X, float Y, float Z) hi,
        out int x0,
        out int y0,
        out int z0,
        out int x1,
        out int y1,
        out int z1)
    {
        // Coordinates outside the grid are clamped to border cells, so every box maps to at least
        // one cell.
        x0 = Math.Clamp((int)((lo.X - _minX) / _cell), 0, _nx - 1);
        x1 = Math.Clamp((int)((hi.X - _minX) / _cell), 0, _nx - 1);
        y0 = Math.Clamp((int)((lo.Y - _minY) / _cell), 0, _ny - 1);
        y1 = Math.Clamp((int)((hi.Y - _minY) / _cell), 0, _ny - 1);
        z0 = Math.Clamp((int)((lo.Z - _minZ) / _cell), 0, _nz - 1);
        z1 = Math.Clamp((int)((hi.Z - _minZ) / _cell), 0, _nz - 1);
    }

    /// <summary>Candidate triangles whose cells intersect the query box, each
    /// once (stamp array of ints, advance the stamp per query).</summary>
    public void Query(
        float x0,
        float y0,
        float z0,
        float x1,
        float y1,
        float z1,
        List<int> result,
        int[] seen,
        int stamp)
    {
        // seen must hold at least TriangleCount entries, and each call needs a stamp not already
        // stored there, or earlier marks would hide triangles.
        result.Clear();
        Range((x0, y0, z0), (x1, y1, z1), out int i0, out int j0, out int k0, out int i1, out int j1, out int k1);
        if (i1 < 0 || j1 < 0 || k1 < 0 || i0 >= _nx || j0 >= _ny || k0 >= _nz) return;
        for (int x = i0; x <= i1; x++)
            for (int y = j0; y <= j1; y++)
                for (int z = k0; z <= k1; z++)
                {
                    int c = (x * _ny + y) * _nz + z;
                    for (int p = _start[c], e = _start[c + 1]; p < e; p++)
                    {
                        int t = _items[p];
                        if (seen[t] != stamp) { seen[t] = stamp; result.Add(t); }
                    }
                }
    }

    /// <summary>
    /// Counted from the index array given to the last Build.
    /// </summary>
    public int TriangleCount => _t.Length / 3;

    /// <summary>
    /// Scratch buffers for Build: per-triangle cell ranges and per-cell write cursors.
    /// </summary>
    private int[] _range = Array.Empty<int>(), _fill = Array.Empty<int>();
}
