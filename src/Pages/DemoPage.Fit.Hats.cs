/*
 * Puts each hat in HatIds on the current actor in turn. Flip counts from HatFlipLast are summed,
 * and a hat counts as outside when HairHideNote does not report zero outside faces. A hatless shot
 * comes first, then several head angles for each hat. The first hat is given through its item
 * card, which opens the shape panel the later hats are picked from.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 帽子：形ごとに着けて、裏返った三角形と本体の面の外に出た髪を数え、向きを変えて撮る
    async Task<(int All, int FlipVisible, int FlipAfter, int Outside)> FitHatsAsync(string tag)
    {
        var all = 0; var flip_visible = 0; var flip_after = 0; var outside = 0;
        ShowTab("a_wear");
        await Task.Delay(800);
        FreezeForCheck("head", 180, 4f);
        await H3D(tag + "_hat_none_az180", null, 600, 24);
        foreach (var hat in HatIds)
        {
            if (hat == HatIds[0])
            {
                // 最初の帽子はカードを押して渡す
                ItemCards.Activate();
                var card = ItemCards.ButtonOf(hat);
                // A missing card returns the counts so far, which are still zero on the first hat.
                if (card is null) { HNg("小物のカードに " + hat + " が無い"); return (all, flip_visible, flip_after, outside); }
                await PickWait(() => Click(card), tag + " 小物 " + hat, 120);
            }
            else await PanelPick("item_hat_shape", hat);   // 他は渡した後の形の欄で選ぶ
            var n = _scene!.HairHideNote;
            var (_, vis, aft) = _scene.HatFlipLast;
            all += 1; flip_visible += vis; flip_after += aft;
            // This is a substring test on the note text, so any change to that wording makes every
            // hat count as outside.
            if (!n.Contains("本体の面の外 0", StringComparison.Ordinal)) outside += 1;
            HLog($"[FitCheck] {tag} {hat}：{n}");
            foreach (var az in new float[] { 150, 180, 210, 0, 90 })
            {
                FreezeForCheck("head", az, 4f);
                await H3D($"{tag}_hat_{hat}_az{az:0}", null, 600, 24);
            }
            // 髪の見分けの図を撮る（HairDebug の 11・12、最後に 0 へ戻す）
            if (Environment.GetEnvironmentVariable("ATOI_FITCHECK_HAIRDEBUG") == "1" && RbfxSceneUtilities.IsHandleValid(_scene.WigMaterial))
            {
                FreezeForCheck("head", 180, 4f);
                foreach (var mode in new float[] { 11, 12 })
                {
                    RbfxBridge.MaterialSetShaderParameterVector4(_scene.WigMaterial, "HairDebug",
                        new RbfxVector4(mode, 0, 0, 0));
                    await H3D($"{tag}_hat_{hat}_az180_dbg{mode:0}", null, 600, 24);
                }
                RbfxBridge.MaterialSetShaderParameterVector4(_scene.WigMaterial, "HairDebug", new RbfxVector4(0, 0, 0, 0));
                await H3D($"{tag}_hat_{hat}_az180_dbg0", null, 600, 24);
            }
        }
        var rm = FindButton(this, "item_panel_remove");  // 渡した帽子を外す
        if (rm is not null) await PickWait(() => Click(rm), tag + " 帽子を外す", 120);
        return (all, flip_visible, flip_after, outside);
    }

}
