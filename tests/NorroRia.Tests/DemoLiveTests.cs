// The Create screen's second half as the program runs it: the remote board (LiveBoardPage and its
// client) against a desk on 127.0.0.1, presentation pack signatures under a test root (the https
// server and keys that PaidJobsTests' pack and live tests use), and the page's self-checks of the
// preparation guide, the free-tier export settings and the standing-spot limits.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using NorroRia.LiveNet;
using NorroRia.LiveStream;
using NorroRia.Motion.Live;
using NorroRia.Presentation;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NorroRia.Tests;

public class DemoLiveTests
{
    [Fact]
    public async Task TheRemoteBoardTurnsSlidesAndStopsTheDeskWithALongHold()
    {
        // The desk: a live receiver whose state follows the board's commands.
        using var loop = new LiveSolveLoop(MotionTests.Assets(), _ => new LiveOptions());
        await using var desk = new LiveReceiver("k3y", loop, Directory.CreateTempSubdirectory("desk").FullName, "t");
        desk.Start(0);
        int slide = 1, rev = 1;
        var cmds = new List<string>();
        void Publish(string live) => desk.PublishState($$"""{"live":"{{live}}","slides":true,"slide":{{slide}},"rev":{{rev++}},"stoppedBy":"board"}""");
        desk.BoardChanged += (_, _, on) => { if (on) Publish("live"); };
        desk.BoardCommand += c =>
        {
            lock (cmds) cmds.Add(c.Cmd);
            if (c.Cmd == "next") slide++;
            if (c.Cmd == "prev") slide--;
            Publish(c.Cmd == "stop" ? "stopped" : "live");
        };

        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-live-board"), ("ATOI_AUTORUN", "demo-live-board"),
            ("EVSALIA_LIVE_LINK", LiveLink.Make(["127.0.0.1"], desk.Port, "k3y", "desk")),
            ("ATOI_BOARD_STEPS", "2"), ("ATOI_BOARD_SHORT", "2"), ("ATOI_BOARD_LONG", "1"), ("ATOI_BOARD_WAIT", "20"));
        var result = run.WaitFor("[LiveBoard] 結果", 80);
        run.Quit();

        Assert.Contains("長い押しで止まった 1/1", result);
        Assert.Contains(run.Lines, l => l.StartsWith("[LiveBoard] ① めくり 7 回：効いた 7"));
        lock (cmds)
        {
            Assert.Equal(2, cmds.Count(c => c == "next"));
            Assert.Equal(2, cmds.Count(c => c == "prev"));
            Assert.Equal(3, cmds.Count(c => c == "view"));
            Assert.Contains("stop", cmds);
        }
    }

    [Fact]
    public void TheNarrationPanelSplitsAGivenTakeIntoItsScriptLines()
    {
        // A fresh data folder: opening the panel places the bundled demo_record there first.
        var data = Directory.CreateTempSubdirectory("rec").FullName;
        var dir = Path.Combine(data, "NorroRia", "scenes", "demo_record");
        using var run = new AppRun(("EVSALIA_AUTORUN", "demo-record"), ("ATOI_AUTORUN", "demo-record"), ("XDG_DATA_HOME", data),
            ("EVSALIA_RECORD_WAV", Path.Combine(AppContext.BaseDirectory, "scenes", "demo_narrated.narration.wav")));
        run.WaitFor("[Record] ===== 録音の確認 終わり", 80);
        run.Quit();
        Assert.Contains(run.Lines, l => l.StartsWith("[Record] 録音アプリを開いた（scene_id=demo_record・narration.wav・2 文）"));
        Assert.Contains(run.Lines, l => l.StartsWith("[Record]   caption narration/s2"));
        Assert.True(File.Exists(Path.Combine(dir, "narration.wav")));
    }

    /// <summary>An https server on 127.0.0.1 for whole files by name, its certificate from a test CA (base64 in Ca).</summary>
    internal sealed class FileHost : IDisposable
    {
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly X509Certificate2 _leaf;
        public readonly Dictionary<string, byte[]> Files = new();
        public readonly string Ca;

        public FileHost()
        {
            using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var caReq = new CertificateRequest("CN=Test CA", caKey, HashAlgorithmName.SHA256);
            caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var ca = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            Ca = Convert.ToBase64String(ca.Export(X509ContentType.Cert));
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(IPAddress.Loopback);
            req.CertificateExtensions.Add(san.Build());
            using var cert = req.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(12), [7]);
            using var withKey = cert.CopyWithPrivateKey(key);
            _leaf = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    _ = Task.Run(() => ServeAsync(c));
                }
            });
        }

        public Uri Url(string name) => new($"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{name}");

        async Task ServeAsync(TcpClient c)
        {
            using (c)
            using (var ssl = new SslStream(c.GetStream()))
            {
                await ssl.AuthenticateAsServerAsync(_leaf);
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && await ssl.ReadAsync(one) == 1) head.Append((char)one[0]);
                var name = head.ToString().Split(' ')[1].TrimStart('/');
                var body = Files.GetValueOrDefault(name);
                await ssl.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(body is null ? "404 Not Found" : "200 OK")}\r\nContent-Length: {body?.Length ?? 0}\r\nConnection: close\r\n\r\n"));
                await ssl.WriteAsync(body ?? []);
            }
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>An Ed25519 key: its public half and a signer.</summary>
    internal static (byte[] Public, Func<string, string> Sign) Key()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return (((Ed25519PublicKeyParameters)pair.Public).GetEncoded(), text =>
        {
            var signer = new Ed25519Signer();
            signer.Init(true, pair.Private);
            var m = Encoding.UTF8.GetBytes(text);
            signer.BlockUpdate(m, 0, m.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        });
    }

    static JsonObject Cert(string id, string kind, byte[] key, string issuer, Func<string, string> issuerSign)
    {
        var c = new PresSign.Cert(id, kind, kind, key, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), issuer, []);
        return new JsonObject
        {
            ["format"] = PresSign.CertFormat, ["id"] = id, ["kind"] = kind, ["name"] = kind, ["public_key"] = Convert.ToBase64String(key),
            ["not_before"] = PresSign.Iso(c.NotBefore), ["not_after"] = PresSign.Iso(c.NotAfter), ["issuer"] = issuer, ["signature"] = issuerSign(c.SignedText()),
        };
    }

    /// <summary>A signature.json for the manifest, by an issuer of the kind under an intermediate of the given root.</summary>
    static JsonObject Signature(byte[] manifest, byte[] rootKey, Func<string, string> rootSign, string kind, DateTimeOffset at, DateTimeOffset until)
    {
        var (mid, midSign) = Key();
        var (issuer, issuerSign) = Key();
        var sha = Convert.ToHexString(SHA256.HashData(manifest)).ToLowerInvariant();
        return new JsonObject
        {
            ["format"] = PresSign.SigFormat, ["manifest_sha256"] = sha, ["signer"] = "iss1",
            ["signed_at"] = PresSign.Iso(at), ["expires"] = PresSign.Iso(until),
            ["signature"] = issuerSign(PresSign.PackSignedText(sha, "iss1", at, until)),
            ["chain"] = new JsonArray(Cert("iss1", kind, issuer, "mid1", midSign), Cert("mid1", "intermediate", mid, PresSign.KeyId(rootKey), rootSign)),
        };
    }

    /// <summary>The pack with an org's signature.json under the given root.</summary>
    internal static byte[] Signed(byte[] pack, byte[] rootKey, Func<string, string> rootSign)
    {
        using var m = new MemoryStream();
        m.Write(pack);
        using (var zip = new ZipArchive(m, ZipArchiveMode.Update, true))
        {
            using var manifest = new MemoryStream();
            using (var e = zip.GetEntry("manifest.json")!.Open()) e.CopyTo(manifest);
            var sig = Signature(manifest.ToArray(), rootKey, rootSign, "org", DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(10));
            using var w = new StreamWriter(zip.CreateEntry(PresSign.SignatureFileName).Open());
            w.Write(sig.ToJsonString());
        }
        return m.ToArray();
    }

    [Fact]
    public void APackSignatureHoldsOnlyUnderAKnownRootWithinItsTimesAndUnchanged()
    {
        var (root, rootSign) = Key();
        var manifest = Encoding.UTF8.GetBytes("""{"format":"atoi-pres-1"}""");
        var now = DateTimeOffset.UtcNow;
        byte[] Sig(string kind, DateTimeOffset until) => Encoding.UTF8.GetBytes(Signature(manifest, root, rootSign, kind, now.AddHours(-1), until).ToJsonString());
        string? Code(byte[] sig, DateTimeOffset at) => PresSign.Verify(manifest, sig, at).Refused?.Code;
        var good = Sig("org", now.AddDays(10));

        // Without the test root set, the chain ends at a root the app does not know.
        Assert.Equal("sig_chain", Code(good, now));
        Environment.SetEnvironmentVariable("ATOI_SIGN_TEST_ROOT", Convert.ToBase64String(root));
        try
        {
            var info = PresSign.Verify(manifest, good, now).Info;
            Assert.Equal((PresSign.KeyId(root), "org"), (info?.Root, info?.Kind));
            Assert.Equal("sig_expired", Code(good, now.AddDays(11)));
            Assert.Equal("sig_not_yet", Code(good, now.AddDays(-3)));
            // A signed field changed afterwards, or a manifest other than the one signed.
            Assert.Equal("sig_bad", Code(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(good).Replace(PresSign.Iso(now.AddDays(10)), PresSign.Iso(now.AddDays(20)))), now));
            Assert.Equal("sig_mismatch", PresSign.Verify(Encoding.UTF8.GetBytes("{}"), good, now).Refused?.Code);
            // A pack may not outlive its issuer; a service signs as an org does.
            Assert.Equal("sig_chain", Code(Sig("org", now.AddDays(40)), now));
            Assert.Null(Code(Sig("service", now.AddDays(29)), now));
        }
        finally { Environment.SetEnvironmentVariable("ATOI_SIGN_TEST_ROOT", null); }
    }

    [Fact]
    public void APresentationLinkCarriesAnHttpsPackAndOtherFormsAreRefused()
    {
        var pack = new Uri("https://127.0.0.1:8443/a b/p.zip");
        foreach (var made in new[] { PresLink.MakeScheme(pack, "題"), PresLink.Make(pack, "題"), "norroria://p?u=" + Uri.EscapeDataString(pack.AbsoluteUri) })
        {
            var (link, why) = PresLink.TryParse(made, false);
            Assert.True(link?.PackUrl == pack, made + " " + why);
            Assert.True(PresLink.IsForUs(made));
        }
        // A pack over http, a link of ours without its fragment, and a bare pack address from outside.
        Assert.Contains("https", PresLink.TryParse("pocketactor://p?u=http%3A%2F%2F127.0.0.1%2Fp.zip", false).Reason);
        Assert.Null(PresLink.TryParse("https://" + PresLink.OurDomain + "/p?u=" + Uri.EscapeDataString(pack.AbsoluteUri), false).Ok);
        Assert.Null(PresLink.TryParse(pack.AbsoluteUri, false).Ok);
        Assert.Equal("direct", PresLink.TryParse(pack.AbsoluteUri, true).Ok?.Form);
        Assert.False(PresLink.IsForUs(pack.AbsoluteUri));
    }

    /// <summary>The page's own self-checks of a job, each from the start on its ATOI_AUTORUN switch.</summary>
    [Theory]
    // The live preparation guide: every banner fits its band (the live stage scene behind it).
    [InlineData("demo-live-prep-text", "[PrepText] まとめ：", "NG 0")]
    // The export settings held to the free tier: 720p and the watermark, whatever was chosen.
    [InlineData("demo-export-ui", "[ExportUI] 確認画面：", "Fast 720p・Length: all (10.0 s)・Audio: on・Watermark: on")]
    // The standing-spot limits: the actor's spot of the narrated scene can be stood on.
    [InlineData("demo-set", "[Place] h165_muscular：立ち位置", "判定 立てる")]
    // Slide playback: the slide shown while playing is the one its time gives.
    [InlineData("demo-slides", "[Slides] 再生の道：", "OK")]
    // Captions: each script line drawn in its time, inside the band, at every export aspect.
    [InlineData("demo-captions", "[Captions] ===== 字幕の確認 終わり", "NG 0 件")]
    public void ASelfCheckOfTheCreatePageRunsItsJob(string mode, string line, string expected)
    {
        using var run = new AppRun(("EVSALIA_AUTORUN", mode), ("ATOI_AUTORUN", mode));
        var got = run.WaitFor(line, 80);
        run.Quit();
        Assert.Contains(expected, got);
    }
}
