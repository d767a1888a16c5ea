/*
 * Drives the template side of the studio page, where the user picks a scene template from a list,
 * fills its blanks, edits its lines with a live filled-in preview, and creates a scene that is
 * then handed to the recording panel. OpenTemplatePanelAsync builds the list, SelectTemplateAsync
 * swaps it for the form, and CreateFromTemplateAsync reads the form back through
 * TemplateFieldValues and TemplateLines. _tplInfo, _tplFieldEntries, _tplLineEditors and
 * _tplLabels are the state these steps share. The back flags _tplBackHome, _scenesBackHome and
 * _recBackHome decide whether a back button returns home. The ForCheck members let tests read
 * panel visibility and find buttons.
 */
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ── ひな形から作る ───────────────
    void RemoveTemplateCheckScenes(string tag, IEnumerable<string> ids)
    {
        // Only ids with the "tpl_" prefix are cleaned up, once each; for example ["tpl_a", "x",
        // "tpl_a"] becomes ["tpl_a"], and an empty result returns without logging.
        var made = ids.Where(id => id.StartsWith("tpl_", StringComparison.Ordinal)).Distinct().ToList();
        if (made.Count == 0) return;
        // When this variable is exactly "1", the scenes are kept and only listed in the log.
        if (Environment.GetEnvironmentVariable("ATOI_TEMPLATE_KEEP") == "1")
        { Log("[" + tag + "] 片付け：作った場面を残す（ATOI_TEMPLATE_KEEP=1）：" + string.Join("・", made)); return; }
        // Each deletion has its own try, so one failure is logged and the remaining ids are still
        // processed.
        foreach (var id in made)
            try
            {
                var dir = Motion.SceneTemplate.SceneDir(id);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Log($"[{tag}] 片付け：この回に作った場面 {id} を消した");
            }
            catch (Exception e) { Log($"[{tag}] 片付け：{id} を消せない：{e.Message}"); }
    }

    internal bool TemplatePanelOpenForCheck => TemplatePanel.IsVisible;

    // 記録用：ひな形の「作る」欄が開いているか
    internal bool TemplateFormOpenForCheck => TemplatePanel.IsVisible && TemplateForm.IsVisible;

    // 記録用：ひな形の戻るの板
    internal Button TemplateBackButtonForCheck => TemplateBackButton;

    // 記録用：場面の板とホームへ戻る板が出ていて、ひな形の区画が閉じているか
    internal bool SceneChromeForCheck =>
        SceneControls.IsVisible && BackHomeButton.IsVisible && !TemplatePanel.IsVisible;

    // 記録用：ホームに戻るの板
    internal Button BackHomeButtonForCheck => BackHomeButton;

    // 記録用：ひな形の一覧の戻るがホームへ戻るか
    internal bool TemplateBackGoesHomeForCheck => _tplBackHome;

    // 記録用：戻る板が RootGrid の中の見える所にあるかを調べる（間にある ScrollView の見えている所も見る）
    internal (bool inside, string detail) TemplateBackPlaceForCheck(Button? button = null)
    {
        var t = button ?? TemplateBackButton;
        // Starts from the button's centre in its own coordinates and carries it outward one parent
        // at a time.
        double cx = t.Width / 2, cy = t.Height / 2;
        bool hidden = false;
        string chain = "";
        Element? cur = t;
        // Stops on reaching RootGrid, on running out of parents, or at the first parent that is
        // not a VisualElement; in the last two cases the point is only partly converted.
        for (; cur != null && !ReferenceEquals(cur, RootGrid); cur = cur.Parent)
        {
            if (cur is not VisualElement v) break;
            // At a scroll view the point is still in its content coordinates, so it is tested
            // against the visible window; for example ScrollY 200 and Height 300 show 200 to 500,
            // so cy 150 is hidden.
            if (cur is ScrollView sv && !ReferenceEquals(cur, t))
            {
                bool vis = cx >= sv.ScrollX && cx <= sv.ScrollX + sv.Width
                        && cy >= sv.ScrollY && cy <= sv.ScrollY + sv.Height;
                // Once any scroll view hides the centre, the result stays hidden even if outer
                // checks pass.
                hidden |= !vis;
                chain += $"・スクロール {sv.AutomationId ?? sv.StyleId}：見えている所 {sv.ScrollY:0}〜{sv.ScrollY + sv.Height:0} に {cy:0} は{(vis ? "入る" : "入らない")}";
                // Subtracting the scroll offset turns content coordinates into viewport
                // coordinates before the scroll view's own X and Y are added below.
                cx -= sv.ScrollX; cy -= sv.ScrollY;
            }
            cx += v.X; cy += v.Y;
        }
        // A button that has not been laid out (Width 0) never counts as inside.
        bool inside = t.Width > 0 && !hidden && cx >= 0 && cx <= RootGrid.Width && cy >= 0 && cy <= RootGrid.Height;
        var detail = $"真ん中 {cx:0},{cy:0}（RootGrid の中、RootGrid {RootGrid.Width:0}×{RootGrid.Height:0}）{chain}・頁 {Width:0}×{Height:0}・窓 {Window?.Width:0}×{Window?.Height:0}・OpArea {OpArea.Y:0}+{OpArea.Height:0}・一覧 {OpScroll.Y:0}+{OpScroll.Height:0}（中身 {OpColumn.Height:0}）・下の帯 {TemplateFooter.Y:0}+{TemplateFooter.Height:0}・作品の一覧の下の帯 {ScenesFooter.Y:0}+{ScenesFooter.Height:0}";
        return (inside, detail);
    }

    // 記録用：ホームの「ひな形から作る」を探せるように
    internal Button TemplateButtonForCheck => TemplateButton;

    // 記録用：作品の一覧を閉じる
    internal void CloseScenesForCheck()
    {
        // Does nothing when the scenes list is already closed.
        if (ScenesPanel.IsVisible) OnScenesBackClicked(null, EventArgs.Empty);
    }

    // 記録用：作品の一覧が開いているか、戻るがホームへ戻るか
    internal bool ScenesPanelOpenForCheck => ScenesPanel.IsVisible;
    internal bool ScenesBackGoesHomeForCheck => _scenesBackHome;

    // 記録用：作品の一覧の戻る板
    internal Button ScenesBackButtonForCheck => ScenesBackButton;

    // 記録用：作品の一覧を選べるように
    internal Button ScenesButtonForCheck => ScenesButton;

    /// <summary>
    /// Each list entry is a stack holding the template button and its description, so this finds
    /// the first template's button, or null when the list is empty.
    /// </summary>
    internal Button? FirstTemplateButtonForCheck =>
        TemplateList.OfType<Layout>().SelectMany(l => l.OfType<Button>()).FirstOrDefault();

    // 記録用：並んだひな形の板の文字と下の説明
    internal IReadOnlyList<(string name, string desc)> TemplateTextsForCheck =>
        TemplateList.OfType<Layout>()
            .Select(l => (
                name: l.OfType<Button>().FirstOrDefault()?.Text ?? "",
                desc: l.OfType<Label>().FirstOrDefault()?.Text ?? ""))
            .ToList();

    // 記録用：ひな形の「作る」欄の空欄の見出し
    internal string TemplateFormLabelsForCheck =>
        string.Join("・", _tplFieldEntries.Select(x => x.Field.Label));

    // 下の帯は、ひな形の区画・作品の一覧が開いている間だけ出す
    void InitTemplateFooter()
    {
        // Copies the current state first, then follows every later visibility change of each
        // panel.
        TemplateFooter.IsVisible = TemplatePanel.IsVisible;
        TemplatePanel.PropertyChanged += (_, e) =>
        { if (e.PropertyName == nameof(IsVisible)) TemplateFooter.IsVisible = TemplatePanel.IsVisible; };
        ScenesFooter.IsVisible = ScenesPanel.IsVisible;
        ScenesPanel.PropertyChanged += (_, e) =>
        { if (e.PropertyName == nameof(IsVisible)) ScenesFooter.IsVisible = ScenesPanel.IsVisible; };
    }

    async void OnOpenTemplateClicked(object sender, EventArgs e)
    {
        // Returns without opening anything when CreateScene is locked for the current tier.
        if (TierLocked(Billing.Feature.CreateScene)) return;
        // Keeps the task in _uiTask so other code can await the same work this async void handler
        // starts.
        _uiTask = OpenTemplatePanelAsync();
        await _uiTask;
    }

    async Task<bool> OpenTemplatePanelAsync()
    {
        // Cleared first, so the list's back button goes home only if the flag is set again after
        // this call begins.
        _tplBackHome = false;
        try
        {
            // 一覧を読む（言語が変わったら読み直す）
            if (_tplCatalog == null || _tplCatalogEnglish != Localization.Str.IsEnglish)
            {
                _tplCatalog = await Motion.SceneTemplate.LoadIndexAsync();
                _tplCatalogEnglish = Localization.Str.IsEnglish;
            }
            TemplateList.Children.Clear();
            int skipped = 0;
            foreach (var info in _tplCatalog!.Templates)
            {
                var json = await Motion.SceneTemplate.LoadTemplateJsonAsync(info.Id);
                // 会話・歌のジャンルでは、ジャンルが合う本だけ並べる
                if ((_studioGenre == "talk" || _studioGenre == "song")
                    && Studio.StudioCatalog.GenreOfJson(json, out _) != _studioGenre) { skipped++; continue; }
                // The number of default lines is shown in each list item.
                var (_, defs) = Motion.SceneTemplate.Defaults(json);
                var sbtn = new Button
                {
                    Text = Localization.Str.Template_ListItem(info.Name, defs.Count, info.LengthSeconds),
                    FontSize = 15, Padding = new Thickness(6, 4),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    AutomationId = "template_" + info.Id,
                };
                var chosen = info;
                // Each button captures its own template info, so clicking it selects that
                // template.
                sbtn.Clicked += async (_, _) => { _uiTask = SelectTemplateAsync(chosen); await _uiTask; };
                TemplateList.Children.Add(new VerticalStackLayout
                {
                    Spacing = 2, Children =
                    {
                        sbtn,
                        new Label { Text = info.Description, FontSize = 11,
                            Opacity = 0.75, LineBreakMode = LineBreakMode.WordWrap,
                            Margin = new Thickness(4, 0, 0, 4) },
                    },
                });
            }
            // Scene controls and export stay hidden while the panel is open; CloseTemplatePanel or
            // a failed recording step shows them again.
            SceneControls.IsVisible = false;
            ExportSection.IsVisible = false;
            TemplatePanel.IsVisible = true;
            ShowTemplateList();
            SetStatus(Localization.Str.Template_StatusIntro, ok: true);
            // The log lists every template in the catalog, including ones the genre filter left
            // out.
            Log("[TemplateUI] 一覧を出した：" + string.Join("・", _tplCatalog.Templates.Select(t => t.Name))
                + (skipped > 0 ? $"（ジャンル {_studioGenre} の外の {skipped} 本は出さない）" : ""));
            return true;
        }
        catch (Exception e)
        {
            // On failure the panel is not opened and false is returned.
            SetStatus(Localization.Str.Template_ListFailed(e.Message), ok: false);
            return false;
        }
    }

    // 一覧の画面
    void ShowTemplateList()
    {
        // Clearing the selection makes CreateFromTemplateAsync return false until a template is
        // chosen again.
        _tplInfo = null;
        TemplateTitle.Text = Localization.Str.Template_Title;
        TemplateStatus.Text = Localization.Str.Template_ListHint;
        TemplateList.IsVisible = true;
        TemplateForm.IsVisible = false;
        TemplateCreateButton.IsVisible = false;
        TemplateProblems.IsVisible = false;
        TemplateBackButton.Text = Localization.Str.Common_Back;
    }

    // 戻る：作る画面なら一覧へ、一覧なら閉じる（ホームから来た時はホームへ）
    void OnTemplateBackClicked(object sender, EventArgs e)
    {
        // On the form, back returns to the list; only back from the list closes the panel.
        if (TemplateForm.IsVisible) { ShowTemplateList(); return; }
        // Read before CloseTemplatePanel, which resets the flag.
        var home = _tplBackHome;
        CloseTemplatePanel();
        if (home) { Log("[TemplateUI] 一覧の「戻る」：ホームの板から来たのでホームへ戻る"); OnBackHomeClicked(sender, e); }
    }

    void CloseTemplatePanel()
    {
        _tplBackHome = false;
        TemplatePanel.IsVisible = false;
        SceneControls.IsVisible = true;
        ExportSection.IsVisible = true;
        UpdateButtons();
    }

    // ひな形を選んだ：空欄と文を書き直す欄を出す
    async Task<bool> SelectTemplateAsync(Motion.SceneTemplate.Info info)
    {
        try
        {
            // Loading and parsing run before any state changes, so a failure leaves the list and
            // the previous selection as they were.
            var json = await Motion.SceneTemplate.LoadTemplateJsonAsync(info.Id);
            var (fields, lines) = Motion.SceneTemplate.Defaults(json);
            _tplInfo = info;
            // 話し役の呼び方
            _tplLabels = Motion.SceneTemplate.LabelsOf(info);
            // Times the span from selection to creation, which CreateFromTemplateAsync logs.
            _tplFlowWatch.Restart();
            _tplFlowSceneId = null;

            // The form and both lists are cleared together, so the i-th line editor always matches
            // line i of this template.
            TemplateForm.Children.Clear();
            _tplFieldEntries.Clear();
            _tplLineEditors.Clear();
            TemplateForm.Children.Add(new Label
            { Text = Localization.Str.Template_Blanks, FontSize = 15,
                FontAttributes = FontAttributes.Bold });
            foreach (var field in info.Fields)
            {
                // 既定の値があればそれを入れ、見出しを薄く出す
                var entry = new Entry
                {
                    Text = fields.TryGetValue(field.Id, out var dv) ? dv : "",
                    Placeholder = field.Label, FontSize = 13,
                    AutomationId = "field_" + field.Id,
                };
                entry.TextChanged += (_, _) => UpdateTemplatePreview();
                TemplateForm.Children.Add(new Label { Text = field.Label, FontSize = 15 });
                TemplateForm.Children.Add(entry);
                _tplFieldEntries.Add((field, entry));
            }

            // Shows each blank as {Label} in the script header, separated by ", " in English.
            var names = string.Join(Localization.Str.IsEnglish ? ", " : "・", info.Fields.Select(f => "{" + f.Label + "}"));
            TemplateForm.Children.Add(new Label
            {
                Text = Localization.Str.Template_ScriptHeader(lines.Count, names),
                FontSize = 15, FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.WordWrap,
                Margin = new Thickness(0, 6, 0, 0),
            });
            for (int i = 0; i < lines.Count; i++)
            {
                var sEditor = new Editor
                {
                    Text = Motion.SceneTemplate.ToDisplay(lines[i], _tplLabels),
                    FontSize = 13,
                    AutoSize = EditorAutoSizeOption.TextChanges,  // 複数行の文を全部見られるように、書くにつれ伸びる
                    AutomationId = $"line_{i + 1}",
                };
                var sPreview = new Label { FontSize = 11, Opacity = 0.7,
                    LineBreakMode = LineBreakMode.WordWrap };
                sEditor.TextChanged += (_, _) => UpdateTemplatePreview();
                TemplateForm.Children.Add(new Label { Text = Localization.Str.Template_LineN(i + 1), FontSize = 11 });
                TemplateForm.Children.Add(new Border
                {
                    Stroke = Theme.Line, StrokeThickness = 1,
                    Padding = new Thickness(4, 0),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                    Content = sEditor,
                });
                TemplateForm.Children.Add(sPreview);
                _tplLineEditors.Add((sEditor, sPreview));
            }

            TemplateTitle.Text = Localization.Str.Template_TitleNamed(info.Name);
            TemplateStatus.Text = Localization.Str.Template_FormHint(info.Description);
            TemplateList.IsVisible = false;
            TemplateForm.IsVisible = true;
            TemplateCreateButton.IsVisible = true;
            TemplateCreateButton.Text = Localization.Str.Template_Create;
            TemplateProblems.IsVisible = false;
            // 作る前は一覧へ戻る
            TemplateBackButton.Text = Localization.Str.Template_BackToList;
            // Fills the previews once, because no TextChanged event has fired yet.
            UpdateTemplatePreview();
            Log($"[TemplateUI] ひな形「{info.Id}」を選んだ：空欄 {string.Join("・", info.Fields.Select(f => f.Label + "=" + fields.GetValueOrDefault(f.Id)))}・{lines.Count} 文");
            return true;
        }
        catch (Exception e)
        {
            TemplateStatus.Text = Localization.Str.Template_LoadFailed(e.Message);   // 選び直せるように一覧は残す
            return false;
        }
    }

    /// <summary>
    /// Maps field id to current text, with null text read as empty; a duplicate field id would make
    /// ToDictionary throw.
    /// </summary>
    Dictionary<string, string> TemplateFieldValues() =>
        _tplFieldEntries.ToDictionary(x => x.Field.Id, x => x.Entry.Text ?? "", StringComparer.Ordinal);

    List<string> TemplateLines() =>
        _tplLineEditors.Select(x => Motion.SceneTemplate.FromDisplay(x.Editor.Text ?? "", _tplLabels)).ToList();

    // 各文の空欄を埋めた形を下に出す
    void UpdateTemplatePreview()
    {
        // Blank values and line text are trimmed before filling, so stray spaces in an entry do
        // not reach the preview.
        var values = TemplateFieldValues().ToDictionary(kv => kv.Key, kv => kv.Value.Trim(), StringComparer.Ordinal);
        var lines = TemplateLines();
        // TemplateLines yields one line per editor, so lines[i] always belongs to editor i.
        for (int i = 0; i < _tplLineEditors.Count; i++)
            _tplLineEditors[i].Preview.Text = "→ " + Motion.ScenePlayer.FillFields(lines[i].Trim(), values);
    }

    async void OnTemplateCreateClicked(object sender, EventArgs e)
    {
        _uiTask = CreateFromTemplateAsync();
        await _uiTask;
    }

    // ひな形が不備なら場面を作らず、問題を板の下に出す
    async Task<bool> CreateFromTemplateAsync()
    {
        // Works from a snapshot of the selection and returns false when none is chosen.
        var info = _tplInfo;
        if (info == null) return false;
        var problems = new List<string>();
        string? id;
        try
        {
            // CreateSceneAsync adds its complaints to problems; a null id means no scene was made.
            id = await Motion.SceneTemplate.CreateSceneAsync(
                info.Id, TemplateFieldValues(), TemplateLines(), false, DateTime.Now, problems, _tplLabels);
        }
        catch (Exception e)
        {
            // An exception is treated as one more problem, so both failure paths show the same
            // message block.
            problems.Add(Localization.Str.Template_CreateFailed(e.Message)); id = null;
        }
        if (id == null)
        {
            // Lists each problem on its own line under the header and keeps the form open for
            // correction.
            TemplateProblems.Text = Localization.Str.Template_ProblemsHeader + "\n" + string.Join("\n", problems.Select(p => "・" + p));
            TemplateProblems.IsVisible = true;
            Log("[TemplateUI] 場面を作らなかった：" + string.Join("／", problems));
            return false;
        }
        TemplateProblems.IsVisible = false;
        // The new id becomes both the flow's scene and the page's current scene before the
        // recording panel opens.
        StampStudioGenre(id, null);
        _tplFlowSceneId = id;
        _uiSceneId = id;
        // Captured before clearing, so the home route can pass on to the recording panel.
        var home = _tplBackHome;
        _tplBackHome = false;
        TemplatePanel.IsVisible = false;
        UpdateButtons();
        Log($"[TemplateUI] 場面「{id}」を作った（選んでから {_tplFlowWatch.Elapsed.TotalSeconds:0.0} 秒）→ 録音の区画へ");
        if (await OpenRecordPanelAsync(id))
        {
            // ホームから来た時だけ、録音の区画の戻るでホームへ戻す
            _recBackHome = home;
            return true;
        }
        // If the recording panel does not open, the scene controls hidden with the template panel
        // are shown again.
        SceneControls.IsVisible = true;
        ExportSection.IsVisible = true;
        return false;
    }
}
