/*
 * Makes the buttons of the presentation prompt screen, so their text, look and AutomationId are
 * set in one place. Copy and share carry the accent look as the screen's main actions; import,
 * reset and close are plain. Each takes the Clicked handler and returns the new Button.
 */
using NorroRia.Localization;
using Microsoft.Maui.Controls;

namespace NorroRia.Ui;

public static class AppButtons
{
    public static Button MakePresPromptCopy(EventHandler clicked) =>
        Make(Str.PresPrompt_Copy, "pres_prompt_copy", true, clicked);

    public static Button MakePresPromptShare(EventHandler clicked) =>
        Make(Str.PresPrompt_Share, "pres_prompt_share", true, clicked);

    public static Button MakePresPromptImport(EventHandler clicked) =>
        Make(Str.PresPrompt_Import, "pres_prompt_import", false, clicked);

    public static Button MakePresPromptReset(EventHandler clicked) =>
        Make(Str.PresPrompt_Reset, "pres_prompt_reset", false, clicked);

    public static Button MakeClosePresPrompt(EventHandler clicked) =>
        Make(Str.Common_Close, "pres_prompt_close", false, clicked);

    /// <summary>
    /// The accent buttons take the app's AccentButton style; the plain ones use the surface
    /// colours. All keep the 44-point touch height.
    /// </summary>
    static Button Make(string text, string automationId, bool accent, EventHandler clicked)
    {
        var b = new Button
        {
            Text = text,
            FontSize = 14,
            Padding = new Thickness(12, 6),
            MinimumHeightRequest = 44,
            LineBreakMode = LineBreakMode.NoWrap,
            AutomationId = automationId,
        };
        if (accent && Application.Current?.Resources.TryGetValue("AccentButton", out var style) == true && style is Style s)
            b.Style = s;
        else
        {
            b.BackgroundColor = Theme.Surface2;
            b.TextColor = Theme.Ink;
        }
        b.Clicked += clicked;
        return b;
    }
}
