/*
 * Turns a scene's choreography JSON into a Choreo and expands it into motion for each actor,
 * widening formation spacing while the touch check still reports contacts. ParseChoreo checks the
 * choreo object and throws FormatException with a message naming the bad field. ExpandChoreo is
 * the entry point: it reuses a cached result for the same Choreo instance when every input is the
 * same object, and otherwise calls ExpandChoreoCore. The core either runs ExpandTouch once, or
 * loops: it scales actors and formations, reads back the contacts, raises a widening factor for
 * each rule in fixed steps, and expands again until nothing touches or nothing can grow. The notes
 * gathered here always come before the expansion's own notes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    public static readonly string[] ChoreoEvents;
    /// <summary>
    /// A tallest rest head above this height, by more than 0.001 cm, scales all spacing by head ÷
    /// this value.
    /// </summary>
    public const double SpacingRefHeadCm = 151.7223;
    /// <summary>
    /// Widening factors are set to multiples of this, and each growth raises a rule by at least one
    /// step.
    /// </summary>
    public const double SpacingWidenStep = 0.05;
    /// <summary>
    /// The grow formula adds this value, minus the hit's cm, plus a 2 cm margin, to the slot
    /// distance of the touching pair.
    /// </summary>
    public const double TouchLineCm = 20d;
    public const double TouchStepSeconds = 0.03333333333333333;
    public const double TravelDiagonalTan = 0.41421356237309503;
    public const int TouchMaxRounds = 24;
    public const float FormationVSpreadDefault = 0f;
    private static readonly float VSpread;
    public static readonly IReadOnlyDictionary<string, (float, float)[]> Formations;
    public const double LinePickupBeats = 2.5;
    public const int FormationDefaultBeats = 4;
    public const int StepOutDefaultBeats = 1;
    public const int StepOutTravelBeats = 2;
    /// <summary>
    /// Weak on the Choreo key, so an entry lives only as long as its Choreo. Every read and write
    /// happens under a lock on this table.
    /// </summary>
    private static readonly ConditionalWeakTable<Choreo, ExpandMemoEntry> ExpandMemo = new();
    private static readonly bool TravelEarly;
    private static readonly string EarlyWithFormation;
    private const string ContinuedSuffix = " 続き";
    private const string ReplacedSuffix = " 置き換え";
    public const string Schema = "atoi-scene-1";
    public const string SchemaV2 = "atoi-scene-2";
    public static readonly string[] GarmentModes;
    public const float PlaceMaxM = 20f;
    /// <summary>
    /// Also used as the who of a rule that has no who.
    /// </summary>
    public const string CameraAllActors = "all";
    public const string CameraSinger = "singer";
    public static readonly string[] SectionKinds;
    public static readonly string[] CaptionStyles;
    public static readonly string[] TitleKinds;
    public const double DefaultBaseBlend = 0.5;
    public const string BaseUnderOverlay = "idle";
    public const string IntensityBase = "pose_stand";
    public const double DefaultOverlayBlend = 0.3;
    public const double DefaultExprFade = 0.3;
    public const double AutoBlendDegPerBeat = 90d;
    public const double AutoBlendMinBeats = 0.5;
    public const double AutoBlendMaxBeats = 2d;
    public const double MinWeight = 0.001;
    public const double CaptionFadeSeconds = 0.15;
    public const int LineEndCutBars = 4;
    public const double DefaultGazeStrength = 0.5;
    public const double DefaultGazeBlendBeats = 1d;
    public const string GazeCamera = "camera";
    public const string GazeActor = "actor";
    public const string GazePoint = "point";
    public const string GazeNone = "none";
    public const string VideoMarkerSuffix = "/video";
    public const string VideoEndMarkerSuffix = "/video_end";
    public static readonly string[] VideoExtensions;
    public const double MaxVideoSeconds = 300d;
    public const string TransitionCut = "cut";
    public const string TransitionDissolve = "dissolve";
    public const string TransitionFade = "fade";
    public static readonly string[] TransitionTypes;
    public const string AdvanceTime = "time";
    public const string AdvanceManual = "manual";
    public const double NoWaitBeforeSeconds = 0.05;
    public const string SlideMarkerPrefix = "slides/";
    public static readonly string[] SlideExtensions;
    public const int MaxSlides = 30;

    /// <summary>
    /// Every failure throws FormatException, so a partly valid choreo never yields a Choreo.
    /// </summary>
    private static Choreo ParseChoreo(JsonElement c)
    {
        if (c.ValueKind != JsonValueKind.Object)
            throw new FormatException("choreo は {\"seed\": 整数, \"rules\": [...]}");
        // A missing or non-number seed quietly becomes 1.
        var seed = c.TryGetProperty("seed", out var seedEl) && seedEl.ValueKind == JsonValueKind.Number ? seedEl.GetInt32() : 1;

        IReadOnlyList<string> exclude = null;
        if (c.TryGetProperty("exclude", out var excludeEl))
        {
            // The whole array is checked before any name is collected, so one non-string entry
            // rejects exclude.
            if (excludeEl.ValueKind != JsonValueKind.Array
                || !excludeEl.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String))
                throw new FormatException("choreo の exclude は動き・姿勢の名前の配列");
            exclude = excludeEl.EnumerateArray().Select(x => x.GetString()).ToList();
        }

        // An absent key gives null. A key that is present must be a number of at least 1.
        int? KeepCount(JsonElement keepEl, string key)
        {
            if (!keepEl.TryGetProperty(key, out var v))
                return null;
            if (v.ValueKind != JsonValueKind.Number || v.GetInt32() < 1)
                throw new FormatException("choreo の keep." + key + " は 1 以上の数");
            return v.GetInt32();
        }

        // An absent or non-number value gives null instead of an error, so the rule defaults below
        // take over.
        int? OptInt(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Number)
                return null;
            return v.GetInt32();
        }

        ChoreoKeep keep = null;
        if (c.TryGetProperty("keep", out var keepProp))
        {
            if (keepProp.ValueKind != JsonValueKind.Object)
                throw new FormatException("choreo の keep は {\"pose\": 数, \"move\": 数, \"chain\": 数}");
            // Any of pose, move or chain left out of keep stays null.
            keep = new ChoreoKeep(KeepCount(keepProp, "pose"), KeepCount(keepProp, "move"), KeepCount(keepProp, "chain"));
        }

        FormationSpacing spacing = null;
        if (c.TryGetProperty("formation_spacing", out var spacingEl))
        {
            if (spacingEl.ValueKind != JsonValueKind.Object)
                throw new FormatException("choreo の formation_spacing は {\"body\": true, \"widen_max\": 倍率}");
            var body = false;
            if (spacingEl.TryGetProperty("body", out var bodyEl))
            {
                if (bodyEl.ValueKind == JsonValueKind.True)
                    body = true;
                else if (bodyEl.ValueKind != JsonValueKind.False)
                    throw new FormatException("choreo の formation_spacing.body は true か false");
            }
            // The default of 1 turns widening off: the core returns after its first expansion when
            // WidenMax is 1 or less.
            var widenMax = 1d;
            if (spacingEl.TryGetProperty("widen_max", out var widenEl))
            {
                // The bounds are inclusive, so both 1 and 2 are accepted.
                if (widenEl.ValueKind != JsonValueKind.Number || widenEl.GetDouble() is < 1d or > 2d)
                    throw new FormatException("choreo の formation_spacing.widen_max は 1〜2 の倍率");
                widenMax = widenEl.GetDouble();
            }
            spacing = new FormationSpacing(body, widenMax);
        }

        var rules = new List<ChoreoRule>();
        if (!c.TryGetProperty("rules", out var rulesEl) || rulesEl.ValueKind != JsonValueKind.Array)
            throw new FormatException("choreo に rules（配列）が無い");
        foreach (var r in rulesEl.EnumerateArray())
        {
            // A 1-based rule number for the messages. It matches the rule's position because any
            // bad rule throws before a later one is added.
            var no = rules.Count + 1;
            var on = StringProp(r, "on") ?? throw new FormatException($"choreo の決まり {no}：on が無い");
            string who = null;
            IReadOnlyList<string> whoIds = null;
            if (r.TryGetProperty("who", out var whoEl))
            {
                if (whoEl.ValueKind == JsonValueKind.String)
                    who = whoEl.GetString();
                else if (whoEl.ValueKind == JsonValueKind.Array)
                    whoIds = whoEl.EnumerateArray().Select(x => x.ValueKind is JsonValueKind.String or JsonValueKind.Null
                        ? x.GetString() ?? ""
                        : throw new FormatException($"choreo の決まり {no}：who は all・singer・others か人物の id の配列")).ToList();
                else
                    throw new FormatException($"choreo の決まり {no}：who は all・singer・others か人物の id の配列");
            }
            else
            {
                // A rule with no who applies to all actors.
                who = CameraAllActors;
            }

            if (!r.TryGetProperty("do", out var doEl) || doEl.ValueKind != JsonValueKind.Object)
                throw new FormatException($"choreo の決まり {no}：do が無い");
            IReadOnlyList<string> tags = null;
            IReadOnlyList<string> from = null;
            int? chain = null;
            var loop = false;
            if (doEl.TryGetProperty("pick", out var pickEl))
            {
                if (pickEl.ValueKind != JsonValueKind.Object)
                    throw new FormatException($"choreo の決まり {no}：pick は {{\"tags\": [...]}} か {{\"from\": [...]}}");
                // Both tags and from are read as given. Nothing here requires either one.
                tags = StringListProp(pickEl, "tags");
                from = StringListProp(pickEl, "from");
                if (pickEl.TryGetProperty("chain", out var chainEl))
                {
                    if (chainEl.ValueKind != JsonValueKind.Number || chainEl.GetInt32() is < 2 or > 4)
                        throw new FormatException($"choreo の決まり {no}：pick の chain は姿勢の数（2〜4）");
                    chain = chainEl.GetInt32();
                }
                // Only a literal JSON true turns loop on; any other value leaves it false.
                loop = pickEl.TryGetProperty("loop", out var loopEl) && loopEl.ValueKind == JsonValueKind.True;
            }

            double? stepOut = null;
            if (doEl.TryGetProperty("step_out", out var stepOutEl))
            {
                if (stepOutEl.ValueKind != JsonValueKind.Number)
                    throw new FormatException($"choreo の決まり {no}：step_out は前へ出る距離（m）");
                stepOut = stepOutEl.GetDouble();
            }

            // every and beat default to 1 and offset to 0. travel is on only for a literal true.
            rules.Add(new ChoreoRule(on, StringListProp(r, "kind"),
                OptInt(r, "every").GetValueOrDefault(1), OptInt(r, "beat").GetValueOrDefault(1),
                who, whoIds,
                StringProp(doEl, "move"), StringProp(doEl, "pose"), tags, from,
                OptInt(doEl, "beats"), StringProp(doEl, "side"), StringProp(doEl, "pair"), StringProp(doEl, "formation"),
                stepOut,
                doEl.TryGetProperty("travel", out var travelEl) && travelEl.ValueKind == JsonValueKind.True,
                OptInt(r, "offset").GetValueOrDefault(), chain, loop));
        }
        return new Choreo(seed, rules, exclude, keep, spacing);
    }

    public static ChoreoResult ExpandChoreo(Scene scene, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyDictionary<string, AudioEnvelope> envelopes = null, MotionPoseTable poses = null)
    {
        var choreo = scene.Choreography;
        // Without a choreography there is no cache key, so the scene is always expanded.
        if (choreo == null)
            return ExpandChoreoCore(scene, library, envelopes, poses);

        lock (ExpandMemo)
        {
            // All inputs are compared by reference, and only the length by value. A new list with
            // equal contents misses the cache.
            if (ExpandMemo.TryGetValue(choreo, out var memo)
                && ReferenceEquals(memo.Library, library)
                && ReferenceEquals(memo.Envelopes, envelopes)
                && ReferenceEquals(memo.Poses, poses)
                && ReferenceEquals(memo.Actors, scene.Actors)
                && ReferenceEquals(memo.Song, scene.Song)
                && ReferenceEquals(memo.Markers, scene.Markers)
                && memo.Length == scene.LengthSeconds)
            {
                // The cached expansion is returned with the caller's current scene, Choreography
                // set to null and the actors taken from the cached expanded scene.
                return memo.Result with { Scene = scene with { Choreography = null, Actors = memo.Result.Scene.Actors } };
            }
        }

        // The expansion runs outside the lock, so concurrent callers may both expand. AddOrUpdate
        // then keeps the entry written last.
        var result = ExpandChoreoCore(scene, library, envelopes, poses);
        lock (ExpandMemo)
        {
            ExpandMemo.AddOrUpdate(choreo, new ExpandMemoEntry(library, envelopes, poses, scene.Actors, scene.Song,
                scene.Markers, scene.LengthSeconds, result));
        }
        return result;
    }

    private static ChoreoResult ExpandChoreoCore(Scene scene, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyDictionary<string, AudioEnvelope> envelopes, MotionPoseTable poses)
    {
        var notes = new List<string>();
        // Unknown body names are noted only when a touch probe will actually run.
        if (poses != null && poses.CanProbeTouch && scene.Choreography != null)
        {
            // Actors with no body are dropped by OfType<string>, and each unknown name is reported
            // once.
            foreach (var unknown in scene.Actors.Select(x => x.Appearance.Body).OfType<string>()
                .Distinct(StringComparer.Ordinal).Where(b => !poses.HasRestBody(b)))
            {
                notes.Add($"触れない検査：体型 {unknown} は静止の骨の頭の表に無いので {poses.FallbackRestBody} の骨で測る");
            }
        }

        var spacing = scene.Choreography?.Spacing;
        // Without spacing rules or a touch probe, one plain expansion runs with no scale function.
        if (spacing == null || poses == null || !poses.CanProbeTouch)
        {
            var plain = ExpandTouch(scene, library, envelopes, poses, null).Item1;
            if (notes.Count != 0)
                return plain with { Notes = notes.Concat(plain.Notes).ToList() };
            return plain;
        }

        var body = 1f;
        if (spacing.Body)
        {
            // Takes the actor with the tallest known rest head. If no body has a value, headCm is
            // null and body stays 1.
            var (tallest, headCm) = scene.Actors
                .Select(x => (x.Id, poses.RestHeadCm(x.Appearance.Body)))
                .Where(t => t.Item2.HasValue)
                .OrderByDescending(t => t.Item2)
                .FirstOrDefault();
            if (headCm is double head && head > SpacingRefHeadCm + 0.001)
            {
                // For example, a head of 166.9 cm gives 166.9 ÷ 151.7223 ≈ 1.100.
                body = (float)(head / SpacingRefHeadCm);
                notes.Add(string.Format(CultureInfo.InvariantCulture,
                    "並びの間：体の大きさで {0:0.000} 倍（いちばん背の高い {1} の頭 {2:0.0}cm ÷ 基準 {3:0.0}cm）",
                    body, tallest, head, SpacingRefHeadCm));
            }
        }

        // Maps a rule index to its widening factor. The sorted keys keep the notes in rule order.
        var widen = new SortedDictionary<int, float>();
        var rulesOf = scene.Choreography.Rules;
        // For example, body 1.1 and widen[3] = 1.15 give Scale(3) = 1.265. A rule that was never
        // widened gets just body.
        float Scale(int rule) => body * widen.GetValueOrDefault(rule, 1f);

        var clock = Stopwatch.StartNew();
        var rounds = 0;
        ChoreoResult result;
        bool grew;
        do
        {
            // Scale(-1) is the factor for the actors' own positions. The actor list is rebuilt
            // only when it differs from 1.
            var s0 = Scale(-1);
            var placed = !(Math.Abs(s0 - 1f) < 1e-6f)
                ? scene with { Actors = scene.Actors.Select(x => ScaleActorSpacing(x, s0)).ToList() }
                : scene;
            var (expanded, hits) = ExpandTouch(placed, library, envelopes, poses, Scale);
            result = expanded;
            rounds++;
            // Stop when nothing touches, or when widening is turned off and contacts must simply
            // be accepted.
            if (hits.Count == 0 || spacing.WidenMax <= 1d)
            {
                // The success note appears only if some rule was widened.
                if (widen.Count > 0)
                {
                    notes.Add(string.Format(CultureInfo.InvariantCulture,
                        "並びの間：触れない検査の割れが残ったので広げた（{0}）・展開 {1} 回・{2:0.00} 秒",
                        string.Join("・", widen.Select(kv => string.Format(CultureInfo.InvariantCulture,
                            "{0} {1:0.00} 倍", kv.Key < 0 ? "立ち位置" : rulesOf[kv.Key].Formation, kv.Value))),
                        rounds, clock.Elapsed.TotalSeconds));
                }
                return result with { Notes = notes.Concat(result.Notes).ToList() };
            }

            var need = new Dictionary<int, double>();
            foreach (var hit in hits)
            {
                // Slot positions are in metres, so the distance is multiplied by 100 to get cm.
                var (ruleA, xa, za) = FormationSlotAt(result, rulesOf, hit.A, hit.T);
                var (ruleB, xb, zb) = FormationSlotAt(result, rulesOf, hit.B, hit.T);
                var apartCm = Math.Sqrt((xa - xb) * (xa - xb) + (za - zb) * (za - zb)) * 100d;
                // For example, slots 80 cm apart with hit.Cm 12 give (80 + 20 − 12 + 2) ÷ 80 =
                // 1.125. Slots within 1 cm give 1.
                var grow = apartCm > 1d ? (apartCm + TouchLineCm - hit.Cm + 2d) / apartCm : 1d;
                foreach (var rule in new[] { ruleA, ruleB }.Distinct())
                    need[rule] = Math.Max(need.GetValueOrDefault(rule, 1d), widen.GetValueOrDefault(rule, 1f) * grow);
            }

            grew = false;
            foreach (var (rule, want) in need.OrderBy(kv => kv.Key))
            {
                var now = widen.GetValueOrDefault(rule, 1f);
                // For example, now 1 and want 1.125 give ceil(22.5 − 1e-6) × 0.05 = 1.15. The 1e-6
                // keeps a want of 1.1000000000000001 at 1.10 and not 1.15. Even a grow of 1 still
                // moves up one step.
                var next = Math.Max(now + SpacingWidenStep, Math.Ceiling(want / SpacingWidenStep - 1e-6) * SpacingWidenStep);
                // Rounding trims float noise, and the result is capped at WidenMax.
                next = Math.Min(Math.Round(next, 4), spacing.WidenMax);
                // A rule already at the cap does not grow. When no rule grows, the loop ends.
                if (!(next <= now + 1e-6))
                {
                    widen[rule] = (float)next;
                    grew = true;
                }
            }
        } while (grew);

        // Reached only when contacts remain with every factor that could grow already at the cap.
        // Rules are listed with 1-based numbers.
        notes.Add(string.Format(CultureInfo.InvariantCulture,
            "並びの間：{0:0.00} 倍まで広げても触れない検査の割れが残る（{1}）",
            spacing.WidenMax,
            widen.Count == 0
                ? "広げられる並びが無い"
                : string.Join("・", widen.Select(kv => string.Format(CultureInfo.InvariantCulture,
                    "#{0} {1:0.00} 倍", kv.Key + 1, kv.Value)))));
        return result with { Notes = notes.Concat(result.Notes).ToList() };
    }
}
