/*
 * Turns a finished live run into summary, per-frame delay, weight and event files, and drives the
 * on-screen setup prompts. LiveRecvSummary counts only what happens after calibration plus a
 * warm-up period, puts phone timestamps onto this machine's clock using the sync offset, and
 * writes each summary line to the log and to summary.txt. LivePrepShow maps a guide key to text
 * through LivePrepText, builds the spans with LivePrepSpans, and shrinks the font until the text
 * fits the band. It beeps when the countdown number changes. Its sizes depend on LivePrepCompact.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using NorroRia.Motion.Live;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // Live を終えたときのまとめ（summary.txt・latency.tsv・weight.tsv・events.tsv）を書き出す
    private void LiveRecvSummary(LiveNetRun run, double tEnd)
    {
        var inv = CultureInfo.InvariantCulture;
        var outL = new List<string>();
        var recv = run.Recv;
        var warmEnv = Environment.GetEnvironmentVariable("EVSALIA_LIVE_WARM");
        // Warm-up defaults to 10 seconds when the variable is unset or empty, and is parsed with
        // invariant culture so a dot is always the decimal separator.
        double warm = double.Parse(string.IsNullOrEmpty(warmEnv) ? "10" : warmEnv, inv);
        // Ticks, delays and solves before this point are left out of every rate and statistic.
        double steady = run.CalibratedAt + warm;

        void Add(string line)
        {
            outL.Add(line);
            Log("[LiveL3] " + line);
        }

        string Stat(IEnumerable<double> values)
        {
            // Non-finite values are dropped, and an empty input gives "-". A percentile is the
            // element at the rounded index: with 5 values, p95 is index round(0.95*4)=4, which is
            // the max, and p50 is index 2.
            var sorted = values.Where(double.IsFinite).OrderBy(x => x).ToList();
            if (sorted.Count == 0) return "-";
            double Pick(double q) => sorted[(int)Math.Round(q * (sorted.Count - 1))];
            return string.Create(inv, $"p50 {Pick(0.5):0.0} / p95 {Pick(0.95):0.0} / max {sorted[^1]:0.0}");
        }

        // 相手の時計の時刻をこちらの時計へ直す（offset は時計合わせの差）
        static double ToLocal(double t, (double, double) clock) => t + clock.Item1;

        Add(string.Create(inv, $"全体 {tEnd - run.Start:0.0} 秒・校正が終わった {run.CalibratedAt - run.Start:0.00} 秒・数は {warm:0} 秒後から（{tEnd - steady:0.0} 秒）・{recv.Device}"));

        var ticks = run.Ticks.Where(t => t >= steady).ToList();
        // Consecutive tick times are paired into frame intervals in ms, so ticks at 1.000, 1.016
        // and 1.033 give about 16 and 17.
        var steps = ticks.Zip(ticks.Skip(1), (a, b) => (b - a) * 1000d).ToList();
        var lat = run.Lat.Where(x => x.Item3 >= steady).ToList();
        // The floor keeps the per-second rates finite when the run ends at or before the steady
        // point.
        double span = Math.Max(1e-06, tEnd - steady);
        Add(string.Create(inv, $"A 描画 {ticks.Count / span:0.0} fps（刻み {Stat(steps)} ms）・描いた当て {lat.Count / span:0.0} 枚/秒"));
        Add($"A 受けた {recv.Received}・当てた {run.Loop.Solved}・当ての箱で捨てた {run.Loop.Dropped}・欠け（番号の飛び）{recv.SeqGaps} 回 {recv.SeqMissing} コマ・つないだ {recv.Accepted} 回・拒んだ {recv.Rejected} 回・{recv.Bytes / 1024d:0} KB");

        var best = recv.Clock.Best();
        var rtts = recv.Clock.Rtts().Select(x => x * 1000d).ToList();
        // Item2 in seconds times 500 gives half of it in milliseconds. With no best sample this is
        // NaN.
        double bestErr = best.HasValue ? best.Value.Item2 * 500d : double.NaN;
        Add(string.Create(inv, $"時計合わせ {recv.Clock.Count} 回・行き来 {Stat(rtts)} ms・使う差の誤差（一番短い行き来の半分）{bestErr:0.0} ms・差の揺れ {recv.Clock.OffsetSpread() * 1000d:0.0} ms"));

        var rows = new List<string> { "seq\tt\tlost\t撮った→描いた\tカメラ\t箱\t検出\t送るまで\tWi-Fi\t受けの待ち\t当て\t拾うまで\t描画\t時計の誤差" };
        var parts = new List<double[]>();
        // Each entry is the solve result and the local times it was picked up and drawn.
        foreach (var (r, picked, drawn) in lat)
        {
            // Frames with no phone timing, or with no clock offset for their receive time, get no
            // row at all.
            if (r.Net is not { } net) continue;
            if (recv.Clock.At(r.Recv) is not { } clock) continue;
            // Columns 1 to 4 subtract phone times from phone times, so they need no offset.
            // Columns 0 and 5 cross clocks through ToLocal: capture 100.000 with offset 0.250
            // becomes 100.250 locally, and drawn at 100.400 gives 150 ms.
            var cols = new[]
            {
                (drawn - ToLocal(net.Cap, clock)) * 1000d,
                (net.Arrive - net.Cap) * 1000d,
                (net.DetStart - net.Arrive) * 1000d,
                (net.DetEnd - net.DetStart) * 1000d,
                (net.Send - net.DetEnd) * 1000d,
                (r.Recv - ToLocal(net.Send, clock)) * 1000d,
                (r.SolveStart - r.Recv) * 1000d,
                (r.SolveEnd - r.SolveStart) * 1000d,
                (picked - r.SolveEnd) * 1000d,
                (drawn - picked) * 1000d,
                clock.Item2 * 500d,
            };
            // Lost frames still get a TSV row but are kept out of the breakdown statistics.
            if (!r.Lost) parts.Add(cols);
            rows.Add(string.Create(inv, $"{r.Seq}\t{r.T:0.000}\t{(r.Lost ? 1 : 0)}\t")
                + string.Join("\t", cols.Select(c => c.ToString("0.0", inv))));
        }

        // i indexes the cols array above: 0 is capture-to-draw, 5 is Wi-Fi.
        string Part(int i) => Stat(parts.Select(p => p[i]));

        // Unlike parts, this covers every solved frame after the steady point, including lost and
        // undrawn ones.
        var received = run.Loop.Done
            .Where(r => r.Net.HasValue && r.T >= steady)
            .Select(r => (Res: r, Clock: recv.Clock.At(r.Recv)))
            .Where(x => x.Clock.HasValue)
            .ToList();
        // The null-forgiving operators rely on the HasValue filters above.
        double WifiMs((LiveSolveLoop.Result Res, (double, double)? Clock) x) =>
            (x.Res.Recv - ToLocal(x.Res.Net!.Value.Send, x.Clock!.Value)) * 1000d;
        double CapToRecvMs((LiveSolveLoop.Result Res, (double, double)? Clock) x) =>
            (x.Res.Recv - ToLocal(x.Res.Net!.Value.Cap, x.Clock!.Value)) * 1000d;
        Add($"B 受けた全部のコマ {received.Count}：Wi-Fi {Stat(received.Select(WifiMs))}（100ms 超 {received.Count(x => WifiMs(x) > 100d)} コマ）・撮った→受けた {Stat(received.Select(CapToRecvMs))} ms");
        Add($"B 撮った→描いた {Part(0)} ms（姿勢のあるコマ {parts.Count}）");
        Add($"B 内訳 カメラ {Part(1)}／箱 {Part(2)}／検出 {Part(3)}／送るまで {Part(4)}");
        Add($"B 内訳 Wi-Fi {Part(5)}（100ms 超 {parts.Count(p => p[5] > 100d)} コマ）／受けの待ち {Part(6)}／当て {Part(7)}／拾うまで {Part(8)}／描画 {Part(9)}");

        // Only post-warm-up frames that kept a pose are counted for solve timing.
        var solved = run.Loop.Done.Where(r => r.T >= steady && !r.Lost).ToList();
        Add($"C 当て（当てのスレッド）Step {Stat(solved.Select(r => r.StepMs))}・骨の差分へ {Stat(solved.Select(r => r.DeltasMs))}・計 {Stat(solved.Select(r => (r.SolveEnd - r.SolveStart) * 1000d))} ms／描画のスレッドで書く {Stat(run.WriteMs)} ms");

        var prep = recv.Prep;
        if (prep is not null)
        {
            // Any CalibHow other than "still" or "best" gets the last label.
            string how = prep.CalibHow switch
            {
                "still" => "止まった",
                "best" => "一番止まった窓",
                _ => "止まらないまま",
            };
            // The quality part is omitted when CalibQ is not finite.
            string quality = double.IsFinite(prep.CalibQ) ? $"・ずれ {prep.CalibQ:0.0}%／最大 {prep.CalibMax:0.0}%" : "";
            Add(string.Create(inv, $"P 準備 {recv.PrepRuns} 回（最後の回）：段 {prep.Now}・立ち位置 {(prep.PosOkd ? "OK" : "直らず始めた")}・耳の幅 {prep.PosEarPct:0.0}%・前後 {prep.PosPitchDeg:+0.0;-0.0}°・{(prep.Short ? "短い準備" : "全部の準備")}・校正の間 {prep.CalibT0:0.000}〜{prep.CalibT1:0.000}（{how}{quality}）・やり直し {prep.Retried} 回・置いてと出した {prep.PlaceShown} 回・準備の終わり {prep.EndT:0.000} 秒・音 {_prepBeeps} 回（鳴らせない {_prepBeepErrors}）"));
        }
        else
        {
            Add("P 準備なし（EVSALIA_LIVE_PREP=0）");
        }
        Add("E 受けた記録 " + string.Join("・", run.Loop.Records));
        // Events is read only under a lock on the list itself, both for its count and when it is
        // written out.
        lock (recv.Events)
        {
            Add($"D 出来事 {recv.Events.Count} 件（events.tsv）");
        }
        // A failing write is logged and the remaining files are skipped; the summary lines have
        // already gone to the log through Add.
        try
        {
            File.WriteAllLines(Path.Combine(run.OutDir, "summary.txt"), outL);
            File.WriteAllLines(Path.Combine(run.OutDir, "latency.tsv"), rows);
            File.WriteAllLines(Path.Combine(run.OutDir, "weight.tsv"), new[] { "t\tw\tlost\tgone\tconnected\tcalibrated\tseq" }.Concat(run.WeightRows));
            lock (recv.Events)
            {
                File.WriteAllLines(Path.Combine(run.OutDir, "events.tsv"), recv.Events);
            }
        }
        catch (Exception ex)
        {
            Log("[LiveL3] NG まとめを書けない " + ex.Message);
        }
    }

    // 準備の案内のキーを画面の文へ
    private static string LivePrepText(string key) => key switch
    {
        "pos_place" => NorroRia.Localization.Str.Live_PrepPlace,
        "pos_enter" => NorroRia.Localization.Str.Live_PrepEnter,
        "pos_closer" => NorroRia.Localization.Str.Live_PrepCloser,
        "pos_back" => NorroRia.Localization.Str.Live_PrepBack,
        "pos_tilt_down" => NorroRia.Localization.Str.Live_PrepTiltDown,
        "pos_tilt_up" => NorroRia.Localization.Str.Live_PrepTiltUp,
        "pos_right" => NorroRia.Localization.Str.Live_PrepRight,
        "pos_left" => NorroRia.Localization.Str.Live_PrepLeft,
        "pos_ok" => NorroRia.Localization.Str.Live_PrepPosOk,
        "pos_timeout" => NorroRia.Localization.Str.Live_PrepPosTimeout,
        "calm" => NorroRia.Localization.Str.Live_PrepCalm,
        "calm_retry" => NorroRia.Localization.Str.Live_PrepRetry,
        "hold" => NorroRia.Localization.Str.Live_PrepHold,
        "ok" => NorroRia.Localization.Str.Live_PrepOk,
        "start" => NorroRia.Localization.Str.Live_PrepStart,
        _ => "",
    };

    // 準備の案内を出す（案内が変わったときだけ。帯に収まるまで字を詰め、数え下げで音を鳴らす）
    private void LivePrepShow(LivePrep.Guide? g, bool refit = false)
    {
        if (g == _prepShown) return;
        // With refit, the previous count is taken from the new guide itself, so a re-layout never
        // counts as a countdown change and never beeps.
        int prevN = refit ? g?.N ?? 0 : _prepShown?.N ?? 0;
        _prepShown = g;
        string text = "";
        // text is assigned only when a guide exists and is not "done". An unknown key maps to ""
        // and hides the prompt like "done".
        if (g is null || g.Key == "done" || string.IsNullOrEmpty(text = LivePrepText(g.Key)))
        {
            LiveGuideLabel.IsVisible = false;
            LiveGuideLabel.FormattedText = null;
            LiveGuideLabel.FontSize = 22d;
            LivePrepBand(false);
            return;
        }

        LivePrepBand(true);
        double baseSize = LivePrepCompact() ? 26d : 40d;
        LiveGuideLabel.IsVisible = true;
        // With no band height set, the band is infinite and the fitting loop below stops after one
        // build.
        double band = LiveGuideLabel.HeightRequest > 0d ? LiveGuideLabel.HeightRequest : double.PositiveInfinity;
        double width = Demo3DSurface.Width > 0d ? Demo3DSurface.Width : Width;
        double keepHeight = LiveGuideLabel.HeightRequest;
        double scale = 1d;
        double need = double.NaN;
        // Each failed fit shrinks by 0.85. The seventh build uses 0.85^6, about 0.38 of base, so
        // 40 becomes about 15.
        for (int tries = 0; tries < 7; tries++)
        {
            LiveGuideLabel.FormattedText = LivePrepSpans(text, g.N, baseSize * scale);
            if (!(width > 0d) || double.IsInfinity(band)) break;
            // Clearing HeightRequest lets Measure report the text's natural height. The request is
            // put back right after.
            LiveGuideLabel.HeightRequest = -1d;
            need = LiveGuideLabel.Measure(width, double.PositiveInfinity).Height;
            LiveGuideLabel.HeightRequest = keepHeight;
            if (need <= band) break;
            scale *= 0.85;
        }

        if (g.N != prevN || scale < 1d)
            Log(string.Create(CultureInfo.InvariantCulture, $"[LivePrep] 案内 {g.Key}{(g.N > 0 ? "・" + g.N.ToString() : "")}：字 {scale:0.00} 倍・要る高さ {need:0}・帯 {band:0}（幅 {width:0}）"));

        // 880 per number and 1320 on the last one. The return keeps a count change from also
        // playing the hold tone.
        if (g.N > 0 && g.N != prevN)
        {
            LivePrepBeep(g.N == 1 ? 1320 : 880, 0.12);
            return;
        }
        // A higher tone plays when the countdown gives way to "hold".
        if (g.Key == "hold" && prevN > 0)
            LivePrepBeep(1760d, 0.22);
    }

    // 案内の文と、数え下げの数字（大きく、次の行に）
    private static FormattedString LivePrepSpans(string text, int n, double size)
    {
        var formatted = new FormattedString();
        formatted.Spans.Add(new Span
        {
            Text = text,
            FontSize = n > 0 ? size * 0.8 : size,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
        });
        if (n > 0)
        {
            formatted.Spans.Add(new Span
            {
                Text = "\n" + n.ToString(CultureInfo.InvariantCulture),
                FontSize = size * 2d,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
            });
        }
        return formatted;
    }

    // 小さい画面（短い辺が 600 未満。大きさが決まる前はスマホかどうか）
    private bool LivePrepCompact()
    {
        // Before layout the sizes are not yet positive, so the device idiom decides.
        if (!(Width > 0d) || !(Height > 0d))
            return DeviceInfo.Idiom == DeviceIdiom.Phone;
        return Math.Min(Width, Height) < 600d;
    }
}
