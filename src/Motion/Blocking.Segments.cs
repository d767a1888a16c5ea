/*
 * Stages a figure as timed segments, each giving foot position and facing for a time t. Hold
 * returns both unchanged, while Turn either passes normalized progress through Smooth into LerpYaw
 * or, with a clip, adds the clip's scaled yaw to From and moves along the To facing.
 */
using System.Numerics;

namespace NorroRia.Motion;

/// <summary>
/// 移動モーション段。
/// 止まるあいだは<see cref="Hold"/>、旋回は<see cref="Turn"/>（クリップがあればその回る角と移動が鳴る）。
/// 足位置・身体の向きは段が握り、旋回クリップへ重ねた移動はYawを足さない（向きの担い手を1つに保つ）。
/// </summary>
public static partial class Blocking
{
    public sealed partial record DoorClip;

    public abstract record Seg(double Start, double End)
    {
        /// <summary>この区間内の足位置と体の向き</summary>
        public abstract (Vector2 P, float Yaw) At(double t);
        public abstract string Kind { get; }
    }
    /// <summary>立ち止まっているあいだ。<paramref name="Seated"/>のとき座っている。位置・向きは区間中変わらない。</summary>
    public sealed record Hold(double Start, double End, Vector2 P, float Yaw, bool Seated) : Seg(Start, End)
    {
        public override (Vector2 P, float Yaw) At(double t) => (P, Yaw);
        /// <summary>「立っている」／「座っている」</summary>
        public override string Kind => Seated ? "座っている" : "立っている";
    }
    /// <summary>旋回（クリップがあればその回る角と移動で回る。クリップのない段は足位置を保ち向きだけ補間する）</summary>
    public sealed record Turn(double Start, double End,
        Vector2 P, float From, float To, TurnClip? Clip = null, double ClipSpeed = 1, double Scale = 1,
        double? ClipT0 = null) : Seg(Start, End)
    {
        /// <summary>
        /// The progress divisor is at least 1e-6, so a zero-length span never divides by zero;
        /// Start 2, End 4, t 3 gives progress 0.5. For clip time, ClipT0 1, t 3 and ClipSpeed 0.5
        /// give clip second 1.
        /// </summary>
        public override (Vector2 P, float Yaw) At(double t)
        {
            // クリップがなければ向きだけをなめらかに補間する
            if (Clip is null) return (P, LerpYaw(From, To, Smooth((t - Start) / Math.Max(1e-6, End - Start))));
            // クリップ内の秒へ換算する（起点はClipT0、無ければ区間の始まり）
            double td = (t - (ClipT0 ?? Start)) * ClipSpeed;
            // 移動量があれば終わりの向きへ進め、向きはクリップの回る角に倍率を掛けて足す
            return (Clip.TravelM is { Count: > 0 } ? P + Facing(To) * (float)Clip.TravelAt(td) : P, From + (float)(Clip.YawAt(td) * Scale));
        }
        /// <summary>
        /// The label is the same whether the turn is eased or clip-driven.
        /// </summary>
        public override string Kind => "回る";
    }

    public sealed partial record TurnClip;
}
