/*
 * Runs a fixed series of numbered checks against one presentation URL and records each verdict as
 * a Row in a Report, whose Text method renders a summary ready to paste. RunAsync makes a first
 * probe request. If that probe fails, the run returns early with only rows 1 and 2 at most.
 * Otherwise every later check reuses the probe's length, range support and validator headers.
 * Time-to-first-byte samples from several requests are collected for the speed row, and the
 * package download rate feeds the speed comparison. Row 8 is plain arithmetic and sends no
 * traffic.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using NorroRia.Motion;

namespace NorroRia.Presentation;

/// <summary>
/// 置き場（URL）が本番に出すに足るかを、手元での測定と目安計算だけで確かめる。本番側には何も送らない
///（外から同じ置き場を検査させない＝ StorageGuard の対になる設計）。検査に出る通信は見る側（viewer）のもの
/// ―いま開いている URL だけに対し、同じ上限・拒否条件で行う。
/// </summary>
public static class PresDiagnose
{
    /// <summary>
    /// Info marks an estimate rather than a pass or fail verdict, and Text prints it through
    /// LevelText's fallback arm.
    /// </summary>
    public enum Level { Ok, Warn, Ng, Info }

    /// <param name="No">項目番号。</param><param name="Item">項目名。</param><param name="Level">判定。</param>
    /// <param name="Detail">実測・しきい値の説明（日本語）。</param><param name="Advice">次にすること（Warn / Ng のとき）。</param>
    public sealed record Row(int No, string Item, Level Level, string Detail, string? Advice);

    /// <param name="Url">検査した URL。</param><param name="Rows">項目。</param><param name="Ms">検査に掛かった ms。</param>
    public sealed record Report(Uri Url, List<Row> Rows, long Ms)
    {
        /// <summary>
        /// These counts feed the closing summary line of Text, and Info rows count in neither.
        /// </summary>
        public int Ng => Rows.Count(r => r.Level == Level.Ng);
        public int Warn => Rows.Count(r => r.Level == Level.Warn);

        /// <summary>トークへ渡す 1 通（LINE 風・記録にも残る貼る用）。</summary>
        public string Text()
        {
            var b = new StringBuilder();
            // The stamp uses local time, so it follows the viewer device's clock and time zone.
            b.AppendLine($"PocketActor 置き場の診断 {DateTime.Now:yyyy-MM-dd HH:mm}");
            b.AppendLine($"URL：{Url}");
            b.AppendLine($"端末：{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model}");
            foreach (var r in Rows)
                b.AppendLine($"{r.No}. {r.Item}【{LevelText(r.Level)}】{r.Detail}{(r.Advice is null ? "" : " → " + r.Advice)}");
            b.AppendLine($"NG {Ng}・注意 {Warn}");
            return b.ToString();
        }
    }

    /// <summary>
    /// Any level other than Ok, Warn or Ng, which here means Info, falls through to the default
    /// arm.
    /// </summary>
    public static string LevelText(Level l) => l switch { Level.Ok => "OK", Level.Warn => "注意", Level.Ng => "NG", _ => "目安" };

    /// <param name="url">検査する置き場の URL。</param>
    /// <param name="people">想定の人数（0 なら目安の計算を省く）。</param>
    /// <param name="venueMbps">会場の回線の下り Mbps（0 なら目安の計算を省く）。</param>
    /// <param name="library">どの読込にも効かない情報への衝突検出に渡す。</param>
    /// <param name="wigFiles">どの読込にも効かない情報への衝突検出に渡す。</param>
    /// <param name="say">進み具合の言葉。</param>
    /// <param name="ct">検査通信用のトークン（見る側の通信設定に重ねる）。</param>
    public static async Task<Report> RunAsync(Uri url, int people, double venueMbps,
        IReadOnlyList<MotionLibrary.Info> library, IReadOnlyList<string> wigFiles,
        Action<string>? say, CancellationToken ct)
    {
        // The invariant culture keeps the decimal point fixed in the MB and Mbps figures whatever
        // the device locale is.
        var inv = CultureInfo.InvariantCulture;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var rows = new List<Row>();
        // The helper appends in call order, so the report lists rows in the order the checks run,
        // which is also their numeric order.
        void add(int no, string item, Level l, string d, string? a = null) => rows.Add(new Row(no, item, l, d, a));

        // 1：https と証明書（既定の証明書検査が通るかの一回の問い合わせ。本体は取らない）
        say?.Invoke("1／8 https と転送");
        PresFetch.Probe? probe = null;
        var ttfbSamples = new List<long>();
        try
        {
            // Reaching the next line means the default certificate check and the redirect rules
            // passed, and this TTFB becomes the first sample shown in row 7.
            probe = await PresFetch.ProbeAsync(url, ct);
            ttfbSamples.Add(probe.TtfbMs);
            add(1, "https・証明書", Level.Ok, "https で、証明書を確かめられた");
            // More than three redirects gives only a warning; for example, 4 redirects yields Warn
            // with the final URL shown.
            add(2, "転送", probe.Redirects > 3 ? Level.Warn : Level.Ok,
                probe.Redirects == 0 ? "転送なし" : $"{probe.Redirects} 回・最後の URL {probe.FinalUrl}",
                probe.Redirects > 3 ? "転送を減らすと開くのが速くなる" : null);
        }
        catch (PresFetch.FetchRefused fr)
        {
            // The refusal code decides which row carries the Ng: after a downgrade to http or too
            // many redirects the start was https, so row 1 is Ok and row 2 fails.
            if (fr.Code == "http") add(1, "https・証明書", Level.Ng, fr.Message, "https の URL にする");
            else if (fr.Code == "to_http") { add(1, "https・証明書", Level.Ok, "最初は https"); add(2, "転送", Level.Ng, fr.Message, "転送の先も https にする"); }
            else if (fr.Code == "redirects") { add(1, "https・証明書", Level.Ok, "https"); add(2, "転送", Level.Ng, fr.Message, "転送を減らす"); }
            else add(1, "https・証明書", Level.Ng, fr.Message, "URL と置き場の公開の設定を確かめる");
            // Every later check reads probe, so any refusal ends the run here.
            return new Report(url, rows, watch.ElapsedMilliseconds);
        }
        catch (Exception e)
        {
            // Other failures are split into certificate problems and plain unreachability, and
            // each gets its own advice.
            var cert = PresFetch.IsCertError(e);
            add(1, "https・証明書", Level.Ng,
                cert ? $"証明書を確かめられない（{PresFetch.Inner(e)}）" : $"つながらない（{PresFetch.Inner(e)}）",
                cert ? "正しい認証局の証明書にする（名前・期限・中間の証明書）" : "この端末から置き場に届くか（社内の網・VPN）を確かめる");
            return new Report(url, rows, watch.ElapsedMilliseconds);
        }

        // 3：包みの大きさ（Content-Length。見る側の通信上限 300MB ＝ StorageGuard.MaxBodyBytes に照らす）
        if (probe.Length is long len) add(3, "大きさが前もって分かるか", len > 300L * 1024 * 1024 ? Level.Ng : Level.Ok,
            string.Create(inv, $"{len / 1048576.0:0.0}MB（Content-Length）"),
            len > 300L * 1024 * 1024 ? "包みを 300MB 以下にする" : null);
        else add(3, "大きさが前もって分かるか", Level.Warn, "Content-Length が無い",
            "見る側で進み具合と見込みの時間が出ない。置き場で Content-Length を返す");

        // 4：途中から取れるか（Range を一度だけ試す。包みを最後まで落とさない ＝ 本体は捨てる）
        say?.Invoke("4／8 途中から取れるか");
        try
        {
            // Only bytes 0–1023 are requested, and the reply's TTFB joins the shared samples.
            var (r1, _, g) = await PresFetch.SendAsync(HttpMethod.Get, url,
                h => h.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 1023), ct);
            ttfbSamples.Add(g);
            using var resp = r1;
            var body = await resp.Content.ReadAsByteArrayAsync(ct);
            // The location counts as resumable only for a 206 reply whose body matches the
            // expected slice: 1024 bytes, or the whole file when it is smaller. For example, a
            // 500-byte package must return exactly 500 bytes, while a 200 reply with the full body
            // gives Warn.
            var partial = resp.StatusCode == System.Net.HttpStatusCode.PartialContent
                && body.Length == Math.Min(1024L, probe.Length ?? 1024L);
            add(4, "途中から取れるか", partial ? Level.Ok : Level.Warn,
                partial ? "Range に 206 で答えた" : $"Range に {(int)resp.StatusCode}・{body.Length} バイトで答えた",
                partial ? null : "会場で切れると頭から落とし直しになる。置き場で Range（Accept-Ranges: bytes）を有効にする");
        }
        catch (Exception e) { add(4, "途中から取れるか", Level.Warn, $"確かめられない（{PresFetch.Inner(e)}）"); }

        // 5：変わったかが分かるか（ETag か Last-Modified）
        add(5, "変わったかが分かるか", probe.ETag != null || probe.LastModified != null ? Level.Ok : Level.Warn,
            probe.ETag != null ? $"ETag {probe.ETag}" : probe.LastModified != null ? $"Last-Modified {probe.LastModified}" : "ETag も Last-Modified も無い",
            probe.ETag == null && probe.LastModified == null ? "見る側が毎回落とし直す。置き場で ETag か Last-Modified を返す" : null);

        // 6：包みを落とし、署名と形式まで確かめる（アプリの受け取りと同じもの。真の検査はあちら）
        say?.Invoke("6／8 包みを落として確かめる");
        var tempDir = Path.GetTempPath();
        // A fresh name per run keeps diagnoses apart, and the finally block deletes it and its
        // .json sibling while ignoring deletion errors.
        var tmp = Path.Combine(tempDir, $"atoi_diag_{Guid.NewGuid():N}.zip");
        double? bps = null;
        try
        {
            var dl = await PresFetch.DownloadAsync(url, tmp, null, null, null, ct);
            if (dl.Outcome != PresFetch.Outcome.Done) add(6, "形式の検査", Level.Ng, dl.Message ?? dl.Outcome.ToString(), "置き場の包みを作り直して置き直す");
            else
            {
                // Bytes per second are converted to megabits per second; for example, 2,500,000
                // B/s × 8 / 1e6 = 20 Mbps. The value stays null when the download did not succeed,
                // so row 7 then uses only its own measurement.
                bps = dl.BytesPerSec * 8.0 / 1e6;
                var check = await PresPack.VerifyAndInstallAsync(tmp,
                    new PresPack.SourceInfo(url.AbsoluteUri, dl.FinalUrl?.AbsoluteUri ?? "", dl.ETag, dl.LastModified, dl.Bytes, DateTimeOffset.Now),
                    library, wigFiles, stagingOnly: true);
                // A refusal is reported with its code; otherwise the title, file count and
                // unpacked size are shown.
                if (check.Refused is { } refusal) add(6, "形式の検査", Level.Ng, $"{refusal.Message}（{refusal.Code}）", "アプリで包みを作り直して置き直す");
                else add(6, "形式の検査", Level.Ok, string.Create(inv, $"「{check.Title}」・{check.Files} ファイル・開くと {check.TotalBytes / 1048576.0:0.0}MB（署名は P-6 で確かめる）"));
            }
        }
        catch (Exception e) { add(6, "形式の検査", Level.Ng, $"確かめられない（{PresFetch.Inner(e)}）"); }
        finally { try { File.Delete(tmp); File.Delete(tmp + ".json"); } catch { } }

        // 7：速さ（HEAD の数回目を栓にし、Range 16MB を栓から本体到着までで測る。参考値
        //    ＝会場の実測は別に行う）
        say?.Invoke("7／8 速さ");
        try
        {
            // The HEAD response is disposed at once, and only its TTFB sample is kept.
            var (head, _, g) = await PresFetch.SendAsync(HttpMethod.Head, url, null, ct);
            ttfbSamples.Add(g);
            head.Dispose();
            // The timed read is capped at 16 MB, or at the whole package when smaller, and the cap
            // stays 16 MB when the length is unknown.
            var want = Math.Min(16L * 1024 * 1024, probe.Length ?? 16L * 1024 * 1024);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // A Range header is sent only if the probe reported range support; otherwise a full
            // GET is made and reading simply stops once it reaches want.
            var (r2, _, _) = await PresFetch.SendAsync(HttpMethod.Get, url,
                h => { if (probe.AcceptRanges) h.Range = new System.Net.Http.Headers.RangeHeaderValue(0, want - 1); }, ct);
            var got = await Task.Run(async () =>
            {
                long read = 0;
                using (r2)
                {
                    await using var s = await r2.Content.ReadAsStreamAsync(ct);
                    var buf = new byte[81920];
                    int n;
                    while (read < want && (n = await s.ReadAsync(buf, ct)) > 0) read += n; // 読み切らず切り、残りは mock / ソケットから消える
                }
                return read;
            }, CancellationToken.None);
            // The timer started before the GET, so this rate includes request latency, and Max
            // prevents division by zero; for example, 16 MB read in 2 s gives about 67 Mbps.
            var mbps = got * 8.0 / 1e6 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
            // The better of the two rates decides the verdict, and anything below 5 Mbps warns.
            var fastest = Math.Max(bps ?? 0, mbps);
            // This estimate appears only with a known length and a positive rate; for example,
            // 100,000,000 bytes at 20 Mbps gives 800 / 20 = 40 seconds.
            var wait = probe.Length is long pl && fastest > 0 ? string.Create(inv, $"・この端末・この回線でこの包みは約 {Math.Ceiling(pl * 8.0 / 1e6 / fastest):0} 秒") : "";
            // Every TTFB sample is listed, and OfType drops a null download rate so only measured
            // speeds appear.
            add(7, "速さ", fastest < 5 ? Level.Warn : Level.Ok,
                string.Create(inv, $"最初の 1 バイトまで {string.Join("・", ttfbSamples.Select(t => $"{t}ms"))}／落とす速さ {string.Join("・", new double?[] { bps, mbps }.OfType<double>().Select(x => $"{x:0.0}Mbps"))}{wait}"),
                fastest < 5 ? "遅い。CDN（配信網）に置くか、発表の前に配る" : null);
        }
        catch (Exception e) { add(7, "速さ", Level.Warn, $"測れない（{PresFetch.Inner(e)}）"); }

        // 8：同時・会場回線の目安（式を人数と会場回線で引く＝置き場には一度も撃たない）
        if (probe.Length is long sz && people > 0 && venueMbps > 0)
        {
            // The estimate assumes the venue line is shared evenly and fully used; for example, 30
            // people × 50,000,000 bytes at 100 Mbps gives 120 s, shown as 2 minutes with Info, and
            // anything over 300 s gives Warn.
            var sec = sz * people * 8.0 / 1e6 / venueMbps;
            add(8, "同時に見る人数の目安", sec > 300 ? Level.Warn : Level.Info,
                string.Create(inv, $"{people} 人 × {sz / 1048576.0:0.0}MB ÷ 会場の回線 {venueMbps:0}Mbps → 全員が落とし終わるまで約 {Math.Ceiling(sec / 60):0} 分（計算だけ、負荷は掛けていない）"),
                sec > 300 ? "発表の前に配る・端末に先に落としておく" : null);
        }
        else add(8, "同時に見る人数の目安", Level.Info, "人数か会場の回線が入っていないので計算していない");

        // Ms covers the whole run, including the full package download.
        return new Report(url, rows, watch.ElapsedMilliseconds);
    }
}
