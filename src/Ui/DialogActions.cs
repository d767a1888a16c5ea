/*
 * The button row at the foot of a dialog: Show puts the given buttons side by side at the right
 * end, in the order given (cancel first, the main action last), replacing any shown before.
 */
namespace NorroRia.Ui;

/// <summary>板の下の押し釦の並び（右寄せ）。</summary>
public sealed class DialogActions : HorizontalStackLayout
{
    public DialogActions()
    {
        Spacing = 8;
        HorizontalOptions = LayoutOptions.End;
        Margin = new Thickness(0, 8, 0, 0);
    }

    public void Show(params Button[] buttons)
    {
        Children.Clear();
        foreach (var b in buttons) Children.Add(b);
    }
}
