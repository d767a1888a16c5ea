/*
 * The door and upright checks of the blocking check. DoorCheckAsync reads each door pass on the
 * timeline: a closing pass must leave its door shut, an opening pass must have the door open by
 * the time the hand lets go; each pass end gets a door still in a folder named after the scene.
 * UprightReturnCheckAsync checks that every lifted prop is back upright (angle 0) when its upright
 * segment ends. FollowsTurn tells whether a segment starts where a turn ends.
 */
using System.Globalization;
using static NorroRia.Motion.Blocking;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>回るのすぐ後に続く区間か（回るの終わりに始まる別の区間）</summary>
    private static bool FollowsTurn(Turn turn, Seg seg)
        => !ReferenceEquals(turn, seg) && Math.Abs(seg.Start - turn.End) < 1e-6;

    /// <summary>扉の確認：閉める区間の後は閉まり、通る区間は手を離すまでに開いている。区間の終わりを撮る</summary>
    private async Task DoorCheckAsync(Timeline tl, string sceneId)
    {
        var c = CultureInfo.InvariantCulture;
        var passes = tl.Segs.OfType<DoorPass>().Where(d => d.Clip.Kind != "reach").ToList();
        if (passes.Count == 0) return;
        var dir = FreshShotDirectory("atoi_door_" + sceneId);
        var ng = 0;
        foreach (var dp in passes)
        {
            // A door reads as shut below one degree.
            double at = dp.Clip.Closes ? dp.End : dp.Start + (dp.Clip.ReleaseS ?? dp.Clip.LengthS);
            double ang = tl.DoorAngle(dp.Door, at);
            bool ok = dp.Clip.Closes ? Math.Abs(ang) < 1 : Math.Abs(ang) >= 1;
            if (!ok) ng++;
            Log(string.Create(c, $"[Door] {(ok ? "OK" : "NG")} {dp.Door}・{dp.Kind}（{dp.Clip.Motion}）：{at:0.00} 秒の扉 {ang:0.0}°"));
            _running = false;
            _clock = dp.End;
            _cameraFollowsScene = false;
            _uiView = null;
            await Task.Delay(200);
            await BlockingShotAsync(dir, string.Create(c, $"{dp.Door}_{dp.Clip.Motion}_{dp.End:00.00}"), "door");
        }
        Log($"[Door] 扉の区間 {passes.Count}・NG {ng}：{dir}");
    }

    /// <summary>起こした物が、起こす区間の終わりに直立へ戻っているか</summary>
    private Task UprightReturnCheckAsync(Timeline tl)
    {
        var c = CultureInfo.InvariantCulture;
        foreach (var us in tl.Segs.OfType<Upright>())
        {
            var fa = tl.Falls.FirstOrDefault(f => f.PropKey == us.PropKey);
            if (fa == null) { Log($"[Upright] NG {us.PropKey}：倒れが無い"); continue; }
            var ang = fa.AngleAt(us.End);
            bool ok = Math.Abs(ang) < 1e-6 && fa.RiseEnd is { } re && re <= us.End + 1e-6;
            Log(string.Create(c, $"[Upright] {(ok ? "OK" : "NG")} {us.PropKey}：{us.End:0.00} 秒の傾き {ang:0.0}°・起き終わり {fa.RiseEnd?.ToString("0.00", c) ?? "なし"} 秒"));
        }
        return Task.CompletedTask;
    }
}
