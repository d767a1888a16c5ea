/*
 * Looks over one page of the ModeCheck tour. Every label and button that can be seen is read:
 * developer wording is NG on every page, and billing wording is NG unless this platform sells
 * subscriptions (the settings notes and the lost-link toast are allowed). Views marked for
 * developers must be hidden. On the settings page the crash-report box must show exactly when a
 * report base is set (ATOI_DL_BASE), and no developer row may show. One summary line per page
 * carries the time the page took to open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;

namespace NorroRia.Ui;

public static partial class ModeCheck
{
    private static void Inspect(ContentPage page, string label, string state, bool dlBaseEnv, bool dlPref, long ms)
    {
        List<VisualElement> shown;
        try
        {
            // Views not yet laid out (zero size) are not on screen and are not read.
            shown = page.GetVisualTreeDescendants().OfType<VisualElement>()
                .Where(v => v.Width > 0 && v.Height > 0 && v.ChainVisible())
                .ToList();
        }
        catch (Exception e)
        {
            if (ExpectCrashInLook) Ok($"{label}：頁を読めない（見込みどおり）{e.GetType().Name}");
            else Ng($"{label}：頁を読めない {e.GetType().Name}: {e.Message}");
            return;
        }

        var dev = shown.Where(v => TextOf(v) is { } t && DevWords.IsMatch(t)).ToList();
        if (dev.Count == 0)
            Ok($"{label}：開発の言葉なし");
        else
            Ng($"{label}：開発の言葉 {dev.Count} 個：{string.Join("・", dev.Select(Name))}");

        var bill = shown.Where(v => TextOf(v) is { } t && BillWords.IsMatch(t) && !AllowedBill(t)).ToList();
        if (bill.Count == 0 || SubscriptionExpected)
            Ok($"{label}：課金の言葉 {bill.Count} 個（{(SubscriptionExpected ? "売る版" : "売らない版")}）");
        else
            Ng($"{label}：売らない版に課金の言葉 {bill.Count} 個：{string.Join("・", bill.Select(Name))}");

        // 開発用の印を付けた部品は、ストアの版では見えないはず
        var marked = shown.Where(DevUi.IsMarked).ToList();
        if (marked.Count > 0 && !DevUi.Visible)
            Ng($"{label}：開発用の部品が見える：{string.Join("・", marked.Select(Name))}");

        if (page.GetType().Name == "SettingsPage")
        {
            var crashBox = shown.Any(v => v.AutomationId == "settings_crash_box");
            if (crashBox == dlBaseEnv)
                Ok($"{label}：不具合の記録の欄 {(crashBox ? "有" : "無")}（ATOI_DL_BASE {(dlBaseEnv ? "有" : "無")}）");
            else
                Ng($"{label}：不具合の記録の欄 {(crashBox ? "有" : "無")}（ATOI_DL_BASE {(dlBaseEnv ? "有" : "無")} なのに）");
            var devRows = shown.Where(v => v.AutomationId?.StartsWith("settings_dev_", StringComparison.Ordinal) == true).ToList();
            if (devRows.Count == 0)
                Ok($"{label}：開発の欄なし（置き場の URL {(dlPref ? "有" : "無")}）");
            else
                Ng($"{label}：開発の欄が見える：{string.Join("・", devRows.Select(Name))}");
        }

        Log($"[ModeCheck] {label}：見た（状態 {state}・見える部品 {shown.Count}・{ms} ms）");
    }
}
