/*
 * A sit-down or stand-up segment moves a character along a straight line from From to To between
 * Start and End, holding one fixed Yaw. SitDown only chooses the Kind label. An explicit
 * constructor, init accessors and Deconstruct all share the same private fields. When Lock is set,
 * At asks it for the position instead of interpolating.
 */
namespace NorroRia.Motion
{
    public static partial class Blocking
    {
        /// <summary>座る途中・立つ途中の区間。From から To へ滑らかに移る。</summary>
        public sealed record Transition : Blocking.Seg
        {
            private readonly System.Numerics.Vector2 from, to;
            private readonly float yaw;
            private readonly bool sitDown;
            private readonly string seatKey;
            /// <summary>
            /// Start and End go to the base segment and the rest to the backing fields, in the same
            /// order Deconstruct returns them.
            /// </summary>
            public Transition(double Start, double End, System.Numerics.Vector2 From,
                System.Numerics.Vector2 To, float Yaw, bool SitDown, string SeatKey)
                : base(Start, End) { from = From; to = To; yaw = Yaw; sitDown = SitDown; seatKey = SeatKey; }
            public System.Numerics.Vector2 From { get => from; init => from = value; }
            public System.Numerics.Vector2 To { get => to; init => to = value; }
            public float Yaw { get => yaw; init => yaw = value; }
            public bool SitDown { get => sitDown; init => sitDown = value; }
            public string SeatKey { get => seatKey; init => seatKey = value; }
            /// <summary>位置を時刻から与える関数（任意）。置かれていれば補間の代わりに使う。</summary>
            public System.Func<double, System.Numerics.Vector2>? Lock { get; set; }
            public override System.ValueTuple<System.Numerics.Vector2, float> At(double t)
            {
                // Lock only ever sees times clamped to [Start, End], so queries outside the
                // segment get its end positions. Yaw is fixed either way.
                if (Lock is not null) return (Lock(System.Math.Clamp(t, Start, End)), Yaw);
                // The 1e-6 floor avoids dividing by zero when Start equals End. With Start 2, End
                // 3 and t 2.5, Smooth receives 0.5.
                double u = Smooth((t - Start) / System.Math.Max(1e-6, End - Start));
                // The eased fraction scales the straight step from `from` to `to`.
                return (from + (to - from) * (float)u, Yaw);
            }
            public override string Kind => sitDown ? "座る途中" : "立つ途中";
            /// <summary>
            /// Deconstruct keeps the constructor's parameter order, so positional deconstruction
            /// works as it would for a positional record.
            /// </summary>
            public void Deconstruct(out double Start, out double End, out System.Numerics.Vector2 From,
                out System.Numerics.Vector2 To, out float Yaw, out bool SitDown, out string SeatKey)
            { Start = this.Start; End = this.End; From = from; To = to; Yaw = yaw; SitDown = sitDown; SeatKey = seatKey; }
        }
    }
}
