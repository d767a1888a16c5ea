/*
 * Drives a face-capture page through four display phases, rearranges its grid for wide or tall
 * windows, and includes a self-check that steps the page through named states. SetPhase is the one
 * place that decides which of tips, live preview, spinner and result are visible and how the two
 * top buttons look. SetNotice, ShowProblem and ShowDone add message text on top of it, and each
 * moves to the main thread when called from elsewhere. ApplyLayout runs on every size change. The
 * check calls ShowStateForCheckAsync for each name in CheckStateNames, compares what is visible
 * with CheckStateExpectations, logs mismatches and clipped text, and saves one PNG per state.
 */
using NorroRia.Ui;
using NorroRia.Localization;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using NorroRia.Storage;
using System.IO;
namespace NorroRia.Pages;
public partial class FaceLandmarkerPage : ContentPage
{
    /// <summary>
    /// Readonly labels built at construction through DevLine, so all four share the same small,
    /// muted, word-wrapped look.
    /// </summary>
    readonly Label StatusLabel = DevLine("待機中");
    readonly Label ImageInfoLabel = DevLine("カメラ未開始");
    readonly Label PoseStatusLabel = DevLine("取得状況: -");
    readonly Label ResultLabel = DevLine("結果: -");
    static Label DevLine(string text) => new()
    {
        Text = text,
        FontSize = 12,
        TextColor = NorroRia.Ui.Theme.Muted,
        LineBreakMode = LineBreakMode.WordWrap,
    };
    /// <summary>
    /// Idle shows the tips, Camera the live preview, Busy the spinner with both buttons disabled,
    /// and Done the result image.
    /// </summary>
    enum Phase { Idle, Camera, Busy, Done }
    /// <summary>
    /// Written only inside SetPhase's Apply, so after a call from a background thread it changes
    /// only when the posted action runs.
    /// </summary>
    Phase _phase;
    public FaceLandmarkerPage()
    {
        // Must come first, because InitUi reads the named XAML elements, and those fields are set
        // only by InitializeComponent.
        InitializeComponent();
        InitUi();
    }
    static void CheckLog(string m) => Console.WriteLine(m);
    // 動作確認用：頁を開いて1形ずつ撮る、字の欠けと食い違いを数える
    internal static async Task RunFacePageCheckAsync()
    {
        // Every run reuses one temp folder and deletes its old PNGs first, so the folder holds
        // only the current run's screenshots.
        var dir = Path.Combine(Path.GetTempPath(), "atoi_face_page");
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(dir, "*.png")) File.Delete(f);
        CheckLog($"[FacePage] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・置き場 {dir} =====");
        await Task.Delay(2500);   // 頁の取り込みと映像の立ち上がり
        // Walks shell items, then sections, then contents, so every entry with this route is made
        // visible before navigating.
        foreach (var t in Shell.Current.Items.SelectMany(i => i.Items).SelectMany(s => s.Items)
            .Where(c => c.Route == "faceLandmarker"))
            t.IsVisible = true;   // 見せない頁は開けないので出してから
        await Shell.Current.GoToAsync("//faceLandmarker");
        await Task.Delay(2000);   // 開いた頁の立ち上がり
        int ng = 0, clippedTotal = 0;
        // If navigation lands on any other page, the run counts one NG and skips all state checks.
        if (Shell.Current.CurrentPage is not FaceLandmarkerPage page)
        {
            CheckLog("[FacePage] NG 頁が開かない");
            ng++;
        }
        else
        {
            var win = Application.Current?.Windows.FirstOrDefault();
            // Falls back to (0, 0) when there is no window; the same tuple is passed back when
            // orientation is requested again at the end.
            var size = (win?.Width ?? 0, win?.Height ?? 0);
            var saved = AppChrome.ActorChildReturn;
            var release = DevUi.ReleaseLook;
            try
            {
                // The wide pass uses the window as it is; only the narrow pass requests an
                // orientation change and waits before measuring, and the layout actually in use is
                // logged from page._wide.
                foreach (var look in new[] { "wide", "narrow" })
                {
                    // 狭い配置＝向きの指定を変えて測り直す
                    if (look == "narrow")
                    {
                        ChromeCheck.RequestOrientation(DeviceInfo.Current.Idiom != DeviceIdiom.Desktop, win);
                        await Task.Delay(2500);
                    }
                    foreach (var file in CheckStateNames)
                    {
                        var tag = file + "_" + look;
                        await page.ShowStateForCheckAsync(file);
                        await Task.Delay(900);   // 描き込んで形に乗るまで
                        var gone = ChromeCheck.LogClipped(page, tag, "[FacePage]");
                        clippedTotal += gone;
                        // Collects the text of every Button and Label whose whole parent chain is
                        // visible, and swaps newlines for ⏎ so each text stays on one log line.
                        var texts = page.GetVisualTreeDescendants().OfType<View>()
                            .Where(v => ChromeCheck.ChainVisible(v))
                            .Select(v => v switch { Button b => b.Text, Label lb => lb.Text, _ => null })
                            .Where(t => !string.IsNullOrEmpty(t)).Select(t => t!.Replace('\n', '⏎')).ToList();
                        CheckLog($"[FacePage] {tag}：題「{page.Title}」・配置 {(page._wide == true ? "広い" : "縦")}・頁 {page.Width:0}×{page.Height:0}・字の欠け {gone}・見える字「{string.Join("｜", texts)}」");
                        // Mismatches add to ng separately from clipped text, and both totals go
                        // into the summary line.
                        ng += page.CheckStateExpectations(file, texts);
                        await SaveShotAsync(page, dir, tag);
                    }
                }
            }
            finally
            {
                // 戻す＝持ち帰り・見た目・窓の向きと寸法
                AppChrome.ActorChildReturn = saved;
                DevUi.ReleaseLook = release;
                ChromeCheck.RequestOrientation(true, win, size);
                await page.ShowStateForCheckAsync("idle");
            }
        }
        CheckLog($"[FacePage] まとめ：NG {ng}・字の欠け {clippedTotal}");
        CheckLog("[FacePage] ===== 終わり =====");
    }

    // 試す形名（取る順もここ）
    static readonly string[] CheckStateNames =
        { "idle", "camera", "busy", "done_list", "done_tailor", "problem", "release_look" };
    async static Task SaveShotAsync(ContentPage page, string dir, string name)
    {
        try
        {
            // Captures the page content, not the window; null content leaves no file. Any failure
            // is logged and swallowed, so one missing shot does not stop the run.
            var shot = page.Content is { } view ? await view.CaptureAsync() : null;
            if (shot is not null)
                await using (var s = await shot.OpenReadAsync(ScreenshotFormat.Png, 100))
                await using (var file = File.Create(Path.Combine(dir, name + ".png")))
                    await s.CopyToAsync(file);
        }
        catch (Exception e) { CheckLog("[FacePage] " + name + "：画を撮れない " + e.Message); }
    }
    // 形ごとに見た目を出す
    async Task ShowStateForCheckAsync(string state)
    {
        // Both globals are set again on every call, so one state's setting never carries over into
        // the next state.
        AppChrome.ActorChildReturn = state == "done_tailor" ? "demo" : null;        // 仕立てから来た時だけ戻る所を出す
        DevUi.ReleaseLook = state == "release_look";                                   // リリースの見た目で見る
        switch (state)
        {
            case "idle":
            // Idle and release_look share the same idle display; they differ only in the
            // ReleaseLook flag set above.
            case "release_look":    ShowProblem(Str.Face_Ready); break;
            case "camera":
                SetPhase(Phase.Camera);
                SetNotice(Str.Face_LookStraight);
                break;
            case "busy":
                SetPhase(Phase.Busy);
                SetNotice(Str.Face_Making);
                break;
            case "problem":
                ShowProblem(Str.Face_PhotoNotFront);
                break;
            case "done_list":
            case "done_tailor":
                // Uses the newest stored face by CapturedAt. If there is none or its file is gone,
                // ResultImage keeps whatever source it had.
                var last = FaceDataStore.List().OrderByDescending(f => f.CapturedAt).FirstOrDefault()?.BaseTexturePath;
                if (last is { } pathOfLast && File.Exists(pathOfLast))
                {
                    var bytes = await File.ReadAllBytesAsync(pathOfLast);
                    // The bytes are read once, and the factory wraps them in a new MemoryStream
                    // each time the image asks for the stream.
                    ResultImage.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                }
                // Only done_list passes a warning note; done_tailor passes an empty string, so
                // ShowDone adds no second line.
                ShowDone(Str.Face_NameCamera("2026-11-27 10:30"),
                         state == "done_list" ? Str.Face_WarnNote(Str.Face_WarnEyes) : "");
                break;
        }
        await Task.Yield();   // 描き込みを待ってから撮る
    }
    // 食い違いの数を返す
    int CheckStateExpectations(string state, List<string> texts)
    {
        int ng = 0;
        // Each failed expectation adds one to the count and logs the state with a short
        // description.
        void Want(bool ok, string what) { if (!ok) { ng++; CheckLog("[FacePage] NG " + state + "：" + what); } }
        // Exact match, so a button text that wrapped or gained extra characters counts as missing.
        bool Has(string t) => texts.Contains(t);
        Want(Title == Str.Shell_FaceCapture, $"題が「{Title}」");
        Want(!texts.Any(t => t.Contains("CAMERA_IMAGE") || t.Contains("Face Landmarker")), "内部の名前の字が見える");
        bool inCamera = state == "camera", isDone = state.StartsWith("done", StringComparison.Ordinal);
        Want(Has(inCamera ? Str.Face_Stop : Str.Face_Camera), "カメラのボタンの字");
        // Passes when the photo button text is present in every state except camera, where
        // SetPhase hides that button.
        Want(Has(Str.Face_Photo) != inCamera, "写真のボタン（撮影中だけ隠れる）");
        Want(TipsBox.IsVisible == (state is "idle" or "problem" or "release_look"), "撮り方のコツ（待ちの時だけ）");
        Want(ResultBox.IsVisible == isDone, "できた絵（できた時だけ）");
        Want(BusyIndicator.IsVisible == (state == "busy"), "回る印（作っている時だけ）");
        Want(UseButton.IsVisible == (state == "done_tailor"), "「戻ってこの顔を使う」（仕立てから来た時だけ）");
        Want(NextLabel.IsVisible == isDone, "次の案内（できた時だけ）");
        // Every developer-host child must be visible when DevUi.Visible is set, and none
        // otherwise; with no children, both sides are zero.
        var nevermind = DevHost.Children.OfType<VisualElement>().Count(v => v.IsVisible);
        Want(nevermind == (NorroRia.Ui.DevUi.Visible ? DevHost.Children.Count : 0),
             $"開発用の欄 {nevermind}/{DevHost.Children.Count}（組み込み {false}・見せる {NorroRia.Ui.DevUi.Visible}）");
        if (state == "release_look")   // リリースの見た目で開発の字を出さない
            Want(!texts.Any(t => t.Contains("5方向") || t.Contains("共有")), "リリースの見た目で開発の字が見える");
        return ng;
    }
    void InitUi()
    {
        SizeChanged += (_, _) =>
        {
            // Resizing never changes the phase; only stage height and grid placement are
            // recomputed.
            ApplyLayout();   // 寸法が変わったら配置をし直す
        };
        SetPhase(Phase.Idle);
        // Before the first layout pass the page size is not yet positive, so this call returns
        // early and the first SizeChanged does the work.
        ApplyLayout();
    }
    // 広い横向きは写る所と操作を横に並べ、縦は上下に置く
    bool? _wide;
    const double WidePanel = 380;
    void ApplyLayout()
    {
        if (Width <= 0 || Height <= 0) return;
        // Wide needs at least 700 width and landscape; a 700×700 window stays tall.
        var wide = Width >= 700 && Width > Height;
        // Recomputed on every call. Wide 1200×800 gives max(320, 800 − 28) = 772. Tall 390×844
        // gives min(358 × 4 / 3 ≈ 477, 844 × 0.55 ≈ 464) ≈ 464, inside the 260–640 clamp.
        StageFrame.HeightRequest = wide ? Math.Max(320, Height - 24 - 4) : Math.Clamp(Math.Min((Width - 32) * 4 / 3, Height * 0.55), 260, 640);
        // Past this point, rows and columns are rebuilt only when the mode actually flips.
        if (_wide == wide) return;
        _wide = wide;
        RootGrid.RowDefinitions.Clear();
        RootGrid.ColumnDefinitions.Clear();
        if (!wide)
        {
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // 説明
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // 写る所
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // 下の板
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Set(IntroLabel, 0, 0); Set(StageFrame, 1, 0); Set(ControlBox, 2, 0);
        }
        else
        {
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(WidePanel)));   // 操作
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));             // 写る所
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            // The stage spans both rows of the right column, while the intro and controls stack in
            // the fixed 380-wide left column.
            Set(IntroLabel, 0, 0); Set(ControlBox, 1, 0); Set(StageFrame, 0, 1, 2);
        }
        CheckLog($"[FacePage] 配置：{(wide ? "広い（左に操作・右に写る所）" : "縦（写る所が上・操作が下）")}・頁 {Width:0}×{Height:0}");
    }
    internal static void Set(View v, int row, int col, int rowSpan = 1)
    {
        Grid.SetRow(v, row);
        Grid.SetColumn(v, col);
        Grid.SetRowSpan(v, rowSpan);
        // Both spans are reset on every call, so the stage's two-row span from wide mode does not
        // carry over into tall mode.
        Grid.SetColumnSpan(v, 1);
    }
    void SetPhase(Phase phase)
    {
        void Apply()
        {
            _phase = phase;
            bool cam = phase == Phase.Camera, busy = phase == Phase.Busy, done = phase == Phase.Done;
            TipsBox.IsVisible = phase == Phase.Idle;   // 待ちの時だけ撮り方を出す
            LiveCameraHost.IsVisible = cam;
            ResultBox.IsVisible = done;
            BusyIndicator.IsVisible = BusyIndicator.IsRunning = busy;
            CameraButton.Text = cam ? Str.Face_Stop : Str.Face_Camera;
            CameraButton.IsEnabled = !busy;
            PickPhotoButton.IsVisible = !cam;   // 撮影中は写真の選択を見せない
            PickPhotoButton.IsEnabled = !busy;
            // 待機中だけボタンを強調（AccentButton）
            var primary = (Style)Application.Current!.Resources["AccentButton"];
            CameraButton.Style = phase == Phase.Idle ? primary : null;
            PickPhotoButton.Style = phase == Phase.Idle ? primary : null;
            // In camera mode the photo button is hidden, so the camera button widens to fill both
            // columns.
            Grid.SetColumnSpan(CameraButton, cam ? 2 : 1);
            // Non-Done phases always hide the use button and the next-step text; only ShowDone
            // turns them on, after calling SetPhase.
            if (!done) { UseButton.IsVisible = false; NextLabel.IsVisible = false; }
        }
        if (MainThread.IsMainThread) Apply(); else MainThread.BeginInvokeOnMainThread(Apply);
    }
    void SetNotice(string text)
    {
        if (MainThread.IsMainThread) NoticeLabel.Text = text;
        else MainThread.BeginInvokeOnMainThread(() => NoticeLabel.Text = text);
    }
    void ShowDone(string faceName, string warnings)
    {
        void Apply()
        {
            SetPhase(Phase.Done);   // 回る印を止める
            // The warning goes on a second line only when it is non-empty.
            NoticeLabel.Text = Str.Face_Done(faceName) + (warnings.Length > 0 ? "\n" + warnings : "");
            // 仕立てから来た時（ActorChildReturn）は「使う」を出す
            var inTailor = AppChrome.ActorChildReturn is not null;
            UseButton.IsVisible = inTailor;
            NextLabel.Text = inTailor ? Str.Face_DoneTailor : Str.Face_DoneList;
            NextLabel.IsVisible = true;
        }
        if (MainThread.IsMainThread) Apply();
        else MainThread.BeginInvokeOnMainThread(Apply);
    }
    // 撮り方のやり直し＝待機へ戻して案内を出す
    void ShowProblem(string notice)
    {
        SetPhase(Phase.Idle);
        SetNotice(notice);
    }
    async void OnUseClicked(object? sender, EventArgs e)
    {
        // Goes back to the stored return target, or to the actor route when there is none.
        await AppChrome.GoAsync(AppChrome.ActorChildReturn ?? "actor");   // 開いた所へ戻す
    }
    void OnCameraClicked(object? sender, EventArgs e)
    {
        // Toggles on the current phase; a phase change still waiting on the main thread is not yet
        // seen here.
        if (_phase == Phase.Camera) OnStopLiveStreamClicked(sender, e);
        else OnStartLiveStreamClicked(sender, e);
    }
    internal static Task SaveRgbaAsPngAsync(byte[] rgba, int width, int height, string path)
    {
        throw new PlatformNotSupportedException();
    }
    void OnStartLiveStreamClicked(object? sender, EventArgs e)
    {
    }
    void OnStopLiveStreamClicked(object? sender, EventArgs e)
    {
    }
    void OnShareClicked(object? sender, EventArgs e)
    {
    }
    void OnPickPhotoClicked(object? sender, EventArgs e)
    {
    }
    void OnFiveDirectionToggled(object? sender, ToggledEventArgs e)
    {
    }
}
