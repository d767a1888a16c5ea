/*
 * Holds one lane's scratch buffers and readouts for the live garment fit. The constructor sizes
 * every buffer once from the LivePlan, so repeated Evaluate calls reuse them and parallel lanes
 * never share scratch. After an evaluation, the readouts report what the last run left behind:
 * sway angle, hand clearance and which tier vertices moved. ResetHints clears warm-start hints and
 * hanging state before a fresh run. Evaluate wraps EvaluateCore with interlocked counters.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;

namespace NorroRia.Bake;

public static partial class LightGarments
{
    public sealed partial class LightLive
    {
        // 揺れ角の最近の最大値 (UI 表示用)
        public float LastSwayDeg
        {
            get
            {
                // DefaultIfEmpty makes the result 0 when no garment has a Hang, since Max would
                // throw on an empty sequence.
                return Plan.Garments.Where(g => g.Hang != null).Select(g => g.Hang.LastMaxSwayDeg).DefaultIfEmpty(0f).Max();
            }
        }
        // Evaluate はスレッド固有 (並列レーン＝各レーンに LightLive) のため作業バッファは専有して確保する。
        private readonly float[] _hc = new float[3];                    // 揺れの掴み判定の一時 [同上]
        private readonly System.Collections.Generic.List<float[]> _activeHands = new(); // 揺れの掴み判定の一時 [同上]
        public float LastSquashK = 1f;                   // 締め係数
        public string LastSquashAt = "";                 // 測定点
        public double Time = double.NaN;                 // 揺れのクロック [秒]
        internal LightLive(LivePlan plan)
        {
            Plan = plan;
            {
                // When ATOI_LIVE_TRACEV parses to a non-negative integer, a StageHook is installed
                // that prints that vertex at every stage. A negative or unparsable value leaves
                // the hook unset.
                if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_LIVE_TRACEV"), out var tv) && tv >= 0)
                    StageHook = (n, a) =>
                    {
                        // The array holds flat xyz triples, so vertex tv needs index tv*3+2 in
                        // range. For example, tv=5 needs a Length of at least 18, and stages with
                        // fewer vertices print nothing.
                        if (tv * 3 + 2 < a.Length)
                            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[LiveV] t={0:0.000} 頂点数 {1} {2} #{3} ({4:0.00},{5:0.00},{6:0.00})", Time, a.Length / 3, n, tv, a[tv * 3], a[tv * 3 + 1], a[tv * 3 + 2]));
                    };
            }
            // Each garment gets an output array the same length as its flat rest positions.
            Out = plan.Garments.Select(g => new float[g.Rest.Length]).ToArray();
            // Without an Arm in the plan this is an empty array, not null.
            _arm = new float[plan.Arm?.Rest.Length ?? 0];
            _hands = plan.HandGroups.Select(h => new float[h.Pts.Rest.Length]).ToArray();
            _armWs = plan.Garments.Select(g => g.ArmPush?.NewWorkspace()).ToArray();
            // A second arm workspace exists only for cuff garments; all others get null.
            _armWs2 = plan.Garments.Select(g => g.Cuff ? g.ArmPush?.NewWorkspace() : null).ToArray();
            _tuckWs = plan.Tucks.Select(t => t.Prep.NewWorkspace()).ToArray();
            // Only radial tucks get a pre-buffer, sized from the rest array of their inner
            // garment.
            _pre = plan.Tucks.Select(t => t.Radial ? new float[plan.Garments[t.Inner].Rest.Length] : null).ToArray();
            // A tiered garment uses TierSkinMarginCm only while SkinMarginCm is non-negative;
            // otherwise it falls back to SkinMarginCm.
            _hang = plan.Garments.Select(g => g.Hang != null ? new HangingBones.State { SkinMargin = g.Garment.Tiers != null && HangingBones.SkinMarginCm >= 0 ? HangingBones.TierSkinMarginCm : HangingBones.SkinMarginCm } : null).ToArray();
            _puffWs = plan.Garments.Select(g => g.PuffPush?.NewWorkspace()).ToArray();
            _armNeeded = plan.Garments.Any(g => g.ArmPush != null && g.Puffs.Length == 0);
            // The fold-guard buffers need puffs, a puff push and PuffFoldGuard > 0. Puffs with
            // counts 4 and 6 give 30 floats here.
            _puffPre = plan.Garments.Select(g => g.Puffs.Length > 0 && g.PuffPush != null && PuffFoldGuard > 0 ? new float[g.Puffs.Sum(p => p.Count) * 3] : null).ToArray();
            _puffMark = plan.Garments.Select(g => g.Puffs.Length > 0 && g.PuffPush != null && PuffFoldGuard > 0 ? new bool[g.Garment.Tiers.Puffs.Max(p => p.GridCount)] : null).ToArray();
            // The new-only variants below also require PuffFoldGuardNewOnly.
            _puffFirst = plan.Garments.Select(g => _puffPre != null && g.Puffs.Length > 0 && g.PuffPush != null && PuffFoldGuard > 0 && PuffFoldGuardNewOnly ? new float[g.PuffMap.Length] : null).ToArray();
            _puffArmHit = plan.Garments.Select(g => g.Puffs.Length > 0 && g.PuffPush != null && PuffFoldGuard > 0 && PuffFoldGuardNewOnly ? new bool[g.PuffMap.Length] : null).ToArray();
            _puffNew = plan.Garments.Select(g => g.Puffs.Length > 0 && g.PuffPush != null && PuffFoldGuard > 0 && PuffFoldGuardNewOnly ? new bool[g.Garment.Tiers.Puffs.Max(p => p.GridCount)] : null).ToArray();
            _puffArmWs = plan.Garments.Select(g => g.PuffArmPush.Select(p => p.NewWorkspace()).ToArray()).ToArray();
            _puffArmBody = plan.Garments.Select(g => g.PuffArmBody.Select(pb => new float[pb.Rest.Length]).ToArray()).ToArray();
            _puffArmBuf = plan.Garments.Select(g => g.PuffArmSub.Select(sb => new float[sb.Length * 3]).ToArray()).ToArray();
            _puffArmHitSub = plan.Garments.Select(g => g.PuffArmSub.Select(sb => new bool[sb.Length]).ToArray()).ToArray();
            // Sized from PuffBody rest when present, otherwise three floats per PuffOuterMap
            // entry. It is null when that map is empty.
            _puffBody = plan.Garments.Select(g => { var ap = g.PuffBody; return ap != null ? new float[ap.Rest.Length] : g.PuffOuterMap.Length == 0 ? null : new float[g.PuffOuterMap.Length * 3]; }).ToArray();
            _puffBuf = plan.Garments.Select(g => g.PuffMap.Length > 0 ? new float[g.PuffMap.Length * 3] : null).ToArray();
            _puffPushed = plan.Garments.Select(g => g.PuffMap.Length > 0 ? new bool[g.PuffMap.Length] : null).ToArray();
            _puffDir = plan.Garments.Select(g => g.PuffMap.Length > 0 && PuffRadialPush ? new System.Numerics.Vector3[g.PuffMap.Length] : null).ToArray();
            // Allocated only for garments with puffs when diagnostics are on or the squash reach
            // is positive.
            PuffBaseNow = plan.Garments.Select(g => { if (g.Puffs.Length == 0 || !PuffDiag && !(g.PuffPush is { SquashReachCm: > 0f })) return null; return new float[g.Puffs.Sum(p => p.Count) * 3]; }).ToArray();
            _puffSq = plan.Garments.Select(g => { if (g.PuffMap.Length == 0 || !(g.PuffPush is { SquashReachCm: > 0f })) return null; return new float[g.PuffMap.Length * 3]; }).ToArray();
            // Tier buffers stay null without tiers, with zero tier vertices, or when HandMode is
            // "0".
            _tierDisp = plan.Garments.Select(g => { var t = g.Garment.Tiers; return t == null || t.TierVertexCount <= 0 || HangingBones.HandMode == "0" ? null : new float[t.TierVertexCount * 3]; }).ToArray();
            _tierMoved = plan.Garments.Select(g => { var t = g.Garment.Tiers; return t == null || t.TierVertexCount <= 0 || HangingBones.HandMode == "0" ? null : new bool[t.TierVertexCount]; }).ToArray();
        }
        public (float Cm, string Forearm, float MarginCm)? HandClearance(int g, float x, float y, float z)
        {
            var h = Plan.Garments[g].Hang;
            var st = _hang[g];
            // Returns null when the garment has no Hang or no hanging state.
            return h != null && st != null ? h.HandClearance(st, x, y, z) : null;
        }
        public bool? TierHandMoved(int g, int i)
        {
            var a = _tierMoved[g];
            // Null means no tier tracking or an index out of range, which keeps it distinct from a
            // plain false.
            if (a == null || i < 0 || i >= a.Length) return null;
            return a[i];
        }

        public void ResetHints() // 別デッドライン・別収束の当てを始める前に
        {
            // The ?. skips the null entries left for garments without that feature.
            foreach (var a in _armWs) a?.ResetHints();
            foreach (var a in _armWs2) a?.ResetHints();
            foreach (var t in _tuckWs) t?.ResetHints();
            foreach (var p in _puffWs) p?.ResetHints();
            // The inner arrays always come from Select(...).ToArray(), so they are never null.
            foreach (var pa in _puffArmWs) foreach (var p in pa) p.ResetHints();
            foreach (var h in _hang) h?.Reset();
        }

        public void Evaluate(float[] M, int mo = 0)
        {
            // The decrement sits in finally, so LiveEvalsRunning stays balanced when EvaluateCore
            // throws; LiveEvalsDone counts those calls too.
            Interlocked.Increment(ref LiveEvalsRunning);
            try { EvaluateCore(M, mo); }
            finally { Interlocked.Decrement(ref LiveEvalsRunning); Interlocked.Increment(ref LiveEvalsDone); }
        }
    }
}
