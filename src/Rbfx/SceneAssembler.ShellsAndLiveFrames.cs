/*
 * Places head and shoe shells on the skinned body, recolours the garments already on screen, and
 * drives the live clothing each frame. AddShell builds a dynamic mesh, plus a reversed back copy
 * for open opaque shells, and keeps the rest shape and bone weights in a ShellOnBody so that
 * UpdateShells can pose it. Live garments follow a fixed order each frame: GatherLiveMatrices
 * stores the body's skin matrices in _liveM, EvaluateLive computes positions into each garment's
 * Buffer, and WriteLive pushes the buffers to the meshes and clears _liveM. Stage dumps, UV
 * stretch notes and back-face colours are inspection aids around that path.
 */
using System.Diagnostics;
using NorroRia.Bake;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// 三「数値から画面」— 体と上着と靴を組んで Rbfx の部品として作り、決まった入口（入れる・脱がす・一式）で出し入れする係。
/// </summary>
public sealed partial class SceneAssembler
{
    /// <summary>頭の殻を出す（記録した形は捨てず、出し直しに残す）</summary>
    public (bool Ok, string Message) AddShell(
        NorroRia.Appearance.BodyShellBuilder.Shell shell,
        NorroRia.Appearance.ShellMaterial material, string? texturePath = null,
        bool closedSurface = false, bool nearFace = false)
    {
        // Shells are skinned to the body, so the body and its pose must exist first. Each failure
        // returns a message instead of throwing.
        if (!HasBody) return (false, "先に人体を読むこと。");
        EnsureBodyPose();
        if (BodyPose == null) return (false, "体のスキニングを作れない");
        // An empty shell is reported as a failure, so no empty mesh is created.
        if (shell.VertexCount == 0 || shell.Indices.Length == 0)
            return (false, $"殻 {shell.ItemId} が空（範囲に頂点が無い）");

        // 【服の下は描かない】服に隠れる所の三角形を引いてから出す。
        string underNote = "";
        // When culling leaves no triangles, the call still succeeds but draws nothing, and the
        // note says why.
        if (shell.HideUnderCloth)
        {
            (shell, underNote) = DropUnderCloth(shell);
            if (shell.Indices.Length == 0) return (true, $"殻 {shell.ItemId}：全部が服の下で描かない{underNote}");
        }

        ulong mesh = 0, node = 0;
        try
        {
            float[]? uv = null;
            // Texturing needs a path, exactly two UV floats per vertex and an existing file.
            // Without all three, the mesh gets no texture coordinates and the message leaves out
            // the pattern.
            bool textured = texturePath != null
                            && shell.Uv != null && shell.Uv.Length == shell.VertexCount * 2
                            && File.Exists(texturePath);
            if (textured)
            {
                // 柄の繰り返しの長さ（cm）で UV を割る
                float f = (float)(1.0 / Math.Max(0.1, material.RepeatCm));
                uv = new float[shell.Uv.Length];
                for (int i = 0; i < uv.Length; i++) uv[i] = shell.Uv[i] * f;
            }
            // The || chain stops at the first call that does not return 0 and reports the bridge's
            // last error.
            if (RbfxBridge.DynamicMeshCreate((uint)shell.VertexCount, shell.Indices, out mesh,
                    uvs: uv) != 0
                || RbfxBridge.CreateNode($"{_name}Shell{_shells.Count}", out node) != 0
                || RbfxBridge.NodeAttachStaticModel(node, out ulong model) != 0
                || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != 0
                || !TrackDrawn(model, false, "殻"))
            {
                string err = RbfxBridge.GetLastError();
                ReleaseCardParts(mesh, node);
                return (false, $"殻を出せない（err={err}）");
            }

            // Opacity decides whether a back copy may be made and how the message describes the
            // shell.
            var translucent = !material.IsOpaque;
            // Builds the front or back material of this shell from its picture or flat colour.
            bool BakeShellMaterial(float shade, float alpha, out ulong handle)
            {
                var scope = new ShellScope { owner = this, shell = shell, texturePath = texturePath, material = material };
                var flags = new ShellFlags { textured = textured, translucent = translucent };
                return TryCreateShellMaterial(shade, alpha, out handle, ref scope, ref flags);
            }
            ulong back = 0, backMesh = 0;
            // 不透明で閉じていない殻は裏面も描く（穴から内側が見えるため）。
            if (BakeShellMaterial(1f, material.Opacity, out ulong paint))
            {
                RbfxBridge.StaticModelSetMaterialHandle(model, paint);
                if (!translucent && TwoSidedCloth && !closedSurface)
                {
                    // Swapping the second and third index of each triangle reverses its winding,
                    // so the copy shows the inside faces.
                    var flipped = new uint[shell.Indices.Length];
                    for (int i = 0; i + 2 < flipped.Length; i += 3)
                    {
                        flipped[i] = shell.Indices[i];
                        flipped[i + 1] = shell.Indices[i + 2];
                        flipped[i + 2] = shell.Indices[i + 1];
                    }
                    if (RbfxBridge.DynamicMeshCreate((uint)shell.VertexCount, flipped,
                            out backMesh, uvs: uv) == 0
                        && RbfxBridge.CreateNode($"{_name}Shell{_shells.Count}Back", out back) == 0
                        && RbfxBridge.NodeAttachStaticModel(back, out ulong bm) == 0
                        && RbfxBridge.DynamicMeshAttachToStaticModel(backMesh, bm) == 0
                        && TrackDrawn(bm, false, "殻"))
                    {
                        // The back gets its own material, darkened by BackShade at full opacity.
                        // If that bake fails, it shares the front paint instead, which is why the
                        // front paint is only destroyed afterwards.
                        if (BakeShellMaterial(BackShade, 1f, out ulong bp))
                        {
                            RbfxBridge.StaticModelSetMaterialHandle(bm, bp);
                            RbfxBridge.MaterialDestroy(bp);
                        }
                        else
                        {
                            RbfxBridge.StaticModelSetMaterialHandle(bm, paint);
                        }
                    }
                }

                // Released only after both models have been given their material.
                RbfxBridge.MaterialDestroy(paint);
            }

            // back stays 0 when no back copy was made.
            PlaceActorNode(node);
            PlaceActorNode(back);
            var tri = shell.Indices;
            // Rest shape, bone indices and weights let the shell be re-skinned on every pose.
            // Scratch holds three floats per vertex and Buffer one vector per vertex. HasSole is
            // true only when LiftCm is positive.
            var s = new ShellOnBody
            {
                ItemId = shell.ItemId,
                Node = node, Mesh = mesh,
                BackNode = back, BackMesh = backMesh,
                Rest = shell.RestXyz(),
                Idx = shell.BoneIndices, W = shell.BoneWeights,
                Scratch = new float[shell.VertexCount * 3],
                Buffer = new RbfxMauiHost.Native.RbfxVector3[shell.VertexCount],
                NearFace = nearFace,
                HasSole = shell.LiftCm > 0.0,
                HeelTiltDeg = shell.HeelTiltDeg,
                Tri = tri,
                Model = model,
                Opaque = !translucent,
            };
            // Adding the shell before UpdateShells lets that call include it straight away.
            _shells.Add(s);
            UpdateShells();
            return (true, $"殻 {shell.ItemId}：頂点 {shell.VertexCount}・三角形 {shell.TriangleCount}・" +
                          (translucent ? $"半透明 {material.Opacity:F2}" : "不透明") +
                          (textured ? $"・柄 {System.IO.Path.GetFileName(texturePath)}（{material.RepeatCm:0.#}cm）" : "") +
                          underNote);
        }
        catch (Exception ex)
        {
            // Any exception from the bridge or the array work becomes a failure message.
            if (!_shells.Any(x => x.Mesh == mesh)) ReleaseCardParts(mesh, node);
            return (false, "殻を出せない: " + ex.Message);
        }
    }

    public bool HasShells => _shells.Count > 0;
    /// <summary>
    /// True when any shell was added with nearFace set.
    /// </summary>
    public bool HasFaceShells => _shells.Any(s => s.NearFace);

    /// <summary>出ている殻の品目（描画の見通し表の絞り込みに使う）</summary>
    public IReadOnlyList<string> ShellIds => _shells.Select(s => s.ItemId).ToList();

    public double ShellUpdateMs { get; private set; }
    // --- 上着の色を変える（幾何は着た後に変える） ---

    public int SetGarmentColors(Func<string, (float R, float G, float B)> color)
    {
        // n counts the material updates reported by the helpers through ref. It stays 0 while
        // Abandoned.
        int n = 0;
        if (Abandoned) return n; // 作り直し中は触れない
        foreach (var g in _liveGarments)
        {
            // FixedColor parts, including the shader warm-up garment, keep the colour they were
            // made with.
            if (g.FixedColor) continue; // 作り分けのままの物（殻の目印の色など）
            var c = color(g.Id);
            // Textured parts get the sRGB ground colour and a band colour derived from it, the
            // same pair on front and back.
            if (g.Textured)
            {
                // 【上着の柄】地色と帯の色をそれぞれ表と裏に塗る
                var t = DressTextures.ToSrgb(c);
                var band = DressTextures.RibbonColor(t);
                ApplyTexturedColor(g.Material, t, band, ref n);
                ApplyTexturedColor(g.BackMaterial, t, band, ref n);
            }
            else if (g.Detail) ApplyColorPair(g.Material, g.BackMaterial, (c.R * g.Shade, c.G * g.Shade, c.B * g.Shade), ref n);
            else
            {
                // 【色は層ごとに】層のある部品は層に合わせた色にする
                ApplyColorPair(g.Material, g.BackMaterial, g.Layer is int L ? PartColor(c, L) : c, ref n);
            }
        }
        // Baked garments take the colour as given, with no layer, shade or texture handling.
        foreach (var b in _bakedGarments)
        {
            // 焼いた品目は前後双方を同じ色で塗る
            ApplyColorPair(b.Material, b.BackMaterial, color(b.Id), ref n);
        }
        return n;
    }

    /// <summary>【背中の見え方の点検】on なら上着の部品の裏面をマゼンタで塗り、off なら
    /// 表の色を BackShade で暗くした色に戻す</summary>
    public int SetGarmentBackDebug(
        bool on,
        Func<string, (float R, float G, float B)> color)
    {
        // Returns how many back materials accepted the colour, meaning the call returned 0.
        int n = 0;
        foreach (var g in _liveGarments)
        {
            // 柄の上着と裏の無い部品は点検しない
            if (g.FixedColor || g.Textured
                || !RbfxSceneUtilities.IsHandleValid(g.BackMaterial)) continue;
            // The layer colour is derived the same way as in SetGarmentColors, so switching off
            // restores the layered hue. If BackShade were 0.5, colour (0.6, 0.4, 0.2) would become
            // (0.3, 0.2, 0.1).
            var c = g.Layer is int L ? PartColor(color(g.Id), L) : color(g.Id);
            (float r, float gg, float b) back = on
                ? (1f, 0f, 1f)
                : (c.R * BackShade, c.G * BackShade, c.B * BackShade);
            if (RbfxBridge.MaterialSetColorRgba(g.BackMaterial,
                    back.r, back.gg, back.b, 1f) == 0) n++;
        }
        return n;
    }

    /// <summary>柄の上着のシェーダーを、見えない小さな格子で先に作っておく</summary>
    private void WarmDressShader()
    {
        // Builds a one-triangle ribbon-textured mesh so the shader exists before the first real
        // dressed garment needs it.
        var spec = new NorroRia.Bake.DressTextures.PartSpec(
            NorroRia.Bake.DressTextures.Kind.Ribbon, 300, 0, 0, 0, 0, false);
        var texture = NorroRia.Bake.DressTextures.Ensure(
            Microsoft.Maui.Storage.FileSystem.CacheDirectory, spec);
        var (ok, node, mesh, backNode, backMesh, material, backMaterial) = CreateTexturedClothMeshes(
            3, new uint[] { 0, 1, 2 }, new float[6], texture, (1f, 1f, 1f), 0.5f,
            _name + "DressWarm", FrillBackShade, true);
        // On failure it only logs, and _dressShaderWarmed stays false.
        if (!ok)
        {
            _log($"[{_name}] 柄のシェーダーの下ごしらえ：作れない（err={RbfxBridge.GetLastError()}）");
            return;
        }
        PlaceActorNode(node);
        PlaceActorNode(backNode);
        // Registered as a live garment with FixedColor so recolouring skips it. Its Map is all
        // zeros, so EvaluateLive copies output vertex 0 of garment 0 into all three positions.
        _liveGarments.Add(new LiveGarment
        {
            Id = "", Index = 0, Node = node, Mesh = mesh, BackNode = backNode, BackMesh = backMesh,
            Buffer = new RbfxVector3[3],
            Map = new int[3],
            Label = "柄のシェーダーの下ごしらえ",
            Material = material, BackMaterial = backMaterial, FixedColor = true,
        });
        _dressShaderWarmed = true;
    }

    /// <summary>【UV の伸び】部品の辺ごとに UV の長さ（cm）を A ポーズの 3D の長さで割り、
    /// 横と縦の向きに分けた中央値を書く</summary>

    private static string UvScaleNote(NorroRia.Bake.GarmentPart part, float[] apose)
    {
        // Sorts in place and takes the upper middle: [3, 1, 2, 4] sorts to [1, 2, 3, 4] and index
        // 2 gives 3. An empty list gives NaN, which prints as NaN.
        static float Med(List<float> xs)
        {
            if (xs.Count == 0) return float.NaN;
            xs.Sort();
            return xs[xs.Count / 2];
        }
        // 飾りの段は UV が幅の向きだけ
        if (part.Layer >= 300 && part.Layer < 400) return "飾り（UV は幅の向きだけ）";
        // Scale for U. Layers 400 and up use 4. Negative layers use the circumference, so radius
        // 10 gives about 62.83. Layers 100–299 use 4, and 0–99 use 8, because 300–399 already
        // returned.
        float circDeg = part.Layer >= 400 ? 4f : part.Layer < 0 ? 2f * MathF.PI * part.Texture.RadiusCm
            : part.Layer >= 100 ? 4f : 8f;
        float lenDeg = part.Texture.LengthCm;
        var longit = new List<float>(); var radial = new List<float>();
        // Every edge of every triangle is visited, so an edge shared by two triangles counts
        // twice.
        for (int t = 0; t + 2 < part.Indices.Length; t += 3)
        for (int i = 0; i < 3; i++)
        {
            int a = (int)part.Indices[t + i], b = (int)part.Indices[t + (i + 1) % 3];
            float du = (part.Uv[a * 2] - part.Uv[b * 2]) * circDeg;
            float dv = (part.Uv[a * 2 + 1] - part.Uv[b * 2 + 1]) * lenDeg;
            // Map turns a part vertex into a vertex of the whole A-pose array, which holds three
            // floats per vertex.
            int sa = part.Map[a] * 3, sb = part.Map[b] * 3;
            float sx = apose[sa] - apose[sb], sy = apose[sa + 1] - apose[sb + 1], sz = apose[sa + 2] - apose[sb + 2];
            float d3 = MathF.Sqrt(sx * sx + sy * sy + sz * sz);
            // Edges under 1e-3 in 3D are skipped so the ratio never divides by almost zero.
            if (d3 < 1e-3f) continue;
            float uv = MathF.Sqrt(du * du + dv * dv);
            // 横の向きが勝つ辺と縦の向きが勝つ辺を分ける
            (MathF.Abs(du) >= MathF.Abs(dv) ? longit : radial).Add(uv / d3);
        }
        // 点検用：幾つかの辺の UV と 3D の長さを書き出す
        if (Environment.GetEnvironmentVariable("EVSALIA_DRESS_UVDEBUG") == "1")
            for (int t = 0; t + 2 < Math.Min(part.Indices.Length, 12000); t += 2991)
            {
                // Reads pairs of consecutive indices at t = 0, 2991, 5982, 8973 and 11964 within
                // the first 12000 entries, so at most five samples. This only happens when the
                // variable equals "1".
                int a = (int)part.Indices[t], b = (int)part.Indices[t + 1];
                int sa = part.Map[a] * 3, sb = part.Map[b] * 3;
                float sx = apose[sa] - apose[sb], sy = apose[sa + 1] - apose[sb + 1], sz = apose[sa + 2] - apose[sb + 2];
                Console.WriteLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "[UVDBG] {0} 頂点 {1}→{2}（全体 {3}→{4}） uv ({5:0.000},{6:0.000})→({7:0.000},{8:0.000}) 3D {9:0.00}cm",
                    part.Name, a, b, part.Map[a], part.Map[b],
                    part.Uv[a * 2], part.Uv[a * 2 + 1], part.Uv[b * 2], part.Uv[b * 2 + 1],
                    MathF.Sqrt(sx * sx + sy * sy + sz * sz)));
            }
        // Invariant culture keeps the decimal point as '.' whatever the locale.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "UV÷3D 横 {0:0.00}（{1} 本）・縦 {2:0.00}（{3} 本）",
            Med(longit), longit.Count, Med(radial), radial.Count);
    }

    /// <summary>
    /// Textured unless the variable is exactly "0". An unset variable means textured.
    /// </summary>
    private static bool DressTextured
        => Environment.GetEnvironmentVariable("EVSALIA_DRESS_TEX") != "0";

    /// <summary>
    /// Layer 1 moves each channel 70% toward white, so 0.2 becomes 0.2 + 0.8 × 0.7 = 0.76. Arms are
    /// tested in order, so 302 gets its fixed colour before the 300–399 range applies.
    /// </summary>
    private static (float R, float G, float B) PartColor((float R, float G, float B) c, int layer) => layer switch
    {
        // 層 1 は上着の色を白へ寄せた明るい色
        1 => (c.R + (1f - c.R) * 0.7f, c.G + (1f - c.G) * 0.7f, c.B + (1f - c.B) * 0.7f),
        302 => (0.92f, 0.89f, 0.83f),  // 決まった地色
        >= 300 and < 400 => DressTextures.RibbonColor(c),  // 飾りの段の基調色
        _ => c, // 上着の色そのもの
    };
    // --- 動く上着 ---

    /// <summary>【動く上着の現在の形】体の姿勢から上着の形を計算し、画面へ書く</summary>
    private void UpdateLiveGarments()
    {
        // A deferred frame skips the gather too, so nothing is computed or written.
        if (LiveDeferred) return; // 旗が立っている間は次のフレームで
        if (!GatherLiveMatrices()) return;
        EvaluateLive();
        WriteLive();
    }

    /// <summary>立っている間は動く上着を書き換えず、次のフレームに回す</summary>
    public bool LiveDeferred { get; set; }

    public string LiveNote => _live?.HangNote ?? "";

    public string LivePuffPushNote
        => _live is not { } L1 ? ""
        : $"体の外へ押した {L1.LastPuffMoved} 点・最大 {L1.LastPuffWorstCm:0.00}cm"
          + (L1.LastPuffSquashed > 0 ? $"・膨らみを縮めた {L1.LastPuffSquashed} 点・最大 {L1.LastPuffSquashMaxCm:0.00}cm" : "")
          + (L1.LastPuffArmMoved > 0 ? $"・袖の下側を上腕の外へ {L1.LastPuffArmMoved} 点・最大 {L1.LastPuffArmWorstCm:0.00}cm" : "")
          + (L1.LastPuffGuarded > 0 ? $"・押しが作った折れを戻した {L1.LastPuffGuarded} 点" : "");

    public float LiveSwayDeg => _live?.LastSwayDeg ?? 0f;

    /// <summary>体の今の骨の行列を集める（動く上着が無ければ false）</summary>
    public bool GatherLiveMatrices()
    {
        // Returns false with _liveM untouched when there is no live state, no live garment or no
        // body pose.
        if (_live == null || _liveGarments.Count == 0) return false;
        if (BodyPose == null) return false;
        // Kept until WriteLive clears it, so Evaluate and Write use the same matrices.
        _liveM = BodyPose.SkinMatricesAppSpace();
        return true;
    }

    /// <summary>集めた骨の行列で動く上着を計算し、各部品の書き込み用の箱へ写す。
    /// 時刻が LiveStageDump の範囲にあれば途中の段も書き出す</summary>
    public void EvaluateLive()
    {
        // Does nothing unless GatherLiveMatrices ran since the last WriteLive.
        if (_live == null || _liveM == null) return;
        long t0 = Stopwatch.GetTimestamp();
        _live.Time = _liveTime;
        var s = LiveStageDump;
        // The dump window is inclusive with a 1e-6 margin: for (1.0, 2.0), a time of 0.9999995 is
        // dumped.
        var stages = s != null && _liveTime >= s.Value.Item1 - 1e-6
                     && _liveTime <= s.Value.Item2 + 1e-6
            ? new List<(string, float[])>() : null;
        // Each stage array is cloned when the hook fires, so the list keeps that stage's values
        // even if the array is changed later.
        if (stages != null) _live.StageHook = (n, a) => stages.Add((n, (float[])a.Clone()));
        _live.Evaluate(_liveM);
        if (stages != null)
        {
            // The hook is removed before writing, so frames outside the window collect nothing.
            _live.StageHook = null;
            WriteLiveStages(stages);
        }
        // The timing includes stage writing but not the detail updates or buffer copies below.
        LiveGarmentMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // 飾りの品目を今の形に合わせる
        foreach (var (ds, i) in _detailSets)
        {
            // Detail sets must be updated first, because detail garments copy from their Positions
            // in the loop below.
            ds.Update(_live.Out[i]);
        }
        foreach (var g in _liveGarments)
        {
            var pos = _live.Out[g.Index];
            var b = g.Buffer;
            // A detail garment with an out-of-range DetailSet falls through to the Map or direct
            // copy.
            if (g.Detail && g.DetailSet < _detailSets.Count)
            {
                var dp = _detailSets[g.DetailSet].Item1.Positions;
                for (int i = 0; i < b.Length; i++)
                { b[i].X = dp[i * 3]; b[i].Y = dp[i * 3 + 1]; b[i].Z = dp[i * 3 + 2]; }
            }
            else if (g.Map != null)
            {
                var map = g.Map;
                for (int i = 0; i < b.Length; i++)
                {
                    // map[i] = 7 reads pos[21], pos[22] and pos[23].
                    int a = map[i] * 3;
                    b[i].X = pos[a]; b[i].Y = pos[a + 1]; b[i].Z = pos[a + 2];
                }
            }
            else
            {
                // Without a map, buffer vertex i is output vertex i, so the buffer must not
                // outnumber the output's vertices.
                for (int i = 0; i < b.Length; i++)
                {
                    b[i].X = pos[i * 3]; b[i].Y = pos[i * 3 + 1]; b[i].Z = pos[i * 3 + 2];
                }
            }
        }
    }

    /// <summary>【計算の途中の段の書き出し】最初に一度だけ計画（plan.bin）を書き、
    /// 時刻ごとに途中の段・最後の形・腕・骨の行列を 1 つのファイルに書く</summary>
    private void WriteLiveStages(List<(string, float[])> stages)
    {
        // Called only from EvaluateLive after its null check.
        var live = _live!;
        var plan = live.Plan;
        var env = Environment.GetEnvironmentVariable("EVSALIA_LIVE_STAGEDUMP_DIR");
        string dir = !string.IsNullOrEmpty(env)
            ? env
            : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evsalia_livestage");
        Directory.CreateDirectory(dir);
        // The plan is written once per instance. Later dumps, even to another folder, skip it.
        if (!_liveStagePlanWritten)
        {
            _liveStagePlanWritten = true;
            using (var w = new BinaryWriter(File.Create(System.IO.Path.Combine(dir, "plan.bin"))))
            {
                // Layout: garment count; then for each garment its id string, vertex count, A-pose
                // floats, index count and indices, and one signed side byte per vertex (0 when
                // Side is null); then the arm count, followed by the arm part bytes and triangles
                // when an arm exists.
                w.Write(plan.Garments.Length);
                foreach (var g in plan.Garments)
                {
                    w.Write(g.Id);
                    w.Write(g.Verts);
                    foreach (float v in g.APose) w.Write(v);
                    w.Write(g.DrawIndices.Length);
                    foreach (uint i in g.DrawIndices) w.Write(i);
                    for (int i = 0; i < g.Verts; i++)
                        w.Write(g.Side != null ? g.Side[i] : (sbyte)0);
                }
                var arm = plan.Arm;
                w.Write(arm?.Count ?? 0);
                if (arm != null)
                {
                    foreach (sbyte p in arm.Part) w.Write(p);
                    w.Write(arm.Tris.Length);
                    foreach (uint t in arm.Tris) w.Write(t);
                }
            }
        }
        // Named by milliseconds padded to six digits: 1.25 s gives t001250.bin. Two frames in the
        // same millisecond write the same file.
        using (var w = new BinaryWriter(File.Create(System.IO.Path.Combine(dir,
                   $"t{(int)Math.Round(_liveTime * 1000d):D6}.bin"))))
        {
            // Each record is a name, a float count and the floats. The final outputs, arm and
            // matrices follow the stages.
            var all = new List<(string, float[])>(stages);
            for (int i = 0; i < plan.Garments.Length; i++)
                all.Add(("最後 " + plan.Garments[i].Id, live.Out[i]));
            all.Add(("腕", live.ArmNow));
            if (_liveM != null) all.Add(("骨の行列", _liveM));
            w.Write(_liveTime);
            w.Write(all.Count);
            foreach (var (name, data) in all)
            {
                w.Write(name);
                w.Write(data.Length);
                foreach (float v in data) w.Write(v);
            }
        }
    }

    public void WriteLive()
    {
        if (_live == null || _liveM == null) return;
        long t0 = Stopwatch.GetTimestamp();
        foreach (var g in _liveGarments)
        {
            { var px = g.Buffer;
              // Front and back take the same buffer, so the back copy always matches the front.
              RbfxBridge.DynamicMeshSetPositions(g.Mesh, px);
              if (g.BackMesh != 0) RbfxBridge.DynamicMeshSetPositions(g.BackMesh, px);
              _clothWrites++;
              _writtenMeshes.Add(g.Mesh);
              _writtenMeshes.Add(g.BackMesh);
              _clothWritePose = _poseSerial;
              if (DrawProbeOn)
              {
                  // A bone snapshot and the time are recorded only while the draw probe is on.
                  _clothWriteBones = SnapBones();
                  _clothWriteSeconds = _liveTime;
              } }
        }
        LiveGarmentWriteMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // Clearing the matrices makes a repeated Evaluate or Write before the next gather return
        // early.
        _liveM = null;
    }

    /// <summary>品目の膨らみの今の基の形（写し）</summary>
    public float[]? LivePuffBase(string garmentId)
    {
        if (_live == null) return null;
        int i = _live.Plan.IndexOf(garmentId);
        // Returns a copy so callers cannot change the live state. It is null for an unknown id or
        // a garment without a puff base.
        return i >= 0 ? (float[]?)_live.PuffBaseNow[i]?.Clone() : null;
    }

    /// <summary>【今出ている品目の点（写し）】</summary>
    public float[]? LiveGarmentPositions(string garmentId)
    {
        if (_live == null) return null;
        int i = _live.Plan.IndexOf(garmentId);
        // A copy of the final output for the garment, or null for an unknown id.
        return i >= 0 ? (float[])_live.Out[i].Clone() : null;
    }

    /// <summary>【焼いた品目：場面の時刻のフレーム】前後のフレームの間を線形に補って書く</summary>
    private static void WriteBakeFrame(NorroRia.Bake.BakeData bake, double sceneSeconds, RbfxVector3[] buffer, ulong mesh)
    {
        // With LeadIn 2, Dt 0.04 and 1.01 s, sec = 2 + 25.25 = 27.25. The result is clamped to 0
        // through Frames − 1.
        double sec = Math.Clamp(bake.LeadIn + sceneSeconds / bake.Dt, 0, bake.Frames - 1);
        // f0 = 27, f1 = 28, t = 0.25. At the last frame f1 equals f0, so no read goes past the
        // data.
        int f0 = (int)Math.Floor(sec); int f1 = Math.Min(f0 + 1, bake.Frames - 1); float t = (float)(sec - f0);
        int vc = buffer.Length;
        // Positions are stored frame after frame, vc × 3 floats each, with vc taken from the
        // buffer length.
        int a = f0 * vc * 3, b = f1 * vc * 3;
        float[] p = bake.Positions;
        for (int i = 0; i < vc; i++)
        {
            buffer[i].X = p[a + i * 3] + (p[b + i * 3] - p[a + i * 3]) * t;
            buffer[i].Y = p[a + i * 3 + 1] + (p[b + i * 3 + 1] - p[a + i * 3 + 1]) * t;
            buffer[i].Z = p[a + i * 3 + 2] + (p[b + i * 3 + 2] - p[a + i * 3 + 2]) * t;
        }
        RbfxBridge.DynamicMeshSetPositions(mesh, buffer);
    }

}
