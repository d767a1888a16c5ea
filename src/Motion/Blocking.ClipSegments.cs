/*
 * Defines timed motion pieces that each report a floor position and a heading in degrees. A
 * segment converts absolute time t into clip time by subtracting Start. It then asks its clip for
 * a local offset and heading change, turns that offset by Yaw0 and adds P0, so one clip can be
 * placed anywhere. TurnClip instead samples its per-frame arrays directly.
 */
using System.Numerics;

namespace NorroRia.Motion;

/// <summary>体の動きをしたら、次の自然な姿勢まで steps を刻んで返す(アクションと歩き、すべての語彙)。</summary>
public static partial class Blocking
{
    /// <summary>
    /// 向きを変える動作のクリップ。フレームごとの向き(YawDeg)と進んだ距離(TravelM)を持ち、立ち・歩きの姿から始まり、立ち・歩きの姿で終わる。
    /// </summary>
    public sealed partial record TurnClip(
        string Motion, double AngleDeg, double LengthS, int Steps, double Fps,
        IReadOnlyList<double> YawDeg,
        double LeadS = 0, double TailS = 0,
        string Start = "stand", double StartPhase = 0,
        string End = "stand", double EndPhase = 0,
        IReadOnlyList<double> TravelM = null, double EndSpeedMps = 0,
        string GoSpeedName = "normal")
    {
        /// <summary>歩きの姿から始まる・歩きの姿で終わる割り。</summary>
        public bool FromWalk => Start == "walk";
        /// <summary>
        /// ToWalk is true only for the exact string "walk"; any other End value counts as a
        /// non-walking end.
        /// </summary>
        public bool ToWalk => End == "walk";

        /// <summary>このクリップで進む距離の終わり(距離が無ければ 0)。</summary>
        public double TravelEnd => TravelM is { Count: > 0 } tm ? tm[^1] : 0;

        /// <summary>クリップの中の経過秒 clipT までに進んだ距離(m)。フレームの間は線形に補う。</summary>
        public double TravelAt(double clipT)
        {
            if (TravelM is not { Count: > 0 } tm) return 0;
            // Clamping makes times before 0 read frame 0 and times past LengthS read the pose at
            // LengthS.
            double f = Math.Clamp(clipT, 0, LengthS) * Fps;
            int k = Math.Min((int)f, tm.Count - 1);
            // With Fps 30 and clipT 0.05, f is 1.5 and k is 1, giving tm[1] plus half of (tm[2] -
            // tm[1]); at the last index the final value is returned, so k + 1 is never read past
            // the end.
            return k >= tm.Count - 1 ? tm[^1] : tm[k] + (tm[k + 1] - tm[k]) * (f - k);
        }

        /// <summary>クリップの中の経過秒 clipT での向き(度)。フレームの間は線形に補う。</summary>
        public double YawAt(double clipT)
        {
            if (YawDeg.Count == 0) return 0;
            double f = Math.Clamp(clipT, 0, LengthS) * Fps;
            int k = Math.Min((int)f, YawDeg.Count - 1);
            return k >= YawDeg.Count - 1 ? YawDeg[^1] : YawDeg[k] + (YawDeg[k + 1] - YawDeg[k]) * (f - k);
        }
    }
    /// <summary>
    /// 扉へ手を伸ばす・扉を押して(引いて)通る・扉を閉める区間。扉のクリップの動きを P0・Yaw0 の置き場所へ回して置く。
    /// </summary>
    public sealed record DoorPass(
        double Start, double End, Vector2 P0, float Yaw0, DoorClip Clip, string Door
    ) : Seg(Start, End)
    {
        public override (Vector2, float) At(double t)
        {
            // Clip time starts at the segment's Start, so the clip plays from its own zero
            // wherever it sits on the timeline.
            var (dx, dy, dt) = Clip.At(t - Start);
            double a = Yaw0 * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
            // The offset turns clockwise by Yaw0 degrees: with Yaw0 90, local (1, 0) lands at (0,
            // -1).
            return (P0 + new Vector2((float)(dx * ca + dy * sa), (float)(-dx * sa + dy * ca)), Yaw0 + (float)dt);
        }

        /// <summary>この割りの表示名。</summary>
        public override string Kind => Clip.Kind switch
        {
            "reach" => "取っ手へ手",
            "push" or "flow_push" => "扉を押して通る",
            "close_push" => "扉を押して閉める",
            "close_pull" => "扉を引いて閉める",
            _ => "扉を引いて通る",
        };
    }
    /// <summary>
    /// 倒れたものを起こす区間。起こすクリップの動きを Scale で縮め、P0・Yaw0 の置き場所へ回して置く。
    /// </summary>
    public sealed record Upright(
        double Start, double End, Vector2 P0, float Yaw0, UprightClip Clip, string PropKey, float Scale, Vector3 GripUp = default
    ) : Seg(Start, End)
    {
        public override (Vector2, float) At(double t)
        {
            var (dx, dy, dt) = Clip.At(t - Start);
            // Only the offset shrinks; the heading change dt is left as is, so a smaller prop
            // shortens the path but not the turn.
            dx *= Scale; dy *= Scale; // 物の縮尺に合わせて動きを縮める
            double a = Yaw0 * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
            return (P0 + new Vector2((float)(dx * ca + dy * sa), (float)(-dx * sa + dy * ca)), Yaw0 + (float)dt);
        }
        public override string Kind => "倒れた物を起こす";
    }
    /// <summary>
    /// あるき。
    /// 経路 Path を <see cref="WalkCycle"/> のクリップでつないで歩く区間。
    /// </summary>
    public sealed partial record Walk(
        double Start, double End, Vector2[] Path, double SpeedMps, double ClipSpeed,
        WalkCycle Cycle, float YawBefore, string SpeedName, double Phase0 = 0, bool Flying = false
    ) : Seg(Start, End)
    {
        public const double BlendIn = 0.15;
        /// <summary>
        /// Computed once when the record is built, from the Path given then.
        /// </summary>
        private readonly double _length = PathLength(Path);
        private double[] _corners;
    }
}
