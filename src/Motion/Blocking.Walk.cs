/*
 * Walk maps time to distance along Path through the gait cycle, then maps that distance to a
 * position and a facing. RawDistance turns elapsed time into cycle phase, and Cycle.Advance turns
 * phase into distance units that are scaled by DistanceM. DistanceAt eases the start, caps the
 * result at Length, and after End blends out the rest of the unfinished cycle over BlendOut. At
 * gets the point and edge from PointAt, turns toward the next edge near corners, and starts from
 * YawBefore. Corner times come from TimeAtDistance and are cached on first use.
 */
namespace NorroRia.Motion
{
    public static partial class Blocking
    {
        /// <summary>歩く区間。折れ線 Path を足取りの周期に合わせて進むキャラクタの位置と
        /// 向きを、時刻から返す。向き＝進行方向の角。折れ線の角では前後の辺の向きを
        /// 補間し、区間の始まりでは直前の向きから滑らかに回り出す。</summary>
        public sealed partial record Walk : Blocking.Seg
        {
            public double Length => _length;
            /// <summary>歩き終わりの歯止め区間の長さ（最大 0.3 秒）。</summary>
            public double BlendOut => System.Math.Min(0.3, 0.3 * Cycle.LengthS / ClipSpeed);
            /// <summary>区間開始から経過した道のり（踏んだ足もと累積）。</summary>
            private double RawDistance(double t)
            {
                if (t <= Start) return 0;
                // Phase counts cycles: with Phase0 0.25, 1 s elapsed, ClipSpeed 1 and LengthS 0.5,
                // ph = 2.25.
                double ph = Phase0 + (t - Start) * ClipSpeed / Cycle.LengthS;
                if (t > End)
                { // 区間の終わり以降は、踏みかけの周期の終わりで止める
                    // n is the phase at End rounded up to a whole cycle, e.g. 2.4 becomes 3. The
                    // 1e-9 keeps an exact 3.0 from rounding up to 4.
                    double n = System.Math.Ceiling(Phase0 + (End - Start) * ClipSpeed / Cycle.LengthS - 1e-9);
                    if (ph >= n) ph = n;
                }
                // Distance is measured from where Phase0 already stood within the cycle.
                return (Cycle.Advance(ph) - Cycle.Advance(Phase0)) * Cycle.DistanceM;
            }
            public double DistanceAt(double t)
            {
                if (t <= Start) return 0;
                double raw = RawDistance(t);
                // The ease scales the capped distance over the first 0.15 s of a non-flying walk.
                if (!Flying && t < Start + 0.15) // 歩き出しの加速
                    return Smooth((t - Start) / 0.15) * System.Math.Min(raw, Length);
                // Inside the segment, distance never passes the path's end.
                if (t <= End) return System.Math.Min(Length, raw);
                // After End, raw can exceed Length while the cycle finishes, and the overshoot is
                // scaled by 1 − Smooth. With LengthS 1 and ClipSpeed 2, BlendOut is 0.15 s.
                if (t < End + BlendOut) // 歯止め：経過した道のりから終点へ移る
                    return Length + (1 - Smooth((t - End) / BlendOut)) * (raw - Length);
                return Length;
            }
            public override System.ValueTuple<System.Numerics.Vector2, float> At(double t)
            {
                // 向きは、いま歩いている折れ線の辺。角の前後 HW 秒のあいだは次の辺の向きへ変えていく。
                double dist = DistanceAt(t);
                var (pos, seg) = PointAt(Path, dist);
                // The facing defaults to the direction of the edge that contains the current
                // point.
                float facing = YawOf(Path[seg + 1] - Path[seg]);
                const double HW = 0.2;
                // Corner times depend only on immutable inputs, so they are computed once per
                // instance.
                if (_corners is null) _corners = CornerTimes();
                // Corner c is vertex c + 1, between edge c and edge c + 1, so a path of n points
                // has n − 2 corners.
                for (int c = 0; c + 2 < Path.Length; c++)
                {
                    double tc = _corners[c];
                    double from = Flying && c == 0 ? System.Math.Max(Start, tc - HW) : tc - HW;
                    double to = tc + HW;
                    // The first window that contains t wins (break), so when corners are close,
                    // overlapping windows go to the earlier corner.
                    if (t > from && t < to)
                    {
                        float yawIn = YawOf(Path[c + 1] - Path[c]);
                        float yawOut = YawOf(Path[c + 2] - Path[c + 1]);
                        // The turn spans the whole window, 0.4 s unless clipped at Start.
                        facing = LerpYaw(yawIn, yawOut, Smooth((t - from) / (to - from)));
                        break;
                    }
                }
                // 区間の始まりでは、直前の向きから滑らかに回る。
                if (t - Start < 0.3)
                    facing = LerpYaw(YawBefore, facing, Smooth((t - Start) / 0.3));
                // The start-of-segment turn from YawBefore is applied after the corner blend, so
                // it takes priority during the first 0.3 s.
                return (pos, facing);
            }
            /// <summary>折れ線の各角に達する時刻。</summary>
            private double[] CornerTimes()
            {
                // Max guards paths of fewer than two points, giving no corners.
                var times = new double[System.Math.Max(0, Path.Length - 2)];
                double s = 0;
                for (int c = 0; c < times.Length; c++)
                {
                    // s sums edge lengths, so times[c] is when the walker reaches vertex c + 1.
                    s += System.Numerics.Vector2.Distance(Path[c], Path[c + 1]);
                    times[c] = TimeAtDistance(s);
                }
                return times;
            }
            /// <summary>線上距離 s に達する時刻（足取りの周期の写像の逆で求める）。</summary>
            public double TimeAtDistance(double s)
            {
                // cum adds the distance s, in cycle units, to the offset Phase0 already covered.
                // CyclesFor maps that back to phase, and the phase difference becomes seconds,
                // reversing RawDistance for times up to End.
                double cum = Cycle.Advance(Phase0) + s / Cycle.DistanceM;
                return Start + (Cycle.CyclesFor(cum) - Phase0) * Cycle.LengthS / ClipSpeed;
            }
            public override string Kind => "歩く";
        }
    }
}
