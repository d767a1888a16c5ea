/*
 * Runs a single-use HTTP/1.1 server over a raw TcpListener, and the matching HttpClient calls, to
 * move one ZIP archive between two devices. ReceiveUploadAsync and ServeDownloadAsync each pass a
 * per-request handler to ServeOnceAsync. ServeOnceAsync binds the first free port from BasePort,
 * reports the URL through onReady, and accepts connections one at a time. It parses each request
 * head itself, refuses wrong paths and keys, and stops once a handler returns true. UploadZipAsync
 * and DownloadZipAsync are the peer side, used after CheckScannedUrl has vetted a scanned URL, and
 * UserMessage turns failures from either side into user-facing text.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NorroRia.LiveNet;
using NorroRia.Localization;

namespace NorroRia.Storage;

/// <summary>
/// 同じネットワーク上の 2 台で、ZIP を HTTP で直接やり取りする。
/// 片方が 1 回だけ待ち受け、もう片方が QR に載せた URL で接続する。
/// </summary>
public static partial class LocalHttpTransfer
{
    /// <summary>
    /// Carries text already meant for the user, so UserMessage returns its message unchanged.
    /// </summary>
    public sealed class LibraryTransferException(string message) : Exception(message);

    /// 待ち受けポートは 8765 から MaxPortRetry 個まで順に試す。
    private const int BasePort = 8765;

    /// <summary>
    /// Together with BasePort this gives ports 8765 to 8769. CheckScannedUrl accepts exactly this
    /// range, so changing either constant changes which QR codes are recognized.
    /// </summary>
    private const int MaxPortRetry = 5;

    /// 接続キー（16 桁の 16 進）を作る。
    public static string NewKey() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>
    /// 送られてくる ZIP を 1 件受け取り、zipSavePath に保存する。
    /// </summary>
    public static Task ReceiveUploadAsync(
        Action<string> onReady,
        string zipSavePath,
        CancellationToken ct,
        string? key = null,
        Action<string>? log = null)
        => ServeOnceAsync("upload", key, onReady, log, async (s, head, c) =>
        {
            // Returning false keeps ServeOnceAsync listening, so a wrong method does not end the
            // one-shot session.
            if (head.Method != "POST")
            {
                await WriteStatusAsync(s, 405, "Method Not Allowed", c);
                return false;
            }

            // Chunked framing wins when both framings are present. A missing or unparsable
            // Content-Length becomes -1.
            var chunked = head.Header("Transfer-Encoding")
                ?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true;
            var length = long.TryParse(head.Header("Content-Length"), out var l) ? l : -1;
            // Without chunking and without a usable length there is no way to tell where the ZIP
            // ends, so the request is refused.
            if (!chunked && length < 0)
            {
                await WriteStatusAsync(s, 411, "Length Required", c);
                return false;
            }

            // A client that sent Expect: 100-continue holds the body back until it sees this
            // interim reply.
            if (head.Header("Expect")?.Contains("100-continue", StringComparison.OrdinalIgnoreCase) == true)
                await WriteAsciiAsync(s, "HTTP/1.1 100 Continue\r\n\r\n", c);

            // The null-forgiving operator assumes zipSavePath has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(zipSavePath)!);
            // The body goes to a .part file and is moved over zipSavePath only once fully written,
            // so a cut-off transfer never leaves a truncated ZIP under the final name.
            var part = zipSavePath + ".part";
            try
            {
                // The using block closes the file before File.Move runs.
                await using (var fs = File.Create(part))
                {
                    if (chunked) await CopyChunkedAsync(s, fs, c);
                    else await CopyExactAsync(s, fs, length, c);
                }

                File.Move(part, zipSavePath, overwrite: true);
            }
            catch
            {
                // Any failure, including cancellation, removes the partial file and rethrows. That
                // ends ServeOnceAsync with the exception instead of waiting for another client.
                TryDelete(part);
                throw;
            }

            // The 200 is sent only after the file is in place, so a passing
            // EnsureSuccessStatusCode on the uploader means the archive was saved.
            await WriteStatusAsync(s, 200, "OK", c);
            return true;
        }, ct);

    /// <summary>
    /// zipPath の ZIP を 1 回だけ配信する。
    /// </summary>
    public static Task ServeDownloadAsync(
        Action<string> onReady,
        string zipPath,
        CancellationToken ct,
        string? key = null,
        Action<string>? log = null)
        => ServeOnceAsync("download", key, onReady, log, async (s, head, c) =>
        {
            if (head.Method != "GET")
            {
                await WriteStatusAsync(s, 405, "Method Not Allowed", c);
                return false;
            }

            // The file is opened before any header is written so Content-Length can come from its
            // length. A missing file throws here and ends the server.
            await using var fs = File.OpenRead(zipPath);
            // Keeps only printable ASCII without spaces or quotes, so the header line cannot
            // break. A name like 本.zip shrinks to .zip, and an empty result drops the header.
            var name = new string(Path.GetFileName(zipPath).Where(ch => ch > ' ' && ch < 127 && ch != '"')
                .ToArray());
            await WriteAsciiAsync(s,
                "HTTP/1.1 200 OK\r\n" +
                "Content-Type: application/zip\r\n" +
                (name.Length > 0 ? $"Content-Disposition: attachment; filename=\"{name}\"\r\n" : "") +
                $"Content-Length: {fs.Length}\r\nConnection: close\r\n\r\n", c);

            // Returning true stops ServeOnceAsync, so the archive goes to exactly one successful
            // GET.
            await fs.CopyToAsync(s, c);
            await s.FlushAsync(c);
            return true;
        }, ct);

    private static async Task ServeOnceAsync(
        string endpoint, string? key, Action<string> onReady, Action<string>? log,
        Func<NetworkStream, HttpHead, CancellationToken, Task<bool>> handle,
        CancellationToken ct)
    {
        // Binding happens before onReady, so the reported URL always names a port that is already
        // listening.
        var (listener, url) = CreateListener(endpoint);
        // A null key turns the key check off entirely.
        byte[]? want = key != null ? Encoding.ASCII.GetBytes(key) : null;

        try
        {
            // Closing the client through the registration below, when the caller cancels, also
            // ends any read or write pending on that connection.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            onReady(url);

            // Connections are handled strictly one at a time. Another device waits until the
            // current one is finished.
            while (!cts.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation while waiting for a connection ends the server quietly instead
                    // of throwing.
                    return;
                }

                using (client)
                await using (cts.Token.Register(() => client.Close()))
                await using (var s = client.GetStream())
                {
                    HttpHead? head;
                    try
                    {
                        head = await ReadHeadAsync(s, cts.Token);
                    }
                    catch (Exception ex)
                    {
                        // A malformed or oversized head, or a dropped connection, is only logged,
                        // and the loop goes on to the next client.
                        log?.Invoke($"[LocalHttp/{endpoint}] リクエストを読めない: {ex.Message}");
                        continue;
                    }

                    // Null means the stream ended before a head arrived, or the request line was
                    // not HTTP. Either way it gets the same 404 as a wrong path.
                    if (head == null || head.Path != "/" + endpoint)
                    {
                        if (head != null)
                            await DrainBodyAsync(s, head, cts.Token).SuppressCancellation();
                        await WriteStatusAsync(s, 404, "Not Found", cts.Token).SuppressCancellation();
                        continue;
                    }

                    // The key may come in the X-AtoI-Key header or the key query parameter. The
                    // header takes precedence even when it is wrong.
                    if (want != null && !KeyMatches(head.Header("X-AtoI-Key") ?? head.Query("key"), want))
                    {
                        await DrainBodyAsync(s, head, cts.Token).SuppressCancellation();
                        await WriteStatusAsync(s, 403, "Forbidden", cts.Token).SuppressCancellation();
                        continue;
                    }

                    // Only true ends the session. False leaves the server waiting for another
                    // attempt.
                    if (await handle(s, head, cts.Token))
                        return;
                    log?.Invoke($"[LocalHttp/{endpoint}] invalid request {head.Method} {head.Path}");
                    continue;
                }
            }
        }
        finally
        {
            // Stop errors are ignored so they cannot replace the exception or return that reached
            // this block.
            try { listener.Stop(); } catch (SocketException) { }
        }
    }

    /// 相手の待ち受け URL へ ZIP を送る。
    public static async Task UploadZipAsync(string uploadUrl, string zipPath, CancellationToken ct)
    {
        // The client sets no overall timeout, so a slow transfer of a large ZIP runs until it ends
        // or ct is cancelled.
        using var client = NewClient();
        await using var fs = File.OpenRead(zipPath);
        using var content = new StreamContent(fs);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        // No X-AtoI-Key header is set, so any key must already be in uploadUrl. A 403 from a wrong
        // key surfaces at EnsureSuccessStatusCode.
        var resp = await client.PostAsync(uploadUrl, content, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// 相手の配信 URL から ZIP を取ってきて保存し、そのパスを返す。
    public static async Task<string> DownloadZipAsync(string downloadUrl, CancellationToken ct)
    {
        Directory.CreateDirectory(AppStoragePaths.ShareArchives);
        // The name uses local time down to the second.
        var savePath = Path.Combine(AppStoragePaths.ShareArchives,
            $"received_{DateTimeOffset.Now:yyyyMMdd_HHmmss}.zip");
        using var client = NewClient();
        // The whole archive is buffered in memory and written only after it has fully arrived, so
        // a failed download creates no file.
        var bytes = await client.GetByteArrayAsync(downloadUrl, ct);
        await File.WriteAllBytesAsync(savePath, bytes, ct);
        return savePath;
    }

    /// <summary>
    /// 読み取った QR が endpoint 用の URL なら null、そうでなければ利用者向けのエラー文を返す。
    /// </summary>
    public static string? CheckScannedUrl(string? text, string endpoint)
    {
        var isOurLibrary = Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var uri)
                           && uri.Scheme == Uri.UriSchemeHttp
                           && uri.Port is >= BasePort and < BasePort + MaxPortRetry;
        if (!isOurLibrary)
            return Str.Lib_ErrNotLibraryQr;

        // A trailing slash is ignored, so /upload/ counts as /upload.
        var path = uri!.AbsolutePath.TrimEnd('/');
        if (path == "/" + endpoint)
            return null;
        // 逆向きの QR (/upload ⇔ /download) を読んだ場合
        if (path == "/download")
            return Str.Lib_ErrNeedStandbyQr;
        if (path == "/upload")
            return Str.Lib_ErrNeedSendQr;
        return Str.Lib_ErrNotLibraryQr;
    }

    /// 例外を利用者向けの文に直す。
    public static string UserMessage(Exception ex)
    {
        if (ex is LibraryTransferException) return ex.Message;

        // Messages from the whole inner-exception chain are joined so the check below can match
        // text at any depth.
        var sb = new StringBuilder();
        for (var e = ex; e != null; e = e.InnerException)
            sb.Append(e.Message).Append('\n');
        // ローカルネットワークへのアクセスが許可されていない場合
        if (sb.ToString().Contains("Local network prohibited", StringComparison.OrdinalIgnoreCase))
            return Str.Lib_ErrLocalNetwork;

        for (var e = ex; e != null; e = e.InnerException)
        {
            // An HTTP status from the peer is the most specific cause. 403 means the key did not
            // match, and any other status is reported with its number.
            if (e is HttpRequestException { StatusCode: { } sc })
                return sc switch
                {
                    HttpStatusCode.Forbidden => Str.Lib_ErrKey,
                    _ => Str.Lib_ErrServer((int)sc),
                };
        }

        // Only when the chain holds no status code are transport errors and timeouts reported as
        // unreachable.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is HttpRequestException or SocketException or TimeoutException or TaskCanceledException or IOException)
                return Str.Lib_ErrUnreachable;
        }

        // Anything else falls back to the outermost exception's own message.
        return ex.Message;
    }

    /// キーを一定時間で比べる。
    private static bool KeyMatches(string? got, byte[] want)
        => got != null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(got), want);

    /// 断る前に本文を読み捨てる。
    private static async Task DrainBodyAsync(Stream s, HttpHead head, CancellationToken ct)
    {
        // With neither chunking nor a positive Content-Length nothing is read.
        if (head.Header("Transfer-Encoding")
                ?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true)
            await CopyChunkedAsync(s, Stream.Null, ct);
        else if (long.TryParse(head.Header("Content-Length"), out var l) && l > 0)
            await CopyExactAsync(s, Stream.Null, l, ct);
    }

    private static HttpClient NewClient() => new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private static (TcpListener listener, string url) CreateListener(string endpoint)
    {
        // The address from LiveReceiver.QrAddresses is preferred, and interface scanning is only a
        // fallback. The listener binds every IPv4 interface regardless.
        var ip = LiveReceiver.QrAddresses().FirstOrDefault() ?? GetLocalIpAddress();
        var lines = new StringBuilder();
        lines.AppendLine($"[LocalHttp] ローカルIP: {ip}");
        for (var i = 0; i < MaxPortRetry; i++)
        {
            var port = BasePort + i;
            var url = $"http://{ip}:{port}/{endpoint}";
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                return (listener, url);
            }
            catch (SocketException ex)
            {
                var line = $"  port {port}: {ex.GetType().Name}: {ex.Message}";
                lines.AppendLine(line);
                // A listener that failed to start is stopped before the next port is tried.
                listener.Stop();
            }
        }

        // The error names the whole tried range, 8765 to 8769.
        throw new LibraryTransferException(Str.Lib_ErrNoPort(BasePort, BasePort + MaxPortRetry - 1));
    }

    private static async Task<HttpHead?> ReadHeadAsync(Stream s, CancellationToken ct)
    {
        // The request line must split into at least three space-separated parts with an HTTP/
        // version third, as in POST /upload?key=ab HTTP/1.1; otherwise the result is null.
        var line = await ReadLineAsync(s, ct);
        if (line == null) return null;
        var parts = line.Split(' ');
        if (parts.Length < 3 || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
            return null;

        // Header names match case-insensitively, and a repeated header keeps only its last value.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The running total caps the request line plus headers at 16 KiB, on top of
        // ReadLineAsync's per-line limit.
        var total = line.Length;
        while (true)
        {
            var h = await ReadLineAsync(s, ct);
            if (h == null) return null;
            if (h.Length == 0) break; // 空行でヘッダー終わり
            total += h.Length;
            if (total > 16 * 1024) throw new InvalidDataException("ヘッダーが大きすぎる");
            var idx = h.IndexOf(':');
            // A line with no colon, or one that starts with a colon, is skipped.
            if (idx > 0) headers[h[..idx].Trim()] = h[(idx + 1)..].Trim();
        }

        // The query is split off so Path compares exactly with /upload or /download. The method is
        // upper-cased, so post still matches POST.
        var target = parts[1];
        var qs = "";
        var q = target.IndexOf('?');
        if (q >= 0) { qs = target[(q + 1)..]; target = target[..q]; }

        return new HttpHead(parts[0].ToUpperInvariant(), target, qs, headers);
    }

    /// 1 行読む。CRLF / LF のどちらでもよい。
    private static async Task<string?> ReadLineAsync(Stream s, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            // Reading one byte at a time consumes nothing past the head, so the body stays on the
            // stream for the handler. Each byte becomes a char directly.
            if (await s.ReadAsync(one, ct) == 0)
                return sb.Length == 0 ? null : throw new IOException("行の途中で切れた");
            if (one[0] == '\n') return sb.ToString();
            // Carriage returns are dropped wherever they appear, which is what lets both CRLF and
            // bare LF work.
            if (one[0] != '\r') sb.Append((char)one[0]);
            if (sb.Length > 8192) throw new InvalidDataException("行が長すぎる");
        }
    }

    /// ちょうど length バイトを写す。途中で切れたら IOException。
    private static async Task CopyExactAsync(Stream src, Stream dst, long length, CancellationToken ct)
    {
        // Each read asks for at most 80 KiB and never more than remains, so no bytes of a
        // following chunk are taken.
        var buf = new byte[80 * 1024];
        while (length > 0)
        {
            var n = await src.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, length)), ct);
            if (n == 0) throw new IOException("送り終える前に切れた");
            await dst.WriteAsync(buf.AsMemory(0, n), ct);
            length -= n;
        }
    }

    private static async Task CopyChunkedAsync(Stream src, Stream dst, CancellationToken ct)
    {
        while (true)
        {
            // Each chunk starts with a hex size, optionally followed by extensions. For example,
            // 1a;x=y means 26 bytes.
            var size = (await ReadLineAsync(src, ct))
                       ?? throw new IOException("チャンクの途中で切れた");
            var semi = size.IndexOf(';');
            if (!long.TryParse((semi >= 0 ? size[..semi] : size).Trim(),
                    System.Globalization.NumberStyles.HexNumber, null, out var len) || len < 0)
                throw new InvalidDataException("チャンクの大きさが読めない：" + size);
            // A zero-size chunk ends the body.
            if (len == 0)
            {
                // Skip trailers up to the empty line.
                while (!string.IsNullOrEmpty(await ReadLineAsync(src, ct))) { }

                break;
            }

            await CopyExactAsync(src, dst, len, ct);
            await ReadLineAsync(src, ct); // chunk 末尾の CRLF
        }
    }

    /// <summary>
    /// Every status reply declares an empty body and Connection: close, matching one request per
    /// connection.
    /// </summary>
    private static Task WriteStatusAsync(Stream s, int code, string reason, CancellationToken ct)
        => WriteAsciiAsync(s, $"HTTP/1.1 {code} {reason}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", ct);

    private static async Task WriteAsciiAsync(Stream s, string text, CancellationToken ct)
    {
        await s.WriteAsync(Encoding.ASCII.GetBytes(text), ct);
        await s.FlushAsync(ct);
    }

    /// <summary>
    /// Cleanup errors are swallowed so the original failure is the one that propagates.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// 動いているループバック以外の IPv4 アドレスを 1 つ返す。無ければ 127.0.0.1。
    private static string GetLocalIpAddress()
    {
        // The first interface that is up and not loopback wins, and within it the first IPv4
        // address. IPv6 addresses are skipped.
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up
                || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                    return addr.Address.ToString();
            }
        }

        return "127.0.0.1";
    }

    private sealed record HttpHead(
        string Method,
        string Path,
        string QueryString,
        Dictionary<string, string> Headers)
    {
        public string? Header(string name)
            => Headers.TryGetValue(name, out var value) ? value : null;

        /// <summary>
        /// Names and values are percent-decoded and the first match wins. A name with no = yields
        /// an empty string, and an absent name yields null.
        /// </summary>
        public string? Query(string name)
        {
            foreach (var pair in QueryString.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (Uri.UnescapeDataString(eq >= 0 ? pair[..eq] : pair) != name)
                    continue;
                return eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
            }

            return null;
        }
    }
}
