/*
 * Builds small binary glTF files in memory and answers geometric queries against a triangle mesh
 * held as a vertex array plus an index buffer. GlbWriter packs vertex attributes and indices into
 * one binary chunk, then writes JSON that describes byte ranges into that chunk. ColumnGrid and
 * TriGrid both take a list of index-buffer offsets, where each offset t names the triangle idx[t],
 * idx[t+1], idx[t+2]. They keep references to the caller's arrays, so those arrays must not change
 * while a grid is in use.
 */
using System.Text.Json;
using Vector3 = System.Numerics.Vector3;

using NorroRia.Services;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Minimal binary glTF writer: POSITION / NORMAL / TEXCOORD_0 + triangle indices,
    /// embedded buffer, no JSON dependency.
    /// Also emits the min/max that glTF requires for POSITION accessors.
    /// </summary>
    private static class GlbWriter
    {
        /// <summary>
        /// The arrays are flat: pos and nor hold three floats per vertex, and uv holds two. Every
        /// accessor count is taken from pos, so nor must have exactly pos.Length floats and uv two
        /// thirds of that.
        /// </summary>
        public static byte[] Write(float[] pos, float[] nor, float[] uv, uint[] idx)
        {
            int nv = pos.Length / 3;
            using var bin = new System.IO.MemoryStream();
            void AddF(float[] a)
            {
                foreach (var f in a) bin.Write(BitConverter.GetBytes(f));
            }
            // Each end offset is both the byte length of the views so far and the start of the
            // next one. With 4 vertices, positions take 48 bytes, normals end at 96, UVs end at
            // 128, and indices start at byte 128.
            AddF(pos); int posEnd = (int)bin.Length;
            AddF(nor); int norEnd = (int)bin.Length;
            AddF(uv); int uvEnd = (int)bin.Length;
            foreach (var i in idx) bin.Write(BitConverter.GetBytes(i));
            while (bin.Length % 4 != 0) bin.WriteByte(0);

            // Per-axis bounds start at the opposite extremes, so the first vertex sets both of
            // them.
            var mn = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
            var mx = new[] { float.MinValue, float.MinValue, float.MinValue };
            for (int v = 0; v < nv; v++)
                for (int k = 0; k < 3; k++)
                {
                    mn[k] = MathF.Min(mn[k], pos[v * 3 + k]);
                    mx[k] = MathF.Max(mx[k], pos[v * 3 + k]);
                }

            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // The "R" format with the invariant culture always writes a dot as the decimal
            // separator and round-trips the exact float. A comma-decimal locale would otherwise
            // produce broken JSON arrays.
            string Arr(float[] a) => string.Join(",", a.Select(x => x.ToString("R", inv)));
            string json =
                "{\"asset\":{\"version\":\"2.0\",\"generator\":\"PocketActor outdoor probe\"}," +
                "\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0,\"name\":\"probe_tree\"}]," +
                "\"materials\":[{\"name\":\"probe_tree\",\"pbrMetallicRoughness\":" +
                "{\"baseColorFactor\":[1,1,1,1]}}],\"meshes\":[{\"primitives\":[{" +
                "\"attributes\":{\"POSITION\":0,\"NORMAL\":1,\"TEXCOORD_0\":2},\"indices\":3," +
                "\"material\":0}]}]," +
                $"\"buffers\":[{{\"byteLength\":{bin.Length}}}]," +
                $"\"bufferViews\":[{{\"buffer\":0,\"byteOffset\":0,\"byteLength\":{posEnd},\"target\":34962}}," +
                $"{{\"buffer\":0,\"byteOffset\":{posEnd},\"byteLength\":{norEnd - posEnd},\"target\":34962}}," +
                $"{{\"buffer\":0,\"byteOffset\":{norEnd},\"byteLength\":{uvEnd - norEnd},\"target\":34962}}," +
                $"{{\"buffer\":0,\"byteOffset\":{uvEnd},\"byteLength\":{idx.Length * 4},\"target\":34963}}]," +
                $"\"accessors\":[{{\"bufferView\":0,\"componentType\":5126,\"count\":{nv},\"type\":\"VEC3\"," +
                $"\"min\":[{Arr(mn)}],\"max\":[{Arr(mx)}]}}," +
                $"{{\"bufferView\":1,\"componentType\":5126,\"count\":{nv},\"type\":\"VEC3\"}}," +
                $"{{\"bufferView\":2,\"componentType\":5126,\"count\":{nv},\"type\":\"VEC2\"}}," +
                $"{{\"bufferView\":3,\"componentType\":5125,\"count\":{idx.Length},\"type\":\"SCALAR\"}}]}}";
            // The JSON chunk is padded with spaces rather than zeros, so the padded text still
            // parses as JSON and the chunk length stays a multiple of 4.
            var jsonBytes = System.Text.Encoding.UTF8.GetBytes(json).ToList();
            while (jsonBytes.Count % 4 != 0) jsonBytes.Add(0x20);
            var binBytes = bin.ToArray();

            using var o = new System.IO.MemoryStream();
            void W(uint x) => o.Write(BitConverter.GetBytes(x));
            // The total length covers the 12-byte file header, an 8-byte header for each of the
            // two chunks, and both payloads. A 400-byte JSON chunk and a 1000-byte binary chunk
            // give 12 + 8 + 400 + 8 + 1000 = 1428.
            W(0x46546C67); W(2); W((uint)(12 + 8 + jsonBytes.Count + 8 + binBytes.Length));
            W((uint)jsonBytes.Count); W(0x4E4F534A);
            o.Write(jsonBytes.ToArray());
            W((uint)binBytes.Length); W(0x004E4942);
            o.Write(binBytes);
            return o.ToArray();
        }
    }

    /// <summary>
    /// Per body-part path counter result: the segments, the worst values and bounding boxes
    /// per (index, part), the frame-by-frame rows and the disagreement counts.
    /// </summary>
    private sealed record PathCount(
        List<ScenePlayer.Segment> Segments,
        Dictionary<(int, string), (double, double, int)> Worst,
        Dictionary<(int, string), (Vector3, Vector3)> Box,
        List<string> FrameRows,
        int Disagree, int Frames, int Counted);

    /// <summary>
    /// Triangles bucketed into XY columns; counts the signed crossings of a vertical ray
    /// from a point in the given direction.
    /// </summary>
    private sealed class ColumnGrid
    {
        private readonly Vector3[] _v;
        private readonly uint[] _idx;
        private readonly float _cell;
        /// <summary>
        /// Maps each floored XY column to the triangle offsets whose XY bounding box touches it. A
        /// triangle is listed in every column it touches, but a query reads only one column, so no
        /// triangle is counted twice.
        /// </summary>
        private readonly Dictionary<(int, int), List<int>> _cols = new();

        public ColumnGrid(Vector3[] v, uint[] idx, int[] tris, float cell)
        {
            _v = v;
            _idx = idx;
            _cell = cell;
            foreach (var t in tris)
            {
                var a = v[idx[t]];
                var b = v[idx[t + 1]];
                var c = v[idx[t + 2]];
                int x0 = C(MathF.Min(a.X, MathF.Min(b.X, c.X)));
                int x1 = C(MathF.Max(a.X, MathF.Max(b.X, c.X)));
                int y0 = C(MathF.Min(a.Y, MathF.Min(b.Y, c.Y)));
                int y1 = C(MathF.Max(a.Y, MathF.Max(b.Y, c.Y)));
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        if (!_cols.TryGetValue((x, y), out var list))
                            _cols[(x, y)] = list = new List<int>();
                        list.Add(t);
                    }
            }
        }

        /// <summary>
        /// Floors instead of truncating, so with a cell of 0.5 the value -0.1 lands in column -1,
        /// not column 0.
        /// </summary>
        private int C(float f) => (int)MathF.Floor(f / _cell);

        /// <summary>
        /// Returns the winding-signed number of triangles that a vertical ray from the point hits.
        /// dir = +1 looks toward larger Z, and -1 looks toward smaller Z. Returns 0 when the
        /// point's column holds no triangles.
        /// </summary>
        public int Crossings(double px, double py, double pz, int dir)
        {
            if (!_cols.TryGetValue((C((float)px), C((float)py)), out var list))
                return 0;
            int sum = 0;
            foreach (var t in list)
            {
                var a = _v[_idx[t]];
                var b = _v[_idx[t + 1]];
                var c = _v[_idx[t + 2]];
                double ax = a.X - px, ay = a.Y - py;
                double bx = b.X - px, by = b.Y - py;
                double cx = c.X - px, cy = c.Y - py;
                // These are 2D edge functions, or twice the signed sub-areas opposite each vertex.
                // Strict comparisons mean a point exactly on an edge or vertex counts as outside.
                // Triangles seen edge-on in XY give all zeros and are skipped before the division.
                double wa = bx * cy - by * cx;
                double wb = cx * ay - cy * ax;
                double wc = ax * by - ay * bx;
                bool inside = (wa > 0 && wb > 0 && wc > 0) || (wa < 0 && wb < 0 && wc < 0);
                if (!inside) continue;
                // Example: a=(0,0,5), b=(1,0,5), c=(0,1,5) and p=(0.25,0.25,0) give wa=0.5,
                // wb=0.25, wc=0.25, area=1 and z=5. With dir=+1 the hit lies ahead of the point,
                // and the counter-clockwise XY winding adds +1.
                double area = wa + wb + wc;
                double z = (wa * a.Z + wb * b.Z + wc * c.Z) / area;
                // Hits at the point's own height or behind it along dir are ignored.
                if ((z - pz) * dir <= 0) continue;
                sum += Math.Sign(area) * dir;
            }
            return sum;
        }
    }

    /// <summary>
    /// Nearest distance from a point to the triangle set, by a uniform grid.
    /// </summary>
    private sealed class TriGrid
    {
        private readonly Vector3[] _v;
        private readonly uint[] _idx;
        private readonly float _cell;
        private readonly Dictionary<(int, int, int), List<int>> _cells = new();
        /// <summary>
        /// The bounds start inverted, so with no triangles InBounds is false for every point.
        /// </summary>
        private Vector3 _min = new Vector3(float.MaxValue);
        private Vector3 _max = new Vector3(float.MinValue);

        public TriGrid(Vector3[] v, uint[] idx, int[] tris, float cell)
        {
            _v = v;
            _idx = idx;
            _cell = cell;
            foreach (var t in tris)
            {
                var a = v[idx[t]];
                var b = v[idx[t + 1]];
                var c = v[idx[t + 2]];
                var lo = Vector3.Min(a, Vector3.Min(b, c));
                var hi = Vector3.Max(a, Vector3.Max(b, c));
                _min = Vector3.Min(_min, lo);
                _max = Vector3.Max(_max, hi);
                for (int x = Cell(lo.X); x <= Cell(hi.X); x++)
                    for (int y = Cell(lo.Y); y <= Cell(hi.Y); y++)
                        for (int z = Cell(lo.Z); z <= Cell(hi.Z); z++)
                        {
                            if (!_cells.TryGetValue((x, y, z), out var list))
                                _cells[(x, y, z)] = list = new List<int>();
                            list.Add(t);
                        }
            }
        }

        private int Cell(float f) => (int)MathF.Floor(f / _cell);

        public bool InBounds(Vector3 p) =>
            p.X >= _min.X && p.Y >= _min.Y && p.Z >= _min.Z &&
            p.X <= _max.X && p.Y <= _max.Y && p.Z <= _max.Z;

        /// <summary>
        /// Scans every cell touching the cube of half-size r around p. Any triangle within distance
        /// r has a bounding box overlapping that cube, so results up to r are exact. Larger results
        /// come only from triangles sharing the scanned cells and are just upper bounds. Returns
        /// positive infinity when those cells are empty.
        /// </summary>
        public double Nearest(Vector3 p, float r)
        {
            double best = double.PositiveInfinity;
            for (int x = Cell(p.X - r); x <= Cell(p.X + r); x++)
                for (int y = Cell(p.Y - r); y <= Cell(p.Y + r); y++)
                    for (int z = Cell(p.Z - r); z <= Cell(p.Z + r); z++)
                    {
                        if (!_cells.TryGetValue((x, y, z), out var list)) continue;
                        foreach (var t in list)
                            best = Math.Min(best, PointTri(p, _v[_idx[t]], _v[_idx[t + 1]], _v[_idx[t + 2]]));
                    }
            return best;
        }

        /// <summary>
        /// Finds the closest point of the triangle by testing, in order, the regions of vertex A,
        /// vertex B, edge AB, vertex C, edge AC, edge BC and finally the interior. Dot products of
        /// the edges with the point offsets pick the region. Returns the Euclidean distance to that
        /// point.
        /// </summary>
        private static double PointTri(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            double abx = b.X - a.X, aby = b.Y - a.Y, abz = b.Z - a.Z;
            double acx = c.X - a.X, acy = c.Y - a.Y, acz = c.Z - a.Z;
            double apx = p.X - a.X, apy = p.Y - a.Y, apz = p.Z - a.Z;
            double d1 = abx * apx + aby * apy + abz * apz;
            double d2 = acx * apx + acy * apy + acz * apz;
            double qx, qy, qz;
            if (d1 <= 0 && d2 <= 0)
            {
                qx = a.X; qy = a.Y; qz = a.Z;
            }
            else
            {
                double bpx = p.X - b.X, bpy = p.Y - b.Y, bpz = p.Z - b.Z;
                double d3 = abx * bpx + aby * bpy + abz * bpz;
                double d4 = acx * bpx + acy * bpy + acz * bpz;
                double cpx = p.X - c.X, cpy = p.Y - c.Y, cpz = p.Z - c.Z;
                double d5 = abx * cpx + aby * cpy + abz * cpz;
                double d6 = acx * cpx + acy * cpy + acz * cpz;
                double vc = d1 * d4 - d3 * d2;
                double vb = d5 * d2 - d1 * d6;
                double va = d3 * d6 - d5 * d4;
                // Example: a=(0,0,0), b=(1,0,0), c=(0,1,0) and p=(2,0,0) give d1=2, d2=0, d3=1 and
                // d4=0. The point is beyond B along both edges, so B is closest and the distance
                // is 1.
                if (d3 >= 0 && d4 <= d3)
                {
                    qx = b.X; qy = b.Y; qz = b.Z;
                }
                else if (vc <= 0 && d1 >= 0 && d3 <= 0)
                {
                    double s = d1 / (d1 - d3);
                    qx = a.X + abx * s; qy = a.Y + aby * s; qz = a.Z + abz * s;
                }
                else if (d6 >= 0 && d5 <= d6)
                {
                    qx = c.X; qy = c.Y; qz = c.Z;
                }
                else if (vb <= 0 && d2 >= 0 && d6 <= 0)
                {
                    double s = d2 / (d2 - d6);
                    qx = a.X + acx * s; qy = a.Y + acy * s; qz = a.Z + acz * s;
                }
                else if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
                {
                    // Parameter along B to C, from the components of p's offset along each end's
                    // outward edge direction.
                    double s = (d4 - d3) / (d4 - d3 + (d5 - d6));
                    qx = b.X + (c.X - b.X) * s; qy = b.Y + (c.Y - b.Y) * s; qz = b.Z + (c.Z - b.Z) * s;
                }
                else
                {
                    // The interior case uses barycentric weights. For the same triangle and
                    // p=(0.25,0.25,1), va=0.5, vb=0.25 and vc=0.25. That gives v=w=0.25,
                    // q=(0.25,0.25,0) and distance 1.
                    double denom = 1d / (va + vb + vc);
                    double v = vb * denom;
                    double w = vc * denom;
                    qx = a.X + abx * v + acx * w;
                    qy = a.Y + aby * v + acy * w;
                    qz = a.Z + abz * v + acz * w;
                }
            }
            double dx = p.X - qx, dy = p.Y - qy, dz = p.Z - qz;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
