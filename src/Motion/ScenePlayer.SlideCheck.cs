/*
 * Validates a scene's slide cues against the scene folder, the PDF page counts, the set's screens
 * and the scene length. Cues that pass are kept and every dropped cue adds a reason to the problem
 * list. A second pass removes only the video from a cue whose video check fails. The timing
 * helpers read the kept list in start order: SlideIndexAt finds the current cue, TransitionOf
 * picks its transition, and VisualAt turns the elapsed time into the slides shown and their blend
 * weight.
 */
namespace NorroRia.Motion;

/// <summary>場面の解釈・残り尺の管理・出力可否。画面には持たない。</summary>
public sealed partial class ScenePlayer
{
    /// <summary>スライドの並びを弾く：ファイル・頁・画面・時刻を確かめ、通った行（画面が空なら最初の画面を埋める）と
    /// 問題を返す。動画が使えない行は動画だけ外し、頁は出す</summary>
    public static (List<SlideCue> Slides, List<string> Problems) ValidateSlides(
            IReadOnlyList<SlideCue> cues, string sceneDir, double lengthSeconds,
            Func<string, (int? Pages, string? Error)> pdfPages,
            IReadOnlyCollection<string> screens,
            IReadOnlyCollection<string> otherProps,
            string? videoUnsupported = null)
    {
        var outList = new List<SlideCue>();
        var problems = new List<string>();
        // Keyed by full path, so a PDF shared by several cues is read through pdfPages only once.
        // A failed read is cached too, so every cue on that file reports the same error.
        var cache = new Dictionary<string, (int? Pages, string? Error)>(StringComparer.Ordinal);
        // Starts at negative infinity, so the first timed cue can never be out of order.
        double last = double.NegativeInfinity;

        // The count is reported once here, and each cue whose Index is past the limit is also
        // dropped below.
        if (cues.Count > MaxSlides)
            problems.Add($"スライドは {MaxSlides} 枚まで（{cues.Count} 枚ある。{MaxSlides + 1} 枚目からは外す）");
        foreach (var cue in cues)
        {
            string where = $"スライドの {cue.Index} 番目（{cue.Label}）";
            // A cue that arrives with an error skips every check below and is only reported.
            string? err = cue.Error;
            string ext = Path.GetExtension(cue.File).ToLowerInvariant();
            string full = Path.Combine(sceneDir, cue.File);
            if (err == null && cue.Index > MaxSlides)
                err = $"{MaxSlides} 枚を超えた";
            // Splitting on both separators catches ".." in either path style. A rooted file would
            // make Path.Combine discard sceneDir.
            if (err == null && (Path.IsPathRooted(cue.File) || cue.File.Split('/', '\\').Contains("..")))
                err = "file は場面のフォルダの中（.. と絶対パスは使えない）";
            if (err == null && !SlideExtensions.Contains(ext))
                err = "拡張子が違う（読めるのは " + string.Join("・", SlideExtensions) + "）";
            if (err == null && !File.Exists(full))
                err = "ファイル " + cue.File + " が無い";
            if (err == null && !cue.IsPdf && cue.Page.HasValue)
                err = "画像に page は書けない（PDF だけ）";
            if (err == null && cue.IsPdf)
            {
                if (!cache.TryGetValue(full, out var info))
                    cache[full] = info = pdfPages(full);
                if (info.Pages is not int count)
                    err = info.Error ?? "PDF を読めない";
                else
                {
                    // A PDF cue with no page means page 1. In a 4-page PDF, page 0 or page 5 fails
                    // with the range 1〜4.
                    int page = cue.Page ?? 1;
                    if (page < 1 || page > count)
                        err = $"ページ {page} は範囲の外（1〜{count}）";
                }
            }
            if (err == null)
            {
                // A cue without a screen passes only when the set has exactly one screen, which is
                // filled in when the cue is added.
                if (screens.Count == 0)
                    err = "セットに画面の物が無い";
                else if (cue.Screen is { } screen && !screens.Contains(screen))
                    err = otherProps.Contains(screen)
                        ? "物「" + screen + "」は画面でない（品目に screen が無い）"
                        : $"画面の物「{screen}」がセットに無い（{string.Join("・", screens)}）";
                else if (cue.Screen == null && screens.Count > 1)
                    err = $"画面が {screens.Count} つあるので screen で選ぶ（{string.Join("・", screens)}）";
            }
            if (err == null && cue.Start is double start)
            {
                // The 1e-9 tolerance lets equal starts count as in order. After a cue at 3 s, a
                // cue at 2.5 s is dropped.
                if (start < last - 1e-9)
                    err = $"前の項目（{last:0.##} 秒）より前の時刻 {start:0.##} 秒";
                else if (start < 0 || start > lengthSeconds + 1e-9)
                    err = $"時刻 {start:0.##} 秒が場面の長さ {lengthSeconds:0.##} 秒の外";
            }
            // Any start inside 0..length advances last, even on a dropped cue, so later cues are
            // still ordered against it.
            if (cue.Start is double s && s >= 0 && s <= lengthSeconds + 1e-9)
                last = Math.Max(last, s);
            if (err != null)
                problems.Add(where + "を外す：" + err);
            else
                outList.Add(cue.Screen != null ? cue : cue with { Screen = screens.First() });
        }

        // Untimed cues sort as 0, and the stable sort keeps ties in input order. The cue that
        // follows in time is passed to the video check.
        var ordered = outList.OrderBy(c => c.Start ?? 0).ToList();
        for (int i = 0; i < outList.Count; i++)
        {
            var cue = outList[i];
            if (cue.Video is null)
                continue;
            int at = ordered.IndexOf(cue);
            var next = at >= 0 && at + 1 < ordered.Count ? ordered[at + 1] : null;
            string? videoErr = VideoProblem(cue, next, sceneDir, lengthSeconds, videoUnsupported);
            if (videoErr != null)
            {
                problems.Add($"スライドの {cue.Index} 番目の動画（{(cue.Video.File.Length > 0 ? cue.Video.File : "file 無し")}）を外す（頁は出す）：{videoErr}");
                // Only the video is removed; the page stays in the output.
                outList[i] = cue with { Video = null };
            }
        }
        return (outList, problems);
    }

    /// <summary>スライドへの移り — 冒頭（0.05 秒以内）の行は切り替え、それ以外は行の指定・発表の既定・切り替えの順で取る</summary>
    public static SlideTransition TransitionOf(SlideCue c, PresentationSpec? p)
        => c.Start is <= 0.05
            ? SlideTransition.Cut
            : c.Transition ?? p?.Transition ?? SlideTransition.Cut;

    /// <summary>手で送るとき、その移りで止めるか — wait を外した行と冒頭の行では止めない</summary>
    public static bool WaitsAt(SlideCue c, PresentationSpec? p, bool manual)
        => manual && c.Wait != false && c.Start is > 0.05;

    /// <summary>時刻 t での見る物の出し方</summary>
    public static SlideVisual VisualAt(IReadOnlyList<SlideCue> cues, PresentationSpec? p, double t)
    {
        int at = SlideIndexAt(cues, t);
        if (at < 0) return new SlideVisual(-1, -1, 0);
        // A cut, a zero duration, or time already past the duration shows only the current slide
        // with no blend.
        if (TransitionOf(cues[at], p).Type == TransitionCut || TransitionOf(cues[at], p).DurationSeconds <= 0
            || t - cues[at].Start!.Value >= TransitionOf(cues[at], p).DurationSeconds)
            return new SlideVisual(at, -1, 0);
        // For example, with start 10, duration 2 and t = 10.5, a is 0.25.
        double a = Math.Clamp((t - cues[at].Start!.Value) / TransitionOf(cues[at], p).DurationSeconds, 0, 1);
        // A dissolve blends the previous slide into the current one. Any other type fades the
        // previous slide until the midpoint and then the current one: a = 0.25 gives Smooth(0.5)
        // on the previous slide, and a = 0.75 gives Smooth(0.5) on the current slide.
        return TransitionOf(cues[at], p).Type == TransitionDissolve
            ? new SlideVisual(at - 1, at, Smooth(a))
            : a < 0.5 ? new SlideVisual(at - 1, -2, Smooth(a * 2)) : new SlideVisual(at, -2, Smooth((1 - a) * 2));
    }

    /// <summary>時刻 t で出ている紙の添字 — 同じ時刻の行が並んでいるときは後ろの行を取る。
    /// まだ何も出ていない時刻は -1</summary>
    public static int SlideIndexAt(IReadOnlyList<SlideCue> cues, double t)
    {
        int at = -1;
        // A null Start compares false, so untimed cues never count. The loop keeps overwriting, so
        // the last matching index wins, which assumes the cues are in start order.
        for (int i = 0; i < cues.Count; i++) if (cues[i].Start <= t + 1e-9) at = i;  // 最後の印
        return at;
    }

    /// <summary>振付の決まり 1 行</summary>
    public sealed partial record ChoreoRule(
        string On,
        IReadOnlyList<string>? Kinds,
        int Every,
        int Beat,
        string? Who,
        IReadOnlyList<string>? WhoIds,
        string? Move,
        string? Pose,
        IReadOnlyList<string>? PickTags,
        IReadOnlyList<string>? PickFrom,
        int? Beats,
        string? Side,
        string? Pair,
        string? Formation = null,
        double? StepOut = null,
        bool Travel = false,
        int Offset = 0,
        int? Chain = null,
        bool ChainLoop = false);
}
