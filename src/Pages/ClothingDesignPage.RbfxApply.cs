/*
 * Runs an end-to-end check of user images on a T-shirt in the tailoring screen, plus helpers for
 * pattern parameters and UV markers. UTailorAsync opens a sample actor and switches the outfit to
 * a T-shirt. For each test image it applies the image, exports a still and compares it with a
 * plain baseline, saves, reopens, and compares again. It then exports the scene ZIP and the
 * presentation pack, deletes the image, and reopens to confirm the design still opens plain. The
 * other methods open the tailor or picker screens, load and cache the basic torso, read T-shirt
 * pattern parameters, and pick or match UV markers for the neck and shoulders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class ClothingDesignPage
{
    /// <summary>
    /// Returns the id of the saved check design, or null or the last known id when it stops early,
    /// so the caller can remove it. Every archive or scene folder it creates is added to cleanup.
    /// Each image is applied, saved and reopened before the next one, so each pass starts from the
    /// design the previous pass saved.
    /// </summary>
    private async Task<string> UTailorAsync(List<TestImage> images, List<string> cleanup)
    {
        // demo is declared before the two local functions, which capture the variable rather than
        // its value. After every reopen they therefore read the page instance that is current at
        // that moment.
        DemoPage demo;
        JsonObject Appearance() => demo.AppearanceForCheck();
        string ScenePattern() => demo.ScenePatternForCheck();

        // Only the first sample is used as the starting actor, so at least one sample must exist.
        var samples = await ActorStore.SamplesAsync();
        var actorId = samples[0].Id;
        demo = await UOpenTailorAsync(actorId);
        if (demo == null)
        {
            return null;
        }
        demo.ShowTabForCheck("a_wear");
        await Task.Delay(1200);

        if (!demo.PressPickForCheck("outfit", "tshirt"))
        {
            UNg("T シャツの組を押せない");
            return null;
        }
        await Task.Delay(500);
        if (!await WaitAsync(() => (demo.FabricRecipes().FirstOrDefault()?.TypeId ?? "") == "tshirt", 300))
        {
            UNg("T シャツに替わらない");
            return null;
        }

        await Task.Delay(1500);
        // The user-image card only exists once the T-shirt pattern row has built its cards, so
        // pressing it earlier would do nothing.
        if (!await WaitAsync(() => (demo.RowForCheck("gpat:tshirt") as CardRow)?.BuiltCount > 0, 30))
        {
            UNg("仕立て：T シャツの柄の行に「自分の画像」が無い");
            return null;
        }
        UOk($"仕立て：T シャツの柄の行に「自分の画像」（カード {(demo.RowForCheck("gpat:tshirt") as CardRow)?.BuiltCount}）");

        // t0_solid is the plain baseline taken before any image is applied, and every later
        // difference is measured against it. A failed export is only logged, and the run goes on.
        if (!await demo.ExportStillForCheckAsync(ExportImagePath("t0_solid")))
        {
            UNg("書き出しの 1 コマ（無地）を撮れない");
        }
        Shot3D("t0_solid");
        // Clearing the sample id means the method returns only an id produced by a successful
        // save, or null if none happened.
        actorId = null;
        string lastName = null;
        // lastExport always names the newest export of the current design, so the reopen
        // comparison matches what was actually saved, including the placed variant for tall.
        var lastExport = ExportImagePath("t0_solid");
        foreach (var im in images)
        {
            // The image path is set before the user-image card is pressed. UOpenPickerAsync clears
            // this value before it opens the real picker.
            ImportForCheck = im.Path;
            var timer = Stopwatch.StartNew();
            demo.PressPickForCheck("gpat:tshirt", UserImageCard);
            await Task.Delay(300);
            // If the import never appears, name stays null, and the checks below then fail instead
            // of throwing.
            var ready = await WaitAsync(() => demo.LastTailorImportForCheck != null, 120);
            var name = demo.LastTailorImportForCheck?.Import.Name;
            await Task.Delay(800);
            Shot3D($"t_{im.Key}_scene");
            await Shot(demo, $"t_{im.Key}_tailor");

            var exportOk = await demo.ExportStillForCheckAsync(ExportImagePath("t_" + im.Key));
            var diff = ImageDiff(ExportImagePath("t0_solid"), ExportImagePath("t_" + im.Key));
            // A pass needs all four conditions together. For example, a correct appearance with a
            // diff of 0.004 still fails, because the image must change more than 1% of the
            // exported still.
            if (ready && exportOk &&
                Appearance()?[UserImageCard]?.GetValue<string>() == name && diff > 0.01)
            {
                UOk($"仕立て・{im.What}：外見 {Appearance()?.ToJsonString()}・場面の服 {ScenePattern()}・書き出しの 1 コマの無地との差 {diff:P1}（{timer.ElapsedMilliseconds} ms）");
            }
            else
            {
                UNg($"仕立て・{im.What}：用意 {ready}・書き出し {exportOk}・外見 {Appearance()?.ToJsonString()}・場面 {ScenePattern()}・差 {diff:P2}");
            }
            UNum($"場面 {im.Key}：書き出しの 1 コマの無地との差 {diff:P1}");

            lastExport = ExportImagePath("t_" + im.Key);

            // Only the image keyed tall exercises the placement panel.
            if (im.Key == "tall")
            {
                if (!demo.ImageAdjustVisibleForCheck("tshirt"))
                {
                    UNg("画像の置き方の欄が出ていない");
                }
                // The apply count is read before the three presses. The check later requires
                // exactly one more apply, so the mode change and both nudges must be merged into a
                // single mesh rebuild.
                var applies = demo.ImageAdjustApplyCount;
                Press(demo.ImageModeChipsForCheck("tshirt").ButtonOf("single"));
                await Task.Delay(100);
                Press(demo.ImageAdjustButtonForCheck("img_tshirt_angle_plus"));
                await Task.Delay(100);
                Press(demo.ImageAdjustButtonForCheck("img_tshirt_updown_plus"));
                await WaitAsync(() => demo.ImageAdjustApplyCount >= applies + 1, 60);
                await Task.Delay(800);

                var placed = Appearance();
                var exportOk2 = await demo.ExportStillForCheckAsync(ExportImagePath("t_tall_placed"));
                // diff2 is measured against the tall export rather than the plain baseline, and it
                // only needs to exceed 0.5% to show that the placement changed.
                var diff2 = ImageDiff(ExportImagePath("t_tall"), ExportImagePath("t_tall_placed"));
                Shot3D("t_tall_placed_scene");
                await Shot(demo, "t_tall_placed_tailor");
                // Any clipped text in the placement panel is a failure, and only a count of
                // exactly 0 passes.
                var clipped2 = ChromeCheck.LogClipped(demo, "仕立て・画像の置き方", "[UserPatternCheck]", null);
                if (clipped2 is 0) UOk("仕立て・画像の置き方の欄：字の欠け 0");
                else UNg($"仕立て・画像の置き方の欄：字の欠け {clipped2}");

                // One press of each plus button must leave angle_deg at 15 and offset_y_cm at 2
                // within 1e-6, with mode single. A missing field reads as 0 and so fails.
                if (
                    placed?["mode"]?.GetValue<string>() == "single" &&
                    Math.Abs((placed["angle_deg"]?.GetValue<double>() ?? 0) - 15) < 1e-6 &&
                    Math.Abs((placed["offset_y_cm"]?.GetValue<double>() ?? 0) - 2) < 1e-6 &&
                    demo.ImageAdjustApplyCount == applies + 1 &&
                    exportOk2 && diff2 > 0.005)
                {
                    UOk($"置き方：1 枚・15°・下へ 2cm → 外見 {placed.ToJsonString()}・網の作り直し 1 回・書き出しの差 {diff2:P1}");
                }
                else
                {
                    UNg($"置き方：外見 {placed?.ToJsonString()}・作り直し {demo.ImageAdjustApplyCount - applies} 回・差 {diff2:P2}");
                }
            UNum($"場面 tall の置き方（1 枚・15°・下 2cm）：繰り返しとの差 {diff2:P1}");
                // Later reopen comparisons use the placed export, because that is the state that
                // gets saved.
                lastExport = ExportImagePath("t_tall_placed");
            }

            // Saves under a fixed check name. The id reported by the save replaces actorId, and
            // the previous id is kept when the save reports none.
            DemoPage.TailorNameForCheck = "_upat_check";
            var saved = await demo.SaveTailorAsync();
            actorId = demo.TailorMineIdForCheck ?? actorId;
            if (!saved || actorId == null)
            {
                UNg("保存できない（" + im.Key + "）");
                return actorId;
            }
            // The check waits until the route starts with //actor, so the next open begins from
            // the actor hub.
            demo.PressBackHome();
            await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 20);
            await Task.Delay(1000);
            // The saved actor's thumbnail, if it exists, is copied into the shots folder,
            // overwriting any earlier copy.
            var thumb = ActorStore.ListMine().FirstOrDefault(x => x.Id == actorId)?.Thumb;
            if (thumb != null && File.Exists(thumb))
            {
                File.Copy(thumb, Path.Combine(_shots, "t_" + im.Key + "_thumb.jpg"), true);
            }
            // demo is reassigned to the reopened page, so Appearance and ScenePattern now read it.
            demo = await UOpenTailorAsync(actorId);
            if (demo == null)
            {
                return actorId;
            }
            await Task.Delay(1500);
            var reExport = await demo.ExportStillForCheckAsync(ExportImagePath("t_" + im.Key + "_reopen"));
            Shot3D("t_" + im.Key + "_reopen_scene");
            // A good reopen differs from the pre-save export by less than 0.5% and from the plain
            // baseline by more than 1%. The scene pattern must also contain the import name, with
            // a null name replaced by "?".
            var reDiff = ImageDiff(lastExport, ExportImagePath("t_" + im.Key + "_reopen"));
            var reDiffSolid = ImageDiff(ExportImagePath("t0_solid"), ExportImagePath("t_" + im.Key + "_reopen"));
            if (reExport &&
                (ScenePattern()?.Contains(name ?? "?", StringComparison.Ordinal) ?? false) &&
                reDiff < 0.005 && reDiffSolid > 0.01)
            {
                UOk($"保存して開き直した（{im.Key}）：場面の服 {ScenePattern()}・前の 1 コマとの差 {reDiff:P2}・無地との差 {reDiffSolid:P1}・アクターの静止画 {(thumb == null ? "無し" : Path.GetFileName(thumb))}");
            }
            else
            {
                UNg($"開き直し（{im.Key}）：書き出し {reExport}・場面 {ScenePattern()}・前との差 {reDiff:P2}・無地との差 {reDiffSolid:P2}");
            }
            UNum($"開き直し {im.Key}：前の 1 コマとの差 {reDiff:P2}・無地との差 {reDiffSolid:P1}");
            // lastName is set only after a full save and reopen, so null below means no image got
            // that far.
            lastName = name;
        }

        if (lastName == null)
        {
            return actorId;
        }
        try
        {
            // The scene ZIP must hold exactly one entry under private/user_patterns/, and that
            // entry must be the last image's pattern.png.
            var sceneZip = await demo.ExportTailorSceneForCheckAsync();
            cleanup.Add(sceneZip.ZipPath);
            using (var z = ZipFile.OpenRead(sceneZip.ZipPath))
            {
                var ups = z.Entries.Where(e => e.FullName.StartsWith("private/user_patterns/", StringComparison.Ordinal))
                    .Select(e => e.FullName).ToList();
                if (ups.Contains($"private/user_patterns/{lastName}/pattern.png") && ups.Count == 1)
                {
                    UOk($"場面の ZIP に画像が入る：{string.Join("・", ups)}（{sceneZip.Bytes / 1024}KB・私物 {string.Join("・", sceneZip.Private)}）");
                }
                else
                {
                    UNg("場面の ZIP の画像：" + string.Join("・", ups) + "・私物 " + string.Join("・", sceneZip.Private));
                }
            }
            // The local image is deleted before importing the ZIP. If PathOf finds the image
            // afterwards, only the ZIP can have restored it.
            UserPatternStore.Delete(lastName);
            var sceneImport = await demo.ImportSceneZipForCheckAsync(sceneZip.ZipPath);
            var sid = sceneImport.SceneId;
            if (sid != null)
            {
                // The imported scene folder is queued for cleanup as soon as its id is known,
                // whether or not the check passes.
                cleanup.Add(SceneArchive.SceneDir(sid));
            }
            if (sceneImport.SceneId != null && UserPatternStore.PathOf(lastName) != null)
            {
                UOk("画像を消して ZIP を読み込むと戻る（" + string.Join("・", sceneImport.Notes.Where(n => n.Text.Contains(Localization.Str.Zip_KindPattern, StringComparison.Ordinal))) + "）");
            }
            else
            {
                UNg($"ZIP の読み込み：{sceneImport.Refusal}・{string.Join("・", sceneImport.Notes)}・画像 {(UserPatternStore.PathOf(lastName) == null ? "無い" : "ある")}");
            }
        }
        catch (Exception e)
        {
            UNg("場面の ZIP：" + e.Message);
        }

        try
        {
            var presPack = await demo.ExportTailorPresPackForCheckAsync();
            cleanup.Add(presPack.ZipPath);
            using (var z = ZipFile.OpenRead(presPack.ZipPath))
            {
                var upp = z.Entries.Where(e => e.FullName.StartsWith("private/user_patterns/", StringComparison.Ordinal))
                    .Select(e => e.FullName).ToList();
                if (upp.Count == 1) UOk($"プレゼンの包みに画像が入る：{upp[0]}（{presPack.Bytes / 1024}KB）");
                else UNg("プレゼンの包みの画像：" + string.Join("・", upp));
                // VerifyPresPackForCheckAsync returns null when the pack passes, and an error text
                // otherwise.
                var verifyError = await demo.VerifyPresPackForCheckAsync(presPack.ZipPath);
                if (verifyError == null) UOk("プレゼンの包みを受け取る側の確かめを通る（柄の画像の項目を知らない項目にしない）");
                else UNg("プレゼンの包みの確かめ：" + verifyError);
            }
        }
        catch (Exception e)
        {
            UNg("プレゼンの包み：" + e.Message);
        }
        // Removes the image that the scene import restored, so the reopen below really runs
        // without it.
        UserPatternStore.Delete(lastName);

        DemoPage.TailorNameForCheck = "_upat_check";
        demo.PressBackHome();
        await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 20);
        await Task.Delay(1000);
        // With the image gone, the design must still open and export. It must be within 1% of the
        // plain baseline, with no scene pattern, while the appearance value is still printed
        // because it is expected to remain.
        demo = await UOpenTailorAsync(actorId);
        if (demo == null)
        {
            UNg("画像を消した後に開けない");
            return actorId;
        }
        await Task.Delay(1500);
        var reExport2 = await demo.ExportStillForCheckAsync(ExportImagePath("t_missing"));
        Shot3D("t_missing_scene");
        var reDiff2 = ImageDiff(ExportImagePath("t0_solid"), ExportImagePath("t_missing"));
        if (reExport2 && reDiff2 < 0.01 && UserPatternStore.PathOf(lastName) == null && ScenePattern() == null)
        {
            UOk($"画像を消して開き直した：落ちずに開き、服は無地（場面の服の柄 なし・無地との差 {reDiff2:P2}・外見の値 {Appearance()?[UserImageCard]} は残る）");
        }
        else
        {
            UNg($"画像を消した後：書き出し {reExport2}・場面の服 {ScenePattern()}・無地との差 {reDiff2:P2}");
        }
        UNum($"画像を消した後：無地との差 {reDiff2:P2}（落ちずに開いた）");

        DemoPage.TailorNameForCheck = "使わない";
        demo.PressBackHome();
        await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 20);
        return actorId;
    }

    /// <summary>
    /// Goes to the actor hub, opens the actor, and returns its tailor page only when the page has
    /// started and reports ready. On any failure it logs and returns null.
    /// </summary>
    private async Task<DemoPage> UOpenTailorAsync(string id)
    {
        await Shell.Current.GoToAsync("//actor");
        if (!await WaitAsync(() => Shell.Current.CurrentPage is ActorHubPage, 15))
        {
            UNg("アクターの一覧へ行けない");
            return null;
        }
        await Task.Delay(1500);
        var hub = (ActorHubPage)Shell.Current.CurrentPage;
        // The completion source is set on DemoPage before OpenAsync, so a start signalled during
        // the open is not missed.
        var started = new TaskCompletionSource<string>();
        DemoPage.TailorStarted = started;
        await hub.OpenAsync(id);
        // 600000 ms is a ten-minute ceiling. The delay is not cancelled when the start arrives
        // first.
        if (await Task.WhenAny(started.Task, Task.Delay(600000)) != started.Task ||
            DemoPage.Instance is not { } d1)
        {
            UNg("仕立ての画面が開かない（" + id + "）");
            return null;
        }
        var demo = d1;
        if (!await WaitAsync(() => demo.TailorReadyForCheck, 90))
        {
            UNg("仕立ての画面が用意できない");
            return null;
        }
        // started.Task has already completed by here, so Result does not block.
        ULog("[UserPatternCheck] 仕立ての画面：" + started.Task.Result);
        demo.ShowTabForCheck("a_wear");
        await Task.Delay(800);
        return demo;
    }

    /// <summary>
    /// Opens the real image picker from the fabric tab, waits at most 30 seconds, and logs whether
    /// it closed. It never awaits the picker beyond that.
    /// </summary>
    private async Task UOpenPickerAsync()
    {
        ImportForCheck = null;
        await Shell.Current.GoToAsync("//clothingDesign");
        await Task.Delay(3000);
        var page = Shell.Current.CurrentPage as ClothingDesignPage;
        if (page == null)
        {
            ULog("[UserPatternCheck] 衣装の頁へ戻れない（選ぶ画面は開かない）");
            return;
        }
        page.Press(page._tabButtons["fabric"]);
        await Task.Delay(1500);
        ULog("[UserPatternCheck] 選ぶ画面を開く：30 秒待つ");
        var picker = page.PickPatternImageAsync(false);
        await Task.WhenAny(picker, Task.Delay(30000));
        ULog("[UserPatternCheck] 選ぶ画面：" + (picker.IsCompleted ? "閉じた" : "開いたまま"));
    }

    /// <summary>
    /// The first successful result is cached in _runtimeCanonicalTorso and returned on later calls.
    /// Before that, a loaded body pattern with a known native height and an approved torso asset is
    /// required, or it throws.
    /// </summary>
    private async Task<BasicTorsoFile> LoadBasicTorsoAsync()
    {
        if (_runtimeCanonicalTorso != null)
        {
            return _runtimeCanonicalTorso.Torso;
        }
        if (_loadedBodyPattern == null)
        {
            throw new InvalidOperationException("先に人体メッシュを読み込んでください");
        }
        var pattern = _loadedBodyPattern.Value;
        var nativeHeight = BodyMeshLoader.TryGetNativeHeightCm(pattern.JsonPath);
        if (nativeHeight == null)
        {
            throw new InvalidOperationException($"body_id={pattern.BodyId} のネイティブ身長が不明です");
        }
        // With no target height loaded, the torso is built at the body's native height.
        float targetHeightCm = _loadedTargetHeightCm ?? nativeHeight.Value;
        var asset = await CanonicalTorsoLibrary.LoadAsync(pattern.BodyId)
            ?? throw new InvalidOperationException($"body_id={pattern.BodyId} の承認済み基準トルソがありません。ネイティブ身長で「管理者: 基本トルソを保存」を実行してください");
        _runtimeCanonicalTorso = CanonicalTorsoLibrary.CreateRuntime(asset, targetHeightCm);
        return _runtimeCanonicalTorso.Torso;
    }

    /// <summary>
    /// Falls back to the default parameters when no recipe is loaded or the recipe lacks a torso
    /// module. Otherwise it adapts the resolved recipe parameters.
    /// </summary>
    private NorroRia.Pattern.PatternParams ReadParams()
    {
        if (_viewModel.Recipe == null || !HasTShirtTorsoParameters)
        {
            return NorroRia.Pattern.PatternParams.Default;
        }
        return NorroRia.Pattern.TShirtPatternParamsAdapter.ToPatternParams(
            ReadResolvedParameters());
    }

    /// <summary>
    /// True only when the loaded recipe lists a module named exactly torso, compared by ordinal.
    /// </summary>
    private bool HasTShirtTorsoParameters
    {
        get
        {
            var recipe = _viewModel.Recipe;
            if (recipe == null)
            {
                return false;
            }
            return recipe.Modules.Contains("torso", StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Throws while no recipe is loaded. BaseEmpties stays null until LoadBasicTorsoAsync has
    /// succeeded, so a call before that injects without torso empties.
    /// </summary>
    private ResolvedParameters ReadResolvedParameters()
    {
        if (_viewModel.Recipe == null)
        {
            throw new InvalidOperationException("衣服レシピを読み込み中です。");
        }
        return SleeveArmPath.Inject(
            _viewModel.ResolveParameters(),
            _runtimeCanonicalTorso?.BaseEmpties);
    }

    /// <summary>
    /// 首と左右の肩に当たる UV の目印を返す。目印の表があればそれを使い、無ければ
    /// 網の最も高い帯（高さの幅の 3%）から中央と左右の端の頂点を選ぶ。
    /// </summary>
    private static (double, double)[] Build3DAnchoredUvMarkers(Vec3[] vertices, double[] u, double[] v, IReadOnlyDictionary<string, (double, double)> anchors = null)
    {
        // With an anchor table the mesh is ignored. Missing keys are skipped, so the result holds
        // 0 to 3 entries in the order neck, left, right.
        if (anchors != null)
        {
            var fromAnchors = new List<(double, double)>(3);
            if (anchors.TryGetValue("neck", out var neck))
            {
                fromAnchors.Add(neck);
            }
            if (anchors.TryGetValue("leftShoulder", out var leftShoulder))
            {
                fromAnchors.Add(leftShoulder);
            }
            if (anchors.TryGetValue("rightShoulder", out var rightShoulder))
            {
                fromAnchors.Add(rightShoulder);
            }
            return fromAnchors.ToArray();
        }
        // Empty or mismatched arrays give an empty result rather than an index error.
        if (vertices.Length == 0 || u.Length != vertices.Length || v.Length != vertices.Length)
        {
            return Array.Empty<(double, double)>();
        }
        double maxZ = vertices.Max(p => p.Z);
        double minZ = vertices.Min(p => p.Z);
        // For Z running from 0 to 150, the band is 4.5, so vertices with Z of at least 145.5 count
        // as top. The 0.0001 floor keeps a flat mesh from having a zero-width band.
        double zBand = Math.Max(0.0001, (maxZ - minZ) * 0.03);
        var top = vertices
            .Select((p, i) => new { Index = i, Point = p })
            .Where(x => x.Point.Z >= maxZ - zBand)
            .OrderByDescending(x => x.Point.Z)
            .ThenBy(x => Math.Abs(x.Point.X))
            .ToArray();
        if (top.Length == 0)
        {
            return Array.Empty<(double, double)>();
        }
        var markers = new List<(double, double)>();
        // The neck marker is the top-band vertex nearest X = 0, with the higher one winning ties.
        var center = top
            .OrderBy(x => Math.Abs(x.Point.X))
            .ThenByDescending(x => x.Point.Z)
            .First();
        markers.Add((u[center.Index], v[center.Index]));
        // Vertices within 1e-6 of X = 0 belong to neither side. A missing side is simply omitted,
        // so with no left vertex the right marker lands at index 1.
        var left = top
            .Where(x => x.Point.X < -1e-6)
            .OrderByDescending(x => Math.Abs(x.Point.X))
            .ThenByDescending(x => x.Point.Z)
            .FirstOrDefault();
        if (left != null)
        {
            markers.Add((u[left.Index], v[left.Index]));
        }
        var right = top
            .Where(x => x.Point.X > 1e-6)
            .OrderByDescending(x => Math.Abs(x.Point.X))
            .ThenByDescending(x => x.Point.Z)
            .FirstOrDefault();
        if (right != null)
        {
            markers.Add((u[right.Index], v[right.Index]));
        }
        return markers.ToArray();
    }

    /// <summary>
    /// 目印ごとに、いまの UV で最も近い点を選んで返す。
    /// </summary>
    private static (double, double)[] MatchMarkersToCurrentUv((double, double)[] markers, double[] currentU, double[] currentV)
    {
        // Returns empty when there are no markers or no current UVs.
        if (markers.Length == 0 || currentU.Length == 0 || currentV.Length == 0)
        {
            return Array.Empty<(double, double)>();
        }
        var matched = new List<(double, double)>(markers.Length);
        foreach (var marker in markers)
        {
            int best = -1;
            double bestDistance = double.PositiveInfinity;
            // This is a linear scan on squared distance. Because the comparison is strict, the
            // first of equally near points wins.
            for (int i = 0; i < currentU.Length; i++)
            {
                double du = currentU[i] - marker.Item1;
                double dv = currentV[i] - marker.Item2;
                double distance = du * du + dv * dv;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            // best stays -1 only when no distance compares below infinity, for example with NaN
            // coordinates, and that marker is then dropped.
            if (best >= 0)
            {
                matched.Add((currentU[best], currentV[best]));
            }
        }
        return matched.ToArray();
    }
}
