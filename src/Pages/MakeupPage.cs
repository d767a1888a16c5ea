/*
 * Runs self-checks for the makeup page by driving its real controls through simulated button
 * clicks and touch feeds, reporting each result through Ok or Ng and taking screenshots along the
 * way. PartsAsync edits layers and compares preview images. TouchAsync drives orbit, pinch, front
 * reset, brush strokes, undo and the bare-face toggle. FromTailorAsync travels from the actor hub
 * through the tailor screen into this page, saves, and goes back. All of them read page state set
 * up during preparation, such as _setting, _previewCount and the touch router. The hair code picks
 * a wig, builds a pushed-out wig shape off the UI thread, converts GLB to MDL when stale, then
 * attaches and tints the wig and optional bangs on the Head, while the light override scales base
 * intensity by the look's brightness.
 */
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Pattern;
using NorroRia.Appearance;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class MakeupPage
{


        // ---- 自己検査：部位・色・ブラシ ----
        private async Task PartsAsync()
        {
            // The later steps use _tabButtons, _setting and the preview counter, which only exist
            // after preparation, so an unprepared page records a failure and stops here.
            if (!_prepared)
            {
                Ng("準備ができていないので部位を飛ばす"); return;
            }

            // 1) 選んでいる部位のスライダー：目のタブを押して出す
            ((IButtonController)_tabButtons["eyes"]).SendClicked();
            await Task.Delay(300);
            int before = _previewCount;
            // Setting opacity to itself changes nothing, but it still goes through EditPart and so
            // triggers a fresh preview. The count is captured first, so NextPreviewAsync waits for
            // a preview newer than it, and that preview becomes the baseline image.
            EditPart("eyeshadow", l => l with { Opacity = l.Opacity });
            string? basePng = await NextPreviewAsync(before, "base");

            // 色と濃さを見本の絵に映す
            int before2 = _previewCount;
            // The stopwatch spans from the edit to the arrival of the next preview, and its time
            // appears in the Ok message.
            var sw = Stopwatch.StartNew();
            EditPart("eyeshadow", l => l with { Color = "#6B7B9A", Opacity = 0.6f });
            string? shifted = await NextPreviewAsync(before2, "eyeshadow");
            if (basePng != null && shifted != null)
            {
                // MeanDiff compares the two PNGs, and a mean difference above 0.05 counts as a
                // visible change. If either preview is null, no colour verdict is recorded at all.
                double d = MeanDiff(basePng, shifted);
                if (d > 0.05)
                    Ok($"アイシャドウの色と濃さで見本の絵が変わった（平均の差 {d:0.00}・替えてから貼るまで {sw.ElapsedMilliseconds} ms）");
                else
                    Ng($"アイシャドウを替えても絵が変わらない（差 {d:0.000}）");
            }
            // The edit must both set _dirty and append a full-width asterisk to Title. If either
            // is missing, the check fails.
            if (!_dirty || !Title.EndsWith("＊", StringComparison.Ordinal))
                Ng($"替えた後に＊が付かない（{Title}）");
            else Ok($"替えた後の題「{Title}」");

            // 部位の「使う」スイッチ
            SetPartEnabled("eyeshadow", false);
            // Comparing with "!= false" also fails the check when no eyeshadow layer exists,
            // because FirstOf then yields null.
            if (FirstOf("eyeshadow")?.Enabled != false) Ng("アイシャドウを切れない");
            else Ok("アイシャドウを切った");

            // Eyeshadow is switched back on so the later steps and screenshots still include it.
            SetPartEnabled("eyeshadow", true);

            // 2) 頬は層が 2 枚：一緒に変わる
            int blushN = IndexesOf("blush").Count;
            // EditPart applies the lambda to every layer of the given type. The check passes only
            // with at least two blush layers that all now carry the new colour.
            EditPart("blush", l => l with { Color = "#D98FA8" });
            var blushes = _setting.Layers.Where(l => l.Type == "blush").ToList();
            bool together = blushes.All(l => l.Color == "#D98FA8");
            if (blushN >= 2 && together) Ok($"頬の {blushN} 層を一緒に替えた");
            else Ng($"頬：層 {blushN}・同じ色 {together}");

            // 3) 部位ボタンに塗った後の写真
            await Task.Delay(800);
            await Shot(this, "03_parts");

            // 無い型の層を入れると、アイシャドウの次に足される
            await PickSettingAsync(null);
            // The layer count and eyeliner presence are taken after PickSettingAsync(null), so the
            // check measures that setting's layers. If eyeshadow sits at index 2 and there are 5
            // layers, enabling a missing eyeliner must give 6 layers with eyeliner at index 3.
            int beforeCount = _setting.Layers.Count;
            bool hadEyeliner = IndexesOf("eyeliner").Count > 0;
            SetPartEnabled("eyeliner", true);
            // ToList copies the layers so FindIndex can be used to locate each type.
            int liner = _setting.Layers.ToList().FindIndex(l => l.Type == "eyeliner");
            int shadow = _setting.Layers.ToList().FindIndex(l => l.Type == "eyeshadow");
            if (!hadEyeliner && _setting.Layers.Count == beforeCount + 1 && liner == shadow + 1)
                Ok($"無いアイラインを入れると足した（{beforeCount}→{_setting.Layers.Count} 層、アイシャドウの次 {liner}）");
            else Ng($"無い層を足す：前から有る {hadEyeliner}・層 {beforeCount}→{_setting.Layers.Count}・置き場 {liner}（アイシャドウ {shadow}）");

            // Selects the first sample actor's makeup setting, then edits lipstick and waits for
            // its preview, so the page ends with a rendered lip change. No verdict is recorded for
            // this step. First throws if there are no samples.
            var actors0 = await ActorStore.SamplesAsync();
            var actor0 = actors0.First();
            await PickSettingAsync(actor0.Appearance["makeup"]!.GetValue<string>());
            EditPart("lipstick", l => l with { Color = "#E06C5A" });
            int g = _previewCount;
            await NextPreviewAsync(g, "lip");
        }

        // ---- 自己検査：なぞり・つまみ・正面・筆・素顔 ----
        private async Task TouchAsync()
        {
            // Unlike PartsAsync, an unprepared page returns here without reporting anything.
            if (!_prepared) return;

            double w = Body3DSurface.Width;
            double h = Body3DSurface.Height;
            // c is the centre of the 3D surface in its own coordinates, and every gesture below is
            // placed relative to it.
            var c = new Point(w / 2, h / 2);
            // Framing the head first gives the orbit and pinch checks a known starting camera.
            FrameCameraOnHead();

            // 1 本指でなぞって回す
            var o0 = OrbitForCheck;
            _touch.Feed(1, SurfaceTouch.Phase.Down, c);
            for (int i = 1; i <= 10; i++)
            {
                // Ten moves of (+10, +3) px end 100 px right and 30 px below the centre, which
                // matches the Up point. The check passes when azimuth changed by more than 10 and
                // distance stayed within 0.01.
                _touch.Feed(1, SurfaceTouch.Phase.Move, new Point(c.X + i * 10, c.Y + i * 3));
                // A 16 ms pause per move paces the stream at roughly one event per 60 Hz frame.
                await Task.Delay(16);
            }
            _touch.Feed(1, SurfaceTouch.Phase.Up, new Point(c.X + 100, c.Y + 30));
            var o1 = OrbitForCheck;
            if (Math.Abs(o1.Item1 - o0.Item1) > 10f && Math.Abs(o1.Item3 - o0.Item3) < 0.01)
                Ok($"なぞりで回った（方位 {o0.Item1:0}→{o1.Item1:0}°・仰角 {o0.Item2:0}→{o1.Item2:0}°）");
            else
                Ng($"なぞり：方位 {o0.Item1:0}→{o1.Item1:0}・距離 {o0.Item3:0}→{o1.Item3:0}");

            // 2 本指で広げて寄る
            _touch.Feed(1, SurfaceTouch.Phase.Down, new Point(c.X - 50, c.Y));
            // Putting a second finger down while the first is held starts a two-finger gesture.
            // The fingers start 100 px apart and each moves 10 px outward per step, so they end
            // 200 px apart. Spreading must cut the distance by more than 1.
            _touch.Feed(2, SurfaceTouch.Phase.Down, new Point(c.X + 50, c.Y));
            for (int i = 1; i <= 5; i++)
            {
                _touch.Feed(1, SurfaceTouch.Phase.Move, new Point(c.X - 50 - i * 10, c.Y));
                _touch.Feed(2, SurfaceTouch.Phase.Move, new Point(c.X + 50 + i * 10, c.Y));
                await Task.Delay(16);
            }
            _touch.Feed(1, SurfaceTouch.Phase.Up, new Point(c.X - 100, c.Y));
            _touch.Feed(2, SurfaceTouch.Phase.Up, new Point(c.X + 100, c.Y));
            var pinched = OrbitForCheck;
            if (pinched.Item3 < o1.Item3 - 1f)
                Ok($"つまみで寄った（距離 {o1.Item3:0}→{pinched.Item3:0}cm）");
            else
                Ng($"つまみ：距離 {o1.Item3:0}→{pinched.Item3:0}");
            await Shot(this, "04_orbit_zoom");

            // 「正面」で戻す
            ((IButtonController)_frontButton).SendClicked();
            // The orbit is read right after the click with no delay, so the reset must already be
            // applied. Azimuth and elevation must be within 0.01 of zero and distance within 0.5
            // of CameraDistances[_cameraIndex].
            var front = OrbitForCheck;
            if (Math.Abs(front.Item1) < 0.01 && Math.Abs(front.Item2) < 0.01
                && Math.Abs(front.Item3 - CameraDistances[_cameraIndex]) < 0.5)
                Ok($"「正面」で戻った（距離 {front.Item3:0}cm）");
            else
                Ng($"「正面」：方位 {front.Item1:0}・仰角 {front.Item2:0}・距離 {front.Item3:0}");

            // 筆でなぞると塗れて、回らない
            ((IButtonController)_tabButtons["brush"]).SendClicked();
            await Task.Delay(300);
            // Brush mode is set explicitly after the tab click. The stroke runs 60 px to the right
            // in 5 px steps, 12% of the surface height below the centre.
            SetBrushMode(true);
            // The painted texel count must grow while azimuth stays within 0.01, which shows the
            // touch went to painting and not to orbiting.
            int t0 = StrokeTexelsForCheck;
            var beforeBrush = OrbitForCheck;
            _touch.Feed(1, SurfaceTouch.Phase.Down, new Point(c.X - 30, c.Y + h * 0.12));
            for (int i = 1; i <= 12; i++)
            {
                _touch.Feed(1, SurfaceTouch.Phase.Move, new Point(c.X - 30 + i * 5, c.Y + h * 0.12));
                await Task.Delay(16);
            }
            _touch.Feed(1, SurfaceTouch.Phase.Up, new Point(c.X + 30, c.Y + h * 0.12));
            int t1 = StrokeTexelsForCheck;
            var afterBrush = OrbitForCheck;
            if (t1 > t0 && Math.Abs(afterBrush.Item1 - beforeBrush.Item1) < 0.01)
                Ok($"筆でなぞって塗れた（点 {t0}→{t1}・回らない）");
            else
                Ng($"筆：点 {t0}→{t1}・方位 {beforeBrush.Item1:0}→{afterBrush.Item1:0}");
            int beforeBrushPreview = _previewCount;
            // Waiting for a preview newer than the stroke makes the screenshot include the paint.
            await NextPreviewAsync(beforeBrushPreview, "brush");
            await Shot(this, "05_brush");

            // 1 つ戻す
            UndoStroke();
            // Undoing the single stroke must bring the texel count back exactly to t0, its value
            // before the stroke.
            int t2 = StrokeTexelsForCheck;
            if (t2 == t0)
                Ok($"1 つ戻した（点 {t1}→{t2}）");
            else
                Ng($"1 つ戻す：点 {t1}→{t2}（前 {t0}）");

            // 筆のタブを出ると筆が切れる
            ((IButtonController)_tabButtons["pick"]).SendClicked();
            await Task.Delay(300);
            // Leaving the brush tab must clear _brushMode on its own, with no SetBrushMode call
            // here.
            if (_brushMode) Ng("筆のタブを出ても筆が入ったまま");
            else Ok("筆のタブを出ると筆が切れた");

            // 素顔と比べて、メイクに戻す
            ((IButtonController)_bareButton).SendClicked();
            // Each 1200 ms pause lets the face re-render. The check passes only if the first click
            // turns _bareFace on and the second turns it off.
            await Task.Delay(1200);
            await Shot(this, "06_bare");
            bool bare = _bareFace;
            ((IButtonController)_bareButton).SendClicked();
            await Task.Delay(1200);
            if (bare && !_bareFace) Ok("素顔と比べる・メイクに戻す");
            else Ng($"素顔と比べる：{bare}→{_bareFace}");
        }

        // ---- 自己検査：仕立ての画面から来て、保存して ← で戻る ----
        private async Task FromTailorAsync(List<string> created)
        {
            // Setting this environment variable to "0" skips the whole tailor round trip.
            if (Environment.GetEnvironmentVariable("EVSALIA_MAKEUPCHECK_TAILOR") == "0") return;

            var samples = await ActorStore.SamplesAsync();
            // The second sample actor is used, so at least two samples must exist or indexing
            // throws.
            var actor = samples[1];
            await Shell.Current.GoToAsync("//actor");
            if (!await WaitAsync(() => Shell.Current.CurrentPage is ActorHubPage, 15))
            {
                Ng("アクターの一覧へ行けない"); return;
            }
            await Task.Delay(1500);
            var hub = (ActorHubPage)Shell.Current.CurrentPage;

            // DemoPage completes TailorStarted when its tailor screen starts, and its result
            // string is logged below. Each wait on a completion source is capped at 600000 ms, ten
            // minutes.
            var started = new TaskCompletionSource<string>();
            DemoPage.TailorStarted = started;
            await hub.OpenAsync(actor.Id);
            DemoPage? demo = null;
            // Task.WhenAny returns whichever task finished first, so comparing it with
            // started.Task tells completion apart from the timeout.
            if (await Task.WhenAny(started.Task, Task.Delay(600000)) == started.Task)
                demo = DemoPage.Instance;
            if (demo == null)
            {
                Ng("仕立ての画面が開かない"); return;
            }
            // The result of this wait is not checked, so the flow continues even if the tailor
            // never reports ready.
            await WaitAsync(() => demo.TailorReadyForCheck, 120);
            CLog("[MakeupCheck] 仕立ての画面：" + started.Task.Result);

            // Prepared is set before navigating so this page's preparation can complete it. It is
            // cleared once it has fired.
            var prepared = new TaskCompletionSource<string>();
            Prepared = prepared;
            await demo.GoToToolAsync("makeup");
            if (await Task.WhenAny(prepared.Task, Task.Delay(600000)) != prepared.Task)
            {
                Ng("仕立ての画面から来て 10 分で準備が終わらない"); return;
            }
            Prepared = null;

            string body = actor.Appearance["body"]!.GetValue<string>();
            string face = actor.Appearance["face"]!.GetValue<string>();
            string makeup = actor.Appearance["makeup"]!.GetValue<string>();
            // All four must match the actor: body id, face id, makeup setting id and target name.
            if (BodyIdForCheck == body && FaceIdForCheck == face && _setting.SettingId == makeup
                && _target?.Name == actor.Name)
                Ok($"仕立ての画面から来た：{prepared.Task.Result}（「{actor.Name}」の体型 {body}・顔・メイク）");
            else
                Ng($"仕立てから：体型 {BodyIdForCheck}/{body}・顔 {FaceIdForCheck}/{face}・メイク {_setting.SettingId}/{makeup}・名前 {_target?.Name}");
            await Shot(this, "08_from_tailor");

            // 唇を替えて保存する
            EditPart("lipstick", l => l with { Color = "#7A2A3A" });
            NameForCheck = "確かめ_ソラ";
            // NameForCheck is set only for the duration of SaveAsync and cleared right after it.
            await SaveAsync(false);
            NameForCheck = null;
            // A non-empty saved id goes into the caller's created list, unless a failed save left
            // the actor's own look.
            string savedId = _setting.SettingId;
            if (savedId.Length > 0 && savedId != makeup) created.Add(savedId);

            // ← で仕立ての画面に戻ると、保存したメイクが選ばれている
            var back = base.Content?.GetVisualTreeDescendants()
                .OfType<Button>()
                .FirstOrDefault(b => b.AutomationId == "chrome_back_makeup");
            // The back button is found by AutomationId among the page content's descendants, and a
            // missing button fails the check.
            if (back == null)
            {
                Ng("← が無い"); return;
            }
            ((IButtonController)back).SendClicked();
            if (!await WaitAsync(() => Where.StartsWith("//demo", StringComparison.Ordinal), 20))
            {
                Ng("← で仕立ての画面に戻らない：" + Where); return;
            }
            // Instance is read again after navigation, and the saved makeup id must appear in the
            // tailor look before the wait gives up.
            demo = DemoPage.Instance;
            if (await WaitAsync(() => demo.TailorReadyForCheck
                    && demo.TailorLookForCheck?["makeup"]?.GetValue<string>() == savedId, 300))
                Ok("← で仕立ての画面に戻ると保存したメイク " + savedId.Substring(0, 8) + " が選ばれている");
            else
                Ng($"戻った仕立ての画面のメイク {demo.TailorLookForCheck?["makeup"]}（保存 {savedId}）");

            await Task.Delay(1000);
            // TailorNameForCheck is set only around PressBackHome, and the flow then waits until
            // the route starts with //actor.
            DemoPage.TailorNameForCheck = "使わない";
            demo.PressBackHome();
            await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 20);
            DemoPage.TailorNameForCheck = null;
        }

        // ---- ヘア ----
        internal static string DefaultWigFor(string bodyId) =>
            bodyId.StartsWith("h184", StringComparison.Ordinal)
                ? "wig_soft_mash_short_headlocal"
                : "wig_medium_layered_seethrough_headlocal";

        /// <summary>
        /// Uses the actor's wig stem when it is non-empty. Otherwise it falls back to DefaultWigFor
        /// on the current body pattern's BodyId, which picks one stem for ids with the prefix
        /// tested there and another for all other ids.
        /// </summary>
        private string WantedWig
        {
            get
            {
                string? wig = _target?.Wig;
                return string.IsNullOrEmpty(wig)
                    ? DefaultWigFor(BodyMeshLoader.Patterns[_bodyIndex].BodyId)
                    : wig;
            }
        }

        internal bool HairOnForCheck => _hairOn;

        /// <summary>
        /// Yields the shown stem only while the wig node handle is valid, and null otherwise.
        /// </summary>
        internal string? WigShownForCheck =>
            RbfxSceneUtilities.IsHandleValid(_wigNode) ? _wigShown : null;

        internal bool BangsShownForCheck => RbfxSceneUtilities.IsHandleValid(_bangsNode);

        internal Button HairButtonForCheck => _hairButton;

        private Button BuildHairButton()
        {
            _hairButton = SmallButton(Str.Makeup_HairOff, "makeup_hair", async (_, _) => await ToggleHairAsync());
            return _hairButton;
        }

        /// <summary>
        /// Clears the handles without destroying any nodes, so RemoveHair destroys them first.
        /// </summary>
        private void ForgetHairNodes()
        {
            _wigNode = 0;
            _bangsNode = 0;
            _wigShown = null;
        }

        private async Task ToggleHairAsync()
        {
            // Ignored while unprepared or while body work is counted in _bodyBusy.
            if (!_prepared || _bodyBusy > 0) return;
            _hairOn = !_hairOn;
            // The button text names the action the next press will take: with hair on, it offers
            // to turn hair off.
            _hairButton.Text = _hairOn ? Str.Makeup_HairOff : Str.Makeup_HairOn;
            if (_hairOn)
            {
                await AttachHairAsync();
                // An empty notice clears any earlier message, such as a missing-wig notice.
                Notice("");
            }
            else
            {
                RemoveHair();
                Notice(Str.Makeup_HairHidden);
                Console.WriteLine("[MakeupPage] ヘアを外した");
            }
        }

        private void RemoveHair()
        {
            // Both handles are checked separately, because the bangs node is often zero.
            foreach (ulong node in new[] { _wigNode, _bangsNode })
            {
                if (RbfxSceneUtilities.IsHandleValid(node))
                    RbfxBridge.DestroyNode(node);
            }
            ForgetHairNodes();
        }

        private async Task AttachHairAsync()
        {
            // The HostWork scope stays open for the whole attach, across every await.
            using var hostWork = HostWork();
            if (!_hairOn || !RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle)) return;

            string stem = WantedWig;
            var sw = Stopwatch.StartNew();
            // Starter assets are installed before the wig scan, so a bundled stem can be found.
            await StarterAssets.EnsureInstalledAsync(m => Console.WriteLine(m));
            // A file matches when its name without extension equals the stem exactly.
            string? glb = SceneAssembler.ScanWigs()
                .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == stem);
            if (glb == null)
            {
                Console.WriteLine("[MakeupPage] NG ヘア " + stem + " がこの端末に無い");
                Notice(Str.Pick_WigMissing(stem));
                return;
            }
            // The body handle is checked again because the awaits above may have replaced or
            // removed the body.
            if (!RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle)) return;

            var pattern = BodyMeshLoader.Patterns[_bodyIndex];
            float headWidthScale = WigAttacher.HeadWidthScale(
                BodyMeshLoader.TryMeasureHeadWidthCm(pattern.JsonPath, "Head"));
            // The bangs path replaces the stem's trailing "_headlocal" with "_bangs_headlocal.glb"
            // in the same folder. For example, "wig_x_headlocal" becomes
            // "wig_x_bangs_headlocal.glb".
            string bangsGlb = Path.Combine(Path.GetDirectoryName(glb)!,
                (stem.EndsWith("_headlocal", StringComparison.Ordinal) ? stem.Substring(0, stem.Length - "_headlocal".Length) : stem) + "_bangs_headlocal.glb");
            bool hasBangs = stem.EndsWith("_headlocal", StringComparison.Ordinal) && File.Exists(bangsGlb);

            // The body handle is captured before the push. If hair was turned off, the body
            // changed, or the handle became invalid meanwhile, nothing is attached to a stale
            // body.
            ulong body = _bodyNodeHandle;
            var push = await PushWigAsync(glb, hasBangs ? bangsGlb : null, headWidthScale);
            if (!_hairOn || body != _bodyNodeHandle || !RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle)) return;
            WigPushNoteForCheck = push.Item3;
            // The old hair is removed just before attaching, so the nodes are replaced and not
            // duplicated.
            RemoveHair();

            string? hairColor = _target?.HairColor;
            // Hue, saturation and value come from the actor's hair-colour JSON, or from
            // HairColorScale.Default when none is set.
            var (hue, sat, val) = string.IsNullOrEmpty(hairColor)
                ? HairColorScale.Default
                : ParseHairColor(hairColor);

            // push.Item1 is the pushed shape file, or the original glb when pushing was skipped.
            var (wigNode, note) = AttachWigFile(glb, headWidthScale, hue, sat, val, push.Item1);
            if (!RbfxSceneUtilities.IsHandleValid(wigNode))
            {
                Console.WriteLine("[MakeupPage] NG ヘア " + stem + " を付けられない：" + note);
                return;
            }
            _wigNode = wigNode;
            _wigShown = stem;
            if (hasBangs)
                _bangsNode = AttachWigFile(bangsGlb, headWidthScale, hue, sat, val, push.Item2).Item1;

            string source = string.IsNullOrEmpty(_target?.Wig) ? "体型 " + pattern.BodyId + " の既定" : "アクターのヘア";
            string bangs = RbfxSceneUtilities.IsHandleValid(_bangsNode) ? "・前髪のカード" : "";
            Console.WriteLine($"[MakeupPage] ヘア {stem}（{source}）{bangs}・色 {hue:0}/{sat:0.00}/{val:0.00}・{sw.ElapsedMilliseconds}ms {note}・頭にもぐった髪の押し出し：{push.Item3}");
        }

        // 頭にもぐった髪を外へ押し出した形のファイルを作る（形・前髪の形・覚え書き）
        private async Task<(string, string?, string)> PushWigAsync(string glb, string? bangsGlb, float headWidthScale)
        {
            // Returns the shape path, the bangs shape path and a note. Every skip returns the
            // original glb, null bangs and the reason in the note.
            if (Environment.GetEnvironmentVariable("EVSALIA_WIG_PUSH") == "0")
                return (glb, null, "押さない（EVSALIA_WIG_PUSH=0）");
            string? seedPath = _loadedSeedPath;
            if (seedPath == null)
                return (glb, null, "押さない（体のシードが無い）");
            // The pattern both rejects null and unwraps the head rest matrix.
            if (_wigHeadRest is not Matrix4x4 headRest)
                return (glb, null, "押さない（Head の静止の変換を読めない）");

            // For example, a head width scale of 1.1 gives a push scale 1.1 times
            // EarUnitsPerMeter.
            float scale = EarUnitsPerMeter * headWidthScale;
            try
            {
                // The push runs on the thread pool, and _pushLock guards the cached shape key and
                // seed, since pushes may overlap.
                return await Task.Run(() =>
                {
                    string shapeKey;
                    lock (_pushLock)
                    {
                        // The shape key is re-read only when the seed path changes, and an empty
                        // key is passed on as null.
                        if (_shapeKeyPath != seedPath)
                        {
                            _shapeKey = EarAttacher.ReadInputs(seedPath, headWidthScale, null).HeadShapeKey;
                            _shapeKeyPath = seedPath;
                        }
                        shapeKey = _shapeKey ?? "";
                    }
                    return WigHeadPush.PushToFiles(glb, bangsGlb, seedPath, headRest, scale,
                        SceneAssembler.WigPushGapCm, shapeKey.Length > 0 ? shapeKey : null,
                        () =>
                        {
                            // The seed loads inside a callback, only when PushToFiles asks for it,
                            // and it is cached per seed path.
                            lock (_pushLock)
                            {
                                if (_pushSeedPath != seedPath || _pushSeed == null)
                                {
                                    using var stream = File.OpenRead(seedPath);
                                    _pushSeed = BodySeedSkin.Load(stream);
                                    _pushSeedPath = seedPath;
                                }
                                return _pushSeed;
                            }
                        },
                        () => FaceMeshSource.Load(seedPath).CornerPositions);
                });
            }
            catch (Exception ex)
            {
                // Any failure falls back to the unpushed wig, with the exception message in the
                // note.
                return (glb, null, "押さない（" + ex.Message + "）");
            }
        }

        private (ulong, string) AttachWigFile(string glb, float headWidthScale, float h, float s, float v, string? shapeGlb = null)
        {
            // The MDL is written next to the shape file when one is given, and next to the glb
            // otherwise.
            string source = shapeGlb ?? glb;
            string mdl = Path.ChangeExtension(source, ".mdl");
            string note = "変換なし";
            // It is converted again only when the MDL is missing or older than its source.
            if (!File.Exists(mdl) || File.GetLastWriteTimeUtc(mdl) < File.GetLastWriteTimeUtc(source))
            {
                var sw = Stopwatch.StartNew();
                var rc = RbfxBridge.ConvertGlbToMdl(source, mdl);
                if (rc != RbfxApiResult.Ok || !File.Exists(mdl))
                    return (0, $"変換 rc={rc} {RbfxBridge.GetLastError()}");
                note = $"変換 {sw.ElapsedMilliseconds}ms";
            }

            // The delta texture is named from the original glb, not the shape file. For example,
            // "dir/wig.glb" maps to "dir/wig_delta.png".
            string delta = Path.ChangeExtension(glb, (string?)null) + "_delta.png";
            bool hasDelta = File.Exists(delta);
            if (!WigAttacher.TryAttachWig(_bodyNodeHandle, mdl, out ulong wigNode, out ulong _, out ulong hairNode,
                    "Head", EarUnitsPerMeter, headWidthScale, hasDelta ? delta : null, hasDelta, _ => { }))
                return (0, "付けられない");
            // Tinting happens only when a delta texture exists, while the sheen is always set to
            // 1.
            if (hasDelta)
                WigAttacher.SetHairColor(hairNode, h, s, v, _ => { });
            WigAttacher.SetHairSheen(hairNode, 1f, _ => { });
            return (wigNode, note);
        }

        private static (float, float, float) ParseHairColor(string json)
        {
            try
            {
                // A parse or read failure is logged and falls back to HairColorScale.Default.
                using var doc = JsonDocument.Parse(json);
                return HairColorScale.Parse(doc.RootElement);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[MakeupPage] 髪色を読めない（既定にする）" + json + "：" + ex.Message);
                return HairColorScale.Default;
            }
        }

        // ---- 光 ----
        internal LightLook LightForCheck => _light;

        /// <summary>
        /// For example, a brightness of 0.5 halves LightBaseIntensity.
        /// </summary>
        protected override float RbfxLightIntensity => LightBaseIntensity * _light.Brightness;

}
