/*
 * Scores each hand of every video frame against every gesture of a vocabulary. It poses a hand rig
 * through each gesture with forward kinematics, normalizes both 21-point sets and takes a
 * rotation-only Procrustes distance. Rig points per side and gesture are computed once up front
 * and reused for every frame, and left-hand frame points are mirrored in x before comparison.
 * Select picks the nearest gesture per frame, can copy the other hand's result, fills gaps,
 * smooths by majority vote and adds angle offsets toward the next gesture, giving a Plan that
 * Write and Load carry through JSON. LiveMatcher applies the same nearest-gesture rule one frame
 * at a time, and Distances returns the full distance table.
 */
using System.Text.Json;

namespace NorroRia.Motion.VideoFit;

/// <summary>
/// Подбор словарного жеста руки под кадры видео. Точки руки кадра и точки скелета каждого
/// словарного жеста центрируются и нормируются, расстояние между ними — Прокрустово
/// (наилучшее совмещение вращением). Выбор по кадрам сглаживается окном голосования,
/// а переход к следующему жесту подмешивается заранее.
/// </summary>
public static class HandSelect
{
    /// <summary>
    /// Rotation kinds Fk looks up for each bone, in this order; the product is
    /// Rspread·Rbend·Rtwist, so reordering changes the pose of any bone with more than one nonzero
    /// kind.
    /// </summary>
    private static readonly string[] Kinds = { "spread", "bend", "twist" };

    /// <summary>
    /// Frame point indices for the four non-thumb fingers, base to tip; RigPoints fills the same
    /// indices, so rig and frame points pair up index by index in Dist.
    /// </summary>
    private static readonly (string Name, int[] P)[] Fing = {
        ("Index", new[] { 5, 6, 7, 8 }), ("Middle", new[] { 9, 10, 11, 12 }),
        ("Ring", new[] { 13, 14, 15, 16 }), ("Little", new[] { 17, 18, 19, 20 }),
    };

    /// <summary>21 точка скелета руки в том же порядке, что и точки руки кадра: 0 — начало
    /// Middle_bone1, 1–4 — большой палец, далее по четыре точки на каждый из остальных пальцев.</summary>
    private static double[][] RigPoints(HandModel model, Dictionary<(string, string), double> ang)
    {
        // Kinds without an angle stay at rest, because Fk skips zero and missing angles.
        var frames = model.Fk(ang);
        string side = model.Side;
        var P = new double[21][];
        // Bone names are finger, bone number and side letter; a bone missing from the model throws
        // KeyNotFoundException.
        P[0] = frames["Middle_bone1_" + side].Head;
        P[1] = frames["Thumb_bone1_" + side].Head;
        P[2] = frames["Thumb_bone2_" + side].Head;
        P[3] = frames["Thumb_bone3_" + side].Head;
        // The thumb has three bones here, so its fourth point is the tail of the third.
        P[4] = frames["Thumb_bone3_" + side].Tail;
        foreach (var (f, idx) in Fing)
        {
            // Other fingers skip bone1: their points are the heads of bones 2–4 and the tail of
            // bone 4.
            P[idx[0]] = frames[f + "_bone2_" + side].Head;
            P[idx[1]] = frames[f + "_bone3_" + side].Head;
            P[idx[2]] = frames[f + "_bone4_" + side].Head;
            P[idx[3]] = frames[f + "_bone4_" + side].Tail;
        }
        return P;
    }

    /// <summary>
    /// Centers the points on their mean and scales them so the squared lengths sum to 1, removing
    /// position and size before Dist compares shapes. It returns new arrays and leaves the input
    /// unchanged. Example: (0,0,0) and (2,0,0) center to (−1,0,0) and (1,0,0), the norm is 1.414,
    /// giving (−0.707,0,0) and (0.707,0,0).
    /// </summary>
    private static double[][] Unit(double[][] P)
    {
        double mx = 0, my = 0, mz = 0;
        foreach (var p in P) { mx += p[0]; my += p[1]; mz += p[2]; }
        mx /= P.Length; my /= P.Length; mz /= P.Length;
        var C = P.Select(p => new[] { p[0] - mx, p[1] - my, p[2] - mz }).ToArray();
        double n = 0;
        foreach (var c in C) n += c[0] * c[0] + c[1] * c[1] + c[2] * c[2];
        n = Math.Sqrt(n);
        foreach (var c in C) { c[0] /= n; c[1] /= n; c[2] /= n; }
        return C;
    }

    /// <summary>
    /// Расстояние наилучшего совмещения двух наборов точек вращением (без отражения):
    /// ортогональная Прокрустова задача через сингулярные числа матрицы H = Aᵀ·B (3×3).
    /// Сингулярные числа берутся из собственных значений симметричной Hᵀ·H методом Якоби.
    /// </summary>
    private static double Dist(double[][] A, double[][] B)
    {
        // Entry (i,j) sums A[k][i]·B[k][j] over all paired points, stored row-major, so A and B
        // must hold the same points in the same order.
        var M = new double[9];
        for (int k = 0; k < A.Length; k++)
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    M[i * 3 + j] += A[k][i] * B[k][j];
        // Entry (i,j) is the dot product of columns i and j of H, so G = Hᵀ·H is symmetric and its
        // eigenvalues are the squared singular values of H.
        var G = new double[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                G[i * 3 + j] = M[i] * M[j] + M[3 + i] * M[3 + j] + M[6 + i] * M[6 + j];
        // Tiny negative eigenvalues from rounding are clamped to 0 before the square root; sorting
        // puts the smallest singular value last for the sign step.
        var evals = SymEig3(G).Select(e => Math.Sqrt(Math.Max(0, e))).OrderByDescending(e => e).ToArray();
        double det = M[0] * (M[4] * M[8] - M[5] * M[7]) - M[1] * (M[3] * M[8] - M[5] * M[6])
                   + M[2] * (M[3] * M[7] - M[4] * M[6]);
        // A negative determinant means the best orthogonal fit is a reflection; negating the
        // smallest singular value gives the best proper rotation instead.
        if (det < 0) evals[2] = -evals[2];
        // Both sets have unit norm, so the squared residual after the best rotation is 1 + 1 −
        // 2·(sum of signed singular values). Identical shapes sum to 1 and give 0; the value lies
        // between 0 and 2, clamped at 0 against rounding. Swapping A and B gives the same value.
        return Math.Sqrt(Math.Max(0, 2 - 2 * (evals[0] + evals[1] + evals[2])));
    }

    /// <summary>Собственные значения симметричной 3×3 методом Якоби.</summary>
    private static double[] SymEig3(double[] a)
    {
        // Works on a copy, so the caller's matrix is untouched, and stops after at most 50 sweeps
        // even if not converged.
        var m = (double[])a.Clone();
        for (int it = 0; it < 50; it++)
        {
            // Only the upper triangle is checked, since each rotation keeps the matrix symmetric.
            double off = Math.Abs(m[1]) + Math.Abs(m[2]) + Math.Abs(m[5]);
            if (off < 1e-300) break;
            foreach (var (p, q) in new (int, int)[] { (0, 1), (0, 2), (1, 2) })
            {
                double apq = m[p * 3 + q];
                if (Math.Abs(apq) < 1e-300) continue;
                // t is the smaller root of t² + 2θt − 1 = 0, which zeroes entry (p,q) with the
                // smaller rotation angle.
                double theta = (m[q * 3 + q] - m[p * 3 + p]) / (2 * apq);
                double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                // Math.Sign(0) is 0, which would leave t at 0 and rotate nothing; equal diagonal
                // entries need a 45-degree rotation, so t = 1.
                if (theta == 0) t = 1;
                double c = 1.0 / Math.Sqrt(t * t + 1), s = t * c;
                // Column rotation then row rotation form Jᵀ·M·J; entry (p,q) becomes 0, though
                // later pairs in the same sweep may make it nonzero again.
                for (int k = 0; k < 3; k++)
                {
                    double mkp = m[k * 3 + p], mkq = m[k * 3 + q];
                    m[k * 3 + p] = c * mkp - s * mkq;
                    m[k * 3 + q] = s * mkp + c * mkq;
                }
                for (int k = 0; k < 3; k++)
                {
                    double mpk = m[p * 3 + k], mqk = m[q * 3 + k];
                    m[p * 3 + k] = c * mpk - s * mqk;
                    m[q * 3 + k] = s * mpk + c * mqk;
                }
            }
        }
        // The diagonal holds the eigenvalues in no particular order; Dist sorts them.
        return new[] { m[0], m[4], m[8] };
    }

    /// <summary>
    /// Returns per frame its time and, for each hand, a map from every gesture name to its Dist
    /// value, or null when that hand is absent. No gate, choice or smoothing is applied.
    /// </summary>
    public static List<(double T, Dictionary<string, double>? L, Dictionary<string, double>? R)>
        Distances(VfVideo video, Vocab voc, HandModel modelR, HandModel modelL)
    {
        // Side letters R and L key the models, the precomputed rig points and the frame hands.
        var models = new Dictionary<string, HandModel> { ["R"] = modelR, ["L"] = modelL };
        var rp = new Dictionary<string, Dictionary<string, double[][]>>();
        foreach (string s in new[] { "L", "R" })
            rp[s] = voc.ShapeNames.ToDictionary(nm => nm, nm =>
                Unit(RigPoints(models[s], voc.Angles(nm, s))));
        var res = new List<(double, Dictionary<string, double>?, Dictionary<string, double>?)>();
        foreach (var fr in video.Frames)
            res.Add((fr.T, ElbowNearest("L", fr), ElbowNearest("R", fr)));
        return res;

        Dictionary<string, double>? ElbowNearest(string s, VfVideo.Frame fr)
        {
            // When no hand of this side is present, FirstOrDefault yields the default entry, whose
            // Points is null.
            var h = fr.Hands3d.FirstOrDefault(x => x.Name == s);
            if (h.Pts == null) return null;
            // Left-hand points have x negated before normalization, the same mirroring Select and
            // LiveMatcher use.
            var P = Unit(h.Pts!.Select(p => s == "L" ? new[] { -p[0], p[1], p[2] } : new[] { p[0], p[1], p[2] }).ToArray());
            return voc.ShapeNames.ToDictionary(nm => nm, nm => Dist(rp[s][nm], P));
        }
    }

    /// <summary>Насколько отведён большой палец: расстояние от его кончика до точки 6,
    /// отнесённое к длине от точки 0 до точки 9.</summary>
    private static double ThumbReach(double[][] P)
    {
        static double D(double[] a, double[] b) => Math.Sqrt((a[0] - b[0]) * (a[0] - b[0])
                                                           + (a[1] - b[1]) * (a[1] - b[1])
                                                           + (a[2] - b[2]) * (a[2] - b[2]));
        // A ratio, so raw frame points and rig points in any units share one threshold, and
        // mirroring does not change it. Example: tip-to-6 distance 0.05 over a 0-to-9 length of
        // 0.1 gives 0.5.
        return D(P[4], P[6]) / D(P[0], P[9]);
    }

    /// <summary>
    /// Raw, unnormalized rig points of one gesture on the model's own side.
    /// </summary>
    public static double[][] ShapePoints(Vocab voc, HandModel model, string name)
        => RigPoints(model, voc.Angles(name, model.Side));

    /// <summary>Словарь жестов: для каждого жеста и стороны — повороты костей в градусах.</summary>
    public sealed class Vocab
    {
        /// <summary>
        /// Gesture names in JSON order; this is the search order, so on equal distances the earlier
        /// gesture wins.
        /// </summary>
        public List<string> ShapeNames { get; } = new();
        /// <summary>
        /// Per gesture and side letter, the (bone, kind, degrees) entries; bone names lack the side
        /// suffix, which Angles adds.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<(string Bone, string Kind, double Deg)>>> Shapes { get; } = new();
        public Dictionary<string, Dictionary<string, double[]>> Axes { get; } = new();

        public static Vocab Load(string path) => Parse(File.ReadAllText(path));

        /// <summary>
        /// Expects a root with shapes, each holding a rot object keyed by side with [bone, kind,
        /// degrees] triples, and an axes object; a missing property throws.
        /// </summary>
        public static Vocab Parse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var voc = new Vocab();
            foreach (var shape in doc.RootElement.GetProperty("shapes").EnumerateObject())
            {
                voc.ShapeNames.Add(shape.Name);
                var bySide = new Dictionary<string, List<(string Bone, string Kind, double Deg)>>();
                foreach (var side in shape.Value.GetProperty("rot").EnumerateObject())
                    bySide[side.Name] = side.Value.EnumerateArray()
                        .Select(r => (r[0].GetString()!, r[1].GetString()!, r[2].GetDouble())).ToList();
                voc.Shapes[shape.Name] = bySide;
            }
            foreach (var axis in doc.RootElement.GetProperty("axes").EnumerateObject())
                voc.Axes[axis.Name] = axis.Value.EnumerateObject().ToDictionary(k => k.Name, k => VfRig.Vec(k.Value));
            return voc;
        }

        /// <summary>Углы жеста по ключу (кость со стороной, вид поворота); повторы складываются.</summary>
        public Dictionary<(string, string), double> Angles(string name, string side)
        {
            var res = new Dictionary<(string, string), double>();
            foreach (var (bone, kind, deg) in Shapes[name][side])
            {
                // Example: bone Index_bone2 on side R gives key (Index_bone2_R, bend), matching
                // the bone names HandModel uses.
                var key = (bone + "_" + side, kind);
                // A new key starts at 0, so bend entries of 10 and 5 degrees give 15.
                res[key] = res.GetValueOrDefault(key) + deg;
            }
            return res;
        }
    }

    /// <summary>Скелет одной руки: покой костей, иерархия, анатомические оси и длины.</summary>
    public sealed class HandModel
    {
        /// <summary>
        /// Index of each bone's parent in _names, or -1 for a root or a parent name not among the
        /// bones.
        /// </summary>
        private readonly int[] _parent;
        /// <summary>
        /// Each bone's rest matrix relative to its parent's rest matrix; roots keep their own rest
        /// matrix.
        /// </summary>
        private readonly double[][] _rel;
        public string Side = "";
        private readonly List<string> _names = new();
        /// <summary>
        /// Per bone, an axis vector for each rotation kind; Fk normalizes it, so its length does
        /// not matter.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, double[]>> _anat = new();
        /// <summary>
        /// Bone length along its local Y axis, used to place the tail.
        /// </summary>
        private readonly Dictionary<string, double> _length = new();

        /// <summary>
        /// Needs side, names, parent, and for every name an entry in rest (rows of a 4×4), anat and
        /// length. A bone may lack a parent entry or hold a non-string there, making it a root.
        /// Names must list every parent before its children, because Fk reads the parent's world
        /// matrix from an earlier step.
        /// </summary>
        public HandModel(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            Side = r.GetProperty("side").GetString()!;
            foreach (var n in r.GetProperty("names").EnumerateArray())
                _names.Add(n.GetString()!);
            var idx = _names.Select((n, i) => (n, i)).ToDictionary(t => t.n, t => t.i);
            var rest = _names.Select(n => Mat4(r.GetProperty("rest").GetProperty(n))).ToArray();
            _parent = _names.Select(n =>
                r.GetProperty("parent").TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String
                && p.GetString() is string pn
                && idx.TryGetValue(pn, out int q) ? q : -1).ToArray();
            _rel = new double[_names.Count][];
            for (int i = 0; i < _names.Count; i++)
                _rel[i] = _parent[i] >= 0 ? VfMath.Mul4(VfMath.Inverse(rest[_parent[i]], 4), rest[i]) : rest[i];
            foreach (string n in _names)
            {
                _anat[n] = r.GetProperty("anat").GetProperty(n).EnumerateObject()
                    .ToDictionary(k => k.Name, k => VfRig.Vec(k.Value));
                _length[n] = r.GetProperty("length").GetProperty(n).GetDouble();
            }
        }

        public static HandModel Load(string path) => new HandModel(File.ReadAllText(path));

        /// <summary>
        /// Fills a row-major 16-element array row by row, four values per row.
        /// </summary>
        private static double[] Mat4(JsonElement e)
        {
            var m = new double[16];
            int row = 0;
            foreach (var rowEl in e.EnumerateArray())
            {
                int col = 0;
                foreach (var v in rowEl.EnumerateArray())
                    m[row * 4 + col++] = v.GetDouble();
                row++;
            }
            return m;
        }

        /// <summary>Прямая кинематика: начало и конец каждой кости в мировых координатах.</summary>
        public Dictionary<string, (double[] Head, double[] Tail)> Fk(Dictionary<(string, string), double> ang)
        {
            // Filled in name order and read back for parents, which relies on the parent-first
            // order of _names.
            var world = new double[_names.Count][];
            var res = new Dictionary<string, (double[] Head, double[] Tail)>();
            // Scratch buffers reused for every bone.
            var rot = new double[9];
            var r4 = new double[16];
            for (int i = 0; i < _names.Count; i++)
            {
                string n = _names[i];
                // Identity start, so a bone without a nonzero angle keeps its rest orientation.
                double[] m = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
                foreach (string kind in Kinds)
                {
                    double deg = ang.GetValueOrDefault((n, kind));
                    // Zero angles skip both the rotation and the anat lookup, so a bone needs an
                    // axis only for the kinds it actually rotates.
                    if (deg != 0)
                    {
                        var ax = _anat[n][kind];
                        double len = VfMath.Norm3(ax[0], ax[1], ax[2]);
                        double a = deg * Math.PI / 180;
                        // Axis-angle vector is the unit axis times the angle in radians; 90
                        // degrees about (0,0,2) gives (0,0,π/2).
                        VfMath.Rodrigues(ax[0] / len * a, ax[1] / len * a, ax[2] / len * a, rot);
                        m = Mul3(m, rot);
                    }
                }
                VfMath.R4(m, r4, 0, 0, 0);
                var parent = _parent[i] >= 0 ? world[_parent[i]] : VfMath.Identity4();
                // Rotation has no translation and comes last, so the bone turns about its own
                // head.
                world[i] = VfMath.Mul4(VfMath.Mul4(parent, _rel[i]), r4);
                // Row-major 4×4: entries 3, 7 and 11 are the translation, which is the head.
                var head = new[] { world[i][3], world[i][7], world[i][11] };
                double l = _length[n];
                // The tail lies along the bone's Y axis (column 1) at its length: head (0,0,0), Y
                // column (0,1,0) and length 0.03 give tail (0,0.03,0).
                res[n] = (head, new[] { head[0] + world[i][1] * l, head[1] + world[i][5] * l, head[2] + world[i][9] * l });
            }
            return res;
        }

        /// <summary>
        /// Row-major 3×3 product a·b.
        /// </summary>
        private static double[] Mul3(double[] a, double[] b)
        {
            var c = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    c[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
            return c;
        }
    }

    /// <summary>Выбор для одной руки в кадре: итоговый жест, подмешивание следующего жеста,
    /// а также исходный ближайший жест кадра и расстояние до него.</summary>
    public sealed record HandChoice(string Name, Dictionary<string, double> Adjust, string? Pick, double? Dist);

    /// <summary>
    /// Per-frame result of Select, stored in one JSON layout for Write and Load.
    /// </summary>
    public sealed class Plan
    {
        public List<(double T, HandChoice L, HandChoice R)> Frames { get; } = new();

        /// <summary>
        /// Reads frames in file order; each needs t, L and R, and each hand needs name and adjust.
        /// </summary>
        public static Plan Load(string path)
        {
            var plan = new Plan();
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var f in doc.RootElement.GetProperty("frames").EnumerateArray())
                plan.Frames.Add((f.GetProperty("t").GetDouble(), C(f.GetProperty("L")), C(f.GetProperty("R"))));
            return plan;
        }

        /// <summary>
        /// pick and dist become null when absent or not a string or number, matching the nulls
        /// Write emits.
        /// </summary>
        internal static HandChoice C(JsonElement e)
        {
            string n = e.GetProperty("name").GetString()!;
            var adjust = e.GetProperty("adjust").EnumerateObject()
                .ToDictionary(k => k.Name, k => k.Value.GetDouble());
            string? pick = e.TryGetProperty("pick", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString() : null;
            double? d = e.TryGetProperty("dist", out var dv) && dv.ValueKind == JsonValueKind.Number
                ? dv.GetDouble() : null;
            return new HandChoice(n, adjust, pick, d);
        }

        /// <summary>
        /// Writes {frames:[{t, L:{name, adjust, pick, dist}, R:{…}}]}, always including pick and
        /// dist even when null, so Load reads back the same values. File.Create replaces an
        /// existing file.
        /// </summary>
        public void Write(string path)
        {
            using var fs = File.Create(path);
            using var w = new Utf8JsonWriter(fs);
            w.WriteStartObject(); w.WriteStartArray("frames");
            foreach (var (t, l, r) in Frames)
            {
                w.WriteStartObject();
                w.WriteNumber("t", t);
                foreach (var (s, c) in new[] { ("L", l), ("R", r) })
                {
                    w.WriteStartObject(s);
                    w.WriteString("name", c.Name);
                    w.WriteStartObject("adjust");
                    foreach (var (k, v) in c.Adjust) w.WriteNumber(k, v);
                    w.WriteEndObject();
                    if (c.Pick == null) w.WriteNull("pick"); else w.WriteString("pick", c.Pick);
                    if (c.Dist == null) w.WriteNull("dist"); else w.WriteNumber("dist", c.Dist.Value);
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            w.WriteEndArray(); w.WriteEndObject();
        }
    }

    /// <summary>Подбор руки на ходу по одному кадру: то же расстояние, выбирается просто ближайший
    /// жест.
    ///
    /// <paramref name="thumbsUpGate"/> — ворота «одобрения»: если в словаре есть «кулак» и
    /// «одобрение», порог отведения большого пальца берётся посередине между ними, и пока палец
    /// в кадре отведён меньше порога, «одобрение» не рассматривается.</summary>
    public sealed class LiveMatcher
    {
        private readonly Vocab _voc;
        /// <summary>
        /// Normalized rig points per side and gesture, built once in the constructor; _gate stays
        /// empty when the gate is off or either gesture is missing.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, double[][]>> _rp = new();
        private readonly Dictionary<string, double> _gate = new();
        public LiveMatcher(Vocab voc, HandModel modelR, HandModel modelL, bool thumbsUpGate = true)
        {
            _voc = voc;
            var models = new Dictionary<string, HandModel> { ["R"] = modelR, ["L"] = modelL };
            foreach (string s in new[] { "L", "R" })
                _rp[s] = voc.ShapeNames.ToDictionary(nm => nm, nm => Unit(RigPoints(models[s], voc.Angles(nm, s))));
            // Gesture names are matched exactly. Example: fist reach 0.4 and thumbs_up reach 1.2
            // give a threshold of 0.8.
            if (thumbsUpGate && voc.Shapes.ContainsKey("fist") && voc.Shapes.ContainsKey("thumbs_up"))
                foreach (string s in new[] { "L", "R" })
                    _gate[s] = 0.5 * (ThumbReach(RigPoints(models[s], voc.Angles("fist", s)))
                                    + ThumbReach(RigPoints(models[s], voc.Angles("thumbs_up", s))));
        }

        /// <summary>Имя ближайшего словарного жеста и расстояние до него для точек руки кадра.</summary>
        public (string Name, double Dist) Nearest(string side, double[][] world)
        {
            // Normalization and mirroring match Select, so with the same gate setting a live
            // result equals the pick Select records for the same points.
            var P = Unit(world.Select(p => side == "L" ? new[] { -p[0], p[1], p[2] } : new[] { p[0], p[1], p[2] }).ToArray());
            // ok means thumbs_up is skipped: a gate exists and the reach of the unmirrored points
            // is below it.
            bool ok = _gate.TryGetValue(side, out double g) && ThumbReach(world) < g;
            string? best = null; double bestD = double.PositiveInfinity;
            foreach (string nm in _voc.ShapeNames)
            {
                if (ok && nm == "thumbs_up") continue;
                double d = Dist(_rp[side][nm], P);
                // Strict < keeps the earlier gesture in ShapeNames order on ties.
                if (d < bestD) { bestD = d; best = nm; }
            }
            return (best!, bestD);
        }
    }

    /// <param name="win">окно голосования, кадров.</param>
    /// <param name="blend">за сколько кадров до смены жеста начинать подмешивать следующий.</param>
    /// <param name="sameAsSeen">кадры и руки, для которых берётся результат другой руки того же кадра.</param>
    /// <param name="thumbsUpGate">ворота «одобрения», как в <see cref="LiveMatcher"/>.</param>
    public static Plan Select(VfVideo video, Vocab voc, HandModel modelR, HandModel modelL,
        int win = 5, int blend = 4,
        IReadOnlyCollection<(int Frame, string Side)>? sameAsSeen = null,
        bool thumbsUpGate = false)
    {
        var models = new Dictionary<string, HandModel> { ["R"] = modelR, ["L"] = modelL };
        // Точки скелета словарных жестов, нормированные так же, как точки кадра.
        var rp = new Dictionary<string, Dictionary<string, double[][]>>();
        foreach (string s in new[] { "L", "R" })
            rp[s] = voc.ShapeNames.ToDictionary(nm => nm, nm =>
                Unit(RigPoints(models[s], voc.Angles(nm, s))));
        // Empty unless thumbsUpGate is set and both fist and thumbs_up exist; here the default is
        // off, unlike LiveMatcher.
        var gate = new Dictionary<string, double>();
        if (thumbsUpGate && voc.Shapes.ContainsKey("fist") && voc.Shapes.ContainsKey("thumbs_up"))
            foreach (string s in new[] { "L", "R" })
                gate[s] = 0.5 * (ThumbReach(RigPoints(models[s], voc.Angles("fist", s)))
                               + ThumbReach(RigPoints(models[s], voc.Angles("thumbs_up", s))));
        // One entry per frame and side: the nearest gesture and its distance, or null when that
        // hand is absent.
        var raw = new Dictionary<string, List<(string Name, double Dist)?>> { ["L"] = new(), ["R"] = new() };
        foreach (var fr in video.Frames)
        {
            foreach (string s in new[] { "L", "R" })
            {
                var h = fr.Hands3d.FirstOrDefault(x => x.Name == s);
                // The null keeps raw aligned with frame indices.
                if (h.Pts == null) { raw[s].Add(null); continue; }
                var P = Unit(h.Pts!.Select(p => s == "L" ? new[] { -p[0], p[1], p[2] } : new[] { p[0], p[1], p[2] }).ToArray());
                bool ok = gate.TryGetValue(s, out double g) && ThumbReach(h.Pts!) < g;
                string? best = null; double bestD = double.PositiveInfinity;
                foreach (string nm in voc.ShapeNames)
                {
                    if (ok && nm == "thumbs_up") continue;
                    double d = Dist(rp[s][nm], P);
                    if (d < bestD) { bestD = d; best = nm; }
                }
                raw[s].Add((best!, bestD));
            }
        }
        // Для отмеченных кадров рука берёт результат другой руки того же кадра.
        if (sameAsSeen != null)
        {
            // Entries apply in sequence to the already updated raw, so listing both hands of one
            // frame gives both the original result of the hand listed second. Indices past the end
            // are ignored, and an absent other hand leaves the entry unchanged.
            foreach (var (i, s) in sameAsSeen)
            {
                if (i >= raw[s].Count) continue;
                var nb = (s == "L" ? raw["R"] : raw["L"])[i];
                if (nb != null) raw[s][i] = nb;
            }
        }
        // Пропуски заполняются последним известным жестом, затем по окну выбирается самый
        // частый жест; при равенстве предпочтение текущему.
        var picked = new Dictionary<string, List<string>> { ["L"] = new(), ["R"] = new() };
        foreach (string s in new[] { "L", "R" })
        {
            // Frames before the first detected hand get relaxed.
            string last = "relaxed";
            var names = new List<string>();
            foreach (var x in raw[s])
            {
                if (x != null) last = x.Value.Name;
                names.Add(last);
            }
            // Voting uses the gap-filled names, not distances.
            for (int i = 0; i < names.Count; i++)
            {
                // Frames i − win/2 through i + win/2, clipped at both ends; win = 5 gives five
                // frames, and win = 4 also gives five, since win/2 is 2.
                var around = names.GetRange(Math.Max(0, i - win / 2), Math.Min(names.Count, i + win / 2 + 1) - Math.Max(0, i - win / 2));
                string? cnt = null;
                var cntKey = (-1, false);
                foreach (string n in around)
                {
                    // Count is compared first, then whether n is the current frame's name; further
                    // ties keep the first name met. Example: window fist, open, open, fist, point
                    // with current open gives fist 2 and open 2, and open wins.
                    var key = (around.Count(x => x == n), n == names[i]);
                    if (cnt == null || key.CompareTo(cntKey) > 0) { cnt = n; cntKey = key; }
                }
                picked[s].Add(cnt!);
            }
        }

        var plan = new Plan();
        for (int i = 0; i < video.Frames.Count; i++)
            plan.Frames.Add((video.Frames[i].T, Choice("L", i), Choice("R", i)));
        return plan;

        HandChoice Choice(string s, int i)
        {
            string wantedName = picked[s][i];
            int? next = null;
            // Looks at most blend frames ahead for the first frame whose voted name differs; blend
            // = 0 never looks and gives no adjustment.
            for (int j = i + 1; j < Math.Min(picked[s].Count, i + blend + 1); j++)
                if (picked[s][j] != wantedName) { next = j; break; }
            var adjust = new Dictionary<string, double>();
            if (next != null)
            {
                // Weight grows as the change nears: with blend = 4, a change four frames ahead
                // gives 0.2 and one frame ahead gives 0.8.
                double k = 1.0 - (next.Value - i) / (blend + 1.0);
                var a = voc.Angles(wantedName, s);
                var b = voc.Angles(picked[s][next.Value], s);
                // Ordinal sort by bone, then kind, gives a fixed key order; a key missing from one
                // gesture counts as 0 degrees.
                foreach (var key in a.Keys.Union(b.Keys).OrderBy(t => t.Item1, StringComparer.Ordinal).ThenBy(t => t.Item2, StringComparer.Ordinal))
                {
                    double d = (b.GetValueOrDefault(key) - a.GetValueOrDefault(key)) * k;
                    if (Math.Abs(d) > 1e-6)
                        adjust[key.Item1[..^2] + "." + key.Item2] = Math.Round(d, 3);
                }
            }
            // Pick and Dist come from raw after the sameAsSeen copy but before gap filling and
            // voting, so they stay null for frames without that hand.
            var c = raw[s][i];
            return new HandChoice(wantedName, adjust, c?.Name, c == null ? null : Math.Round(c.Value.Dist, 2));
        }
    }
}
