/*
 * Geometry, material and concurrency helpers for SceneAssembler. World transforms are read from
 * nodes through RbfxBridge, and triangles are judged flipped by comparing face normals before and
 * after their vertices move. The material builders write XML material files and load them by path,
 * while ApplyColor and ApplyDressParameters recolour loaded materials and count each success in a
 * shared counter. WorkDirGate lets only one build per name run at a time and counts waits and
 * overlaps, and DrawProbe carries per-draw statistics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security;
using NorroRia.Bake;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>
    /// 並びから <paramref name="max"/> 個ほどになるよう、等間隔に間引いて残す。
    /// </summary>
    internal static T[] KeepEvery<T>(IReadOnlyList<T> a, int max)
    {
        // The stride is the ceiling of Count / max, at least 1, so no more than max items are
        // kept. For example, 10 items with max 3 give step (10 + 2) / 3 = 4 and keep indices 0, 4
        // and 8. An empty list gives an empty array.
        int step = System.Math.Max(1, (a.Count + max - 1) / max);
        var r = new List<T>();
        for (int i = 0; i < a.Count; i += step) r.Add(a[i]);
        return r.ToArray();
    }

    /// <summary>
    /// ノードの世界での位置・回転・拡大を読む。ノードが無効か、どれか 1 つでも読めなければ false。
    /// </summary>
    internal static bool TryGetWorldTransform(
        ulong node,
        out System.Numerics.Vector3 origin,
        out System.Numerics.Quaternion rot,
        out System.Numerics.Vector3 scale)
    {
        // Outputs are set to the identity transform first, so every false return leaves position
        // zero, no rotation and unit scale.
        origin = System.Numerics.Vector3.Zero;
        rot = System.Numerics.Quaternion.Identity;
        scale = System.Numerics.Vector3.One;
        if (!RbfxSceneUtilities.IsHandleValid(node))
        { return false; }
        // The reads short-circuit: a failed position read skips rotation and scale, and a partial
        // read is dropped rather than returned.
        if (RbfxBridge.NodeGetWorldPosition(node, out var p) != RbfxApiResult.Ok
            || RbfxBridge.NodeGetWorldRotation(node, out var q) != RbfxApiResult.Ok
            || RbfxBridge.NodeGetWorldScale(node, out var s) != RbfxApiResult.Ok)
        { return false; }
        // Copies the bridge's vector and quaternion values into System.Numerics types, keeping the
        // X, Y, Z, W order.
        origin = new(p.X, p.Y, p.Z);
        rot = new(q.X, q.Y, q.Z, q.W);
        scale = new(s.X, s.Y, s.Z);
        return true;
    }

    /// <summary>
    /// 骨の世界での回転(先祖をたどって積んだもの)。一度求めた値は覚えておく。
    /// </summary>
    static Quaternion GlobalRotation(int i, ref SkeletonScope bones)
        => bones.@global.TryGetValue(bones.names[i], out var cached) ? cached
            : (bones.@global[bones.names[i]] = bones.parents[i] >= 0 && bones.parents[i] != i
                ? GlobalRotation(bones.parents[i], ref bones) * (bones.local.TryGetValue(bones.names[i], out var r) ? r.Item1 : Quaternion.Identity)
                : (bones.local.TryGetValue(bones.names[i], out var r0) ? r0.Item1 : Quaternion.Identity));

    /// <summary>
    /// 三角形が元の向きから裏返ったか。頂点が動いていなければ、また元の面が潰れていれば false。
    /// </summary>
    static bool IsFlipped(int a0, int b0, int c0, Vector3[] q, int qa, int qb, int qc, ref MeshScope a)
    {
        // Only corners a0, b0 and c0 are compared with their originals; if none moved, the
        // triangle cannot have turned over.
        bool changed = a.orig[a0] != q[a0] || a.orig[b0] != q[b0] || a.orig[c0] != q[c0];
        if (!changed)
        {
            return false;
        }

        // The original normal always uses a0, b0, c0, while the current one uses qa, qb, qc, so a
        // caller may measure the current face at other indices into q.
        var (oNx, oNy, oNz) = FaceNormal(a.orig[a0], a.orig[b0], a.orig[c0]);
        var (nNx, nNy, nNz) = FaceNormal(q[qa], q[qb], q[qc]);
        // A squared length below 1e-12 means the original face had almost no area and no reliable
        // direction, so it is never reported as flipped.
        if (oNx * oNx + oNy * oNy + oNz * oNz < 1e-12)
        {
            return false;
        }

        // A negative dot product means the normal turned more than 90 degrees; a current face
        // collapsed to zero area gives 0 and counts as not flipped.
        return oNx * nNx + oNy * nNy + oNz * nNz < 0;
    }

    /// <summary>
    /// 三角形の(正規化していない)法線。
    /// </summary>
    internal static (double, double, double) FaceNormal(Vector3 p0, Vector3 p1, Vector3 p2)
    {
        // Edges are taken in double precision, and the cross product's length is twice the
        // triangle's area with its direction set by corner order. For example, (0,0,0), (1,0,0),
        // (0,1,0) gives (0, 0, 1).
        double ax = p1.X - p0.X, ay = p1.Y - p0.Y, az = p1.Z - p0.Z;
        double bx = p2.X - p0.X, by = p2.Y - p0.Y, bz = p2.Z - p0.Z;
        return (ay * bz - az * by, az * bx - ax * bz, ax * by - ay * bx);
    }

    /// <summary>
    /// 添字 <paramref name="t"/> から始まる三角形が裏返ったか。
    /// </summary>
    static bool IsTriangleFlipped(int t, Vector3[] q, ref MeshScope a)
        => IsFlipped((int)a.idx[t], (int)a.idx[t + 1], (int)a.idx[t + 2], q, (int)a.idx[t], (int)a.idx[t + 1], (int)a.idx[t + 2], ref a);

    /// <summary>
    /// 三角形の 3 頂点のうち、開口部からの高さがいちばん低いもの。
    /// </summary>
    static float MinHeightAboveOpening(int t, ref HairHideScope a, ref MeshScope b)
        => MathF.Min(a.hide.HeightAboveOpening(b.orig[(int)b.idx[t]]),
            MathF.Min(a.hide.HeightAboveOpening(b.orig[(int)b.idx[t + 1]]),
                a.hide.HeightAboveOpening(b.orig[(int)b.idx[t + 2]])));

    /// <summary>
    /// 裏返った場所の内訳(前・横・後ろ)を文字にする。
    /// </summary>
    static string FlipWhereText(int i, ref FlipScope a)
        => $"前 {a.flipWhere[i, 0]}・横 {a.flipWhere[i, 1]}・後ろ {a.flipWhere[i, 2]}";

    /// <summary>
    /// DressTint の材質ファイルを書いて読み込む。<paramref name="shade"/> が 1 未満なら後ろ面用、
    /// <paramref name="debug"/> なら色を目立つ色にする。
    /// </summary>
    static bool TryCreateDressMaterial(float shade, bool debug, out ulong handle, ref MaterialScope a)
    {
        string d = a.dir;
        // Every call writes a new file: the tick count keeps names apart, and the suffix is back
        // when shade is below 1, otherwise front.
        string path = Path.Combine(d, $"{a.nodeName}_{DateTime.UtcNow.Ticks}_{(shade < 1f ? "back" : "front")}.material.xml");
        var (rr, rg, rb) = DressTextures.RibbonColor(a.colorSrgb);
        // Texture names pass through SecurityElement.Escape so quotes or ampersands cannot break
        // the XML attribute, and numbers use the invariant culture so no decimal comma appears. In
        // debug, shade is ignored and MatDiffColor is 1 0 1 1; otherwise shade 0.5 writes 0.5 0.5
        // 0.5 1.
        File.WriteAllText(path,
            "<material>\n" +
            "    <technique name=\"Techniques/DressTint.xml\" />\n" +
            "    <texture unit=\"diffuse\" name=\"" + SecurityElement.Escape(a.texture.CoatPath) + "\" />\n" +
            "    <texture unit=\"normal\" name=\"" + SecurityElement.Escape(a.texture.NormalPath) + "\" />\n" +
            FormattableString.Invariant($"    <parameter name=\"DressColor\" value=\"{a.colorSrgb.X} {a.colorSrgb.Y} {a.colorSrgb.Z} 0\" />\n") +
            FormattableString.Invariant($"    <parameter name=\"DressRibbon\" value=\"{rr} {rg} {rb} 0\" />\n") +
            "    <shader vsdefines=\"PBR\" psdefines=\"PBR ALPHAMASK\" />\n" +
            (debug
                ? "    <parameter name=\"MatDiffColor\" value=\"1 0 1 1\" />\n"
                : $"    <parameter name=\"MatDiffColor\" value=\"{shade.ToString(CultureInfo.InvariantCulture)} {shade.ToString(CultureInfo.InvariantCulture)} {shade.ToString(CultureInfo.InvariantCulture)} 1\" />\n") +
            "    <parameter name=\"Roughness\" value=\"" + a.roughness.ToString(CultureInfo.InvariantCulture) + "\" />\n" +
            "    <parameter name=\"Metallic\" value=\"0\" />\n" +
            "    <parameter name=\"AlphaCutoff\" value=\"0.5\" />\n" +
            "    <cull value=\"ccw\" />\n" +
            "    <shadowcull value=\"none\" />\n" +
            "</material>\n");
        // The result reports only whether the engine loaded the file; the written file stays on
        // disk either way.
        return RbfxBridge.MaterialCreateFromPath(path, out handle) == RbfxApiResult.Ok;
    }

    /// <summary>
    /// 表と裏の材質に色を付ける。裏は <see cref="BackShade"/> を掛けた色(<see cref="BackDebugColor"/> のときは触らない)。
    /// </summary>
    static void ApplyColor(ulong front, ulong back, (float r, float g, float b) c, ref CountScope a)
    {
        // a.n counts successful colour writes, so each call adds 0, 1 or 2; an invalid handle is
        // skipped without calling the bridge.
        if (RbfxSceneUtilities.IsHandleValid(front) && RbfxBridge.MaterialSetColorRgba(front, c.r, c.g, c.b, 1f) == RbfxApiResult.Ok)
        {
            a.n++;
        }

        // While BackDebugColor is set, the back material keeps its own colour and is not counted;
        // otherwise each channel is scaled by BackShade and alpha stays 1.
        if (RbfxSceneUtilities.IsHandleValid(back) && !BackDebugColor
            && RbfxBridge.MaterialSetColorRgba(back, c.r * BackShade, c.g * BackShade, c.b * BackShade, 1f) == RbfxApiResult.Ok)
        {
            a.n++;
        }
    }

    /// <summary>
    /// 材質の DressColor と DressRibbon を書き換える。両方とも書けたときだけ数える。
    /// </summary>
    static void ApplyDressParameters(ulong m, (float r, float g, float b) srgb, (float r, float g, float b) ribbon, ref CountScope a)
    {
        if (RbfxSceneUtilities.IsHandleValid(m))
        {
            // The non-short-circuit & runs both parameter writes even when the first fails, but
            // the count rises only when both return Ok.
            if (RbfxBridge.MaterialSetShaderParameterVector4(m, "DressColor", new RbfxVector4(srgb.r, srgb.g, srgb.b, 0f))
                    == RbfxApiResult.Ok
                & RbfxBridge.MaterialSetShaderParameterVector4(m, "DressRibbon", new RbfxVector4(ribbon.r, ribbon.g, ribbon.b, 0f))
                    == RbfxApiResult.Ok)
            {
                a.n++;
            }
        }
    }

    /// <summary>
    /// 殻を 1 片ぶん描く材質を作る。織があれば材質ファイルを書いて読み込み、なければ DefaultGrey を下敷きにする。
    /// </summary>
    bool TryCreateShellMaterial(float shade, float alpha, out ulong handle, ref ShellScope a, ref ShellFlags b)
    {
        // Textured shells get a written material file; untextured shells start from the engine's
        // DefaultGrey material and are changed in place.
        if (b.textured)
        {
            // Files go into a folder under the app cache named from the lowercased assembler name;
            // CreateDirectory does nothing when the folder already exists.
            string root = Path.Combine(FileSystem.CacheDirectory, _name.ToLowerInvariant() + "_shell");
            Directory.CreateDirectory(root);
            // Slashes in ItemId become underscores so the id stays a single file name, and the
            // ticks, current shell count and front/back suffix keep names apart.
            string path = Path.Combine(
                root,
                $"{a.shell.ItemId.Replace('/', '_')}"
                    + $"_{DateTime.UtcNow.Ticks}_{_shells.Count}_{(shade < 1f ? "back" : "front")}.material.xml");
            // Translucent shells use DiffAlpha and others use Diff. The colour is scaled by shade
            // while alpha is written unchanged, so R 0.8 with shade 0.5 writes 0.4.
            File.WriteAllText(path,
                "<material>\n" +
                "    <technique name=\"Techniques/"
                    + (b.translucent ? "DiffAlpha" : "Diff")
                    + ".xml\" />\n" +
                "    <texture unit=\"diffuse\" name=\""
                    + SecurityElement.Escape(a.texturePath)
                    + "\" />\n" +
                FormattableString.Invariant(
                    $"    <parameter name=\"MatDiffColor\" value=\"{a.material.R * shade} {a.material.G * shade} {a.material.B * shade} {alpha}\" />\n") +
                "    <cull value=\"ccw\" />\n" +
                "</material>\n");
            return RbfxBridge.MaterialCreateFromPath(path, out handle) == RbfxApiResult.Ok;
        }

        // Loading this base material is the only untextured step whose failure returns false.
        if (RbfxBridge.MaterialCreateFromPath("Materials/DefaultGrey.xml", out handle)
            != RbfxApiResult.Ok)
        {
            return false;
        }

        // If the transparent technique cannot be set, the bridge's last error is logged and the
        // shell keeps the default technique.
        if (b.translucent
            && RbfxBridge.MaterialSetTechnique(handle, "Techniques/LitTransparent.xml")
            != RbfxApiResult.Ok)
        {
            _log($"[{_name}] 殻 {a.shell.ItemId}: 半透明の技法を設定できない（err={RbfxBridge.GetLastError()}）");
        }

        // The results of the colour, roughness and cull-mode calls do not affect the return value,
        // which is true once the base material has loaded.
        RbfxBridge.MaterialSetColorRgba(
            handle, a.material.R * shade, a.material.G * shade, a.material.B * shade, alpha);
        RbfxBridge.MaterialSetFloat(handle, "Roughness", a.material.Roughness);
        RbfxBridge.MaterialSetCullMode(handle, 1);
        return true;
    }

    /// <summary>
    /// 同じ名前の組み立てを 1 本ずつ通す鍵。ATOI_BODY_SERIAL=0 で鍵を外せる(重なりの記録は続ける)。
    /// </summary>
    internal static class WorkDirGate
    {
        internal static int WaitedCount, OverlapCount;

        /// <summary>
        /// Each name gets one count-1 semaphore, created on first use under the Gates lock. Names
        /// are compared ignoring case, so names differing only in case share a gate.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, System.Threading.SemaphoreSlim> Gates = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// InFlight counts current holders per name and is kept even when the gate is off, so
        /// overlaps can still be seen.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> InFlight = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Any value other than exactly "0", including an unset variable, turns the gate on; the
        /// variable is read once when the class is initialised.
        /// </summary>
        internal static readonly bool On = System.Environment.GetEnvironmentVariable("ATOI_BODY_SERIAL") != "0";

        public static async System.Threading.Tasks.Task<System.IDisposable> EnterAsync(
            string name,
            string what,
            System.Action<string> log)
        {
            System.Threading.SemaphoreSlim? gate = null;
            if (On)
            {
                lock (Gates)
                {
                    if (!Gates.TryGetValue(name, out gate))
                    {
                        Gates[name] = gate = new System.Threading.SemaphoreSlim(1, 1);
                    }
                }

                // Wait(0) takes a free gate at once without logging; only a busy gate leads to the
                // timed asynchronous wait and a WaitedCount increment.
                if (!gate.Wait(0))
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    log($"[{name}] 同じ名前の組み立てが走っているので、終わるまで待つ（{what}）");
                    await gate.WaitAsync();
                    System.Threading.Interlocked.Increment(ref WaitedCount);
                    log($"[{name}] 先の組み立てを {sw.ElapsedMilliseconds} ms 待った（{what}）");
                }
            }
            // With the gate on, a holder lowers this count before releasing the gate, so a nonzero
            // count is seen here only when the gate is off.
            lock (InFlight)
            {
                InFlight.TryGetValue(name, out int n);
                if (n > 0)
                {
                    OverlapCount++;
                    log($"[{name}] 同じ名前の組み立てが重なった（{what}・中に {n} 本、鍵 {(On ? "あり" : "なし")}）");
                }

                InFlight[name] = n + 1;
            }

            // The caller must dispose the returned object; until it does, later callers with the
            // same name keep waiting on the gate.
            return new Releaser(name, gate);
        }

        sealed class Releaser : System.IDisposable
        {
            private readonly string _name;
            private readonly System.Threading.SemaphoreSlim? _gate;
            private int _done;

            public Releaser(string name, System.Threading.SemaphoreSlim? gate)
            {
                _name = name;
                _gate = gate;
            }

            public void Dispose()
            {
                // Exchange lets Dispose run its body once, so a second call neither lowers the
                // count again nor releases the semaphore twice.
                if (System.Threading.Interlocked.Exchange(ref _done, 1) != 0)
                {
                    return;
                }

                lock (WorkDirGate.InFlight)
                {
                    // The count is lowered before the gate is released, so the next holder finds
                    // zero and is not logged as an overlap; Max keeps the count from going below
                    // 0.
                    WorkDirGate.InFlight[_name] = System.Math.Max(0, WorkDirGate.InFlight.GetValueOrDefault(_name) - 1);
                }

                // The gate is null when gating was off at entry, and then there is nothing to
                // release.
                _gate?.Release();
            }
        }
    }

    public readonly partial record struct DrawProbe(
        bool Hidden,
        bool HasBody,
        bool BodyDrawn,
        bool SkinCut,
        int Cloth,
        int ClothDrawn,
        int ClothWrites,
        int ClothDrawnUnwritten,
        bool ClothStale,
        bool ShellStale,
        double ClothBonesMovedCm,
        double ShellBonesMovedCm,
        int Shells,
        int ShellsDrawn,
        int Cards,
        int CardsDrawn,
        bool WigDrawn,
        int Ears,
        int EarsDrawn,
        double ClothBodyGapCm);
}
