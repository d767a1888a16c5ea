/*
 * Builds the small pickers that popups use. Tabs gives a chip row whose items are built at once,
 * so the caller can Select one and listen to Picked straight away.
 */
namespace NorroRia.Ui;

/// <summary>板の中で使う選びの並び。</summary>
public static class ClayPicker
{
    /// <summary>文字の札を横に並べた選び（一つだけ選ぶ）。</summary>
    public static ChipRow Tabs(IReadOnlyList<PickItem> items)
    {
        var row = new ChipRow { HorizontalOptions = LayoutOptions.Center };
        row.SetItems(items);
        return row;
    }
}
