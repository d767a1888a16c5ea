/*
 * Records each frame's wall time, frame gap, scene clock and a text signature of draw state in a
 * rolling list. While a swap is watched, it waits until two seconds have passed after the first
 * frame showing the new face, then logs the frames over 50 ms around that frame and clears the
 * list. RecordActorFrame runs once per frame. It drops entries older than 15 seconds (compared
 * with wall seconds) only while no swap is watched, tracks peak memory during preparation, and
 * calls CountPrepStall once. Both logging paths read GC counts back out of the signatures through
 * GcNote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>毎コマの時刻・間・場面の時計と描画の様子を記録し、顔の差し替えの前後と用意の間の止まりを書き出す。</summary>
    private void RecordActorFrame(double dt)
    {
        var probe = _scene.ProbeDrawn();
        var sig = string.Create(CultureInfo.InvariantCulture,
            $"顔 {Path.GetFileName(_scene.LoadedSeedPath ?? "-")}|カツラ {_scene.WigModel}|殻 {probe.Shells}/{probe.ShellsDrawn}|カード {probe.Cards}/{probe.CardsDrawn}|布 {probe.Cloth}/{probe.ClothDrawn}|体 {(probe.BodyDrawn ? 1 : 0)}|隠す {(probe.Hidden ? 1 : 0)}|{_dip?.ToString() ?? "暗転 0.00"}|GC {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}");
        var wall = _presActorWall.Elapsed.TotalSeconds;

        // 間が頭打ちされたコマは、実際の壁時計の間に直す。
        if (dt >= 0.2499 && _presActorFrames.Count > 0 && wall - _presActorFrames[^1].Item1 > dt)
            dt = wall - _presActorFrames[^1].Item1;

        // Later code reads the tuple by position: Item1 wall seconds, Item2 gap seconds, Item3
        // scene clock, Item4 signature.
        _presActorFrames.Add((wall, dt, _clock, sig));
        // A negative _presActorFramesAfter means no swap is watched; while one is, nothing is
        // trimmed, so the frames before the swap survive.
        while (_presActorFrames.Count > 0 && _presActorFramesAfter < 0 && wall - _presActorFrames[0].Item1 > 15)
            _presActorFrames.RemoveAt(0);

        var job = _presActorFirst;
        // Negative preparation times mean unset. The peak runs until the commit window closes,
        // 2 s after the swap, as the step check reads it.
        if (job.PrepWallStart >= 0d && !CommitWindowClosed(job))
            job.MemMaxDuring = Math.Max(job.MemMaxDuring, ProcessMemory.Read().Item1);

        // Runs once, because CountPrepStall sets PrepStall; the 0.25 s wait lets frames just after
        // preparation be counted.
        if (job.PrepWallEnd >= 0d && !job.PrepStall.HasValue && wall >= job.PrepWallEnd + 0.25)
            CountPrepStall(job);

        if (_presActorFramesAfter < 0) return;
        _presActorFramesAfter++;

        // Finds the first frame whose signature names the new seed file.
        var at = _presActorFrames.FindIndex(f =>
            f.Item4.StartsWith("顔 " + Path.GetFileName(job.Prep?.SeedPath ?? "?"), StringComparison.Ordinal));
        // Waits until the window after the swap is full; with the swap frame at 10.0 s, the report
        // is written on the first frame at 12.0 s or later.
        if (at < 0 || wall - _presActorFrames[at].Item1 < 2d) return;

        var tc = _presActorFrames[at].Item1;
        // near spans the swap time ±2 s, and before spans 6 to 2 s earlier, so the two never
        // overlap.
        var near = _presActorFrames.Where(f => f.Item1 >= tc - 2d && f.Item1 <= tc + 2d).ToList();
        var before = _presActorFrames.Where(f => f.Item1 >= tc - 6d && f.Item1 < tc - 2d).ToList();

        // 差し替えのコマとその次のコマは数えない。
        var own = new HashSet<double> { _presActorFrames[at].Item1 };
        // Frames are identified by their wall time.
        if (at + 1 < _presActorFrames.Count) own.Add(_presActorFrames[at + 1].Item1);

        var slowAll = near.Count(f => f.Item2 > 0.05);
        var slow = near.Count(f => f.Item2 > 0.05 && !own.Contains(f.Item1) && !PreparingNow(job, f.Item1));
        var slowBefore = before.Count(f => f.Item2 > 0.05);
        // This is -1 when the preparation stall has not been counted; the last field of
        // PresActorLastSwap then falls back to slowBeforeNoPrep.
        var slowPrepBase = job.PrepStall.HasValue ? job.PrepStall.Value.Item5 : -1;
        var slowBeforeNoPrep = before.Count(f => f.Item2 > 0.05 && !PreparingNow(job, f.Item1));
        var nearOthers = near.Where(f => !own.Contains(f.Item1) && !PreparingNow(job, f.Item1)).ToList();
        var maxNear = nearOthers.Count > 0 ? nearOthers.Max(f => f.Item2) * 1000d : 0d;
        var maxBefore = before.Count > 0 ? before.Max(f => f.Item2) * 1000d : 0d;
        var beforeSig = at > 0 ? _presActorFrames[at - 1].Item4 : "";

        // Looks at 11 frames, from five before the swap frame to five after.
        var bare = _presActorFrames.Skip(Math.Max(0, at - 5)).Take(11).Count(f =>
            (f.Item4.Contains("|体 0|", StringComparison.Ordinal) && !f.Item4.Contains("|隠す 1|", StringComparison.Ordinal))
            || (AudienceCols(f.Item4) == 0 && AudienceIndex(f.Item4) > 0));
        // Counts frames among the swap frame and the next four whose VoicedLine value matches neither the
        // frame before the swap nor the frame five after (clamped to the last frame).
        var mixed = _presActorFrames.Skip(at).Take(5).Count(f =>
            VoicedLine(f.Item4) != VoicedLine(beforeSig)
            && VoicedLine(f.Item4) != VoicedLine(_presActorFrames[Math.Min(_presActorFrames.Count - 1, at + 5)].Item4));

        var lines = _presActorFrames.Skip(Math.Max(0, at - 5)).Take(11).Select(f =>
            string.Create(CultureInfo.InvariantCulture,
                $"  {(f.Item1 - tc) * 1000d,7:0}ms 間 {f.Item2 * 1000d,5:0.0}ms 場面 {f.Item3:0.000} {f.Item4}"));

        ActorLog(string.Create(CultureInfo.InvariantCulture,
            $"差し替えの前後のコマ（{job.Moment}）：前後 2 秒 {near.Count} コマ・50ms 超え {slow}（差し替えのコマと次のコマ・用意の間を含めると {slowAll}）・一番長い {maxNear:0.0}ms／比べ（用意を始める前の 4 秒）50ms 超え {slowPrepBase}／参考：替える前の 2〜6 秒 {before.Count} コマ・50ms 超え {slowBefore}（用意の間を除くと {slowBeforeNoPrep}）・一番長い {maxBefore:0.0}ms／混ざったコマ {mixed}・裸や欠け {bare}"));
        foreach (var line in lines)
            ActorLog(line);

        // Both windows are merged in time order, and frames from the earlier window are tagged.
        foreach (var y in near.Concat(before).Where(f => f.Item2 > 0.05).OrderBy(f => f.Item1))
        {
            ActorLog(string.Create(CultureInfo.InvariantCulture,
                $"  前後の 50ms 超え：替えたコマから {(y.Item1 - tc) * 1000d:0}ms 間 {y.Item2 * 1000d:0.0}ms 場面 {y.Item3:0.000}{(y.Item1 < tc - 2d ? "（比べ）" : "")}{(PreparingNow(job, y.Item1) ? "（用意の間）" : "")}{GcNote(_presActorFrames.IndexOf(y))}"));
        }

        PresActorLastSwap = (job.Moment ?? "?", job.CommitFrameMs, job.CommitClock, slow, maxNear, slowBefore, maxBefore,
            mixed, bare, slowPrepBase >= 0 ? slowPrepBase : slowBeforeNoPrep);
        // Stops watching and drops the history, so the next swap starts with an empty list.
        _presActorFramesAfter = -1;
        _presActorFrames.Clear();
    }

    /// <summary>前のコマから回った GC の一番上の世代を返す（回っていなければ空）。</summary>
    private string GcNote(int i)
    {
        // Takes the text after the last "|GC " and splits it on slashes; parts that do not parse
        // count as 0.
        int[] Gc(string sig) =>
            sig.Substring(sig.LastIndexOf("|GC ", StringComparison.Ordinal) + 4)
                .Split('/', StringSplitOptions.None)
                .Select(x => int.TryParse(x, out var c) ? c : 0)
                .ToArray();

        // The first frame has no predecessor, and an index of -1 from IndexOf lands here too.
        if (i <= 0 || i >= _presActorFrames.Count) return "";
        var prev = Gc(_presActorFrames[i - 1].Item4);
        var cur = Gc(_presActorFrames[i].Item4);
        if (prev.Length < 3 || cur.Length < 3) return "";
        // The highest generation that advanced wins: previous 10/3/1 and current 11/4/1 give
        // generation 1.
        if (cur[2] > prev[2]) return "（GC 世代 2）";
        if (cur[1] > prev[1]) return "（GC 世代 1）";
        if (cur[0] > prev[0]) return "（GC 世代 0）";
        return "";
    }

    /// <summary>用意の間とその前の 4 秒のコマを比べて、止まりを数えて書き出す。</summary>
    private void CountPrepStall(PresActorJob job)
    {
        var inv = CultureInfo.InvariantCulture;
        var s = job.PrepWallStart;
        var e = job.PrepWallEnd + 0.25;
        // The frame at exactly s falls in before, not during.
        var during = _presActorFrames.Where(f => f.Item1 > s && f.Item1 <= e).ToList();
        var before = _presActorFrames.Where(f => f.Item1 >= s - 4d && f.Item1 <= s).ToList();
        var slow = during.Count(f => f.Item2 > 0.05);
        var slowBefore = before.Count(f => f.Item2 > 0.05);
        var max = during.Count > 0 ? during.Max(f => f.Item2) * 1000d : 0d;
        var maxBefore = before.Count > 0 ? before.Max(f => f.Item2) * 1000d : 0d;
        job.PrepStall = (during.Count, slow, max, before.Count, slowBefore, maxBefore);
        // Flags a history that reaches back less than 3.5 s, so the 4-second comparison is thin.
        var shortHistory = before.Count == 0 || before[0].Item1 > s - 3.5;

        // Times show -1 when Prep or its value is null.
        ActorLog(string.Create(inv,
            $"用意の間の止まり：用意 {(job.PrepWallEnd - job.PrepWallStart) * 1000d:0} ms（主スレッドのシード→mdl {job.Prep?.MdlMs ?? -1L} ms・マテリアル {job.Prep?.MaterialMs ?? -1L} ms・カツラの変換 {job.Prep?.WigConvMs ?? -1L} ms）の間 {during.Count} コマ・50ms 超え {slow}・一番長い {max:0.0}ms／その前の 4 秒 {before.Count} コマ・50ms 超え {slowBefore}・一番長い {maxBefore:0.0}ms{(shortHistory ? "（前の記録が 4 秒に足りない）" : "")}"));

        foreach (var n in during.Where(f => f.Item2 > 0.05))
        {
            ActorLog(string.Create(inv,
                $"  用意の間の 50ms 超え：用意を始めて {(n.Item1 - s) * 1000d:0}ms のコマ 間 {n.Item2 * 1000d:0.0}ms 場面 {n.Item3:0.000}{GcNote(_presActorFrames.IndexOf(n))}"));
        }
    }
}
