/*
 * Drives the fabric tab of the clothing design page: it shows the current look in the tab
 * controls, fills the material and pattern sample cards, and renders one textured image per cut
 * piece for the 3D view. Sample cards are drawn on a background thread in a chain of fills; each
 * fill waits for the one before it and is dropped if its first colour is no longer current. A
 * debounced schedule calls RepaintFabricAsync, which is serialised by _fabricGate and redraws only
 * pieces whose look or outline file has changed. Each render is written to new numbered files and
 * swapped onto the 3D components by Apply3DFabric, and only then are the replaced files deleted.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Pattern.Fabric;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class ClothingDesignPage
{
    private void RefreshFabricTab()
    {
        // The tab's controls are all built together, so a null chip row means none of them exist
        // yet and there is nothing to show.
        if (_fabTargetChips is null) return;   // 一度も開いていない
        FabricLook look = CurrentLook();

        var areas = FabricTargets();
        // The "piece" target has no chip of its own, so no chip is marked for it.
        _fabTargetChips.Select(_fabricTarget == "piece" ? null : _fabricTarget);
        // Piece names follow the order of FabricPieceIds, not the order of the target set, and
        // only pieces in the target set are listed.
        _fabTargetLine.Text = Str.Fabric_TargetNow(string.Join("・",
            FabricPieceIds().Where(areas.Contains).Select(PieceName)));

        // Redraws the samples only when the first colour differs from the one they were last drawn
        // with.
        StartFabricFill(look.Colors[0]);
        _fabMaterialCards.Select(look.Material);
        // 取り込んだ絵なら、その絵のカードを選ぶ。
        _fabPatternCards.Select(look.Pattern is UserImageCard
            ? (look.Image is { } n && UserPatternStore.IsValidName(n) ? UserImagePrefix + n : UserImageCard)
            : look.Pattern);
        // 1 枚にするか平たく敷くか。
        _fabImageModeChips.IsVisible = look.Pattern is UserImageCard;
        _fabImageModeChips.Select(look.ImageSingle ? "single" : "tile");
        // Each colour row is matched to a swatch by hex value, ignoring case; rows 2 and 3 show
        // "default" when the look leaves that colour unset.
        _fabColor1.Select(FabricCatalog.Swatches.FirstOrDefault(s => string.Equals(s.Hex, look.Colors[0], StringComparison.OrdinalIgnoreCase)).Id);
        _fabColor2.Select(look.Colors[1] is not { } c2 ? "default"
            : FabricCatalog.Swatches.FirstOrDefault(s => string.Equals(s.Hex, c2, StringComparison.OrdinalIgnoreCase)).Id);
        _fabColor3.Select(look.Colors[2] is not { } c3 ? "default"
            : FabricCatalog.Swatches.FirstOrDefault(s => string.Equals(s.Hex, c3, StringComparison.OrdinalIgnoreCase)).Id);
        // 色の数は柄で決まる。取り込んだ絵は 1 色目だけ。
        int colors = look.Pattern is UserImageCard ? 1
            : FabricCatalog.PatternOf(look.Pattern) is { } pd ? pd.ColorCount : 1;
        _fabColor1.IsVisible = colors >= 1;
        _fabColor2.IsVisible = colors >= 2;
        _fabColor3.IsVisible = colors >= 3;

        _fabScaleValue.Text = Str.Fabric_Cm(look.EffectiveScaleCm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture));
        _fabAngleValue.Text = $"{look.AngleDeg:0}°";
        // Only 0, 45 and 90 have chips, so any other angle leaves every chip unmarked and the
        // exact value shows only in the label.
        _fabAngleChips.Select(look.AngleDeg is 0 or 45 or 90
            ? look.AngleDeg.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
        _fabMirrorChips.Select(look.Mirror ? "mirror" : "continue");
        _fabOffsetLine.Text = Str.Fabric_OffsetNow(
            look.OffsetXCm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture),
            look.OffsetYCm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture));

        var op = look.OnePoint;
        _fabOnePointBox.IsVisible = op is not null;
        if (op is not null)
            _fabOnePointLine.Text = Str.Fabric_OnePointNow(
                op.SizeCm.ToString("0", System.Globalization.CultureInfo.CurrentCulture), $"{op.AngleDeg:0}");
        _fabMoveButton.Text = _moveOnePoint ? Str.Fabric_OnePointMoveOn : Str.Fabric_OnePointMove;
    }

    // ----------------------------------------------------------------
    // 素材タブと柄タブの見本。
    // ----------------------------------------------------------------

    /// <summary>
    ///   素材と柄の見本を差し替える。
    ///   一度描けば同じ 1 色目のうちは触らない。
    /// </summary>
    private void StartFabricFill(string firstHex)
    {
        // Falls back to a fixed hex colour when no first colour is given.
        string first = firstHex ?? "#F2F2EE";
        // Skips the redraw when the colour is unchanged and the cards are already built or a fill
        // for them is still running.
        if (_fabThumbColor == first && (_fabMaterialCards.BuiltCount > 0 || _fabFill.Item1 is not null)) return;
        _fabThumbColor = first;
        // 前の絵を引き継いで、これを最後にする。
        Task prev = _fabFill.Item2;
        _fabFill.Item1?.Cancel();
        CancellationTokenSource cts = new();
        // The new fill's token goes in first with the previous tail, so a later call can cancel
        // this fill before it starts.
        _fabFill = (cts, prev);
        Task t = FillFabricCardsAsync(first, prev, cts);
        // The tail is replaced only while this fill still owns the slot. If the fill already
        // finished synchronously, its finally block has cleared the slot, and writing t back would
        // leave a token that is already disposed.
        if (ReferenceEquals(_fabFill.Item1, cts)) _fabFill = (cts, t);
    }

    /// <summary>素材と柄の見本を裏で描き、カードを差し替える</summary>
    private async Task FillFabricCardsAsync(string first, Task previous, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            // Waiting for the earlier fill keeps two fills from replacing the cards at the same
            // time; the earlier fill logs its own failure.
            try { await previous; } catch { /* 前の見本描きの失敗はここでは扱わない */ }
            ct.ThrowIfCancellationRequested();
            string cache = FileSystem.CacheDirectory;
            var (mats, pats) = await Task.Run(() =>
            {
                var materials = new List<PickItem>();
                foreach (FabricMaterial m in FabricCatalog.Materials)
                {
                    ct.ThrowIfCancellationRequested();
                    materials.Add(new PickItem(m.Id, Str.Get(m.NameKey),
                        FabricTiles.EnsureMaterialThumb(cache, m.Id, first)));
                }
                var patterns = new List<PickItem>();
                foreach (FabricPatternDef p in FabricCatalog.Patterns)
                {
                    ct.ThrowIfCancellationRequested();
                    patterns.Add(new PickItem(p.Id, Str.Get(p.NameKey),
                        FabricTiles.EnsurePatternThumb(cache, p.Id, first)));
                }
                // 取り込んだ絵は最後尾に足す。
                patterns.AddRange(UserImageItems(cache));
                return (materials, patterns);
            }, ct);
            // Results from a cancelled fill, or from a colour that has since changed, are thrown
            // away so older samples never overwrite newer ones.
            if (ct.IsCancellationRequested || _fabThumbColor != first) return;
            // The selected ids are read before SetItems replaces the cards.
            string curMaterial = _fabMaterialCards.Selected, curPattern = _fabPatternCards.Selected;
            _fabMaterialCards.SetItems(mats); _fabMaterialCards.Activate();
            _fabPatternCards.SetItems(pats); _fabPatternCards.Activate();
            // 差し替えの前に選ばれていたカードへ印を戻す。
            _fabMaterialCards.Select(null); _fabMaterialCards.Select(curMaterial);
            _fabPatternCards.Select(null); _fabPatternCards.Select(curPattern);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            AppLog.Caught(e, "ClothingDesign.FillFabricCardsAsync");
            Console.WriteLine("[ClothingPage] NG 素材・柄の見本を描けない：" + e.Message);
        }
        finally
        {
            // Only the fill that still owns the slot resets it, so a newer fill keeps its own
            // token and tail.
            if (ReferenceEquals(_fabFill.Item1, cts)) _fabFill = (null, Task.CompletedTask);
            cts.Dispose();
        }
    }

    // ----------------------------------------------------------------
    // 取り込んだ絵。
    // ----------------------------------------------------------------

    /// <summary>柄タブの末尾に出す、取り込んだ絵の見本</summary>
    internal static IEnumerable<PickItem> UserImageItems(string cacheDir)
    {
        // The first card lets the user add a picture; stored pictures follow it, at most six,
        // numbered from 1 and given ids made of UserImagePrefix plus the stored name.
        yield return new PickItem(UserImageCard, Str.Fabric_UserImage,
            FabricTiles.EnsureAddImageThumb(cacheDir));
        int n = 0;
        foreach (string name in UserPatternStore.List(6))
        {
            yield return new PickItem(UserImagePrefix + name, Str.Fabric_UserImageN(++n),
                UserPatternStore.ThumbOf(name));
        }
    }

    /// <summary>
    /// Only looks that already have a one-point are edited; the others are left as they are.
    /// </summary>
    private void EditOnePoint(Action<FabricOnePoint> edit, string what)
        => EditLooks(l => { if (l.OnePoint is { } op) edit(op); }, what);

    /// <remarks>直近の取り込みの結果。</remarks>
    internal UserPatternPicker.Picked? LastImportForCheck { get; private set; }

    /// <summary>駒の中心の、基点からの位置（cm）</summary>
    private (double X, double Y) PieceCenterCm(string tid)
    {
        // When the piece has no pattern texture, a fixed fallback position is returned.
        if (PieceBounds(tid) is not var (u0, u1, v0, v1)) return (0, -10);
        (double du, double dv, _) = PieceAnchor(tid, false, (u0, u1, v0, v1));
        // The UV distance from the anchor is multiplied by 100 to give centimetres. Example: for
        // front_right with bounds U 0.2 to 0.4, du is 0.2, and the centre 0.3 gives (0.3 − 0.2) ×
        // 100 = 10.
        return (((u0 + u1) / 2 - du) * 100, ((v0 + v1) / 2 - dv) * 100);
    }

    /// <summary>駒の UV の範囲。縁から 0.01 だけ内側に寄せる。</summary>
    private (double U0, double U1, double V0, double V1)? PieceBounds(string tid)
        => TryLoadPatternTexture(tid) is { } tex
            ? (tex.Item2 + 0.01, tex.Item3 - 0.01,
               tex.Item4 + 0.01, tex.Item5 - 0.01)
            : null;

    /// <summary>
    ///   柄の基点（U・V）と、左の駒を鏡にする時の符号。
    /// </summary>
    private (double DU, double DV, float Mirror) PieceAnchor(string tid, bool mirror,
        (double U0, double U1, double V0, double V1) b)
    {
        // front_right is anchored on its low U edge and front_left on its high U edge, so the two
        // halves meet at the shared edge; every other piece is anchored at its U middle. The V
        // anchor is always the high edge.
        double du = tid switch { "front_right" => b.U0, "front_left" => b.U1, _ => (b.U0 + b.U1) / 2 };
        // collar_fall counts as a left piece only when a separate collar_fall_right exists. The
        // sign is −1 only for a left piece with mirroring turned on.
        bool left = tid.EndsWith("_left", StringComparison.Ordinal) || tid.StartsWith("left_", StringComparison.Ordinal)
            || (tid == "collar_fall" && FabricPieceIds().Contains("collar_fall_right"));
        return (du, b.V1, mirror && left ? -1f : 1f);
    }

    /// <summary>
    /// Debounces repaints: each call cancels the delay of the call before it, so only the last call
    /// in a burst repaints. Example: calls at 0 ms and 100 ms with the default delay produce one
    /// repaint at about 400 ms.
    /// </summary>
    private void ScheduleFabricRepaint(int delayMs = 300)
    {
        _fabricCts?.Cancel();
        var cts = _fabricCts = new CancellationTokenSource(); _fabricPending = true;
        Dispatcher.DispatchAsync(async () =>
        {
            try { await Task.Delay(delayMs, cts.Token); } catch (TaskCanceledException) { return; }
            if (cts.IsCancellationRequested) return;
            await RepaintFabricAsync();
            // The pending flag is cleared only if no newer schedule has replaced this token in the
            // meantime.
            if (ReferenceEquals(_fabricCts, cts)) _fabricPending = false;
        });
    }

    // ----------------------------------------------------------------
    // 駒の外形（アルファ）。書き換え時刻が同じ間は覚えを使う。
    // ----------------------------------------------------------------

    private (int W, int H, byte[] A, DateTime Stamp)? LoadMask(string tid)
    {
        // The cache is keyed by file path and stays valid only while the file's UTC write time is
        // unchanged.
        string file = Path.Combine(PatternTextureDirectory(), tid + ".png");
        if (!File.Exists(file)) return null;
        DateTime stamp = File.GetLastWriteTimeUtc(file);
        if (_maskCache.TryGetValue(file, out var c) && c.Item1 == stamp) return (c.Item2, c.Item3, c.Item4, stamp);
        try
        {
            using var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(file);
            var px = new SixLabors.ImageSharp.PixelFormats.Rgba32[img.Width * img.Height];
            img.CopyPixelDataTo(px);
            var a = new byte[px.Length];
            // Only the alpha channel is kept, one byte per pixel in row order, so the mask holds W
            // × H bytes.
            for (int i = 0; i < px.Length; i++) a[i] = px[i].A;
            _maskCache[file] = (stamp, img.Width, img.Height, a);
            return (img.Width, img.Height, a, stamp);
        }
        catch (Exception e)
        {
            // A file that cannot be read gives null, and the repaint then skips that piece.
            Console.WriteLine($"[ClothingFabric] NG 駒の外形を読めない {tid}：{e.Message}");
            return null;
        }
    }

    /// <remarks>描ききって初めて差し替える。描いている間は前の生地を出したままにする。</remarks>
    private async Task RepaintFabricAsync()
    {
        // Returns before taking the gate, so the finally block, and with it RenderPatternImage,
        // does not run in this case.
        if (_loadedBodyPattern is null) return;
        // The gate lets only one repaint run at a time, so two repaints never touch _fabricDone or
        // the file set at once.
        await _fabricGate.WaitAsync();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            string dir = Path.Combine(PatternTextureDirectory(), "fabric");
            Directory.CreateDirectory(dir);
            var todo = new List<(string Id, FabricLook Look, FabricTiles.PieceFrame F, byte[] Mask, string Key)>();
            foreach (string tid in FabricPieceIds())
            {
                if (LoadMask(tid) is not { } m) continue;
                if (PieceBounds(tid) is not { } bounds) continue;
                if (TryLoadPatternTexture(tid) is not { } tex) continue;
                var look = LookFor(tid);
                // The key joins the look key with the outline file's write time, so a piece is
                // redrawn when either its look or its outline file changes.
                string key = look.Key + "|" + m.Stamp.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (_fabricDone.TryGetValue(tid, out var old) && old.Key == key) continue;
                (double sx, double sy, float sgn) = PieceAnchor(tid, look.Mirror, bounds);
                // Pixels per UV unit, measured from the texture's own span and not from the inset
                // bounds. Example: W = 512 over a span of 0.25 gives 2048. The 1e-06 floor avoids
                // dividing by zero.
                double scale = m.W / Math.Max(1e-06, (double)(tex.Item3 - tex.Item2));
                todo.Add((tid, look, new FabricTiles.PieceFrame(m.W, m.H, tex.Item2, tex.Item5, scale, sx, sy, sgn), m.A, key));
            }
            // With nothing to redraw, finished fabrics are still applied to the 3D view, and the
            // finally block still runs.
            if (todo.Count == 0) { Apply3DFabric(); return; }
            var done = await Task.WhenAll(todo.Select(x => Task.Run(() =>
            {
                var p = FabricTiles.RenderPiece(x.Look, x.F, x.Mask);
                // The shared serial gives every render a new file name, so a file the 3D view may
                // still use is never overwritten.
                int n = Interlocked.Increment(ref _fabricSerial);
                string tga = Path.Combine(dir, $"f{n}_{x.Id}.tga");
                NorroRia.Rbfx.CaptionPlate.WriteTga(tga,
                    MemoryMarshal.AsBytes(p.AsSpan()).ToArray(), x.F.Width, x.F.Height);
                string mat = Path.Combine(dir, $"f{n}_{x.Id}_mat.xml");
                File.WriteAllText(mat, "<material>\n    <technique name=\"Techniques/DiffUnlit.xml\" />\n" +
                    $"    <texture unit=\"diffuse\" name=\"{System.Security.SecurityElement.Escape(tga)}\" />\n" +
                    "    <cull value=\"none\" />\n</material>\n");
                return (x.Id, new FabricDone(x.Key, mat, tga, x.F.Width, x.F.Height, p));
            })));
            var dropped = new List<FabricDone>();
            // Fabric entries are swapped only after every render has finished; the entries they
            // replace are collected for deletion.
            foreach (var (tid, done1) in done)
            {
                if (_fabricDone.TryGetValue(tid, out var x))
                    dropped.Add(x);
                _fabricDone[tid] = done1;
            }
            // The new materials are applied first, so the old files are no longer referenced when
            // they are deleted below.
            Apply3DFabric();
            // 差し替えで使われなくなった材質を 3D の資源から外してから、ファイルを消す。
            if (dropped.Count > 0 && RbfxInitialized)
            {
                RbfxMauiHost.Native.RbfxBridge.ResourceCacheReleaseUnused(out _, out _, out _);
                RbfxMauiHost.Native.RbfxBridge.ResourceCacheReleaseUnused(out _, out _, out _);
            }
            // For each replaced entry the code deletes the texture, an .xml file with the same
            // base name, and the material file.
            foreach (var d in dropped)
                foreach (string f in new[] { d.TexPath, Path.ChangeExtension(d.TexPath, ".xml"), d.MatPath })
                    try { File.Delete(f); } catch { /* 使われなくなったファイルの消し残しは減らすだけ */ }
            _fabricRepaints++;
            _lastFabricMs = sw.Elapsed.TotalMilliseconds;
            Console.WriteLine($"[ClothingFabric] 描き直した：駒 {done.Length}（{string.Join("・", done.Select(x => x.Id))}）・{_lastFabricMs:0} ms");
        }
        catch (Exception e)
        {
            Console.WriteLine($"[ClothingFabric] NG 描き直し：{e}");
        }
        finally
        {
            _fabricGate.Release();
            // Releasing the gate and redrawing the pattern image also happen when the repaint
            // fails or has nothing to do.
            RenderPatternImage();
        }
    }

    /// <summary>描いた生地を張り替える。差し替えに失敗した駒はそのまま。</summary>
    private void Apply3DFabric()
    {
        if (!RbfxInitialized) return;
        int n = 0;
        foreach (var p in _clothPanels ?? Array.Empty<ClothPanelRender>())
        {
            // Components with id 0 are skipped.
            if (p.Component == 0) continue;
            string? path = ResolveFabricMaterialPath(PanelIdToTextureId(p.Panel));
            if (path is null || path == p.MaterialPath) continue;
            // A non-zero result leaves MaterialPath unchanged, so a later call tries that
            // component again.
            if (RbfxMauiHost.Native.RbfxBridge.StaticModelSetMaterialPath(p.Component, path) != 0) continue;
            p.MaterialPath = path;
            n++;
        }
        foreach (var a in _appliquePatches ?? Array.Empty<AppliquePatchRender>())
        {
            if (a.Component == 0) continue;
            string? path = ResolveFabricMaterialPath(a.TextureId);
            if (path is null || path == a.MaterialPath) continue;
            if (RbfxMauiHost.Native.RbfxBridge.StaticModelSetMaterialPath(a.Component, path) != 0) continue;
            a.MaterialPath = path;
            n++;
        }
        if (n > 0) Console.WriteLine($"[ClothingFabric] 3D の材質を差し替えた：{n}");
    }

    /// <remarks>
    ///   3D が組み上がった後、描けている生地を張り、50 ms 後の描き直しも予約する。
    /// </remarks>
    private void AfterCloth3DBuilt()
    {
        Apply3DFabric();
        // Whatever is already rendered is applied at once, and a short-delay repaint then draws
        // the pieces that are still missing or out of date.
        ScheduleFabricRepaint(50);
    }

    /// <summary>描いた生地の覚えと、保存した生地ファイルを捨てる</summary>
    private void ForgetFabricFiles()
    {
        // Clearing both caches makes the next repaint reload every outline and redraw every piece.
        _fabricDone.Clear(); _maskCache.Clear();
        try
        {
            // Files are deleted from the fabric folder under every subfolder of uv_textures, not
            // just the current one.
            string dir = Path.Combine(FileSystem.AppDataDirectory, "uv_textures");
            if (Directory.Exists(dir))
                foreach (string sub in Directory.EnumerateDirectories(dir))
                {
                    string f = Path.Combine(sub, "fabric");
                    if (Directory.Exists(f))
                        foreach (string s in Directory.EnumerateFiles(f))
                            try { File.Delete(s); } catch { /* 消し残しは減らすだけ */ }
                }
        }
        catch { /* 消し残しは残すだけ */ }
    }

    internal void SetFabricCheckerForDev(bool on)
    {
        _fabricChecker = on;
        // Re-runs Apply3DFabric straight after changing the flag.
        Apply3DFabric();
    }
}
