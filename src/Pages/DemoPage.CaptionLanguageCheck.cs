/*
 * Checks caption and on-screen default texts against the interface language in bundled scenes,
 * freshly instantiated scene templates and the user's saved scenes, each judged by
 * JudgeCaptionLanguage from (Lang, Text, Lift, Metal) tuples. It then opens one scene, parks its
 * clock mid-caption and writes a screen capture and an exported still to a temp folder. App-side
 * failures add to ng and user-work failures add to userNg.
 */
using System.IO;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Storage;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>字幕と画面の文の言葉のたしかめ。結果は Log に出し、画は一時フォルダに書く</summary>
    private async Task RunCaptionLanguageCheckAsync()
    {
        bool english = Str.IsEnglish;
        bool mutate = EnvOr("ATOI_CAPTION_LANG_MUTATE", "") == "1";
        // Setting ATOI_CAPTION_LANG_MUTATE to 1 turns strict off even on an English interface, and
        // on a Japanese interface strict is always false; it is passed to CaptionTexts,
        // Instantiate and Defaults.
        bool strict = english && !mutate;
        Log($"[CaptionLang] ===== 字幕の言葉の確認 開始（画面 {(english ? "en" : "ja")}{(mutate ? "・直す前の作りで数える" : "")}） =====");
        int shown = 0, ng = 0;

        // アプリの作品——画面の言葉に合う同梱の作品を読む
        foreach (string id in BundledSceneIds.Where(x => !OtherLanguageBundledId(x)))
        {
            // A scene that cannot be opened or parsed counts as one NG, and the loop goes on with
            // the next id.
            try
            {
                ScenePlayer.Scene sample;
                await using (Stream s = await FileSystem.OpenAppPackageFileAsync($"scenes/{id}.scene.json"))
                using (var r = new StreamReader(s))
                    sample = ScenePlayer.Parse(await r.ReadToEndAsync());
                List<(string Lang, string Text, string Lift, bool Metal)> left =
                    ScenePlayer.CaptionTexts(sample, strict);
                // A scene with no texts is logged but neither judged nor counted in shown.
                if (left.Count == 0) { Log($"[CaptionLang] 同梱「{id}」：台本と文字なし"); continue; }
                (bool Bad, string Msg) judgedSample =
                    JudgeCaptionLanguage($"同梱「{id}」（字幕の出し方 {sample.CaptionStyle ?? "off"}）", left);
                bool bad = judgedSample.Bad;
                Log(judgedSample.Msg);
                shown++; if (bad) ng++;
            }
            catch (Exception ex) { Log($"[CaptionLang] NG 同梱「{id}」を読めない：{ex.Message}"); ng++; }
        }

        // 作り方（ひな形）——作った台本の字幕と、画面の既定の文に日本語が残らないか
        try
        {
            // One try wraps the whole template loop, so an exception in any template ends the loop
            // with a single NG.
            SceneTemplate.Catalog catalog = await SceneTemplate.LoadIndexAsync();
            foreach (SceneTemplate.Info info in catalog.Templates)
            {
                List<string> broken = new();
                string json = SceneTemplate.Instantiate(await SceneTemplate.LoadTemplateJsonAsync(info.Id), null, null, broken,
                    SceneTemplate.LabelsOf(info), strict);
                // Instantiate reports problems through broken instead of throwing, and any entry
                // skips judging for that template.
                if (broken.Count > 0) { Log($"[CaptionLang] NG ひな形「{info.Id}」を作れない：{string.Join("／", broken)}"); ng++; continue; }
                ScenePlayer.Scene made = ScenePlayer.Parse(json);
                List<(string Lang, string Text, string Lift, bool Metal)> texts = ScenePlayer.CaptionTexts(made, strict);
                // The raw template JSON is read again so that Defaults can take its on-screen
                // default texts, which are in Item2.
                string template = await SceneTemplate.LoadTemplateJsonAsync(info.Id);
                IReadOnlyList<string> labels = SceneTemplate.Defaults(template, strict).Item2;
                int jpLabels = labels.Count(HasJapanese);
                // 英語の画面で、画に出す既定の文に日本語が残っていれば NG
                (bool Bad, string Msg) judged =
                    JudgeCaptionLanguage($"ひな形「{info.Id}」{info.Name}（録音の言語 {made.Audio.FirstOrDefault()?.Lang}・画面の既定の文 {labels.Count} のうち日本語 {jpLabels}）", texts);
                bool bad = judged.Bad;
                string report = judged.Msg;
                // The note is added only when the captions passed, so one template adds at most
                // one NG.
                if (english && jpLabels > 0 && !bad) { bad = true; report += "　NG 画面の既定の文が日本語"; }
                Log(report);
                shown++; if (bad) ng++;
            }
        }
        catch (Exception ex) { Log($"[CaptionLang] NG ひな形を読めない：{ex.Message}"); ng++; }

        // 利用者の作品——保存した場面のフォルダから
        int user = 0, userNg = 0;
        try
        {
            if (Directory.Exists(SceneArchive.ScenesDir))
                foreach (string dir in Directory.GetDirectories(SceneArchive.ScenesDir))
                {
                    string id = Path.GetFileName(dir);
                    string file = Path.Combine(dir, "scene.json");
                    if (BundledSceneIds.Contains(id) || !File.Exists(file)) continue;
                    try
                    {
                        List<(string Lang, string Text, string Lift, bool Metal)> texts =
                            ScenePlayer.CaptionTexts(ScenePlayer.Parse(await File.ReadAllTextAsync(file)), english);
                        if (texts.Count == 0) continue;
                        user++;
                        (bool Bad, string Msg) judgedUser = JudgeCaptionLanguage($"利用者の作品「{id}」", texts);
                        bool bad = judgedUser.Bad;
                        // Only failing user works get their own log line, and passing ones appear
                        // only in the total.
                        if (bad) { userNg++; Log(judgedUser.Msg); }
                    }
                    catch { /* 壊れた台本は、開くときに言う。たしかめは止めない */ }
                }
            Log($"[CaptionLang] 利用者の作品：字幕か文字のある作品 {user}・NG {userNg}");
        }
        catch (Exception ex) { Log($"[CaptionLang] 利用者の作品を数えられない：{ex.Message}"); }

        // In mutate mode the id is emptied, so no scene is opened and no NG is added for it.
        string openId = EnvOr("ATOI_SCENE", "demo_narrated_captions");
        if (mutate)
        {
            Log("[CaptionLang] 直す前の作りで数えた回なので開かない");
            openId = "";
        }
        string outDir = Path.Combine(Path.GetTempPath(), "atoi_demo_caption_lang");
        Directory.CreateDirectory(outDir);
        // OpenSceneAsync runs only when the id is not empty.
        bool opened = openId.Length > 0 && await OpenSceneAsync(openId);
        if (openId.Length > 0 && !opened)
        {
            Log($"[CaptionLang] NG 場面を開けなかった: {StatusLabel.Text}");
            ng++;
        }
        if (opened)
        {
            _running = false;
            PauseAudio();
            var s = _player;
            List<(string Lang, string Text, string Lift, bool Metal)> texts =
                s.Captions.Select(c => (c.Id, c.Text, c.Lang, false)).ToList();
            (bool Bad, string Msg) judgedOpen = JudgeCaptionLanguage($"開いた「{openId}」の字幕", texts);
            bool bad = judgedOpen.Bad;
            Log(judgedOpen.Msg);
            if (bad) ng++;

            // 画——2 文目の字幕が出ている間の真ん中の時刻で写す
            ScenePlayer.CaptionCue? shoot = s.Captions.Where(c => c.Kind == "caption").Skip(1).FirstOrDefault();
            if (shoot != null)
            {
                // 字幕を出さない設定なら、輪郭付きで出して撮る
                if (CaptionStyleNow == "off") { _uiCaptionStyle = "outline"; RefreshCaptionButton(); }
                // For a cue from 2.0 to 5.0 seconds, mid is 3.5.
                double mid = (shoot.Start + shoot.End) / 2;
                _cameraFollowsScene = true;
                _lastCut = null;
                _clock = mid;
                // 字幕の板が今の出し方と大きさで作り終わるまで待つ（最長 15 秒）
                for (int i = 0; i < 150 && (_plateBuilding || _captionPlate?.Overlay?.Style != CaptionStyleNow
                        || !(_plateKey is { } pk && pk.Item3 == PreviewCaptionSize().Item1 && pk.Item4 == PreviewCaptionSize().Item2));
                     i++) await Task.Delay(100);
                string stem = $"{openId}_{(english ? "en" : "ja")}";
                string? png = await ScreenShotAsync(Path.Combine(outDir, $"{stem}_画面.png"));
                Log($"[CaptionLang] 画面の画 {(png == null ? "NG 撮れない" : Path.GetFileName(png))}：{shoot.Id} {shoot.Start:0.00}〜{shoot.End:0.00}秒「{shoot.Text}」（{shoot.Lang}・{CaptionStyleNow}・見えている板 {_captionPlate?.VisibleCount}）");
                if (png == null) ng++;

                // 書き出しの画——画面と同じ大きさ・出し方で 1 回だけ描く
                (int Width, int Height) pw = PreviewCaptionSize();
                // & ~1 rounds each side down to an even number, so 1081 becomes 1080; the overlay
                // and the export share this size.
                CaptionOverlay ov = await CaptionOverlay.BuildAsync(s, CaptionStyleNow, pw.Width & ~1, pw.Height & ~1);
                string exported = Path.Combine(outDir, $"{stem}_書き出し.png");
                bool saved = await ExportStillForCheckAsync(exported, pw.Width & ~1, pw.Height & ~1, mid, ov);
                Log($"[CaptionLang] 書き出しの画 {(saved ? Path.GetFileName(exported) : "NG 書けない")}（{pw.Width & ~1}×{pw.Height & ~1}）");
                if (!saved) ng++;

                // 元に戻す
                _uiCaptionStyle = null; RefreshCaptionButton();
            }
            else Log($"[CaptionLang] 「{openId}」に字幕が 2 文以上無いので画は撮らない");
        }
        // shown counts bundled scenes and templates only.
        Log($"[CaptionLang] 見た作品 {shown}・画 → {outDir}");
        Log($"[CaptionLang] ===== 字幕の言葉の確認 終わり：NG {ng + userNg} 件（アプリの作品と開いた作品 {ng}・利用者の作品 {userNg}） =====");
    }

}
