/*
 * Builds a stack of bold heading and wrapped body labels from Sections and shows it in
 * BottomSheet, finishing only when the sheet closes. The texts are read through delegates on every
 * call, so the current Str values are used each time.
 */
using NorroRia.Localization;
using NorroRia.Studio;
using Microsoft.Maui.Controls;

namespace NorroRia.Ui;

/// <summary>送る / 書く を出す板の下、安心するためのふだん書き（「法人・団体」の頁の中身）。</summary>
public static class BizGuide
{
    internal static int ShownCount { get; private set; }

    public static async Task ShowAsync(Page page)
    {
        ShownCount++;
        Console.WriteLine($"[Biz] 法人・団体の案内を出す（{ShownCount} 回目）");
        var stack = new VerticalStackLayout { Spacing = 6, AutomationId = "biz_guide" };
        foreach (var (id, head, body) in Sections)
        {
            stack.Add(new Label { Text = head(), FontSize = 15, FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 6, 0, 0), AutomationId = "biz_" + id + "_head" });
            stack.Add(new Label { Text = body(), FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "biz_" + id + "_body" });
        }
        await BottomSheet.ShowAsync(page, Str.Biz_Title, stack, StudioCatalog.Find("pres")?.Color);
    }

    /// <summary>
    /// Each id becomes part of both label AutomationIds (e.g. "viewers" gives biz_viewers_head and
    /// biz_viewers_body), so ids must stay distinct.
    /// </summary>
    internal static readonly (string id, Func<string> head, Func<string> body)[] Sections =
    {
        ("viewers", () => Str.Biz_ViewersHead, () => Str.Biz_ViewersBody),
        ("makers", () => Str.Biz_MakersHead, () => Str.Biz_MakersBody),
        ("contract", () => Str.Biz_ContractHead, () => Str.Biz_ContractBody),
    };
}
