/*
 * Wraps MAUI page dialogs so automated runs can answer them without a person. When
 * Diagnostics.Monkey.Answering is set, each call skips the page and passes a kind ("alert",
 * "sheet", "prompt"), the texts and candidate answers to Monkey.AnswerAsync, returning its pick.
 * For action sheets, the CheckAnswer hook takes precedence over both.
 */
using Microsoft.Maui.Controls;
using System.Runtime.Versioning;

namespace NorroRia.Ui;

/// <summary>
/// モンキー時は人が押す前に答えを返す。
/// </summary>
public static class Dialogs
{

    /// <summary>
    /// Receives the title, the buttons followed by cancel, and destruction passed separately; its
    /// return value becomes the sheet's result with no dialog shown.
    /// </summary>
    internal static Func<string, string[], string?, string>? CheckAnswer;


    public static async Task<bool> AlertAsync(Page page, string title, string message, string accept, string cancel)
    {
        if (Diagnostics.Monkey.Answering)
            return await Diagnostics.Monkey.AnswerAsync("alert", title, message, new[] { accept ?? "", cancel ?? "" }) == accept;
        return await page.DisplayAlertAsync(title, message, accept, cancel);
    }
    public static async Task AlertAsync(Page page, string title, string message, string cancel)
    {
        if (Diagnostics.Monkey.Answering)
        {
            // The single-button alert has only one choice, so the answer is discarded.
            await Diagnostics.Monkey.AnswerAsync("alert", title, message, new[] { cancel ?? "" });
            return;
        }
        await page.DisplayAlertAsync(title, message, cancel);
    }
    public static async Task<string?> ActionSheetAsync(Page page, string title, string cancel, string? destruction, params string[] buttons)
    {
        if (CheckAnswer is { } check)
            return check(title, buttons.Append(cancel).OfType<string>().ToArray(), destruction);
        if (Diagnostics.Monkey.Answering)
            return await Diagnostics.Monkey.AnswerAsync("sheet", title, null,
                buttons.Append(cancel).Append(destruction!).OfType<string>().ToArray());
        return await page.DisplayActionSheetAsync(title, cancel, destruction, buttons);
    }
    public static async Task<string?> PromptAsync(Page page, string title, string message, string accept = "OK", string cancel = "Cancel", string? placeholder = null,
        int maxLength = -1, Keyboard? keyboard = null, string initialValue = "")
    {
        if (Diagnostics.Monkey.Answering)
            return await Diagnostics.Monkey.AnswerAsync("prompt", title, message,
                new[] { "\0cancel", "", initialValue, "monkey", "長い名前" + new string('あ', 120), "a/b:c*?" });
        return await page.DisplayPromptAsync(title, message, accept, cancel, placeholder, maxLength, keyboard, initialValue);
    }
}
