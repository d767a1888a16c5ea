/*
 * Fetches packages over HTTPS through one shared client that follows redirects itself, so it can
 * check and record the scheme of every hop. SendAsync follows up to MaxRedirects hops and returns
 * the final response, which the caller must dispose. ProbeAsync uses SendAsync to learn the
 * length, range support and validators, and falls back from HEAD to a one-byte ranged GET.
 * DownloadAsync runs the download core on the thread pool. When the environment supplies a test
 * CA, validation also accepts chains rooted in it, as long as the host name matches.
 */
using System.Net; using System.Security.Authentication; using System.Net.Security; using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers; using System.Security.Cryptography; using System.Diagnostics;
namespace NorroRia.Presentation;

public static partial class PresFetch
{
    public const int MaxRedirects = 5;
    private static HttpClient? _client;
    /// <summary>
    /// Created on first use and then reused, so every request shares the handler settings below.
    /// </summary>
    public static HttpClient Client => _client ??= Create();

    private static HttpClient Create()
    {
        // Automatic redirects are off so SendAsync sees each hop and can refuse a switch to http.
        // Decompression is off so lengths and byte ranges refer to the body as received.
        HttpClientHandler h = new() { AllowAutoRedirect=false, AutomaticDecompression=DecompressionMethods.None };
        X509Certificate2? ca = TestCa();
        if (ca is not null)
            h.ServerCertificateCustomValidationCallback = (msg, cert, _, errors) =>
            {
                // A certificate that passes normal validation is accepted, and a name mismatch is
                // never rescued by the test CA.
                if (errors == SslPolicyErrors.None) return true;
                if (cert is null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) return false;
                string host = msg.RequestUri?.Host ?? ""; if (host.Length == 0) return false;
                using X509Certificate2 leaf = X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert));
                if (!leaf.MatchesHostname(host)) return false;
                using X509Chain chain = new() { ChainPolicy={ TrustMode=X509ChainTrustMode.CustomRootTrust, RevocationMode=X509RevocationMode.NoCheck } };
                chain.ChainPolicy.CustomTrustStore.Add(ca);
                return chain.Build(leaf);
            };
        // Requests have no client timeout, so time limits come only from the cancellation token.
        return new HttpClient(h) { Timeout=Timeout.InfiniteTimeSpan };
    }
    private static X509Certificate2? TestCa()
    { string? b = Environment.GetEnvironmentVariable("EVSALIA_PACK_TEST_CA"); if (b is null || b.Length==0) return null;
      try { return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(b)); } catch { return null; } }
    /// <summary>
    /// Reads the environment again on every access.
    /// </summary>
    public static bool TestCaOn => TestCa() is not null;

    public sealed record Hop(Uri Url, int Status);
    public sealed class FetchRefused:Exception { public FetchRefused(string code,string message):base(message){Code=code;} public string Code{get;} }

    public static async Task<(HttpResponseMessage Resp, List<Hop> Hops, long Ttfb)> SendAsync(HttpMethod method, Uri url, Action<HttpRequestHeaders>? headers, CancellationToken ct)
    {
        List<Hop> hops = new(); Uri current = url; Stopwatch sw = Stopwatch.StartNew();
        // i counts hops, so an http URL is coded "http" on the first request and "to_http" after a
        // redirect.
        for (int i=0; ; i++)
        {
            if (current.Scheme != Uri.UriSchemeHttps) throw new FetchRefused(i==0?"http":"to_http", i==0?"置き場が https ではありません（http は使えません）":"置き場が https から http へ転送しています");
            HttpRequestMessage req = new(method, current); headers?.Invoke(req.Headers);
            HttpResponseMessage resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            int status = (int)resp.StatusCode;
            hops.Add(new Hop(current, status));
            // A redirect status without a Location header is returned as the final response.
            if ((status==301 || status==302 || status==303 || status==307 || status==308) && resp.Headers.Location is Uri loc)
            {
                // With MaxRedirects at 5, the redirects at i=0..4 are followed and a sixth one
                // (i=5, 6>5) throws.
                resp.Dispose(); if (i+1>MaxRedirects) throw new FetchRefused("redirects", $"置き場の転送が多すぎます（{MaxRedirects} 回まで）");
                // A relative Location is resolved against the URL that returned it.
                current = loc.IsAbsoluteUri ? loc : new Uri(current, loc);
                // Only 303 turns the request into a GET; the other redirects keep the method, and
                // the header callback runs again on every hop.
                if (status==303) method = HttpMethod.Get;
                continue;
            }
            // Ttfb covers all hops, from the first send to the final response headers.
            return (resp, hops, sw.ElapsedMilliseconds);
        }
    }

    public sealed record Probe(Uri FinalUrl, int Redirects, long? Length, bool AcceptRanges, string? ETag, string? LastModified, long TtfbMs, int Status);

    public static async Task<Probe> ProbeAsync(Uri url, CancellationToken ct)
    {
        (HttpResponseMessage r1, List<Hop> h1, long t1) = await SendAsync(HttpMethod.Head, url, null, ct);
        using (r1) { if (r1.IsSuccessStatusCode) return new Probe(h1[^1].Url, h1.Count-1, r1.Content.Headers.ContentLength, AcceptsRanges(r1), ETagOf(r1), LastModOf(r1), t1, (int)r1.StatusCode);
                     // Only 403, 405 and 501 lead to the GET fallback; any other failure throws
                     // here.
                     if (r1.StatusCode!=HttpStatusCode.Forbidden && r1.StatusCode!=HttpStatusCode.MethodNotAllowed && r1.StatusCode!=HttpStatusCode.NotImplemented) throw new FetchRefused("status", $"置き場が {(int)r1.StatusCode} を返しました（{r1.ReasonPhrase}）"); }
        (HttpResponseMessage r2, List<Hop> h2, long t2) = await SendAsync(HttpMethod.Get, url, h => h.Range = new RangeHeaderValue(0,0), ct);
        using (r2)
        { if (!r2.IsSuccessStatusCode) throw new FetchRefused("status", $"置き場が {(int)r2.StatusCode} を返しました（{r2.ReasonPhrase}）");
          // A 206 takes its total from Content-Range, so "bytes 0-0/1048576" gives 1048576. A 200
          // sends the whole body and uses Content-Length.
          long? total = (int)r2.StatusCode==206 ? r2.Content.Headers.ContentRange?.Length : r2.Content.Headers.ContentLength;
          return new Probe(h2[^1].Url, h2.Count-1, total, (int)r2.StatusCode==206 || AcceptsRanges(r2), ETagOf(r2), LastModOf(r2), t2, (int)r2.StatusCode); }
    }
    private static bool AcceptsRanges(HttpResponseMessage r) => r.Headers.AcceptRanges.Contains("bytes");
    private static string? ETagOf(HttpResponseMessage r) => r.Headers.ETag?.ToString();
    /// <summary>
    /// "R" formats the date as RFC 1123, the form used in HTTP date headers.
    /// </summary>
    private static string? LastModOf(HttpResponseMessage r) => r.Content.Headers.LastModified is { } d ? d.ToString("R") : null;

    public sealed record Progress(long Done, long? Total, double BytesPerSec, int Attempt);
    public enum Outcome { Done, NotModified, Refused, Failed, Cancelled }
    public sealed record Result(Outcome Outcome, string Code, string Message, string PartPath, long Bytes, Uri FinalUrl, string? ETag, string? LastModified, int Attempts, int Resumes, long Ms, double BytesPerSec);
    public static readonly TimeSpan[] RetryDelays = { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4) };

    /// <summary>
    /// The default limit is 300 MiB, or 314,572,800 bytes.
    /// </summary>
    public static Task<Result> DownloadAsync(Uri url, string partPath, string? cachedETag, string? cachedLastModified, IProgress<Progress>? progress, CancellationToken ct,
        long maxBytes=300L*1024*1024, bool revalidate=false)
        => Task.Run(() => DownloadCoreAsync(url, partPath, cachedETag, cachedLastModified, progress, ct, maxBytes, revalidate), CancellationToken.None);

    internal static string Inner(Exception ex)
    {
        Exception inner = ex; while (inner.InnerException is { } next) inner = next;
        // For an exception that wraps an inner error, the message reads "outer message / innermost
        // message".
        return !ReferenceEquals(inner, ex) ? $"{ex.Message} / {inner.Message}" : ex.Message;
    }
    internal static bool IsCertError(Exception ex)
    {
        // Walks the whole chain. "certificate" and "trust" match in any case, while "SSL" and
        // "TLS" must match exactly.
        for (Exception? e=ex; e!=null; e=e.InnerException)
            if (e is AuthenticationException || e.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase) || e.Message.Contains("SSL", StringComparison.Ordinal) || e.Message.Contains("TLS", StringComparison.Ordinal) || e.Message.Contains("trust", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
