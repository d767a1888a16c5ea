/*
 * Members the page's parts share that the first commit lost: the environment setting read with
 * a fallback, the bundled scene ids and copying their clip files, reading a scene's clips into
 * level envelopes, the orientation the page wants and the grid arrangement for it, fitting a popup
 * to the operation area, caption style names, the blocking place at a time, switching the first
 * actor's makeup, clearing the crowd, turning a plan prop, the still capture, and small helpers
 * for the checks (bones, hashes, spreads, step rows).
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>アプリに同梱する場面（scenes/&lt;id&gt;.scene.json）</summary>
    private static readonly IReadOnlyList<string> BundledSceneIds =
    [
        "demo_narrated", "demo_narrated_aligned", "demo_narrated_captions", "demo_explainer",
        "pres_intro_5", "pres_video_6", "pres_sample", "pres_sample_en", "demo_record", "male_sleeve1", "idol_chorus", "male_chorus",
    ];

    /// <summary>環境変数。無いか空なら d。</summary>
    private static string Env(string n, string d)
    {
        var v = Environment.GetEnvironmentVariable(n);
        return string.IsNullOrEmpty(v) ? d : v;
    }

    /// <summary>バイト数を MB に。</summary>
    private static double ToMb(double bytes) => Math.Round(bytes / (1024d * 1024d), 1);

    /// <summary>いま横置きで並べているか。</summary>
    private bool Landscape => _landscape == true;

    /// <summary>頁が横長なら横置きにしたい。</summary>
    private bool WantLandscape() => Width > Height;

    /// <summary>
    /// Landscape puts the operation area in the side column beside the 3D surface; portrait puts
    /// the surface across the top and the operation area under it.
    /// </summary>
    private void ApplyOrientation(bool landscape)
    {
        RootGrid.ColumnDefinitions[0].Width = landscape ? new GridLength(SideColumnWidth) : GridLength.Auto;
        if (landscape)
        {
            Grid.SetRow(OpArea, 1); Grid.SetColumn(OpArea, 0); Grid.SetColumnSpan(OpArea, 1);
            Grid.SetRow(Demo3DSurface, 1); Grid.SetColumn(Demo3DSurface, 1); Grid.SetColumnSpan(Demo3DSurface, 1);
        }
        else
        {
            Grid.SetRow(OpArea, 2); Grid.SetColumn(OpArea, 0); Grid.SetColumnSpan(OpArea, 2);
            Grid.SetRow(Demo3DSurface, 1); Grid.SetColumn(Demo3DSurface, 0); Grid.SetColumnSpan(Demo3DSurface, 2);
        }
        Grid.SetRow(SceneControls, Grid.GetRow(Demo3DSurface));
        Grid.SetColumn(SceneControls, Grid.GetColumn(Demo3DSurface));
        Grid.SetColumnSpan(SceneControls, Grid.GetColumnSpan(Demo3DSurface));
    }

    /// <summary>Popup を操作の場所の大きさに合わせる。測れてから（大きさが変わるたびに）収め直す。</summary>
    private void FitPopupToOpArea(Popup popup)
    {
        bool land = Landscape;
        double w = land ? SideColumnWidth : Width;
        double h = OpArea.Height > 0 ? OpArea.Height : Height;
        popup.SizeChanged += (_, _) => FitPopup(popup, w, h, land);
    }

    /// <summary>座面の箱を下げる量（cm）：場面全体の最大か、椅子ごと。</summary>
    private float SeatLoweredFor(string key) =>
        SeatLowerSceneWide ? (_blkSeatLowered.Count == 0 ? 0f : _blkSeatLowered.Values.Max())
        : _blkSeatLowered.GetValueOrDefault(key);

    /// <summary>字幕の見せ方の名前。</summary>
    private static string CaptionStyleName(string style) => style switch
    {
        "band" => Str.Caption_StyleBand,
        "off" => Str.Caption_StyleOff,
        _ => Str.Caption_StyleOutline,
    };

    /// <summary>字幕のボタン：いまの見せ方から 縁どり → 帯 → 出さない → 縁どり の順に次へ送る。</summary>
    private void OnCycleCaptionStyleClicked(object? sender, EventArgs e)
    {
        _uiCaptionStyle = CaptionStyleNow switch
        {
            "outline" => "band",
            "band" => "off",
            _ => "outline",
        };
        RefreshCaptionButton();
        Log($"[CaptionPreview] 字幕の出し方：{CaptionStyleNow}（ボタン）");
    }

    /// <summary>字幕のボタンの字：選んでいなければ場面のままの見せ方を、選んでいればその見せ方を出す。</summary>
    private string CaptionButtonLabel => _uiCaptionStyle is null
        ? Str.Caption_ButtonAsScene(CaptionStyleName(CaptionStyleNow))
        : Str.Caption_Button(CaptionStyleName(_uiCaptionStyle));

    /// <summary>立ち位置の計画で、t 秒の主役の置き場。</summary>
    private ScenePlayer.Place BlockingPlace(double t)
    {
        var (p, yaw) = _blocking.At(t);
        return new ScenePlayer.Place(p.X, p.Y, yaw);
    }

    /// <summary>立ち位置の計画で、t 秒の主役の持ち上げ（cm）。再生器の上書きが無ければ 0。</summary>
    private double BlockingLift(double t) => _player?.LiftOverride?.Invoke(t) ?? 0;

    /// <summary>扉の板の t 秒の回り：計画の開き角に開く向きの符号を掛け、軸（Y）の周りに回す。</summary>
    private System.Numerics.Quaternion DoorRotation((string Key, System.Numerics.Vector2 Pivot, float OpenSign, List<NorroRia.Motion.WallMount.DoorBox> Boxes) door, double t) =>
        System.Numerics.Quaternion.CreateFromAxisAngle(System.Numerics.Vector3.UnitY, door.OpenSign * (float)_blocking.DoorAngle(door.Key, t) * MathF.PI / 180f);

    /// <summary>人物の計測位置（1 = 1 cm）をワールドの座標（m）に戻す。SitPlan.WorldToBodyCm の逆。</summary>
    private static System.Numerics.Vector3 BodyToWorld(System.Numerics.Vector3 bodyCm, ScenePlayer.Place place, float floorY)
    {
        var yaw = place.YawDeg * MathF.PI / 180;
        var cs = MathF.Cos(yaw); var sn = MathF.Sin(yaw);
        var fx = -bodyCm.X / 100; var fz = bodyCm.Z / 100;
        var dx = fx * cs + fz * sn; var dz = -fx * sn + fz * cs;
        return new System.Numerics.Vector3(place.XM + dx, (bodyCm.Y - floorY) / 100, place.ZM + dz);
    }

    /// <summary>画面の物の四隅が画の外へ出た辺と、出た量（画の幅・高さに対する %）。</summary>
    private static string EdgeWhy(float minX, float maxX, float minY, float maxY)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sides = new List<string>();
        if (minX < -0.001f) sides.Add(string.Create(inv, $"左へ {-minX * 100:0.0}%"));
        if (maxX > 1.001f) sides.Add(string.Create(inv, $"右へ {(maxX - 1) * 100:0.0}%"));
        if (minY < -0.001f) sides.Add(string.Create(inv, $"上へ {-minY * 100:0.0}%"));
        if (maxY > 1.001f) sides.Add(string.Create(inv, $"下へ {(maxY - 1) * 100:0.0}%"));
        return "はみ出す：" + string.Join("・", sides);
    }

    /// <summary>今描いた画を png へ写す。撮れなければ null。</summary>
    private static string? PcProof(string png)
    {
        try
        {
            if (RbfxMauiHost.Native.RbfxBridge.SaveVisualProof() != RbfxMauiHost.Native.RbfxApiResult.Ok
                || !File.Exists(RbfxHostPage.VisualProofPath)) return null;
            File.Copy(RbfxHostPage.VisualProofPath, png, true);
            return png;
        }
        catch (Exception e) { Log("[Shot] 画を写せない " + png + "：" + e.Message); return null; }
    }

    /// <summary>見えている字を調べるとき、開発用の数えの欄は除く（その欄は状態ごとに別に確かめる）。</summary>
    private bool SkipForOpenNotice(VisualElement v) => ReferenceEquals(v, _devOpenCounts);

    /// <summary>横では画面の切り欠きと端の帯を避ける：全体の格子を画面の安全な領域の内側に収める。</summary>
    private void ApplyLandscapeInsets()
    {
        var container = new Microsoft.Maui.SafeAreaEdges(Microsoft.Maui.SafeAreaRegions.Container);
        if (!RootGrid.SafeAreaEdges.Equals(container))
            RootGrid.SafeAreaEdges = container;
    }

    /// <summary>カメラの姿勢を、位置と注視点の値そのまま（R）で並べた鍵にする。重算した姿勢がそろうかを比べる。</summary>
    private static string PoseKey(SceneCamera.Pose p) => string.Create(Inv,
        $"{p.Position.X:R},{p.Position.Y:R},{p.Position.Z:R}|{p.Look.X:R},{p.Look.Y:R},{p.Look.Z:R}");

    /// <summary>主役の骨の節。無ければ 0。</summary>
    private ulong ActorBone(string name) => _scene.BoneNodes.TryGetValue(name, out var node) ? node : 0;

    /// <summary>長さ。</summary>
    private static float Mag(System.Numerics.Vector3 v) => v.Length();

    /// <summary>位置（m）を JSON の [x, y, z] に、mm まで丸めて。</summary>
    private static JsonArray ToJsonArray(System.Numerics.Vector3 v) =>
        new(Math.Round(v.X, 3), Math.Round(v.Y, 3), Math.Round(v.Z, 3));

    /// <summary>ファイルの SHA-256（16 進）。</summary>
    private static string Sha(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>場面の JSON の最初の演者。</summary>
    private static JsonObject FirstActor(JsonNode scene) => (JsonObject)scene["actors"]![0]!;

    /// <summary>寄りの名前。</summary>
    private static string FrameLabel(string frame) => frame switch
    {
        "upper_body" => Str.Camera_FrameUpperBody,
        "head" => Str.Camera_FrameHead,
        "full_body" => Str.Camera_FrameFullBody,
        _ => frame,
    };

    /// <summary>
    /// Reads each clip's WAV, relative to the scene file's folder, into a level envelope keyed by
    /// clip id. Given envelopes, only the clips not in it yet are read and added to it. A clip whose
    /// file is missing or can't be read is left out with a note.
    /// </summary>
    private async Task<(Dictionary<string, AudioEnvelope> Envelopes, List<string> Notes)> LoadAudioAsync(
        string sceneId, ScenePlayer.Scene scene, Dictionary<string, AudioEnvelope>? envelopes = null)
    {
        envelopes ??= new Dictionary<string, AudioEnvelope>(StringComparer.Ordinal);
        var notes = new List<string>();
        string dir = Path.GetDirectoryName(SceneFilePath(sceneId))!;
        foreach (var clip in scene.Audio)
        {
            if (clip.File.Length == 0 || envelopes.ContainsKey(clip.Id))
                continue;
            string path = Path.Combine(dir, clip.File);
            if (!File.Exists(path))
            {
                notes.Add(Str.Main_AudioFileMissing(clip.Id, clip.File));
                continue;
            }
            try
            {
                envelopes[clip.Id] = await Task.Run(() => AudioEnvelope.FromWav(path));
            }
            catch (Exception ex)
            {
                notes.Add(Str.Main_AudioReadFailed(clip.Id, ex.Message));
            }
        }
        return (envelopes, notes);
    }

    /// <summary>
    /// Copies a bundled scene's clip files (scenes/&lt;id&gt;/&lt;file&gt; in the package) beside its
    /// scene file when they are not there yet. A clip the package does not hold is left to speech
    /// filling when the scene opens.
    /// </summary>
    private static async Task EnsureBundledAudioAsync(string sceneId)
    {
        string path = SceneFilePath(sceneId);
        if (!BundledSceneIds.Contains(sceneId) || !File.Exists(path))
            return;
        string dir = Path.GetDirectoryName(path)!;
        ScenePlayer.Scene scene;
        try
        {
            scene = ScenePlayer.Parse(await File.ReadAllTextAsync(path));
        }
        catch (Exception ex)
        {
            Log($"[Scene] 同梱の作品「{sceneId}」を読めない：{ex.Message}");
            return;
        }
        foreach (var clip in scene.Audio.Where(a => a.File.Length > 0))
        {
            string dst = Path.Combine(dir, clip.File);
            if (File.Exists(dst))
                continue;
            try
            {
                await using Stream src = await FileSystem.OpenAppPackageFileAsync("scenes/" + sceneId + "/" + clip.File);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                await using FileStream output = File.Create(dst);
                await src.CopyToAsync(output);
                Log($"[Scene] 同梱の声 {sceneId}/{clip.File} を写した");
            }
            catch (FileNotFoundException)
            {
                continue;
            }
            catch (Exception ex)
            {
                Log($"[Scene] 同梱の声 {sceneId}/{clip.File} を写せない：{ex.Message}");
            }
        }
    }

    /// 1 人目の化粧を替える（0 は無し）。体を読み直すなら体ごと組み直してカツラを付け直し、しないなら顔の絵だけ貼り替える
    private async Task<(bool Ok, long Ms, string What)> SwitchMakeupAsync(int makeupIndex, bool reloadBody)
    {
        _makeupIndex = makeupIndex; UpdateButtons();
        var sw = Stopwatch.StartNew();
        if (!reloadBody)
        {
            var (faceOk, faceWhat) = await _scene.ReplaceFaceMakeupAsync(CurrentFace(), SelectedMakeup);
            return (faceOk, sw.ElapsedMilliseconds, faceWhat);
        }
        // The span lasts until the method returns, so it covers the body rebuild and the wig.
        using var makeupSpan = OpSpans.Measure("化粧を付ける");
        var (ok, what, rebuilt) = await _scene.ReplaceBodyAsync(BodyMeshLoader.Patterns[_bodyIndex], CurrentFace(), SelectedMakeup);
        if (ok && rebuilt && SelectedWig is { } wigPath) await _scene.AttachWigAsync(wigPath);
        return (ok, sw.ElapsedMilliseconds, what);
    }

    /// 2 人目から後の人物を外す：動きを止め、服・カツラ・体の順に片づける。
    private void ClearCrowd()
    {
        foreach (var x in _crowd)
        {
            x.Animator.StopAll();
            try
            {
                x.Scene.RemoveGarment();
                x.Scene.RemoveWig();
                x.Scene.DestroyBody();
            }
            catch (Exception ex)
            {
                Log($"[Actors] {x.Id} を外せない：{ex.Message}");
            }
        }
        _crowd.Clear();
    }

    /// <summary>測り始めた時の体・再生器・姿勢がまだ場面のものなら、その測りは生きている。</summary>
    private bool IsReachJobCurrent(ReachJob job) =>
        ReferenceEquals(_reachJob, job)
        && job.Body == _scene.BodyNode
        && ReferenceEquals(job.Player, _player)
        && ReferenceEquals(job.Pose, _scene.BodyPose);

    /// <summary>
    /// Renders the frame at the current clock to a PNG with the export's size, aspect, captions,
    /// watermark and background, through the same capture as the video export. Returns the path,
    /// or null after showing why it failed.
    /// </summary>
    private async Task<string?> CaptureStillCoreAsync()
    {
        _running = false;
        PauseAudio();
        PlayButton.Text = Str.Common_Play;
        var options = BuildExportOptions();
        options.Captions = await BuildCaptionOverlayAsync(options.Width, options.Height);
        try
        {
            Directory.CreateDirectory(ExportDir);
        }
        catch (Exception ex)
        {
            SetExportStatus(Str.Export_StillDirFailed(ex.Message), false);
            return null;
        }
        var name = $"{Media.VideoExportPlan.AspectTag(_exportAspect)}_{Media.VideoExportPlan.ShortSideOf(_exportQuality)}p";
        var path = Path.Combine(ExportDir, string.Create(Inv, $"atoi_{_openSceneId}_{name}_{_clock:0.00}s.png"));
        var src = new ExportFrameSource(this) { LipsyncLeadSeconds = options.LipsyncLeadSeconds };
        StopVideoNow("静止画");
        PauseFrameLoop();
        VideoExporter.Outcome outcome;
        try
        {
            outcome = await VideoExporter.CaptureStillAsync(options, src, _clock, path, Log);
        }
        catch (Exception ex)
        {
            outcome = VideoExporter.Outcome.Fail(ex.Message);
        }
        finally
        {
            ResumeFrameLoop();
        }
        if (!outcome.Ok)
        {
            SetExportStatus(Str.Export_StillFailed(outcome.Message), false);
            return null;
        }
        CopyStillForCheck(path);
        return path;
    }

    /// <summary>
    /// 平面図：選んでいる物を dDeg 回す（群を選んでいれば群を回す）。床の物は向きを、上に置いた物は
    /// 置いたときの向きを書く。
    /// </summary>
    internal void PlanTurn(float dDeg)
    {
        if (_plan is null) return;
        if (_planMultiMode) { PlanTurnGroup(dDeg); return; }
        var prop = _plan.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == _planSel);
        if (prop is null || prop.Locked is not null) return;
        PushPlanUndo();
        if (prop.On is not null)
            SetOnYaw(prop.Key, NormalizeYaw(PlanRelYaw(prop.Key) + dDeg));
        else
            SetFloorOverride(prop.Key, prop.Center, NormalizeYaw(prop.YawDeg + dDeg));
        Log(string.Create(Inv, $"[Plan] 物 {prop.Key} を回した：{dDeg:+0;-0}°"));
        RefreshPlanView();
    }

    /// <summary>場面の一覧の Popup が開いて大きさが決まるまで待つ（5 秒まで）。</summary>
    private async Task WaitUiAsync()
    {
        for (int i = 0; i < 50 && (_scenePopup is null || _scenePopup.Height <= 0); i++)
            await Task.Delay(100);
    }

    /// <summary>画面の 3D の大きさ（画素）。字幕や札の板を、画面と同じ大きさで描くのに使う。</summary>
    private (int Width, int Height) PreviewCaptionSize()
    {
        double density = 1;
        try { density = Microsoft.Maui.Devices.DeviceDisplay.Current.MainDisplayInfo.Density; } catch (Exception) { }
        if (density <= 0) density = 1;
        return ((int)Math.Round(Demo3DSurface.Width * density), (int)Math.Round(Demo3DSurface.Height * density));
    }

    /// <summary>値の散らばり：最小・中央・最大（値が無ければ「—」）。</summary>
    private static string DescribeSpread(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return "—";
        var sorted = values.OrderBy(v => v).ToArray();
        return string.Create(Inv, $"最小 {sorted[0]:F2}・中央 {sorted[sorted.Length / 2]:F2}・最大 {sorted[^1]:F2}");
    }

    /// <summary>見出し・−・値・＋ の一行。ボタンの AutomationId は id_minus と id_plus。</summary>
    private static View StepRow(string title, Label value, string id, Action minus, Action plus)
    {
        var down = new Button { Text = "−", FontSize = 15, MinimumHeightRequest = 44, MinimumWidthRequest = 44, AutomationId = id + "_minus" };
        var up = new Button { Text = "＋", FontSize = 15, MinimumHeightRequest = 44, MinimumWidthRequest = 44, AutomationId = id + "_plus" };
        down.Clicked += (_, _) => minus();
        up.Clicked += (_, _) => plus();
        value.FontSize = 15;
        value.VerticalOptions = LayoutOptions.Center;
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 6,
        };
        row.Add(new Label { Text = title, FontSize = 15, VerticalOptions = LayoutOptions.Center }, 0, 0);
        row.Add(down, 1, 0);
        row.Add(value, 2, 0);
        row.Add(up, 3, 0);
        return row;
    }

    /// <summary>演者の包みを落とした結果を頼みに置き、記録に残す。</summary>
    private static void RecordFetchOutcome(PresActorJob job, NorroRia.Presentation.PresActor.Outcome outcome)
    {
        job.Result = outcome;
        ActorLog(string.Create(Inv, $"{job.Ref.Actor}：{outcome.Code}{(outcome.Message is null ? "" : "・" + outcome.Message)}（{outcome.Bytes} バイト・落とす {outcome.FetchMs}ms・入れる {outcome.InstallMs}ms）"));
    }
}
