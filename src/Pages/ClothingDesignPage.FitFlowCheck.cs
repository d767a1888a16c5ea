/*
 * Runs a save-as-new then save-over cycle on the sleeve length row, judging each stage by the
 * page's preset state and logging Ok or Ng. The caller's list receives the created preset paired
 * with the recipe id that was active beforehand.
 */
using System.Diagnostics;
using NorroRia.Ui;
using NorroRia.Pattern;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    private async Task DesignFitFlowForCheck(List<(string, string)> presets)
    {
        var sleeve = RowOf("sleeve.length");
        // With no sleeve row the method stops here, before anything is added to the caller's list.
        if (sleeve == null) { Ng("袖丈（sleeve.length）の行が無い"); return; }
        var origId = RecipeIdForCheck;
        // The empty name selects standard values, so the two steps start from a known baseline.
        PickPreset("");
        Step(sleeve, 1); Step(sleeve, 1);                  // 標準から 2 段広げる
        var set = sleeve.ValueText;
        NameForCheck = "確かめ_衣装";
        // The preset is recorded before saving, so it is listed even if the save fails.
        presets.Add((origId, NameForCheck));
        var sw = Stopwatch.StartNew();
        Press(_saveButton);                                // 保存（標準から）
        // Success needs the page's preset name to equal the new name and the dirty flag to clear.
        var wrote = await WaitAsync(() => _presetName == NameForCheck && !_dirty, 15);
        var up = PresetsForCheck.FirstOrDefault(x => x.Name == NameForCheck);
        // The displayed text is parsed in the current culture and compared within 1e-6, so "1,5"
        // in a comma-decimal locale still matches the stored double.
        if (wrote && up != null
            && up.Overrides.TryGetValue("sleeve.length", out var sV)
            && Math.Abs(sV.GetDouble() - double.Parse(set, System.Globalization.CultureInfo.CurrentCulture)) < 1e-6
            && _presetChips.Selected == NameForCheck)
            Ok($"保存（標準から）：新しい組「{NameForCheck}」・袖丈 {set}・{sw.ElapsedMilliseconds} ms・題「{Title}」");
        else Ng($"保存（標準から）：組 {_presetName}・保存していない {_dirty}・見つかった {up is not null}・チップ {_presetChips.Selected}");
        Step(sleeve, 1);
        var set2 = sleeve.ValueText;
        // An overwrite must leave this count unchanged, while a new preset would raise it by one.
        var n = PresetsForCheck.Count;
        Press(_saveButton);                                // 保存（自分の組から）→ 上書き
        var wrote2 = await WaitAsync(() => !_dirty, 15);
        await Task.Delay(300);
        var up2 = PresetsForCheck.FirstOrDefault(x => x.Name == NameForCheck);
        if (wrote2 && PresetsForCheck.Count == n && up2 != null
            && Math.Abs(up2.Overrides["sleeve.length"].GetDouble()
                - double.Parse(set2, System.Globalization.CultureInfo.CurrentCulture)) < 1e-6)
            Ok($"保存（自分の組）：上書き・袖丈 {set2}・組の数 {n} のまま");
        else
            Ng($"上書き：組の数 {n}→{PresetsForCheck.Count}・袖丈 {up2?.Overrides.GetValueOrDefault("sleeve.length")}");
        await Shot(this, "07_saved");
        // 標準に戻してから組を選び直す
        PickPreset("");
        // The check below also requires this standard value to differ from set2, so reselection
        // cannot pass merely because the values already match.
        var back = sleeve.ValueText;
        PickPreset(NameForCheck);
        if (sleeve.ValueText == set2 && back != set2)
            Ok($"組を選び直す：標準 {back} → 「{NameForCheck}」 {sleeve.ValueText}");
        else Ng($"組を選び直す：{back}→{sleeve.ValueText}（{set2}）");
        // Clearing NameForCheck ends the check, then the method waits for BusyForCheck to drop.
        PickPreset(""); NameForCheck = null;
        await WaitAsync(() => !BusyForCheck, 30);
        await Task.Delay(800);
    }
}
