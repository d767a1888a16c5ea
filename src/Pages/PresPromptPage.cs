/*
 * Builds the text of a request for an AI assistant from the fields on this screen, and keeps that
 * text up to date as the user types. The user can copy it to the clipboard or hand it to the OS
 * share sheet. Field values and the chosen AI are saved to Preferences on every edit and read back
 * when the page is built, so the last entries reappear next time. Templates for each AI load only
 * after the page raises Loaded, and until then Rebuild does nothing, so the preview keeps its
 * placeholder. Every edit, chip tap or reset goes through Changed, which saves first and then
 * rebuilds.
 */
using NorroRia.Ui;
using NorroRia.Localization;
using NorroRia.Presentation;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace NorroRia.Pages;

/// <summary>
/// AI に台本を頼むためのプロンプト画面。
/// 日時・参加人数・使う AI・最後の条件を入れ、できた文を <b>コピーするか共有先へ渡す</b>。
/// <para>
/// <b>AI を自動で動かさない</b>。動くのはボタンをタップしたときだけで、
/// 送り先はタップした本人が選ぶ。
/// </para>
/// <para>
/// AI が返した台本は「台本を取り込む」で取り込みの画面へ渡す。
/// </para>
/// </summary>
public sealed class PresPromptPage : ContentPage
{
    /// <summary>
    /// Prefix on every console log line from this page, so its messages can be picked out of the
    /// shared output.
    /// </summary>
    private const string PP = "[PresPrompt] ";
    /// <summary>
    /// Namespaces the Preferences keys, so the topic is stored under "pres_prompt.topic", the AI
    /// under "pres_prompt.ai", and so on.
    /// </summary>
    private const string KeyPrefix = "pres_prompt.";
    private static void Log(string m) => Console.WriteLine(PP + m);

    /// <summary>
    /// Optional callback that opens the import screen; when it is null the import button closes
    /// nothing and does nothing.
    /// </summary>
    private readonly Func<Task>? _toImport;
    // AI ごとの雛形
    private readonly Dictionary<string, string> _templates;
    /// <summary>
    /// Completed exactly once, after the template load either succeeds or fails, so callers
    /// awaiting Ready never hang on a load error.
    /// </summary>
    private readonly TaskCompletionSource _ready;
    /// <summary>
    /// Key of the selected AI; SetAi and LoadValues only ever store a value found in
    /// PresPrompt.Ais, so it doubles as the template dictionary key.
    /// </summary>
    private string _ai;
    private readonly Button _claude, _chatgpt, _copy, _share, _import, _reset, _close;
    private readonly Label _hint, _status, _preview;
    private readonly Editor _topic, _audience;
    private readonly Editor _images, _videos;
    private readonly Entry _seconds, _slides;
    private readonly ScrollView _scroll;
    private readonly View _previewHead;
    /// <summary>
    /// While true, Changed ignores TextChanged events, so filling fields in code does not save
    /// half-filled values or rebuild the text repeatedly.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Every control must exist before LoadValues runs, because it writes their Text and calls
    /// PaintAi, which reads both chips and the hint label.
    /// </summary>
    internal PresPromptPage(Func<Task>? toImport = null)
    {
        _toImport = toImport;
        Title = "プロンプト";
        BackgroundColor = Theme.Surface;

        _ai = "claude";
        _templates = new Dictionary<string, string>();
        _ready = new TaskCompletionSource();

        _hint = Small();
        SemanticProperties.SetDescription(_hint, Str.PresPrompt_HintName);
        _hint.AutomationId = "pres_prompt_hint";

        _claude = Chip("Claude", "claude");
        _chatgpt = Chip("ChatGPT", "chatgpt");

        _topic = NewEditor(Str.PresPrompt_TopicPh, aid: "pres_prompt_topic", minHeight: 90);
        _audience = NewEditor(Str.PresPrompt_AudiencePh, aid: "pres_prompt_audience", minHeight: 64);
        _images = NewEditor(Str.PresPrompt_ImagesPh, aid: "pres_prompt_images");
        _videos = NewEditor(Str.PresPrompt_VideosPh, aid: "pres_prompt_videos");
        _seconds = NewEntry(Str.PresPrompt_SecondsPlaceholder, "pres_prompt_seconds", Keyboard.Numeric);
        _slides = NewEntry(Str.PresPrompt_SlidesPlaceholder, "pres_prompt_slides", Keyboard.Numeric);

        // Handlers are lambdas over the instance methods, so they act on whatever state the page
        // has at tap time.
        _copy = AppButtons.MakePresPromptCopy(async (_, _) => await CopyAsync());
        _share = AppButtons.MakePresPromptShare(async (_, _) => await ShareAsync());
        _import = AppButtons.MakePresPromptImport(async (_, _) => await ImportAsync());
        _reset = AppButtons.MakePresPromptReset((_, _) => ClearFields());
        _close = AppButtons.MakeClosePresPrompt(async (_, _) => await CloseAsync());

        _preview = new Label
        {
            Text = "…",
            FontSize = 14,
            FontFamily = "Menlo",   // 日本語は既定のフォントへ戻る
            TextColor = Theme.Ink,
            AutomationId = "pres_prompt_text"
        };
        SemanticProperties.SetDescription(_preview, "プロンプト（実際に送る文）");
        _status = Small();
        SemanticProperties.SetDescription(_status, "状態");
        _status.AutomationId = "pres_prompt_status";
        _status.IsVisible = false;

        // Runs before the layout is assembled but after all inputs exist; any Preferences failure
        // is only logged, leaving empty fields and the default AI.
        LoadValues();

        // The seconds and slides limits sit side by side in two equal-width columns.
        var limits = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        limits.Add(Field(Str.PresPrompt_Seconds, _seconds), 0, 0);
        limits.Add(Field(Str.PresPrompt_Slides, _slides), 1, 0);

        var input = new VerticalStackLayout
        {
            Padding = new Thickness(12, 12),
            Spacing = 10,
            BackgroundColor = Theme.Surface,
            Children =
            {
                Head(Str.PresPrompt_Ai),
                Small(Str.PresPrompt_HeadAiNote),
                _hint,
                new HorizontalStackLayout { Spacing = 8, Children = { _claude, _chatgpt } },

                Head(Str.PresPrompt_HeadPres),
                Field(Str.PresPrompt_Topic, _topic),
                Field(Str.PresPrompt_Audience, _audience),

                Head(Str.PresPrompt_HeadLimit),
                limits,
                Small(Str.PresPrompt_LimitNote),

                Head(Str.PresPrompt_HeadSource),
                Field(Str.PresPrompt_Images, _images),
                Field(Str.PresPrompt_Videos, _videos)
            }
        };

        var bottom = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { _import, _reset, _close }
        };

        // Copy and share share the first row half and half; the second row holds import, reset and
        // close, spanned over both columns below.
        var buttons = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8,
            RowSpacing = 8
        };
        buttons.Add(_copy, 0, 0);
        buttons.Add(_share, 1, 0);
        buttons.Add(bottom, 0, 1);
        Grid.SetColumnSpan(bottom, 2);

        var previewHead = Head(Str.PresPrompt_HeadText);
        // Kept so ScrollToPreviewForCheckAsync can scroll the preview heading to the top.
        _previewHead = previewHead;

        var preview = new VerticalStackLayout
        {
            Padding = new Thickness(12, 8, 12, 12),
            Spacing = 8,
            BackgroundColor = Theme.Surface,
            Children =
            {
                buttons,
                Small(Str.PresPrompt_ButtonHint),
                _status,

                previewHead,
                Small(Str.PresPrompt_HeadTextNote),
                _preview
            }
        };

        var scroll = new ScrollView
        {
            Content = new VerticalStackLayout { Children = { input, preview } }
        };
        _scroll = scroll;

        Content = scroll;

        // Rebuild returns at once here because no template has loaded yet; the real first build
        // happens at the end of LoadTemplatesAsync.
        PaintAi();
        Rebuild();
        // Templates load asynchronously after the page is in the visual tree, so construction
        // never waits on them.
        Loaded += async (_, _) => await LoadTemplatesAsync();
    }

    /// <summary>
    /// Last text that was built successfully; it stays empty until a template has loaded and is
    /// reset to empty when Build throws, which is what CopyAsync and ShareAsync test before acting.
    /// </summary>
    internal string PromptText { get; private set; } = "";
    internal string Ai => _ai;
    /// <summary>
    /// Scrolls without animation, so the view is already at its final position when the returned
    /// task completes.
    /// </summary>
    internal Task ScrollToPreviewForCheckAsync() =>
        _scroll.ScrollToAsync(_previewHead, ScrollToPosition.Start, animated: false);
    internal Task ScrollToTopForCheckAsync() =>
        _scroll.ScrollToAsync(0, 0, animated: false);

    private static Label Small(string text = "") => new()
    {
        Text = text,
        FontSize = 13,
        TextColor = Theme.Muted,
        LineBreakMode = LineBreakMode.WordWrap
    };

    private static Label Head(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontAttributes = FontAttributes.Bold,
        TextColor = Theme.Ink,
        Margin = new Thickness(0, 6, 0, 0),
        LineBreakMode = LineBreakMode.WordWrap
    };

    /// <summary>入力欄と、上に重ねた小さい見出し。</summary>
    private static View Field(string name, View input) => new VerticalStackLayout
    {
        Spacing = 4,
        Children =
        {
            new Label
            {
                Text = name,
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Muted,
                LineBreakMode = LineBreakMode.WordWrap
            },
            new Border
            {
                Content = input,
                Padding = new Thickness(8, 2),
                BackgroundColor = Theme.Surface,
                Stroke = Theme.Line,
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 8 }
            }
        }
    };

    /// <summary>
    /// AutoSize grows the editor with its text, starting from minHeight; every edit triggers
    /// Changed, so each keystroke saves and rebuilds.
    /// </summary>
    private Editor NewEditor(string placeholder, string aid, double minHeight = 64)
    {
        var e = new Editor
        {
            Placeholder = placeholder,
            PlaceholderColor = Theme.Disabled,
            TextColor = Theme.Ink,
            FontSize = 15,
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = minHeight,
            AutomationId = aid,
            BackgroundColor = Colors.Transparent
        };
        e.TextChanged += (_, _) => Changed();
        return e;
    }

    private Entry NewEntry(string placeholder, string aid, Keyboard kb)
    {
        var e = new Entry
        {
            Placeholder = placeholder,
            PlaceholderColor = Theme.Disabled,
            TextColor = Theme.Ink,
            FontSize = 15,
            Keyboard = kb,
            AutomationId = aid,
            BackgroundColor = Colors.Transparent,
            MinimumHeightRequest = 40
        };
        e.TextChanged += (_, _) => Changed();
        return e;
    }

    /// <summary>
    /// The ai key both names the AutomationId and is passed to SetAi on tap, so each chip can
    /// select only its own AI.
    /// </summary>
    private Button Chip(string text, string ai)
    {
        var b = new Button
        {
            Text = text,
            FontSize = 14,
            Padding = new Thickness(8, 6),
            MinimumHeightRequest = 40,
            AutomationId = "pres_prompt_ai_" + ai
        };
        b.LineBreakMode = LineBreakMode.WordWrap;
        b.Clicked += (_, _) => SetAi(ai);
        return b;
    }

    // ===== 入力 =====

    internal Presentation.PresPrompt.Input CurrentInput => new(
        _topic.Text ?? "", _audience.Text ?? "",
        _seconds.Text ?? "", _slides.Text ?? "",
        _images.Text ?? "", _videos.Text ?? "");

    /// <summary>前に入れた値を設定から戻す。</summary>
    private void LoadValues()
    {
        _loading = true;
        try
        {
            // Reads as nullable string; a missing key yields "claude", and any stored value not in
            // PresPrompt.Ais also falls back to "claude" on the next line.
            var ai = Preferences.Default.Get<string?>(KeyPrefix + "ai", "claude");
            _ai = Presentation.PresPrompt.Ais.Contains(ai) ? ai! : "claude";
            _topic.Text = Preferences.Default.Get<string?>(KeyPrefix + "topic", "") ?? "";
            _audience.Text =
                Preferences.Default.Get<string?>(KeyPrefix + "audience", "") ?? "";
            _seconds.Text =
                Preferences.Default.Get<string?>(KeyPrefix + "seconds", "") ?? "";
            _slides.Text = Preferences.Default.Get<string?>(KeyPrefix + "slides", "") ?? "";
            _images.Text = Preferences.Default.Get<string?>(KeyPrefix + "images", "") ?? "";
            _videos.Text = Preferences.Default.Get<string?>(KeyPrefix + "videos", "") ?? "";
        }
        catch (Exception e)
        {
            Log("設定を読めない：" + e.Message);
        }
        finally
        {
            _loading = false;
        }
        // Runs outside the try, so the chips and hint match _ai even when reading Preferences
        // failed partway through.
        PaintAi();
    }

    /// <summary>
    /// Writes all seven keys from one snapshot of CurrentInput, so each save stores every field
    /// together; a write failure is only logged.
    /// </summary>
    private void SaveValues()
    {
        try
        {
            var i = CurrentInput;
            Preferences.Default.Set(KeyPrefix + "ai", _ai);
            Preferences.Default.Set(KeyPrefix + "topic", i.Topic);
            Preferences.Default.Set(KeyPrefix + "audience", i.Audience);
            Preferences.Default.Set(KeyPrefix + "seconds", i.Seconds);
            Preferences.Default.Set(KeyPrefix + "slides", i.Slides);
            Preferences.Default.Set(KeyPrefix + "images", i.Images);
            Preferences.Default.Set(KeyPrefix + "videos", i.Videos);
        }
        catch (Exception e)
        {
            Log("設定に書けない：" + e.Message);
        }
    }

    /// <summary>
    /// Blanks the six inputs but keeps the chosen AI.
    /// </summary>
    internal void ClearFields()
    {
        // Suppresses the six TextChanged events, then the single Changed call below saves the
        // empty values and rebuilds once.
        _loading = true;
        _topic.Text = "";
        _audience.Text = "";
        _seconds.Text = "";
        _slides.Text = "";
        _images.Text = "";
        _videos.Text = "";
        _loading = false;
        Changed();
    }

    /// <summary>入力の確認値を入れる。</summary>
    internal void SetFieldsForCheck(Presentation.PresPrompt.Input i)
    {
        // _loading is not set here, so each assignment fires Changed: six saves and rebuilds, with
        // the last one reflecting all of the given input.
        _topic.Text = i.Topic;
        _audience.Text = i.Audience;
        _seconds.Text = i.Seconds;
        _slides.Text = i.Slides;
        _images.Text = i.Images;
        _videos.Text = i.Videos;
    }

    internal void SetAi(string ai)
    {
        // Unknown keys are ignored, so _ai never holds a value without a chip or template.
        if (!Presentation.PresPrompt.Ais.Contains(ai)) return;
        _ai = ai;
        PaintAi();
        Changed();
    }

    /// <summary>
    /// Colors both chips from the current _ai and picks the hint text; any key other than "claude"
    /// gets the ChatGPT hint.
    /// </summary>
    private void PaintAi()
    {
        _claude.BackgroundColor = Theme.ChipBg(_ai == "claude");
        _claude.TextColor = Theme.ChipText(_ai == "claude");
        _chatgpt.BackgroundColor = Theme.ChipBg(_ai == "chatgpt");
        _chatgpt.TextColor = Theme.ChipText(_ai == "chatgpt");
        _hint.Text = _ai == "claude" ? Str.PresPrompt_HintClaude : Str.PresPrompt_HintChatGpt;
    }

    private void Changed()
    {
        // During programmatic fills, nothing is saved or rebuilt.
        if (_loading) return;
        SaveValues();
        Rebuild();
    }

    // ===== 雛形 =====

    /// <summary>読んだ雛形（まだ読めていなければ空）。</summary>
    internal string TemplateFor(string ai) =>
        _templates.TryGetValue(ai, out var t) ? t : "";

    private async Task LoadTemplatesAsync()
    {
        try
        {
            // Templates load one after another, and the text is rebuilt only once after all of
            // them are in the dictionary.
            foreach (var ai in Presentation.PresPrompt.Ais)
                _templates[ai] = await Presentation.PresPrompt.LoadTemplateAsync(ai);
            Rebuild();
            Log("雛形を読んだ：" + string.Join("・",
                _templates.Select(kv => $"{kv.Key} {kv.Value.Length} 字")) + "・AI " + _ai);
        }
        catch (Exception e)
        {
            Log($"NG 雛形を読めない：{e}");
            // On failure the preview shows the error instead of the prompt; templates read before
            // the failure stay in the dictionary.
            _preview.Text = Str.PresPrompt_Failed(e.Message);
        }
        finally { _ready.TrySetResult(); }
    }

    /// <summary>
    /// Completes when the first template load finishes, whether it succeeded or failed, because the
    /// finally block always sets the result.
    /// </summary>
    internal Task Ready => _ready.Task;

    /// <summary>
    /// Called after each change and once templates are in; it is a no-op while the current AI's
    /// template is missing.
    /// </summary>
    private void Rebuild()
    {
        if (!_templates.TryGetValue(_ai, out var template)) return;
        try
        {
            PromptText = Presentation.PresPrompt.Build(template, CurrentInput);
            _preview.Text = PromptText;
            // Re-enables copy and share after a successful build, in case an earlier build had
            // disabled them.
            _copy.IsEnabled = _share.IsEnabled = true;
        }
        catch (Exception e)
        {
            // Clearing PromptText makes copy and share return early even if their buttons were
            // tapped before being disabled.
            PromptText = "";
            _preview.Text = Str.PresPrompt_Failed(e.Message);
            _copy.IsEnabled = _share.IsEnabled = false;
            Log("NG 組み立てられない：" + e.Message);
        }
    }

    /// <summary>
    /// Display name for status and log text; any key other than "claude" shows as ChatGPT.
    /// </summary>
    private string AiName => _ai == "claude" ? "Claude" : "ChatGPT";

    // ===== 渡す =====

    private async Task CopyAsync()
    {
        // Nothing to copy before the first successful build.
        if (PromptText.Length == 0) return;
        try
        {
            await Clipboard.Default.SetTextAsync(PromptText);
            ShowStatus(Str.PresPrompt_Copied(AiName));
            Log($"コピーした：{AiName}・{PromptText.Length} 字");
        }
        catch (Exception e)
        {
            ShowStatus(e.Message);
            Log("NG コピーできない：" + e.Message);
        }
    }

    /// <summary>OS の共有の画面へ渡す。送り先は使う人が選ぶ。自分では送れない。</summary>
    private async Task ShareAsync()
    {
        // Same guard as copy: there is no share sheet until a prompt exists.
        if (PromptText.Length == 0) return;
        try
        {
            var request = new ShareTextRequest
            {
                Text = PromptText,
                Title = Str.PresPrompt_ShareTitle
            };
            // Anchors the share sheet to the share button when its bounds are known; when they are
            // null the request carries no source bounds.
            if (WindowBounds(_share) is { } b)
                request.PresentationSourceBounds = b;
            Log($"共有の画面を開く：{AiName}・{PromptText.Length} 字");
            // Only opens the system share sheet; the user picks the destination, and this page
            // sends nothing by itself.
            await Share.Default.RequestAsync(request);
        }
        catch (Exception e)
        {
            ShowStatus(e.Message);
            Log("NG 共有できない：" + e.Message);
        }
    }

    private async Task ImportAsync()
    {
        // Without a callback, the import button leaves this page open.
        if (_toImport is null) return;
        Log("台本を取り込む → 台本と PDF から作る");
        // Closes this page first, so the import screen opens from whatever page was underneath.
        await CloseAsync();
        await _toImport();
    }

    private async Task CloseAsync()
    {
        try
        {
            var nav = Navigation;
            // Pops only when this page itself is on the modal stack, so a page shown some other
            // way is not closed by mistake, and neither is a modal above it.
            if (nav is not null && nav.ModalStack.Contains(this))
                await nav.PopModalAsync();
        }
        catch (Exception e)
        {
            Log("閉じられない：" + e.Message);
        }
    }

    /// <summary>
    /// An empty text hides the status label rather than leaving a blank line.
    /// </summary>
    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.IsVisible = text.Length > 0;
    }

    /// <summary>共有の画面を出すボタンの位置。</summary>
    private static Rect? WindowBounds(VisualElement v)
    {
        // Adds up X and Y from the button through each VisualElement parent until the first
        // non-visual ancestor, less the offset of any ScrollView passed; for example, a button at
        // (0, 0) in a grid at (12, 8) inside a stack at (0, 500) ends at (12, 508) when unscrolled.
        double x = 0, y = 0;
        for (Element? e = v; e is VisualElement ve; e = ve.Parent)
        {
            x += ve.X;
            y += ve.Y;
            if (ve is ScrollView sv)
            {
                x -= sv.ScrollX;
                y -= sv.ScrollY;
            }
        }
        // Zero width means the button has not been laid out yet, so no bounds are returned.
        return v.Width > 0 ? new Rect(x, y, v.Width, v.Height) : null;
    }

}
