/*
 * For each fall with a rise end, samples the prop's pose before the fall, just after it, and after
 * rising, then logs the standing pose's drift from the pre-fall pose with an OK or NG verdict.
 */
using System.Numerics;
using static NorroRia.Motion.Blocking;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>各モーションが倒れている状態から起き切った状態かどうかを判定し、その様子をログに出す</summary>
    private async Task VerifyFallAndStandExpectations(Timeline tl)
    {
        var set = _scene.StageSet;
        // Nothing is logged without a stage set and player.
        if (set is null || _player is null)
            return;
        var cultureInvariant = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var fall in tl.Falls.Where(f => f.RiseEnd is not null))
        {
            // Taken 1 s before Start, clamped so it never goes below zero.
            var after = await SampleOn(set, Math.Max(0, fall.Start - 1.0), fall.PropKey);
            var rested = await SampleOn(set, fall.End + 0.5, fall.PropKey);
            // Clamped so the sample never passes the player's length.
            var stood = await SampleOn(set, Math.Min(_player.LengthSeconds, fall.RiseEnd.Value + 1.0), fall.PropKey);
            // Only the pre-fall and standing samples are required.
            if (after is null || stood is null)
            {
                Log($"[Upright] {fall.PropKey} のノードを読めない");
                continue;
            }
            var posGap = Vector3.Distance(stood.Value.Position, after.Value.Position) * Cm;
            // 2·acos(|dot|) is the angle between rotations; Abs treats q and −q alike, and Min(1)
            // stops rounding from making Acos return NaN.
            var angGap = 2 * Math.Acos(Math.Min(1,
                Math.Abs(Quaternion.Dot(
                    Quaternion.Normalize(stood.Value.Orientation), Quaternion.Normalize(after.Value.Orientation))))) * 180 / Math.PI;
            // A missing resting sample logs NaN and never affects the verdict.
            var lyingGap = rested is null ? double.NaN : 2 * Math.Acos(Math.Min(1,
                Math.Abs(Quaternion.Dot(
                    Quaternion.Normalize(rested.Value.Orientation), Quaternion.Normalize(after.Value.Orientation))))) * 180 / Math.PI;
            // OK needs both gaps at most 0.5.
            Log(string.Create(cultureInvariant,
                $"[Upright] {fall.PropKey} が戻った（エンジンから読み戻し）：倒れる前と起き切った後の差 位置 {posGap:0.000}cm・向き {angGap:0.000}°（倒れていた時は {lyingGap:0.0}°）（{(posGap <= 0.5 && angGap <= 0.5 ? "OK" : "NG")}）"));
        }
    }

    /// <summary>
    /// Stops playback, sets the clock to t, waits 250 ms for the scene to show that moment and
    /// reads the prop's pose back from the engine; null when the prop is not placed.
    /// </summary>
    private async Task<(Vector3 Position, Quaternion Orientation)?> SampleOn(StageSetBuilder set, double t, string propKey)
    {
        _running = false; _clock = t;
        await Task.Delay(250);
        return set.PropPoseShown(propKey) is { } p ? (p.PositionM, p.Rotation) : null;
    }
}
