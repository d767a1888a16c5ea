/*
 * Drives the scene's lights through the native bridge from a lighting preset. Apply turns off the
 * scene's MainLight and fills up to three lamp slots from the preset's lamps. It then places the
 * room lamps, works out the follow-spot values and the ambient colour, and logs a one-line
 * summary. Slot nodes and room-lamp nodes are created on first use and reused by later Apply
 * calls. Remove only disables them and turns MainLight back on, while Destroy destroys them.
 * Environment variables can replace preset values, tune the key light's shadow and turn on
 * per-lamp debug logging.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json.Nodes;
using RbfxMauiHost.Native;
using static RbfxMauiHost.Native.RbfxBridge;
using static RbfxMauiHost.Native.RbfxSceneUtilities;

namespace NorroRia.Rbfx;

/// <summary>
/// 照明の組。「キー／フィル／リム」など最大3灯を直接当てる。
/// 組を当てている間は既定の MainLight を消し、片づけで戻す。
/// </summary>
internal sealed class LightRig
{
    /// <summary>
    /// Prefix for the names of created nodes and for every log line.
    /// </summary>
    private readonly string _name;
    private readonly Action<string> _log;
    /// <summary>
    /// Handle of the scene's MainLight node, looked up by name in SetMainLightEnabled and kept once
    /// found.
    /// </summary>
    private ulong _mainLightNode;
    /// <summary>
    /// Node handle per slot; the slot is the lamp's position in the preset. Destroy resets entries
    /// to 0.
    /// </summary>
    private readonly ulong[] _nodes = new ulong[3];
    /// <summary>
    /// Light handle attached to the node in the same slot of _nodes.
    /// </summary>
    private readonly ulong[] _lights = new ulong[3];
    // 部屋の灯具（名前 → ノードと灯）
    private readonly Dictionary<string, (ulong node, ulong light)> _roomLamps = new();
    public LightRig(string name, Action<string> log) { _name = name; _log = log; }
    /// <summary>
    /// Exposes the slot node array itself, so callers see handles change as slots are created or
    /// destroyed.
    /// </summary>
    public IReadOnlyList<ulong> Nodes => _nodes;
    /// <summary>
    /// Null means no preset is applied; Remove does nothing while it is null.
    /// </summary>
    public LightingPresets.Preset? Preset { get; private set; }
    public float Brightness { get; private set; } = 1f;      // 明るさの倍率。0.5..2
    public float Warmth { get; private set; }               // 色温度のつまみ。-1..+1
    // 組のキー灯がカメラ追従なら、その有無・強さ・色を渡す。
    public (bool handled, float intensity, (float r, float g, float b) rgb) FollowSpot { get; private set; } = (true, 1.8f, (1f, 1f, 1f));
    public RbfxVector4 Ambient { get; private set; }

    /// <summary>
    /// 照明の組を当てる（開演を選ぶ・組を変える時）。
    ///
    /// 影を落とすのは先頭の灯だけで、地面の影が本影の時に限る。
    /// </summary>
    public void Apply(LightingPresets.Preset preset, float brightness, float warmth, RbfxVector3 focusCm, bool log = true)
    {
        // 調べ用：ATOI_LIGHT_OVERRIDE が入っていれば、組の各灯の値を取り替える。
        // 入り口は light_params の形：{ "key": {"kelvin": 10000, "intensity": 3.6}, "fill": ..., "ambient_level": .., "ambient_kelvin": .. }。
        string? ov = Environment.GetEnvironmentVariable("ATOI_LIGHT_OVERRIDE");
        // The override applies only to a non-empty value. Invalid JSON, a non-object root, or an
        // exception from Override leaves the preset unchanged and only logs the message.
        if (ov is { Length: > 0 })
        {
            try
            {
                if (JsonNode.Parse(ov) is JsonObject j)
                {
                    // The overridden preset keeps the same Id and gets a name suffix, so the
                    // summary log shows that values were replaced.
                    preset = LightingPresets.Override(preset.Id, j, m => _log("[Lighting] " + m)) with { Name = preset.Name + "（上書き）" };
                    _log("[Lighting] ATOI_LIGHT_OVERRIDE を重ねた: " + ov);
                }
            }
            catch (Exception ex) { _log("[Lighting] ATOI_LIGHT_OVERRIDE を読めない: " + ex.Message); }
        }
        Preset = preset;
        // Clamped to the ranges noted on the properties; for example, brightness 3 becomes 2 and
        // warmth -4 becomes -1.
        Brightness = Math.Clamp(brightness, 0.5f, 2f);
        Warmth = Math.Clamp(warmth, -1f, 1f);
        // MainLight goes off before the slots are lit. If it cannot be found, a warning is logged
        // and Apply continues.
        SetMainLightEnabled(false);
        int i = 0;
        var parts = new List<string>();
        foreach (var (key, lamp) in preset.Lamps)
        {
            // The slot index advances for skipped lamps too, so the n-th lamp always uses slot n.
            int slot = i++;
            // 直接光・カメラ追従の灯はスロットに置かない
            if (lamp.Kind == LightingPresets.Kind.Direct || lamp.Kind == LightingPresets.Kind.Camera)
            {
                // Disables any lamp left in this slot by an earlier preset; a slot that was never
                // created is ignored.
                SetSlotEnabled(slot, false);
                continue;
            }
            // If the node or light cannot be created, this lamp is skipped and nothing is lit in
            // its slot.
            if (!EnsureSlot(slot)) { continue; }

            var rgb = LightingPresets.Blackbody(LightingPresets.ShiftKelvin(lamp.Kelvin, Warmth));
            // Preset intensity × Brightness × the colour's luma compensation; for example, 2 × 1.5
            // × 1 gives 3.
            float intensity = lamp.Intensity * Brightness * LightingPresets.LumaCompensation(rgb);
            var dir = LightingPresets.FromDirection(lamp.AzDeg, lamp.ElDeg);
            // Preset distances are in metres and the engine works in cm. A 2.5 m lamp sits 250 cm
            // from the focus along the preset's direction.
            float d = lamp.DistanceM * 100f;
            var pos = new RbfxVector3(focusCm.X + dir.x * d, focusCm.Y + dir.y * d, focusCm.Z + dir.z * d);
            ulong node = _nodes[slot], light = _lights[slot];

            LightSetType(light, EngineType(lamp.Kind));
            LightSetColor(light, new RbfxVector3(rgb.r, rgb.g, rgb.b));
            LightSetIntensity(light, intensity);
            if (lamp.Kind == LightingPresets.Kind.Spot || lamp.Kind == LightingPresets.Kind.Point)
            {
                // An explicit RangeM is converted to cm; otherwise the range is four times the
                // distance, so 250 cm gives 1000.
                LightSetRange(light, lamp.RangeM > 0 ? lamp.RangeM * 100f : d * 4f);
            }
            if (lamp.Kind == LightingPresets.Kind.Spot) { LightSetSpotAngle(light, lamp.SpotDeg); }
            // Only slot 0 can cast a shadow, and only in Real ground-shadow mode. Setting false on
            // the other slots clears shadows left by a previous preset.
            bool shadow = slot == 0 && StageSetBuilder.ShadowMode == StageSetBuilder.GroundShadowMode.Real;
            LightSetCastShadows(light, shadow);
            if (shadow) { ApplyRealShadowSettings(light, log); }
            NodeSetPosition(node, pos);
            // When the direction is almost vertical (|y| > 0.99), Z is used as the up vector,
            // because a look-at up vector parallel to the view direction gives no usable
            // orientation.
            NodeLookAt(node, focusCm, Math.Abs(dir.y) > 0.99f ? new RbfxVector3(0, 0, 1) : new RbfxVector3(0, 1, 0));
            SetSlotEnabled(slot, true);

            // The debug line needs the log flag, the variable set to exactly "1", and both native
            // reads to succeed.
            if (log && Environment.GetEnvironmentVariable("ATOI_LIGHT_DEBUG") == "1"
                && LightGetState(light, out var ls) == RbfxApiResult.Ok
                && NodeGetWorldPosition(node, out var wpos) == RbfxApiResult.Ok)
            {
                _log($"[{_name}] 灯{slot}（{key}）：種類 {ls.Type}・強さ {ls.Intensity:0.00}・範囲 {ls.Range:0}・角 {ls.SpotAngleDeg:0}・位置 ({wpos.X:0},{wpos.Y:0},{wpos.Z:0})・狙い ({focusCm.X:0},{focusCm.Y:0},{focusCm.Z:0})");
            }
            parts.Add($"{key} {KindName(lamp.Kind)} 方位{lamp.AzDeg:0}° 仰角{lamp.ElDeg:0}° {LightingPresets.ShiftKelvin(lamp.Kelvin, Warmth):0}K 強さ{intensity:0.00}");
        }
        for (; i < 3; i++) { SetSlotEnabled(i, false); }

        // Room lamps are placed after the slots and append their own entries to the same summary.
        ApplyRoomLamps(preset, focusCm, parts, log);

        // キー灯がカメラ追従の組は、その色と強さを FollowSpot に渡す
        if (preset.Key.Kind == LightingPresets.Kind.Camera)
        {
            // The follow spot gets the same colour and intensity rule as a slot lamp, but is
            // handed to the caller instead of being placed in a slot.
            var krgb = LightingPresets.Blackbody(LightingPresets.ShiftKelvin(preset.Key.Kelvin, Warmth));
            FollowSpot = (true, preset.Key.Intensity * Brightness * LightingPresets.LumaCompensation(krgb), krgb);
            // Put first so the key light leads the summary, as it would if it occupied slot 0.
            parts.Insert(0, $"キー カメラ追従 {LightingPresets.ShiftKelvin(preset.Key.Kelvin, Warmth):0}K 強さ{FollowSpot.intensity:0.00}");
        }
        else { FollowSpot = (false, 0f, (1f, 1f, 1f)); }

        // 環境光
        var amb = LightingPresets.Blackbody(LightingPresets.ShiftKelvin(preset.AmbientRgb is { } ac ? 6500f : preset.AmbientKelvin, Warmth));
        // With an explicit AmbientRgb, the blackbody colour comes from a fixed 6500 K shifted by
        // warmth. Without one, the colour comes from AmbientKelvin and is scaled by AmbientLevel;
        // for example, level 0.2 and colour (1, 0.9, 0.8) give (0.2, 0.18, 0.16).
        var ambRgb = preset.AmbientRgb ?? (amb.r * preset.AmbientLevel, amb.g * preset.AmbientLevel, amb.b * preset.AmbientLevel);
        // The explicit colour is multiplied by that blackbody colour, so warmth still tints it.
        if (preset.AmbientRgb is { }) { ambRgb = (ambRgb.r * amb.r, ambRgb.g * amb.g, ambRgb.b * amb.b); }
        // Luma compensation applies only to the level-based ambient colour; the explicit colour is
        // used at factor 1.
        float aLuma = preset.AmbientRgb is { } ? 1f : LightingPresets.LumaCompensation(amb);
        Ambient = new RbfxVector4(ambRgb.r * Brightness * aLuma, ambRgb.g * Brightness * aLuma, ambRgb.b * Brightness * aLuma, 1f);
        parts.Add($"環境光 ({Ambient.X:0.000},{Ambient.Y:0.000},{Ambient.Z:0.000})");

        // Warmth always shows its sign, and exactly zero prints as "0".
        if (log) { _log($"[{_name}] 照明の組「{preset.Name}」明るさ×{Brightness:0.00}・色温度 {Warmth:+0.00;-0.00;0}：{string.Join("／", parts)}（MainLight 消灯）"); }
    }

    /// <summary>
    /// Spot and Point map to their engine types; every other kind becomes Directional.
    /// </summary>
    private static RbfxLightType EngineType(LightingPresets.Kind kind) => kind switch
    {
        LightingPresets.Kind.Spot => RbfxLightType.Spot,
        LightingPresets.Kind.Point => RbfxLightType.Point,
        _ => RbfxLightType.Directional,
    };

    private static string KindName(LightingPresets.Kind kind) => kind switch
    {
        LightingPresets.Kind.Spot => "スポット",
        LightingPresets.Kind.Point => "点光源",
        _ => "平行",
    };

    /// <summary>
    /// Room lamps placed by the latest Apply, with positions converted back to metres. The list is
    /// refilled on each Apply.
    /// </summary>
    public IReadOnlyList<(string id, Vector3 pos, bool roomFixed)> RoomLampsPlaced => _roomLampsPlaced;

    // 部屋の灯具＝組の room_lamps を部屋に置く（影は落とさない）。
    private readonly List<(string id, Vector3 pos, bool roomFixed)> _roomLampsPlaced = new();

    private void ApplyRoomLamps(LightingPresets.Preset preset, RbfxVector3 focusCm, List<string> parts, bool log)
    {
        // Ids lit this time; lamps whose ids are missing here are disabled at the end.
        var seen = new HashSet<string>();
        _roomLampsPlaced.Clear();
        const float Cm = 100f;                                   // 組の値はメートル・エンジン内は cm
        foreach (var rl in preset.RoomLamps)
        {
            // Direct lamps are skipped and not recorded in seen, so a lamp already created under
            // that id is disabled below.
            if (rl.Kind == LightingPresets.Kind.Direct) { continue; }
            if (!EnsureRoomLamp(rl.Id, out ulong node, out ulong light)) { continue; }
            seen.Add(rl.Id);
            // An explicit Color is used as given and gets no luma compensation; only a Kelvin
            // colour is shifted by warmth and compensated.
            var rgb = rl.Color ?? LightingPresets.Blackbody(LightingPresets.ShiftKelvin(rl.Kelvin, Warmth));
            float intensity = rl.Intensity * Brightness * (rl.Color is null ? LightingPresets.LumaCompensation(rgb) : 1f);
            RbfxVector3 pos, aim;
            // A fixed position in metres. Without AimM, the lamp aims 1 m straight down: at (1, 3,
            // 0) it aims at (1, 2, 0), which is (100, 200, 0) in cm.
            if (rl.AtM is { } a)
            {
                pos = new RbfxVector3(a.x * Cm, a.y * Cm, a.z * Cm);
                var t = rl.AimM ?? (a.x, a.y - 1f, a.z);
                aim = new RbfxVector3(t.x * Cm, t.y * Cm, t.z * Cm);
            }
            else
            {
                var dir = LightingPresets.FromDirection(rl.AzDeg, rl.ElDeg);
                // Without a fixed position, the lamp is placed relative to the focus. Directional
                // lamps always sit 4 m out; others use DistanceM.
                float dd = (rl.Kind == LightingPresets.Kind.Directional ? 4f : rl.DistanceM) * Cm;
                pos = new RbfxVector3(focusCm.X + dir.x * dd, focusCm.Y + dir.y * dd, focusCm.Z + dir.z * dd);
                aim = focusCm;
            }
            LightSetType(light, EngineType(rl.Kind));
            LightSetColor(light, new RbfxVector3(rgb.r, rgb.g, rgb.b));
            LightSetIntensity(light, intensity);
            // Range is set from RangeM with no fallback, unlike slot lamps.
            if (rl.Kind != LightingPresets.Kind.Directional) { LightSetRange(light, rl.RangeM * Cm); }
            if (rl.Kind == LightingPresets.Kind.Spot) { LightSetSpotAngle(light, rl.SpotDeg); }
            LightSetCastShadows(light, false);
            NodeSetPosition(node, pos);
            float vx = aim.X - pos.X, vy = aim.Y - pos.Y, vz = aim.Z - pos.Z;
            // The length is kept at least 0.001, so aiming at the lamp's own position does not
            // divide by zero.
            float vn = Math.Max(0.001f, MathF.Sqrt(vx * vx + vy * vy + vz * vz));
            // Same near-vertical up-vector switch as the slot lamps, using the normalised y of the
            // aim vector.
            NodeLookAt(node, aim, Math.Abs(vy / vn) > 0.99f ? new RbfxVector3(0, 0, 1) : new RbfxVector3(0, 1, 0));
            NodeSetEnabled(node, 1);
            _roomLampsPlaced.Add((rl.Id, new Vector3(pos.X / Cm, pos.Y / Cm, pos.Z / Cm), rl.RoomFixed));
            string sc = rl.RoomFixed ? "部屋に固定" : "人物基準";
            parts.Add($"灯「{rl.Id}」{KindName(rl.Kind)} {sc} 位置 ({pos.X:0},{pos.Y:0},{pos.Z:0})→狙い ({aim.X:0},{aim.Y:0},{aim.Z:0}) "
                      + (rl.Kind == LightingPresets.Kind.Spot ? $"角{rl.SpotDeg:0.#}° " : "")
                      + $"範囲{rl.RangeM:0.#}m 強さ{intensity:0.00}");
            if (log && Environment.GetEnvironmentVariable("ATOI_LIGHT_DEBUG") == "1"
                && LightGetState(light, out var ls) == RbfxApiResult.Ok)
            {
                _log($"[{_name}] 灯「{rl.Id}」：種類 {ls.Type}・強さ {ls.Intensity:0.00}・範囲 {ls.Range:0}・角 {ls.SpotAngleDeg:0}");
            }
        }
        // 今回の組に含まれない部屋の灯は消す（別の組でまた使いうるので止めて残す）
        foreach (var (id, (node, _)) in _roomLamps)
        {
            // Lamps not used by this preset are disabled but kept in _roomLamps, so a later preset
            // with the same id reuses them.
            if (!seen.Contains(id) && IsHandleValid(node)) { NodeSetEnabled(node, 0); }
        }
    }

    private bool EnsureRoomLamp(string id, out ulong node, out ulong light)
    {
        // Lamps are reused by id, so the same id in different presets shares one node.
        if (_roomLamps.TryGetValue(id, out var got)) { node = got.node; light = got.light; return true; }
        light = 0;
        if (RbfxBridge.CreateNode(_name + "Lamp_" + id, out node) != RbfxApiResult.Ok || !IsHandleValid(node)) { return false; }
        if (RbfxBridge.NodeAttachLight(node, out light) != RbfxApiResult.Ok || !IsHandleValid(light))
        {
            // If the light cannot be attached, the node is destroyed so no lamp without a light is
            // kept. The dictionary is only updated on success.
            RbfxBridge.DestroyNode(node);
            return false;
        }
        _roomLamps[id] = (node, light);
        return true;
    }

    /// <summary>
    /// 本影の設定を環境変数（ATOI_SET_SHADOW_RES／ATOI_SET_SHADOW_BIAS／ATOI_SET_SHADOW_CASCADE）から当て、ログが要れば今の値を書く。
    /// </summary>
    private void ApplyRealShadowSettings(ulong light, bool log)
    {
        // Invariant culture makes "0.5" parse the same whatever the user's locale is.
        System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
        if (float.TryParse(Environment.GetEnvironmentVariable("ATOI_SET_SHADOW_RES"),
            System.Globalization.NumberStyles.Float, inv, out float res))
        {
            LightSetShadowResolution(light, res);
        }
        string? biasRaw = Environment.GetEnvironmentVariable("ATOI_SET_SHADOW_BIAS");
        if (biasRaw is { Length: > 0 })
        {
            // Up to three colon-separated numbers. Missing or unparsable parts fall back to
            // 0.0001, 0.5 and 0, so "0.0002" gives (0.0002, 0.5, 0).
            var p = biasRaw.Split(':');
            float F(int i, float fb) => p.Length > i && float.TryParse(p[i], System.Globalization.NumberStyles.Float, inv, out var v) ? v : fb;
            LightSetShadowBias(light, F(0, 0.0001f), F(1, 0.5f), F(2, 0f));
        }
        // Parsed with the current culture; a non-numeric value leaves the cascade count unchanged.
        if (uint.TryParse(Environment.GetEnvironmentVariable("ATOI_SET_SHADOW_CASCADE"), out uint casc))
        {
            LightSetShadowCascadeCount(light, casc);
        }
        // Values are read back only for the log line; the native return codes are not checked.
        if (!log) { return; }
        LightGetShadowResolution(light, out float rr);
        LightGetShadowBias(light, out float bc, out float bs, out float bn);
        LightGetShadowCascadeCount(light, out uint cc);
        LightGetShadowIntensity(light, out float si);
        _log($"[{_name}] 本影（キー灯）：解像度 {rr:0.###}・偏り 定数 {bc:0.######}・傾き {bs:0.###}・法線 {bn:0.###}・段 {cc}・影の明るさ {si:0.##}");
    }

    /// <summary>片づけ＝足した灯を消し、既定の MainLight を戻す。</summary>
    public void Remove()
    {
        if (Preset is null) { return; }
        // All three slots are disabled; slots that were never created are skipped.
        for (int s = 0; s < 3; s++)
        {
            SetSlotEnabled(s, false);
        }
        // Room lamps are disabled but kept, so the next Apply reuses them.
        foreach (var (_, roomLamp) in _roomLamps)
        {
            if (IsHandleValid(roomLamp.node)) { NodeSetEnabled(roomLamp.node, 0); }
        }
        SetMainLightEnabled(true);
        Preset = null;
        // Restores FollowSpot to its initial value.
        FollowSpot = (true, 1.8f, (1f, 1f, 1f));
    }

    /// <summary>
    /// Unlike Remove, this runs even when no preset is applied. It destroys the nodes and clears
    /// their handles, so the next Apply creates fresh nodes.
    /// </summary>
    public void Destroy()
    {
        for (int s = 0; s < 3; s++)
        {
            if (IsHandleValid(_nodes[s])) { RbfxBridge.DestroyNode(_nodes[s]); }
            _nodes[s] = 0; _lights[s] = 0;
        }
        foreach (var (_, roomLamp) in _roomLamps)
        {
            if (IsHandleValid(roomLamp.node)) { RbfxBridge.DestroyNode(roomLamp.node); }
        }
        _roomLamps.Clear();
        SetMainLightEnabled(true);
        Preset = null;
    }

    /// <summary>
    /// Reuses the slot when both handles are valid. Otherwise it creates a node named from _name
    /// and the slot number. If the light cannot be attached, the node is destroyed and the arrays
    /// keep their old values.
    /// </summary>
    private bool EnsureSlot(int slot)
    {
        if (IsHandleValid(_nodes[slot]) && IsHandleValid(_lights[slot])) { return true; }
        if (RbfxBridge.CreateNode(_name + "Light" + slot, out ulong node) != RbfxApiResult.Ok || !IsHandleValid(node)) { return false; }
        if (RbfxBridge.NodeAttachLight(node, out ulong light) != RbfxApiResult.Ok || !IsHandleValid(light))
        {
            RbfxBridge.DestroyNode(node);
            return false;
        }
        _nodes[slot] = node;
        _lights[slot] = light;
        return true;
    }

    /// <summary>
    /// Does nothing for a slot whose node was never created or has been destroyed.
    /// </summary>
    private void SetSlotEnabled(int slot, bool on)
    {
        if (IsHandleValid(_nodes[slot])) { NodeSetEnabled(_nodes[slot], on ? 1 : 0); }
    }

    private void SetMainLightEnabled(bool on)
    {
        // The lookup is retried on every call until MainLight is found. The warning is logged only
        // when trying to turn it off.
        if (!IsHandleValid(_mainLightNode))
        {
            if (SceneFindNodeByName("MainLight", out _mainLightNode) != RbfxApiResult.Ok || !IsHandleValid(_mainLightNode))
            {
                if (!on) { _log("[" + _name + "] 既定の平行光 MainLight が見つからない（消せない）"); }
                return;
            }
        }
        NodeSetEnabled(_mainLightNode, on ? 1 : 0);
    }
}
