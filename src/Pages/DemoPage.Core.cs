/*
 * Builds the page: the view from DemoPage.xaml, the static Instance that other pages and checks
 * reach, and the one-time wiring of the pick rows, the tier locks, the help marks and the line
 * timing editor. ShowTab shows one tab's section, marks its tab button and fills that tab's pick
 * rows; TapTab is the tab buttons' handler and keeps a tier lock in force before showing the
 * tab. The view's own Loaded, copy-path and open-folder handlers live here too.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using NorroRia.Billing;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>タブの ClassId ごとの、使うのに要る段階</summary>
    private static readonly IReadOnlyDictionary<string, Feature> TabFeature = new Dictionary<string, Feature>
    {
        ["look"] = Feature.Dressup,
        ["set"] = Feature.SetAndEdit,
        ["move"] = Feature.SetAndEdit,
        ["voice"] = Feature.CreateScene,
        ["song"] = Feature.CreateScene,
        ["share"] = Feature.PresPackage,
        ["a_body"] = Feature.Dressup,
        ["a_makeup"] = Feature.Dressup,
        ["a_hair"] = Feature.Dressup,
        ["a_wear"] = Feature.Dressup,
    };

    public DemoPage()
    {
        InitializeComponent();
        InitPart2Views();
        Instance = this;
        _animator = new NorroRia.Rbfx.SceneAnimator(_scene, Log);
        InitPicks();
        InitTierLocks();
        InitHelp();
        BuildLineTiming();
        SizeChanged += (_, _) => ApplyLayout();
    }

    /// <summary>タブの置き場を一つだけ見せ、そのタブのボタンに印を付ける。</summary>
    private void ShowTab(string id)
    {
        _tab = id;
        var sections = new (string Tab, VisualElement Section)[]
        {
            ("look", SecLook), ("set", SecSet), ("camera", SecCamera),
            ("a_face", SecAFace), ("a_body", SecABody), ("a_makeup", SecAMakeup), ("a_hair", SecAHair), ("a_wear", SecAWear),
            ("learn", SecLearn), ("song", SecSong), ("share", SecShare), ("export", ExportSection),
        };
        foreach (var (tab, section) in sections)
            section.IsVisible = tab == id;
        foreach (var b in TabBar.Children.OfType<Button>().Concat(TopBar.Children.OfType<Button>()))
            b.BorderColor = b.ClassId == id ? Ui.Theme.Accent : Colors.Transparent;
        // そのタブの選ぶ列に枚を並べる（まだなら）
        ActivatePicksFor(id);
    }

    /// タブのボタン：段階が足りなければ🔒の案内だけ出して、タブは替えない。
    private void TapTab(object? sender, EventArgs e)
    {
        if (sender is not Button { ClassId: { } id })
            return;
        if (TabFeature.TryGetValue(id, out var f) && TierLocked(f))
            return;
        ShowTab(id);
    }

    private void PageLoaded(object? sender, EventArgs e) => ApplyLayout();

    /// 最後に書き出したファイルの場所をクリップボードへ写す。
    private async void CopyAssetPathToClipboard(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_lastExportPath))
            return;
        await Clipboard.Default.SetTextAsync(_lastExportPath);
        SetStatus(_lastExportPath, true);
    }

    /// 開いている作品のファイルがあるフォルダーを開く。
    private async void OpenScriptFileFolder(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_openSceneId))
            return;
        string dir = Path.GetDirectoryName(SceneFilePath(_openSceneId))!;
        await Launcher.Default.OpenAsync(new Uri(dir));
    }
}
