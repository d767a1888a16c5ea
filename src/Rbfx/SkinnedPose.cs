/*
 * Fits a garment's vertices to scene bones by linear blend skinning. Create resolves each bone
 * name to a scene node, reads its rest matrix relative to the root node, inverts it and runs a
 * self-check. After that, Evaluate, CaptureSkin with EvaluateWith, and SkinMatricesAppSpace each
 * read the bones' current root-relative matrices and combine them with the stored rest inverses.
 * All matrices follow the System.Numerics row-vector convention, so a product A·B applies A first
 * and the translation sits in M41..M43.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using NorroRia.Pattern;

namespace NorroRia.Rbfx;

/// <summary>
/// 動物を立てて作った服・毛を RBFX の骨にかぶせる時の<b>姿勢の計算</b>。
///
/// 作った時の姿（服のテンプレート姿勢）を<b>差し引いて</b>、RBFX の骨の
/// <b>ルートのノードから見た</b>動きで頂点を動かす。
/// </summary>
public sealed class SkinnedPose
{
    private readonly ulong _rootNode;
    private readonly ulong[] _boneNodes;     // 骨ごとの「ルートのノードから見えるノード」
    private readonly string[] _rbfxBoneNames;
    /// <summary>
    /// Indexed like the bone names. A bone whose node was not found keeps the identity here and has
    /// node 0 in _boneNodes.
    /// </summary>
    private readonly Matrix4x4[] _rest;        // 骨ごとに、作った時の姿での「ルートから見た世界」
    private readonly Matrix4x4[] _restInverse; // 上の逆。これを掛けると作った時の頂点に戻る
    /// <summary>
    /// Stored with X negated relative to the input to Create. Evaluate, EvaluateWith and the
    /// self-check all work in this space.
    /// </summary>
    private readonly Vector3[] _restVertices;
    /// <summary>
    /// Holds four influences per vertex, flat: vertex v uses slots v*4 to v*4+3, with the matching
    /// entries in _weights.
    /// </summary>
    private readonly int[] _indices;
    private readonly float[] _weights;

    public int VertexCount => _restVertices.Length;

    /// <summary>骨ごとの、ルートから見えた名前（L/R を合わせたあと）。姿勢スナップショットの順と同じ</summary>
    public IReadOnlyList<string> RbfxBoneNames => _rbfxBoneNames;

    /// <summary>自己検査。作った姿のままで合成すると元に戻るので、0 に近い値になる（cm）</summary>
    public double SelfCheckCm { get; private set; }

    private SkinnedPose(ulong rootNode, ulong[] nodes, string[] names,
        Matrix4x4[] rest, Matrix4x4[] restInverse, Vector3[] restVertices,
        int[] indices, float[] weights)
    {
        _rootNode = rootNode;
        _boneNodes = nodes;
        _rbfxBoneNames = names;
        _rest = rest;
        _restInverse = restInverse;
        _restVertices = restVertices;
        _indices = indices;
        _weights = weights;
    }

    /// <summary>
    /// 作る。RBFX の骨の本名を<b>骨の姿勢スナップショットの順で</b>渡す。
    ///
    /// 名前の末尾 _L/_R は、入れ替えた名前も渡した骨の中にあれば入れ替える。
    ///
    /// ノードが見つからない骨は、姿勢の合成から外す（外したことは note に書く）。
    /// 重みが載っている骨が見つからない時は作らない。
    /// </summary>
    public static SkinnedPose Create(ulong rootNode, IReadOnlyList<string> seedBoneNames,
        IReadOnlyList<Vec3> appSpaceRestVertices, int[] indices, float[] weights,
        out string note)
    {
        note = string.Empty;

        // Holds the unswapped seed names so SwapSide swaps only when the opposite side was also
        // passed in.
        var seed = new HashSet<string>(seedBoneNames, StringComparer.Ordinal);
        var boneNodes = new ulong[seedBoneNames.Count];
        var boneNames = new string[seedBoneNames.Count];
        var rest = new Matrix4x4[seedBoneNames.Count];
        var restInv = new Matrix4x4[seedBoneNames.Count];
        // 頂点の重みが載っている骨。重みが無い骨は見つからなくても影響しない
        var weighted = new bool[seedBoneNames.Count];
        // Walks the flat influence arrays and marks every bone index that has a positive weight.
        // Out-of-range indices are ignored here, the same way Evaluate ignores them.
        for (int v = 0; v < indices.Length && v < weights.Length; v++)
            if (weights[v] > 0 && indices[v] >= 0 && indices[v] < weighted.Length) weighted[indices[v]] = true;

        int swapped = 0;
        var missing = new List<string>();      // 重みが載っているのに見つからない（これは止める）
        var unused = new List<string>();       // 重みが載っていない
        // If the root cannot be read, every relative matrix would be meaningless, so nothing is
        // built.
        if (!TryRootInverse(rootNode, out var rootInv))
        {
            note = "ルートのノードの世界変換を読めない";
            return null;
        }
        for (int i = 0; i < seedBoneNames.Count; i++)
        {
            // The swap happens whenever both sides are present. For example, seed
            // ["Arm_L","Arm_R"] gives names ["Arm_R","Arm_L"], so each slot reads the opposite
            // side's node.
            var name = SwapSide(seedBoneNames[i], seed);
            if (name != seedBoneNames[i]) swapped++;
            boneNames[i] = name;
            rest[i] = restInv[i] = Matrix4x4.Identity;
            ulong node = 0;
            // Any of three failures drops the bone: the name lookup, reading its world matrix, or
            // inverting the rest matrix.
            if (!WigAttacher.TryFindNodeByName(rootNode, name, out node, 24)
                || !TryRelativeMatrix(node, rootInv, out rest[i])
                || !Matrix4x4.Invert(rest[i], out restInv[i]))
            {
                // Resets to identity because the failed Invert or TryRelativeMatrix may have
                // written into the slot.
                rest[i] = restInv[i] = Matrix4x4.Identity;
                (weighted[i] ? missing : unused).Add(name);
                continue;
            }
            boneNodes[i] = node;
        }
        // Only bones that carry weight stop creation. Unweighted failures are just listed in the
        // note.
        if (missing.Count > 0)
        {
            note = $"**重みが載っている骨のノードが {missing.Count}本 見つからない**: " +
                   string.Join(",", missing.Take(8)) + $"（全{seedBoneNames.Count}本）";
            return null;
        }

        var restV = appSpaceRestVertices
            .Select(v => new Vector3((float)-v.X, (float)v.Y, (float)v.Z)).ToArray();
        var pose = new SkinnedPose(rootNode, boneNodes, boneNames, rest, restInv, restV, indices, weights);
        // 作った姿のままで合成すると元に戻るはず
        var check = pose.Evaluate();
        double worst = 0;
        for (int i = 0; i < check.Length; i++)
            worst = Math.Max(worst, Vector3.Distance(check[i], restV[i]));
        pose.SelfCheckCm = worst;

        note = $"骨 {seedBoneNames.Count}本中 重みが載っているのは {weighted.Count(x => x)}本（L/R を入れ替えた {swapped}本）"
             + (unused.Count > 0 ? $"／ノードが無い骨 {unused.Count}本（重み0なので支障なし）: " +
                                   string.Join(",", unused.Take(8)) : "")
             + $"／静止での自己検査 {worst:F6}cm（0 のはず）";
        return pose;
    }

    /// <summary>今の姿で、作った時の頂点を動かした数（App 空間）</summary>
    public Vector3[] Evaluate()
    {
        // Caches one skin matrix per bone inside a single Evaluate call. It is cleared each call,
        // so a bone shared by many vertices is read from the scene only once per call.
        _skin ??= new Matrix4x4[_boneNodes.Length];
        _skinKnown ??= new bool[_boneNodes.Length];

        // 骨ごとの行列は、そのコマで最初に使われた時だけ作る
        Array.Clear(_skinKnown);

        // The return value is ignored, so a failed root read does not stop evaluation.
        TryRootInverse(_rootNode, out var rootInv);

        var output = new Vector3[_restVertices.Length];
        for (int v = 0; v < _restVertices.Length; v++)
        {
            var p = _restVertices[v];
            float x = 0, y = 0, z = 0, sum = 0;
            // Blends up to four influences, then divides by the sum of the weights used. For
            // example, weights 0.5 and 0.3 with nothing else give each bone's transformed point
            // times 0.5 or 0.3, divided by 0.8. If no influence applies, the vertex keeps its rest
            // position.
            for (int k = 0; k < 4; k++)
            {
                float w = _weights[v * 4 + k];
                if (w <= 0) continue;
                int b = _indices[v * 4 + k];
                if (b < 0 || b >= _boneNodes.Length) continue;
                if (!_skinKnown[b])
                {
                    _skinKnown[b] = true;
                    // 作った時の形の逆を掛けてから、今の姿を掛ける
                    _skin[b] = TryRelativeMatrix(_boneNodes[b], rootInv, out var g)
                        ? Matrix4x4.Multiply(_restInverse[b], g)
                        : _restInverse[b];
                }
                ref var m = ref _skin[b];
                // This is the point transformed as a row vector: p·M plus the translation row.
                x += (p.X * m.M11 + p.Y * m.M21 + p.Z * m.M31 + m.M41) * w;
                y += (p.X * m.M12 + p.Y * m.M22 + p.Z * m.M32 + m.M42) * w;
                z += (p.X * m.M13 + p.Y * m.M23 + p.Z * m.M33 + m.M43) * w;
                sum += w;
            }
            if (sum > 1e-6f) output[v] = new Vector3(x / sum, y / sum, z / sum);
            else output[v] = p;
        }
        return output;
    }

    /// <summary>
    /// 骨ごとの姿勢（作った時の形の逆 × 今の姿）を取る。
    /// ノードが読めない骨は作った時の形の逆のまま。<see cref="EvaluateWith"/> に渡す。
    /// </summary>
    public Matrix4x4[] CaptureSkin()
    {
        TryRootInverse(_rootNode, out var rootInv);
        var skin = new Matrix4x4[_boneNodes.Length];
        for (int b = 0; b < skin.Length; b++)
        {
            // Snapshots the same matrices Evaluate builds, so EvaluateWith can reuse them without
            // touching the scene. A bone whose handle is invalid falls back to rest⁻¹.
            skin[b] = RbfxMauiHost.Native.RbfxSceneUtilities.IsHandleValid(_boneNodes[b])
                && TryRelativeMatrix(_boneNodes[b], rootInv, out var g)
                ? Matrix4x4.Multiply(_restInverse[b], g)
                : _restInverse[b];
        }
        return skin;
    }

    /// <summary>ハンドルはあるのに世界位置を読めなくなった骨の数と、ルートがそうなったか</summary>
    public (int Dead, bool RootDead) DeadBones()
    {
        int dead = 0;
        // Counts bones whose handle is still valid but whose world position read returns a nonzero
        // status.
        for (int b = 0; b < _boneNodes.Length; b++)
            if (RbfxMauiHost.Native.RbfxSceneUtilities.IsHandleValid(_boneNodes[b])
                && RbfxMauiHost.Native.RbfxBridge.NodeGetWorldPosition(_boneNodes[b], out _) != 0) dead++;
        bool rootDead = RbfxMauiHost.Native.RbfxSceneUtilities.IsHandleValid(_rootNode)
            && RbfxMauiHost.Native.RbfxBridge.NodeGetWorldPosition(_rootNode, out _) != 0;
        return (dead, rootDead);
    }

    /// <summary><see cref="CaptureSkin"/> で取った骨の姿勢で、作った時の頂点を動かす（App 空間）</summary>
    public Vector3[] EvaluateWith(Matrix4x4[] skin)
    {
        var output = new Vector3[_restVertices.Length];
        for (int v = 0; v < _restVertices.Length; v++)
        {
            var p = _restVertices[v];
            float x = 0, y = 0, z = 0, sum = 0;
            for (int k = 0; k < 4; k++)
            {
                float w = _weights[v * 4 + k];
                if (w <= 0) continue;
                int b = _indices[v * 4 + k];
                // The bounds check uses the length of the passed array, so a shorter snapshot
                // simply skips the extra bones.
                if (b < 0 || b >= skin.Length) continue;
                ref var m = ref skin[b];
                x += (p.X * m.M11 + p.Y * m.M21 + p.Z * m.M31 + m.M41) * w;
                y += (p.X * m.M12 + p.Y * m.M22 + p.Z * m.M32 + m.M42) * w;
                z += (p.X * m.M13 + p.Y * m.M23 + p.Z * m.M33 + m.M43) * w;
                sum += w;
            }
            if (sum > 1e-6f) output[v] = new Vector3(x / sum, y / sum, z / sum);
            else output[v] = p;
        }
        return output;
    }

    /// <summary>
    /// 骨ごとの姿勢（作った時の形の逆 × 今の姿）を、App 空間（x を反転）に直して
    /// 骨ごとに 12 個ずつ並べる。
    /// diag(-1,1,1) · (rest⁻¹ · world) · diag(-1,1,1) の 3 行と平行移動を行ごとに入れる。
    /// ノードが読めない骨は単位行列。
    /// </summary>
    public float[] SkinMatricesAppSpace()
    {
        var columns = new float[_boneNodes.Length * 12];
        TryRootInverse(_rootNode, out var rootInv);
        for (int b = 0; b < _boneNodes.Length; b++)
        {
            // Unlike CaptureSkin, a bone that cannot be read gives the identity here, not rest⁻¹.
            var g = RbfxMauiHost.Native.RbfxSceneUtilities.IsHandleValid(_boneNodes[b])
                && TryRelativeMatrix(_boneNodes[b], rootInv, out var value)
                ? Matrix4x4.Multiply(_restInverse[b], value)
                : Matrix4x4.Identity;
            // Writes twelve floats per bone, row by row: three rotation rows, then translation.
            // Conjugating with diag(-1,1,1) negates each entry where exactly one of the row and
            // column is X, which is M12, M13, M21, M31 and M41. For example, a translation of
            // (2,0,0) becomes (-2,0,0).
            int o = b * 12;
            columns[o] = (float)g.M11; columns[o + 1] = (float)-g.M12; columns[o + 2] = (float)-g.M13;
            columns[o + 3] = (float)-g.M21; columns[o + 4] = (float)g.M22; columns[o + 5] = (float)g.M23;
            columns[o + 6] = (float)-g.M31; columns[o + 7] = (float)g.M32; columns[o + 8] = (float)g.M33;
            columns[o + 9] = (float)-g.M41; columns[o + 10] = (float)g.M42; columns[o + 11] = (float)g.M43;
        }
        return columns;
    }

    /// <summary>
    /// 作った時の頂点から一番大きく動いた頂点の x と、その動き（cm）を返す。確認用の値。
    /// </summary>
    public (float MovedX, float MaxMoveCm) MovedSideX()
    {
        // Runs a full Evaluate, so the scene is read again. The X reported is in the same negated
        // space as the rest vertices.
        var now = Evaluate();
        float movedX = 0, maxMove = 0;
        for (int i = 0; i < now.Length; i++)
        {
            float move = Vector3.Distance(now[i], _restVertices[i]);
            if (move > maxMove)
            {
                maxMove = move;
                movedX = now[i].X;
            }
        }
        return (movedX, maxMove);
    }

    private Matrix4x4[] _skin;
    private bool[] _skinKnown;

    /// <summary>
    /// 名前の末尾 _L/_R を入れ替える。入れ替えた名前が骨の一覧に無ければそのまま返す。
    /// </summary>
    private static string SwapSide(string name, HashSet<string> skeleton)
    {
        // Only a final "_L" or "_R" is considered. Names shorter than two characters are returned
        // unchanged.
        if (name.Length < 2) return name;
        var tail = name[^2..];
        if (tail != "_L" && tail != "_R") return name;
        var flipped = name[..^2] + (tail == "_L" ? "_R" : "_L");
        return skeleton.Contains(flipped) ? flipped : name;
    }

    /// <summary>ルートのノードの世界変換の逆。ルートのハンドルが無効なら単位行列</summary>
    private static bool TryRootInverse(ulong root, out Matrix4x4 inverse)
    {
        // An invalid root handle leaves the identity and reports success, so bone matrices are
        // then used in world space.
        inverse = Matrix4x4.Identity;
        if (!RbfxMauiHost.Native.RbfxSceneUtilities.IsHandleValid(root)) return true;
        return TryWorldMatrix(root, out var m) && Matrix4x4.Invert(m, out inverse);
    }

    /// <summary>
    /// ルートのノードから見た姿勢（ノードの世界変換 × ルートの世界変換の逆）。
    /// </summary>
    private static bool TryRelativeMatrix(ulong node, in Matrix4x4 rootInverse, out Matrix4x4 m)
    {
        if (TryWorldMatrix(node, out var world))
        {
            // Applies the node's world transform first, then the root's inverse, which expresses
            // the node in the root's frame.
            m = Matrix4x4.Multiply(world, rootInverse);
            return true;
        }
        m = Matrix4x4.Identity; return false;
    }

    private static bool TryWorldMatrix(ulong node, out Matrix4x4 m)
    {
        m = Matrix4x4.Identity;
        // A nonzero status from either read means failure. The matrix is then the rotation from
        // the quaternion with the world position as its translation row, and it has no scale.
        if (RbfxMauiHost.Native.RbfxBridge.NodeGetWorldPosition(node, out var position) != 0) return false;
        if (RbfxMauiHost.Native.RbfxBridge.NodeGetWorldRotation(node, out var rot) != 0) return false;
        m = Matrix4x4.CreateFromQuaternion(
            new Quaternion(rot.X, rot.Y, rot.Z, rot.W));
        m.M41 = position.X; m.M42 = position.Y; m.M43 = position.Z;
        return true;
    }


    public bool TryRestMatrix(string seedBoneName, out Matrix4x4 rest)
    {
        rest = Matrix4x4.Identity;
        // Swaps against the already-resolved names, then returns the first slot with that name and
        // a valid handle.
        var skeleton = new HashSet<string>(_rbfxBoneNames, StringComparer.Ordinal);
        var name = SwapSide(seedBoneName, skeleton);
        for (int i = 0; i < _rbfxBoneNames.Length; i++)
            if (_rbfxBoneNames[i] == name && RbfxMauiHost.Native.RbfxSceneUtilities.IsHandleValid(_boneNodes[i]))
            { rest = _rest[i]; return true; }
        return false;
    }

    /// <summary>
    /// Reads one named node's current matrix relative to the root without building a pose. It uses
    /// the same lookup and depth value as Create.
    /// </summary>
    public static bool TryNodeRelativeMatrix(ulong rootNode, string rbfxBoneName, out Matrix4x4 rest)
    {
        rest = Matrix4x4.Identity;
        return TryRootInverse(rootNode, out var rootInv)
            && WigAttacher.TryFindNodeByName(rootNode, rbfxBoneName, out var node, 24)
            && TryRelativeMatrix(node, rootInv, out rest);
    }
}
