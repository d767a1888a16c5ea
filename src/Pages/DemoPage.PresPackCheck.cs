/*
 * Runs an end-to-end self-test of receiving presentation packs and logs each result as an OK or NG
 * line, counting both. The ATOI_PACK_STEP environment variable picks the run: "make", "bg",
 * "overlay" and "domain" hand off to separate routines, and any other value runs the full check
 * against a test server rooted at ATOI_PACK_BASE. The full check parses links, installs or rejects
 * every server case from cases.json, exercises download behaviours and caching, then shared faces,
 * server diagnosis and the scenes panel. Cases share one storage area, so the order matters: packs
 * are deleted beforehand wherever a step needs a fresh download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Rbfx;
using NorroRia.Media;
using NorroRia.Presentation;
using NorroRia.Storage;
using NorroRia.Utilities;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using NorroRia.Audio;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>受け取るプレゼンの包みを、リンク・落とし方・置き場・欄まで通しで確かめる。</summary>
    private async Task RunPresPackCheckAsync()
    {
        // Numbers in the timing and size messages are formatted with the invariant culture, so
        // decimals always use a dot.
        var inv = CultureInfo.InvariantCulture;
        var ok = 0;
        var ng = 0;
        // Every result goes through this local function. It counts the result toward the OK/NG
        // totals in the final summary and logs the message with its prefix.
        void Check(bool pass, string message)
        {
            if (pass) ok++;
            else ng++;
            PackLog((pass ? "OK " : "NG ") + message);
        }
        // Finds the first element in this page's visual tree with the given AutomationId, or null
        // if there is none.
        Element? FindById(string id) => this.GetVisualTreeDescendants().OfType<Element>()
            .FirstOrDefault(e => e.AutomationId == id);

        // With no variable set, the full check runs.
        var step = Environment.GetEnvironmentVariable("ATOI_PACK_STEP") ?? "check";
        PackLog($"===== 包みの確認 開始：{step}・{DeviceInfo.Platform} {DeviceInfo.Model}・試しの認証局 {PresFetch.TestCaOn}・確かめの画面を飛ばす {PresAutoConfirm} =====");
        // Times the whole run for the closing summary line.
        var total = Stopwatch.StartNew();
        try
        {
            // The make step returns before staging is cleaned or a base URL is needed.
            if (step == "make")
            {
                await PresPackMakeAsync(Check);
                return;
            }
            // Staging is cleaned before any step that fetches from the server.
            PresPack.CleanStaging();
            var baseText = Environment.GetEnvironmentVariable("ATOI_PACK_BASE") ?? "";
            // A missing or relative base counts as one NG and ends the run; the finally block
            // still writes the summary.
            if (!Uri.TryCreate(baseText, UriKind.Absolute, out var root))
            {
                Check(false, "ATOI_PACK_BASE が無い（" + baseText + "）");
                return;
            }
            Uri Url(string path) => new Uri(root, path);
            // Every open through this helper passes false as the second argument. The later opens
            // that check Opened pass true.
            Task<PresOpenResult> Open(string path) =>
                OpenPresLinkAsync(new PresLink.Parsed(Url(path), null, "direct"), false);

            if (step == "bg")
            {
                await PresPackBackgroundAsync(Check, Url);
                return;
            }
            if (step == "overlay")
            {
                await PresPackOverlayAsync(Check, Url);
                return;
            }
            if (step == "domain")
            {
                await PresDomainCheckAsync(Check, Url);
                return;
            }

            // リンクの読み分け
            var packUrl = "https://example.com/a b/x.zip?sig=1&e=2";
            // The whole pack URL, including its space, "?" and "&" characters, is escaped into a
            // single u value, so sig and e stay part of the pack URL and are not read as link
            // parameters.
            var escaped = Uri.EscapeDataString(packUrl);
            // Each row gives a link, whether a bare URL is allowed, and the expected pack URL, or
            // null if the link must be refused. The rows expect the following: extra parameters
            // are ignored, the scheme is matched case-insensitively, and http inner URLs, a host
            // other than p, a missing u and lookalike schemes are refused. A bare https URL is
            // accepted only when allowed, and http, file and ftp are refused even then.
            var links = new (string Link, bool AllowDirect, string? Expected)[]
            {
                ("pocketactor://p?u=" + escaped + "&t=%E9%A1%8C", false, packUrl),
                ("pocketactor://p?u=" + escaped + "&zz=1", false, packUrl),
                ("PocketActor://p?u=" + escaped, false, packUrl),
                ("pocketactor://p?u=http%3A%2F%2Fexample.com%2Fx.zip", false, null),
                ("pocketactor://q?u=" + escaped, false, null),
                ("pocketactor://p?t=only", false, null),
                ("norroria://p?u=" + escaped + "&t=%E9%A1%8C", false, packUrl),
                ("norroria://p?u=http%3A%2F%2Fexample.com%2Fx.zip", false, null),
                ("norroria://q?u=" + escaped, false, null),
                ("pocketactorx://p?u=" + escaped, false, null),
                ("https://example.com/x.zip", true, "https://example.com/x.zip"),
                ("https://example.com/x.zip", false, null),
                ("http://example.com/x.zip", true, null),
                ("file:///etc/passwd", true, null),
                ("ftp://example.com/x.zip", true, null),
            };
            foreach (var (link, allowDirect, expected) in links)
            {
                var (parsed, reason) = PresLink.TryParse(link, allowDirect);
                // Both sides are compared as AbsoluteUri, so the raw space in packUrl and its
                // escaped %20 form compare equal.
                var pass = expected == null
                    ? parsed == null
                    : parsed?.PackUrl.AbsoluteUri == new Uri(expected).AbsoluteUri;
                Check(pass, $"リンク「{link}」（そのまま {allowDirect}）→ {parsed?.PackUrl.AbsoluteUri ?? "拒む：" + reason}");
            }
            // The Form value tells the two accepted link schemes apart.
            Check(PresLink.TryParse("pocketactor://p?u=" + escaped, false).Item1?.Form == "scheme"
                && PresLink.TryParse("norroria://p?u=" + escaped, false).Item1?.Form == "scheme_old",
                "新しい始まりは形 scheme・古い始まりは形 scheme_old");
            // Round trip: a link built by Make must parse back to the same pack URL and title.
            var made = PresLink.Make(new Uri(packUrl), "題", null);
            Check(PresLink.TryParse(made, false).Item1?.PackUrl.AbsoluteUri == new Uri(packUrl).AbsoluteUri
                && PresLink.TryParse(made, false).Item1?.Title == "題",
                "作った QR の形を読み戻せる（" + made + "）");

            // 置き場の一式
            var cases = await PresFetch.Client.GetFromJsonAsync<JsonObject>(Url("cases.json"));
            // A missing "cases" entry gives an empty list, which fails the next check. A "cases"
            // value that is not an array throws into the outer catch.
            var caseList = cases?["cases"]?.AsArray().OfType<JsonObject>().ToList()
                ?? new List<JsonObject>();
            PackLog($"一式 {caseList.Count} 個：{string.Join(" ", caseList.Select(c => c["id"]))}");
            Check(caseList.Count > 0, "cases.json を https で読めた");
            // Every received pack is deleted, so each case starts from an empty set of received
            // packs.
            foreach (var received in PresPack.List())
                PresPack.Delete(received.Key);

            foreach (var c in caseList)
            {
                // A case without id, path or expect throws here, and the catch ends the whole run.
                var id = c["id"]!.GetValue<string>();
                var path = c["path"]!.GetValue<string>();
                var expect = c["expect"]!.GetValue<string>();
                // The stored count before the open is compared afterwards to prove a refusal left
                // nothing behind.
                var before = PresStorageCount();
                var res = await Open(path);
                if (expect == "installed")
                {
                    // An install only passes if the scene's scene.json exists on disk.
                    Check(res.Outcome == "installed" && res.SceneId != null
                        && File.Exists(Path.Combine(SceneArchive.SceneDir(res.SceneId), "scene.json")),
                        string.Create(inv, $"{id}：置けた（{res.Outcome}・{res.Fetch?.Bytes} バイト・{res.Ms} ms）"));
                }
                else
                {
                    // For any other expectation, the refusal code must equal the expected string,
                    // and storage must be unchanged and consistent.
                    Check(res.Code == expect && PresStorageCount() == before && PresStorageConsistent(),
                        $"{id}：拒んだ（期待 {expect}・答え {res.Code ?? res.Outcome}・{res.Message}・何も置いていない {PresStorageCount() == before && PresStorageConsistent()}）");
                }
            }

            // 落とし方
            var small = cases?["small"]?.GetValue<string>() ?? "small.zip";
            // The server path prefixes pick a behaviour. On /cut/ the download must be resumed at
            // least once.
            var cut = await Open("/cut/" + small);
            Check(cut.Outcome == "installed" && cut.Fetch?.Resumes >= 1,
                $"途中で切れても続きから（試し {cut.Fetch?.Attempts} 回・続きから {cut.Fetch?.Resumes} 回）");
            var cutNoRange = await Open("/cutnorange/" + small);
            // Without Range support the download must restart: at least two attempts and no
            // resumes.
            Check(cutNoRange.Outcome == "installed" && cutNoRange.Fetch?.Attempts >= 2 && cutNoRange.Fetch?.Resumes == 0,
                $"Range に答えない置き場で切れたら頭から（試し {cutNoRange.Fetch?.Attempts} 回・続きから {cutNoRange.Fetch?.Resumes} 回）");
            var noLength = await Open("/nolength/" + small);
            Check(noLength.Outcome == "installed", "Content-Length の無い置き場でも置けた");
            var redirect3 = await Open("/redirect3/" + small);
            Check(redirect3.Outcome == "installed", "転送 3 回をたどって置けた");
            // Three redirects must be followed, but six must be refused with the code "redirects".
            var redirect6 = await Open("/redirect6/" + small);
            Check(redirect6.Code == "redirects", "転送 6 回は拒む（" + redirect6.Code + "）");
            var toHttp = await Open("/to_http/" + small);
            Check(toHttp.Code == "to_http", "http へ落ちる転送は拒む（" + toHttp.Code + "）");

            var httpUrl = new UriBuilder(Url("/ok/" + small)) { Scheme = "http", Port = -1 }.Uri;
            try
            {
                // The probe must throw FetchRefused. Any other exception type falls through to the
                // outer catch and ends the run.
                await PresFetch.ProbeAsync(httpUrl, CancellationToken.None);
                // Reaching this line means the probe did not refuse, which is counted as NG.
                Check(false, "");
            }
            catch (PresFetch.FetchRefused refused)
            {
                Check(refused.Code == "http", "http の URL は送らずに拒む（" + refused.Code + "）");
            }

            var fakeBig = await Open("/fake_big/" + small);
            // A null Fetch shows the oversized pack was refused before any download was recorded.
            Check(fakeBig.Code == "too_big" && fakeBig.Fetch == null,
                "見出しで 300MB を超える包みは落とさずに拒む（" + fakeBig.Code + "）");
            var slow = await Open("/slow/" + small);
            // Bytes per second times 8 divided by 1e6 gives Mbit/s: 125000 B/s is 1.00 Mbps, which
            // passes the below-2 test. A null Fetch makes the comparison false.
            Check(slow.Outcome == "installed" && slow.Fetch?.BytesPerSec * 8 / 1e6 < 2,
                string.Create(inv, $"遅い置き場（1Mbps）でも置けた（{slow.Fetch?.BytesPerSec * 8 / 1e6:0.00}Mbps・{slow.Ms} ms）"));

            // The pack is deleted so the first open downloads and the second can be answered with
            // 304.
            PresPack.Delete(PresPack.KeyOf(Url("/ok/" + small)));
            var okFirst = await Open("/ok/" + small);
            var okSecond = await Open("/ok/" + small);
            // The second open must report NotModified with no Fetch, meaning nothing was
            // downloaded.
            Check(okFirst.Outcome == "installed" && okSecond.NotModified && okSecond.Fetch == null,
                $"同じ URL の 2 回目は落とさない（1 回目 {okFirst.Outcome}・2 回目 {okSecond.Outcome}・304 {okSecond.NotModified}）");

            var etagFirst = await Open("/etag_changes/" + small);
            var etagSecond = await Open("/etag_changes/" + small);
            // When the ETag changes between opens, the second open must download again and get
            // more than zero bytes.
            Check(etagFirst.Outcome == "installed" && etagSecond.Outcome == "installed" && etagSecond.Fetch?.Bytes > 0, "");

            var flakyFirst = await Open("/flaky/" + small);
            var flakySecond = await Open("/flaky/" + small);
            // When the server cannot be reached on the second open, the pack must come from the
            // local copy.
            Check(flakyFirst.Outcome == "installed" && flakySecond.FromCache,
                $"置き場に届かなければ前に落とした物で（1 回目 {flakyFirst.Outcome}・2 回目 {flakySecond.Outcome}・手元から {flakySecond.FromCache}）");

            var badNameBase = cases?["badname_base"]?.GetValue<string>();
            // The certificate test runs only if cases.json names a second base. That base is
            // expected to present a certificate for a different name.
            if (!string.IsNullOrEmpty(badNameBase))
            {
                var badName = await OpenPresLinkAsync(
                    new PresLink.Parsed(new Uri(new Uri(badNameBase), "ok/" + small), null, "direct"), false);
                Check(badName.Code == "cert", $"名前の違う証明書は拒む（{badName.Code}・{badName.Message}）");
            }

            var medium = cases?["medium"]?.GetValue<string>();
            var large = cases?["large"]?.GetValue<string>();
            if (large != null)
            {
                // Deleted first so the logged timings measure a fresh download. 1048576 bytes make
                // one MiB.
                PresPack.Delete(PresPack.KeyOf(Url("/ok/" + large)));
                var big = await Open("/ok/" + large);
                Check(big.Outcome == "installed",
                    string.Create(inv, $"大きい包み（{big.Fetch?.Bytes / 1048576.0:0.0}MB）：落とす {big.Fetch?.Ms} ms・{big.Fetch?.BytesPerSec * 8 / 1e6:0}Mbps・確かめて置く {big.Install?.Ms} ms"));
            }

            // リンクから開いて再生する
            if (medium != null)
            {
                // The URL goes through Make and TryParse so this open takes the same path as a
                // scanned link.
                var mediumLink = PresLink.TryParse(PresLink.Make(Url("/ok/" + medium), null, null), false).Item1;
                var opened = await OpenPresLinkAsync(mediumLink, true);
                // Passes only if the opened scene became the page's open scene.
                Check(opened.Opened && _openSceneId == opened.SceneId,
                    $"リンクの形（{mediumLink.Form}）から開いた：{opened.Outcome}・{opened.Ms} ms・「{StatusLabel.Text}」");
                if (opened.Opened)
                {
                    // A received scene is view-only: editing is disabled, saving is refused, and
                    // it stays out of the scene list.
                    Check(!EditButton.IsEnabled, "受け取ったプレゼンは動きを編集できない");
                    var saved = await SaveSceneAsync();
                    Check(!saved, "受け取ったプレゼンは保存できない");
                    var (entries, _) = await SceneArchive.ListAsync(BundledSceneIds, 1000, null);
                    Check(entries.All(e => !PresPack.IsReceived(e.Id)), "受け取ったプレゼンは場面の一覧に出ない");

                    // The manual-slide flag is cleared while playback is measured and restored
                    // afterwards.
                    var manual = _slideManual;
                    _slideManual = false;
                    // The clock is reset and play is started only if it is not running. The loop
                    // then waits up to 8 s, in 100 ms steps, for 3 seconds of playback.
                    _clock = 0;
                    if (!_running)
                        OnPlayClicked(null, EventArgs.Empty);
                    var watch = Stopwatch.StartNew();
                    while (watch.ElapsedMilliseconds < 8000 && _clock < 3)
                        await Task.Delay(100);
                    Check(_clock >= 3, string.Create(inv, $"再生が進んだ（{_clock:0.0} 秒・{watch.ElapsedMilliseconds} ms）"));
                    if (_running)
                        OnStopClicked(null, EventArgs.Empty);
                    _slideManual = manual;

                    var faces = FaceDataStore.List();
                    PackLog($"開いている間の顔の一覧 {faces.Count} 件");
                    // With the bundled scene active, no private faces from received packs may be
                    // offered. The opened scene is made active again afterwards.
                    PresPack.SetActiveScene("pres_intro_5");
                    Check(PresPack.ActivePrivateItems("faces").Count == 0, "他の場面では受け取った包みの顔を探さない");
                    PresPack.SetActiveScene(opened.SceneId);
                }
            }

            // 顔だけの包み
            var faceAlone = cases?["face_alone"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(faceAlone))
            {
                PresPack.Delete(PresPack.KeyOf(Url("/ok/" + faceAlone)));
                // A pack holding only a face, opened fresh with the second argument true.
                var faceOpen = await OpenPresLinkAsync(new PresLink.Parsed(Url("/ok/" + faceAlone), null, "direct"), true);
                Check(faceOpen.Opened, $"顔だけの包みを開いた：{faceOpen.Outcome}・{faceOpen.Ms} ms・「{StatusLabel.Text}」");
                if (faceOpen.Opened)
                {
                    // Both sides use full paths, so differently written forms of the same
                    // directory still match.
                    var packFaces = PresPack.PrivateItemsOf(PresPack.KeyOf(Url("/ok/" + faceAlone)), "faces")
                        .Select(p => Path.GetFullPath(p)).ToList();
                    var face = _faceId == null ? null : FaceDataStore.List().FirstOrDefault(f => f.FaceId == _faceId);
                    Check(face != null && packFaces.Contains(Path.GetFullPath(face.DirectoryPath)),
                        $"顔は包みの中の物（{_faceId}・{face?.DirectoryPath ?? "見つからない"}）");
                    // When there is no face ID, "-" keeps Path.Combine from getting null. The
                    // user's own face store must not hold a face with the same ID.
                    Check(!Directory.Exists(Path.Combine(AppStoragePaths.Faces, _faceId ?? "-")),
                        "自分の顔の置き場に同じ ID の顔は無い");
                    if (face != null)
                    {
                        var source = Path.Combine(face.DirectoryPath, "source");
                        // The received face must have no original front photo but must have its
                        // base texture and frontalized data.
                        Check(!File.Exists(Path.Combine(source, "front.png")) && File.Exists(face.BaseTexturePath)
                            && File.Exists(Path.Combine(source, "front_frontalized.json")),
                            $"元の写真が無く、描く物はある（front.png {File.Exists(Path.Combine(source, "front.png"))}・face_base.png {File.Exists(face.BaseTexturePath)}・front_frontalized.json {File.Exists(Path.Combine(source, "front_frontalized.json"))}）");
                    }

                    var manual = _slideManual;
                    _slideManual = false;
                    _clock = 0;
                    if (!_running)
                        OnPlayClicked(null, EventArgs.Empty);
                    var watch = Stopwatch.StartNew();
                    // Same playback probe as above, with a 2-second target.
                    while (watch.ElapsedMilliseconds < 8000 && _clock < 2)
                        await Task.Delay(100);
                    Check(_clock >= 2, string.Create(inv, $"顔だけの包みも再生が進んだ（{_clock:0.0} 秒）"));
                    if (_running)
                        OnStopClicked(null, EventArgs.Empty);
                    _slideManual = manual;

                    // The export aspect is set to 16:9 for one still capture and then restored. A
                    // null result is logged as a failed capture.
                    var aspect = _exportAspect;
                    _exportAspect = VideoExportPlan.ParseAspect("16:9");
                    var still = await CaptureStillAsync();
                    _exportAspect = aspect;
                    PackLog("顔だけの包みの静止画：" + (still ?? "撮れない"));
                }
            }

            // 同じ顔を指す二つの包み
            var faceAloneFirst = cases?["face_alone"]?.GetValue<string>();
            // The second case is only read when the first exists. The section runs only with both.
            var faceAloneSecond = string.IsNullOrEmpty(faceAloneFirst) ? null : cases?["face_alone2"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(faceAloneFirst) && !string.IsNullOrEmpty(faceAloneSecond))
            {
                var key1 = PresPack.KeyOf(Url("/ok/" + faceAloneFirst));
                var key2 = PresPack.KeyOf(Url("/ok/" + faceAloneSecond));
                // Both packs are deleted so the shared face count starts from its state without
                // them.
                PresPack.Delete(key1);
                PresPack.Delete(key2);
                // Counts second-level directories under the shared faces folder. A missing folder
                // counts as zero.
                Func<List<string>> sharedFaces = () =>
                {
                    var facesDir = Path.Combine(PresPack.SharedPrivateDir, "faces");
                    if (!Directory.Exists(facesDir))
                        return new List<string>();
                    return Directory.EnumerateDirectories(facesDir)
                        .SelectMany(dir => Directory.EnumerateDirectories(dir)).ToList();
                };
                var facesBefore = sharedFaces().Count;
                var firstOpen = await Open("/ok/" + faceAloneFirst);
                var facesAfterFirst = sharedFaces().Count;
                var secondOpen = await Open("/ok/" + faceAloneSecond);
                var facesAfterSecond = sharedFaces().Count;
                var items1 = PresPack.ReadPrivateList(key1).Where(i => i.Kind == "faces").ToList();
                var items2 = PresPack.ReadPrivateList(key2).Where(i => i.Kind == "faces").ToList();
                // Installing the first pack must add exactly one shared face, and the second,
                // which uses the same face, must add none.
                Check(firstOpen.Outcome == "installed" && secondOpen.Outcome == "installed"
                    && facesAfterFirst == facesBefore + 1 && facesAfterSecond == facesAfterFirst,
                    $"同じ顔の包みを 2 つ受け取ると置き場の顔は 1 つ（前 {facesBefore}・1 本目の後 {facesAfterFirst}・2 本目の後 {facesAfterSecond}・注「{string.Join(" / ", (IEnumerable<string>)secondOpen.Install?.Notes ?? Array.Empty<string>())}」）");
                // Each pack must list exactly one face item and both items must be equal. The item
                // must live in the shared directory, and neither pack may have its own private
                // folder.
                Check(items1.Count == 1 && items2.Count == 1 && items1[0] == items2[0]
                    && Directory.Exists(PresPack.SharedItemDir(items1[0]))
                    && !Directory.Exists(Path.Combine(PresPack.ReceivedDir, key1, "private"))
                    && !Directory.Exists(Path.Combine(PresPack.ReceivedDir, key2, "private")),
                    "2 つの包みが同じ顔を指す（" + (items1.Count == 1
                        ? $"{items1[0].Id.Substring(0, 8)}…・ハッシュ {items1[0].Hash.Substring(0, 8)}…・{items1[0].Size:N0} バイト"
                        : "なし") + "）");

                var receivedPair = PresPack.List().Where(r => r.Key == key1 || r.Key == key2).ToList();
                var used = PresPack.UsedBytes(receivedPair);
                var separate = receivedPair.Sum(x => x.Bytes);
                var shared = PresPack.ReadPrivateList(key1).Intersect(PresPack.ReadPrivateList(key2)).Sum(x => x.Size);
                // Storage use counts a shared item once. For example, two 10,000,000-byte packs
                // sharing a 4,000,000-byte face must report 16,000,000 used, not 20,000,000.
                Check(receivedPair.Count == 2 && items1.Count == 1 && used == separate - shared,
                    string.Create(inv, $"置き場の大きさは分け合う私物を 1 回だけ数える（{used:N0}・別々なら {separate:N0}・分け合う {shared:N0} バイト）"));

                // After the second pack is removed, the face must still serve the first: its
                // shared directory remains and it is listed for the active scene.
                PresPack.Delete(key2);
                PresPack.SetActiveScene(PresPack.SceneIdOf(key1));
                var kept = items1.Count == 1 && Directory.Exists(PresPack.SharedItemDir(items1[0]))
                    && PresPack.ActivePrivateItems("faces").Count == 1
                    && FaceDataStore.List().Any(f => Path.GetFullPath(f.DirectoryPath)
                        .StartsWith(Path.GetFullPath(PresPack.SharedItemDir(items1[0])), StringComparison.Ordinal));
                // The page's open scene is made active again before the result is recorded.
                PresPack.SetActiveScene(_openSceneId);
                Check(kept, "");
                PresPack.Delete(key1);
                // Once both packs are deleted, the shared face count must return to its starting
                // value.
                Check(sharedFaces().Count == facesBefore, $"両方消すと置き場の顔も消える（{sharedFaces().Count}・前 {facesBefore}）");
                // The first pack is installed again, so it stays received for the later panel
                // checks.
                await Open("/ok/" + faceAloneFirst);
            }

            // 置き場の診断
            var diagCases = new (string Path, Func<PresDiagnose.Report, bool> Pass)[]
            {
                ("/ok/" + small, rep => rep.Ng == 0 && rep.Rows.Count == 8),
                ("/norange/" + small, rep => rep.Rows.Any(x => x.No == 4 && x.Level == PresDiagnose.Level.Warn) && rep.Ng == 0),
                ("/nolength/" + small, rep => rep.Rows.Any(x => x.No == 3 && x.Level == PresDiagnose.Level.Warn)),
                ("/to_http/" + small, rep => rep.Rows.Any(x => x.No == 2 && x.Level == PresDiagnose.Level.Ng)),
                ("/ok/" + (cases?["diag_bad"]?.GetValue<string>() ?? "bad_hash.zip"),
                    rep => rep.Rows.Any(x => x.No == 6 && x.Level == PresDiagnose.Level.Ng)),
            };
            // Each case pairs a server path with a test on the report. It expects eight rows and
            // no NG for a good server, a Warn on row 4 without Range, a Warn on row 3 without a
            // length, an NG on row 2 for an http redirect, and an NG on row 6 for a bad pack.
            foreach (var (diagPath, pass) in diagCases)
            {
                var report = await PresDiagnose.RunAsync(Url(diagPath), 30, 100, _motions, _wigFiles, null, CancellationToken.None);
                PackLog($"診断 {diagPath}（{report.Ms} ms）：\n{report.Text()}");
                Check(pass(report), $"診断 {diagPath}：NG {report.Ng}・注意 {report.Warn}");
            }

            // 場面の欄
            await OpenScenesPanelAsync();
            // The panel must offer its three pack actions, found by AutomationId.
            Check(FindById("pres_open_url") != null && FindById("pres_make_qr") != null && FindById("pres_diag") != null,
                "欄に URL から開く・QR を作る・置き場を確かめる");
            // Counts one row button per received pack, leaving out the delete buttons that share
            // the prefix.
            var rowCount = ScenesPanel.GetVisualTreeDescendants().OfType<Button>()
                .Count(b => (b.AutomationId?.StartsWith("pres_recv_", StringComparison.Ordinal) ?? false)
                    && !b.AutomationId.StartsWith("pres_recv_delete_", StringComparison.Ordinal));
            Check(rowCount == PresPack.List().Count && rowCount > 0,
                $"受け取ったプレゼンの行 {rowCount}（置き場 {PresPack.List().Count}）");
            await SelectSceneRowAsync("pres_intro_5");
            Check(FindById("scenes_pres_pack") != null, "選んだ場面に「プレゼンの包みを作る」");

            // The entry text is set and the section rebuilt before the QR is made from it.
            _presUrlText = Url("/ok/" + (medium ?? small)).AbsoluteUri;
            BuildPresSection();
            await PresMakeQrAsync();
            // Item1 holds the link and Item3 the image path. The image must exist and not be
            // empty, and the link must parse back to the entered URL.
            Check(_presQr is { } qr && File.Exists(qr.Item3) && new FileInfo(qr.Item3).Length > 0
                && PresLink.TryParse(qr.Item1, false).Item1?.PackUrl.AbsoluteUri == _presUrlText,
                $"QR を作った（{_presQr?.Item1}・{_presQr?.Item3}）");
            await PresDiagnoseFromEntryAsync();
            Check(_presDiagText?.Contains("NG 0", StringComparison.Ordinal) ?? false, "欄から置き場を確かめた（NG 0）");
            // An http URL typed into the entry must be refused with a visible message that
            // mentions https.
            _presUrlText = "http://example.com/x.zip";
            await PresOpenFromEntryAsync();
            Check(ScenesProblems.IsVisible && ScenesProblems.Text.Contains("https", StringComparison.Ordinal),
                "欄に http を入れると理由を出す（" + ScenesProblems.Text + "）");
            OnScenesBackClicked(null, EventArgs.Empty);

            Check(PresStorageConsistent(), "");
            // Passes when the partial folder is gone or empty.
            Check(!Directory.Exists(PresPack.PartialDir) || !Directory.EnumerateFiles(PresPack.PartialDir).Any(),
                "落としかけの物が残っていない");
            PackLog($"受け取ったプレゼン {PresPack.List().Count} 件：{string.Join(" ", PresPack.List().Select(x => x.Title + "（" + x.Key + "）"))}");
        }
        catch (Exception ex)
        {
            // Any exception counts as one NG and skips all remaining checks.
            Check(false, $"例外：{ex}");
        }
        finally
        {
            // Runs on every exit, including early returns, so the summary always shows the OK and
            // NG totals, the elapsed time and memory use.
            EdgeWatchSummary("包みの確認");
            PackLog(string.Create(inv, $"===== 包みの確認 終わり：OK {ok}・NG {ng}・{total.Elapsed.TotalSeconds:0.0} 秒・{ProcessMemory.Describe()} ====="));
        }
    }
}
