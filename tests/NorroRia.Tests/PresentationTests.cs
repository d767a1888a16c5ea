/*
 * Presentation packs: the Ed25519 check that every pack signature rests on, and pack downloads
 * from an https server the test runs on 127.0.0.1 (its certificate from a test CA handed over
 * through EVSALIA_PACK_TEST_CA): a cut-off download resumes, a revalidation answers 304, and a
 * plain http host is refused.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorroRia.Presentation;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace NorroRia.Tests;

public class PresentationTests
{
    [Fact]
    public void Ed25519_accepts_a_good_signature_and_refuses_a_tampered_message()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var msg = Encoding.UTF8.GetBytes("{\"format\":\"atoi-pres-1\"}");
        var signer = new Ed25519Signer();
        signer.Init(true, pair.Private);
        signer.BlockUpdate(msg, 0, msg.Length);
        var sig = signer.GenerateSignature();
        var pub = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();

        Assert.True(Ed25519Verify.Verify(pub, msg, sig));
        var tampered = (byte[])msg.Clone();
        tampered[3] ^= 1;
        Assert.False(Ed25519Verify.Verify(pub, tampered, sig));
        Assert.False(Ed25519Verify.Verify(pub, msg, sig[..63]));
    }

    [Fact]
    public async Task Download_from_an_http_host_is_refused()
    {
        var part = Path.Combine(Path.GetTempPath(), "pres_http_" + Guid.NewGuid().ToString("N"), "p.zip.part");
        var r = await PresFetch.DownloadAsync(new Uri("http://127.0.0.1:9/p.zip"), part, null, null, null, CancellationToken.None);
        Assert.Equal(PresFetch.Outcome.Refused, r.Outcome);
        Assert.Equal("http", r.Code);
    }

    [Fact]
    public async Task Download_resumes_a_cut_part_and_revalidation_answers_not_modified()
    {
        using var server = new PackServer();
        var body = new byte[200_000];
        new Random(7).NextBytes(body);
        server.Body = body;
        var dir = Path.Combine(Path.GetTempPath(), "pres_dl_" + Guid.NewGuid().ToString("N"));
        var part = Path.Combine(dir, "p.zip.part");
        var url = new Uri($"https://127.0.0.1:{server.Port}/p.zip");

        // The first answer stops after 50,000 bytes; the retry asks for the rest with a range.
        server.CutFirstAt = 50_000;
        var r = await PresFetch.DownloadAsync(url, part, null, null, null, CancellationToken.None);
        Assert.True(r.Outcome == PresFetch.Outcome.Done, r.Code + " " + r.Message);
        Assert.Equal(1, r.Resumes);
        Assert.Equal(body, File.ReadAllBytes(part));
        Assert.Contains("bytes=50000-", server.Ranges);
        Assert.Equal("\"v1\"", r.ETag);

        var again = await PresFetch.DownloadAsync(url, part + "2", r.ETag, r.LastModified, null, CancellationToken.None, revalidate: true);
        Assert.Equal(PresFetch.Outcome.NotModified, again.Outcome);
        Directory.Delete(dir, true);
    }

    /// <summary>An https server on 127.0.0.1 for one file, with ETag "v1", ranges and If-None-Match.</summary>
    sealed class PackServer : IDisposable
    {
        // Made (and the test CA handed over) before the first server, so before PresFetch's client.
        static readonly X509Certificate2 Leaf;
        static PackServer() => Leaf = MakeCertificates();
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public byte[] Body = [];
        public int CutFirstAt = -1;
        public readonly List<string> Ranges = new();

        public PackServer()
        {
            _listener.Start();
            _ = Task.Run(AcceptAsync);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        static X509Certificate2 MakeCertificates()
        {
            using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var caReq = new CertificateRequest("CN=Pack Test CA", caKey, HashAlgorithmName.SHA256);
            caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            Environment.SetEnvironmentVariable("EVSALIA_PACK_TEST_CA", Convert.ToBase64String(ca.Export(X509ContentType.Cert)));

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var cert = req.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(12), [1, 2, 3, 4]);
            using var withKey = cert.CopyWithPrivateKey(key);
            return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        }

        async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient c;
                try { c = await _listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => ServeAsync(c));
            }
        }

        async Task ServeAsync(TcpClient c)
        {
            using (c)
            using (var ssl = new SslStream(c.GetStream()))
            {
                await ssl.AuthenticateAsServerAsync(Leaf);
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && await ssl.ReadAsync(one) == 1) head.Append((char)one[0]);
                var lines = head.ToString().Split("\r\n");
                string? Header(string name) => lines.FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))?[(name.Length + 1)..].Trim();
                string status = "200 OK", extra = "";
                var body = Body.AsMemory();
                if (Header("If-None-Match") == "\"v1\"") { status = "304 Not Modified"; body = Memory<byte>.Empty; }
                else if (Header("Range") is { } range)
                {
                    lock (Ranges) Ranges.Add(range);
                    int from = int.Parse(range["bytes=".Length..].TrimEnd('-'));
                    status = "206 Partial Content";
                    extra = $"Content-Range: bytes {from}-{Body.Length - 1}/{Body.Length}\r\n";
                    body = Body.AsMemory(from);
                }
                var cut = Interlocked.Exchange(ref CutFirstAt, -1);
                var headers = $"HTTP/1.1 {status}\r\nETag: \"v1\"\r\nAccept-Ranges: bytes\r\n{extra}Content-Length: {(status.StartsWith("304") ? 0 : body.Length)}\r\nConnection: close\r\n\r\n";
                await ssl.WriteAsync(Encoding.ASCII.GetBytes(headers));
                await ssl.WriteAsync(cut >= 0 ? body[..cut] : body);
                await ssl.FlushAsync();
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
