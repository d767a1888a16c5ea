/*
 * Freezes the figure, waits for the outfit to settle, logs the worn look and the colour panel's
 * titles, then runs the 3D capture and page screenshot before thawing, so both captures see the
 * frozen state.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ─── レイヤ検査（デバッグ用の道具）──────────────────────────
    // いま各台に何を着せているかをログに出し、撮影して結果を返す。

    /// <summary>レイヤ検査：着せている衣服・柄・色をログに出し、撮影する。</summary>
    private async Task<string> LayerDemo(string name)
    {
        // 衣服を入れ替え続けるあいだ素体を固定する。
        FreezeForCheck("full_body", 0f, 4f);
        await Task.Delay(900);                              // 着せ替えの反映を待ってから
        var look = TailorLookForCheck;
        // Null-conditional access means a missing look or missing key leaves that slot empty in
        // the log rather than throwing.
        HLog($"[LayerCheck] ── {name}：衣服 {look?["garments"]?.ToJsonString()}・柄 {look?["garment_fabrics"]?.ToJsonString()}・色 {look?["garment_colors"]?.ToJsonString()}");
        foreach (var g in _scene.LiveGarmentsForCheck)
            HLog($"[LayerCheck]    網 {g}");
        // 下の欄の見出し。
        var head = _garmentColorBox == null ? Enumerable.Empty<string>()
            : _garmentColorBox.Children.OfType<VerticalStackLayout>()
                .SelectMany(b => b.Children.OfType<View>())
                .Select(v => v is Ui.PickRow r ? r.Title : "")
                .Where(t => t.Length > 0);
        // With no colour box or no PickRow titles, the joined list is empty.
        HLog($"[LayerCheck]    下の欄の見出し：{string.Join("／", head)}");
        // Only the first tuple value is kept and returned.
        var (at, _) = await H3D(name, null);
        await HShot(this, name + "_page");
        ThawForCheck();
        return at;
    }
}
