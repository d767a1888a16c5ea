/*
 * Drives a self-check of the credits sheet and builds that sheet. The check runs in a fixed order.
 * It first opens the sheet from the settings page and compares each label and button with the
 * voice table from VoiceCredits.LoadAsync. It then opens sample scenes on the demo page and
 * compares the credit text, the note and the copied clipboard text. ShowAsync records every row it
 * builds in LastRows and counts each call in ShownCount, and the check reads both back. Judge
 * tallies results into the shared static counters, and the screenshots are written to one temp
 * folder.
 */
using NorroRia.Audio;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Pages;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace NorroRia.Ui;

/// <summary>
/// 声のクレジットの板です。使っている声と曲の出どころと、各供給元の規約へのボタンを並べます。
/// </summary>
public static class VoiceCreditsGuide
{
    /// <summary>
    /// Pass, fail and clipped-text tallies shared by every check. RunCheckAsync only reports
    /// overall OK when both _ng and _clip are zero.
    /// </summary>
    static int _ng, _ok, _clip;

    static void Log(string m) => Console.WriteLine(m);
    static void Judge(bool pass, string what) { if (pass) _ok++; else _ng++; Log(($"[VoiceCredits] {(pass ? "OK" : "NG")} {what}")); }
    /// <summary>
    /// One folder under the system temp path. RunCheckAsync empties its PNG files before each run,
    /// so the shots always come from the latest run.
    /// </summary>
    static string ShotDir => Path.Combine(Path.GetTempPath(), "atoi_voice_credits");

    /// <summary>
    /// 声のクレジットの確かめ。設定から板を出して中身を見たあと、見本の作品を順に開いて
    /// 声のタブと動画にするの区画のクレジット、写した字を確かめ、画を残します。
    /// </summary>
    public static async Task RunCheckAsync()
    {
        // The run order matters: CheckSettingsAsync leaves the sheet closed before the scene check
        // navigates home. The finally block closes any sheet still open, so an exception midway
        // still leaves a clean screen and a summary line.
        var all = System.Diagnostics.Stopwatch.StartNew();
        Directory.CreateDirectory(ShotDir);
        foreach (var f in Directory.GetFiles(ShotDir, "*.png")) File.Delete(f);
        Log(($"[VoiceCredits] ===== 開始：{DeviceInfo.Platform}・言葉 {(Str.IsEnglish ? "en" : "ja")} ====="));
        try
        {
            await CheckSettingsAsync();
            await CheckScenesAsync();
        }
        catch (Exception ex) { Judge(false, ($"例外で止まった：{ex}")); }
        finally
        {
            if (BottomSheet.IsOpen) await BottomSheet.CloseAsync();
            Log(($"[VoiceCredits] 画の置き場：{ShotDir}"));
            Log(($"[VoiceCredits] {(_ng == 0 && _clip == 0 ? "OK" : "NG")} まとめ：OK {_ok}・NG {_ng}・字の欠け {_clip}・{all.Elapsed.TotalSeconds:0.0} 秒"));
            Log(("[VoiceCredits] ===== 終わり ====="));
        }
        // 規約ボタンの確かめ(ATOI_VC_PRESS_TERMS=1)。
        if (Environment.GetEnvironmentVariable("ATOI_VC_PRESS_TERMS") == "1") await PressTermsAsync();
    }

    /// <summary>
    /// 規約ボタンを押して、窓が裏へ回る(外のブラウザへ渡る)かを見ます。
    /// </summary>
    static async Task PressTermsAsync()
    {
        try
        {
            // This walks the same path a user takes: the settings row, then the sheet, then the
            // terms button. A failure at any step logs an NG line and stops.
            await Shell.Current.GoToAsync("//settings");
            await Task.Delay(1200);
            if (Shell.Current.CurrentPage is not SettingsPage s)
            {
                Log(("[VoiceCredits] 外のブラウザ：NG 設定の頁が無い"));
                return;
            }
            var row = s.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == "settings_voice_credits");
            if (row == null)
            {
                Log(("[VoiceCredits] 外のブラウザ：NG 声のクレジットの行が無い"));
                return;
            }
            row.SendClicked();
            if (!await WaitAsync(() => BottomSheet.IsOpen && BottomSheet.CurrentBody?.AutomationId == "voice_credits", 5))
            {
                Log(("[VoiceCredits] 外のブラウザ：NG 板が出ない"));
                return;
            }
            await Task.Delay(600);
            var body = BottomSheet.CurrentBody!.GetVisualTreeDescendants().OfType<Button>();
            var btn = body.FirstOrDefault(b => b.AutomationId == "voice_credits_voicevox_terms");
            var win = Application.Current?.Windows.FirstOrDefault();
            if (btn == null || win == null)
            {
                Log(($"[VoiceCredits] 外のブラウザ：NG ボタン {btn != null}・窓 {win != null}"));
                return;
            }
            // Clicking the button does not tell whether the external browser took over. Instead,
            // the window's Deactivated or Stopped event setting this flag counts as the app going
            // to the background. Both handlers are removed afterwards, so later runs don't inherit
            // them.
            var away = false;
            void Away(object? sender, EventArgs e) => away = true;
            win.Deactivated += Away;
            win.Stopped += Away;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            btn.SendClicked();
            var moved = await WaitAsync(() => away, 10);
            win.Deactivated -= Away;
            win.Stopped -= Away;
            Log(($"[VoiceCredits] 外のブラウザ：{(moved ? "OK" : "NG")} 「{btn.Text}」を押して窓が裏へ回った {moved}（{sw.Elapsed.TotalSeconds:0.0} 秒）・{SemanticProperties.GetHint(btn)}"));
        }
        catch (Exception ex) { Log(("[VoiceCredits] 外のブラウザ：NG 例外 " + ex.GetType().Name + " " + ex.Message)); }
    }

    /// <summary>
    /// Polls the condition every 100 ms, seconds × 10 times, then checks it once more. For example,
    /// seconds = 5 gives 50 polls, about 5 s, before the final check. With seconds = 0 only the
    /// final check runs.
    /// </summary>
    static async Task<bool> WaitAsync(Func<bool> cond, int seconds)
    {
        for (var i = 0; i < seconds * 10; i++)
        {
            if (cond()) return true;
            await Task.Delay(100);
        }
        return cond();
    }

    /// <summary>
    /// Unicode ranges for CJK symbols and punctuation, hiragana and katakana, CJK unified
    /// ideographs, and halfwidth and fullwidth forms. One match anywhere makes the string count as
    /// containing Japanese.
    /// </summary>
    static bool HasCjk(string s) => s.Any(c => c is >= '\u3001' and <= '〿' or >= '\u3040' and <= '\u30ff' or >= '\u4e00' and <= '\u9fff' or >= '\uff00' and <= '\uffef');

    static async Task CheckSettingsAsync()
    {
        // The fixed delays give the shell time to finish starting and the settings page time to
        // lay out before the page's visual tree is read.
        await Task.Delay(2500);
        await Shell.Current.GoToAsync("//settings");
        await Task.Delay(1500);
        if (Shell.Current.CurrentPage is not SettingsPage settings)
        {
            Judge(false, ("設定の頁が無い"));
            return;
        }
        // 設定の字の欠け。
        var clip = ChromeCheck.LogClipped(settings, "設定", "[VoiceCredits]");
        _clip += clip;
        // 規約の行が出ている。
        var terms = settings.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == "settings_terms");
        var url = SettingsPage.SiteUrl("terms");
        // When SiteUrl("terms") returns null, the row must be absent. Otherwise it must exist, be
        // at least 44 tall, and carry that exact URL as its semantic hint.
        var termsOk = url is null ? terms == null : terms != null && terms.Height >= 44 && SemanticProperties.GetHint(terms) == url.ToString();
        Judge(termsOk, ($"設定に「{Str.Settings_Terms}」の行（{terms?.Width:0}×{terms?.Height:0}・{url}）・購読の画面の規約 {StoreShop.TermsUrl}"));
        var row = settings.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == "settings_voice_credits");
        Judge(row != null && row.Height >= 44, ($"設定に「{Str.Settings_VoiceCredits}」の行がある（{row?.Width:0}×{row?.Height:0}、高さ 44 以上）・設定の字の欠け {clip}"));
        if (row == null) return;
        await Save(settings, "settings");
        // This takes the count before the click, so the check can prove the click called ShowAsync
        // exactly once.
        var shown = ShownCount;
        row.SendClicked();
        Judge(await WaitAsync(() => BottomSheet.IsOpen && BottomSheet.CurrentBody?.AutomationId == "voice_credits", 5), "設定：声のクレジットの板が出た");
        Judge(ShownCount == shown + 1, ($"設定から板を 1 回出した（{ShownCount - shown} 回）"));
        var body = BottomSheet.CurrentBody;
        if (body == null) return;
        // 字が立ち上がるまで少し待つ。
        await Task.Delay(600);
        // The expected values come from the same table ShowAsync reads, so the check follows
        // changes to the table instead of hard-coding the voices.
        var table = await VoiceCredits.LoadAsync();
        var labels = body.GetVisualTreeDescendants().OfType<Label>().ToList();

        // A missing label yields "", so comparisons fail with a logged NG instead of throwing.
        string T(string id) => labels.FirstOrDefault(l => l.AutomationId == id)?.Text ?? "";

        // 板：始めの説明・声の行・規約・自分の声の節。
        Judge(T("voice_credits_intro") == Str.VoiceCredits_Intro && Str.VoiceCredits_Intro.Length > 40, ("始めの説明（公開する時はクレジットと各話者の規約）"));
        // ShowAsync adds rows only for the four known groups. A table voice in any other group
        // therefore makes these counts differ.
        Judge(LastRows.Count == table.Voices.Count && table.Voices.Count >= 9 && LastRows.All(r => !r.credit.Contains("琴詠ニア")), ($"声の行 {LastRows.Count}（表の数 {table.Voices.Count}・9 以上・琴詠ニア無し＝残作業 72）"));
        var rowsOk = true;
        foreach (var row2 in LastRows)
        {
            var (id, credit, term) = row2;
            var nameOk = T(id + "_credit") == VoiceCredits.DisplayName(table, credit);
            var btn = body.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == id + "_terms");
            var termOk = term is null ? btn is null : btn is { Height: >= 44 } && SemanticProperties.GetHint(btn) == term && term.StartsWith(("https://"), StringComparison.Ordinal);
            var ok = nameOk && termOk;
            rowsOk &= ok;
            Judge(ok, ($"行 {id}：「{credit}」・規約 {term ?? "なし"}（ボタン {btn?.Width:0}×{btn?.Height:0}）"));
        }
        foreach (var must in new[] { "VOICEVOX:冥鳴ひまり", "VOICEVOX:春日部つむぎ", "VOICEVOX:雨晴はう", "VOICEVOX:波音リツ", "MakeBestMusic" })
            Judge(LastRows.Any(r => r.credit == must), ("板に " + must + " がある"));
        // 行の見出し(英語の画面では読みを添える)。
        foreach (var (credit, n) in new[] { ("VOICEVOX:冥鳴ひまり", "Meimei Himari"), ("VOICEVOX:春日部つむぎ", "Kasukabe Tsumugi"), ("VOICEVOX:雨晴はう", "Amehare Hau"), ("VOICEVOX:波音リツ", "Namine Ritsu"), ("VOICEVOX:栗田まろん", "Kurita Maron"), ("VOICEVOX:あいえるたん", "Aierutan"), ("VOICEVOX:満別花丸", "Manbetsu Hanamaru"), ("MakeBestMusic", "") })
        {
            // In English a reading is appended, so a credit with reading n becomes "credit (n)".
            // In Japanese, or when the reading is empty, the credit stands alone.
            var want = Str.IsEnglish && n.Length > 0 ? credit + " (" + n + ")" : credit;
            // FirstOrDefault on a tuple list returns a default tuple with a null id when nothing
            // matches. That case becomes a placeholder text that can never equal want.
            var got = LastRows.FirstOrDefault(r => r.credit == credit).id is { } rid ? T(rid + "_credit") : "（行が無い）";
            Judge(got == want, ($"行の見出し「{got}」（「{want}」のはず）"));
        }
        // VOICEVOX の規約のボタン。
        var vvBtn = body.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == "voice_credits_voicevox_terms");
        Judge(vvBtn is { Height: >= 44 } && SemanticProperties.GetHint(vvBtn) == table.VoicevoxTerms, ($"VOICEVOX の利用規約のボタン（{vvBtn?.Width:0}×{vvBtn?.Height:0}・{table.VoicevoxTerms}）"));
        Judge(T("voice_credits_own") == Str.VoiceCredits_OwnBody, ("自分の声・持ち込んだ曲の節"));
        // 英語の画面に日本語が混ざっていない(クレジットの見出しは除く)。
        if (Str.IsEnglish)
        {
            // Labels ending in _credit are skipped because credit names may be Japanese. One
            // quoted credit string is also removed before the test. All button texts are included.
            var leak = labels.Where(l => !(l.AutomationId ?? "").EndsWith("_credit", StringComparison.Ordinal)).Select(l => l.Text ?? "").Concat(body.GetVisualTreeDescendants().OfType<Button>().Select(b => b.Text ?? "")).Select(t => t.Replace("\"VOICEVOX:冥鳴ひまり\"", "")).Where(HasCjk).ToList();
            Judge(leak.Count == 0, ($"英語の画面でクレジットの外に日本語が混ざっていない（{leak.Count} 枚{(leak.Count > 0 ? "：" + leak[0] : "")}）"));
        }
        // 板の字の欠け。
        var clip2 = ChromeCheck.LogClipped(body, "声のクレジットの板", "[VoiceCredits]");
        _clip += clip2;
        // This is log-only: the counts and sheet height are not judged.
        Log(($"[VoiceCredits] 板：ラベル {labels.Count}・ボタン {body.GetVisualTreeDescendants().OfType<Button>().Count()}・字の欠け {clip2}・板の高さ {body.Height:0}"));
        await Save(settings, "settings_voice_credits");
        await BottomSheet.CloseAsync();
        // Closing is verified so that the next check starts without the sheet covering the page.
        Judge(await WaitAsync(() => !BottomSheet.IsOpen, 5), ("板を閉じた"));
    }

    static async Task CheckScenesAsync()
    {
        // Each expected list is compared in order, so it must match the order in which the demo
        // page reports credits.
        var multi = new[] { "VOICEVOX:春日部つむぎ", "VOICEVOX:雨晴はう", "VOICEVOX:冥鳴ひまり", "VOICEVOX:波音リツ" };
        var talk = Str.IsEnglish ? "intro_talk_en" : "intro_talk";
        // The spoken sample differs by UI language, so its scene id and expected voice are chosen
        // together.
        var verb = Str.IsEnglish ? "Azure AI Speech:en-US-JennyNeural" : "Azure AI Speech:ja-JP-NanamiNeural";
        (string scene, string[] want, bool copyCase)[] cases =
        [
            ("demo_narrated",          ["VOICEVOX:冥鳴ひまり"], true),
            ("idol_chorus",            multi,                   true),
            ("idol_quartet",           multi,                   true),
            (talk,                     [verb],                  true),
            ("male_chorus",            ["MakeBestMusic"],       true),
            ("demo_explainer",         [],                      false),
            ("demo_narrated_captions", ["VOICEVOX:冥鳴ひまり"], false),
        ];
        await Shell.Current.GoToAsync("//home");
        await Task.Delay(2000);
        // 最初の見本で作品の頁を開きます。
        var sketch = new TaskCompletionSource<string>();
        // The completion source goes to DemoPage before the pending start is set. The wait below
        // ends once that source is completed with the started scene's text.
        DemoPage.StudioStarted = sketch;
        DemoPage.PendingStartTick = System.Diagnostics.Stopwatch.GetTimestamp();
        DemoPage.PendingStart = "talk:sample:demo_narrated";
        await DemoPage.GoWithPendingAsync(("声のクレジットの確かめ"));
        // This gives up after 10 minutes. It also fails if DemoPage.Instance is not set once the
        // start completes.
        if (await Task.WhenAny(sketch.Task, Task.Delay(TimeSpan.FromMinutes(10))) != sketch.Task || DemoPage.Instance is not { } demo)
        {
            Judge(false, ($"作品の頁が 10 分で開かない"));
            return;
        }
        Log(("[VoiceCredits] 作品の頁を開いた：" + sketch.Task.Result));
        var k = 0;
        var table = await VoiceCredits.LoadAsync();
        foreach (var (scene, want, copyCase) in cases)
        {
            k++;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The first case is the scene opened by the pending start, so it is only confirmed,
            // not reopened. Reordering cases, or changing the pending start, breaks that match.
            var opened = k == 1 ? demo.OpenSceneIdForCheck == scene : await demo.OpenSceneForCheckAsync(scene);
            await Task.Delay(1200);
            var got = demo.VoiceCreditsForCheck.ToList();
            // Ordinal SequenceEqual, so both extra and missing credits, and any reordering, fail.
            var okv = opened && got.SequenceEqual(want, StringComparer.Ordinal);
            Judge(okv, ($"{k}. {scene}：声 {(got.Count == 0 ? "なし" : string.Join("・", got))}（{(want.Length == 0 ? "なし" : string.Join("・", want))} のはず）・開いた {opened}・{sw.Elapsed.TotalSeconds:0.0} 秒"));
            var labels = demo.GetVisualTreeDescendants().OfType<Label>().ToList();
            var credit = labels.FirstOrDefault(l => l.AutomationId == "voice_scene_credit");
            var export = labels.FirstOrDefault(l => l.AutomationId == "export_credit");
            var box = demo.GetVisualTreeDescendants().OfType<VerticalStackLayout>().FirstOrDefault(v => v.AutomationId == "export_credit_box");
            // 曲だけの作品は曲の出どころとして書く。
            var music = want.Length > 0 && want.All(c => VoiceCredits.IsMusic(table, c));
            // No credits means empty text. Music-only cases use the raw credits in the music
            // wording. Every other case uses the display names in the voice wording.
            var expect = want.Length == 0 ? ""
                : music ? Str.Voice_SceneMusic(VoiceCredits.Join(want))
                : Str.Voice_SceneCredit(VoiceCredits.Join(want.Select(c => VoiceCredits.DisplayName(table, c))));
            // This pins the exact wording for one known scene, so a change in the wording helpers
            // shows up here even though the other cases use the same helpers on both sides.
            if (scene == "demo_narrated")
                Judge(expect == (Str.IsEnglish ? "Voices in this work: VOICEVOX:冥鳴ひまり (Meimei Himari)" : "この作品の声：VOICEVOX:冥鳴ひまり"), ($"{k}. {scene}：期待の字「{expect}」"));
            var note = labels.FirstOrDefault(l => l.AutomationId == "export_credit_note");
            // Both the voice tab label and the export box must be hidden when there are no credits
            // and shown otherwise, with text exactly equal to expect.
            var tabOk = credit != null && credit.IsVisible == (want.Length > 0) && credit.Text == expect;
            Judge(tabOk, ($"{k}. {scene}：声のタブの字「{credit?.Text}」・出す {credit?.IsVisible}"));
            var boxOk = box != null && box.IsVisible == (want.Length > 0) && export?.Text == expect;
            Judge(boxOk, ($"{k}. {scene}：動画にするの区画のクレジット「{export?.Text}」・出す {box?.IsVisible}"));
            // The publishing note is checked only when there are credits, and it must be hidden
            // for music-only scenes.
            if (want.Length > 0)
                Judge(note != null && note.IsVisible == !music, ($"{k}. {scene}：公開する時の決まり 出す {note?.IsVisible}（{(music ? "AI の曲だけなので出さない" : "出す")} はず）"));
            // Cases with no credits or copyCase false skip the copy button and both screenshots.
            if (want.Length == 0 || !copyCase) continue;
            // 「クレジットを写す」のボタンを押して、写った字を確かめる。
            demo.ShowTabForCheck("export");
            await Task.Delay(800);
            var copy = demo.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == "export_copy_credit");
            var copyOk = copy is { IsVisible: true, Height: >= 30 };
            Judge(copyOk, ($"{k}. {scene}：「{Str.Export_CopyCredit}」のボタン（{copy?.Width:0}×{copy?.Height:0}）"));
            // The clipped text in the export box is added to the shared clipped tally.
            var clip = box != null ? ChromeCheck.LogClipped(box, scene + " の動画にするのクレジット", "[VoiceCredits]") : 0;
            _clip += clip;
            if (copy != null)
            {
                // 前の写しを空にしてから押す。
                try { await Clipboard.Default.SetTextAsync(""); } catch { }
                copy.SendClicked();
                await Task.Delay(800);
                string held;
                try { held = await Clipboard.Default.GetTextAsync() ?? ""; } catch (Exception ex) { held = ("読めない " + ex.Message); }
                // For music-only scenes only the first credit is used. Otherwise the raw credits
                // are joined by newlines. The text read back must also equal
                // VoiceCredits.ClipboardText, so the two builders must agree.
                var want2 = music ? Str.Voice_MusicCopy(want[0]) : string.Join("\n", want);
                Judge(held == want2 && held == VoiceCredits.ClipboardText(table, want), ($"{k}. {scene}：写した字「{held.Replace("\n", "／")}」"));
            }
            await Save(demo, ($"scene_{k}_{scene}_export"));
            demo.ShowTabForCheck("voice");
            await Task.Delay(600);
            await Save(demo, ($"scene_{k}_{scene}_voice"));
        }
        // 作品を閉じて戻る。
        demo.PressBackHome();
        await Task.Delay(2000);
    }

    static async Task Save(ContentPage page, string name)
    {
        try
        {
            // Only the page content is captured. A null content or a null capture saves nothing. A
            // failure is logged but not judged.
            if (page.Content is { } content && await content.CaptureAsync() is { } shot)
            {
                await using var src = await shot.OpenReadAsync();
                await using var dst = File.Create(Path.Combine(ShotDir, name + ".png"));
                await src.CopyToAsync(dst);
                Log(("[VoiceCredits] 画：" + name + ".png"));
            }
        }
        catch (Exception ex) { Log(("[VoiceCredits] " + name + "：画を撮れない " + ex.Message)); }
    }

    /// <summary>
    /// Rising once per ShowAsync call. CheckSettingsAsync reads the difference before and after a
    /// click.
    /// </summary>
    internal static int ShownCount { get; private set; }
    /// <summary>
    /// Cleared and refilled on each ShowAsync, so it always describes the sheet shown last. The
    /// check uses it to find row ids, credits and terms.
    /// </summary>
    internal static readonly List<(string id, string credit, string? terms)> LastRows = [];

    /// <summary>
    /// 板を出します。声の表を読んで、組ごとの見出しと行、自分の声の節、VOICEVOX の規約のボタンを並べます。
    /// </summary>
    public static async Task ShowAsync(Page page)
    {
        ShownCount++;
        var table = await VoiceCredits.LoadAsync();
        Console.WriteLine(($"[VoiceCredits] 声のクレジットの板を出す（{ShownCount} 回目・声 {table.Voices.Count}）"));
        LastRows.Clear();
        var stack = new VerticalStackLayout { Spacing = 6, AutomationId = "voice_credits" };
        stack.Add(new Label { Text = Str.VoiceCredits_Intro, FontSize = 13, AutomationId = "voice_credits_intro", LineBreakMode = LineBreakMode.WordWrap });
        var i = 0;
        // Groups appear in this fixed order, and a group with no voices gets no heading.
        foreach (var (group, head) in new[]
        {
            ("used", Str.VoiceCredits_UsedHead), ("synth", Str.VoiceCredits_SynthHead),
            ("other", Str.VoiceCredits_OtherHead), ("music", Str.VoiceCredits_MusicHead),
        })
        {
            var items = table.Voices.Where(v => v.Group == group).ToList();
            if (items.Count == 0) continue;
            stack.Add(Head(head, "voice_credits_head_" + group));
            foreach (var v in items)
            {
                // The row index runs across all groups. For example, with 3 voices in "used", the
                // first voice in "synth" gets voice_credits_3.
                var id = "voice_credits_" + i++;
                LastRows.Add((id, v.Credit, v.Terms));
                stack.Add(Row(v, VoiceCredits.DisplayName(table, v.Credit), id));
            }
        }
        stack.Add(Head(Str.VoiceCredits_OwnHead, "voice_credits_head_own"));
        stack.Add(new Label { Text = Str.VoiceCredits_OwnBody, FontSize = 13, AutomationId = "voice_credits_own", LineBreakMode = LineBreakMode.WordWrap });
        // This button is always added after the own-voice section, whatever the table holds.
        stack.Add(LinkButton(Str.VoiceCredits_VoicevoxTerms, table.VoicevoxTerms, "voice_credits_voicevox_terms"));
        await BottomSheet.ShowAsync(page, Str.VoiceCredits_Title, stack);
    }

    static Label Head(string text, string id) => new()
    {
        Text = text, FontSize = 15, FontAttributes = FontAttributes.Bold,
        Margin = new Thickness(0, 8, 0, 0), AutomationId = id,
    };

    /// <summary>
    /// The uses line and the terms button are added only when their strings are non-empty. The row
    /// id prefixes the _credit, _uses and _terms ids that the checks look up.
    /// </summary>
    static View Row(VoiceCredits.Voice v, string name, string id)
    {
        var inner = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(12, 8), AutomationId = id };
        inner.Add(new Label { Text = name, FontSize = 15, FontAttributes = FontAttributes.Bold, AutomationId = id + "_credit", LineBreakMode = LineBreakMode.WordWrap });
        if (v.Uses.Length > 0) inner.Add(new Label { Text = v.Uses, FontSize = 12, TextColor = Ui.Theme.Muted, AutomationId = id + "_uses", LineBreakMode = LineBreakMode.WordWrap });
        if (v.Terms is { Length: > 0 }) inner.Add(LinkButton(Str.VoiceCredits_Terms, v.Terms, id + "_terms"));
        return new Border
        {
            Content = inner,
            Padding = 0,
            BackgroundColor = Ui.Theme.Surface,
            Stroke = Ui.Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
        };
    }

    /// <summary>
    /// 規約のボタン。押すと外のブラウザで開き、開けなければボタンの字をアドレスつきの案内に替えます。
    /// </summary>
    static Button LinkButton(string text, string url, string id)
    {
        var b = new Button
        {
            Text = text, FontSize = 13, Padding = new Thickness(8, 4), MinimumHeightRequest = 44,
            HorizontalOptions = LayoutOptions.Start, AutomationId = id, LineBreakMode = LineBreakMode.WordWrap,
        };
        // The hint carries the exact URL. Both checks read it back to compare with the table.
        SemanticProperties.SetHint(b, url);
        b.Clicked += async (_, _) =>
        {
            bool opened;
            // A malformed URL makes new Uri throw inside the try, so it ends up in the same
            // not-opened path as a browser failure.
            try { opened = await Browser.Default.OpenAsync(new Uri(url), BrowserLaunchMode.External); }
            catch (Exception ex) { opened = false; Console.WriteLine(($"[VoiceCredits] ブラウザで開けない {url}：{ex.GetType().Name} {ex.Message}")); }
            Console.WriteLine(($"[VoiceCredits] {id} {url} {(opened ? "開いた" : "開けない")}"));
            // On failure the button text is replaced by a message that includes the URL. Nothing
            // sets it back, so the replaced text stays for the life of this button.
            if (!opened) b.Text = Str.VoiceCredits_OpenFailed(url);
        };
        return b;
    }
}
