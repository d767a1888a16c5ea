/*
 * Models a prop tipping over about a pivot at its foot. AngleAt turns a time into a tilt in
 * degrees, RotationAt turns that tilt into a quaternion about Axis, and Move and MoveFallen rotate
 * points about Pivot with it. The fall speeds up over FallSeconds, dips back in a 0.25 s rebound,
 * and then holds. When RiseStart and RiseFrac are both set, recorded fractions of AngleDeg replay
 * from RiseStart and take over from the fall curve.
 */
namespace NorroRia.Motion
{
    public static partial class Blocking
    {
        /// <summary>小道具が倒れる動き（足もとの支点まわりに回す）。起き上がりのキーが
        /// 与えられていれば、それを再生して直立へ戻す。</summary>
        public sealed record Fall(string PropKey, double Start, System.Numerics.Vector2 Dir,
            System.Numerics.Vector3 Pivot, System.Numerics.Vector3 Axis, double AngleDeg, string DirName,
            string Reason)
        {
            /// <summary>
            /// End covers only the fall and its rebound; any rise replay ends at RiseEnd instead.
            /// </summary>
            public double End => Start + FallSeconds + 0.25;
            public double? RiseStart { get; init; }
            public System.Collections.Generic.IReadOnlyList<double>? RiseFrac { get; init; }
            public double RiseFps { get; init; } = 30;
            public double? RiseEnd
            {
                get
                {
                    if (RiseStart is not { } rs) return null;
                    if (RiseFrac is not { Count: > 0 } fs) return null;
                    // N keys span N − 1 frame intervals, so 31 keys at 30 fps end one second after
                    // RiseStart.
                    return rs + (fs.Count - 1) / RiseFps;
                }
            }
            /// <summary>時刻 t での傾き（度）。倒れが始まる前は 0、始まってから FallSeconds の
            /// あいだ加速しながら倒す（ease = x²、始めはゆっくり）。倒れきったあと 0.25 秒の
            /// 反動を経て、角度で一定。
            /// 起き上がり中は起き上がりのキーを再生し、終われば 0（直立）。</summary>
            public double AngleAt(double t)
            {
                // The rise is checked first, so from RiseStart on the replay wins even if the fall
                // curve has not finished.
                if (RiseStart is { } rs && RiseFrac is { Count: > 0 } fs && t >= rs)
                {
                    // cf is a fractional key index: with RiseFps 30 and t = rs + 0.05, cf = 1.5,
                    // halfway between keys 1 and 2.
                    double cf = (t - rs) * RiseFps;
                    // This also keeps f + 1 in range, and a single key returns upright at once.
                    if (cf >= fs.Count - 1) return 0; // 起き上がり終了（＝直立）
                    int f = (int)cf;
                    double w = cf - f;
                    return AngleDeg * (fs[f] + (fs[f + 1] - fs[f]) * w);
                }
                if (t <= Start) return 0;
                double u = (t - Start) / FallSeconds;
                // The tilt is quadratic in time, so halfway through the fall (u = 0.5) the prop is
                // at a quarter of AngleDeg.
                if (u < 1) return AngleDeg * u * u;                           // ease-in
                double r = (t - Start - FallSeconds) / 0.25;
                // The sine is zero at both ends, so the curve stays continuous; at r = 0.5 it
                // subtracts the full 4 degrees.
                if (r < 1) return AngleDeg - 4 * System.Math.Sin(System.Math.PI * r); // 反動
                return AngleDeg;
            }

            /// <summary>時刻 t での回転（支点＝足もと）。</summary>
            public System.Numerics.Quaternion RotationAt(double t)
                => System.Numerics.Quaternion.CreateFromAxisAngle(Axis, (float)(AngleAt(t) * System.Math.PI / 180.0));
            /// <summary>時刻 t での位置（支点まわりに回す）。</summary>
            public System.Numerics.Vector3 Move(System.Numerics.Vector3 p, double t)
                => Pivot + System.Numerics.Vector3.Transform(p - Pivot, RotationAt(t));
            /// <summary>倒れきった姿勢での位置（支点まわりに角度いっぱいまで回す）。</summary>
            public System.Numerics.Vector3 MoveFallen(System.Numerics.Vector3 p)
                => Pivot + System.Numerics.Vector3.Transform(p - Pivot,
                    System.Numerics.Quaternion.CreateFromAxisAngle(Axis, (float)(AngleDeg * System.Math.PI / 180.0)));
        }
    }
}
