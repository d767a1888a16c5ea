/*
 * Tracks a 0..1 weight from timestamps: while visible it climbs linearly to 1 over Back seconds;
 * while lost it stays at its level for Hold seconds, then eases toward 0 over Fade seconds with a
 * smoothstep curve.
 */
using System;

namespace NorroRia.Motion.Live;

/// <summary>
/// 見失ったあとの重み（0..1）。見えている間は Back 秒かけて 1 へ戻り、見失うと Hold 秒保ったあと
/// Fade 秒かけて滑らかに 0 へ下がる。TS LiveLostWeight。
/// </summary>
public sealed class LiveLostWeight
{
    public double Hold = 0.5;   // 最後に見えていた値を置いておく秒数（見え隠れで外さない）
    public double Fade = 1.0;   // そのあと滑らかに 0 へ下げる秒数
    public double Back = 0.3;   // 見え戻ったとき 0 から 1 へ戻る秒数

    /// <summary>見失い始めた時刻。NaN＝見失い中でない。</summary>
    public double LostSince { get; private set; } = double.NaN;
    public double W { get; private set; }
    private double _last = double.NaN;

    /// <summary>active でないときは W に触れず、見失い時刻だけ消す。lost＝見失い中。</summary>
    public double Update(double now, bool active, bool lost)
    {
        // The first call has dt 0, so no ramp happens on it.
        double dt = double.IsNaN(_last) ? 0 : now - _last;
        _last = now;
        // The clock still advances, so the next dt does not include the inactive time.
        if (!active) { LostSince = double.NaN; return W; }
        if (lost)
        {
            if (double.IsNaN(LostSince)) LostSince = now;
            double since = now - LostSince;
            double c = Math.Clamp((since - Hold) / Fade, 0, 1);
            // E.g. Hold 0.5 and Fade 1: at 1.0 s lost, c is 0.5 and the curve is 0.5; Min keeps
            // the weight from rising while lost.
            W = Math.Min(W, since < Hold ? 1 : 1 - c * c * (3 - 2 * c));
        }
        else
        {
            LostSince = double.NaN;
            // E.g. Back 0.3 and dt 0.1 add 0.333 per frame.
            W = Math.Min(1, W + dt / Back);
        }
        return W;
    }

    /// <summary>
    /// Starts from 0, so the next visible frames ramp up over Back.
    /// </summary>
    public void Reset() { W = 0; LostSince = double.NaN; _last = double.NaN; }
}
