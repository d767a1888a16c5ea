/*
 * Lends the tailoring work's chosen face to the first actor of a sample scene and later returns to
 * tailoring. _faceVisit holds the target scene, the face, the kept tailoring state and the open
 * tab. While it is set, ApplyFaceVisit rewrites the target scene's JSON as it loads, and opening
 * any scene other than the tailor scene drops the visit. LeaveFaceVisitAsync restores the kept
 * state and reopens tailoring. Helpers for the check save still and UI shots to a temp folder and
 * press the visit buttons.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Maui;

namespace NorroRia.Pages;

// 顔を見に行く：仕立ての作業を閉じずに、渡した顔を見本の作品の 1 人目に入れて見に行き、仕立てへ戻る。
public partial class DemoPage
{
    // 撮る：3D の静止画を一時フォルダへ写す
    internal async Task<string?> StillForCheckAsync(string name)
    {
        // The capture is copied under the given name and then deleted, and a failed delete is
        // ignored. A failed capture gives null.
        var png = await CaptureStillAsync();
        if (png is null) return null;
        var dir = Path.Combine(Path.GetTempPath(), "atoi_face_visit");
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, name + ".png");
        await File.WriteAllBytesAsync(dest, await File.ReadAllBytesAsync(png!));
        try { File.Delete(png!); } catch { }
        return dest;
    }

    // UI の絵を撮る：画面をそのまま取る
    internal async Task<string?> UiShotForCheckAsync(string name)
    {
        // Any failure, or a missing Content, gives null instead of throwing.
        try
        {
            var view = (Microsoft.Maui.Controls.VisualElement?)Content;
            Microsoft.Maui.Media.IScreenshotResult? shot = null;
            if (view is not null) shot = await view.CaptureAsync();
            if (shot is null) return null;
            var dir = Path.Combine(Path.GetTempPath(), "atoi_face_visit");
            Directory.CreateDirectory(dir);
            var dest = Path.Combine(dir, "ui_" + name + ".png");
            await using var s = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100);
            await using var f = File.Create(dest);
            await s.CopyToAsync(f);
            return dest;
        }
        catch { return null; }
    }

    internal bool PressFaceVisitForCheck(string scene)
    {
        // Hidden buttons are skipped, so this returns false whenever UpdateFaceVisitRow has hidden
        // the row.
        var b = _faceVisitButtons.FirstOrDefault(b => b.ClassId == scene && b.IsVisible);
        if (b is null) return false;
        b.SendClicked();
        return true;
    }

    void UpdateFaceVisitRow()
    {
        // The row shows only while tailoring and only when the tier lacks FaceAnyActor.
        var show = _tailor is not null && !Billing.FeatureTiers.Allows(Billing.Feature.FaceAnyActor);
        if (_faceVisitNote is not null) _faceVisitNote.IsVisible = show;
        foreach (var b in _faceVisitButtons) b.IsVisible = show;
    }

    /// <summary>
    /// Keeps at most the first eight characters for logs; shorter ids stay whole.
    /// </summary>
    static string Short(string? id) => id != null ? id.Substring(0, Math.Min(8, id.Length)) : "（なし）";

    // 見に行った作品では 1 人目の顔を渡した顔に差し替える（手元だけ）。
    // 仕立て以外の別の作品を開いたら、渡した顔は消す。
    string ApplyFaceVisit(string sceneId, string sceneJson)
    {
        var fv = _faceVisit;
        if (fv is null) return sceneJson;
        if (sceneId != fv.Scene)
        {
            // Opening the tailor scene itself keeps the visit, and any other scene clears it.
            if (sceneId != TailorSceneId) { _faceVisit = null; Log($"[FaceVisit] 別の作品「{sceneId}」を開いた：渡した顔は消した（仕立ての変更は捨てた）"); }
            return sceneJson;
        }
        // An empty face id leaves the scene unchanged.
        if (fv.FaceId.Length == 0) return sceneJson;
        try
        {
            // Comments and trailing commas are accepted when reading, but the rewritten JSON comes
            // back without comments.
            var node = JsonNode.Parse(sceneJson, nodeOptions: default, new JsonDocumentOptions
                { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
            // A scene with no actors, or whose first actor is not an object, is returned as it is.
            if (node["actors"] is not JsonArray acts || acts.Count == 0 || acts[0] is not JsonObject a0) return sceneJson;
            var ap = a0["appearance"] as JsonObject;
            if (ap is null) { a0["appearance"] = ap = new JsonObject(); }  // 「appearance」がない作品には足す
            var old = ap?["face"]?.ToJsonString() ?? "（なし）";
            ap!["face"] = fv.FaceId;
            Log($"[FaceVisit] 「{sceneId}」の 1 人目の顔 {old} → {Short(fv.FaceId)}（手元だけ）");
            return node.ToJsonString();
        }
        catch (Exception e) { Log($"[FaceVisit] NG 顔を渡せない：{e.Message}"); return sceneJson; }
    }

    // 戻る
    async Task LeaveFaceVisitAsync()
    {
        var fv = _faceVisit; if (fv is null) return;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (_running) OnStopClicked(null, EventArgs.Empty);
        PauseAudio();
        // The visit is cleared before the tailor scene reopens, so ApplyFaceVisit passes that
        // scene through untouched. _tailor comes back from the kept copy with its unsaved changes.
        _faceVisit = null;
        _tailor = fv.Keep;
        await ApplyTailorUiAsync(true);
        UpdateFaceVisitRow();
        _uiGarmentMode = "light"; _uiSceneId = TailorSceneId;
        UpdateButtons();
        var ok = await ReopenTailorAsync("見本の作品から戻った");
        // The tab is restored only after the reopen, and buttons are updated both before and after
        // it.
        ShowTab(fv.Tab ?? TailorTabs[0]);   // 見に行く前に開いていたタブへ戻す（無ければ最初のタブ）
        UpdateButtons();
        UpdateTailorPicks();
        Log($"[FaceVisit] 戻る：{fv.Scene} → 仕立て（タブ {fv.Tab}・{(ok ? "開いた" : "NG 開けない")}・{sw.Elapsed.TotalSeconds:0.0} 秒・保存していない {(fv.Keep.Dirty ? "あり" : "なし")}・3D の初期化 {RbfxInitCount} 回目）");
    }

    // 見に行っている間に別の所へ移る時：渡した顔を消す
    void DropFaceVisit(string why)
    {
        // Does nothing when no visit is active.
        if (_faceVisit is null) return;
        Log($"[FaceVisit] {why}：渡した顔は消した（仕立ての変更は捨てた）");
        _faceVisit = null;
    }
}
