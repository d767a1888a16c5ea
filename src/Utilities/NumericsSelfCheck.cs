/*
 * Checks System.Numerics vector and quaternion results against component-wise formulas. It also
 * checks that Vector3, Quaternion and float values arrive unchanged through value parameters,
 * tuple and out returns, nullable returns and record members. Run draws seeded random inputs, and
 * every check reports through the local Note, which keeps only the largest error per label in a
 * dictionary. The second block uses its own Random and reuses a few float accumulators, resetting
 * them between loops. Finally it formats fixed results for rounding, remainder, casts, Atan2,
 * sorting and NaN, and joins everything into one line prefixed OK or **NG**.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace NorroRia.Utilities;

/// <summary>
/// System.Numerics の演算と、値渡し・戻り値・レコードでの値の受け渡しを手計算と照合する自己診断です。
/// ①幾何 ②タプル返し・Vector3? 返し・レコード構造体のメソッド ③Vector3×3 の後の float
/// ④Vector3 を 4 つ値渡し（4 つ目）⑤Quaternion 2 つの後の float ⑥Slerp の端 ⑦引数 8 個のレコード。
/// 結果は 1 行の文字列で返します。
/// </summary>
public static class NumericsSelfCheck
{
    // 値渡しの引数の並びを確かめるための関数。呼び出し側で畳み込まれないようインライン化を止めている。
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Vector3 Fourth(Vector3 a, Vector3 b, Vector3 c, Vector3 d) => d;
    /// <summary>
    /// Returns the third of four parameters; the loop at 247 checks it together with Fourth.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Vector3 Third(Vector3 a, Vector3 b, Vector3 c, Vector3 d) => c;
    /// <summary>
    /// Returns the last of three Vector3 parameters, so a wrong argument slot would hand back
    /// another vector.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Vector3 ThirdOf3(Vector3 a, Vector3 b, Vector3 c) => c;
    /// <summary>
    /// Returns x + y; the caller passes 1.25 and 2.5, so any result other than 3.75 means the
    /// floats after three vectors were read wrongly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static float FloatsAfter3(Vector3 a, Vector3 b, Vector3 c, float x, float y) => x + y;
    /// <summary>
    /// Returns the float that follows two quaternions unchanged, so the caller can compare it with
    /// what it passed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static float FloatAfter2Q(Quaternion a, Quaternion b, float s) => s;

    /// <summary>状態（中心・半径・距離・軸）を返すメソッドを、タプル返しと out 渡しの対で照合する。</summary>
    private readonly record struct ProbeStruct(Vector3 H, Vector3 T, Vector3 E1, Vector3 E2)
    {
        /// <summary>
        /// Each property is initialised from the positional parameter of the same name, so the
        /// primary constructor still fills it.
        /// </summary>
        public Vector3 H { get; init; } = H;
        public Vector3 T { get; init; } = T;
        public Vector3 E1 { get; init; } = E1;
        public Vector3 E2 { get; init; } = E2;

        /// <summary>中心・半径・距離・軸をタプルで返す形。</summary>
        public (Vector3 center, float segRadius, float dist, Vector3 axis) Probe( Vector3 p)
        {
            // Projects p onto H→T and clamps the fraction to [0.2, 1]. Example: H=(0,0,0),
            // T=(2,0,0), p=(0.2,1,0) gives 0.4/4=0.1, clamped to 0.2, so the center is (0.4,0,0).
            // A segment with squared length below 1e-6 uses fraction 0, which avoids dividing by
            // nearly zero. The returned radius is 1.5+0.5·cos(phi)+frac, so it always lies in [1,
            // 3].
            var ab = T - H; float lenSq = ab.LengthSquared();
            float frac = lenSq < 1e-6f ? 0f : Math.Clamp(Vector3.Dot(p - H, ab) / lenSq, 0.2f, 1f);
            var center = H + ab * frac; var d = p - center; float dist = d.Length();
            float phi = MathF.Atan2(Vector3.Dot(d, E2), Vector3.Dot(d, E1));
            return (center, 1.5f + 0.5f * MathF.Cos(phi) + frac, dist, ab);
        }

        /// <summary>同じ内容を成分ごとに計算して out で返す形。</summary>
        public void ProbeOut(Vector3 p, out Vector3 C, out float R,out float dist, out Vector3 axis)
        {
            // Repeats Probe's arithmetic component by component. Identical inputs should therefore
            // give the same center, radius, distance and axis, which isolates the tuple return
            // from the out parameters.
            float abX = T.X - H.X; float abY = T.Y - H.Y; float abZ = T.Z - H.Z;
            float lenSq = abX * abX + abY * abY + abZ * abZ;
            float frac = lenSq < 1e-6f ? 0f : Math.Clamp(((p.X - H.X) * abX + (p.Y - H.Y) * abY + (p.Z - H.Z) * abZ) / lenSq, 0.2f, 1f);
            float cx = H.X + abX * frac; float cy = H.Y + abY * frac; float cz = H.Z + abZ * frac;
            float dx = p.X - cx; float dy = p.Y - cy; float dz = p.Z - cz;
            dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            float phi = MathF.Atan2(dx * E2.X + dy * E2.Y + dz * E2.Z, dx * E1.X + dy * E1.Y + dz * E1.Z);
            C = new Vector3(cx, cy, cz); R = 1.5f + 0.5f * MathF.Cos(phi) + frac;
            axis = new Vector3(abX, abY, abZ);
        }

        /// <summary>t と phi をタプルで返す形と、out で返す形。</summary>
        public (float t, float phi) Local(Vector3 p)
        {
            // Same projection and clamp as Probe, returning only the fraction and the angle of the
            // offset in the E1/E2 plane.
            var ab = T - H; float lenSq = ab.LengthSquared();
            float tt = lenSq < 1e-6f ? 0f : Math.Clamp(Vector3.Dot(p - H, ab) / lenSq, 0.2f, 1f);
            var d = p - (H + ab * tt);
            return (tt, MathF.Atan2(Vector3.Dot(d, E2), Vector3.Dot(d, E1)));
        }
        /// <summary>
        /// Component-wise twin of Local, used to compare the tuple return with the out parameters.
        /// </summary>
        public void LocalOut(Vector3 p, out float t, out float phi)
        {
            float abX = T.X - H.X; float abY = T.Y - H.Y; float abZ = T.Z - H.Z;
            float lenSq = abX * abX + abY * abY + abZ * abZ;
            t = lenSq < 1e-6f ? 0f : Math.Clamp(((p.X - H.X) * abX + (p.Y - H.Y) * abY + (p.Z - H.Z) * abZ) / lenSq, 0.2f, 1f);
            float dx = p.X - (H.X + abX * t); float dy = p.Y - (H.Y + abY * t); float dz = p.Z - (H.Z + abZ * t);
            phi = MathF.Atan2(dx * E2.X + dy * E2.Y + dz * E2.Z, dx * E1.X + dy * E1.Y + dz * E1.Z);
        }

        /// <summary>null 返しと out＋bool 返しの対。</summary>
        public Vector3? ResolveNullable(Vector3 p)
        {
            // Yields null when p lies at or beyond the radius. Otherwise it returns the point at
            // distance R from the center along cos(phi)·E1+sin(phi)·E2.
            var (c, R, dist, _) = Probe(p);
            if (dist >= R) return null;
            float phi = Local(p).phi;
            return c + (E1 * MathF.Cos(phi) + E2 * MathF.Sin(phi)) * R;
        }
        /// <summary>
        /// Mirrors ResolveNullable through ProbeOut and LocalOut. r is set to default first, so the
        /// out value is defined even when false is returned.
        /// </summary>
        public bool TryResolve(Vector3 p, out Vector3 r)
        {
            ProbeOut(p, out var c, out var R, out var dist, out _);
            r = default;
            if (dist >= R) return false;
            LocalOut(p, out _, out var phi);
            float cs = MathF.Cos(phi), si = MathF.Sin(phi);
            float rx = E1.X * cs + E2.X * si, ry = E1.Y * cs + E2.Y * si, rz = E1.Z * cs + E2.Z * si;
            r = new Vector3(c.X + rx * R, c.Y + ry * R, c.Z + rz * R);
            return true;
        }

        /// <summary>両端の中点。</summary>
        public Vector3 Mid() => (H + T) * 0.5f;
    }

    /// <summary>配列と複数の Vector3 を持つレコード。</summary>
    private sealed record CapsuleLike(string Name, int Bone, Vector3 Head, Vector3 Tail,Vector3 E1, float[] R, int Bins, int Dirs);

    /// <summary>参照型のメンバーを含むレコード構造体。PhiVec はプロパティを直接、PhiLocal はローカルに写してから Dot を取る。</summary>
    private readonly record struct FieldStruct(Vector3 H, Vector3 T, Vector3 E1, Vector3 E2, object Cap)
    {
        /// <summary>プロパティの E1/E2 をそのまま使う計算。</summary>
        public float PhiVec(Vector3 dv)
        { return MathF.Atan2(Vector3.Dot(dv, E2), Vector3.Dot(dv, E1)); }
        /// <summary>E1/E2 をローカル変数に写してから使う計算。</summary>
        public float PhiLocal(Vector3 dv)
        { Vector3 a = E1, b = E2; return MathF.Atan2(Vector3.Dot(dv, b), Vector3.Dot(dv, a)); }
    }

    /// <summary>
    /// The same seed always produces the same inputs and results. With samples at 0 or below, no
    /// loop runs, no check is noted, and the result is OK with only the basic results.
    /// </summary>
    public static string Run(int samples = 2000, int seed = 12345)
    {
        var rnd = new Random(seed);
        var worst = new Dictionary<string, float>();
        // Yields values in [-1, 1).
        float R() => (float)(rnd.NextDouble() * 2 - 1);
        Vector3 V() => new(R(), R(), R());
        // Stores the error when the label is new or the error is larger, so each label keeps its
        // maximum over all samples.
        void Note(string name, float err)
        { if (!worst.TryGetValue(name, out var o) || err > o) worst[name] = err; }

        for (int i = 0; i < samples; i++)
        {
            var a = V(); var b = V(); var c = V();
            float dot = Vector3.Dot(a, b);
            float dot2 = a.X * b.X + a.Y * b.Y + a.Z * b.Z;
            Note("Dot", MathF.Abs(dot - dot2));
            // Built before cr, with Cross called inline; td2 uses the hand-computed cr2, so the
            // check covers constructing a vector from three Dot calls.
            var td = new Vector3(Vector3.Dot(c, a), Vector3.Dot(c, b), Vector3.Dot(c, Vector3.Cross(a, b)));
            var cr = Vector3.Cross(a, b);
            var cr2 = new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            Note("Cross", (cr - cr2).Length());
            var td2 = new Vector3(c.X * a.X + c.Y * a.Y + c.Z * a.Z, c.X * b.X + c.Y * b.Y + c.Z * b.Z, c.X * cr2.X + c.Y * cr2.Y + c.Z * cr2.Z);
            Note("new Vector3(Dot,Dot,Dot)", (td - td2).Length());
            float m00 = R(), m01 = R(), m02 = R(), m10 = R(), m11 = R(), m12 = R(), m20 = R(), m21 = R(), m22 = R(), tx = R(), ty = R(), tz = R();
            // Both sides use the same row-vector×3x3+translation expressions; the floats are just
            // stored before construction, so any difference comes from building the vector.
            var tr = new Vector3(a.X * m00 + a.Y * m10 + a.Z * m20 + tx, a.X * m01 + a.Y * m11 + a.Z * m21 + ty, a.X * m02 + a.Y * m12 + a.Z * m22 + tz);
            float rx = a.X * m00 + a.Y * m10 + a.Z * m20 + tx;
            float ry = a.X * m01 + a.Y * m11 + a.Z * m21 + ty;
            float rz = a.X * m02 + a.Y * m12 + a.Z * m22 + tz;
            Note("new Vector3(式,式,式)", MathF.Abs(tr.X - rx) + MathF.Abs(tr.Y - ry) + MathF.Abs(tr.Z - rz));
            float l = a.Length(); float l2 = MathF.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
            Note("Length", MathF.Abs(l - l2));
            // Skipped for lengths of 1e-3 or less, so the expected value never divides by a
            // near-zero length.
            if (l2 > 1e-3f) { var n = Vector3.Normalize(a); Note("Normalize", (n - a / l2).Length()); }

            // Quaternion.CreateFromAxisAngle と Vector3.Transform を手計算と照合する
            var axis = Vector3.Normalize(new Vector3(R() + 1.5f, R(), R()));
            // Angles lie in [-3, 3) radians.
            float angle = R() * 3f;
            var quat = Quaternion.CreateFromAxisAngle(axis, angle);
            float sinH = MathF.Sin(angle / 2f), cosH = MathF.Cos(angle / 2f);
            // The expected quaternion is (axis·sin(angle/2), cos(angle/2)).
            Note("CreateFromAxisAngle", MathF.Abs(quat.X - axis.X * sinH) + MathF.Abs(quat.Y - axis.Y * sinH) + MathF.Abs(quat.Z - axis.Z * sinH) + MathF.Abs(quat.W - cosH));
            var transformed = Vector3.Transform(b, quat);
            var cc = MathF.Cos(angle); var ss = MathF.Sin(angle);
            var kxv = new Vector3(axis.Y * b.Z - axis.Z * b.Y, axis.Z * b.X - axis.X * b.Z, axis.X * b.Y - axis.Y * b.X);
            float ad = axis.X * b.X + axis.Y * b.Y + axis.Z * b.Z;
            // Rodrigues' rotation formula: v·cosθ + (k×v)·sinθ + k·(k·v)·(1−cosθ).
            var manual = new Vector3(
                b.X * cc + kxv.X * ss + axis.X * ad * (1 - cc),
                b.Y * cc + kxv.Y * ss + axis.Y * ad * (1 - cc),
                b.Z * cc + kxv.Z * ss + axis.Z * ad * (1 - cc));
            Note("Transform(v,q)", (transformed - manual).Length());

            // クォータニオンの積（回転×回転）と、逆回転での打ち消し
            var qa = Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(R(), R() + 1.5f, R())), R() * 3f);
            // The product is compared with rotating b by quat first and then by qa.
            var qb = qa * quat;
            var viaProduct = Vector3.Transform(b, qb);
            var viaTwo = Vector3.Transform(Vector3.Transform(b, quat), qa);
            Note("Quaternion 積→Transform", (viaProduct - viaTwo).Length());
            // 成分を自分で掛ける式とも、掛ける順の両方で照合する
            float expW = qa.W * quat.X + qa.X * quat.W + qa.Y * quat.Z - qa.Z * quat.Y;
            float expX = qa.W * quat.Y - qa.X * quat.Z + qa.Y * quat.W + qa.Z * quat.X;
            float expY = qa.W * quat.Z + qa.X * quat.Y - qa.Y * quat.X + qa.Z * quat.W;
            float expZ = qa.W * quat.W - qa.X * quat.X - qa.Y * quat.Y - qa.Z * quat.Z;
            float errW = MathF.Abs(qb.X - expW) + MathF.Abs(qb.Y - expX) + MathF.Abs(qb.Z - expY) + MathF.Abs(qb.W - expZ);
            float expW2 = quat.W * qa.X + quat.X * qa.W + quat.Y * qa.Z - quat.Z * qa.Y;
            float expX2 = quat.W * qa.Y - quat.X * qa.Z + quat.Y * qa.W + quat.Z * qa.X;
            float expY2 = quat.W * qa.Z + quat.X * qa.Y - quat.Y * qa.X + quat.Z * qa.W;
            float expZ2 = quat.W * qa.W - quat.X * qa.X - quat.Y * qa.Y - quat.Z * qa.Z;
            float errW2 = MathF.Abs(qb.X - expW2) + MathF.Abs(qb.Y - expX2) + MathF.Abs(qb.Z - expY2) + MathF.Abs(qb.W - expZ2);
            Note("Quaternion 積の成分", MathF.Min(errW, errW2));
            // Rotating the already rotated b by the inverse must return b.
            var inv = Quaternion.Inverse(quat);
            var untrans = Vector3.Transform(transformed, inv);
            Note("Inverse→戻る", (untrans - b).Length());
            // Adding 1.5 to W keeps W at least 0.5, so the quaternion is never zero before
            // normalising.
            var nq = Quaternion.Normalize(new Quaternion(R(), R(), R(), R() + 1.5f));
            Note("Quaternion.Normalize", MathF.Abs(nq.Length() - 1f));

            // 加減乗除・Lerp・Atan2 の値域
            var mix = (a + b) * 0.5f - c / 2f;
            var mix2 = new Vector3((a.X + b.X) * 0.5f - c.X / 2f, (a.Y + b.Y) * 0.5f - c.Y / 2f, (a.Z + b.Z) * 0.5f - c.Z / 2f);
            Note("加減乗除", (mix - mix2).Length());
            var lerp = Vector3.Lerp(a, b, 0.3f);
            Note("Lerp", (lerp - (a + (b - a) * 0.3f)).Length());
            float at = MathF.Atan2(a.Y, a.X);
            // Records 0 inside [-π, π] and 1 outside, so an out-of-range value always exceeds the
            // 1e-3 limit.
            Note("Atan2 の範囲", at >= -MathF.PI && at <= MathF.PI ? 0f : 1f);
        }

        {
            // A separate generator seeded seed+1, so this block's inputs do not depend on how many
            // values the first loop drew.
            var rnd2 = new Random(seed + 1);
            float R2() => (float)(rnd2.NextDouble() * 2 - 1);

            // These accumulators keep a running maximum and are passed to Note once per loop. Some
            // are reused for later checks under unrelated labels.
            float errS = 0, errL = 0, errPhi = 0;
            float errR = 0, errNull = 0, errMid = 0;
            for (int i = 0; i < samples; i++) // タプル返し・out 渡し・Vector3? 返し・レコード構造体のメソッド
            {
                // The x offset lies in [0.5, 2.5), so the segment is never shorter than 0.5 and
                // the degenerate branch is not reached.
                var H = new Vector3(R2(), R2(), R2()); var T = H + new Vector3(R2() + 1.5f, R2(), R2());
                var v = new Vector3(R2(), R2(), R2()) * 3f;
                // E1 and E2 are perpendicular: (0,1,0.3)·(0,−0.3,1) = −0.3+0.3 = 0.
                var cap = new ProbeStruct(H, T, Vector3.Normalize(new Vector3(0f, 1f, 0.3f)), Vector3.Normalize(new Vector3(0f, -0.3f, 1f)));
                var pv = cap.Probe(v);
                cap.ProbeOut(v, out var oC, out var oR, out var oDist, out var oAxis);
                // The four differences are summed, so a mismatch in any element raises the error.
                errS = MathF.Max(errS, (pv.center - oC).Length() + MathF.Abs(pv.segRadius - oR) + MathF.Abs(pv.dist - oDist) + (pv.axis - oAxis).Length());
                var lc = cap.Local(v); cap.LocalOut(v, out var olt, out var ophi);
                errL = MathF.Max(errL, MathF.Abs(lc.t - olt) + MathF.Abs(lc.phi - ophi));
                var rn = cap.ResolveNullable(v); bool tr = cap.TryResolve(v, out var trv);
                // Scores 1 when one form yields a point and the other does not. When both succeed,
                // it scores the distance between the two points.
                if ((rn is null) != !tr) errNull = MathF.Max(errNull, 1f); else if (tr) errNull = MathF.Max(errNull, (rn.Value - trv).Length());
                // Mid should equal (H+T)/2 exactly as computed here.
                errR = MathF.Max(errR, (cap.Mid() - (H + T) * 0.5f).Length());
            }
            Note("タプル返し(Vector3,float,float,Vector3)", errS);
            Note("タプル返し(float,float)", errL);
            Note("Vector3? 返し", errNull);
            Note("record struct のメソッド", errR);

            for (int i = 0; i < samples; i++) // レコード構造体のプロパティを Dot に渡す形と、ローカルに写してから渡す形
            {
                var H = new Vector3(R2(), R2(), R2()); var T = H + new Vector3(R2() + 1.5f, R2(), R2());
                // The y component lies in [0.5, 2.5), so the vector is never zero before
                // normalising.
                var E1 = Vector3.Normalize(new Vector3(R2(), R2() + 1.5f, R2()));
                var E2 = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(T - H), E1));
                var v = new Vector3(R2(), R2(), R2()) * 3f;
                // The string fills the object-typed member, so the struct holds a reference
                // alongside the vectors.
                var cap = new FieldStruct(H, T, E1, E2, "x");
                float direct = cap.PhiVec(v);
                // axis holds the same angle computed component-wise from the local E1 and E2, and
                // both struct methods are compared with it.
                float axis = MathF.Atan2(v.X * E2.X + v.Y * E2.Y + v.Z * E2.Z, v.X * E1.X + v.Y * E1.Y + v.Z * E1.Z);
                errPhi = MathF.Max(errPhi, MathF.Abs(direct - axis));
                errMid = MathF.Max(errMid, MathF.Abs(cap.PhiLocal(v) - axis));
            }
            Note("record struct(参照つき)の E1/E2 を Dot", errPhi);
            Note("同じ値をローカルに写してから Dot", errMid);

            // Reset after their results were noted at 222–224, so the next loop starts from zero.
            errNull = 0; errS = 0; errL = 0;
            for (int i = 0; i < samples; i++)
            {
                var p = new Vector3(R2(), R2(), R2()); var q = new Vector3(R2(), R2(), R2());
                var r = new Vector3(R2(), R2(), R2()); var s = new Vector3(R2(), R2(), R2());
                // Both returned vectors are compared with the arguments in the same positions.
                errNull = MathF.Max(errNull, (Fourth(p, q, r, s) - s).Length() + (Third(p, q, r, s) - r).Length());
                errS = MathF.Max(errS, (ThirdOf3(p, q, r) - r).Length());
                // 1.25 + 2.5 is exactly 3.75 in float.
                errL = MathF.Max(errL, MathF.Abs(FloatsAfter3(p, q, r, 1.25f, 2.5f) - 3.75f));
            }
            Note("Vector3 を 4 つ値で渡す（4 つ目）", errNull);
            Note("Vector3 を 3 つ値で渡す（3 つ目）", errS);
            Note("Vector3 3 つの後の float", errL);

            // Reset once more, this time for the quaternion float and Slerp checks noted at
            // 279–281.
            errS = 0; // Slerp の端
            errL = 0;
            errNull = 0;
            for (int i = 0; i < samples; i++)
            {
                var qn = Quaternion.Normalize(new Quaternion(R2(), R2(), R2(), R2() + 1.5f));
                // i % 3 cycles ease through 0.25, 0.75 and 1.25.
                var qt = Quaternion.Normalize(new Quaternion(R2(), R2(), R2(), R2() + 1.5f)); float ease = 0.25f + 0.5f * (i % 3);
                errS = MathF.Max(errS, MathF.Abs(FloatAfter2Q(qn, qt, ease) - ease));
                // For these ease values, t0 is 0 and t1 is 1.
                float t0 = ease - ease, t1 = ease / ease;
                var at0 = Quaternion.Slerp(qn, qt, t0); var at1 = Quaternion.Slerp(qn, qt, t1);
                errNull = MathF.Max(errNull, MathF.Abs(at0.X - qn.X) + MathF.Abs(at0.Y - qn.Y) + MathF.Abs(at0.Z - qn.Z) + MathF.Abs(at0.W - qn.W));
                float e1 = MathF.Abs(at1.X - qt.X) + MathF.Abs(at1.Y - qt.Y) + MathF.Abs(at1.Z - qt.Z) + MathF.Abs(at1.W - qt.W);
                // q and −q describe the same rotation, so the end result is accepted against
                // either sign.
                float e2 = MathF.Abs(at1.X + qt.X) + MathF.Abs(at1.Y + qt.Y) + MathF.Abs(at1.Z + qt.Z) + MathF.Abs(at1.W + qt.W);
                errL = MathF.Max(errL, MathF.Min(e1, e2));
            }

            // One array is shared by every row, so the check at 277 can test that the record holds
            // that same reference.
            var ra = new float[4];
            for (int i = 0; i < samples; i++) // 引数 8 個のレコード
            {
                var hd = new Vector3(R2(), R2(), R2()); var tl = new Vector3(R2(), R2(), R2()); var e1r = new Vector3(R2(), R2(), R2());
                CapsuleLike row = new("x", i, hd, tl, e1r, ra, 6,12);
                // Note is called every iteration; it keeps the largest value, just as the
                // accumulator loops do.
                Note("record(参照,int,Vector3×3,配列,int,int) の Vector3", (row.Head - hd).Length() + (row.Tail - tl).Length() + (row.E1 - e1r).Length());
                // != on float[] compares references, so it scores 1 only if the record holds a
                // different array.
                Note("同 の int と配列", Math.Abs(row.Bone - i) + Math.Abs(row.Bins - 6) + Math.Abs(row.Dirs - 12) + (row.R != ra ? 1 : 0));
            }
            Note("Quaternion 2 つの後の float", errS);
            Note("Slerp(a,b,0)=a", errNull);
            Note("Slerp(a,b,1)=±b", errL);
        }

        // 基本処理の結果を並べて記録する
        var ci = CultureInfo.InvariantCulture;
        var basics = new List<string>();
        // MathF.Round rounds halves to even by default, giving 2, 4 and −2 for the first three
        // values.
        basics.Add($"Round(2.5)={MathF.Round(2.5f)} Round(3.5)={MathF.Round(3.5f)} Round(-2.5)={MathF.Round(-2.5f)} Round(0.49999997)={MathF.Round(0.49999997f)}");
        // Float % keeps the dividend's sign (−1.3 % 12 = −1.3), and casting to int truncates
        // toward zero (−0.7→0, −2.9999→−2).
        basics.Add(string.Format(ci, "fmod(-1.3,12)={0:0.000} fmod(197.3,12)={1:0.000} (int)(-0.7)={2} (int)2.9999={3} (int)(-2.9999)={4}", -1.3f % 12f, 197.3f % 12f, (int)-0.7f, (int)2.9999f, (int)-2.9999f));
        // These print about 0.7854, 2.3562, −2.3562, −0.7854 and 3.1416.
        basics.Add(string.Format(ci, "Atan2(1,1)={0:0.0000} Atan2(1,-1)={1:0.0000} Atan2(-1,-1)={2:0.0000} Atan2(-1,1)={3:0.0000} Atan2(0,-1)={4:0.0000}", MathF.Atan2(1, 1), MathF.Atan2(1, -1), MathF.Atan2(-1, -1), MathF.Atan2(-1, 1), MathF.Atan2(0, -1)));
        var arr = new List<float> { 3, 1, 2, 5, 4, 9, 7, 8, 6, 10 };
        arr.Sort();
        // The list sorts to 1..10. 10·0.95 = 9.5 truncates to 9, so the 95% point is arr[9] = 10;
        // the average is 5.5.
        basics.Add(string.Format(ci, "Sort={0} 95%点={1} Clamp(-1,0,5)={2} Clamp(7,0,5)={3} Avg={4:0.0}",
            string.Join(",", arr), arr[Math.Clamp((int)(arr.Count * 0.95f), 0, arr.Count - 1)], Math.Clamp(-1, 0, 5), Math.Clamp(7, 0, 5), arr.Average()));
        // 区画（角度を 12 区画に割り、正の値に寄せてから剰余を取る）
        float time = -0.3f;
        // Adding 192, a multiple of 12, makes the value positive before %. Example: time −0.3
        // gives −0.573+192 = 191.427, and 191.427 % 12 = 11.427, so d0 = 11 and d1 wraps to 0. The
        // round variant uses +12 then %12 instead: −1 becomes 11.
        float dp = (time / (MathF.PI * 2f) * 12f + 192f) % 12f;
        int d0 = (int)dp;
        int d1 = (d0 + 1) % 12;
        basics.Add(string.Format(ci, "区画 dp={0:0.0000} d0={1} d1={2} round={3}", dp, d0, d1, ((int)MathF.Round(time / (MathF.PI * 2f) * 12f) % 12 + 12) % 12));
        // Shows how comparisons, Max and Min behave when one operand is NaN.
        basics.Add(string.Format(ci, "NaN: IsNaN={0} NaN>1={1} Max(NaN,1)={2} Min(1,NaN)={3}", float.IsNaN(float.NaN), float.NaN > 1f, MathF.Max(float.NaN, 1f), MathF.Min(1f, float.NaN)));

        var lines = new List<string>();
        bool bad = false;
        foreach (var (name, err) in worst)
        {
            // A check fails when its worst error is above 1e-3, and one failure makes the whole
            // result NG.
            bool ng = err > 1e-3f;
            bad |= ng;
            lines.Add(string.Format(ci, "{0} {1:0.0e+0}{2}", name, err, ng ? "★NG" : ""));
        }
        // The summary gives the status, the sample count, each label's worst error in 0.0e+0 form
        // joined by "・", then the basic results joined by "／".
        return (bad ? "**NG**" : "OK") + $"（{samples} 組、許容 1e-3）：" + string.Join("・", lines)
            + "／基本処理：" + string.Join("／", basics);
    }
}
