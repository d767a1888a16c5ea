/*
 * Holds a skinned mesh built from a JSON object whose verts, weights and torso arrays give rest
 * vertices, per-vertex bone weights and torso polygons, the polygons being cut into triangles once
 * at load. DeformInto moves only vertices that some triangle uses, and its output dictionary is
 * the V that Probe, SpanY and FrontY read, so they need a dictionary filled from the same mesh.
 * Probe, SpanY and FrontY test the deformed triangles, while RayHits and TriBone work on the rest
 * vertices and weights.
 */
using System.Text.Json;

namespace NorroRia.Motion.VideoFit;

/// <summary>
/// Skinned body mesh: rest vertices, per-vertex bone weights and torso triangles, with deformation,
/// distance, winding, ray and height queries.
/// </summary>
public sealed class VfBodyMesh
{
    private readonly double[][] _rest;
    private readonly (string bone, double w)[][] _weights;
    private readonly int[][] _tris;
    /// <summary>
    /// Sorted, distinct vertex indices that appear in some triangle; only these are deformed, so a
    /// dictionary filled by DeformInto holds every key the triangle queries look up.
    /// </summary>
    private readonly int[] _used;

    public VfBodyMesh(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        _rest = [.. r.GetProperty("verts").EnumerateArray().Select(VfRig.Vec)];
        _weights = [.. r.GetProperty("weights").EnumerateArray().Select(v =>
            v.EnumerateArray().Select(g => (g[0].GetString()!, g[1].GetDouble())).ToArray())];
        // torso faces: quads split into two triangles, other polygons fanned
        var tris = new List<int[]>();
        foreach (var q in r.GetProperty("torso").EnumerateArray())
        {
            var b = q.EnumerateArray().Select(x => x.GetInt32()).ToArray();
            // A quad becomes triangles 1-2-3 and 1-3-0, split along the 1-3 diagonal; other
            // polygons fan from their first vertex, all keeping the polygon's vertex order, and
            // ones with fewer than three indices add nothing.
            if (b.Length == 4) { tris.Add([b[1], b[2], b[3]]); tris.Add([b[1], b[3], b[0]]); }
            else for (int i = 1; i + 1 < b.Length; i++) tris.Add([b[0], b[i], b[i + 1]]);
        }
        _tris = [.. tris];
        _used = [.. _tris.SelectMany(t => t).Distinct().Order()];
    }

    public static VfBodyMesh Load(string path) => new(File.ReadAllText(path));

    internal double[][] Rest => _rest;
    internal (string bone, double w)[][] Weights => _weights;
    internal int[][] Tris => _tris;

    /// <summary>Deforms the used vertices by the skin matrices per bone: rest point plus the weighted mean of the bone displacements.</summary>
    public Dictionary<int, double[]> Deform(IReadOnlyDictionary<string, double[]> skin)
    {
        var outp = new Dictionary<int, double[]>(_used.Length);
        DeformInto(skin, outp);
        return outp;
    }

    /// <summary>Same as Deform, but writes into the given dictionary and reuses its arrays.</summary>
    public void DeformInto(IReadOnlyDictionary<string, double[]> skin, Dictionary<int, double[]> o)
    {
        var v = new double[3];
        foreach (int k in _used)
        {
            var q = _rest[k];
            double tx = 0, ty = 0, tz = 0, wsum = 0;
            foreach (var (bone, w) in _weights[k])
            {
                // Zero weights and bones absent from skin are skipped and left out of wsum, so the
                // remaining displacements are renormalized: with 0.6 on a present bone and 0.4 on
                // a missing one, the vertex takes the full displacement of the first.
                if (w == 0 || !skin.TryGetValue(bone, out var m)) continue;
                VfMath.MulPoint(m, q, v);
                tx += w * (v[0] - q[0]); ty += w * (v[1] - q[1]); tz += w * (v[2] - q[2]);
                wsum += w;
            }
            // Arrays already in o are overwritten in place; keys outside _used are left untouched.
            if (!o.TryGetValue(k, out var r)) o[k] = r = new double[3];
            // With no usable weight, 1e-4 or less in total, the vertex stays at its rest position.
            if (wsum > 1e-4) { r[0] = q[0] + tx / wsum; r[1] = q[1] + ty / wsum; r[2] = q[2] + tz / wsum; }
            else { r[0] = q[0]; r[1] = q[1]; r[2] = q[2]; }
        }
    }

    /// <summary>
    /// Closest distance from the point to the deformed mesh, winding number, counts of triangles above and below the point
    /// along the vertical, and the index of the closest triangle (-1 if none).
    /// </summary>
    public (double dist, double wind, int back, int oddSides, int best) Probe(
        Dictionary<int, double[]> V, double px, double py, double pz)
    {
        double best = double.PositiveInfinity, w2 = 0;
        int back = 0, front = 0, bt = -1;

        for (int ti = 0; ti < _tris.Length; ti++)
        {
            var t = _tris[ti];
            double[] a = V[t[0]], b = V[t[1]], c = V[t[2]];
            double d = PointTriDist(px, py, pz, a, b, c);
            // Keeps the first triangle on ties; with no triangles best stays infinite and bt stays
            // -1.
            if (d < best) { best = d; bt = ti; }

            double ax = a[0] - px, ay = a[1] - py, az = a[2] - pz;
            double bx = b[0] - px, by = b[1] - py, bz = b[2] - pz;
            double cx = c[0] - px, cy = c[1] - py, cz = c[2] - pz;
            double la = Math.Sqrt(ax * ax + ay * ay + az * az), lb = Math.Sqrt(bx * bx + by * by + bz * bz), lc = Math.Sqrt(cx * cx + cy * cy + cz * cz);
            // Signed solid angle of the triangle seen from the point, via tan(Ω/2) = det / den;
            // the sum over all triangles divided by 4π is near ±1 inside a closed surface and near
            // 0 outside, the sign set by triangle orientation.
            double det = ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx);
            double den = la * lb * lc + (ax * bx + ay * by + az * bz) * lc + (ax * cx + ay * cy + az * cz) * lb + (bx * cx + by * cy + bz * cz) * la;
            w2 += 2 * VfDetMath.Atan2(det, den);

            // Projects the triangle onto the x,z plane; cd is twice its signed area there, and
            // near-zero values, triangles seen edge-on from above, are skipped.
            double cd = (b[0] - a[0]) * (c[2] - a[2]) - (c[0] - a[0]) * (b[2] - a[2]); // vertical ray x,z only
            if (Math.Abs(cd) < 1e-18) continue;
            double u = ((px - a[0]) * (c[2] - a[2]) - (c[0] - a[0]) * (pz - a[2])) / cd;
            double v = ((b[0] - a[0]) * (pz - a[2]) - (px - a[0]) * (b[2] - a[2])) / cd;
            if (u < 0 || v < 0 || u + v > 1) continue;
            // u and v are barycentric weights in x,z that interpolate y at (px,pz); crossings
            // above py count as back, the rest go to the fourth returned value.
            if (a[1] + u * (b[1] - a[1]) + v * (c[1] - a[1]) > py) back++; else front++;
        }
        return (best, w2 / (4 * Math.PI), back, front, bt);
    }

    /// <summary>Ray-mesh intersection distances t (closest first) on the ray (o,d) against the rest mesh, for triangles whose owner bone passes keep().</summary>
    public List<double> RayHits(double[] o, double[] d, Func<string, bool> keep)
    {
        var hit = new List<double>();
        for (int ti = 0; ti < _tris.Length; ti++)
        {
            // Triangles are filtered by the bone TriBone computes, recomputed on every call; the
            // test runs on rest positions, not on a deformed pose.
            if (!keep(TriBone(ti))) continue;
            var t0 = _rest[_tris[ti][0]]; var t1 = _rest[_tris[ti][1]]; var t2 = _rest[_tris[ti][2]];
            double e1x = t1[0] - t0[0], e1y = t1[1] - t0[1], e1z = t1[2] - t0[2];
            double e2x = t2[0] - t0[0], e2y = t2[1] - t0[1], e2z = t2[2] - t0[2];
            double px = d[1] * e2z - d[2] * e2y, py = d[2] * e2x - d[0] * e2z, pz = d[0] * e2y - d[1] * e2x;
            double det = e1x * px + e1y * py + e1z * pz;
            // A near-zero determinant means the ray runs parallel to the triangle's plane.
            if (Math.Abs(det) < 1e-15) continue;
            double inv = 1 / det;
            double wx = o[0] - t0[0], wy = o[1] - t0[1], wz = o[2] - t0[2];
            double u = (wx * px + wy * py + wz * pz) * inv;
            if (u < 0 || u > 1) continue;
            double qx = wy * e1z - wz * e1y, qy = wz * e1x - wx * e1z, qz = wx * e1y - wy * e1x;
            double vv = (d[0] * qx + d[1] * qy + d[2] * qz) * inv;
            if (vv < 0 || u + vv > 1) continue;
            // tt is measured in multiples of d, so d need not be unit length; hits at or behind o
            // are dropped.
            double tt = (e2x * qx + e2y * qy + e2z * qz) * inv;
            if (tt > 0) hit.Add(tt);
        }
        hit.Sort();
        return hit;
    }

    /// <summary>Owner bone of a triangle: the bone with the largest weight summed over its three vertices.</summary>
    public string TriBone(int ti)
    {
        // Sums each bone's weight over the three vertices, e.g. 0.5+0.5+0 for one bone against
        // 0.5+0.5+1 for another picks the second with 2.
        var acc = new Dictionary<string, double>();
        foreach (var k in _tris[ti])
            foreach (var (bone, w) in _weights[k])
                acc[bone] = acc.GetValueOrDefault(bone) + w;
        return acc.MaxBy(kv => kv.Value).Key;
    }

    /// <summary>Distance from a point to the closest point on triangle (a,b,c).</summary>
    internal static double PointTriDist(double px, double py, double pz, double[] a, double[] b, double[] c)
    {
        // Classifies the point by the triangle's vertex, edge and face regions using dot products
        // with the edges, testing a, b, edge ab, c, edge ac, edge bc, then the interior, and takes
        // the closest point q of the first matching region.
        double abx = b[0] - a[0], aby = b[1] - a[1], abz = b[2] - a[2];
        double acx = c[0] - a[0], acy = c[1] - a[1], acz = c[2] - a[2];
        double apx = px - a[0], apy = py - a[1], apz = pz - a[2];
        double d1 = abx * apx + aby * apy + abz * apz, d2 = acx * apx + acy * apy + acz * apz;
        double qx, qy, qz;
        if (d1 <= 0 && d2 <= 0) { qx = a[0]; qy = a[1]; qz = a[2]; }
        else
        {
            double bpx = px - b[0], bpy = py - b[1], bpz = pz - b[2];
            double d3 = abx * bpx + aby * bpy + abz * bpz, d4 = acx * bpx + acy * bpy + acz * bpz;
            if (d3 >= 0 && d4 <= d3) { qx = b[0]; qy = b[1]; qz = b[2]; }
            else
            {
                // vc is the scaled barycentric weight of c; when it is not positive and the point
                // projects between a and b, q lies on edge ab at t = d1/(d1-d3).
                double vc = d1 * d4 - d3 * d2;
                if (vc <= 0 && d1 >= 0 && d3 <= 0) { double t = d1 / (d1 - d3); qx = a[0] + t * abx; qy = a[1] + t * aby; qz = a[2] + t * abz; }
                else
                {
                    double cpx = px - c[0], cpy = py - c[1], cpz = pz - c[2];
                    double d5 = abx * cpx + aby * cpy + abz * cpz, d6 = acx * cpx + acy * cpy + acz * cpz;
                    if (d6 >= 0 && d5 <= d6) { qx = c[0]; qy = c[1]; qz = c[2]; }
                    else
                    {
                        double vb = d5 * d2 - d1 * d6;
                        if (vb <= 0 && d2 >= 0 && d6 <= 0) { double t = d2 / (d2 - d6); qx = a[0] + t * acx; qy = a[1] + t * acy; qz = a[2] + t * acz; }
                        else
                        {
                            double va = d3 * d6 - d5 * d4;
                            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
                            {
                                double t = (d4 - d3) / (d4 - d3 + (d5 - d6));
                                qx = b[0] + t * (c[0] - b[0]); qy = b[1] + t * (c[1] - b[1]); qz = b[2] + t * (c[2] - b[2]);
                            }
                            else
                            {
                                // Inside the face: v and w are the weights of b and c, e.g.
                                // va=vb=vc=1 gives v=w=1/3, the centroid.
                                double den = 1 / (va + vb + vc), v = vb * den, w = vc * den;
                                qx = a[0] + abx * v + acx * w; qy = a[1] + aby * v + acy * w; qz = a[2] + abz * v + acz * w;
                            }
                        }
                    }
                }
            }
        }
        return Math.Sqrt((px - qx) * (px - qx) + (py - qy) * (py - qy) + (pz - qz) * (pz - qz));
    }

    /// <summary>Range of y (min,max) where the vertical line through (x,z) meets the deformed mesh, null if it does not touch.
    /// For each triangle, the barycentric coordinates u,v in the x,z plane interpolate y.</summary>
    public (double ymin, double ymax)? SpanY(Dictionary<int, double[]> V, double x, double z)
    {
        // Starts with an empty range; ymin above ymax after the loop means no triangle covered
        // (x,z), which returns null.
        double ymin = double.PositiveInfinity, ymax = double.NegativeInfinity;
        foreach (var t in _tris)
        {
            double[] a = V[t[0]], b = V[t[1]], c = V[t[2]];
            double den = (b[0] - a[0]) * (c[2] - a[2]) - (c[0] - a[0]) * (b[2] - a[2]);
            if (Math.Abs(den) < 1e-18) continue;
            double u = ((x - a[0]) * (c[2] - a[2]) - (c[0] - a[0]) * (z - a[2])) / den;
            double v = ((b[0] - a[0]) * (z - a[2]) - (x - a[0]) * (b[2] - a[2])) / den;
            if (u < 0 || v < 0 || u + v > 1) continue;
            // Heights from all covering triangles widen one range, so gaps between separate
            // crossings are not reported.
            double y = a[1] + u * (b[1] - a[1]) + v * (c[1] - a[1]);
            ymin = Math.Min(ymin, y); ymax = Math.Max(ymax, y);
        }
        return ymin <= ymax ? (ymin, ymax) : null;
    }

    /// <summary>Lowest height where the vertical line through (x,z) meets the deformed mesh at no less than y - 2;
    /// null if there is none.</summary>
    public double? FrontY(Dictionary<int, double[]> V, double x, double y, double z)
    {
        double limit = y - 2.0; // tolerance below y
        double? best = null;
        foreach (var t in _tris)
        {
            double[] a = V[t[0]], b = V[t[1]], c = V[t[2]];
            double den = (b[0] - a[0]) * (c[2] - a[2]) - (c[0] - a[0]) * (b[2] - a[2]);
            if (Math.Abs(den) < 1e-18) continue;
            double u = ((x - a[0]) * (c[2] - a[2]) - (c[0] - a[0]) * (z - a[2])) / den;
            double v = ((b[0] - a[0]) * (z - a[2]) - (x - a[0]) * (b[2] - a[2])) / den;
            if (u < 0 || v < 0 || u + v > 1) continue;
            double h = a[1] + u * (b[1] - a[1]) + v * (c[1] - a[1]);
            // Keeps the lowest height not below the limit, e.g. y 10 with crossings at 7, 9 and 12
            // has limit 8 and returns 9.
            if (h >= limit && (best is null || h < best)) best = h;
        }
        return best;
    }
}
