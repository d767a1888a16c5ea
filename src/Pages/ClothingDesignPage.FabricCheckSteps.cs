/*
 * Runs on-device checks of the fabric controls on the garment design screen, then on the tailoring
 * screen. Each check presses a control and waits for the redraw. It then compares a per-piece
 * fabric hash, a 3D screenshot difference or the pattern image bytes with the value from the step
 * before, and logs a pass through FOk or a failure through FNg. The baselines are carried forward
 * from one press to the next, so the order of presses matters. The repaint counter _fabricRepaints
 * and the generation counter _patternImageGen are read before an action and then waited on.
 * FabKeepAsync and the early exits of FabTailorAsync leave the page on a known tab or route for
 * whatever runs next.
 */
using NorroRia.Pattern;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;
using Storage = NorroRia.Storage;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, Ui.IChromePage
{
    /// <summary>被写体を選ぶ画面から来たら、入れる前に置きたい一人。空で入った
    /// とき＝標準のマネキン。1 回だけ使う。</summary>
    internal static ActorTarget? PendingActor { get; set; }
    internal static ClothingDesignPage? Instance { get; private set; }

    private Button[] AllButtons => [GeneratePatternButton, UpdatePreviewButton, DrapeGarmentButton];
    public View TopAction => _saveButton;
    // A3 実機確認用の読み取り
    internal bool PreparedForCheck => _prepared;
    internal bool DirtyForCheck => _dirty;
    internal bool Stale3dForCheck => _stale3d;
    internal string TabForCheck => _tab;
    internal string ViewModeForCheck => CurrentViewMode;
    internal bool? WideForCheck => _wide;
    internal IReadOnlyDictionary<string, Button> TabButtonsForCheck => _tabButtons;
    internal IReadOnlyDictionary<string, Button> ViewButtonsForCheck => _viewButtons;
    internal SurfaceTouch TouchForCheck => _touch;
    internal ActorTarget TargetForCheck => _target;
    /// <summary>
    /// Indexes BodyMeshLoader.Patterns with _selectedBodyIndex, so it only works while that index
    /// is in range.
    /// </summary>
    internal string BodyIdForCheck => BodyMeshLoader.Patterns[_selectedBodyIndex].BodyId;
    internal string RecipeIdForCheck => SelectedRecipeId();
    internal int PatternCountForCheck => _patternCount;
    internal int GarmentPicksForCheck => _garmentPicks;
    internal long LastGarmentMsForCheck => _lastGarmentMs;

    /// <summary>A3 実機確認：素材と柄のカードを順に押し、駒の絵・3D の画・型紙の画が
    /// 替わるかと、当ててから映るまでの時間を見る。色 2 と色 3 の出方も見る。</summary>
    private async Task FabCatalogAsync()
    {
        // The main piece is read once, so every hash and look comparison below refers to the same
        // piece.
        string piece = MainPiece;
        // The first material press is compared against the screenshot taken when the screen
        // opened.
        string prev3d = Path.Combine(_shots, "01_open_3d.png");
        long prevHash = FabricHashForCheck(piece);
        var msList = new List<long>();

        // Skip(1).Append(first) visits every material and ends on the first one. For materials [a,
        // b, c] the order is b, c, a, so the run finishes back on entry 0.
        foreach (var m in FabricCatalog.Materials.Skip(1).Append(FabricCatalog.Materials[0]))
        {
            var (ok, ms) = await PressAndWaitFabricAsync(_fabMaterialCards.ButtonOf(m.Id));
            var h = FabricHashForCheck(piece);
            // A press passes only if the hash differs from the one left by the previous press,
            // which is carried forward at the end of each loop.
            bool changed = h != prevHash;
            var (path3d, d3) = await Shot3DDiff("03_mat_" + m.Id, prev3d);
            msList.Add(ms);
            // All three conditions must hold: the redraw reported success, the piece's hash
            // changed, and the piece's look now names the pressed material.
            if (ok && changed && LookFor(piece).Material == m.Id) FOk($"素材「{_fabMaterialCards.ButtonOf(m.Id)?.ClassId}」：駒の絵が替わった・3D の画の差 {d3:P1}・{ms} ms");
            else FNg($"素材 {m.Id}：描き直し {ok}・駒の絵 {(changed ? "替わった" : "同じ")}・素材 {LookFor(piece).Material}");
            // 綿以外で硬さか明るさのある素材は 3D の画にも出る
            if (m.Id != "cotton" && (m.Strength >= 0.1f || m.Lighten > 0f))
            {
                if (!(d3 > 0.002)) FNg($"素材 {m.Id}：3D の画がほとんど替わらない（{d3:P2}）");
            }
            prevHash = h; prev3d = path3d;
        }

        // Colour 1 is set before the pattern loop, and the hash baseline is taken after it, so
        // this colour change is not counted as a pattern change.
        await PressAndWaitFabricAsync(_fabColor1.ButtonOf("navy"));
        prevHash = FabricHashForCheck(piece);
        // The pattern image has its own generation counter. Each wait below needs the generation
        // to move past pgen before the new bytes are compared.
        int pgen = _patternImageGen;
        byte[]? prev2d = _patternImageBytes;
        foreach (var p in FabricCatalog.Patterns.Skip(1).Append(FabricCatalog.Patterns[0]))
        {
            var (ok, ms) = await PressAndWaitFabricAsync(_fabPatternCards.ButtonOf(p.Id));
            var h = FabricHashForCheck(piece);
            await WaitPatternImageAsync(pgen, 15); // 型紙の絵は別の仕事で作る
            // Compares the pattern image bytes before and after the press. prev2d can start as
            // whatever _patternImageBytes held, possibly null.
            double d2 = BytesDiff(prev2d, _patternImageBytes);
            pgen = _patternImageGen; prev2d = _patternImageBytes;
            var (path3d, d3) = await Shot3DDiff("04_pat_" + p.Id, prev3d);
            msList.Add(ms);
            // Unlike the material check, a pattern passes only if both the 3D screenshot and the
            // 2D pattern image differ by more than 0.2%.
            if (ok && h != prevHash && LookFor(piece).Pattern == p.Id && d3 > 0.002 && d2 > 0.002) FOk($"柄「{p.Id}」：駒の絵・3D の画の差 {d3:P1}・型紙の画の差 {d2:P1}・{ms} ms");
            else FNg($"柄 {p.Id}：描き直し {ok}・駒の絵 {(h != prevHash ? "替わった" : "同じ")}・3D の差 {d3:P2}・型紙の差 {d2:P2}");
            if (p.Id is "gingham" or "floral_large" or "tartan") await Shot(this, "04_pat_" + p.Id);
            prevHash = h; prev3d = path3d;
        }
        // Sorting lets Count / 2 pick the median and ^1 the maximum. The timings from both loops
        // are pooled; with 20 entries the median is element 10.
        msList.Sort();
        FLog($"[FabricCheck] 当ててから映るまで（押す→描き直しが終わる、待ち 0.3 秒を含む）：中央 {msList[msList.Count / 2]} ms・最大 {msList[^1]} ms（{msList.Count} 回）・最後の描き直し {_lastFabricMs:0} ms");

        // A two-colour stripe is selected first, so that changing colour 2 has something visible
        // to alter. hs is the baseline after that press.
        await PressAndWaitFabricAsync(_fabPatternCards.ButtonOf("stripe_wide"));
        long hs = FabricHashForCheck(piece);
        var (c, d) = await PressAndWaitFabricAsync(_fabColor2.ButtonOf("yellow"));
        // Colors![1] is the second colour slot, and it must equal the value the yellow button
        // writes.
        if (c && FabricHashForCheck(piece) != hs && LookFor(piece).Colors![1] == "#F2C14E") FOk($"色 2 を黄に：絵が替わった（{d} ms）");
        else FNg("色 2：" + LookFor(piece).Colors![1]);

        // Visibility is recorded while the stripe is selected, before tartan is pressed, so the
        // check sees colour 3 both hidden and then shown.
        bool c3Hidden = !_fabColor3.IsVisible;
        await PressAndWaitFabricAsync(_fabPatternCards.ButtonOf("tartan"));
        if (c3Hidden && _fabColor3.IsVisible) FOk("色 3 は 3 色の柄（タータン）だけに出る");
        else FNg($"色 3 の出方：ストライプで隠れる {c3Hidden}・タータンで出る {_fabColor3.IsVisible}");
        await Shot(this, "04_tartan_colors");
    }

    /// <summary>型紙の上で駒の真ん中あたりの三角形の中心が画面のどこに来るか。
    /// 駒が無いか画面の外なら null。</summary>
    private Point? PiecePointForCheck(string tid)
    {
        // Returns null when the id has no generated piece or no entry in the layout.
        var piece = _generatedPieces.FirstOrDefault(p => p.Id == tid);
        if (piece is null || !_pieceLayout.TryGetValue(tid, out var offset)) return null;
        // Takes the middle triangle by index; with 10 triangles that is Triangles[5]. It then
        // averages the three vertex U and V values and adds the piece's layout offset.
        int[] tri = piece.Triangles[piece.Triangles.Length / 2];
        double u = (piece.U[tri[0]] + piece.U[tri[1]] + piece.U[tri[2]]) / 3d + offset.Item1;
        double v = (piece.V[tri[0]] + piece.V[tri[1]] + piece.V[tri[2]]) / 3d + offset.Item2;
        // ToView yields nothing when the point falls outside the visible view, which makes the
        // whole result null.
        if (_drawable.ToView(u, v) is not { } view) return null;
        return new Point(view.Item1, view.Item2);
    }

    /// <summary>A3 実機確認：柄の大きさ・向き・なぞってずらす・ずらしを戻す・左右を鏡にする。</summary>
    private async Task FabPlacementAsync()
    {
        string piece = MainPiece;
        // The baseline scale and hash are taken before the press, so the plus button must both
        // raise EffectiveScaleCm and change the image.
        double s0 = LookFor(piece).EffectiveScaleCm;
        long h0 = FabricHashForCheck(piece);
        var (scaled, ms) = await PressAndWaitFabricAsync(FindAutomationButton("fab_scale_plus"));
        if (scaled && LookFor(piece).EffectiveScaleCm > s0 && FabricHashForCheck(piece) != h0) FOk($"大きさ ＋：{s0}→{LookFor(piece).EffectiveScaleCm}cm・絵が替わった（{ms} ms）");
        else FNg($"大きさ ＋：{s0}→{LookFor(piece).EffectiveScaleCm}");

        h0 = FabricHashForCheck(piece);
        var (angled, _) = await PressAndWaitFabricAsync(_fabAngleChips.ButtonOf("45"));
        if (angled && LookFor(piece).AngleDeg == 45 && FabricHashForCheck(piece) != h0) FOk("向き 45°：絵が替わった");
        else FNg($"向き 45°：{LookFor(piece).AngleDeg}");

        h0 = FabricHashForCheck(piece);
        await PressAndWaitFabricAsync(FindAutomationButton("fab_angle_plus"));
        // The plus button is expected to add 15° to the 45° set just before it, giving 60. If the
        // chip press failed, this check fails too.
        if (LookFor(piece).AngleDeg == 60 && FabricHashForCheck(piece) != h0) FOk("向き ＋15°：60°");
        else FNg($"向き ＋15°：{LookFor(piece).AngleDeg}");
        // The angle goes back to 0 so that later checks start unrotated.
        await PressAndWaitFabricAsync(_fabAngleChips.ButtonOf("0"));
        Shot3D("06_angle");

        h0 = FabricHashForCheck(piece);
        // If the piece's point is off screen, the drag and reset checks are skipped without
        // logging anything.
        if (PiecePointForCheck(piece) is { } start)
        {
            int g0 = _fabricRepaints;
            // The drag is one 0 event, five 1 events stepping 6 px across and 3 px down, and a 2
            // event at (+30, +15), the same point as the last step.
            PatternPointer(0, start);
            for (int step = 1; step <= 5; step++)
                PatternPointer(1, new Point(start.X + step * 6, start.Y + step * 3));
            PatternPointer(2, new Point(start.X + 30, start.Y + 15));
            await WaitFabricAsync(g0, 60);
            var look = LookFor(piece);
            // The offset must move on both axes and the hash must change. _fabricTarget must also
            // still be "all", so dragging must not narrow which pieces receive the fabric.
            if (Math.Abs(look.OffsetXCm) > 0.1 && Math.Abs(look.OffsetYCm) > 0.05 && FabricHashForCheck(piece) != h0 && _fabricTarget == "all")
                FOk($"なぞってずらした：横 {look.OffsetXCm:0.0}cm・縦 {look.OffsetYCm:0.0}cm・絵が替わった（当てる駒は全部のまま）");
            else
                FNg($"なぞってずらす：横 {look.OffsetXCm:0.0}・縦 {look.OffsetYCm:0.0}・絵 {(FabricHashForCheck(piece) != h0 ? "替" : "同")}・当てる駒 {_fabricTarget}");
            await PressAndWaitFabricAsync(FindAutomationButton("fab_offset_reset"));
            if (LookFor(piece).OffsetXCm == 0 && LookFor(piece).OffsetYCm == 0) FOk("ずらしを元に戻した");
            else FNg("ずらしが戻らない");
        }

        var ids = FabricPieceIds();
        // Pieces count as left or right by an ordinal suffix or prefix. A piece id matching
        // neither goes into neither list.
        var left = ids.Where(i => i.EndsWith("_left", StringComparison.Ordinal) || i.StartsWith("left_", StringComparison.Ordinal)).ToList();
        var right = ids.Where(i => i.EndsWith("_right", StringComparison.Ordinal) || i.StartsWith("right_", StringComparison.Ordinal)).ToList();
        // The mirror check runs only if at least one left piece exists. An empty right list makes
        // right.All vacuously true.
        if (left.Count > 0)
        {
            // A hash for every piece is taken before mirroring, so each left piece must change and
            // each right piece must stay the same.
            var before = ids.ToDictionary(i => i, i => FabricHashForCheck(i));
            await PressAndWaitFabricAsync(_fabMirrorChips.ButtonOf("mirror"));
            if (left.All(i => FabricHashForCheck(i) != before[i]) && right.All(i => FabricHashForCheck(i) == before[i]))
                FOk("左右の柄を鏡に：左の駒 " + string.Join("・", left) + " が替わり、右は同じ");
            else
                FNg("鏡に：" + string.Join("・", ids.Select(i => i + "=" + (FabricHashForCheck(i) != before[i] ? "替" : "同"))));
            Shot3D("06_mirror");
            // Pressing "continue" turns mirroring back off for the checks that follow.
            await PressAndWaitFabricAsync(_fabMirrorChips.ButtonOf("continue"));
        }
        else
        {
            FLog("[FabricCheck] 左右に分かれた駒が無い服なので鏡は見ない");
        }
    }

    private async Task FabSaveAsync(List<(string Id, string Name)> presets)
    {
        await PressAndWaitFabricAsync(_fabMaterialCards.ButtonOf("denim"));
        await PressAndWaitFabricAsync(_fabPatternCards.ButtonOf("gingham"));
        string piece = MainPiece;
        string keyBefore = LookFor(piece).Key;
        // The preset is saved under NameForCheck and then found in _userPresets by that name. The
        // caller's list receives the recipe id and the name.
        NameForCheck = "A3柄の確かめ";
        presets.Add((SelectedRecipeId(), NameForCheck));
        bool saved = await SavePresetAsync(true);
        var p = _userPresets.FirstOrDefault(x => x.Name == NameForCheck);
        // A pass needs the saved preset's Fabric JSON to hold a property keyed by the main piece's
        // id.
        if (saved && p?.Fabric is JsonElement fabric && fabric.TryGetProperty(piece, out _)) FOk("保存：寸法の組「" + NameForCheck + "」に柄と素材も入った");
        else FNg($"保存：{saved}・柄と素材 {(p?.Fabric is not null ? "ある" : "無い")}");
        // 標準を選ぶと綿・無地に戻る
        int g0 = _fabricRepaints;
        PickPreset("");
        // Picking a preset repaints asynchronously, so each pick waits until _fabricRepaints moves
        // past the count taken just before it.
        await WaitFabricAsync(g0, 60);
        if (LookFor(piece).Material == "cotton" && LookFor(piece).Pattern == "solid") FOk("標準を選ぶと綿・無地に戻る");
        else FNg("標準：" + LookFor(piece).Key);
        g0 = _fabricRepaints;
        PickPreset(NameForCheck);
        await WaitFabricAsync(g0, 60);
        // Key is compared as a whole against the denim and gingham look captured before saving.
        if (LookFor(piece).Key == keyBefore) FOk("保存した組を選ぶと柄と素材が戻る（デニム・ギンガム）");
        else FNg("戻した柄と素材：" + LookFor(piece).Key + "／" + keyBefore);
        NameForCheck = null;
    }

    /// <summary>A3 実機確認：形を残すを押すと布の絵の書き出しに柄と素材も焼かれる。
    /// ディスクの絵と画面の布の絵の画素の合い方と、粗さ＝デニムの値で見る。
    /// 残した候補の場所は控える。</summary>
    private async Task FabKeepAsync(List<string> variants)
    {
        // Draping happens on the fit tab. The 400 ms delay comes before pressing drape.
        Press(_tabButtons["fit"]);
        await Task.Delay(400);
        Press(DrapeGarmentButton);
        bool settled = await WaitAsync(() => ConvergedForCheck && !BusyForCheck, 600);
        // After the shape converges, this waits for any pending fabric work to finish and for the
        // gate's count to return to 1, then pauses another 500 ms.
        await WaitAsync(() => !_fabricPending && _fabricGate.CurrentCount == 1, 30);
        await Task.Delay(500);
        // On failure the page goes back to the fabric tab, so the checks that follow start from
        // the same place.
        if (!settled) { FNg($"形が整わない（シミュレーション {SimSecondsForCheck:0.0} 秒）"); Press(_tabButtons["fabric"]); return; }
        Shot3D("08_settled");
        bool kept = await KeepShapeAsync();
        // The variant directory is recorded even if the keep failed, as long as one was reported.
        string? variant = LastSavedVariantDirForCheck;
        if (variant is not null) variants.Add(variant);
        string piece = MainPiece;
        if (kept && LastSavedVariantDirForCheck is { } dir && File.Exists(Path.Combine(dir, "pbr", piece, "base_color.png")))
        {
            // px is a flat row-major array, so the pixel at (x, y) is px[y * width + x].
            var px = FabricPixelsForCheck(piece, out int width, out int height);
            if (px is not null)
            {
                using var baked = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(Path.Combine(dir, "pbr", piece, "base_color.png"));
                using var orm = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(Path.Combine(dir, "pbr", piece, "orm.png"));
                int same = 0, total = 0;
                byte rough = 0;
                // Samples every ninth pixel in each direction over the area both images share,
                // skipping pixels that are not fully opaque. A pixel counts as matching when the
                // R, G and B differences sum to 3 or less, for example 1+1+1.
                for (int y = 0; y < Math.Min(height, baked.Height); y += 9)
                    for (int x = 0; x < Math.Min(width, baked.Width); x += 9)
                    {
                        var c = px[y * width + x];
                        if (c.A < 255) continue;
                        var now = baked[x, y];
                        // rough ends up as the ORM green channel at the last opaque pixel sampled,
                        // not an average. 230 is 0.9 on the 0–255 scale.
                        total++; rough = orm[x, y].G;
                        if (Math.Abs(now.R - c.R) + Math.Abs(now.G - c.G) + Math.Abs(now.B - c.B) <= 3) same++;
                    }
                // The pass threshold is more than 98% matching: with 1000 samples, 981 are needed.
                if (total > 0 && same > total * 0.98 && rough == 230)
                    FOk($"形を残す：布の絵に柄と素材が焼けた（{same}/{total} 画素が同じ・粗さ {rough}＝デニム 0.9）");
                else
                    FNg($"形を残す：同じ画素 {same}/{total}・粗さ {rough}");
                Press(_tabButtons["fabric"]);
                await Task.Delay(300);
                return;
            }
        }
        FNg($"形を残す：{kept}・{StatusLabel.Text}");
        Press(_tabButtons["fabric"]);
        await Task.Delay(300);
    }

    /// <summary>A3 実機確認：柄を 20 回描き直しても資源の置き場が伸びず、
    /// 布の絵のファイルが駒の数に見合う数に収まる。</summary>
    private async Task FabMemoryAsync()
    {
        // The third out value is taken as the resource cache size after unused resources are
        // released. The same call after the redraws gives the figure compared against it.
        RbfxBridge.ResourceCacheReleaseUnused(out _, out _, out ulong base0);
        string mem0 = NorroRia.Utilities.ProcessMemory.Describe();
        string[] ids = ["stripe_narrow", "dot"];
        var sw = Stopwatch.StartNew();
        // Twenty presses alternate between two patterns (i % 2), so every press forces a redraw.
        for (int i = 0; i < 20; i++)
        {
            await PressAndWaitFabricAsync(_fabPatternCards.ButtonOf(ids[i % 2]));
        }
        await Task.Delay(800);
        RbfxBridge.ResourceCacheReleaseUnused(out _, out _, out ulong after);
        // The subtraction is done in double, so a cache that shrinks gives a negative growth
        // instead of wrapping around.
        double growthMb = ((double)after - base0) / (1024.0 * 1024.0);
        string dir = Path.Combine(PatternTextureDirectory(), "fabric");
        // When the fabric directory does not exist, files is -1, which passes the file-count
        // limit.
        int files = Directory.Exists(dir) ? Directory.GetFiles(dir).Length : -1;
        int pieces = FabricPieceIds().Count;
        // Allows less than 16 MB of growth and at most three files per piece plus three. With 6
        // pieces the limit is 21 files.
        if (growthMb < 16.0 && files <= pieces * 3 + 3)
            FOk($"20 回描き直した：資源の置き場 {base0 / 1048576.0:0.0}→{after / 1048576.0:0.0}MB（{growthMb:+0.0;-0.0}MB）・絵のファイル {files}（駒 {pieces}）・{sw.Elapsed.TotalSeconds:0.0} 秒・{mem0} → {NorroRia.Utilities.ProcessMemory.Describe()}");
        else FNg($"20 回描き直した：置き場 {growthMb:+0.0}MB・ファイル {files}（駒 {pieces}）");
    }

    /// <summary>A3 実機確認：仕立ての画面の衣装のタブの柄と素材。フリルのドレスには
    /// 行が出ない・T シャツの行が出る・素材と柄と色で場面の服と画が替わる・
    /// 開き直しても残る・綿・無地に戻すと指定が外れる。</summary>
    private async Task FabTailorAsync()
    {
        var actor = (await Storage.ActorStore.SamplesAsync())[0];
        await Shell.Current.GoToAsync("//actor");
        if (!await WaitAsync(() => Shell.Current.CurrentPage is ActorHubPage, 15)) { FNg("アクターの一覧へ行けない"); return; }
        await Task.Delay(1500);
        var hub = (ActorHubPage)Shell.Current.CurrentPage;
        // The completion source is set on DemoPage before the actor is opened, so it is already
        // waiting when the tailoring screen starts. Its result is logged once the screen is ready.
        var started = new TaskCompletionSource<string>();
        DemoPage.TailorStarted = started;
        await hub.OpenAsync(actor.Id);
        // Waits up to 600,000 ms for the start signal. It also needs DemoPage.Instance to be set.
        if (await Task.WhenAny(started.Task, Task.Delay(600_000)) != started.Task || DemoPage.Instance is not { } demo)
        { FNg("仕立ての画面が開かない"); return; }
        if (!await WaitAsync(() => demo.ControlsConnectedForCheck && demo.GarmentsForCheck.Count > 0, 90)) { FNg("仕立ての画面が用意できない"); return; }
        FLog("[FabricCheck] 仕立ての画面：" + started.Task.Result);
        demo.ShowTabForCheck("a_wear");
        await Task.Delay(1200);

        // The frill dress passes only if it has no material and pattern row at all.
        if (demo.RowForCheck("gmat:frill_dress") is null) FOk("フリルのドレスには素材と柄の行が無い（段のある服の柄は前から）");
        else FNg("フリルのドレスに素材と柄の行がある");
        demo.PressPickForCheck("outfit", "tshirt+skirt");
        await Task.Delay(500);
        if (!await WaitAsync(() => demo.GarmentsForCheck.Any(g => g.Type == "skirt") && !demo.GarmentsForCheck.Any(g => g.Type == "frill_dress"), 300)) { FNg("T シャツとスカートに替わらない"); return; }
        await Task.Delay(1500);
        // Both rows must have built more than one card before the fabric checks continue.
        if (!await WaitAsync(() => demo.RowForCheck("gmat:tshirt") is { BuiltCount: > 1 } && demo.RowForCheck("gpat:tshirt") is { BuiltCount: > 1 }, 30)) { FNg($"T シャツの素材と柄の行が出ない（{(demo.RowForCheck("gmat:tshirt") as Ui.CardRow)?.BuiltCount}・{(demo.RowForCheck("gpat:tshirt") as Ui.CardRow)?.BuiltCount}）"); return; }
        FOk($"T シャツの行：色・素材 9・柄 12＋自分の画像（カード {(demo.RowForCheck("gpat:tshirt") as CardRow)?.BuiltCount}）");
        _fclip += Ui.ChromeCheck.LogClipped(demo, "仕立て・衣装のタブ", "[FabricCheck]");
        await Shot(demo, "10_tailor_wear");

        // The first screenshot has no path to compare against. Its path becomes the baseline for
        // the denim step, and each later step compares with the one before.
        var (p0, _) = await Shot3DDiff("10_tailor_before"); // 直前の絵と合わせる
        await Tailor("gmat:tshirt", "denim");
        var (p1, da) = await Shot3DDiff("10_tailor_denim", p0);
        // The tailoring look's T-shirt node must say denim, and the scene garments' key must read
        // "denim|solid", material then pattern.
        if (TshirtFabricNode(demo)?["material"]?.GetValue<string>() == "denim"
            && GarmentFabricsKey(demo) == "denim|solid" && da > 0.002)
            FOk($"仕立て：T シャツをデニムに（外見の garment_fabrics・場面の服 {GarmentFabricsKey(demo)}・3D の画の差 {da:P1}）");
        else FNg($"仕立て デニム：外見 {TshirtFabricNode(demo)?.ToJsonString()}・場面 {GarmentFabricsKey(demo)}・差 {da:P2}");
        await Tailor("gpat:tshirt", "gingham");
        var (p2, db) = await Shot3DDiff("10_tailor_gingham", p1);
        if (GarmentFabricsKey(demo) == "denim|gingham" && db > 0.002)
            FOk($"仕立て：ギンガムに（{GarmentFabricsKey(demo)}・差 {db:P1}）");
        else FNg($"仕立て ギンガム：{GarmentFabricsKey(demo)}・差 {db:P2}");
        await Tailor("gcolor:tshirt", "red");
        var (_, dc) = await Shot3DDiff("10_tailor_red", p2);
        // Changing the garment colour must change the image while leaving the material and pattern
        // key as it was.
        if (GarmentFabricsKey(demo) == "denim|gingham" && dc > 0.002)
            FOk($"仕立て：服の色を赤に → 柄の地の色が替わった（柄は {GarmentFabricsKey(demo)} のまま・差 {dc:P1}）");
        else FNg($"仕立て 赤：{GarmentFabricsKey(demo)}・差 {dc:P2}");
        await Shot(demo, "10_tailor_red_gingham");
        // 開き直すと garment_fabrics（素材）が場面の服に出る（=T シャツだけの組で見る）
        await Tailor("outfit", "tshirt");
        await Task.Delay(1500);
        await Shot3DDiff("10_tailor_reopened");
        if (GarmentFabricsKey(demo) == "denim|gingham") FOk("開き直しても素材と柄が出る（T シャツだけの組・" + GarmentFabricsKey(demo) + "）");
        else FNg("開き直し：" + GarmentFabricsKey(demo) + "・外見 " + TshirtFabricNode(demo)?.ToJsonString());
        // 戻す：素材と柄を綿・無地に戻すと指定が消える
        await Tailor("gmat:tshirt", "cotton");
        await Tailor("gpat:tshirt", "solid");
        await Tailor("gcolor:tshirt", "none");
        // Cotton, solid and no colour together must leave no key and no garment_fabrics entry in
        // the look.
        if (GarmentFabricsKey(demo) is null && demo.TailorLookForCheck?["garment_fabrics"] is null) FOk("綿・無地に戻すと garment_fabrics が外れ、場面の服は無地");
        else FNg("戻す：" + GarmentFabricsKey(demo) + "・" + demo.TailorLookForCheck?["garment_fabrics"]?.ToJsonString());

        // 片付ける
        DemoPage.TailorNameForCheck = "使わない";
        demo.PressBackHome();
        await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 20);
        DemoPage.TailorNameForCheck = null;
    }
}
