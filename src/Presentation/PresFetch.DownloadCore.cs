/*
 * The download core: fetches a URL into a part file, resuming a part left by an earlier attempt or
 * an earlier call when the server still vouches for the same content (a sidecar partPath.json keeps
 * the URL and validators, sent back in If-Range). A broken transfer is retried after each of
 * RetryDelays; refusals (status, size cap, http hops, certificates) are not. With revalidate and a
 * cached validator, a 304 answer ends as NotModified. Progress reports bytes, total, speed and the
 * attempt number.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Presentation;

public static partial class PresFetch
{
    /// <summary>
    /// Sidecar contents for a part file. The part is kept only while Url equals the requested URL
    /// and at least one validator is present.
    /// </summary>
    private sealed record PartInfo(string Url, string? ETag, string? LastModified);

    /// <summary>
    /// The sidecar sits beside the part, so "x.part" pairs with "x.part.json".
    /// </summary>
    private static string PartInfoPath(string partPath) => partPath + ".json";

    /// <summary>
    /// Returns null when the sidecar is missing, since a missing file throws FileNotFoundException,
    /// an IOException. It also returns null when the sidecar is unreadable, not an object, or has
    /// no url; the caller then discards the part.
    /// </summary>
    private static PartInfo? ReadPartInfo(string partPath)
    {
        try
        {
            var o = JsonNode.Parse(File.ReadAllText(PartInfoPath(partPath))) as JsonObject;
            var url = o?["url"]?.GetValue<string>();
            return url is null ? null : new PartInfo(url, o!["etag"]?.GetValue<string>(), o["last_modified"]?.GetValue<string>());
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Written once a response is accepted and before its body is copied, so a part cut off
    /// mid-body already carries the validators for If-Range on the next attempt.
    /// </summary>
    private static void WritePartInfo(string partPath, PartInfo p) =>
        File.WriteAllText(PartInfoPath(partPath), new JsonObject
        {
            ["url"] = p.Url, ["etag"] = p.ETag, ["last_modified"] = p.LastModified,
        }.ToJsonString());

    /// <summary>
    /// File.Delete does not throw for a missing file, so this can be called whether or not either
    /// file exists.
    /// </summary>
    private static void DropPart(string partPath)
    {
        try { File.Delete(partPath); } catch (IOException) { }
        try { File.Delete(PartInfoPath(partPath)); } catch (IOException) { }
    }

    /// <summary>
    /// Each loop pass is one attempt. The cached validators are sent only when revalidate is set
    /// and no part is being continued. maxBytes is checked against both the declared size and the
    /// bytes actually read.
    /// </summary>
    private static async Task<Result> DownloadCoreAsync(Uri url, string partPath, string? cachedETag, string? cachedLastModified,
        IProgress<Progress>? progress, CancellationToken ct, long maxBytes, bool revalidate)
    {
        var sw = Stopwatch.StartNew();
        // attempts drives the retry limit; resumes counts accepted 206 continuations.
        int attempts = 0, resumes = 0;
        long got = 0;           // bytes received in this call
        Uri finalUrl = url;
        string? etag = null, lastMod = null;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(partPath))!);

        // bytes is the part's size on disk, including bytes kept from earlier calls, but speed
        // uses only this call's bytes. For example, 2,000,000 bytes over 4 s gives 500,000 B/s;
        // elapsed time is floored at 1 ms so the division never hits zero.
        Result Make(Outcome o, string code, string message)
        {
            long bytes = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            double secs = Math.Max(sw.Elapsed.TotalSeconds, 1e-3);
            return new Result(o, code, message, partPath, bytes, finalUrl, etag, lastMod, attempts, resumes, sw.ElapsedMilliseconds, got / secs);
        }

        while (true)
        {
            attempts++;
            // A part is continued only when it came from this URL and has a validator to send back.
            long have = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            var info = have > 0 ? ReadPartInfo(partPath) : null;
            // Without a validator, If-Range cannot guard the request, and a bare Range could
            // splice bytes from two versions of the file.
            if (have > 0 && (info is null || info.Url != url.AbsoluteUri || (info.ETag is null && info.LastModified is null)))
            {
                DropPart(partPath);
                have = 0;
                info = null;
            }
            bool asked = have > 0;
            try
            {
                var (resp, hops, _) = await SendAsync(HttpMethod.Get, url, h =>
                {
                    if (asked)
                    {
                        // Open-ended range from the first missing byte: have = 1048576 sends
                        // "bytes=1048576-".
                        h.Range = new RangeHeaderValue(have, null);
                        // Weak ETags may not be used in If-Range, so a weak or unparsable one
                        // falls back to Last-Modified. If neither parses, Range goes out with no
                        // condition.
                        if (info!.ETag is { } et && EntityTagHeaderValue.TryParse(et, out var tag) && !tag.IsWeak)
                            h.IfRange = new RangeConditionHeaderValue(tag);
                        else if (info.LastModified is { } lm && DateTimeOffset.TryParse(lm, out var d))
                            h.IfRange = new RangeConditionHeaderValue(d);
                    }
                    else if (revalidate)
                    {
                        if (cachedETag is { } ce && EntityTagHeaderValue.TryParse(ce, out var tag)) h.IfNoneMatch.Add(tag);
                        if (cachedLastModified is { } cl && DateTimeOffset.TryParse(cl, out var d)) h.IfModifiedSince = d;
                    }
                }, ct);
                using (resp)
                {
                    // The last redirect hop is reported as finalUrl. The sidecar still stores the
                    // requested URL, which is what the check above compares against.
                    finalUrl = hops[^1].Url;
                    int status = (int)resp.StatusCode;
                    // A 304 counts only for a plain revalidating request. The cached validators
                    // become the result's own so the caller keeps them.
                    if (status == 304 && revalidate && !asked)
                    {
                        etag = cachedETag; lastMod = cachedLastModified;
                        return Make(Outcome.NotModified, "not_modified", "置き場の包みは変わっていません");
                    }
                    if (status == 416 && asked)
                    {
                        // The part no longer fits the file on the server: start over at once.
                        DropPart(partPath);
                        // A restart after 416 does not use up a retry; the next pass finds no part
                        // and sends a plain GET.
                        attempts--;
                        continue;
                    }
                    if (!resp.IsSuccessStatusCode)
                    {
                        var msg = $"置き場が {status} を返しました（{resp.ReasonPhrase}）";
                        // Server errors, 408 and 429 are thrown so the catch below retries them.
                        // Any other failure status, such as 404, is returned as Refused
                        // immediately.
                        if (status >= 500 || status is 408 or 429) throw new HttpRequestException(msg, null, resp.StatusCode);
                        return Make(Outcome.Refused, "status", msg);
                    }
                    etag = resp.Headers.ETag?.ToString();
                    // The "R" format writes an RFC 1123 date, which DateTimeOffset.TryParse reads
                    // back when building If-Range.
                    lastMod = resp.Content.Headers.LastModified is { } lmd ? lmd.ToString("R") : null;

                    // A 200 here means the server sent the whole body, for instance because
                    // If-Range no longer matched. The kept prefix is then ignored and the file is
                    // recreated from the start.
                    bool resumed = status == 206 && asked && resp.Content.Headers.ContentRange?.From == have;
                    if (!resumed) have = 0;
                    else resumes++;
                    // On resume, the total is the complete length from Content-Range ("bytes
                    // 1000-4999/5000" gives 5000). It may be null when the server sends no length.
                    long? total = resumed ? resp.Content.Headers.ContentRange?.Length : resp.Content.Headers.ContentLength;
                    if (total is { } t && t > maxBytes)
                    {
                        DropPart(partPath);
                        return Make(Outcome.Refused, "too_big", $"包みが大きすぎます（{t / 1048576.0:0.0}MB、{maxBytes / 1048576.0:0.0}MB まで）");
                    }
                    WritePartInfo(partPath, new PartInfo(url.AbsoluteUri, etag, lastMod));

                    // done counts the whole file including the kept prefix; the speed figures use
                    // done - have, which is only this response's bytes.
                    long done = have;
                    var rate = Stopwatch.StartNew();
                    long lastReport = 0;
                    await using (var src = await resp.Content.ReadAsStreamAsync(ct))
                    await using (var dst = new FileStream(partPath, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buf = new byte[81920];
                        int n;
                        while ((n = await src.ReadAsync(buf, ct)) > 0)
                        {
                            done += n;
                            got += n;
                            // Checked before writing, so the cap holds even when the total is
                            // unknown or understated, and the file never exceeds maxBytes.
                            if (done > maxBytes)
                            {
                                // The stream is opened with FileShare.None, so it must be closed
                                // before DropPart can delete the file.
                                dst.Close();
                                DropPart(partPath);
                                return Make(Outcome.Refused, "too_big", $"包みが大きすぎます（{maxBytes / 1048576.0:0.0}MB まで）");
                            }
                            await dst.WriteAsync(buf.AsMemory(0, n), ct);
                            // Limits progress reports to at most one every 200 ms.
                            if (rate.ElapsedMilliseconds - lastReport >= 200)
                            {
                                lastReport = rate.ElapsedMilliseconds;
                                progress?.Report(new Progress(done, total, (done - have) / Math.Max(rate.Elapsed.TotalSeconds, 1e-3), attempts));
                            }
                        }
                    }
                    // A short body is rethrown as an IOException, which leads to a retry. The part
                    // and its sidecar stay, so the next pass resumes with Range.
                    if (total is { } want && done != want)
                        throw new IOException($"途中で切れました（{done}／{want} バイト）");
                    progress?.Report(new Progress(done, total ?? done, (done - have) / Math.Max(rate.Elapsed.TotalSeconds, 1e-3), attempts));
                    // With the sidecar gone, a later call on the same path finds no PartInfo and
                    // discards the finished file instead of resuming it.
                    try { File.Delete(PartInfoPath(partPath)); } catch (IOException) { }
                    return Make(Outcome.Done, "ok", "");
                }
            }
            catch (FetchRefused r) { return Make(Outcome.Refused, r.Code, r.Message); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The part and its sidecar stay, so the next call continues where this one stopped.
                return Make(Outcome.Cancelled, "cancelled", "やめました");
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
            {
                if (IsCertError(ex)) return Make(Outcome.Refused, "cert", "置き場の証明書を確かめられません（" + Inner(ex) + "）");
                // With N retry delays there are at most N + 1 attempts. For N = 3, failures 1 to 3
                // wait RetryDelays[0] to [2], and the fourth failure gives up. An
                // OperationCanceledException raised without ct being cancelled also lands here and
                // is retried.
                if (attempts > RetryDelays.Length) return Make(Outcome.Failed, "network", "落とせませんでした（" + Inner(ex) + "）");
                try { await Task.Delay(RetryDelays[attempts - 1], ct); }
                catch (OperationCanceledException) { return Make(Outcome.Cancelled, "cancelled", "やめました"); }
            }
        }
    }
}
