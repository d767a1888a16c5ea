/*
 * Runs the demo page's diagnostics. Scrubbing the scene slider stops playback and moves the clock.
 * An automatic check picks body, makeup and wig from environment variables, assembles the avatar
 * and saves photos from fixed angles into a freshly emptied folder under ShotRoot. RigidCheck and
 * CardsCheckAsync step the shared _player, _animator and _scene through the scene and log how
 * rigid items and the first card move. Both leave the scene posed at whatever time they sampled
 * last. Shots try RbfxBridge.SaveVisualProof first and fall back to SaveAspectStillAsync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    void OnSceneSliderChanged(object sender, ValueChangedEventArgs e)
    {
        // The _sliderFromCode guard keeps programmatic slider updates from pausing playback, so
        // only a user scrub reaches the steps below.
        if (_sliderFromCode || _player is null) return;
        _running = false;
        PauseAudio();
        PlayButton.Text = Str.Common_Play;
        PresenterReset();
        // The clock is set after playback is stopped and the presenter is reset, so playback
        // cannot overwrite the scrubbed time.
        _clock = e.NewValue;
    }

    // 環境変数が空欄ならそのまま、「none」なら -1、名前の一部に合うものがあればその番号、合うものが無ければ記録して既定のまま。
    static int PickIndex(IReadOnlyList<string> names, string variable, int fallback)
    {
        var want = Environment.GetEnvironmentVariable(variable);
        if (string.IsNullOrEmpty(want)) return fallback;
        // Returns -1 rather than the fallback, so callers must decide what "none" means for their
        // own index range.
        if (want == "none") return -1;
        // The first case-insensitive substring match wins; for example, "b" against [Alpha, Beta]
        // matches Beta at index 1.
        for (var i = 0; i < names.Count; i++) if (names[i].Contains(want, StringComparison.OrdinalIgnoreCase)) return i;
        Log($"[DemoCheck] {variable}={want} に合うものが無いので既定のまま");
        return fallback;
    }

    async Task AutoCheckAsync()
    {
        Log("[DemoCheck] ===== 組み立ての確認 開始 =====");
        // The body has no "none" option, so a -1 result is clamped to body 0.
        _bodyIndex = Math.Max(0, PickIndex(BodyMeshLoader.Patterns.Select(p => p.BodyId).ToList(), "ATOI_BODY", _bodyIndex));
        // Makeup and wig indices reserve 0 for "none", so the list index is shifted by one in both
        // directions. For makeups [A, B, C], ATOI_MAKEUP=b gives 1+1=2, "none" gives 0, and no
        // match returns the current index unchanged.
        _makeupIndex = PickIndex(_makeups.Select(m => m.Name).ToList(), "ATOI_MAKEUP", _makeupIndex - 1) + 1;
        _wigIndex = PickIndex(_wigFiles.Select(Path.GetFileNameWithoutExtension).ToList(), "ATOI_WIG", _wigIndex - 1) + 1;
        // UpdateButtons must run before the log line below, because that line reads the choices
        // back from the button texts.
        UpdateButtons();
        Log($"[DemoCheck] 選んだ外見: {BodyCycleButton.Text}／{MakeupCycleButton.Text}／{WigCycleButton.Text}（メイク {_makeups.Count} 通り・カツラ {_wigFiles.Length} 本）");

        // Photos are only taken if assembly succeeds; on failure the check logs and stops.
        var assembled = await AssembleAsync();
        if (!assembled) { Log("[DemoCheck] 組み立てられなかった"); return; }

        // 全身と頭との両方を、正面・横・後ろなどから撮って保存する
        var dir = FreshShotDirectory("atoi_demo");
        // Counts only photos saved through SaveVisualProof; stills written by the fallback path
        // are not added.
        var n = 0;
        async Task Save(string label, bool whole, float az, float el)
        {
            FrameCut(whole ? "全身_上" : "頭_上", az, el);
            await Task.Delay(512);
            var r = RbfxBridge.SaveVisualProof();
            // The proof file is moved into the shot folder and overwrites any earlier file with
            // that label, so the next capture can check File.Exists against a missing file.
            if (r == RbfxApiResult.Ok && File.Exists(VisualProofPath)) { File.Copy(VisualProofPath, Path.Combine(dir, label + ".png"), true); File.Delete(VisualProofPath); n++; }
            else
            {
                Log($"[Shot] 画面の保存が出ない（{r}・{(File.Exists(VisualProofPath) ? "ファイルあり" : "ファイル無し")}）。書き出しの経路で撮る：{label}");
                // Same even-height rule as in SaveShotAsync. For example, a 900×600 page gives
                // 1280/1.5 = 853.3, which rounds to 853 and clears the low bit to 852.
                int w = 1280, h = Math.Max(2, (int)Math.Round(w / Math.Max(0.5, Width / Math.Max(1, Height))) & ~1);
                await SaveAspectStillAsync(dir, label, w, h, () => FrameCut(whole ? "全身_上" : "頭_上", az, el));
            }
        }
        // 正面・横・後ろ・反対の横、頭は正面・斜め・見下ろし
        await Save("全身_正面", true, 0f, 0f);
        await Save("全身_横", true, 90f, 0f);
        await Save("全身_背面", true, 180f, 0f);
        await Save("全身_反対の横", true, -90f, 0f);
        await Save("頭_正面", false, 0f, 0f);
        await Save("頭_斜め", false, 40f, 0f);
        await Save("頭_見下ろし", false, 0f, 45f);
        // Resets the orbit to whole-body framing at azimuth 0 and elevation 0 after the head
        // shots.
        _orbitWhole = true; FrameCamera(0f, 0f); // いつもの構図に戻す
        Log($"[DemoCheck] {n} 枚を {dir} に保存");
        Log("[DemoCheck] ===== 組み立ての確認 終了 =====");
    }

    /// <summary>写真の置き場の根。ATOI_SHOT_ROOT が空か「external」なら一時フォルダ、それ以外ならその値。</summary>
    internal static string ShotRoot =>
        Environment.GetEnvironmentVariable("ATOI_SHOT_ROOT") switch
        {
            "external" or null or "" => Path.GetTempPath(),
            { } external => external,
        };

    /// <summary>ATOI_SHOT_ROOT が指定されているとき（Windows 以外）、撮影先のファイルとフォルダを皆から読めるようにする。</summary>
    internal static void MakeShotsReadable()
    {
        // Only changes permissions when ATOI_SHOT_ROOT is set and the platform is not Windows.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ATOI_SHOT_ROOT")) || OperatingSystem.IsWindows()) return;
        var failed = 0; string first = null;
        // A failure on one entry is tallied and does not stop the walk over the remaining entries.
        void Set(string p, UnixFileMode m) { try { File.SetUnixFileMode(p, m); } catch (Exception ex) { failed++; first ??= p + "：" + ex.Message; } }
        try
        {
            // Files become owner read/write and readable by group and others; directories below
            // also get execute bits so they can be traversed.
            foreach (var f in Directory.EnumerateFiles(ShotRoot, "*", SearchOption.AllDirectories)) Set(f, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            foreach (var d in Directory.EnumerateDirectories(ShotRoot, "*", SearchOption.AllDirectories)) Set(d, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        // 撮影先へたどり着けない環境でも困らないので畳む
        catch (Exception) { }
        _ = failed;
    }

    static string FreshShotDirectory(string name)
    {
        var dir = Path.Combine(ShotRoot, name);
        // Deletes any earlier run's folder recursively, so each check starts with an empty folder.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>剛体（Rigid）として付けたものが、動きの中で形と頭からの距離を保つかを測る。</summary>
    void RigidCheck()
    {
        if (_player is null || !global::RbfxMauiHost.Native.RbfxSceneUtilities.IsHandleValid(_scene.HeadNode)) return;
        // Only items with a Rigid setting are checked, and shells whose ItemId contains '/' are
        // skipped.
        foreach (var pair in _lastShells.Where(x => x.item.Rigid is not null && !x.shell.ItemId.Contains('/')))
        {
            var (item, shell) = pair;
            var n = shell.VertexCount;
            if (n < 4) continue;
            // Picks three fixed vertex pairs; for n=12 they are (0,6), (3,9) and (4,8). Rigid
            // motion must keep each pair's distance constant.
            int[] pair6 = { 0, n / 2, n / 4, 3 * n / 4, n / 3, 2 * n / 3 };
            var d0 = new double[3];
            double dHead0 = 0, dPairMax = 0, dHeadMax = 0, dHeadAt = 0;
            // Takes 121 samples at evenly spaced times from 0 to the scene length inclusive,
            // posing the body and rebuilding shells at each one.
            for (var k = 0; k <= 120; k++)
            {
                var u = _player.LengthSeconds * k / 120.0;
                _animator.Apply(_player.Evaluate(u));
                _scene.ApplyBodyPoseNow();
                _scene.UpdateShells();
                var v = _scene.ShellVerticesNow(shell.ItemId);
                // Stops sampling this item if the vertex count changes or a node position cannot
                // be read; the maxima gathered so far are still logged.
                if (v.Length != n
                    || RbfxBridge.NodeGetWorldPosition(_scene.HeadNode, out var head) != RbfxApiResult.Ok
                    || RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out var b) != RbfxApiResult.Ok) break;
                // Uses the centroid of all vertices as the contact point whose distance from the
                // head node is tracked.
                var c = Vector3.Zero;
                foreach (var p in v) c += p;
                c /= n;
                var worldContact = SceneAssembler.AppLocalToWorld(_scene.BodyNode, c)
                    // 変換できないときは体の位置からの近似で測る
                    ?? new Vector3(b.X - c.X, b.Y + c.Y, b.Z + c.Z);
                var dHead = Vector3.Distance(worldContact, new(head.X, head.Y, head.Z));
                for (var m = 0; m < 3; m++)
                {
                    var dd = Vector3.Distance(v[pair6[m * 2]], v[pair6[m * 2 + 1]]);
                    if (k == 0) d0[m] = dd;
                    else if (Math.Abs(dd - d0[m]) > dPairMax) dPairMax = Math.Abs(dd - d0[m]);
                }
                // Sample 0 is the baseline; later samples record the largest deviation, and for
                // the head distance also the time it happened.
                if (k == 0) dHead0 = dHead;
                else if (Math.Abs(dHead - dHead0) > dHeadMax) { dHeadMax = Math.Abs(dHead - dHead0); dHeadAt = u; }
            }
            // 固い物（Rigid）として付いているなら、形（頂点どうしの距離）も、頭の骨からの距離も変わらない。
            Log($"[Rigid] {item.Id}：全フレームで、頂点どうしの距離の変化 最大 {dPairMax * 10.0:0.000}mm・頭の骨からの距離（開始 {dHead0:F2}cm）の変化 最大 {dHeadMax * 10.0:0.000}mm（{dHeadAt:0.0}秒）→ {(dPairMax < 1e-2 && dHeadMax < 5e-2 ? "固い物として頭と動く" : "**形か位置が変わる**")}");
        }
    }

    /// <summary>
    /// カードの置き場を決める 1 フレームの時間と、表情の重みだけでカードが動くかを測る。
    /// </summary>
    async Task CardsCheckAsync()
    {
        if (_player is null) return;
        // 場面の最後までの 60 点で、置き場を決める時間を測る。
        var maxMs = 0.0; var sumMs = 0.0; var cnt = 0;
        // Range(0, 60) stops at 59/60 of the length, so the final moment of the scene is not
        // timed.
        foreach (var k in Enumerable.Range(0, 60))
        {
            var u = _player.LengthSeconds * k / 60.0;
            _animator.Apply(_player.Evaluate(u));
            _scene.ApplyBodyPoseNow();
            _scene.UpdateShells();
            maxMs = Math.Max(maxMs, _scene.CardsUpdateMs); sumMs += _scene.CardsUpdateMs; cnt++;
        }
        Log($"[Cards] カードの 1 フレーム：平均 {sumMs / Math.Max(1, cnt):0.00}ms・最大 {maxMs:0.00}ms（{string.Join("+", _scene.CardIds)}）");

        // 重みを最大にしたフレームと、重みが最初に 0 になるフレームを見つける。
        var tMax = 0.0; var wMax = -1.0; double tZero = -1;
        // wMax starts at -1 so the first sample always sets tMax; the strict comparison keeps the
        // earliest time of the highest weight.
        foreach (var k in Enumerable.Range(0, 121))
        {
            var u = _player.LengthSeconds * k / 120.0;
            var f = _player.Evaluate(u);
            var w = f.Morphs.Count == 0 ? 0.0 : f.Morphs.Values.Max();
            if (w > wMax) { wMax = w; tMax = u; }
            if (w == 0 && tZero < 0) tZero = u; // 場面の最後は重みが残るので、いちばん後ではなく 0 の最初を取る
        }
        // The comparison needs both a moment with no expression and a moment with a positive
        // weight.
        if (tZero < 0 || wMax <= 0) { Log("[Cards] 表情で動くか：場面に表情が無いので測れない"); return; }

        // 骨は t=tZero で止めたまま、重みだけ最大にしたときと比べる（骨との場所の違いを除く）。
        var (verts0, edge0, pos0) = SampleCards(tZero);
        // Both samples use the bones at tZero, so any movement between them comes from morph
        // weights alone.
        var (verts1, edge1, pos1) = SampleCards(tMax, keepBonesOf: tZero);
        double dPoint = 0, dBase = 0, dEdge = 0;
        // Assumes both samples return arrays of equal length for the same card.
        for (var i = 0; i < pos0.Length; i++) dPoint = Math.Max(dPoint, Vector3.Distance(pos0[i], pos1[i]));
        for (var i = 0; i < verts0.Length; i++) { dBase = Math.Max(dBase, Vector3.Distance(verts0[i], verts1[i])); dEdge = Math.Max(dEdge, Vector3.Distance(edge0[i], edge1[i])); }
        Log($"[Cards] 表情で動くか：t={tZero:0.0}（表情 0）→ t={tMax:0.0}（重み {wMax:0.00}、骨は t={tZero:0.0} のまま）で、線の目印 {pos0.Length} 点の最大の動き {dPoint * 10.0:0.00}mm・カードの根元 {dBase * 10.0:0.00}mm・先 {dEdge * 10.0:0.00}mm → {(dBase > 0 ? "動く" : "**動かない**")}");
        // The method has no other await; this line only keeps it asynchronous.
        await Task.CompletedTask;
    }

    /// <summary>時刻 t の骨（keepBonesOf を与えたら、骨は別の時刻のまま重みだけ替える）での、最初のカードの今の座標（根元・先・線の目印）。</summary>
    (Vector3[] verts, Vector3[] edge, Vector3[] pos) SampleCards(double t, double? keepBonesOf = null)
    {
        // When keepBonesOf is given, bones come from that frame and only the morph weights are
        // replaced afterward.
        _animator.Apply(_player.Evaluate(keepBonesOf ?? t));
        _scene.ApplyBodyPoseNow();
        // Morph weights are overwritten after the pose is applied, and only for names present in
        // frame t.
        if (keepBonesOf is not null)
            foreach (var (name, w) in _player.Evaluate(t).Morphs)
                FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, name, (float)w);
        _scene.UpdateShells();
        // Only the first card id is measured.
        var id = _scene.CardIds[0];
        var shown = _scene.CardsShown(id);
        // Root positions are Item1; tips are Item1 offset by Item2 scaled by Item4.
        return (shown.Select(c => c.Item1).ToArray(), shown.Select(c => c.Item1 + c.Item2 * c.Item4).ToArray(), _scene.CardsLandmarksShown(id));
    }

    /// <summary>指定の構図と向きで画面を撮り、dir に label.png として保存する。画面の保存が使えないときは書き出しの経路で撮る。</summary>
    async Task SaveShotAsync(string dir, string label, string frame, float az, float el = 0f)
    {
        FrameCut(frame, az, el);
        await Task.Delay(512);
        var r = RbfxBridge.SaveVisualProof();
        var p = VisualProofPath;
        if (r == RbfxApiResult.Ok && File.Exists(p)) { File.Copy(p, Path.Combine(dir, label + ".png"), true); File.Delete(p); return; }
        Log($"[Shot] 画面の保存が出ない（{r}・{(File.Exists(p) ? "ファイルあり" : "ファイル無し")}）。書き出しの経路で撮る：{label}");
        // 横は 1280、縦はこの画面の縦横比に合わせ、偶数に切り捨てて渡す。
        int w = 1280, h = Math.Max(2, (int)Math.Round(w / Math.Max(0.5, Width / Math.Max(1, Height))) & ~1);
        await SaveAspectStillAsync(dir, label, w, h, () => FrameCut(frame, az, el));
    }

    /// <summary>
    /// 渡された時刻ごとに、骨の向き・体の位置・表情の重みを読む。
    /// </summary>
    Task<Dictionary<double, (Dictionary<string, Quaternion> bones, Vector3 pos, Dictionary<string, float> morphs)>> SampleAsync(IEnumerable<double> times)
    {
        // Materializes the times once, so a lazy sequence is not enumerated twice.
        var wanted = times as IList<double> ?? times.ToList();
        return HHold(wanted);
    }
}
