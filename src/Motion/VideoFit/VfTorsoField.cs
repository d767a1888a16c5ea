/*
 * The constructor builds a grid over a fixed height band of the rest mesh in three passes: an
 * unsigned per-triangle distance stamp, a sign flip by ray parity, and per-cell top-4 bone weights
 * blended from nearby vertices. The three flat arrays `_sd`, `_cb` and `_cw` share the same cell
 * index from `Idx`, with four slots per cell in the bone arrays. `SdPosed` and `SdPosedFwd` both
 * refine a rest-space estimate of a posed point for two passes using the weights of the cell it
 * lands in, then hand the result to `Sd` for trilinear lookup. `Fingerprint` hashes all three
 * arrays, so any change to grid layout, weight order or bone order changes it.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace NorroRia.Motion.VideoFit;

/// <summary>
/// Filled torso/head scalar-field model built from the rest body mesh.
///
/// <see cref="Sd"/> is "distance to the surface; negative = inside", from a {x,y,z} -> SDF grid
/// (cell 1.5 cm). <see cref="SdPosed"/> answers "is this posed point inside?" for the current
/// pose by INVERSE LINEAR BLEND SKINNING — the point is mapped back through the blended inverse
/// bone matrices of the grid cell it falls into (k=4 soft-skinned per cell), then looked up.
/// </summary>
public sealed class VfTorsoField
{
    /// <summary>
    /// Grid spacing in the same units as mesh positions. Every world-to-cell conversion divides by
    /// this.
    /// </summary>
    public const double Cell = 0.015;
    /// <summary>
    /// Padding added to the grid's x/y extent and to each triangle's stamping box. It is also the
    /// fill value, so no cell in `_sd` ever holds a magnitude above it.
    /// </summary>
    public const double Band = 0.08;
    /// <summary>
    /// Z0 and Z1 bound the gridded z-range. With Cell 0.015 this gives _nz = ceil(0.70 / 0.015) + 1
    /// = 48 layers.
    /// </summary>
    public const double Z0 = 0.78;
    public const double Z1 = 1.48;

    private readonly double _x0, _y0, _z0;
    private readonly int _nx, _ny, _nz;
    private readonly float[] _sd;          // distance to surface; negative = inside
    private readonly byte[] _cb;            // colour k-vec bone ids (x4)
    /// <summary>
    /// Four blend weights per cell, parallel to `_cb`. They are normalised so the four sum to 1.
    /// </summary>
    private readonly float[] _cw;

    public VfTorsoField(VfBodyMesh body)
    {
        var v = body.Rest;
        var tris = body.Tris;
        // Every vertex index used by any triangle, taken once each. Vertices not referenced by a
        // triangle are ignored throughout.
        var all = tris.SelectMany(t => t).Distinct().ToArray();
        // Only vertices in this z-window set the grid's x/y extent. The window reaches one Band
        // below Z0 and up to 1.56.
        var sel = all.Where(i => v[i][2] >= Z0 - Band && v[i][2] <= 1.56).ToArray();
        _x0 = sel.Min(i => v[i][0]) - Band;
        _y0 = sel.Min(i => v[i][1]) - Band;
        _z0 = Z0;
        _nx = (int)Math.Ceiling((sel.Max(i => v[i][0]) + Band - _x0) / Cell) + 1;
        _ny = (int)Math.Ceiling((sel.Max(i => v[i][1]) + Band - _y0) / Cell) + 1;
        _nz = (int)Math.Ceiling((Z1 - Z0) / Cell) + 1;
        _sd = new float[_nx * _ny * _nz];
        // Cells not reached by any triangle's padded box keep Band as their distance and are
        // treated as outside.
        Array.Fill(_sd, (float)Band);

        // unsigned: per-triangle local min-box stamp
        foreach (var tri in tris)
        {
            var p0 = v[tri[0]]; var p1 = v[tri[1]]; var p2 = v[tri[2]];
            // The triangle's z-range is padded by Band, so triangles just outside Z0..Z1 can still
            // lower nearby cells.
            double tminZ = Math.Min(p0[2], Math.Min(p1[2], p2[2])) - Band;
            double tmaxZ = Math.Max(p0[2], Math.Max(p1[2], p2[2])) + Band;
            if (tmaxZ < Z0 || tminZ > Z1) continue;
            // Cell ranges use floor on the low side and ceiling on the high side, clamped to the
            // grid. Together they cover the padded box completely.
            int i0 = Math.Max(0, (int)Math.Floor((Math.Min(p0[0], Math.Min(p1[0], p2[0])) - Band - _x0) / Cell));
            int i1 = Math.Min(_nx - 1, (int)Math.Ceiling((Math.Max(p0[0], Math.Max(p1[0], p2[0])) + Band - _x0) / Cell));
            int j0 = Math.Max(0, (int)Math.Floor((Math.Min(p0[1], Math.Min(p1[1], p2[1])) - Band - _y0) / Cell));
            int j1 = Math.Min(_ny - 1, (int)Math.Ceiling((Math.Max(p0[1], Math.Max(p1[1], p2[1])) + Band - _y0) / Cell));
            int k0 = Math.Max(0, (int)Math.Floor((tminZ - _z0) / Cell));
            int k1 = Math.Min(_nz - 1, (int)Math.Ceiling((tmaxZ - _z0) / Cell));
            for (int k = k0; k <= k1; k++)
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                    {
                        double d = VfBodyMesh.PointTriDist(_x0 + i * Cell, _y0 + j * Cell, _z0 + k * Cell, p0, p1, p2);
                        int idx = Idx(i, j, k);
                        // Each cell keeps the minimum distance over all triangles whose box
                        // reaches it.
                        if (d < _sd[idx]) _sd[idx] = (float)d;
                    }
        }

        // signed: ray parity along y for each (x, z) column
        {
            // Holds the y values where a line parallel to y, through this column's (x, z), crosses
            // the mesh.
            var crossings = new List<double>();
            for (int k = 0; k < _nz; k++)
                for (int i = 0; i < _nx; i++)
                {
                    double x = _x0 + i * Cell, zz = _z0 + k * Cell;
                    crossings.Clear();
                    foreach (var tri in tris)
                    {
                        var p0 = v[tri[0]]; var p1 = v[tri[1]]; var p2 = v[tri[2]];
                        // This is the triangle's signed area in the x-z plane. Triangles seen
                        // edge-on from along y give near-zero and cannot be hit by the column
                        // line.
                        double denom = (p1[0] - p0[0]) * (p2[2] - p0[2]) - (p2[0] - p0[0]) * (p1[2] - p0[2]);
                        if (Math.Abs(denom) < 1e-18) continue;
                        double u = ((x - p0[0]) * (p2[2] - p0[2]) - (p2[0] - p0[0]) * (zz - p0[2])) / denom;
                        double vq = ((p1[0] - p0[0]) * (zz - p0[2]) - (x - p0[0]) * (p1[2] - p0[2])) / denom;
                        // Barycentric test in x-z: the column passes through the triangle only
                        // when u, vq and 1-u-vq are all non-negative.
                        if (u < 0 || vq < 0 || u + vq > 1) continue;
                        // Interpolating y with the same barycentric weights gives the crossing
                        // height.
                        crossings.Add(p0[1] + u * (p1[1] - p0[1]) + vq * (p2[1] - p0[1]));
                    }
                    // A column with fewer than two crossings cannot enclose any cell, so all its
                    // cells stay positive.
                    if (crossings.Count < 2) continue;
                    for (int j = 0; j < _ny; j++)
                    {
                        double y = _y0 + j * Cell;
                        int above = crossings.Count(h => h > y), below = crossings.Count - above;
                        // A cell is flipped to negative only when both the crossings above it and
                        // those below it are odd. A single stray crossing therefore cannot mark a
                        // cell inside.
                        if (above % 2 == 1 && below % 2 == 1)
                            _sd[Idx(i, j, k)] = -_sd[Idx(i, j, k)];
                    }
                }
        }

        // level-set colour k-vec per cell — nearest verts, k=4
        var boneWeights = new Dictionary<int, (int, double)[]>();
        foreach (int i in all)
        {
            var d = new Dictionary<int, double>();
            // Mesh bone names are folded onto the 16 entries of Bones. Weights that land on the
            // same bone are summed.
            foreach (var (bn, wv) in body.Weights[i])
            {
                int b = Array.IndexOf(Bones, MapBone(bn));
                d[b] = d.GetValueOrDefault(b) + wv;
            }
            double s = d.Values.Sum();
            // Per-vertex weights are renormalised to sum to 1. Vertices whose total weight is zero
            // get no entry and are left out of `near`.
            if (s > 0) boneWeights[i] = d.Select(kv => (kv.Key, kv.Value / s)).ToArray();
        }
        // Candidate vertices for cell weights come from a slightly wider z-window than the grid
        // itself.
        var near = boneWeights.Keys.Where(i => v[i][2] >= 0.72 && v[i][2] <= 1.54).ToArray();
        _cb = new byte[_sd.Length * 4];
        _cw = new float[_sd.Length * 4];
        var accB = new double[Bones.Length];
        for (int k = 0; k < _nz; k++)
            for (int j = 0; j < _ny; j++)
                for (int i = 0; i < _nx; i++)
                {
                    double x = _x0 + i * Cell, y = _y0 + j * Cell, zz = _z0 + k * Cell;
                    Array.Clear(accB);
                    // `bdist` and `bi` track the nearest vertex regardless of distance. This
                    // serves as the fallback when no vertex is close enough.
                    double acc = 0, bdist = double.PositiveInfinity;
                    int bi = -1;
                    foreach (int vi in near)
                    {
                        var rv = v[vi];
                        double dx = rv[0] - x, dy = rv[1] - y, dz = rv[2] - zz;
                        double d2 = dx * dx + dy * dy + dz * dz;
                        if (d2 < bdist) { bdist = d2; bi = vi; }
                        // 0.002025 is 0.045 squared, so only vertices within 4.5 cm contribute.
                        if (d2 > 0.002025) continue;
                        // Gaussian falloff on squared distance. At 2 cm, d2 = 0.0004 gives weight
                        // exp(-0.5) ≈ 0.61.
                        double wgt = VfDetMath.Exp(-d2 / 0.0008);
                        foreach (var (b, bw) in boneWeights[vi]) accB[b] += wgt * bw;
                        acc += wgt;
                    }
                    if (acc <= 0)        // only a cell with no vertex within 4.5 cm takes its nearest vertex's bones
                    { foreach (var (b, bw) in boneWeights[bi]) accB[b] += bw; acc = 1; }
                    // LINQ's ordering is stable, so tied bones keep ascending index order. This
                    // keeps the chosen four, and `Fingerprint`, deterministic.
                    var idx = Enumerable.Range(0, Bones.Length).OrderByDescending(b => accB[b]).Take(4).ToArray();
                    double ks = idx.Sum(b => accB[b]);
                    int o = Idx(i, j, k) * 4;
                    // Bone ids are stored as bytes, which fit because Bones has 16 entries.
                    for (int q = 0; q < 4; q++) { _cb[o + q] = (byte)idx[q]; _cw[o + q] = (float)(accB[idx[q]] / ks); }
                }
    }

    /// <summary>Map a mesh bone name onto this 16-bone skeleton.</summary>
    private static string MapBone(string bone)
    {
        if (Array.IndexOf(Bones, bone) >= 0) return bone;
        // Head and jaw weights go to Bones[0], the same bone that unrecognised names fall back to
        // below.
        if (bone.StartsWith("Head", StringComparison.Ordinal) || bone == "Jaw") return "Spine2";
        // Upper_arm_twist_* -> Upper_arm_(side) ; Lower_arm* -> Lower_arm_(side) ; Shin/Foot/Toe* -> Thigh_(side)
        if (bone.StartsWith("Upper_arm_twist_", StringComparison.Ordinal)) return "Upper_arm_" + bone[^1];
        if (bone.StartsWith("Lower_arm", StringComparison.Ordinal)) return "Lower_arm_" + bone[^1];
        if (bone.StartsWith("Shin", StringComparison.Ordinal) || bone.StartsWith("Foot", StringComparison.Ordinal) || bone.StartsWith("Toe", StringComparison.Ordinal)) return "Thigh_" + bone[^1];
        return "Spine2";
    }

    /// <summary>Deterministic 48-bit content fingerprint (FNV-1a).</summary>
    public double Fingerprint()
    {
        // Standard 64-bit FNV-1a offset basis. The multiplier in `Mix` is the FNV prime.
        ulong h = 0xCBF29CE484222325UL;
        // `Mix` feeds a 32-bit value one byte at a time, lowest byte first.
        void Mix(uint v) { for (int q = 0; q < 4; q++) { h = (h ^ ((v >> (8 * q)) & 255u)) * 0x100000001B3UL; } }
        foreach (float f in _sd) Mix(BitConverter.SingleToUInt32Bits(f));
        foreach (float f in _cw) Mix(BitConverter.SingleToUInt32Bits(f));
        // Each byte is widened to uint, so every bone id mixes four bytes, three of them zero.
        foreach (byte b in _cb) Mix(b);
        // Masking to 48 bits lets the hash be returned as a double without loss, since a double
        // holds 53 significant bits.
        return h & ((1UL << 48) - 1);
    }

    /// <summary>
    /// x varies fastest, then y, then z. This matches the loop order used when filling the arrays.
    /// </summary>
    private int Idx(int i, int j, int k) => (k * _ny + j) * _nx + i;

    /// <summary>Trilinear surface distance at a point; null outside the grid (deeply outside).</summary>
    public double? Sd(double x, double y, double z)
    {
        double gx = (x - _x0) / Cell, gy = (y - _y0) / Cell, gz = (z - _z0) / Cell;
        // The upper bound is `_n - 1` so that i+1, j+1 and k+1 are always inside the arrays.
        if (gx < 0 || gy < 0 || gz < 0 || gx >= _nx - 1 || gy >= _ny - 1 || gz >= _nz - 1) return null;
        int i = (int)gx, j = (int)gy, k = (int)gz;
        double S(int di, int dj, int dk) => _sd[Idx(i + di, j + dj, k + dk)];
        // Fractional position within the cell. For example, a point 0.0225 past `_x0` gives gx =
        // 1.5, so i = 1 and tx = 0.5.
        double tx = gx - i, ty = gy - j, tz = gz - k;
        double c00 = S(0, 0, 0) * (1 - tx) + S(1, 0, 0) * tx, c10 = S(0, 1, 0) * (1 - tx) + S(1, 1, 0) * tx;
        double c01 = S(0, 0, 1) * (1 - tx) + S(1, 0, 1) * tx, c11 = S(0, 1, 1) * (1 - tx) + S(1, 1, 1) * tx;
        return (c00 * (1 - ty) + c10 * ty) * (1 - tz) + (c01 * (1 - ty) + c11 * ty) * tz;
    }

    /// <summary>
    /// Is this posed point inside the torso for the current pose? Inverse LBS: the point is mapped
    /// through the blended inverse matrices of its cell's bones, optionally skipping one arm.
    /// </summary>
    public double? SdPosed(double[][] inv, double px, double py, double pz, int skipArm = -1)
    {
        const int Arm0L = 6;
        // skipArm 0 drops bone 6 (Upper_arm_L), and skipArm 1 drops bone 10 (Upper_arm_R). Any
        // other value skips nothing.
        int skipBone = skipArm == 1 ? Arm0L + 4 : skipArm == 0 ? Arm0L : -1;   // Upper_arm_L/R
        int altBone = skipBone < 0 ? -1 : skipBone + 1;                         // and the Lower_arm with it
        // The starting estimate uses only the inverse matrix of Bones[0]. Each matrix is read as a
        // row-major 3x4 of 12 values.
        var m = inv[0];
        double x = m[0] * px + m[1] * py + m[2] * pz + m[3];
        double y = m[4] * px + m[5] * py + m[6] * pz + m[7];
        double z = m[8] * px + m[9] * py + m[10] * pz + m[11];
        const int iters = 2;
        // Each pass picks the cell nearest the current rest-space estimate, then re-maps the
        // original posed point through that cell's blended inverse matrices.
        for (int it = 0; it < iters; it++)
        {
            // Cell indices are rounded to the nearest node and clamped. A point off the grid
            // therefore borrows the weights of the closest edge cell.
            int i = Math.Clamp((int)Math.Round((x - _x0) / Cell), 0, _nx - 1);
            int j = Math.Clamp((int)Math.Round((y - _y0) / Cell), 0, _ny - 1);
            int k = Math.Clamp((int)Math.Round((z - _z0) / Cell), 0, _nz - 1);
            int p = Idx(i, j, k) * 4;
            double wx = 0, wy = 0, wz = 0, wsum = 0;
            for (int q = 0; q < 4; q++)
            {
                float cw = _cw[p + q];
                // Bone ids are bytes, so comparing against the -1 used for "no skip" never
                // matches.
                if (cw == 0 || _cb[p + q] == skipBone || _cb[p + q] == altBone) continue;
                wsum += cw;
                var mm = inv[_cb[p + q]];
                wx += cw * (mm[0] * px + mm[1] * py + mm[2] * pz + mm[3]);
                wy += cw * (mm[4] * px + mm[5] * py + mm[6] * pz + mm[7]);
                wz += cw * (mm[8] * px + mm[9] * py + mm[10] * pz + mm[11]);
            }
            // Without a skipped arm the four weights already sum to 1, so no division is done.
            // Dropping arm bones requires renormalising by the weight that remains.
            if (skipBone >= 0)
            {
                // When every weight in the cell belonged to the skipped arm, the point falls back
                // to Bones[0]'s inverse alone.
                if (wsum <= 0) { var mr = inv[0]; double rx = mr[0] * px + mr[1] * py + mr[2] * pz + mr[3], ry = mr[4] * px + mr[5] * py + mr[6] * pz + mr[7]; wz = mr[8] * px + mr[9] * py + mr[10] * pz + mr[11]; wy = ry; wx = rx; }
                else { wx /= wsum; wy /= wsum; wz /= wsum; }
            }
            x = wx; y = wy; z = wz;
        }
        return Sd(x, y, z);
    }

    /// <summary>Forward Jacobian-Newton: the inverse-LBS point is solved from the cell's blended
    /// forward bone matrices instead of the blended inverse matrices.</summary>
    public double? SdPosedFwd(double[][] inv, double[][] fwd, double px, double py, double pz, int iters = 2)
    {
        var iv = inv[0];     // root bone inverse
        // The starting estimate matches `SdPosed`. With iters = 0 this root-only mapping is what
        // gets looked up.
        double x = iv[0] * px + iv[1] * py + iv[2] * pz + iv[3];
        double y = iv[4] * px + iv[5] * py + iv[6] * pz + iv[7];
        double z = iv[8] * px + iv[9] * py + iv[10] * pz + iv[11];
        for (int it = 0; it < iters; it++)
        {
            int i = Math.Clamp((int)Math.Round((x - _x0) / Cell), 0, _nx - 1);
            int j = Math.Clamp((int)Math.Round((y - _y0) / Cell), 0, _ny - 1);
            int k = Math.Clamp((int)Math.Round((z - _z0) / Cell), 0, _nz - 1);
            int p = Idx(i, j, k) * 4;
            // Blended 3x4 forward matrix for the current cell. fw3, fw7 and fw11 form its
            // translation column.
            double fw0 = 0, fw1 = 0, fw2 = 0, fw3 = 0, fw4 = 0, fw5 = 0, fw6 = 0, fw7 = 0, fw8 = 0, fw9 = 0, fw10 = 0, fw11 = 0;
            for (int q = 0; q < 4; q++)
            {
                double cw = _cw[p + q];
                if (cw == 0) continue;
                var fm = fwd[_cb[p + q]];
                fw0 += cw * fm[0]; fw1 += cw * fm[1]; fw2 += cw * fm[2]; fw3 += cw * fm[3];
                fw4 += cw * fm[4]; fw5 += cw * fm[5]; fw6 += cw * fm[6]; fw7 += cw * fm[7];
                fw8 += cw * fm[8]; fw9 += cw * fm[9]; fw10 += cw * fm[10]; fw11 += cw * fm[11];
            }
            // Solves A·r = p − t for the rest point r, where A is the blended 3x3 part and t is
            // the translation.
            double bx = px - fw3, by2 = py - fw7, bz2 = pz - fw11;
            double det = fw0 * (fw5 * fw10 - fw6 * fw9) - fw1 * (fw4 * fw10 - fw6 * fw8) + fw2 * (fw4 * fw9 - fw5 * fw8);
            // A nearly singular blend stops refinement and keeps the previous estimate.
            if (Math.Abs(det) < 1e-9) break;
            double dsx = ((fw5 * fw10 - fw6 * fw9) * bx - (fw1 * fw10 - fw2 * fw9) * by2 + (fw1 * fw6 - fw2 * fw5) * bz2) / det;
            double dsy = (-(fw4 * fw10 - fw6 * fw8) * bx + (fw0 * fw10 - fw2 * fw8) * by2 - (fw0 * fw6 - fw2 * fw4) * bz2) / det;
            double dsz = ((fw4 * fw9 - fw5 * fw8) * bx - (fw0 * fw9 - fw1 * fw8) * by2 + (fw0 * fw5 - fw1 * fw4) * bz2) / det;
            // Cramer's rule via cofactors gives the new estimate, which picks the cell for the
            // next pass.
            x = dsx; y = dsy; z = dsz;
        }
        return Sd(x, y, z);
    }

    /// <summary>
    /// Array order sets the byte ids in `_cb`, the indices into `inv` and `fwd`, and the hardcoded
    /// arm indices 6, 7, 10 and 11 in `SdPosed`.
    /// </summary>
    public static readonly string[] Bones =
    {"Spine2","Root","Spine","Spine1","Chest1_L","Chest2_L","Upper_arm_L","Lower_arm_L",
     "Chest1_R","Chest2_R","Upper_arm_R","Lower_arm_R","Pelvis_bone_L","Thigh_L","Pelvis_bone_R","Thigh_R"};
}
