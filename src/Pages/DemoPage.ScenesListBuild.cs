/*
 * Rebuilds the scene list from SceneArchive.ListAsync, which returns bundled and own scenes up to
 * _scenesLimit along with the total own count. Each readable entry becomes a button row showing
 * its selected and open state. The selected scene's details section is moved under its row, and a
 * load-more button goes after the last own row. The selected scene, presentation and ZIP sections
 * are then rebuilt and the timings logged. Any failure is logged and shown as a problem message
 * instead.
 */
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.ApplicationModel;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    private async System.Threading.Tasks.Task BuildScenesListAsync()
    {
        try
        {
            var sw = Stopwatch.StartNew();
            var (batch, ownCount) = await SceneArchive.ListAsync(
                BundledSceneIds, _scenesLimit, _scenesSel);
            // Entries with ReadOk false are dropped here, so the selection check, the rows and the
            // logged counts only see readable scenes.
            _scenesEntries = batch.Where(e => e.ReadOk).ToList();
            var loadMs = sw.Elapsed.TotalMilliseconds;

            // 選んでいた場面が一覧から消えていたら、選びを外す
            if (_scenesSel != null && _scenesEntries.All(e => e.Id != _scenesSel))
            {
                _scenesSel = null;
            }

            ScenesList.Children.Clear();
            foreach (var s in _scenesEntries)
            {
                var selected = s.Id == _scenesSel;
                var opened = s.Id == _openSceneId;
                var row = new Button
                {
                    Text = ((selected ? "▶ " : "") + s.Id
                        + (s.Bundled ? Str.Scenes_RowBundled : "")
                        + (opened ? Str.Scenes_RowOpen : "")) + "\n"
                        + $"{LengthText(s)}・{UpdatedText(s)}"
                        + (s.Note != null ? "・" + s.Note : ""),
                    FontSize = 11,
                    Padding = new Thickness(6, 3),
                    LineBreakMode = LineBreakMode.WordWrap,
                    AutomationId = "scenes_row_" + s.Id,
                    BackgroundColor = Theme.ChipBg(selected),
                    TextColor = Theme.ChipText(selected),
                };
                // This copies the id into a local so each click handler captures its own row's id.
                var id = s.Id;
                row.Clicked += (_, _) =>
                {
                    // A click sets the selection and stops playback before both rebuilds, so the
                    // new details section starts from a stopped state.
                    _scenesSel = id;
                    _scenePlaying = false;
                    _ = BuildScenesListAsync();
                    BuildSelectedScene();
                };
                ScenesList.Children.Add(row);
                // 選んだ場面の詳しさの節は、その場面の行のすぐ下へ移す
                if (selected)
                {
                    // The details section is detached from its current parent first, because a
                    // view can sit in only one layout.
                    if (ScenesSelected.Parent is Microsoft.Maui.Controls.Layout pl)
                        pl.Children.Remove(ScenesSelected);
                    ScenesList.Children.Add(ScenesSelected);
                }

                // 自分の場面の最後の行（次に同梱が続くところ）の後に、まだ残りがあれば続きを出すボタンを置く
                if (!s.Bundled
                    && !_scenesEntries.Skip(_scenesEntries.IndexOf(s) + 1).Any(x => !x.Bundled)
                    && ownCount > _scenesLimit)
                {
                    // The button appears only after the last own row. For example, ownCount 35
                    // with limit 20 offers Min(20, 15) = 15 more.
                    ScenesList.Children.Add(MakeScenesButton(
                        Str.Scenes_ShowMore(Math.Min(20, ownCount - _scenesLimit), ownCount, _scenesLimit),
                        "scenes_more", () => ScenesLoadMoreAsync(), false));
                }
            }
            // buildMs is the row-building time after loading. The last figure in the log is
            // whatever time remains after both.
            var buildMs = sw.Elapsed.TotalMilliseconds - loadMs;
            BuildSelectedScene();
            BuildPresSection();
            BuildZipList();
            Log(string.Create(Inv,
                $"[Scenes] 一覧を組んだ：場面 {_scenesEntries.Count}（同梱 {_scenesEntries.Count(x => x.Bundled)}・自分の場面 {ownCount} 件のうち {_scenesEntries.Count(x => !x.Bundled)}）・読む {loadMs:0}ms・行 {buildMs:0}ms・選んだ場面と ZIP {(sw.Elapsed.TotalMilliseconds - loadMs - buildMs):0}ms"));
        }
        catch (Exception ex)
        {
            Log($"[Scenes] 一覧を組めなかった: {ex}");
            // The raw exception goes to the log, while the user sees only its message.
            ShowScenesProblem(Str.Scenes_ListFailed(ex.Message), "scene");
        }
    }
}
