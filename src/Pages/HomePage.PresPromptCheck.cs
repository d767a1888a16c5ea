/*
 * Runs an on-device self-check of the presentation prompt feature in two stages. PpLogicAsync
 * builds a prompt from each AI's template and compares it with that template. PpUiAsync opens the
 * prompt page from the genre sheet and drives its buttons. PresPromptCheckAsync first clears the
 * output folder and saves the pres_prompt.* preferences and the clipboard text, then runs the two
 * stages in order, and in finally always puts the saved values back. The UI steps depend on order:
 * each one checks the state the step before it left on the page (fields, AI, clipboard, modal
 * stack).
 */
using NorroRia.Localization;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class HomePage : ContentPage
{
    // ---------------------------------------------------------- 指示文の確認（PresPromptCheck）

    /// <summary>
    /// プレゼンの指示文の組み立てと、指示文の頁を端末で確かめる。
    /// 組み立てた指示文と頁の字を db/prompt_check に置く。
    /// </summary>
    private async Task PresPromptCheckAsync()
    {
        // Every file in the folder is deleted first, so the texts and images in it afterwards all
        // come from this run; only files are removed, not subfolders.
        var dir = PresPromptDir;
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(dir))
            File.Delete(f);
        await Task.Delay(2000);

        PpLog($"===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString}・頁 {Width:0}×{Height:0} =====");

        // 触る前に、使う設定とクリップボードを覚えておく（片付けで戻す・確認がユーザーのデータを残さないように）
        var saved = PpKeys.ToDictionary(k => k,
            k => Preferences.Default.ContainsKey("pres_prompt." + k) ? Preferences.Default.Get<string>("pres_prompt." + k, "") : null);
        // Removing the keys after saving them makes both stages start from the page's defaults.
        // saved holds null for keys that were absent, so finally can tell "remove" from "set
        // back".
        foreach (var k in PpKeys)
            Preferences.Default.Remove("pres_prompt." + k);
        string? clip = null;
        // Clipboard errors are swallowed. An unreadable or empty clipboard leaves clip null, so
        // nothing is written back later and the log reports it as empty.
        try { if (Clipboard.Default.HasText) clip = await Clipboard.Default.GetTextAsync(); } catch { }

        try
        {
            await PpLogicAsync(dir);
            await PpUiAsync(dir);
        }
        catch (Exception e)
        {
            // Any exception ends both stages at that point and counts as one failure with its full
            // text. The finally block still restores everything.
            PpNg("例外で止まった：" + e);
        }
        finally
        {
            // The import hook that PpUiAsync installs is reset here whether or not the UI stage
            // got that far.
            PresPromptImportForCheck = null;
            // Keys that had a value get it back. Keys that were absent are removed again,
            // including any the page wrote during the check.
            foreach (var (k, v) in saved)
            {
                if (v == null) Preferences.Default.Remove("pres_prompt." + k);
                else Preferences.Default.Set("pres_prompt." + k, v);
            }
            // Only a clipboard text that was actually read is written back. If it was empty
            // before, the prompt copied during the UI stage stays on it.
            try { if (clip != null) await Clipboard.Default.SetTextAsync(clip); } catch { }
            PpLog($"片付け：設定 pres_prompt.* を前に戻した（前にあった物 {saved.Count(kv => kv.Value != null)}）・クリップボード {(clip == null ? "前は空" : "前の字に戻した")}");
            PpLog($"まとめ OK {_ppOk}・NG {_ppNg}");
            PpLog("===== 終わり =====");
        }
    }

    /// <summary>
    /// Returns the first 16 hex characters (64 bits) of the SHA-256 of the string's UTF-8 bytes. It
    /// serves as a short fingerprint in the log, so the template tail can be compared across runs
    /// without printing it.
    /// </summary>
    private static string Utf8Hex(string s) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).Substring(0, 16);

    /// <summary>
    /// For each AI in PresPrompt.Ais this loads the template and checks Build against it: the tail
    /// from 【場面】 is carried over unchanged, the intro is copied from the template, the six values
    /// appear, the newline style makes no difference, and empty or junk input falls back to default
    /// wording with no holes. It writes prompt_&lt;ai&gt;_full.txt and prompt_&lt;ai&gt;_empty.txt
    /// as UTF-8 without a BOM.
    /// </summary>
    private static async Task PpLogicAsync(string dir)
    {
        foreach (var ai in Presentation.PresPrompt.Ais)
        {
            var template = await Presentation.PresPrompt.LoadTemplateAsync(ai);
            var parts = Presentation.PresPrompt.Split(template);

            // ① 【場面】から最後までが雛形とバイトで同じ
            var start = template.IndexOf("\n【場面】", StringComparison.Ordinal) + 1;
            // start is the index just after the newline before 【場面】. If the marker is missing,
            // IndexOf gives -1 and start becomes 0, so body is the whole template.
            var body = template[start..];
            var full = Presentation.PresPrompt.Build(template, PpFull);
            File.WriteAllText(Path.Combine(dir, "prompt_" + ai + "_full.txt"), full, new System.Text.UTF8Encoding(false));
            // The check is that full ends with exactly body's UTF-8 bytes. The length guard keeps
            // the span start from going negative when the prompt is shorter than the body.
            var fb = System.Text.Encoding.UTF8.GetBytes(full);
            var bb = System.Text.Encoding.UTF8.GetBytes(body);
            if (fb.Length >= bb.Length && fb.AsSpan(fb.Length - bb.Length).SequenceEqual(bb))
                PpOk($"{ai}：【場面】から最後までが雛形とバイトで同じ（{bb.Length} バイト・{Utf8Hex(body)}）");
            else
                PpNg($"{ai}：【場面】から後ろが雛形と違う（指示文 {fb.Length}・雛形の後ろ {bb.Length} バイト）");

            // ① ² 前置きの段落も雛形から写してくる（雛形と指示文が別々に持つと、直した時にずれる）
            var intro = template[(template.IndexOf("=== ここから ===", StringComparison.Ordinal)
                + "=== ここから ===".Length)..].TrimStart('\n');
            // intro is the text between the "=== ここから ===" marker (leading newlines trimmed) and
            // the blank line before 【題材】. It must both open the built prompt and equal the Intro
            // that Split returns.
            intro = intro[..intro.IndexOf("\n\n【題材】", StringComparison.Ordinal)];
            if (full.StartsWith(intro + "\n\n【題材】", StringComparison.Ordinal) && parts.Intro == intro)
                PpOk($"{ai}：前置きの段落が雛形と同じ（{System.Text.Encoding.UTF8.GetByteCount(intro)} バイト）");
            else
                PpNg(ai + "：前置きが雛形と違う");
            // The usage section and its marker belong only to the template, so finding either in
            // the prompt is a failure.
            if (full.Contains("=== ここから ===") || full.Contains("使い方："))
                PpNg(ai + "：使い方の段が指示文に入っている");

            // ② 入れた値が全部入り（6 つ：題材・聞き手・長さ・枚数・画像・動画）
            var missing = new List<string>
            {
                "【題材】" + PpFull.Topic, "【聞き手】" + PpFull.Audience, "【長さ】約 90 秒",
                "【枚数】7 枚", "【使う画像】\n- office.jpg：受付の写真\n- form.png：申請の画面",
                "【使う動画】" + PpFull.Videos,
            }.Where(w => !full.Contains(w, StringComparison.Ordinal)).ToList();
            // The length and count fragments are literal, so this holds only while PpFull carries
            // 90 seconds and 7 slides. Missing fragments are joined with ／, with newlines shown as
            // ⏎, so the log entry stays on one line.
            if (missing.Count == 0) PpOk(ai + "：入れた値 6 つが全部入っている");
            else PpNg($"{ai}：入っていない値 {missing.Count}：{string.Join("／", missing.Select(m => m.Replace("\n", "⏎")))}");

            // ③ 欄の改行を \n に直して写す。題材・聞き手の 2 行は 1 行に継ぐ
            foreach (var (nl, nlName) in new[] { ("\r\n", @"\r\n"), ("\r", @"\r だけ") })
            {
                // For CRLF and then a lone CR, PpWithNewline rewrites PpFull's fields with that
                // newline. Build must then return exactly the LF prompt.
                var input = PpWithNewline(PpFull, nl);
                if (Presentation.PresPrompt.Build(template, input) == full)
                    PpOk(ai + "：改行が " + nlName + " の入力でも指示文が同じ");
                else
                    PpNg($"{ai}：改行が {nlName} の入力で指示文が違う：{Presentation.PresPrompt.Block(input).Replace("\r", "␍").Replace("\n", "⏎")}");
                // A topic split over two lines must join with one space. The audience's leading
                // and trailing newlines must vanish, and no CR may remain. Example: 経費の申請 + CRLF +
                // 新しく入った人へ must appear as 【題材】経費の申請 新しく入った人へ followed by \n.
                var joined = Presentation.PresPrompt.Build(template, PpFull with { Topic = "経費の申請" + nl + "新しく入った人へ", Audience = nl + "入社したばかりの社員" + nl });
                if (joined.Contains("【題材】経費の申請 新しく入った人へ\n", StringComparison.Ordinal)
                    && joined.Contains("【聞き手】入社したばかりの社員\n", StringComparison.Ordinal) && !joined.Contains('\r'))
                    PpOk(ai + "：改行が " + nlName + " の題材・聞き手の 2 行は 1 行に継ぐ");
                else
                    PpNg($"{ai}：改行が {nlName} の題材・聞き手が 1 行にならない：{Presentation.PresPrompt.Block(PpFull with { Topic = "経費の申請" + nl + "新しく入った人へ" }).Replace("\r", "␍").Replace("\n", "⏎")}");
            }

            // ④ 決まった入力なら穴は 0
            var holes = Presentation.PresPrompt.Holes(full);
            // For the full input, Holes must return nothing; any entries it does return are listed
            // in the failure line.
            if (holes.Count == 0) PpOk(ai + "：決まった入力で穴 0");
            else PpNg($"{ai}：穴 {holes.Count}：{string.Join("／", holes)}");

            // ⑤ 欄が空なら穴は 0、既定の言い回し、【場面】から後ろは同じ
            var empty = Presentation.PresPrompt.Build(template, Presentation.PresPrompt.Input.Empty);
            // With Input.Empty, each of the six fields must take fixed wording, such as 約 60 秒, 5
            // 枚, and なし for images and videos. The tail from 【場面】 must still match the template.
            File.WriteAllText(Path.Combine(dir, "prompt_" + ai + "_empty.txt"), empty, new System.Text.UTF8Encoding(false));
            var ehole = Presentation.PresPrompt.Holes(empty);
            var dflt = empty.Contains("【題材】おまかせします。説明の動画に向く、身近な題材を 1 つ選んでください")
                && empty.Contains("【聞き手】一般の人。専門の言葉は知らない") && empty.Contains("【長さ】約 60 秒")
                && empty.Contains("【枚数】5 枚") && empty.Contains("【使う画像】なし\n")
                && empty.Contains("【使う動画】なし\n");
            if (ehole.Count == 0 && dflt && empty.EndsWith(body, StringComparison.Ordinal))
                PpOk(ai + "：欄が全部空で穴 0（既定の言い回し 6 つ・【場面】から後ろは同じ）");
            else
                PpNg($"{ai}：空の欄で穴 {ehole.Count}（{string.Join("／", ehole)}）・既定 {dflt}");

            // ⑤ ² 書いたつもりでも空に見える物（空白だけの行・数に読めない字・0）から外す
            var weird = Presentation.PresPrompt.Build(template,
                new Presentation.PresPrompt.Input("  \n ", "\n", "abc", "0", " \n- \n・", "\n\n"));
            // These six fields look filled but carry nothing usable: spaces only, a lone newline,
            // letters for seconds, 0 for slides, bullets with no text, and blank lines. Each must
            // count as empty, giving 60 seconds, 5 slides and なし.
            var hole0 = Presentation.PresPrompt.Holes(weird);
            if (hole0.Count == 0 && weird.Contains("【長さ】約 60 秒")
                && weird.Contains("【枚数】5 枚") && weird.Contains("【使う画像】なし\n"))
                PpOk(ai + "：空白だけ・読めない数・0 でも穴 0（既定）");
            else
                PpNg($"{ai}：空白だけの欄で穴 {hole0.Count}（{string.Join("／", hole0)}）・入力の行：{Presentation.PresPrompt.Block(new Presentation.PresPrompt.Input("  \n ", "\n", "abc", "0", " \n- \n・", "\n\n")).Replace("\n", "⏎")}");
            // Full-width digits and surrounding spaces must still parse: １２０ becomes 約 120 秒 and "
            // 8 " becomes 8 枚.
            var zen = Presentation.PresPrompt.Build(template,
                PpFull with { Seconds = "１２０", Slides = " 8 " });
            if (zen.Contains("【長さ】約 120 秒") && zen.Contains("【枚数】8 枚"))
                PpOk(ai + "：全角の数・前後の空白を読む");
            else
                PpNg(ai + "：全角の数を読めない");
            PpLog($"{ai}：雛形 {System.Text.Encoding.UTF8.GetByteCount(template)} バイト → 指示文 {fb.Length} バイト（空の時 {System.Text.Encoding.UTF8.GetByteCount(empty)}）");
        }
    }

    // ---------------------------------------------------- 指示文の頁を開いて触る

    private async Task<PresPromptPage?> PpOpenFromSheetAsync()
    {
        // Finds the pres card, opens its sheet and clicks sheet_pres_prompt. It then waits for a
        // PresPromptPage on top of the modal stack and awaits its Ready. Any failure is recorded
        // and null is returned.
        var pres = StudioCatalog.Find("pres");
        if (pres == null) { PpNg("プレゼンのカードが無い"); return null; }
        // The open task is not awaited yet, so the sheet's buttons can be clicked while it is
        // still open. If the button is missing, the sheet is closed and only then is the open task
        // awaited.
        var open = OpenGenreSheetAsync(pres);
        await Task.Delay(1200);
        var btn = _sheetButtons.FirstOrDefault(b => b.AutomationId == "sheet_pres_prompt");
        if (btn == null)
        {
            PpNg("板に「AI に頼む指示文を作る」が無い（" + string.Join("／", _sheetButtons.Select(b => b.AutomationId)) + "）");
            await BottomSheet.CloseAsync();
            await open;
            return null;
        }
        PpLog("板のボタン：" + string.Join("／", _sheetButtons.Select(b => b.AutomationId + "「" + b.Text + "」")));
        // 初めの 1 回だけ、板の字の欠けを見て図を置く
        if (!_ppSheetShot)
        {
            // The flag is set first, so the sheet's clip count and image happen only on the first
            // open, not on the reopen in PpUiAsync.
            _ppSheetShot = true;
            var body = BottomSheet.CurrentBody;   // SendClicked が板を閉じても同じ参照があるよう先に取る
            // -1 means there was no sheet body, and it fails, because only 0 passes.
            var sheet = body is null ? -1 : ChromeCheck.LogClipped(body, "プレゼンの板", "[PresPromptCheck]");
            if (sheet == 0) PpOk("プレゼンの板：字の欠け 0");
            else PpNg($"プレゼンの板：字の欠け {sheet}");
            await SaveShot(Content, PresPromptDir, "sheet_pres");
            await PpHoldAsync("sheet_pres");
        }
        ((IButtonController)btn).SendClicked();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The loop polls every 100 ms for up to 10 000 ms. The check after it looks at the final
        // state, so a page that arrives on the last tick still counts.
        while (sw.ElapsedMilliseconds < 10000 && Navigation.ModalStack.LastOrDefault() is not PresPromptPage)
            await Task.Delay(100);
        if (Navigation.ModalStack.LastOrDefault() is not PresPromptPage page)
        {
            PpNg("押しても頁が開かない（10 秒）");
            return null;
        }
        // 頁が写し終わるのを待つ
        await page.Ready;
        await Task.Delay(800);
        PpLog($"頁が開いた：{sw.ElapsedMilliseconds} ms・{page.Width:0}×{page.Height:0}");
        return page;
    }

    /// <summary>頁の字の欠けとボタンの折り返しを見て、頁の図を置く。</summary>
    private async Task PpShotAsync(PresPromptPage page, string dir, string name)
    {
        // Passes only when LogClipped reports zero clipped text on the page.
        var fit = ChromeCheck.LogClipped(page, "指示文の頁 " + name, "[PresPromptCheck]");
        if (fit == 0) PpOk(name + "：字の欠け 0");
        else PpNg($"{name}：字の欠け {fit}");
        var wrap = new List<string>();
        foreach (var b in page.GetVisualTreeDescendants().OfType<Button>()
            .Where(b => b.AutomationId is "pres_prompt_copy" or "pres_prompt_share"
                or "pres_prompt_import" or "pres_prompt_ai_claude" or "pres_prompt_ai_chatgpt"))
        {
            // Hidden buttons and buttons not yet laid out (width 0) are skipped, so they never
            // count as wrapped.
            if (!b.IsVisible || b.Width <= 0) continue;
            // Each named button is measured with unbounded width. If its natural width exceeds its
            // laid-out width by more than 1, it is listed, e.g. "text 130＞120". InvalidateMeasure
            // afterwards makes the next layout measure it again.
            var s = ((Microsoft.Maui.IView)b).Measure(double.PositiveInfinity, double.PositiveInfinity);
            ((Microsoft.Maui.IView)b).InvalidateMeasure();
            if (s.Width > b.Width + 1) wrap.Add($"{b.Text} {s.Width:0}＞{b.Width:0}");
        }
        if (wrap.Count == 0) PpOk(name + "：ボタンは 1 行");
        else PpNg(name + "：ボタンが 1 行に収まらない：" + string.Join("／", wrap));
        await SaveShot(page.Content, dir, name);
        await PpHoldAsync(name);
    }

    /// <summary>頁を EVSALIA_PP_HOLD ミリ秒見せてから次に進む。無い時・0 以下の時はしない。</summary>
    private static async Task PpHoldAsync(string name)
    {
        // A missing, non-numeric, zero or negative value skips the pause. For example,
        // EVSALIA_PP_HOLD=3000 holds on each image point for three seconds.
        if (!int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PP_HOLD"), out var ms) || ms <= 0) return;
        PpLog("止める " + name);
        await Task.Delay(ms);
    }

    /// <summary>
    /// Expected prompts are built from the templates the page itself returns via TemplateFor, so
    /// page and logic use the same source. If the reopen fails, the stage ends early without the
    /// reset and import checks.
    /// </summary>
    private async Task PpUiAsync(string dir)
    {
        var page = await PpOpenFromSheetAsync();
        if (page is null) return;
        var claude = page.TemplateFor("claude");
        var gpt = page.TemplateFor("chatgpt");

        // 既定の AI は Claude
        if (page.Ai == "claude") PpOk("既定の AI は Claude");
        else PpNg("既定の AI が " + page.Ai);
        // On first open, with no fields set, the page must show the claude template built from
        // Input.Empty, and that text must have no holes.
        if (page.PromptText == Presentation.PresPrompt.Build(claude, Presentation.PresPrompt.Input.Empty) && Presentation.PresPrompt.Holes(page.PromptText).Count == 0)
            PpOk("空の画面の指示文は空の組み立てと同じ・穴 0");
        else PpNg("空の画面の指示文が組み立てと違う");
        await PpShotAsync(page, dir, "page_empty");

        // 値を入れる → 作られる指示文が組み立てと同じ
        page.SetFieldsForCheck(PpFull);
        await Task.Delay(500);
        if (page.PromptText == Presentation.PresPrompt.Build(claude, PpFull))
            PpOk("値を入れた画面の指示文は組み立てと同じ（" + page.PromptText.Length + " 字）");
        else PpNg("値を入れた画面の指示文が組み立てと違う");

        // ③ 欄を \r だけの改行にして値を入れても、画面の指示文は組み立てと同じ
        page.SetFieldsForCheck(PpWithNewline(PpFull, "\r"));
        // Each pause after setting fields gives the page time before PromptText is read. Here the
        // CR-only input must give the same prompt as the LF build.
        await Task.Delay(500);
        if (page.PromptText == Presentation.PresPrompt.Build(claude, PpFull))
            PpOk("欄の改行が \\r だけでも画面の指示文は組み立てと同じ");
        else PpNg("欄の改行が \\r だけの時、画面の指示文が組み立てと違う（" + page.PromptText.Length + " 字）");
        // PpFull is set again so the saved text, the images and the later steps use LF values.
        page.SetFieldsForCheck(PpFull);
        await Task.Delay(500);
        File.WriteAllText(Path.Combine(dir, "page_claude.txt"), page.PromptText, new System.Text.UTF8Encoding(false));

        await PpShotAsync(page, dir, "page_full");
        // 下の組み立て結果まで送って図を置き、上へ戻す
        await page.ScrollToPreviewForCheckAsync();
        await Task.Delay(500);
        await PpShotAsync(page, dir, "page_preview");
        await page.ScrollToTopForCheckAsync();

        // AI を ChatGPT に替える → ChatGPT の雛形になり、指示文も変わる
        PpClick(page, "pres_prompt_ai_chatgpt");
        await Task.Delay(400);
        if (page.Ai == "chatgpt" && page.PromptText == Presentation.PresPrompt.Build(gpt, PpFull)
            && page.PromptText != Presentation.PresPrompt.Build(claude, PpFull))
            PpOk("ChatGPT に替えると ChatGPT の雛形の指示文");
        else PpNg("ChatGPT に替わらない（AI " + page.Ai + "）");
        await PpShotAsync(page, dir, "page_chatgpt");

        // コピー → クリップボードに指示文（プレインテキスト）が同じ
        PpClick(page, "pres_prompt_copy");
        await Task.Delay(800);
        string? got = null;
        // If reading the clipboard throws, got stays null, and the comparison fails and logs -1 as
        // its length.
        try { got = await Clipboard.Default.GetTextAsync(); }
        catch (Exception e) { PpLog("クリップボードを読めない：" + e.Message); }
        if (got == page.PromptText) PpOk("コピー：クリップボードの字が指示文と同じ（" + got!.Length + " 字）");
        else PpNg($"コピー：クリップボードの字が違う（{got?.Length ?? -1} 字・指示文 {page.PromptText.Length} 字）");
        await PpShotAsync(page, dir, "page_copied");

        // 閉じる → 開き直すと作っていた指示文と AI が残る
        var before = page.PromptText;
        // before is captured so that, after closing and reopening from the sheet, the same AI
        // (chatgpt) and text can be required.
        PpClick(page, "pres_prompt_close");
        await Task.Delay(1000);
        // A page that does not close is recorded as a failure, but the check still goes on to
        // reopen.
        if (Navigation.ModalStack.Contains(page)) PpNg("閉じるで閉じない");
        var page2 = await PpOpenFromSheetAsync();
        if (page2 is null) return;
        if (page2.Ai == "chatgpt" && page2.PromptText == before) PpOk("開き直すと値と AI（ChatGPT）が残っている");
        else PpNg($"開き直すと違う（AI {page2.Ai}・同じ {page2.PromptText == before}）");
        // Reset must clear only the fields: the prompt must equal the chatgpt template with empty
        // input, and the AI stays chatgpt.
        PpClick(page2, "pres_prompt_reset");
        await Task.Delay(400);
        if (page2.PromptText == Presentation.PresPrompt.Build(gpt, Presentation.PresPrompt.Input.Empty) && page2.Ai == "chatgpt")
            PpOk("「欄を空にする」で欄が空・AI は残る");
        else PpNg("「欄を空にする」が効かない");
        // The fields are refilled so the import step runs with values present.
        page2.SetFieldsForCheck(PpFull);

        // 共有（EVSALIA_PP_SHARE=1 の時だけ）と取り込み
        if (Environment.GetEnvironmentVariable("EVSALIA_PP_SHARE") == "1")
        {
            PpClick(page2, "pres_prompt_share");
            PpLog("共有の画面を開いた（20 秒待つ）");
            await Task.Delay(20000);
        }
        string? asked = null;
        // The hook stands in for the import and records the request string it receives. The loop
        // below waits up to 5 s for it.
        PresPromptImportForCheck = s => { asked = s; return Task.CompletedTask; };
        PpClick(page2, "pres_prompt_import");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 5000 && asked == null)
            await Task.Delay(100);
        // Passes only when the request is "pres:script" and page2 has left the modal stack.
        if (asked == "pres:script" && !Navigation.ModalStack.Contains(page2))
            PpOk("「台本を取り込む」で頁が閉じ、台本と PDF から作る頼み（pres:script）が出た");
        else PpNg("「台本を取り込む」：頼み " + (asked ?? "なし") + "・頁 " + (Navigation.ModalStack.Contains(page2) ? "残っている" : "閉じた"));
    }

    private static void PpClick(Page page, string aid)
    {
        // Takes the first Button with this AutomationId in the page's visual tree and raises its
        // click as a tap would. A missing button is recorded as a failure, not thrown.
        var b = page.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(x => x.AutomationId == aid);
        if (b is null) { PpNg("ボタン " + aid + " が無い"); return; }
        ((IButtonController)b).SendClicked();
    }
}
