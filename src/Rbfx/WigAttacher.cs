/*
 * Attaches a wig model to an animated body and prepares the hair material it is drawn with.
 * TryCreateAnimatedBodyNode loads the body, and TryAttachWig finds the head bone by name with
 * TryFindNodeByName, makes a child node under it, loads the wig into that node and scales it. When
 * a texture is given, ApplyTexture writes a material XML beside it, loads it and sets the colour
 * and technique; for delta-encoded textures SetHairCrown then stores a crown offset. ApplyPitch,
 * SetHairSheen, SetHairColor, SetBakedNormalSign and SetHairBake adjust an attached wig
 * afterwards. Every method works on native handles returned by earlier calls.
 */
using System.Globalization;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// カツラを体に「付ける」.
///
/// カツラの mdl は StaticModel として、体の Head ボーンのノードの<b>子</b>に置き、頭の動きに付いていく.
/// 位置は骨の原点に置き、倍率は mdl の単位と頭幅の比から決める.
/// </summary>
public static class WigAttacher
{
    /// <summary>付ける骨の名前.</summary>
    public const string DefaultBoneName = "Head";

    /// <summary>頭幅の基準（cm）. 頭幅の倍率はこの値との比になる.</summary>
    public const float FitHeadWidthCm = 14.6f;

    /// <summary>ΔHSV の1倍の幅（H・S・V の増減の強さ。シェーダの物差し）.</summary>
    public const float DeltaGainH = 1.0f;
    public const float DeltaGainS = 0.50f;
    public const float DeltaGainV = 1.00f;

    /// <summary>ツヤの基準値（濃さ・中心の鋭さ・照り返しの強さ・白くなる具合）.</summary>
    public const string SheenDefault = "0.22 90 0.14 14";

    /// <summary>ツヤの照り返しの向き（shift_x/shift_y/shift_z/shift_w）.</summary>
    public const string SheenShiftDefault = "0.06 -0.06 1.0 0.30";

    /// <summary>Head 骨から頭頂までの高さ（m）.</summary>
    public const float FitHeadTopAboveBoneM = 0.136f;

    /// <summary>焼いた法線のベクトルの符号（法線マップの読み方に合わせる）.</summary>
    public const string BakedNormalSignDefault = "-1 1 1 0";

    /// <summary>焼いた陰影・輪郭線の既定値.</summary>
    public const string BakeDefault = "0.5 0.3 0.5 0";

    /// <summary>Δ の箱での髪の色地の明るさ.</summary>
    public const float HairDiffScale = 0.70f;

    /// <summary>床・壁から受ける光の見え方の既定値.</summary>
    public const string HairEnvDefault = "0.093 0 1 1";

    /// <summary>頭幅（cm）から倍率を出す. 値が無いか 0 以下なら 1.</summary>
    public static float HeadWidthScale(float? headWidthCm) =>
        headWidthCm is > 0f ? headWidthCm.Value / FitHeadWidthCm : 1f;

    /// <summary>描画技法. ATOI_HAIRBLEND が 1 なら混ぜる技法、それ以外は Δ の基本の技法.</summary>
    internal static string HairTechnique =>
        Environment.GetEnvironmentVariable("ATOI_HAIRBLEND") == "1" ? "Techniques/HairDeltaBlend.xml" : "Techniques/HairDelta.xml";

    /// <summary>
    /// Picks the technique for a delta texture from the _meta.json file that sits beside it, and
    /// uses HairTechnique otherwise.
    /// </summary>
    private static string HairTechniqueFor(string texturePath)
    {
        try
        {
            // Only a path ending in _delta.png is rewritten: for example hair_delta.png becomes
            // hair_meta.json.
            var metaPath = Regex.Replace(texturePath, @"_delta\.png$", "_meta.json");
            // This is a plain substring test, so it only matches when the key, colon, single space
            // and value are written exactly as shown.
            if (File.Exists(metaPath) && File.ReadAllText(metaPath).Contains("\"technique\": \"blend\""))
                return "Techniques/HairDeltaBlend.xml";
        }
        catch (Exception)
        {
        }

        // Reached when there is no meta file, the text does not match, or any read error was
        // swallowed above.
        return HairTechnique;
    }

    // 裏地の濃淡（画像ごとの _meta.json の backShade。無ければ 1）.
    private static float HairBackShadeFor(string texturePath)
    {
        // Any failure, including malformed JSON or a backShade that is not a number (TryGetSingle
        // throws then), is caught and gives the default of 1.
        try
        {
            var metaPath = Regex.Replace(texturePath, @"_delta\.png$", "_meta.json");
            if (File.Exists(metaPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(metaPath));
                // Values outside 0 to 1 are clamped, so 1.4 becomes 1 and -0.2 becomes 0.
                if (doc.RootElement.TryGetProperty("backShade", out var v) && v.TryGetSingle(out var s))
                    return Math.Clamp(s, 0f, 1f);
            }
        }
        catch (Exception)
        {
        }

        return 1f;
    }

    // Δ の箱で使う色地（HairDiffScale の灰色）.
    public static readonly string HairDiffDefault = FormattableString.Invariant($"{HairDiffScale} {HairDiffScale} {HairDiffScale} 1");

    /// <summary>Head 骨の上軸の方向へ FitHeadTopAboveBoneM だけ離れた頭頂の位置をカツラのモデル座標にして HairCrown に入れる.</summary>
    internal static bool SetHairCrown(ulong materialHandle, ulong headBoneNode, Action<string>? log = null)
    {
        // Both handles must be valid; an invalid material handle returns false without logging, as
        // happens when no texture was applied.
        if (!RbfxSceneUtilities.IsHandleValid(materialHandle) || !RbfxSceneUtilities.IsHandleValid(headBoneNode))
            return false;
        if (RbfxBridge.NodeGetWorldRotation(headBoneNode, out var boneRot) != RbfxApiResult.Ok)
            return false;
        // The negated vector part is the conjugate of the bone's world rotation, so the rotation
        // below carries world up into the bone's local frame.
        var cx = -boneRot.X;
        var cy = -boneRot.Y;
        var cz = -boneRot.Z;
        var cw = boneRot.W;
        // This is t = 2·(q.xyz × v) with v = (0,1,0) written out, which is why the zero and one
        // factors appear.
        var vx = 2f * (cy * 0f - cz * 1f);
        var vy = 2f * (cz * 0f - cx * 0f);
        var vz = 2f * (cx * 1f - cy * 0f);
        // v + w·t + q.xyz × t finishes rotating (0,1,0). With an identity bone rotation t is zero
        // and up stays (0,1,0).
        var up = new RbfxVector3(0f + cw * vx + (cy * vz - cz * vy), 1f + cw * vy + (cz * vx - cx * vz), 0f + cw * vz + (cx * vy - cy * vx));
        // Scales the unit up vector to the bone-to-crown height: with the identity rotation p4 is
        // (0, 0.136, 0, 1).
        var p4 = new RbfxVector4(up.X * FitHeadTopAboveBoneM, up.Y * FitHeadTopAboveBoneM, up.Z * FitHeadTopAboveBoneM, 1f);
        var res = RbfxBridge.MaterialSetShaderParameterVector4(materialHandle, "HairCrown", p4);
        if (res != RbfxApiResult.Ok)
        {
            log?.Invoke($"[WigAttacher] HairCrown の設定に失敗 rc={res}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        log?.Invoke($"[WigAttacher] 頭頂（カツラのモデル座標）=({p4.X:F3},{p4.Y:F3},{p4.Z:F3}) 上軸=({up.X:F2},{up.Y:F2},{up.Z:F2})");
        return true;
    }

    // 焼いた法線の符号を入れる.
    internal static bool SetBakedNormalSign(ulong materialHandle, float x, float y, float z) =>
        RbfxSceneUtilities.IsHandleValid(materialHandle) &&
        RbfxBridge.MaterialSetShaderParameterVector4(materialHandle, "HairNormalSign", new RbfxVector4(x, y, z, 0f)) == RbfxApiResult.Ok;

    /// <summary>焼いた陰影の強さ（法線・AO・アルファの切り捨て）を入れる.</summary>
    internal static bool SetHairBake(ulong materialHandle, float normal, float ao, float alphaCutoff) =>
        RbfxSceneUtilities.IsHandleValid(materialHandle) && RbfxBridge.MaterialSetShaderParameterVector4(materialHandle, "HairBake", new RbfxVector4(normal, ao, alphaCutoff, 0f)) == RbfxApiResult.Ok;

    /// <summary>
    /// AnimatedModel を持つノードを作り、モデルを読み込む.
    /// </summary>
    /// <param name="nodeName">ノードの名前</param>
    /// <param name="mdlPath">モデル（.mdl）のパス</param>
    /// <param name="nodeHandle">作ったノードのハンドル</param>
    /// <param name="animatedModelHandle">付けた AnimatedModel のハンドル</param>
    /// <param name="log">出来事を流す先</param>
    /// <returns>成功したかどうか</returns>
    internal static bool TryCreateAnimatedBodyNode(string nodeName, string mdlPath,
        out ulong nodeHandle, out ulong animatedModelHandle, Action<string>? log = null)
    {
        // The out handles start at zero so callers see zero on every failure path.
        nodeHandle = 0;
        animatedModelHandle = 0;

        var nodeRc = RbfxBridge.CreateNode(nodeName, out nodeHandle);
        if (nodeRc != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(nodeHandle))
        {
            log?.Invoke($"[WigAttacher] CreateNode 失敗 rc={nodeRc}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        var modelRc = RbfxBridge.NodeAttachAnimatedModel(nodeHandle, out animatedModelHandle);
        if (modelRc != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(animatedModelHandle))
        {
            log?.Invoke($"[WigAttacher] NodeAttachAnimatedModel 失敗 rc={modelRc}, err={RbfxBridge.GetLastError()}");
            // The node is destroyed when the model cannot be attached, so a failure leaves no
            // half-built node in the scene.
            RbfxBridge.DestroyNode(nodeHandle);
            nodeHandle = 0;
            return false;
        }

        var pathRc = RbfxBridge.AnimatedModelSetModelPath(animatedModelHandle, mdlPath);
        if (pathRc != RbfxApiResult.Ok)
        {
            log?.Invoke($"[WigAttacher] AnimatedModelSetModelPath 失敗 rc={pathRc}, err={RbfxBridge.GetLastError()} path={mdlPath}");
            // A model path that fails to load also removes the node, together with its
            // AnimatedModel.
            RbfxBridge.DestroyNode(nodeHandle);
            nodeHandle = 0;
            animatedModelHandle = 0;
            return false;
        }

        // The node is enabled only after the model has loaded.
        RbfxBridge.NodeSetEnabled(nodeHandle, 1);
        return true;
    }

    /// <summary>
    /// 根から順に下りて、名前一致のノードを1つ探す.
    /// </summary>
    /// <param name="rootHandle">探しはじめるノード（体のノード）</param>
    /// <param name="name">探す名前（骨の名前）</param>
    /// <param name="found">見つかったノードのハンドル</param>
    /// <param name="maxDepth">降りる深さの上限</param>
    /// <returns>見つかったかどうか</returns>
    internal static bool TryFindNodeByName(ulong rootHandle, string name, out ulong found, int maxDepth = 12)
    {
        // Returns the first match in stack order, so if two nodes share the name, the one reached
        // first wins.
        found = 0;
        if (!RbfxSceneUtilities.IsHandleValid(rootHandle))
            return false;

        // Walks the tree depth-first with an explicit stack; children are pushed in index order,
        // so the last child is searched first.
        var stack = new Stack<(ulong Handle, int Depth)>();
        stack.Push((rootHandle, 0));

        while (stack.Count > 0)
        {
            var (handle, depth) = stack.Pop();
            // The root is depth 0, so the default limit of 12 searches thirteen levels, and deeper
            // nodes are skipped without their subtrees.
            if (depth > maxDepth)
                continue;

            // The comparison is ordinal, so case must match exactly ("head" does not find "Head").
            if (RbfxBridge.NodeGetName(handle, out var nodeName) == RbfxApiResult.Ok &&
                string.Equals(nodeName, name, StringComparison.Ordinal))
            {
                found = handle;
                return true;
            }

            if (RbfxBridge.NodeGetChildCount(handle, out var count) != RbfxApiResult.Ok)
                continue;
            // A child whose fetch fails or whose handle is invalid is skipped, and its siblings
            // are still visited.
            for (uint i = 0; i < count; i++)
            {
                if (RbfxBridge.NodeGetChildByIndex(handle, i, out var child) == RbfxApiResult.Ok &&
                    RbfxSceneUtilities.IsHandleValid(child))
                    stack.Push((child, depth + 1));
            }
        }

        return false;
    }

    /// <summary>見つからなかったときの手掛かり. 子孫ノードの名前を深さで字下げして並べる.</summary>
    internal static List<string> ListDescendantNames(ulong rootHandle, int maxDepth = 3)
    {
        // An invalid root yields an empty list rather than an exception.
        var names = new List<string>();
        if (!RbfxSceneUtilities.IsHandleValid(rootHandle))
            return names;
        var stack = new Stack<(ulong Handle, int Depth)>();
        stack.Push((rootHandle, 0));
        while (stack.Count > 0)
        {
            var (handle, depth) = stack.Pop();
            if (depth > maxDepth)
                continue;
            // Each name is indented by two spaces per level, so a depth-2 node reads "    Name".
            // Unnamed nodes are left out, but their children are still walked.
            if (RbfxBridge.NodeGetName(handle, out var name) == RbfxApiResult.Ok && string.IsNullOrEmpty(name) == false)
                names.Add(new string(' ', depth * 2) + name);
            if (RbfxBridge.NodeGetChildCount(handle, out var count) != RbfxApiResult.Ok)
                continue;
            for (uint i = 0; i < count; i++)
            {
                // Child handles are pushed without a validity check; the name and child-count
                // calls on them then simply fail and the node is skipped.
                if (RbfxBridge.NodeGetChildByIndex(handle, i, out var child) == RbfxApiResult.Ok)
                    stack.Push((child, depth + 1));
            }
        }

        return names;
    }

    /// <summary>
    /// カツラのモデルのノードを指定したボーンノードの子として置く.
    /// 位置は骨の原点、倍率は単位と頭幅の倍率の積.
    /// </summary>
    /// <param name="bodyNodeHandle">体のノード（ここから骨を探す）</param>
    /// <param name="wigMdlPath">カツラのモデル（.mdl）のパス</param>
    /// <param name="wigNodeHandle">作ったカツラのノードのハンドル</param>
    /// <param name="wigModelHandle">付けたカツラの StaticModel のハンドル</param>
    /// <param name="wigMaterialHandle">付けたカツラのマテリアルのハンドル</param>
    /// <param name="boneName">付ける骨の名前</param>
    /// <param name="unitsPerMeter">mdl の 1m に当たる単位</param>
    /// <param name="headWidthScale">頭幅の倍率（基準は 1）</param>
    /// <param name="texturePath">カツラの画像のパス。無ければ null</param>
    /// <param name="deltaEncoded">画像が変化の地図（Δ）かどうか</param>
    /// <param name="log">出来事を流す先</param>
    /// <returns>成功したかどうか</returns>
    internal static bool TryAttachWig(ulong bodyNodeHandle, string wigMdlPath,
        out ulong wigNodeHandle, out ulong wigModelHandle, out ulong wigMaterialHandle,
        string boneName = DefaultBoneName, float unitsPerMeter = 1f, float headWidthScale = 1f,
        string? texturePath = null, bool deltaEncoded = false, Action<string>? log = null)
    {
        wigNodeHandle = 0;
        wigModelHandle = 0;
        wigMaterialHandle = 0;

        // The bone is looked up under the body node, so the body must already have its skeleton
        // nodes; on failure the log lists names two levels deep to help find the right bone name.
        if (!TryFindNodeByName(bodyNodeHandle, boneName, out var boneHandle))
        {
            log?.Invoke("[WigAttacher] ボーン '" + boneName + "' のノードが見つからない。体を AnimatedModel で読んでいるか確認すること。 見えている名前: " + string.Join(" / ", ListDescendantNames(bodyNodeHandle, 2)));
            return false;
        }

        log?.Invoke($"[WigAttacher] ボーン '{boneName}' のノード={boneHandle}");

        // Parenting under the bone makes the wig follow the head's animated transform with no
        // per-frame updates.
        var childRc = RbfxBridge.NodeCreateChild(boneHandle, "Wig", out wigNodeHandle);
        if (childRc != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(wigNodeHandle))
        {
            log?.Invoke($"[WigAttacher] NodeCreateChild 失敗 rc={childRc}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        // A failed attach removes the new Wig node, so a failed call leaves the bone without an
        // extra child.
        var modelRc = RbfxBridge.NodeAttachStaticModel(wigNodeHandle, out wigModelHandle);
        if (modelRc != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(wigModelHandle))
        {
            log?.Invoke($"[WigAttacher] NodeAttachStaticModel 失敗 rc={modelRc}, err={RbfxBridge.GetLastError()}");
            RbfxBridge.DestroyNode(wigNodeHandle);
            wigNodeHandle = 0;
            return false;
        }

        var pathRc = RbfxBridge.StaticModelSetModelPath(wigModelHandle, wigMdlPath);
        if (pathRc != RbfxApiResult.Ok)
        {
            log?.Invoke($"[WigAttacher] StaticModelSetModelPath 失敗 rc={pathRc}, err={RbfxBridge.GetLastError()} path={wigMdlPath}");
            RbfxBridge.DestroyNode(wigNodeHandle);
            wigNodeHandle = 0;
            wigModelHandle = 0;
            return false;
        }

        // 画像があればカツラ用のマテリアルを作って StaticModel へ渡す.
        if (!string.IsNullOrEmpty(texturePath))
            ApplyTexture(wigModelHandle, texturePath, deltaEncoded, out wigMaterialHandle, log);

        // Δ の箱では頭頂の位置をマテリアルに入れる.
        if (deltaEncoded)
            SetHairCrown(wigMaterialHandle, boneHandle, log);

        // Final scale is the product, for example 100 units per metre × head scale 1.1 = 110 on
        // every axis.
        var wigScale = unitsPerMeter * headWidthScale;
        // The local origin of the bone is the wig's anchor point.
        RbfxBridge.NodeSetPosition(wigNodeHandle, new RbfxVector3(0f, 0f, 0f));
        // The material and crown steps above do not change the return value, so the wig still
        // counts as attached when they fail.
        RbfxBridge.NodeSetScale(wigNodeHandle, new RbfxVector3(wigScale, wigScale, wigScale));
        log?.Invoke($"[WigAttacher] カツラを装着 node={wigNodeHandle} model={wigModelHandle} 倍率={wigScale:F2}（単位 {unitsPerMeter:F0} × 頭幅 {headWidthScale:F4}）");
        return true;
    }

    /// <summary>
    /// カツラを頭の傾きになじませる. 体の右軸を Head 骨のローカルに直した軸のまわりに<paramref name="pitchDeg"/>度傾ける.
    /// </summary>
    internal static bool ApplyPitch(ulong wigNodeHandle, ulong bodyNodeHandle, float pitchDeg, Action<string>? log = null)
    {
        // A zero angle sets the identity rotation, returning the wig upright.
        if (!RbfxSceneUtilities.IsHandleValid(wigNodeHandle)) return false;
        // The bone is always looked up by DefaultBoneName here, not by the name used when
        // attaching.
        var boneOk = TryFindNodeByName(bodyNodeHandle, DefaultBoneName, out var boneHandle);
        if (!boneOk || RbfxBridge.NodeGetWorldRotation(boneHandle, out var boneRot) != RbfxApiResult.Ok ||
            RbfxBridge.NodeGetWorldRotation(bodyNodeHandle, out var bodyRot) != RbfxApiResult.Ok)
        { log?.Invoke("[WigAttacher] 傾き：Head か体のノードの回転が取れない"); return false; }
        // 体ローカルの右軸 (1,0,0) を Head 骨ローカルへ： b⁻¹·bodyRot·(1,0,0)
        var world = RotateBy(bodyRot, new RbfxVector3(1f, 0f, 0f));
        // (W, -X, -Y, -Z) is the inverse of the bone's world rotation, so the body's world right
        // axis is expressed in the bone's local frame, the frame of the wig node's own rotation.
        var axisW = RotateBy(new RbfxQuaternion(boneRot.W, -boneRot.X, -boneRot.Y, -boneRot.Z), world);
        var len = MathF.Sqrt(axisW.X * axisW.X + axisW.Y * axisW.Y + axisW.Z * axisW.Z);
        // A near-zero axis cannot be normalised, so no rotation is set.
        if (len < 1e-6f) return false;
        // The half angle is pitchDeg·π/360. Dividing sin by len normalises the axis inside the
        // quaternion: for 10° the half angle is about 0.0873 rad, giving cos ≈ 0.9962 and sin ≈
        // 0.0872.
        var half = pitchDeg * MathF.PI / 360f; var s = MathF.Sin(half) / len;   // 半角（ラジアン）・右軸の周り
        var r = new RbfxQuaternion(MathF.Cos(half), axisW.X * s, axisW.Y * s, axisW.Z * s);
        // This sets the local rotation outright rather than adding to it, so calling again with
        // 10° twice still gives 10°.
        var setRc = RbfxBridge.NodeSetRotation(wigNodeHandle, r);
        log?.Invoke($"[WigAttacher] 傾き {pitchDeg:0.0}°（耳の軸まわり、右軸 Head ローカル ({axisW.X / len:F2},{axisW.Y / len:F2},{axisW.Z / len:F2})）rc={setRc}");
        return setRc == RbfxApiResult.Ok;
    }

    /// <summary>
    /// Rotates v by q with the form v + w·t + q.xyz × t, where t = 2·(q.xyz × v); the result is
    /// only a pure rotation when q has unit length.
    /// </summary>
    private static RbfxVector3 RotateBy(RbfxQuaternion q, RbfxVector3 v)
    {
        float tx = 2f * (q.Y * v.Z - q.Z * v.Y), ty = 2f * (q.Z * v.X - q.X * v.Z), tz = 2f * (q.X * v.Y - q.Y * v.X);
        return new RbfxVector3(v.X + q.W * tx + (q.Y * tz - q.Z * ty), v.Y + q.W * ty + (q.Z * tx - q.X * tz), v.Z + q.W * tz + (q.X * ty - q.Y * tx));
    }

    /// <summary>
    /// カツラのマテリアルを作って StaticModel に渡す. 画像があれば .material.xml を書き出して使う.
    /// Δ の箱では色地を下げ、Δ 用の技法と HairDeltaGain を入れる。そうでなければ <c>Techniques/Diff.xml</c> を使う.
    /// </summary>
    internal static bool ApplyTexture(ulong wigModelHandle, string texturePath, bool deltaEncoded, out ulong material, Action<string>? log = null)
    {
        material = 0;

        // These fixed material paths are used when the XML cannot be written.
        var materialPath = deltaEncoded ? "Materials/HairDelta.xml" : "Materials/DynamicMeshTest.xml";
        if (!string.IsNullOrEmpty(texturePath))
        {
            var generated = WriteHairMaterialXml(texturePath, deltaEncoded, log);
            if (generated is not null)
                materialPath = generated;
        }

        // The material is loaded from the written XML, so its texture, technique and shader
        // parameters come from that file before the overrides below.
        var matRc = RbfxBridge.MaterialCreateFromPath(materialPath, out material);
        if (matRc != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(material))
        {
            log?.Invoke($"[WigAttacher] MaterialCreateFromPath 失敗 rc={matRc}, err={RbfxBridge.GetLastError()} path={materialPath}");
            return false;
        }

        // Δ の箱では色地を HairDiffScale まで下げる.
        var scale = deltaEncoded ? HairDiffScale : 1f;
        // Colour and technique failures below are only logged; the material is still attached.
        var colorRc = RbfxBridge.MaterialSetColorRgba(material, scale, scale, scale, 1f);
        if (colorRc != RbfxApiResult.Ok)
        {
            log?.Invoke($"[WigAttacher] MaterialSetColorRgba 失敗 rc={colorRc}, err={RbfxBridge.GetLastError()}");
        }
        // This must match the technique written into the XML, so delta textures take the same
        // meta-file lookup.
        var techniqueName = deltaEncoded ? HairTechniqueFor(texturePath) : "Techniques/Diff.xml";
        var textureRc = RbfxBridge.MaterialSetTechnique(material, techniqueName);
        if (textureRc != RbfxApiResult.Ok)
        {
            log?.Invoke($"[WigAttacher] MaterialSetTechnique 失敗 rc={textureRc}, err={RbfxBridge.GetLastError()} tech={techniqueName}");
        }
        if (deltaEncoded)
        {
            // 変化の地図の色はシェーダ側で作る.
            var gainRc = RbfxBridge.MaterialSetShaderParameterVector4(
                material, "HairDeltaGain", new RbfxVector4(DeltaGainH, DeltaGainS, DeltaGainV, 0f));
            if (gainRc != RbfxApiResult.Ok)
                log?.Invoke($"[WigAttacher] HairDeltaGain の設定に失敗 rc={gainRc}, err={RbfxBridge.GetLastError()}");
        }

        var setMatRc = RbfxApiResult.Ok;

        // Only this attach step decides whether the method returns true or false.
        var matAttachRc = RbfxBridge.StaticModelSetMaterialHandle(wigModelHandle, material);
        if (matAttachRc != RbfxApiResult.Ok)
        {
            log?.Invoke($"[WigAttacher] StaticModelSetMaterialHandle 失敗 rc={matAttachRc}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        log?.Invoke($"[WigAttacher] テクスチャ適用 tex={texturePath} material={material}" + (deltaEncoded ? "（ΔHSV・色はシェーダで作る）" : "（焼き込み済みの色）"));
        return setMatRc == RbfxApiResult.Ok;
    }

    /// <summary>髪の技法と画像を持つ .material.xml を画像の横に書き出し、そのパスを返す. 失敗したら null.</summary>
    private static string? WriteHairMaterialXml(string texturePath, bool deltaEncoded, Action<string>? log)
    {
        try
        {
            // ChangeExtension with null strips only the last extension, so hair_delta.png gives
            // hair_delta.material.xml; an existing file is overwritten.
            var xmlPath = Path.ChangeExtension(texturePath, null) + ".material.xml";
            // The path is escaped because it is placed in an XML attribute, where a stray & or
            // quote would break the file.
            var texture = SecurityElement.Escape(texturePath);
            var bakePath = BakeTexturePath(texturePath);
            // The baked image is used only for delta textures and only when it exists on disk;
            // otherwise there is no Normal slot and HairBake is all zeros.
            var hasBake = deltaEncoded && File.Exists(bakePath);
            var normalTexture = hasBake
                ? "    <texture slot=\"Normal\" name=\"" + SecurityElement.Escape(bakePath) + "\" />\n"
                : string.Empty;
            // Δ の箱のシェーダの値.
            var deltaParams = deltaEncoded
                ? "    <parameter name=\"HairTargetHSV\" value=\"28 0.45 0.32 0\" />\n" +
                  FormattableString.Invariant($"    <parameter name=\"HairDeltaGain\" value=\"{DeltaGainH} {DeltaGainS} {DeltaGainV} 0\" />\n") +
                  "    <parameter name=\"HairSheen\" value=\"" + SheenDefault + "\" />\n" +
                  "    <parameter name=\"HairSheenShift\" value=\"" + SheenShiftDefault + "\" />\n" +
                  "    <parameter name=\"HairDebug\" value=\"0 0 0 0\" />\n" +
                  "    <parameter name=\"HairCrown\" value=\"0 0 0 0\" />\n" +
                  $"    <parameter name=\"HairNormalSign\" value=\"{BakedNormalSignDefault}\" />\n" +
                  $"    <parameter name=\"HairBake\" value=\"{(hasBake ? BakeDefault : "0 0 0 0")}\" />\n" +
                  $"    <parameter name=\"HairEnv\" value=\"{HairEnvDefault}\" />\n" +
                  "    <parameter name=\"HairBackShade\" value=\"" + FormattableString.Invariant($"{HairBackShadeFor(texturePath)} 0 0 0") + "\" />\n"
                : string.Empty;
            // The XML starts with these defaults; HairCrown stays zero until SetHairCrown replaces
            // it after loading.
            var technique = deltaEncoded ? HairTechniqueFor(texturePath) : "Techniques/Diff.xml";
            // Numbers built at run time use invariant formatting, so the file always has '.'
            // decimals whatever the locale.
            var xml = "<material>\n" +
                      $"    <technique name=\"{technique}\" />\n" +
                      $"    <texture slot=\"Albedo\" name=\"{texture}\" />\n" +
                      normalTexture +
                      $"    <parameter name=\"MatDiffColor\" value=\"{(deltaEncoded ? HairDiffDefault : "1 1 1 1")}\" />\n" +
                      deltaParams +
                      // 裏の面も落とさず映す.
                      "    <cull value=\"none\" />\n" +
                      "</material>\n";
            // Any I/O or escape error goes to the catch, and the caller falls back to a fixed
            // material path.
            File.WriteAllText(xmlPath, xml);
            log?.Invoke("[WigAttacher] マテリアルXMLを書き出した " + xmlPath);
            return xmlPath;
        }
        catch (Exception ex)
        {
            log?.Invoke("[WigAttacher] マテリアルXMLの書き出しに失敗: " + ex.Message);
            return null;
        }
    }

    /// <summary>陰影用画像のパス（<c>_delta.png</c> を <c>_bake.png</c> に読み替える）.</summary>
    public static string BakeTexturePath(string deltaTexturePath)
    {
        // The suffix match is ordinal and case-sensitive: hair_delta.png gives hair_bake.png.
        if (deltaTexturePath.EndsWith("_delta.png", StringComparison.Ordinal))
            return deltaTexturePath[..^"_delta.png".Length] + "_bake.png";
        // Any other name drops its extension and appends the suffix, so hair.png gives
        // hair_bake.png.
        return Path.ChangeExtension(deltaTexturePath, null) + "_bake.png";
    }

    /// <summary>ツヤの濃さ [0,3] を基準値に掛けて HairSheen に入れる.</summary>
    internal static bool SetHairSheen(ulong materialHandle, float amount, Action<string>? log = null)
    {
        if (!RbfxSceneUtilities.IsHandleValid(materialHandle))
            return false;
        // The values are parsed from SheenDefault, so the defaults and this scaling stay in step.
        var parts = SheenDefault.Split(' ', StringSplitOptions.None);
        // Amount is clamped to 0 to 3; with 2, the first value becomes 0.44 and the third 0.28,
        // while the second and fourth stay unchanged.
        var k = Math.Clamp(amount, 0f, 3f);
        var rc = RbfxBridge.MaterialSetShaderParameterVector4(materialHandle, "HairSheen",
            new RbfxVector4(
                float.Parse(parts[0], CultureInfo.InvariantCulture) * k,
                float.Parse(parts[1], CultureInfo.InvariantCulture),
                float.Parse(parts[2], CultureInfo.InvariantCulture) * k,
                float.Parse(parts[3], CultureInfo.InvariantCulture)));
        if (rc != RbfxApiResult.Ok)
        {
            log?.Invoke($"[WigAttacher] HairSheen の設定に失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        return true;
    }

    /// <summary>髪の目標色（色相°・彩度 0〜100・明度 0〜100）を HairTargetHSV に入れる.</summary>
    internal static bool SetHairColor(ulong materialHandle, float hueDegrees, float saturation100, float value100, Action<string>? log = null)
    {
        if (!RbfxSceneUtilities.IsHandleValid(materialHandle))
            return false;
        // Hue passes through without clamping. Saturation and value are clamped to 0 to 100 and
        // divided by 100, so (28, 40, 50) becomes (28, 0.4, 0.5, 0).
        var rc = RbfxBridge.MaterialSetShaderParameterVector4(materialHandle, "HairTargetHSV",
            new RbfxVector4(hueDegrees, Math.Clamp(saturation100, 0f, 100f) / 100f, Math.Clamp(value100, 0f, 100f) / 100f, 0f));
        if (rc != RbfxApiResult.Ok)
        {
            log?.Invoke($"[WigAttacher] HairTargetHSV の設定に失敗 rc={rc}, err={RbfxBridge.GetLastError()}");
            return false;
        }

        return true;
    }
}
